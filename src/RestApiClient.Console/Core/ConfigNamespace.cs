using System.Text.RegularExpressions;

namespace RestApiClient.Console.Core;

/// <summary>
/// Un espace de configuration : le sous-répertoire du répertoire racine des configurations qui lui
/// donne son nom (<c>default</c>, <c>production</c>…), avec son propre
/// <c>config.json</c> (<see cref="AppConfigStore"/>), <c>credentials.json</c> (<see cref="CredentialStore"/>)
/// et <c>policies.json</c> (<see cref="PolicyStore"/>). Les identifiants et les règles sont chargés
/// à la première lecture.
/// </summary>
public sealed partial class ConfigNamespace {
    public const string DefaultName = "default";
    public const string SessionsDirectoryName = "sessions";

    private CredentialStore? _credentials;
    private PolicyStore? _policy;

    /// <summary>Nom d'espace valide : première lettre ou chiffre, puis lettres, chiffres, <c>.</c>, <c>_</c> ou <c>-</c>.</summary>
    [GeneratedRegex("^[A-Za-z0-9][A-Za-z0-9._-]*$")]
    private static partial Regex ValidNameRegex();

    public ConfigNamespace(string name, string directory) {
        Name = name;
        Directory = directory;
        // config.json is read immediately. Credentials and policies wait until first access.
        Config = AppConfigStore.Load(directory);
    }

    public string Name { get; }
    public string Directory { get; }
    public AppConfigStore Config { get; }
    /// <summary>
    /// The first load is cached, so later changes to the file on disk are not reread.
    /// </summary>
    public CredentialStore Credentials => _credentials ??= CredentialStore.Load(Directory);
    public PolicyStore Policy => _policy ??= PolicyStore.Load(Directory, Name);

    /// <summary>
    /// Case-sensitive: "Default" is an ordinary namespace.
    /// </summary>
    public bool IsDefault => Name == DefaultName;
    public IReadOnlyDictionary<string, ServiceConfig> Services => Config.Config.Services;
    public AppDefaults Defaults => Config.Config.Defaults;

    /// <summary>Nom affichable d'un service de cet espace.</summary>
    public string Qualify(string serviceName) => QualifiedName.Qualify(Name, serviceName);

    /// <summary>
    /// "pre-prod" and "v2.1" pass, while "-x" and ".hidden" fail. "Sessions" is refused in any
    /// case.
    /// </summary>
    public static bool IsValidName(string name) => ValidNameRegex().IsMatch(name) && !string.Equals(name, SessionsDirectoryName, StringComparison.OrdinalIgnoreCase);
}
