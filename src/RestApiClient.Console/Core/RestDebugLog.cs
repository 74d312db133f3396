namespace RestApiClient.Console.Core;

/// <summary>
/// journal des échanges http, un fichier par jour dans le dossier des logs
/// </summary>
public static class RestDebugLog
{
  /// <summary>
  /// variable d'environnement coupant le journal sans reconstruire
  /// </summary>
  public const string DisableEnvironmentVariable = "RESTAPICLIENT_NO_DEBUG_LOG";

  /// <summary>coupe le journal sur le processus courant, indépendant du chemin de log</summary>
  public static bool Disabled { get; set; }

  /// <summary>
  /// la variable d'environnement coupe le journal quand elle vaut 1 ou true
  /// </summary>
  public static bool DisabledByEnvironment() {
    // an unset variable gives null, which fails both tests, so the journal stays on.
    var value = System.Environment.GetEnvironmentVariable(DisableEnvironmentVariable);
    // "1" must match exactly while "true" ignores case, so values like "yes" or " 1" leave the
    // journal on.
    return value == "1" || string.Equals(value, "true", System.StringComparison.OrdinalIgnoreCase);
  }

  /// <summary>
  /// nom du fichier du jour, resolu à chaque écriture et non memorise à
  /// l'entree afin qu'une session le franchissant bascule seule
  /// </summary>
  public static string FileName => $"restapi-debug-{System.DateTime.Now:yyyy-MM-dd}.log";

  /// <summary>chemin complet du journal du jour dans le dossier des logs</summary>
  public static string FilePath => System.IO.Path.Combine(ConfigDirectory.LogRoot, FileName);

  private static readonly object Gate = new();

  /// <summary>enregistre un appel complet (requête puis réponse)</summary>
  public static void RecordCall(
    string service,
    string method,
    RedactedCall view,
    int? statusCode,
    string reasonPhrase,
    long durationMs,
    bool timedOut,
    int redirectHop) {
    // only the Disabled flag is read here; DisabledByEnvironment is not consulted on this path.
    if (Disabled) {
      return;
    }
    var text = new System.Text.StringBuilder();
    // the header stamp is UTC but the file name uses the local date, so entries near midnight can
    // sit in a file whose day differs from their stamp.
    text.Append("===== ")
      .Append(System.DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ"))
      .Append(' ')
      .Append(service)
      .Append(" =====\n");
    text.Append(">>> REQUEST: ").Append(method).Append(' ').Append(view.Url);
    // hop 0 is the first call; only later hops are tagged.
    if (redirectHop > 0) {
      text.Append(" (redirection ").Append(redirectHop).Append(')');
    }
    text.Append('\n');
    foreach (var (name, value) in view.RequestHeaders) {
      text.Append(">>> HEADER: ").Append(name).Append(": ").Append(value).Append('\n');
    }
    // a null body and an empty body both omit the body section.
    if (view.RequestBody != null && view.RequestBody.Length > 0) {
      text.Append(">>> BODY:\n").Append(view.RequestBody).Append('\n');
    }
    // a timed-out call logs only the elapsed time, with no status, headers or body.
    if (timedOut) {
      text.Append("<<< RESPONSE: (délai dépassé après ").Append(durationMs).Append(" ms)\n");
    }
    else {
      text.Append("<<< RESPONSE: ").Append(statusCode).Append(' ').Append(reasonPhrase)
        .Append(" (").Append(durationMs).Append(" ms)\n");
      foreach (var (name, value) in view.ResponseHeaders) {
        text.Append("<<< HEADER: ").Append(name).Append(": ").Append(value).Append('\n');
      }
      if (view.ResponseBody.Length > 0) {
        text.Append("<<< BODY:\n").Append(view.ResponseBody).Append('\n');
      }
    }
    // a blank line separates entries in the file.
    text.Append('\n');
    Append(text.ToString());
  }

  private static void Append(string text) {
    // the path is resolved once, so a single entry is never split across two days' files.
    var path = FilePath;
    try {
      // writers in this process are serialized here, so the existence test and the create below
      // agree with each other.
      lock (Gate) {
        System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path)!);
        var creates = !System.IO.File.Exists(path);
        var options = new System.IO.FileStreamOptions {
          Mode = System.IO.FileMode.Append,
          Access = System.IO.FileAccess.Write
        };
        // the mode is applied only when the file is created; an existing file keeps its
        // permissions.
        if (!System.OperatingSystem.IsWindows()) {
          // 600 à la création
          options.UnixCreateMode =
            System.IO.UnixFileMode.UserRead | System.IO.UnixFileMode.UserWrite;
        }
        using var stream = new System.IO.FileStream(path, options);
        using var writer = new System.IO.StreamWriter(stream);
        writer.Write(text);
        // consigné à la création seulement
        if (creates && System.OperatingSystem.IsWindows()) {
          // windows n'accepte pas de mode unix : renvoi explicite pour
          // restreindre les acl
          Terminal.Diagnostic(
            "journal de debug http créé : " + path
            + " — restreindre l'accès à ce fichier (ACL) sous Windows, ou le "
            + "désactiver (--no-debug-log).");
        }
      }
    }
    catch (System.Exception exception) {
      // every failure, including directory creation, is reported and swallowed, so logging never
      // aborts the HTTP call.
      Terminal.Diagnostic("journal de debug http impossible (" + path + ") : " + exception.Message);
    }
  }
}
