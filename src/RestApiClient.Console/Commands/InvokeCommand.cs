/*
 * Turns the options of an invoke command into one REST request, checks it against the namespace
 * policy, and then either records a refusal or runs it through RestRunner. Execution is a loop
 * with one hop per iteration. A redirect is followed only if its Location resolves to a declared
 * service, the hop limit still allows it, and the policy for the redirected call allows it or
 * --once is set. Each hop is masked with that hop's redact rules and every credential used so far,
 * then written to the session log and the debug log. The final output is the raw response body, or
 * a serialized InvocationResult when --json is set.
 */
using System.Text.Json;
using RestApiClient.Console.Core;

namespace RestApiClient.Console.Commands;

public static class InvokeCommand
{
    /// <summary>
    /// Characters that a shell would still interpret inside double quotes, or that would break a
    /// pasted command line; ReportUnknown suggests no policy command when the path holds any of
    /// them.
    /// </summary>
    private static readonly char[] ShellUnsafeCharacters = ['$', '`', '"', '\\', '!', '\n', '\r', '\t'];

    /// <summary>Constructs one REST request for a configured service, enforces policy, masks the real result.</summary>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog, string? sessionId)
    {
        // Options are only collected in the loop and validated after it, so their order does not
        // matter; a repeated scalar option keeps its last value, while --query and --header
        // accumulate.
        string? service = null, method = null, rawPath = null, body = null, bodyFile = null;
        bool bodyFromStdin = false;
        int? timeoutOverride = null;
        bool json = false, once = false;
        var headers = new List<KeyValuePair<string, string>>();
        var query = new List<string>();

        for (int index = 0; index < args.Count; index++)
        {
            switch (args[index])
            {
                case "--service": service = NextValue(args, ref index, "--service"); break;
                // RedirectSemantics compares the method with the literals "GET" and "HEAD", so it
                // relies on the form returned here.
                case "--method": method = RestMethods.Normalize(NextValue(args, ref index, "--method")); break;
                case "--path": rawPath = NextValue(args, ref index, "--path"); break;
                case "--query": query.Add(NextValue(args, ref index, "--query")); break;
                case "--header": headers.Add(ParseHeader(NextValue(args, ref index, "--header"))); break;
                case "--body": body = NextValue(args, ref index, "--body"); break;
                case "--body-file": bodyFile = NextValue(args, ref index, "--body-file"); break;
                case "--body-stdin": bodyFromStdin = true; break;
                case "--timeout":
                {
                    string raw = NextValue(args, ref index, "--timeout");
                    // "30" gives 30 seconds and "0" is accepted as unlimited; "-5" or "abc" is a
                    // usage error.
                    if (!int.TryParse(raw, out int seconds) || seconds < 0)
                    {
                        throw new CliException(ExitCodes.UsageError,
                            $"valeur de --timeout invalide : {raw} (secondes ≥ 0 ; 0 = illimité).");
                    }
                    timeoutOverride = seconds;
                    break;
                }
                case "--json": json = true; break;
                case "--once": once = true; break;
                default:
                    // Any token that is not a known option is rejected, including a stray
                    // positional value.
                    throw new CliException(ExitCodes.UsageError, $"option inconnue pour invoke : {args[index]}");
            }
        }

        // The three required options are checked in this order, so only the first missing one is
        // reported.
        if (service is null)
        {
            throw new CliException(ExitCodes.UsageError, "option --service requise.");
        }
        if (method is null)
        {
            throw new CliException(ExitCodes.UsageError, "option --method requise.");
        }
        if (rawPath is null)
        {
            throw new CliException(ExitCodes.UsageError, "option --path requise.");
        }

        // The body source is resolved before the catalog and session are touched, so a bad body
        // option fails before any session is loaded.
        body = ResolveBody(body, bodyFile, bodyFromStdin);
        string path = NormalizePath(rawPath, query);

        (ConfigNamespace @namespace, string actual) = catalog.ResolveService(service);
        SessionStore sessions = SessionStore.Load();
        SessionInfo session = sessions.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);

        // Durée maximale de la requête — l'argument prime, pour l'appel entier ; 0 = illimité.
        // À défaut d'argument : defaults.timeout_seconds du service.
        TimeSpan timeout = TimeSpan.FromSeconds(timeoutOverride ?? @namespace.Defaults.TimeoutSeconds);
        // Read once from the namespace of the first service; later hops into other namespaces keep
        // this limit, and also keep the same timeout.
        int maxRedirects = @namespace.Defaults.MaxRedirects;
        ServiceConfig config = @namespace.Services[actual];
        // Per-hop state, reassigned together at the end of each followed redirect.
        string currentMethod = method;
        string currentPath = path;
        string? currentBody = body;
        int hop = 0;

        PolicyEvaluation current = PolicyEvaluator.Evaluate(@namespace.Policy, actual, currentMethod, PolicyPath(currentPath));
        // Gets one entry per executed hop (null for a hop whose service has no authentication), so
        // secrets sent on earlier hops stay masked in every later log entry.
        var usedCredentials = new List<ServiceCredential>();
        // Used only by the refusal paths before any request is sent: the service's declared
        // credential is masked even though it was never used.
        List<ServiceCredential> declaredCredentials =
            @namespace.Credentials.Credentials.TryGetValue(actual, out ServiceCredential? declaredCredential)
                ? [declaredCredential!] : [];
        // Empty for the first hop, so its logged path is masked only for secrets; from the first
        // redirect on, it holds the redact rules of the call that redirected.
        IReadOnlyList<PolicyRule> redirectRedactRules = Array.Empty<PolicyRule>();
        string namespacedService = @namespace.Qualify(actual);

        // A deny is recorded as a call with no status and no response, and no request is sent.
        if (current.Decision == PolicyDecisionEnum.Deny)
        {
            Terminal.Diagnostic($"appel refusé par la politique (deny : {current.MatchedRule!.Display()}, espace {@namespace.Name}).");
            return EmitRefusal(json, session, sessions, namespacedService, currentMethod, currentPath, body, RestRunner.BuildUrl(config, currentPath), current, once, 0, declaredCredentials, redirectRedactRules, ExitCodes.Denied);
        }

        // Without --once, an unknown decision stops here and suggests how to write a rule.
        if (current.Decision == PolicyDecisionEnum.Unknown && !once)
        {
            ReportUnknown(namespacedService, currentMethod, Redactor.MaskPath(PolicyPath(currentPath), redirectRedactRules, declaredCredentials), false);
            return EmitRefusal(json, session, sessions, namespacedService, currentMethod, currentPath, body, RestRunner.BuildUrl(config, currentPath), current, once, 0, declaredCredentials, redirectRedactRules, ExitCodes.ApprovalRequired);
        }

        // With --once the call goes ahead, but only this invocation is allowed.
        if (current.Decision == PolicyDecisionEnum.Unknown)
        {
            Terminal.Diagnostic("invocation ponctuelle (--once) : la décision n'est pas persistée.");
        }

        RestExecution execution;
        RedactedCall view;
        string loggedPath;
        string reasonView;
        for (; ; )
        {
            string requestUrl = RestRunner.BuildUrl(config, currentPath);
            // A credential is required only when the service uses authentication; Require is
            // consulted again on every hop for that hop's service.
            ServiceCredential? credential = config.AuthMethod == AuthMethodEnum.None
                ? null : @namespace.Credentials.Require(actual);
            usedCredentials.Add(credential!);
            execution = RestRunner.Execute(config, credential, currentMethod, requestUrl, currentBody,
                hop == 0 ? headers : [], timeout, usedCredentials, currentPath);
            // The policy redact rules are applied first, then the secrets of every credential used
            // in the chain are masked on the result.
            view = Redactor.MaskSecrets(
                Redactor.Apply(current.RedactRules, requestUrl, execution.RequestHeaders, currentBody, execution.ResponseHeaders, execution.Body),
                usedCredentials);
            // The Location is masked before it shows up in any diagnostic or log entry.
            string maskedLocation = Redactor.MaskLocation(execution.Location, current.RedactRules, usedCredentials);
            loggedPath = Redactor.MaskPath(PolicyPath(currentPath), redirectRedactRules, usedCredentials);
            reasonView = Redactor.MaskReason(execution.ReasonPhrase, current.RedactRules, usedCredentials);
            SessionLogger.LogInvoke(session, namespacedService, currentMethod, loggedPath, current.Decision,
                current.MatchedRule?.Display(), once, view.Url, view.RequestHeaders, view.RequestBody,
                execution.StatusCode, view.ResponseHeaders, view.ResponseBody, view.Redacted, execution.DurationMs,
                execution.TimedOut, hop, maskedLocation);
            RestDebugLog.RecordCall(namespacedService, currentMethod, view, execution.StatusCode, reasonView, execution.DurationMs, execution.TimedOut, hop);
            // A timed-out hop has already been logged; the run ends here with no status code, and
            // no redirect is followed.
            if (execution.TimedOut)
            {
                sessions.Touch(session);
                Terminal.Diagnostic($"aucune réponse après {timeout.TotalSeconds:0} s — délai dépassé. Augmentez --timeout (0 = illimité).");
                EmitResultJson(json, namespacedService, currentMethod, loggedPath, view, current, null, "", hop, execution.DurationMs, timedOut: true);
                return ExitCodes.Timeout;
            }

            // Once the request has not timed out, a status code is expected.
            int status = execution.StatusCode!.Value;
            // A non-redirect status, or a redirect without Location, makes this response the final
            // one.
            if (!IsRedirect(status) || execution.Location is null)
            {
                break;
            }
            // With maxRedirects = 2, hops 0, 1 and 2 are sent; a third redirect is not followed
            // and its response is returned as final. With 0, no redirect is ever followed.
            if (hop >= maxRedirects)
            {
                Terminal.Diagnostic($"nombre maximal de redirections atteint ({maxRedirects}) — redirection non suivie : {maskedLocation}");
                break;
            }
            // Checked on the raw Location before service resolution, so an encoded separator or
            // dot cannot move the path past the policy check.
            if (RequestPath.HasAmbiguousEncoding(execution.Location))
            {
                Terminal.Diagnostic($"redirection non suivie — séparateur ou point percent-encodé dans l'url : {maskedLocation}");
                break;
            }
            (ConfigNamespace redirectNamespace, string redirectService, string nextPath)? redirectTarget =
                ResolveService(catalog, execution.Location, out string? redirectAmbiguity);
            if (redirectTarget is null)
            {
                Terminal.Diagnostic(redirectAmbiguity is null
                    ? $"redirection non suivie — url hors des services déclarés : {maskedLocation}"
                    : $"redirection non suivie — {redirectAmbiguity} : {maskedLocation}");
                break;
            }

            (ConfigNamespace nextNamespace, string nextService, string redirectDestination) = redirectTarget.Value;
            string nextNamespaced = nextNamespace.Qualify(nextService);
            (string nextMethod, bool nextKeepBody) = RedirectSemantics(status, currentMethod);
            // The redirected call is judged by the target namespace's policy, with the method it
            // will really use.
            PolicyEvaluation nextEvaluation = PolicyEvaluator.Evaluate(nextNamespace.Policy, nextService, nextMethod, PolicyPath(redirectDestination));
            // The redact rules of the redirecting call mask the path logged for the next hop.
            IReadOnlyList<PolicyRule> nextRedirectRedactRules = current.RedactRules;
            // The redirecting response is already logged; the refused call is logged as the next
            // hop, with the masked Location as its URL.
            if (nextEvaluation.Decision == PolicyDecisionEnum.Deny)
            {
                Terminal.Diagnostic($"redirection refusée par la politique (deny : {nextEvaluation.MatchedRule!.Display()}, espace {nextNamespace.Name}) : {maskedLocation}");
                return EmitRefusal(json, session, sessions, nextNamespaced, nextMethod, redirectDestination,
                    nextKeepBody ? currentBody : null, maskedLocation, nextEvaluation, once, hop + 1, usedCredentials,
                    nextRedirectRedactRules, ExitCodes.Denied);
            }
            // With --once, an unknown redirect target is followed without a prompt.
            if (nextEvaluation.Decision == PolicyDecisionEnum.Unknown && !once)
            {
                Terminal.Diagnostic($"redirection vers un appel non couvert par la politique : {maskedLocation}");
                ReportUnknown(nextNamespaced, nextMethod,
                    Redactor.MaskPath(PolicyPath(redirectDestination), nextRedirectRedactRules, usedCredentials), true);
                return EmitRefusal(json, session, sessions, nextNamespaced, nextMethod, redirectDestination,
                    nextKeepBody ? currentBody : null, maskedLocation, nextEvaluation, once, hop + 1, usedCredentials,
                    nextRedirectRedactRules, ExitCodes.ApprovalRequired);
            }
            Terminal.Diagnostic($"redirection {status} → {maskedLocation}");

            // All per-hop variables move to the target together, so the next iteration builds the
            // URL, credential and log entry for the new service.
            redirectRedactRules = nextRedirectRedactRules;
            @namespace = nextNamespace;
            actual = nextService;
            namespacedService = nextNamespaced;
            config = nextNamespace.Services[nextService];
            currentMethod = nextMethod;
            currentPath = redirectDestination;
            currentBody = nextKeepBody ? currentBody : null;
            current = nextEvaluation;
            hop++;
        }

        // On the success path the session is touched once, after the last hop.
        sessions.Touch(session);
        // execution, view, loggedPath and reasonView hold the values of the last executed hop.
        int finalStatus = execution.StatusCode!.Value;

        if (view.Redacted)
        {
            Terminal.Diagnostic($"réponse caviardée (redact : {current.RedactDisplay()}).");
        }
        Terminal.Diagnostic($"{currentMethod} {view.Url} → {finalStatus} {reasonView} ({execution.DurationMs} ms)");
        // Content-Type comes from the masked response headers and is an empty string when absent;
        // without --json an empty body prints nothing.
        if (json)
        {
            view.ResponseHeaders.TryGetValue("Content-Type", out string? contentTypeHeader);
            EmitResultJson(json, namespacedService, currentMethod, loggedPath, view, current, finalStatus, contentTypeHeader ?? "", hop, execution.DurationMs, timedOut: false);
        }
        else if (view.ResponseBody.Length > 0)
        {
            Terminal.Out(view.ResponseBody);
        }

        // The exit code comes from the final status, which may itself be a redirect status that
        // was not followed.
        return ExitCodes.FromHttpStatus(finalStatus);
    }

    /// <summary>
    /// Logs a call that was never sent: empty request and response headers, empty response body,
    /// null status and zero duration. It then touches the session, emits JSON if requested and
    /// returns the given exit code.
    /// </summary>
    private static int EmitRefusal(bool json, SessionInfo session, SessionStore sessionStore,
        string service, string method, string path, string? body, string url, PolicyEvaluation evaluation,
        bool once, int hop, IReadOnlyCollection<ServiceCredential> chainCredentials,
        IReadOnlyList<PolicyRule> pathRedactRules, int exitCode)
    {
        RedactedCall view = Redactor.MaskSecrets(
            Redactor.Apply(evaluation.RedactRules, url, new Dictionary<string, string>(), body, new Dictionary<string, string>(), ""), chainCredentials);
        // pathRedactRules is empty for a refused first call and holds the redirecting call's rules
        // for a refused redirect, matching how executed hops mask their path.
        string loggedPath = Redactor.MaskPath(PolicyPath(path), pathRedactRules, chainCredentials);
        SessionLogger.LogInvoke(session, service, method, loggedPath, evaluation.Decision, evaluation.MatchedRule?.Display(),
            once, view.Url, view.RequestHeaders, view.RequestBody, null, view.ResponseHeaders, view.ResponseBody,
            view.Redacted, 0, false, hop, null);
        sessionStore.Touch(session);
        EmitResultJson(json, service, method, loggedPath, view, evaluation, null, "", hop, 0, timedOut: false);
        return exitCode;
    }

    private static void ReportUnknown(string service, string method, string policyPath, bool redirect)
    {
        // Only a redirected call shows the service, method and path, because the user did not type
        // them.
        Terminal.Diagnostic(redirect
            ? $"appel redirigé non couvert par la politique (unknown) : {service} {method} {policyPath}."
            : "appel non couvert par la politique (unknown).");
        // The suggested commands put the path inside double quotes, so a path with any of these
        // characters gets only the --once suggestion.
        if (policyPath.IndexOfAny(ShellUnsafeCharacters) >= 0)
        {
            Terminal.Diagnostic("chemin porteur de caractères interprétables par un interpréteur de commandes — aucune commande n'est suggérée ; vérifiez le chemin avant d'écrire une règle.");
            Terminal.Diagnostic("  restapi-client invoke --once …   # autoriser une seule fois");
            return;
        }
        Terminal.Diagnostic("demandez l'autorisation à l'utilisateur puis :");
        Terminal.Diagnostic($"  restapi-client policy allow {service} {method} \"{policyPath}\"   # autoriser toujours");
        Terminal.Diagnostic($"  restapi-client policy deny  {service} {method} \"{policyPath}\"   # refuser toujours");
        Terminal.Diagnostic("  restapi-client invoke --once …   # autoriser une seule fois");
    }

    /// <summary>
    /// Only these five statuses are followed; for example, 300 or 304 is treated as a final
    /// response.
    /// </summary>
    private static bool IsRedirect(int status) => status is 301 or 302 or 303 or 307 or 308;

    /// <summary>HTTP semantics of redirecting a request: 303 always — and 301/302 except for GET/HEAD — becomes a body-less
    /// GET; otherwise method and body are preserved.</summary>
    private static (string method, bool keepBody) RedirectSemantics(int status, string method) => status switch
    {
        301 or 302 => method is "GET" or "HEAD" ? (method, true) : ("GET", false),
        303 => ("GET", false),
        _ => (method, true)
    };

    /// <summary>Resolves a redirect target among the configured services of all namespaces: the service root (base URL
    /// plus base path) must be followed by nothing, <c>/</c> or <c>?</c>. The longest root wins; several namespaces
    /// sharing it resolve to the default namespace, otherwise the target is ambiguous.</summary>
    private static (ConfigNamespace @namespace, string service, string path)? ResolveService(
        ConfigCatalog catalog, string absoluteUrl, out string? ambiguity)
    {
        // Stays null unless several namespaces match and none of them is the default.
        ambiguity = null;
        // Boundary test: equal match = exact service root; otherwise the remainder must begin with a path boundary (/) or a query
        // boundary (?) — "/configurations" matches /configurations/… and /configurations?a=1.
        var candidates = new List<(ConfigNamespace @namespace, string service, string path)>();
        int longestMatch = -1;
        foreach ((ConfigNamespace @namespace, string service, ServiceConfig config) in catalog.Services())
        {
            // A base URL ending in "/" plus base path "/v1/" gives a root ending in "/v1" with no
            // trailing slash.
            string serviceRoot = config.BaseUrl.TrimEnd('/')
                + (string.IsNullOrWhiteSpace(config.BasePath) ? "" : "/" + config.BasePath.Trim('/'));
            // The whole URL, scheme and host included, is compared case-insensitively with the
            // root.
            if (!absoluteUrl.StartsWith(serviceRoot, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            string remainder = absoluteUrl[serviceRoot.Length..];
            // Keeps a root ending in "/v1" from matching a URL that continues with "/v10".
            if (remainder.Length > 0 && remainder[0] is not ('/' or '?'))
            {
                continue;
            }
            // Shorter roots are skipped; equal-length roots are kept as further candidates.
            if (serviceRoot.Length < longestMatch)
            {
                continue;
            }
            // An empty remainder becomes "/", "?a=1" becomes "/?a=1", and "/x" stays as it is.
            string servicePath = remainder.Length == 0 ? "/" : remainder[0] == '?' ? "/" + remainder : remainder;
            // A longer root discards every candidate from shorter roots found earlier.
            if (serviceRoot.Length > longestMatch)
            {
                candidates.Clear();
                longestMatch = serviceRoot.Length;
            }
            candidates.Add((@namespace, service, servicePath));
        }
        // One candidate per namespace; several namespaces are resolved by the default namespace only.
        List<(ConfigNamespace @namespace, string service, string path)> distinct = candidates
            .GroupBy(candidate => candidate.@namespace).Select(group => group.First()).ToList();
        // No candidate gives a null ambiguity, which the caller reports as a URL outside the
        // declared services.
        if (distinct.Count == 0)
        {
            return null;
        }
        // Inside one namespace, several services sharing the root resolve to the first one
        // enumerated by the catalog.
        if (distinct.Count == 1)
        {
            return distinct[0];
        }
        // Among several namespaces, a match in the default namespace wins.
        var defaultMatch = distinct.FirstOrDefault(candidate => candidate.@namespace.IsDefault);
        if (defaultMatch.@namespace is not null)
        {
            return defaultMatch;
        }
        // The message lists every qualified candidate, and null is returned so that the redirect
        // is not followed.
        ambiguity = $"cible ambiguë, déclarée dans plusieurs espaces de configuration sans espace default ({string.Join(", ", distinct.Select(candidate => candidate.@namespace.Qualify(candidate.service)))})";
        return null;
    }

    /// <summary>Validates and normalizes the --path argument, then appends each --query item (key=value).</summary>
    private static string NormalizePath(string path, IReadOnlyList<string> query)
    {
        // A diagnostic appears only when normalization changed more than a missing leading slash,
        // so "a/b" against "/a/b" prints nothing.
        string normalized = RequestPath.Require(path, "chemin");
        if (normalized != (path.StartsWith('/') ? path : "/" + path))
        {
            Terminal.Diagnostic($"chemin normalisé avant évaluation : {normalized}");
        }
        foreach (string item in query)
        {
            // Each item must contain "=" and is appended as given; with /items, a=1 and b=2, the
            // result is /items?a=1&b=2, and a path that already holds "?" gets "&a=1" instead.
            if (!item.Contains('='))
            {
                throw new CliException(ExitCodes.UsageError, $"valeur de --query invalide : {item} (attendu clé=valeur).");
            }
            normalized += (normalized.Contains('?') ? "&" : "?") + item;
        }
        return normalized;
    }

    /// <summary>Path form used for policy evaluation.</summary>
    private static string PolicyPath(string path) => RequestPath.ForPolicy(path);

    /// <summary>At most one body source. Standard input is read only when it is redirected; a leading BOM is removed.</summary>
    private static string? ResolveBody(string? body, string? bodyFile, bool bodyFromStdin)
    {
        // Counts the body sources given; none yields a null body, more than one is a usage error.
        int options = (body is not null ? 1 : 0) + (bodyFile is not null ? 1 : 0) + (bodyFromStdin ? 1 : 0);
        if (options > 1)
        {
            throw new CliException(ExitCodes.UsageError, "choisir une seule source de corps : --body, --body-file ou --body-stdin.");
        }
        if (bodyFile is not null)
        {
            // A missing file is reported as a configuration error rather than a usage error.
            if (!File.Exists(bodyFile))
            {
                throw new CliException(ExitCodes.ConfigurationError, $"fichier de corps introuvable : {bodyFile}");
            }
            return File.ReadAllText(bodyFile);
        }
        if (bodyFromStdin)
        {
            // Refuses to wait on an interactive terminal; TrimStart removes every leading U+FEFF,
            // not only the first one.
            if (!System.Console.IsInputRedirected)
            {
                throw new CliException(ExitCodes.UsageError, "corps attendu sur l'entrée standard (--body-stdin).");
            }
            return System.Console.In.ReadToEnd().TrimStart('\uFEFF');
        }
        return body;
    }

    private static KeyValuePair<string, string> ParseHeader(string raw)
    {
        // Splits at the first colon, so "Accept: a:b" gives the value "a:b"; a missing colon or
        // empty name is rejected, and both parts are trimmed.
        int separator = raw.IndexOf(':');
        if (separator <= 0)
        {
            throw new CliException(ExitCodes.UsageError, $"valeur de --header invalide : {raw} (attendu \"Nom: valeur\").");
        }
        return new KeyValuePair<string, string>(raw[..separator].Trim(), raw[(separator + 1)..].Trim());
    }

    private static void EmitResultJson(bool json, string service, string method, string path, RedactedCall view,
        PolicyEvaluation evaluation, int? statusCode, string contentType, int redirectCount, long durationMs, bool timedOut)
    {
        // Without --json this does nothing, so callers can call it on every path without checking.
        if (!json)
        {
            return;
        }
        // Response headers are left null when there is no status, as on refusals and timeouts.
        var result = new InvocationResult(service, method, path, view.Url, evaluation.Decision,
            evaluation.MatchedRule?.Display(), statusCode, contentType, statusCode is null ? null : view.ResponseHeaders, view.ResponseBody,
            view.Redacted, redirectCount, durationMs, timedOut);
        Terminal.Out(JsonSerializer.Serialize(result, JsonDefaults.Output));
    }

    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        // Takes the next token as the value even if it starts with "--", and moves the loop index
        // past it; an option given last with no value is a usage error.
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, $"valeur manquante pour {option}.");
        }
        return args[++index];
    }
}
