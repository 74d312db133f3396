using System.Text.Json;

namespace RestApiClient.Console.Core;

/// <summary>
/// Fichier <c>credentials.json</c> : identifiants des jetons de service, propres au répertoire de
/// l'espace de configuration — le fichier de règles <c>policies.json</c> vit à côté.
/// Réécrit à chaque mutation.
/// </summary>
public sealed class CredentialStore {
    public const string FileName = "credentials.json";

    public string Directory { get; }
    public Dictionary<string, ServiceCredential> Credentials { get; }

    private CredentialStore(string directory, Dictionary<string, ServiceCredential> credentials) {
        Directory = directory;
        Credentials = credentials;
    }

    public string FilePath => Path.Combine(Directory, FileName);

    public static CredentialStore Load(string directory) {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) {
            // A missing file gives an empty store with ordinal keys.
            return new CredentialStore(directory, new Dictionary<string, ServiceCredential>(StringComparer.Ordinal));
        }
        try {
            CredentialFile? file = JsonSerializer.Deserialize<CredentialFile>(File.ReadAllText(path), JsonDefaults.Files);
            // A file containing JSON null deserializes to null and gives an empty store.
            return new CredentialStore(directory, file?.Credentials ?? new Dictionary<string, ServiceCredential>(StringComparer.Ordinal));
        } catch (JsonException ex) {
            // Only JSON syntax errors become a configuration exit code. I/O errors propagate
            // unchanged.
            throw new CliException(ExitCodes.ConfigurationError, $"fichier d'identifiants invalide ({path}) : {ex.Message}");
        }
    }

    public ServiceCredential Require(string name) {
        return Credentials.TryGetValue(name, out ServiceCredential? credential)
            ? credential
            : throw new CliException(ExitCodes.ConfigurationError, $"identifiants absents pour le service {name} — re-déclarer le service (`restapi-client service add`).");
    }

    public void Set(string name, ServiceCredential credential) {
        // Every Set rewrites the whole file.
        Credentials[name] = credential;
        Save();
    }

    /// <summary>Supprime les identifiants d'un service (désinscription).</summary>
    public void Remove(string name) {
        // Nothing is written when the name was absent.
        if (Credentials.Remove(name)) {
            Save();
        }
    }

    public void Save() {
        // This is where a namespace created only in memory gets its directory on disk.
        System.IO.Directory.CreateDirectory(Directory);
        CredentialFile file = new() { Credentials = Credentials };
        // FileMode.Create truncates an existing file instead of appending to it.
        FileStreamOptions options = new() { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows()) {
            // 0600 dès la création : les secrets ne passent jamais par les droits par défaut
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        // The writer is disposed before permissions change, so the content is flushed first.
        using (StreamWriter writer = new(FilePath, options)) {
            writer.Write(JsonSerializer.Serialize(file, JsonDefaults.Files) + System.Environment.NewLine);
        }
        HardenPermissions();
    }

    private sealed class CredentialFile {
        public Dictionary<string, ServiceCredential> Credentials { get; set; } = new(StringComparer.Ordinal);
    }

    /// <summary>
    /// Durcissement best-effort des permissions après écriture, jamais bloquant. POSIX : 0700 sur
    /// le répertoire, 0600 sur le fichier pour qu'un utilisateur tiers du même poste ne lise pas les
    /// secrets. Windows : simple avertissement invitant à restreindre l'accès au fichier.
    /// </summary>
    private void HardenPermissions() {
        if (OperatingSystem.IsWindows()) {
            Terminal.Diagnostic($"secrets écrits dans {FilePath} — restreindre l'accès à ce fichier (ACL) sous Windows.");
            return;
        }
        try {
            // 0700 on the directory and 0600 on the file.
            System.IO.File.SetUnixFileMode(Directory, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
            System.IO.File.SetUnixFileMode(FilePath, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        } catch (Exception ex) {
            Terminal.Diagnostic($"impossible de durcir les permissions de {FilePath} : {ex.Message}");
        }
    }
}
