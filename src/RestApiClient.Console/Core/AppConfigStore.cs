/*
 * Loads a workspace's config.json into an AppConfig and writes it back on demand. Load builds an
 * empty AppConfig when the file is missing or holds JSON null, and turns malformed JSON into a
 * CliException with ConfigurationError. Callers change Config in place, then call Save to rewrite
 * the whole file.
 */
using System.Text.Json;

namespace RestApiClient.Console.Core;

/// <summary>
/// Fichier <c>config.json</c> d'un espace de configuration : défauts et services déclarés.
/// Absent, la configuration est vide et rien n'est écrit avant le premier enregistrement.
/// </summary>
public sealed class AppConfigStore {
    private const string FileName = "config.json";

    private readonly string _directory;

    private AppConfigStore(string directory, AppConfig config) {
        _directory = directory;
        Config = config;
    }

    public AppConfig Config { get; }

    public static AppConfigStore Load(string directory) {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) {
            // Nothing is created on disk here, so the directory may still be absent when Save
            // runs.
            return new AppConfigStore(directory, new AppConfig());
        }
        try {
            AppConfig? config = JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(path), JsonDefaults.Files);
            return new AppConfigStore(directory, config ?? new AppConfig());
        } catch (JsonException ex) {
            throw new CliException(ExitCodes.ConfigurationError, $"fichier de configuration invalide ({path}) : {ex.Message}");
        }
    }

    public void Save() {
        // Creating the directory first lets the first save succeed in a fresh workspace.
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, FileName), JsonSerializer.Serialize(Config, JsonDefaults.Files) + System.Environment.NewLine);
    }
}
