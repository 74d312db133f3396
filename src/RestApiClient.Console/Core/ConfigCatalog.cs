using System.Linq;

namespace RestApiClient.Console.Core;

/// <summary>
/// Ensemble des espaces de configuration issus du répertoire racine des configurations
/// (<c>&lt;racine&gt;/&lt;espace&gt;/</c>). Chaque sous-répertoire contenant au moins un des fichiers
/// (<c>config.json</c>/<c>credentials.json</c>/<c>policies.json</c>) forme un espace, nommé par
/// ce répertoire. Le répertoire réservé <see cref="ConfigNamespace.SessionsDirectoryName"/> n'est
/// jamais un espace. L'espace <see cref="ConfigNamespace.DefaultName"/> est obtenu au premier écrit
/// s'il n'existe pas ; d'autres espaces peuvent être nommés librement (production, pré-prod…).
/// Les noms affichés sont qualifiés via <see cref="ConfigNamespace.Qualify"/>, les références
/// analysées via <see cref="QualifiedName"/> et les noms validés via <see cref="ConfigNamespace.IsValidName"/>.
/// </summary>
public sealed class ConfigCatalog {
    /// <summary>
    /// These three names decide whether a subdirectory counts as a namespace, and the same list
    /// detects stray files left directly in the root.
    /// </summary>
    private static readonly string[] ConfigurationFiles = { "config.json", "credentials.json", "policies.json" };

    private readonly List<ConfigNamespace> _namespaces;

    private ConfigCatalog(string root, List<ConfigNamespace> namespaces) {
        Root = root;
        _namespaces = namespaces;
    }

    public string Root { get; }
    public IReadOnlyList<ConfigNamespace> Namespaces => _namespaces;

    /// <summary>
    /// A missing root is not an error: it yields an empty catalog. Each namespace found reads its
    /// config.json here, because the ConfigNamespace constructor loads it.
    /// </summary>
    public static ConfigCatalog Load(string root) {
        List<ConfigNamespace> namespaces = new();
        if (Directory.Exists(root)) {
            // Directories come back in no guaranteed order, so the Sort call below is what makes
            // the order repeatable.
            foreach (string directory in Directory.GetDirectories(root)) {
                string name = Path.GetFileName(directory);
                // Le répertoire des sessions n'est pas un espace de configuration ; un autre
                // sous-répertoire compte comme espace s'il contient au moins un fichier de configuration.
                if (!string.Equals(name, ConfigNamespace.SessionsDirectoryName, StringComparison.OrdinalIgnoreCase)
                    && ConfigurationFiles.Any(file => File.Exists(Path.Combine(directory, file)))) {
                    namespaces.Add(new ConfigNamespace(name, directory));
                }
            }
            // Les fichiers déposés directement dans la racine ne forment pas un espace : ils seraient
            // ignorés silencieusement au chargement, d'où un signalement explicite.
            List<string> loose = ConfigurationFiles.Where(file => File.Exists(Path.Combine(root, file))).ToList();
            if (loose.Count > 0) {
                Terminal.Diagnostic($"fichiers de configuration ignorés à la racine {root} : {string.Join(", ", loose)} — " +
                    $"les espaces de configuration sont ses sous-répertoires (ex. {Path.Combine(root, "default")}).");
            }
        }
        // Order matters: Services() lists namespaces in this order, with default first and the
        // rest by ordinal name.
        Sort(namespaces);
        // Configuration restée dans l'ancien répertoire caché du répertoire courant : jamais chargée,
        // signalée lorsqu'aucun espace n'a été trouvé.
        string dotRoot = Path.Combine(System.Environment.CurrentDirectory, ConfigDirectory.LegacyDirectoryName);
        if (namespaces.Count == 0 && Directory.Exists(dotRoot)) {
            Terminal.Diagnostic($"ancienne configuration détectée dans {dotRoot} (ignorée) — déplacer config.json, credentials.json et policies.json " +
                $"vers {Path.Combine(ConfigDirectory.LocalRoot, ConfigNamespace.DefaultName)} (sessions/ et journaux de debug vers {ConfigDirectory.LogRoot}).");
        }
        return new ConfigCatalog(root, namespaces);
    }

    /// <summary>
    /// Ordinal, case-sensitive lookup: "Default" and "default" are separate namespaces. The
    /// sessions exclusion, by contrast, ignores case.
    /// </summary>
    public ConfigNamespace? Find(string name) => _namespaces.FirstOrDefault(ns => ns.Name == name);

    /// <summary>Retourne l'espace (l'obtient au premier écrit : répertoire sous la racine des configurations).</summary>
    public ConfigNamespace GetOrCreate(string name) {
        // An existing namespace is returned before validation, so a directory loaded from disk
        // whose name fails IsValidName is still usable.
        ConfigNamespace? existing = Find(name);
        if (existing is not null) {
            return existing;
        }
        if (!ConfigNamespace.IsValidName(name)) {
            throw new CliException(ExitCodes.UsageError, $"nom d'espace de configuration invalide : {name} (lettres, chiffres, `.`, `_`, `-`, premier caractère alphanumérique ; `{ConfigNamespace.SessionsDirectoryName}` est réservé).");
        }
        // The namespace is only registered in memory here. Its directory is created on disk the
        // first time a store saves into it.
        ConfigNamespace created = new(name, Path.Combine(Root, name));
        _namespaces.Add(created);
        // Re-sorting keeps default first after an insert, for example [alpha, prod] plus default
        // gives [default, alpha, prod].
        Sort(_namespaces);
        return created;
    }

    /// <summary>
    /// Défauts de l'espace <c>default</c>. Repli sur l'unique espace connu s'il est seul, puis
    /// repli accueillant : <see cref="AppDefaults"/> vierges — l'absence de configuration ne
    /// bloque pas la première inscription de l'espace <c>default</c>.
    /// </summary>
    public AppDefaults GlobalDefaults =>
        Find(ConfigNamespace.DefaultName)?.Defaults
        ?? (_namespaces.Count == 1 ? _namespaces[0].Defaults : new AppDefaults());

    /// <summary>
    /// Services are ordered by ordinal name within each namespace, and namespaces follow catalog
    /// order.
    /// </summary>
    public IEnumerable<(ConfigNamespace Namespace, string Name, ServiceConfig Service)> Services() =>
        _namespaces.SelectMany(ns => ns.Services
            .OrderBy(entry => entry.Key, StringComparer.Ordinal)
            .Select(entry => (ns, entry.Key, entry.Value)));

    /// <summary>
    /// Résout une référence de service (nue ou qualifiée par son espace) vers son espace et son
    /// nom interne. Une référence nue se résout en l'unique espace qui le déclare ; déclaré dans
    /// plusieurs espaces sans qualification, l'espace <c>default</c> fait foi. Service inconnu : exit
    /// <see cref="ExitCodes.ConfigurationError"/>.
    /// </summary>
    public (ConfigNamespace Namespace, string Name) ResolveService(string reference) {
        return TryResolveService(reference) ?? throw new CliException(ExitCodes.ConfigurationError, $"service inconnu : {reference} (voir `restapi-client service list`)");
    }

    /// <summary>Variante non bloquante de <see cref="ResolveService"/>.</summary>
    public (ConfigNamespace Namespace, string Name)? TryResolveService(string reference) {
        QualifiedName parsed = QualifiedName.Parse(reference, "nom de service");
        if (parsed.IsQualified) {
            ConfigNamespace? inOne = Find(parsed.Namespace);
            // A qualified read never creates a namespace. An unknown namespace or service gives
            // null.
            return inOne is not null && inOne.Services.ContainsKey(parsed.Name) ? (inOne, parsed.Name) : null;
        }
        List<ConfigNamespace> candidates = _namespaces.Where(ns => ns.Services.ContainsKey(parsed.Name)).ToList();
        // This returns null only when no namespace declares the service. An ambiguity with no
        // default among the candidates still throws from PickAmong.
        return candidates.Count == 0 ? null : (PickAmong(candidates, parsed.Name), parsed.Name);
    }

    /// <summary>
    /// Espace cible d'une écriture (inscription, mise à jour, import…) : la référence qualifiée par
    /// son espace, sinon l'espace existant du service, sinon <c>default</c> — un service nouveau
    /// s'inscrit dans <c>default</c>.
    /// </summary>
    public (ConfigNamespace Namespace, string Name) ResolveServiceForWrite(string reference) {
        QualifiedName parsed = QualifiedName.Parse(reference, "nom de service");
        if (parsed.IsQualified) {
            // A qualified write may create the namespace, and GetOrCreate checks that its name is
            // valid.
            return (GetOrCreate(parsed.Namespace), parsed.Name);
        }
        List<ConfigNamespace> candidates = _namespaces.Where(ns => ns.Services.ContainsKey(parsed.Name)).ToList();
        return candidates.Count == 0 ? (GetOrCreate(ConfigNamespace.DefaultName), parsed.Name) : (PickAmong(candidates, parsed.Name), parsed.Name);
    }

    /// <summary>
    /// Espace cible d'une règle de stratégie : la référence peut porter un nom exact ou un joker
    /// (<see cref="GlobMatcher"/>) et peut être qualifiée par son espace. À défaut de qualification,
    /// la règle se place dans l'espace qui déclare un service correspondant au joker, <c>default</c> en repli.
    /// </summary>
    public (ConfigNamespace Namespace, string Name) ResolvePolicyScope(string reference) {
        QualifiedName parsed = QualifiedName.Parse(reference, "service de la règle");
        if (parsed.IsQualified) {
            return (GetOrCreate(parsed.Namespace), parsed.Name);
        }
        // The reference is treated as a pattern against every service name, for example "api-*"
        // matches "api-users". Any namespace with at least one match becomes a candidate.
        List<ConfigNamespace> candidates = _namespaces.Where(ns => ns.Services.Keys.Any(name => GlobMatcher.IsMatch(parsed.Name, name))).ToList();
        return candidates.Count == 0 ? (GetOrCreate(ConfigNamespace.DefaultName), parsed.Name) : (PickAmong(candidates, parsed.Name), parsed.Name);
    }

    /// <summary>
    /// Choix parmi plusieurs espaces déclarant le même service : l'espace <c>default</c> fait foi.
    /// Sans lui, le choix est ambigu et doit se faire en qualifiant le nom — toutes les candidates
    /// sont alors affichées qualifiées.
    /// </summary>
    private static ConfigNamespace PickAmong(IReadOnlyList<ConfigNamespace> candidates, string name) {
        // A single candidate wins even when it is not default.
        if (candidates.Count == 1) {
            return candidates[0];
        }
        ConfigNamespace? global = candidates.FirstOrDefault(ns => ns.IsDefault);
        return global ?? throw new CliException(ExitCodes.ConfigurationError, $"service ambigu : {name} est déclaré dans plusieurs espaces de configuration sans espace default — " +
            $"préciser l'espace ({string.Join(" ou ", candidates.Select(ns => ns.Qualify(name)))}).");
    }

    /// <summary>L'espace default d'abord, puis ordre ordinal des noms.</summary>
    private static void Sort(List<ConfigNamespace> namespaces) => namespaces.Sort((a, b) => a.IsDefault != b.IsDefault
        ? a.IsDefault ? -1 : 1
        : string.CompareOrdinal(a.Name, b.Name));
}
