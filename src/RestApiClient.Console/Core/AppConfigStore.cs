using System.Text.Json;

namespace RestApiClient.Console.Core;

/// <summary>
/// Fichier <c>config.json</c> d'un espace de configuration : défauts et services déclarés.
/// Absent, la configuration est vide et rien n'est écrit avant le premier enregistrement.
/// </summary>
public sealed class AppConfigStore {
    public const string FileName = "config.json";

    public string Directory { get; }
    public AppConfig Config { get; }

    private AppConfigStore(string directory, AppConfig config) {
        Directory = directory;
        Config = config;
    }

    public string FilePath => Path.Combine(Directory, FileName);

    public static AppConfigStore Load(string directory) {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) {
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
        System.IO.Directory.CreateDirectory(Directory);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(Config, JsonDefaults.Files) + System.Environment.NewLine);
    }
}
