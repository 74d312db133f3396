/*
 * builds the absolute url of a service call and sends one http request without following
 * redirects. Execute first checks that the url is absolute http or https and that the sent path
 * matches both its normalized form and the evaluated path. It then sets the authentication header
 * and merges the other headers, and takes a snapshot of the request headers in which the real
 * credential is replaced by its masked form. Finally it sends the request under a cancellation
 * deadline and returns a RestExecution, or a result marked TimedOut. Connection errors become a
 * CliException whose message has secrets masked with the same credential set.
 */
namespace RestApiClient.Console.Core;

/// <summary>
/// appel rest sortant : authentification configurée puis en-têtes par défaut
/// </summary>
public static class RestRunner {
  /// <summary>url absolue : point d'accès de base, base-path puis chemin</summary>
  public static string BuildUrl(ServiceConfig service, string path) {
    var endpoint = service.BaseUrl.TrimEnd('/');
    var basePath = string.IsNullOrWhiteSpace(service.BasePath)
      ? ""
      : "/" + service.BasePath.Trim('/');
    return endpoint + basePath + path;
  }

  /// <summary>
  /// exécute l'appel sans redirection automatique
  /// </summary>
  public static RestExecution Execute(
    ServiceConfig service,
    ServiceCredential credential,
    string method,
    string url,
    string body,
    IReadOnlyList<KeyValuePair<string, string>> headers,
    System.TimeSpan timeout,
    IReadOnlyCollection<ServiceCredential>? traceCredentials = null,
    string? judgedPath = null) {
    // every error message below masks secrets with this set, which falls back to the single
    // credential of the call.
    IReadOnlyCollection<ServiceCredential> maskedCredentials = traceCredentials ?? [credential];
    if (!System.Uri.TryCreate(url, System.UriKind.Absolute, out var uri)
      || (uri.Scheme != "http" && uri.Scheme != "https")) {
      throw new CliException(ExitCodes.ConfigurationError, "url invalide : " + Redactor.MaskSecretsIn(url, maskedCredentials));
    }
    // chemin envoyé comparé au chemin évalué : refusé avant tout envoi
    // s'il en diffère
    var sentPath = uri.PathAndQuery;
    // a path that normalization would change is refused, and a judged path must be the ordinal
    // tail of the sent one; base path /v1 with judged /items sends /v1/items and passes.
    if (sentPath != RequestPath.Normalize(sentPath)
      || (judgedPath != null && !sentPath.EndsWith(judgedPath, System.StringComparison.Ordinal))) {
      throw new CliException(
        ExitCodes.ConfigurationError,
        "chemin envoyé différent du chemin évalué, appel abandonné : "
        + Redactor.MaskSecretsIn(sentPath, maskedCredentials));
    }
    using System.Net.Http.HttpClientHandler handler = new() { AllowAutoRedirect = false };
    // the client timeout is infinite so the cancellation source is the only deadline, which lets
    // the catch below tell a timeout apart from other cancellations.
    using var client = new System.Net.Http.HttpClient(handler) {
      Timeout = System.Threading.Timeout.InfiniteTimeSpan
    };
    using var message = new System.Net.Http.HttpRequestMessage(new System.Net.Http.HttpMethod(method), uri);
    (string Name, string Value)? masked = ApplyAuthentication(message, service, credential);
    ApplyHeaders(message, service.DefaultHeaders ?? new(), headers, body);
    var requestHeaders = Snapshot(message.Headers, message.Content?.Headers);
    // the snapshot would otherwise hold the real credential; the masked value replaces it only
    // when that header name was actually captured.
    if (masked.HasValue && requestHeaders.ContainsKey(masked.Value.Name)) {
      requestHeaders[masked.Value.Name] = masked.Value.Value;
    }
    // a zero or negative timeout gives a source that never fires, so the call waits without limit.
    var cancellation = timeout > System.TimeSpan.Zero
      ? new System.Threading.CancellationTokenSource(timeout)
      : new System.Threading.CancellationTokenSource();
    using (cancellation) {
      var watch = System.Diagnostics.Stopwatch.StartNew();
      try {
        using var response = client.Send(
          message,
          System.Net.Http.HttpCompletionOption.ResponseContentRead,
          cancellation.Token);
        var responseBody = ReadBody(response, cancellation.Token);
        // a relative Location is resolved against the request uri; the fragment is dropped because
        // it is not among the kept components, but user info is kept.
        string? location = response.Headers.Location == null
          ? null
          : new Uri(uri, response.Headers.Location)
            .GetComponents(
              System.UriComponents.Scheme | System.UriComponents.UserInfo | System.UriComponents.Host
                | System.UriComponents.Port | System.UriComponents.Path | System.UriComponents.Query,
              System.UriFormat.UriEscaped);
        return new RestExecution(
          StatusCode: (int)response.StatusCode,
          ReasonPhrase: response.ReasonPhrase,
          ContentType: response.Content.Headers.ContentType?.ToString() ?? "",
          Body: responseBody,
          RequestHeaders: requestHeaders,
          ResponseHeaders: Snapshot(response.Headers, response.Content.Headers),
          Location: location,
          DurationMs: watch.ElapsedMilliseconds,
          TimedOut: false);
      }
      catch (System.OperationCanceledException) when (cancellation.IsCancellationRequested) {
        // on timeout there is no status or body, but the request headers are still returned.
        return new RestExecution(
          StatusCode: null,
          ReasonPhrase: null,
          ContentType: "",
          Body: "",
          RequestHeaders: requestHeaders,
          ResponseHeaders: new(),
          Location: null,
          DurationMs: watch.ElapsedMilliseconds,
          TimedOut: true);
      }
      catch (System.Net.Http.HttpRequestException exception) {
        throw new CliException(
          ExitCodes.HttpError,
          "erreur de connexion http (" + uri.Host + ") : "
          + Redactor.MaskSecretsIn(exception.Message, maskedCredentials));
      }
    }
  }

  /// <summary>
  /// applique le type d'authentification configuré, retourne le nom et la
  /// valeur masquée de l'en-tête envoyé ou null pour none
  /// </summary>
  private static (string Name, string Value)? ApplyAuthentication(
    System.Net.Http.HttpRequestMessage request,
    ServiceConfig service,
    ServiceCredential credential) {
    switch (service.AuthMethod) {
      case AuthMethodEnum.None:
        return null;
      case AuthMethodEnum.Basic: {
        // basic needs both user name and password; a null credential also ends here.
        if (credential?.UserName == null || credential.Password == null) {
          throw new CliException(ExitCodes.ConfigurationError, "identifiants basic incomplets (utilisateur/mot de passe).");
        }
        string encoded = System.Convert.ToBase64String(
          System.Text.Encoding.UTF8.GetBytes(credential.UserName + ":" + credential.Password));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Basic", encoded);
        return ("Authorization", "Basic " + Redactor.Mask);
      }
      case AuthMethodEnum.Bearer: {
        if (credential?.Token == null) {
          throw new CliException(ExitCodes.ConfigurationError, "jeton bearer absent.");
        }
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", credential.Token);
        return ("Authorization", Redactor.MaskCredential("Bearer", credential.Token));
      }
      // every method other than none, basic and bearer is sent as an api key in the service's
      // header.
      default: {
        if (credential?.Token == null) {
          throw new CliException(ExitCodes.ConfigurationError, "clé d'api absente.");
        }
        request.Headers.TryAddWithoutValidation(service.EffectiveApiKeyHeader, credential.Token);
        return (service.EffectiveApiKeyHeader, Redactor.MaskCredential(null, credential.Token));
      }
    }
  }

  /// <summary>
  /// en-têtes : agent par défaut, en-têtes par défaut du service puis ceux
  /// de l'appel — content-type porté par le contenu
  /// </summary>
  private static void ApplyHeaders(
    System.Net.Http.HttpRequestMessage request,
    IReadOnlyDictionary<string, string> defaultHeaders,
    IReadOnlyList<KeyValuePair<string, string>> callHeaders,
    string? body) {
    // keys compare case-insensitively and later writes win, so call headers override service
    // defaults, which override the default User-Agent.
    var merged = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase) {
      ["User-Agent"] = "restapi-client"
    };
    foreach (var (name, value) in defaultHeaders) {
      merged[name] = value;
    }
    foreach (var (name, value) in callHeaders) {
      merged[name] = value;
    }
    // Content-Type is taken out of the merged set so it is carried only by the content; without a
    // body a declared Content-Type is discarded, and Parse throws FormatException on an unparsable
    // value.
    string contentType = "application/json";
    if (merged.TryGetValue("Content-Type", out var declared)) {
      contentType = declared;
      merged.Remove("Content-Type");
    }
    if (body != null) {
      request.Content = new System.Net.Http.StringContent(
        body,
        System.Text.Encoding.UTF8,
        System.Net.Http.Headers.MediaTypeHeaderValue.Parse(contentType));
    }
    foreach (var (name, value) in merged) {
      // headers refused at request level are tried on the content; with no body they are dropped
      // without notice.
      if (!request.Headers.TryAddWithoutValidation(name, value)) {
        request.Content?.Headers.TryAddWithoutValidation(name, value);
      }
    }
  }

  /// <summary>
  /// fige un ensemble d'en-têtes, valeurs multiples d'une même clé jointes
  /// </summary>
  private static Dictionary<string, string> Snapshot(
    System.Net.Http.Headers.HttpHeaders headers,
    System.Net.Http.Headers.HttpHeaders? contentHeaders) {
    var result = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);
    // several values of one header are joined with "; "; a content header with the same name as a
    // request header overwrites it.
    foreach (var (name, values) in headers) {
      result[name] = string.Join("; ", values);
    }
    if (contentHeaders != null) {
      foreach (var (name, values) in contentHeaders) {
        result[name] = string.Join("; ", values);
      }
    }
    return result;
  }

  /// <summary>
  /// lit la réponse en flux, décodée en UTF-8
  /// </summary>
  private static string ReadBody(
    System.Net.Http.HttpResponseMessage response,
    System.Threading.CancellationToken cancellationToken) {
    // the body is always decoded as UTF-8, whatever charset the response declares.
    using var stream = response.Content.ReadAsStream(cancellationToken);
    using var reader = new System.IO.StreamReader(stream, System.Text.Encoding.UTF8);
    return reader.ReadToEnd();
  }
}
