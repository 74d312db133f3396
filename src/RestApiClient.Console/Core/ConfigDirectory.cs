namespace RestApiClient.Console.Core;

/// <summary>
/// Résolution du répertoire racine des configurations du CLI. L'ordre est :
/// <c>--config-dir</c> &gt; variable d'environnement RESTAPICLIENT_HOME &gt; la racine des
/// configurations du répertoire courant si elle existe &gt; répertoire utilisateur
/// (<see cref="HomeRoot"/>) s'il existe &gt; racine locale (défaut, créée au premier écrit).
/// Les chemins relatifs et le <c>~</c> initial se résolvent.
/// </summary>
public static class ConfigDirectory {
    public const string EnvironmentVariable = "RESTAPICLIENT_HOME";
    /// <summary>Répertoire des configurations, sous le répertoire courant ou le répertoire utilisateur.</summary>
    public const string ConfDirectoryName = ".conf";
    public const string ToolName = "restapi-client";
    /// <summary>Ancien répertoire caché de la configuration locale.</summary>
    public const string LegacyDirectoryName = ".restapi-client";
    /// <summary>Journaux de debug : repère caché de premier niveau, en miroir des configurations.</summary>
    public const string LogDirectoryName = ".log";
    /// <summary>
    /// This is recomputed from the current directory on every access.
    /// </summary>
    public static string LocalRoot => Path.Combine(System.Environment.CurrentDirectory, ConfDirectoryName, ToolName);
    public static string HomeRoot => Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ConfDirectoryName, ToolName);

    /// <summary>Racine active pour cette exécution.</summary>
    public static string Root { get; private set; } = LocalRoot;

    public static ConfigRootSourceEnum Source { get; private set; } = ConfigRootSourceEnum.Local;

    /// <summary>
    /// Root and Source are set as side effects. An override or variable that is only whitespace
    /// counts as absent.
    /// </summary>
    public static string Resolve(string? overrideDirectory) {
        if (!string.IsNullOrWhiteSpace(overrideDirectory)) {
            Source = ConfigRootSourceEnum.Override;
            // The leading ~ is expanded first, then a relative path is resolved against the
            // current directory.
            return Root = Path.GetFullPath(ExpandHome(overrideDirectory));
        }
        string? environment = System.Environment.GetEnvironmentVariable(EnvironmentVariable);
        if (!string.IsNullOrWhiteSpace(environment)) {
            Source = ConfigRootSourceEnum.Environment;
            return Root = Path.GetFullPath(ExpandHome(environment));
        }
        string localRoot = LocalRoot;
        // Repli sur la racine du répertoire utilisateur lorsque le répertoire courant n'a pas la sienne.
        if (!Directory.Exists(localRoot) && Directory.Exists(HomeRoot)) {
            Source = ConfigRootSourceEnum.Home;
            return Root = HomeRoot;
        }
        Source = ConfigRootSourceEnum.Local;
        return Root = localRoot;
    }

    /// <summary>
    /// This is always under the current directory, independent of the configuration root.
    /// </summary>
    public static string LogRoot => Path.Combine(System.Environment.CurrentDirectory, LogDirectoryName, ToolName);

    public static string SourceLabel => Source switch {
        ConfigRootSourceEnum.Override => "--config-dir",
        ConfigRootSourceEnum.Environment => EnvironmentVariable,
        ConfigRootSourceEnum.Home => "profil utilisateur",
        _ => "local"
    };

    /// <summary>
    /// Only a bare "~" or a "~/" or "~\" prefix is expanded. "~/cfg" becomes "&lt;profile&gt;/cfg",
    /// while "~user/cfg" is left unchanged.
    /// </summary>
    public static string ExpandHome(string path) => path switch {
        "~" => System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile),
        _ when path.StartsWith("~/", StringComparison.Ordinal) || path.StartsWith("~\\", StringComparison.Ordinal) =>
            Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), path[2..]),
        _ => path
    };
}
