/*
 * Runs the "session" subcommands (start, end, current, list) against a SessionStore that is loaded
 * once per call. The inactivity window from the catalog's global defaults goes to end, current and
 * list, which use it to decide whether a session still counts as active. Results go to
 * Terminal.Out and status messages to Terminal.Diagnostic. Each subcommand returns
 * ExitCodes.Success, and bad usage throws CliException with UsageError.
 */
using System.Text.Json;
using RestApiClient.Console.Core;

namespace RestApiClient.Console.Commands;

public static class SessionCommand
{
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande session manquante (start, end, current, list).");
        }
        // Disabled sessions only produce a warning here; the store is still loaded and the
        // subcommand still runs.
        if (SessionStore.Disabled)
        {
            Terminal.Diagnostic("inscription locale des sessions désactivée (--no-sessions ou RESTAPICLIENT_NO_SESSIONS=1) — aucune donnée n'est persistée.");
        }
        var store = SessionStore.Load();
        var inactivity = catalog.GlobalDefaults.SessionInactivityMinutes;
        var sub = args[0];
        // Because "--json" is found with Contains, it may appear anywhere after the subcommand,
        // and current and list ignore any other arguments.
        var rest = args.Skip(1).ToList();
        return sub switch
        {
            "start" => Start(store, rest),
            "end" => End(store, rest, inactivity),
            "current" => Current(store, rest.Contains("--json"), inactivity),
            "list" => List(store, rest.Contains("--json"), inactivity),
            _ => throw new CliException(ExitCodes.UsageError, $"sous-commande session inconnue : {sub}"),
        };
    }

    private static int Start(SessionStore store, IReadOnlyList<string> args)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session start [<id>]");
        }
        // The id is optional and null is passed when it is absent; stdout carries only the
        // resulting id, and the readable message goes to diagnostics.
        var session = store.Create(args.Count == 1 ? args[0] : null, true);
        Terminal.Out(session.Id);
        Terminal.Diagnostic($"session démarrée : {session.Id}");
        return ExitCodes.Success;
    }

    private static int End(SessionStore store, IReadOnlyList<string> args, int inactivityMinutes)
    {
        if (args.Count > 1)
        {
            throw new CliException(ExitCodes.UsageError, "usage : session end [<id>]");
        }
        SessionInfo? target;
        // An explicit id can match any stored session, while without one only a session active
        // within the inactivity window is found; finding nothing is reported but still counts as
        // success.
        if (args.Count == 1)
        {
            target = store.Find(args[0]);
            if (target == null)
            {
                Terminal.Diagnostic($"session inconnue : {args[0]} — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        else
        {
            target = store.FindActive(inactivityMinutes);
            if (target == null)
            {
                Terminal.Diagnostic("aucune session active — rien à terminer.");
                return ExitCodes.Success;
            }
        }
        // Ending a session that has already ended is a harmless no-op and still returns Success.
        if (target.EndedAt != null)
        {
            Terminal.Diagnostic($"la session {target.Id} est déjà terminée.");
            return ExitCodes.Success;
        }
        store.End(target);
        Terminal.Diagnostic($"session terminée : {target.Id}");
        return ExitCodes.Success;
    }

    private static int Current(SessionStore store, bool json, int inactivityMinutes)
    {
        var active = store.FindActive(inactivityMinutes);
        if (json)
        {
            // When no session is active the literal null is printed, so JSON output is always a
            // valid document.
            Terminal.Out(active == null ? "null" : JsonSerializer.Serialize(ToView(active, inactivityMinutes), JsonDefaults.Output));
            return ExitCodes.Success;
        }
        if (active == null)
        {
            Terminal.Out("(aucune session active)");
            return ExitCodes.Success;
        }
        // For example, with last activity at 10:00, 30 minutes of inactivity and now at 10:12:30,
        // 17.5 minutes remain, shown as 18; a negative value after expiry is clamped to 0.
        var remaining = active.LastActivityAt.AddMinutes(inactivityMinutes) - DateTime.UtcNow;
        Terminal.Out($"session    : {active.Id}");
        Terminal.Out($"début      : {active.StartedAt:yyyy-MM-ddTHH:mm:ssZ}");
        Terminal.Out($"activité   : {active.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        Terminal.Out($"expiration : dans {Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes))} min");
        return ExitCodes.Success;
    }

    private static int List(SessionStore store, bool json, int inactivityMinutes)
    {
        // Sessions are sorted by most recent activity first, for both JSON and text output.
        var sessions = store.Sessions.OrderByDescending(s => s.LastActivityAt).ToList();
        if (json)
        {
            Terminal.Out(JsonSerializer.Serialize(sessions.Select(s => ToView(s, inactivityMinutes)).ToList(), JsonDefaults.Output));
            return ExitCodes.Success;
        }
        if (sessions.Count == 0)
        {
            Terminal.Out("(aucune session)");
            return ExitCodes.Success;
        }
        // One captured instant is shared by every row, so all states are judged at the same
        // moment.
        var now = DateTime.UtcNow;
        foreach (var session in sessions)
        {
            var state = session.State(inactivityMinutes, now).ToString().ToLowerInvariant();
            // The state is padded to 7 characters, the length of "expired", which keeps the
            // activity column aligned.
            Terminal.Out($"{session.Id}  {state,-7}  activité : {session.LastActivityAt:yyyy-MM-ddTHH:mm:ssZ}");
        }
        return ExitCodes.Success;
    }

    /// <summary>
    /// The state is computed with a fresh DateTime.UtcNow on each call, so each list element is
    /// evaluated at its own instant.
    /// </summary>
    private static object ToView(SessionInfo session, int inactivityMinutes) => new
    {
        session = session.Id,
        startedAt = session.StartedAt,
        lastActivityAt = session.LastActivityAt,
        endedAt = session.EndedAt,
        state = session.State(inactivityMinutes, DateTime.UtcNow).ToString().ToLowerInvariant(),
    };
}
