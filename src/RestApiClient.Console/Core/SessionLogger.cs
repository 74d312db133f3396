namespace RestApiClient.Console.Core;

using System.Globalization;
using System.Text.Json;

/// <summary>
/// Journal NDJSON (une ligne JSON par événement) des sessions interactives,
/// dans <see cref="SessionStore.SessionsDirectory"/> — un fichier par
/// session. Best-effort : toute erreur d'écriture est remontée
/// sur l'erreur de diagnostic.
/// </summary>
public static class SessionLogger
{
    /// <summary>Taille max du corps consigné : le surplus est tronqué.</summary>
    public const int BodyLogMaxChars = 65_536;

    // Les trois records du journal vivent ici : ce sont
    // des formes sérialisées, détail d'implémentation du logger.
    private sealed record StartedEvent(string At, SessionEventTypeEnum Type, string Mode);

    private sealed record EndedEvent(string At, SessionEventTypeEnum Type);

    private sealed record InvokeEvent(
        string At,
        SessionEventTypeEnum Type,
        string Service,
        string Method,
        string Path,
        PolicyDecisionEnum Decision,
        string MatchedRule,
        bool Once,
        string Url,
        Dictionary<string, string> RequestHeaders,
        string? RequestBody,
        int? StatusCode,
        Dictionary<string, string> ResponseHeaders,
        string ResponseBody,
        bool Redacted,
        bool Truncated,
        long DurationMs,
        bool TimedOut,
        int RedirectHop,
        string Location);

    /// <summary>Événement de début de session (<c>mode</c> : auto | explicit).</summary>
    public static void LogStarted(SessionInfo session, bool explicitStart)
        => Append(session, new StartedEvent(
            Timestamp(), SessionEventTypeEnum.SessionStarted, explicitStart ? "explicit" : "auto"));

    public static void LogEnded(SessionInfo session)
        => Append(session, new EndedEvent(Timestamp(), SessionEventTypeEnum.SessionEnded));

    /// <summary>
    /// Événement d'invocation : décision de la politique + la requête et la
    /// réponse consignées telles qu'elles sont sur le fil — masque appliqué.
    /// </summary>
    public static void LogInvoke(
        SessionInfo session,
        string service,
        string method,
        string path,
        PolicyDecisionEnum decision,
        string matchedRule,
        bool once,
        string url,
        IReadOnlyDictionary<string, string> requestHeaders,
        string? requestBody,
        int? statusCode,
        IReadOnlyDictionary<string, string> responseHeaders,
        string responseBody,
        bool redacted,
        long durationMs,
        bool timedOut,
        int redirectHop,
        string location)
    {
        // Computed from the raw lengths before Cap, so the flag covers both bodies: a 70,000-char
        // response with a short request still sets Truncated.
        var bodyTruncated =
            (requestBody?.Length ?? 0) > BodyLogMaxChars ||
            responseBody.Length > BodyLogMaxChars;

        // Headers are copied into new dictionaries, so the logged event holds its own entries.
        Append(session, new InvokeEvent(
            Timestamp(),
            SessionEventTypeEnum.Invoke,
            service,
            method,
            path,
            decision,
            matchedRule,
            once,
            url,
            new Dictionary<string, string>(requestHeaders),
            Cap(requestBody),
            statusCode,
            new Dictionary<string, string>(responseHeaders),
            Cap(responseBody) ?? string.Empty,
            redacted,
            bodyTruncated,
            durationMs,
            timedOut,
            redirectHop,
            location));
    }

    /// <summary>
    /// A null body stays null; a 70,000-char body keeps its first 65,536 chars.
    /// </summary>
    private static string? Cap(string? body)
    {
        if (body is null || body.Length <= BodyLogMaxChars) return body;
        return body[..BodyLogMaxChars];
    }

    private static void Append<T>(SessionInfo session, T logEvent)
    {
        if (SessionStore.Disabled) return;

        try
        {
            // Run on every append, so a directory removed between events is recreated.
            SessionStore.CreateSessionsDirectory();
            var path = Path.Combine(
                SessionStore.SessionsDirectory, session.JournalFileName());
            // Checked before opening, because FileMode.Append creates the file and would make it
            // look existing afterwards.
            var isNew = !File.Exists(path);

            var options = new FileStreamOptions
            {
                Mode = FileMode.Append,
                Access = FileAccess.Write
            };

            // Protection du journal : le masque s'applique en écriture, mais
            // le fichier reste sur le disque. Sur Unix, créé en 0600. Sous
            // Windows, UnixCreateMode n'a pas d'effet — le héritage d'ACL
            // fait foi (diag signalé à la création).
            if (!OperatingSystem.IsWindows())
            {
                // Applies only when the file is created; an existing journal keeps its current
                // permissions.
                options.UnixCreateMode =
                    UnixFileMode.UserRead | UnixFileMode.UserWrite;
            }

            using (var writer = new StreamWriter(new FileStream(path, options)))
            {
                // One serialized event plus a newline per call keeps the file one JSON object per
                // line.
                writer.Write(JsonSerializer.Serialize(logEvent, JsonDefaults.LogLine) + Environment.NewLine);
            }

            // Shown once per journal, on the write that created the file.
            if (isNew && OperatingSystem.IsWindows())
            {
                Terminal.Diagnostic(
                    $"journal de session créé : {path} — restreindre l'accès à ce fichier (ACL) sous Windows.");
            }
        }
        catch (Exception exception)
        {
            // Every exception ends here, so a logging failure never reaches the caller of
            // LogStarted, LogEnded or LogInvoke.
            Terminal.Diagnostic($"journalisation de session impossible : {exception.Message}");
        }
    }

    /// <summary>
    /// UTC to the second, with invariant culture: events within the same second share a timestamp.
    /// </summary>
    private static string Timestamp() => DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
}
