#pragma warning disable MA0002 // Tri ordinal explicite superflu pour les chaînes ASCII
using System.Text.Json;
using System.Text.RegularExpressions;

#pragma warning disable MA0016

namespace RestApiClient.Console.Core;

/// <summary>
/// Session nommée regroupant des requêtes HTTP consécutives.
/// </summary>
public sealed partial class SessionStore
{
    public const string DirectoryName = "sessions";
    public const string IndexFileName = "index.json";
    public const string DisableEnvironmentVariable = "RESTAPICLIENT_NO_SESSIONS";

    private const string GeneratedIdAlphabet = "abcdefghijklmnopqrstuvwxyz0123456789";

    /// <summary>Désactive l'usage des sessions pour la commande courante (option globale, défaut <c>false</c>).</summary>
    public static bool Disabled { get; set; }

    /// <summary>
    /// Usage désactivé au niveau de l'environnement (<c>1</c> ou <c>true</c>, sans distinction de casse),
    /// pour l'ensemble des commandes.
    /// </summary>
    public static bool DisabledByEnvironment()
    {
        var value = Environment.GetEnvironmentVariable(DisableEnvironmentVariable);

        // An unset variable gives null, which matches neither test, so sessions stay enabled.
        return value == "1" || string.Equals(value, "true", StringComparison.OrdinalIgnoreCase);
    }

    [GeneratedRegex("^[a-zA-Z0-9_-]{1,64}$")]
    private static partial Regex ValidIdRegex();

    public List<SessionInfo> Sessions { get; }

    private SessionStore(List<SessionInfo> sessions)
    {
        Sessions = sessions;
    }

    public static string SessionsDirectory => Path.Combine(ConfigDirectory.LogRoot, DirectoryName);

    public static string IndexFilePath => Path.Combine(SessionsDirectory, IndexFileName);

    /// <summary>
    /// Charge l'index des sessions. Usage désactivé : index vide sans lecture disque.
    /// Index inexistant : index vide, aucun fichier créé. Index illisible ou invalide : <see cref="CliException"/> (250).
    /// </summary>
    public static SessionStore Load()
    {
        // Disabled is checked first, so a disabled run never reads the disk, even when an index
        // exists.
        if (Disabled || !File.Exists(IndexFilePath))
        {
            return new SessionStore([]);
        }

        try
        {
            var json = File.ReadAllText(IndexFilePath);
            var file = JsonSerializer.Deserialize<IndexFile>(json, JsonDefaults.Files);

            // A JSON document that is just null deserializes to null and also gives an empty
            // store.
            return new SessionStore(file?.Sessions ?? []);
        }
        catch (JsonException exception)
        {
            throw new CliException(
                ExitCodes.ConfigurationError,
                $"index de sessions invalide ({IndexFilePath}) : {exception.Message}"
            );
        }
    }

    public SessionInfo? Find(string id)
    {
        // The match is ordinal and case-sensitive, so identifiers that differ only in case are
        // separate sessions.
        return Sessions.FirstOrDefault(s => s.Id == id);
    }

    /// <summary>
    /// Session active la plus récente (inactivité &lt; <paramref name="inactivityMinutes"/> min), ou null.
    /// </summary>
    public SessionInfo? FindActive(int inactivityMinutes)
    {
        var now = DateTime.UtcNow;

        // The descending sort is stable, so sessions tied on LastActivityAt keep their list order
        // and the earliest listed wins.
        return Sessions
            .Where(s => s.State(inactivityMinutes, now) == SessionStateEnum.Active)
            .OrderByDescending(s => s.LastActivityAt)
            .FirstOrDefault();
    }

    /// <summary>
    /// Sélection de session pour une requête, sans --session : reprend la session active la
    /// plus récente, sinon en crée une (reprise implicite ou création implicite).
    /// </summary>
    public SessionInfo Resolve(string? explicitId, int inactivityMinutes)
    {
        if (explicitId != null)
        {
            return ResolveExplicit(explicitId);
        }

        var active = FindActive(inactivityMinutes);

        if (active != null)
        {
            Touch(active);

            return active;
        }

        return Create(null, explicitStart: false);
    }

    /// <summary>
    /// Reprise par <c>--session</c> : réactive une session existante non terminée, ou crée une
    /// session à l'identifiant indiqué si elle est absente ; une session terminée est refusée.
    /// </summary>
    public SessionInfo ResolveExplicit(string id)
    {
        var existing = Find(id);

        if (existing == null)
        {
            // The identifier is known to be absent here, so Create's duplicate check is not
            // needed.
            return Create(id, explicitStart: false);
        }

        if (existing.EndedAt.HasValue)
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"la session {id} est terminée et ne peut pas être réutilisée — choisir un autre identifiant."
            );
        }

        Touch(existing);

        return existing;
    }

    /// <summary>
    /// Crée une session (commande <c>session start</c> ou création implicite). Identifiant
    /// auto-généré <c>YYYYMMDD-HHMMSS-xxxx</c> si <paramref name="id"/> est null ; <c>session start</c>
    /// refuse un identifiant déjà utilisé.
    /// </summary>
    public SessionInfo Create(string? id, bool explicitStart)
    {
        if (id != null)
        {
            if (!ValidIdRegex().IsMatch(id))
            {
                throw new CliException(
                    ExitCodes.UsageError,
                    $"identifiant de session invalide : {id} (1 à 64 caractères parmi [a-zA-Z0-9_-])."
                );
            }

            // Only session start rejects an existing id. In this class, the implicit path reaches
            // here only with absent or generated identifiers.
            if (explicitStart && Find(id) != null)
            {
                throw new CliException(ExitCodes.UsageError, $"la session {id} existe déjà.");
            }
        }
        else
        {
            id = GenerateId();
        }

        var now = DateTime.UtcNow;
        var session = new SessionInfo
        {
            Id = id,
            StartedAt = now,
            LastActivityAt = now,
            JournalFile = $"{now.ToLocalTime():yyyyMMddHHmmss}-{id}.jsonl",
        };

        // The session is added before Save so it is in the persisted index before being logged.
        Sessions.Add(session);
        Save();
        SessionLogger.LogStarted(session, explicitStart);

        // Only implicit creations are announced, and only when sessions are enabled.
        if (!explicitStart && !Disabled)
        {
            Terminal.Diagnostic($"nouvelle session créée : {session.Id}");
        }

        return session;
    }

    /// <summary>Met à jour l'activité ; non persistée si l'usage des sessions est désactivé.</summary>
    public void Touch(SessionInfo session)
    {
        session.LastActivityAt = DateTime.UtcNow;

        Save();
    }

    /// <summary>Termine la session ; l'index n'est pas persisté si l'usage des sessions est désactivé.</summary>
    public void End(SessionInfo session)
    {
        session.EndedAt = DateTime.UtcNow;
        // An ended session's last activity is set equal to its end time.
        session.LastActivityAt = session.EndedAt.Value;

        Save();
        SessionLogger.LogEnded(session);
    }

    /// <summary>Persiste l'index. Sans effet si l'usage est désactivé.</summary>
    public void Save()
    {
        if (Disabled)
        {
            return;
        }

        CreateSessionsDirectory();

        var file = new IndexFile { Sessions = Sessions };
        var json = JsonSerializer.Serialize(file, JsonDefaults.Files);

        File.WriteAllText(IndexFilePath, json + Environment.NewLine);
    }

    /// <summary>Répertoire des sessions, créé s'il est absent (<c>700</c> sur Unix).</summary>
    public static void CreateSessionsDirectory()
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(SessionsDirectory);

            return;
        }

        // The 700 mode applies only when the directory is created. An existing directory keeps its
        // permissions.
        Directory.CreateDirectory(
            SessionsDirectory,
            UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
        );
    }

    private string GenerateId()
    {
        string id;

        do
        {
            // Four characters from a 36-symbol alphabet give 36^4 = 1,679,616 suffixes per second.
            // The loop redraws only when the result clashes with an existing identifier.
            var suffix = string.Concat(
                Enumerable.Range(0, 4).Select(_ => GeneratedIdAlphabet[Random.Shared.Next(GeneratedIdAlphabet.Length)])
            );

            id = $"{DateTime.UtcNow:yyyyMMdd-HHmmss}-{suffix}";
        } while (Find(id) != null);

        return id;
    }

    private sealed class IndexFile
    {
        public List<SessionInfo> Sessions { get; set; } = [];
    }
}
