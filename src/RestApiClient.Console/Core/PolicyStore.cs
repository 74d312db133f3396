using System.Text.Json;

namespace RestApiClient.Console.Core;

/// <summary>
/// Fichier <c>policies.json</c> d'un espace de configuration, à côté de credentials.json : les
/// listes allow, deny et redact. Réécrit à chaque mutation.
/// </summary>
public sealed class PolicyStore {
    private const string FileName = "policies.json";

    private readonly string _directory;
    /// <summary>Nom de l'espace, cité par les messages.</summary>
    private readonly string _name;
    private readonly PolicyFile _file;

    private PolicyStore(string directory, string name, PolicyFile file) {
        _directory = directory;
        _name = name;
        _file = file;
    }

    public List<PolicyRule> Allow => _file.Allow;
    public List<PolicyRule> Deny => _file.Deny;
    public List<PolicyRule> Redact => _file.Redact;

    public static PolicyStore Load(string directory, string name) {
        string path = Path.Combine(directory, FileName);
        if (!File.Exists(path)) {
            return new PolicyStore(directory, name, new PolicyFile());
        }
        try {
            PolicyFile? file = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(path), JsonDefaults.Files);
            return new PolicyStore(directory, name, file ?? new PolicyFile());
        } catch (JsonException ex) {
            throw new CliException(ExitCodes.ConfigurationError, $"fichier de politiques invalide ({path}) : {ex.Message}");
        }
    }

    /// <summary>
    /// Ajoute la règle à la liste ; une règle de même service, méthodes et chemin n'est pas
    /// dupliquée (une règle redact voit ses masques remplacés).
    /// </summary>
    public void Add(PolicyRule rule, PolicyListEnum list) {
        string label = list.ToString().ToLowerInvariant();
        List<PolicyRule> rules = list switch {
            PolicyListEnum.Allow => Allow,
            PolicyListEnum.Deny => Deny,
            _ => Redact
        };
        PolicyRule? existing = rules.FirstOrDefault(candidate => Same(candidate, rule));
        if (existing is null) {
            rules.Add(rule);
        } else if (list == PolicyListEnum.Redact) {
            existing.Redactions = rule.Redactions;
        } else {
            Terminal.Diagnostic($"règle {label} déjà présente dans l'espace {_name} : {rule.Display()}");
            return;
        }
        Save();
        Terminal.Diagnostic($"règle {label} {(existing is null ? "ajoutée" : "mise à jour")} dans l'espace {_name} : {rule.DisplayDetailed()}");
    }

    /// <summary>Supprime la règle de même service, méthodes et chemin, quelle que soit sa liste.</summary>
    public void Remove(PolicyRule rule) {
        int removed = Allow.RemoveAll(candidate => Same(candidate, rule))
            + Deny.RemoveAll(candidate => Same(candidate, rule))
            + Redact.RemoveAll(candidate => Same(candidate, rule));
        if (removed == 0) {
            Terminal.Diagnostic($"aucune règle {rule.Display()} dans l'espace {_name} — rien à supprimer.");
            return;
        }
        Save();
        Terminal.Diagnostic($"règle supprimée de l'espace {_name} : {rule.Display()}");
    }

    private void Save() {
        Directory.CreateDirectory(_directory);
        File.WriteAllText(Path.Combine(_directory, FileName), JsonSerializer.Serialize(_file, JsonDefaults.Files) + System.Environment.NewLine);
    }

    private static bool Same(PolicyRule a, PolicyRule b) =>
        a.Service == b.Service && a.Path == b.Path && a.MethodsKey() == b.MethodsKey();

    private sealed class PolicyFile {
        public List<PolicyRule> Allow { get; set; } = new();
        public List<PolicyRule> Deny { get; set; } = new();
        public List<PolicyRule> Redact { get; set; } = new();
    }
}
