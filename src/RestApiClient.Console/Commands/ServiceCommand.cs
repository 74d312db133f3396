/*
 * Implements the `service` subcommands that declare, delete, list and probe target services. `Run`
 * dispatches on the first argument. `Add` parses options in any order and validates the base URL
 * and the auth flags. It reads any secret from stdin before touching storage, then saves the
 * declaration and updates the credential store of the namespace chosen by
 * `ResolveServiceForWrite`. `Test` uses the same sequence as a real call: policy evaluation,
 * session resolution, then either a logged refusal or a GET whose request and response are
 * redacted before reaching the session log and `RestDebugLog`. Exit codes come from `ExitCodes`,
 * either directly or through the HTTP status.
 */
using System.Text.Json;
using RestApiClient.Console.Core;

namespace RestApiClient.Console.Commands;

/// <summary>
/// Commandes <c>service</c> : gestion des services cibles.
///
/// <c>add</c> enregistre un service dans l'espace de configuration où son nom se résout pour
/// l'écriture ; avec un préfixe <c>&lt;espace&gt;/</c>, il l'est dans l'espace
/// correspondant. Les secrets entrent par l'entrée standard.
///
/// <c>list</c> liste les services de toutes les configurations visibles,
/// étiquetés par espace. <c>remove</c>
/// supprime un service de sa configuration (déclaration et identifiants). <c>test</c> envoie une
/// requête <c>GET</c> au service : la requête passe par la décision locale au même titre qu'un
/// appel réel ; une décision <c>deny</c> est tracée dans le journal de session puis refusée,
/// sinon l'identifiant est résolu et l'appel exécuté et journalisé.
/// </summary>
public static class ServiceCommand
{
    public static int Run(
        IReadOnlyList<string> args, ConfigCatalog catalog, string? sessionId)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande service manquante (add, remove, list, test).");
        }

        string sub = args[0];
        var rest = args.Skip(1).ToList();
        // With a session id, every subcommand except `test` first calls `ResolveExplicit` and
        // discards the result. Any exception it raises stops the command before dispatch. `test`
        // is excluded because it resolves the session itself, with the inactivity timeout.
        if (sessionId != null && sub != "test")
        {
            // Une lecture de service doit rester cohérente avec l'invocation de la session.
            SessionStore.Load().ResolveExplicit(sessionId);
        }

        return sub switch
        {
            "add" => Add(catalog, rest),
            "remove" => Remove(catalog, rest),
            "list" => List(catalog, rest.Contains("--json")),
            "test" => Test(catalog, sessionId, rest),
            _ => throw new CliException(ExitCodes.UsageError, "sous-commande service inconnue : " + sub)
        };
    }

    /// <summary>
    /// Enregistre un service. <c>--header</c>
    /// répétable : en-têtes par défaut ajoutés à chaque appel.
    /// <c>--auth</c> choisit le mode d'authentification ; la clé d'API entre sur l'entrée standard comme les secrets.
    /// </summary>
    private static int Add(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        // Each option may appear anywhere; a repeated option keeps its last value, so `--auth
        // basic --auth bearer` ends as bearer.
        string? name = null, url = null, basePath = null;
        string? auth = null, user = null, apiKeyHeader = null;
        bool passwordFromStdin = false, tokenFromStdin = false;
        // Ordinal keys: `X-A` and `x-a` are kept as two headers, while the same exact name given
        // twice keeps the last value.
        var headers = new Dictionary<string, string>(StringComparer.Ordinal);
        for (int i = 0; i < args.Count; i++)
        {
            switch (args[i])
            {
                case "--base-url":
                    url = NextValue(args, ref i, "--base-url");
                    break;
                case "--base-path":
                    basePath = NextValue(args, ref i, "--base-path");
                    break;
                case "--auth":
                    auth = NextValue(args, ref i, "--auth");
                    break;
                case "--user":
                    user = NextValue(args, ref i, "--user");
                    break;
                case "--password-stdin":
                    passwordFromStdin = true;
                    break;
                case "--token-stdin":
                    tokenFromStdin = true;
                    break;
                case "--api-key-header":
                    apiKeyHeader = NextValue(args, ref i, "--api-key-header");
                    break;
                case "--header":
                {
                    string raw = NextValue(args, ref i, "--header");
                    // Splitting on the first colon lets the value itself contain colons. For
                    // example, `Host: api:8443` gives name `Host` and value `api:8443`.
                    int colon = raw.IndexOf(':');
                    // -1 (no colon) and 0 (empty name, as in `: v`) are both rejected.
                    if (colon <= 0)
                    {
                        throw new CliException(
                            ExitCodes.UsageError, "valeur de --header invalide : " + raw + " (attendu \"Nom: valeur\").");
                    }

                    headers[raw[..colon].Trim()] = raw[(colon + 1)..].Trim();
                    break;
                }
                default:
                    // Only the first bare argument becomes the name; a second bare word, or any
                    // unknown dash option, is an error.
                    if (name == null && !args[i].StartsWith('-'))
                    {
                        name = args[i];
                    }
                    else
                    {
                        throw new CliException(ExitCodes.UsageError, "argument inconnu pour service add : " + args[i]);
                    }

                    break;
            }
        }

        if (name == null || url == null)
        {
            throw new CliException(
                ExitCodes.UsageError,
                "usage : service add <nom>|<espace>/<nom> --base-url <url> [--base-path <chemin>] [--auth none|basic|bearer|api-key]\n"
                + "        auth basic   : --user <utilisateur> --password-stdin\n"
                + "        auth bearer  : --token-stdin\n"
                + "        auth api-key : --token-stdin [--api-key-header <nom>]");
        }

        if (!Uri.TryCreate(url, UriKind.Absolute, out var parsedUrl) ||
            parsedUrl.Scheme is not ("http" or "https"))
        {
            throw new CliException(ExitCodes.UsageError, "valeur de --base-url invalide : " + url + " (url http/https attendue).");
        }

        // Chemin de base : un chemin Windows absolu est refusé.
        if (basePath != null)
        {
            RequestPath.RejectWindowsAbsolute(basePath, "chemin de base (--base-path)");
        }

        // The credential is built, and stdin consumed, before any namespace resolution or write,
        // so an invalid flag combination or an empty secret leaves the stored configuration
        // unchanged.
        var authMethod = ParseAuthMethod(auth);
        var credential = BuildCredential(authMethod, user, passwordFromStdin, tokenFromStdin, apiKeyHeader);
        var (ns, local) = catalog.ResolveServiceForWrite(name);
        string display = ns.Qualify(local);
        // An existing entry is not an error: it is overwritten below along with its credential.
        if (ns.Services.ContainsKey(local))
        {
            Terminal.Diagnostic("le service " + display + " existe déjà — déclaration et identifiants remplacés.");
        }

        // `ApiKeyHeader` is kept only in api-key mode. In basic mode `BuildCredential` does not
        // reject `--api-key-header`, and its value is dropped here.
        var service = new ServiceConfig
        {
            BaseUrl = url,
            BasePath = basePath,
            AuthMethod = authMethod,
            ApiKeyHeader = authMethod == AuthMethodEnum.ApiKey ? apiKeyHeader : null,
            DefaultHeaders = headers.Count > 0 ? headers : null
        };
        // The declaration is saved before the credential store is updated.
        ns.Config.Config.Services[local] = service;
        ns.Config.Save();
        // Without a credential, any secret left from an earlier declaration under the same name is
        // removed, so switching a service to `none` does not keep a stale password or token.
        if (credential == null)
        {
            ns.Credentials.Remove(local);
        }
        else
        {
            ns.Credentials.Set(local, credential);
        }

        Terminal.Diagnostic($"service enregistré : {display} → {UrlPrefix(service)} (auth : {AuthLabel(authMethod)}) [{ns.Directory}]");
        return ExitCodes.Success;
    }

    /// <summary>
    /// A missing `--auth` is treated as `none`.
    /// </summary>
    private static AuthMethodEnum ParseAuthMethod(string? auth)
        => auth switch
        {
            null or "none" => AuthMethodEnum.None,
            "basic" => AuthMethodEnum.Basic,
            "bearer" => AuthMethodEnum.Bearer,
            "api-key" => AuthMethodEnum.ApiKey,
            _ => throw new CliException(ExitCodes.UsageError, "valeur de --auth invalide : " + auth + " (none, basic, bearer, api-key).")
        };

    /// <summary>
    /// `ApiKey` would print as `apikey` through `ToString`, so it is special-cased to match the
    /// `--auth api-key` spelling.
    /// </summary>
    private static string AuthLabel(AuthMethodEnum method) => method == AuthMethodEnum.ApiKey ? "api-key" : method.ToString().ToLowerInvariant();

    /// <summary>
    /// Identifiant à enregistrer pour la méthode : <c>null</c> pour <c>none</c> (toute donnée
    /// résiduelle est écartée par l'appelant). Les secrets entrent sur l'entrée standard.
    /// </summary>
    private static ServiceCredential? BuildCredential(
        AuthMethodEnum authMethod, string? userName, bool passwordFromStdin, bool tokenFromStdin, string? apiKeyHeader)
    {
        // Each mode enforces its own flag combination before reading stdin, so a misuse fails
        // without consuming the secret.
        switch (authMethod)
        {
            case AuthMethodEnum.None:
                if (userName != null || passwordFromStdin || tokenFromStdin || apiKeyHeader != null)
                {
                    throw new CliException(
                        ExitCodes.UsageError,
                        "--user, --password-stdin, --token-stdin et --api-key-header exigent --auth basic|bearer|api-key.");
                }
                return null;

            case AuthMethodEnum.Basic:
                // Basic requires both a user and a stdin password and forbids `--token-stdin`.
                // `--api-key-header` is not checked here.
                if (userName == null || !passwordFromStdin || tokenFromStdin)
                {
                    throw new CliException(
                        ExitCodes.UsageError,
                        "auth basic : --user <utilisateur> et --password-stdin requis (sans --token-stdin).");
                }
                return new ServiceCredential { UserName = userName, Password = ReadSecretFromStdin("mot de passe") };

            case AuthMethodEnum.Bearer:
                if (!tokenFromStdin || userName != null || passwordFromStdin || apiKeyHeader != null)
                {
                    throw new CliException(
                        ExitCodes.UsageError,
                        "auth bearer : --token-stdin requis (sans --user, --password-stdin ni --api-key-header).");
                }
                return new ServiceCredential { Token = ReadSecretFromStdin("jeton") };

            // `ParseAuthMethod` yields only four values, so the default branch can only be
            // `ApiKey`; its header name stays optional.
            default: // AuthMethodEnum.ApiKey
                if (!tokenFromStdin || userName != null || passwordFromStdin)
                {
                    throw new CliException(
                        ExitCodes.UsageError,
                        "auth api-key : --token-stdin requis (sans --user ni --password-stdin).");
                }
                return new ServiceCredential { Token = ReadSecretFromStdin("clé d'api") };
        }
    }

    private static int Remove(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : service remove <nom>|<espace>/<nom>");
        }

        // An unknown name is reported and exits with success, so removing twice is harmless.
        var hit = catalog.TryResolveService(args[0]);
        if (hit == null)
        {
            Terminal.Diagnostic("service inconnu : " + args[0] + " — rien à supprimer.");
            return ExitCodes.Success;
        }

        var (ns, local) = hit.Value;
        // Both the declaration and the stored credential are dropped from the resolved namespace
        // before the configuration file is saved.
        ns.Config.Config.Services.Remove(local);
        ns.Credentials.Remove(local);
        ns.Config.Save();
        Terminal.Diagnostic("service supprimé : " + ns.Qualify(local));
        return ExitCodes.Success;
    }

    /// <summary>
    /// Liste des services de toutes les configurations visibles ; chaque entrée est étiquetée par son espace.
    /// </summary>
    private static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            // Keys are the namespace-qualified names, so services with the same local name in
            // different namespaces stay distinct in the JSON object.
            var all = catalog.Services().ToDictionary(
                e => e.Namespace.Qualify(e.Name),
                e => e.Service,
                StringComparer.Ordinal);
            Terminal.Out(JsonSerializer.Serialize(all, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        // `any` distinguishes an empty catalog from one with entries, because `Services()` is only
        // enumerated once.
        bool any = false;
        foreach (var (ns, local, service) in catalog.Services())
        {
            any = true;
            Terminal.Out($"{ns.Qualify(local)}  {UrlPrefix(service)}  [auth : {AuthLabel(service.AuthMethod)}]");
        }

        if (!any)
        {
            Terminal.Out("(aucun service déclaré)");
        }

        return ExitCodes.Success;
    }

    /// <summary>URL de base du service à afficher.</summary>
    private static string UrlPrefix(ServiceConfig service) => RestRunner.BuildUrl(service, "");

    /// <summary>
    /// <c>service test</c> : envoie une requête <c>GET</c> au service sur le chemin
    /// donné (<c>/</c> par défaut). La requête passe par la décision locale au même titre qu'un
    /// appel réel : en deny, la tentative est journalisée puis refusée (254) ;
    /// sinon l'identifiant est résolu, l'appel exécuté et journalisé, et le code de sortie est
    /// déduit du statut HTTP comme pour un appel, 251 en cas de délai dépassé.
    /// </summary>
    private static int Test(ConfigCatalog catalog, string? sessionId, IReadOnlyList<string> args)
    {
        string? spec = null;
        // The test path defaults to `/` when `--path` is absent.
        string path = "/";
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i] == "--path")
            {
                path = NextValue(args, ref i, "--path");
            }
            else if (spec == null && !args[i].StartsWith('-'))
            {
                spec = args[i];
            }
            else
            {
                throw new CliException(ExitCodes.UsageError, "argument inconnu pour service test : " + args[i]);
            }
        }

        if (spec == null)
        {
            throw new CliException(ExitCodes.UsageError, "usage : service test <nom>|<espace>/<nom> [--path <chemin>]");
        }

        // Unlike `Remove`, this uses `ResolveService`, which is not the Try variant;
        // `ns.Services[local]` below relies on that resolution having found the service.
        var (ns, local) = catalog.ResolveService(spec);
        string service = ns.Qualify(local);
        var serviceConfig = ns.Services[local];
        // The path is normalised before policy evaluation, and the policy sees the `ForPolicy`
        // form, as `policy check` does.
        path = RequestPath.Require(path, "chemin de test");

        var eval = PolicyEvaluator.Evaluate(ns.Policy, local, "GET", RequestPath.ForPolicy(path));

        // The session is resolved before the deny branch, so refused attempts are also recorded.
        var store = SessionStore.Load();
        var session = store.Resolve(sessionId, catalog.GlobalDefaults.SessionInactivityMinutes);

        string rawUrl = RestRunner.BuildUrl(serviceConfig, path);
        // This lookup does not require a credential, so a refusal can be logged even when none is
        // stored; it serves only to mask secrets.
        var storedCredential = ns.Credentials.Credentials.TryGetValue(local, out var cred) ? cred : null;
        if (eval.Decision == PolicyDecisionEnum.Deny)
        {
            // A refused call sends nothing, so redaction runs over the URL with empty headers and
            // bodies. The log entry has a null status and zero duration.
            var denied = Redactor.MaskSecrets(
                Redactor.Apply(eval.RedactRules, rawUrl, new Dictionary<string, string>(), null, new Dictionary<string, string>(), ""),
                storedCredential);
            SessionLogger.LogInvoke(
                session, service, "GET", Redactor.MaskSecretsIn(path, storedCredential),
                eval.Decision, eval.MatchedRule?.Display(), false,
                denied.Url, denied.RequestHeaders, denied.RequestBody,
                null, denied.ResponseHeaders, denied.ResponseBody, denied.Redacted,
                0L, false,
                0,
                null);
            store.Touch(session);
            // `MatchedRule!` assumes a deny decision always comes with the rule that produced it.
            throw new CliException(
                ExitCodes.Denied, "test refusé par la politique (deny : " + eval.MatchedRule!.Display() + ").");
        }

        // A credential is required only when the service uses authentication.
        var credential = serviceConfig.AuthMethod == AuthMethodEnum.None ? null : ns.Credentials.Require(local);
        // The URL printed to the terminal passes through the same redaction and secret masking as
        // the logged one.
        string toReport = Redactor.MaskSecretsIn(
            Redactor.Apply(eval.RedactRules, rawUrl, new Dictionary<string, string>(), null, new Dictionary<string, string>(), "").Url,
            credential);

        Terminal.Out("service : " + service + " → " + toReport);
        Terminal.Out("auth    : " + AuthLabel(serviceConfig.AuthMethod));

        // The timeout comes from the namespace defaults.
        var raw = RestRunner.Execute(
            serviceConfig, credential, "GET", rawUrl, null, Array.Empty<KeyValuePair<string, string>>(),
            TimeSpan.FromSeconds(ns.Defaults.TimeoutSeconds), null, path);
        // Redaction rules run first and secret masking second, on every part of the exchange that
        // is logged.
        var redacted = Redactor.MaskSecrets(
            Redactor.Apply(eval.RedactRules, rawUrl, raw.RequestHeaders, null, raw.ResponseHeaders, raw.Body), credential);
        // The reason phrase and the redirect location are masked separately because they are not
        // part of the redacted set.
        string reason = Redactor.MaskReason(raw.ReasonPhrase, eval.RedactRules, credential);

        SessionLogger.LogInvoke(
            session, service, "GET", Redactor.MaskSecretsIn(RequestPath.ForPolicy(path), credential),
            eval.Decision, eval.MatchedRule?.Display(), false,
            redacted.Url, redacted.RequestHeaders, redacted.RequestBody,
            raw.StatusCode, redacted.ResponseHeaders, redacted.ResponseBody, redacted.Redacted,
            raw.DurationMs, raw.TimedOut,
            0,
            Redactor.MaskLocation(raw.Location, eval.RedactRules, credential));
        RestDebugLog.RecordCall(
            service, "GET", redacted, raw.StatusCode, reason, raw.DurationMs, raw.TimedOut, 0);
        // The session is touched only after both log writes.
        store.Touch(session);

        // A timeout returns `ExitCodes.Timeout` before the status is read; `StatusCode!` below
        // relies on every response that did not time out having a status.
        if (raw.TimedOut)
        {
            Terminal.Out("réponse : (délai dépassé)");
            return ExitCodes.Timeout;
        }

        Terminal.Out($"réponse : {raw.StatusCode} {reason} ({raw.DurationMs} ms)");
        return ExitCodes.FromHttpStatus(raw.StatusCode!.Value);
    }

    /// <summary>
    /// Lit un secret sur l'entrée standard. Un retour à la ligne terminal est retiré, les
    /// autres espaces sont conservés. Vide → usage ; entrée interactive → usage.
    /// </summary>
    private static string ReadSecretFromStdin(string label)
    {
        // Input from an interactive terminal is rejected rather than prompted for, so a secret is
        // never typed at the console.
        if (System.Console.IsInputRedirected)
        {
            // Tolère le BOM d'un fichier UTF-8 produit par PowerShell Out-File.
            string value = System.Console.In.ReadToEnd().TrimStart('\uFEFF').TrimEnd('\r', '\n');
            // `TrimEnd` removes every trailing CR and LF, not just one: `"abc\r\n\n"` gives
            // `"abc"`. Input made only of line breaks therefore ends up empty and is rejected.
            if (value.Length == 0)
            {
                throw new CliException(ExitCodes.UsageError, label + " vide reçu sur stdin.");
            }

            return value;
        }

        throw new CliException(
            ExitCodes.UsageError, label + " attendu sur l'entrée standard (ex. `echo … | restapi-client service add …`).");
    }

    /// <summary>
    /// The index is advanced through `ref` so the caller's loop skips the value. The next argument
    /// is taken as-is even if it starts with a dash, so `--user --token-stdin` sets the user name
    /// to `--token-stdin`.
    /// </summary>
    private static string NextValue(IReadOnlyList<string> args, ref int index, string option)
    {
        if (index + 1 >= args.Count)
        {
            throw new CliException(ExitCodes.UsageError, "valeur manquante pour " + option + ".");
        }

        return args[++index];
    }
}
