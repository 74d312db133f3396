namespace RestApiClient.Console.Core;

/// <summary>
/// Règle de stratégie : un service (nom exact ou joker <c>*</c>, cf. <see cref="GlobMatcher"/>), des
/// méthodes (<c>*</c> pour toutes) et un motif de chemin où <c>*</c> remplace toute suite de caractères.
/// Une règle redact porte en plus ses masques.
/// </summary>
public sealed class PolicyRule {
    public required string Service { get; set; }
    public required List<string> Methods { get; set; }
    public required string Path { get; set; }

    /// <summary>Masques d'une règle redact, absents des autres.</summary>
    public List<RedactionSpec>? Redactions { get; set; }

    /// <summary>Méthodes en une chaîne comparable, indépendante de l'ordre de saisie.</summary>
    public string MethodsKey() => string.Join(",", Methods.Order(StringComparer.Ordinal));

    /// <summary>Forme citée par les messages : <c>&lt;service&gt; &lt;méthodes&gt; &lt;chemin&gt;</c>.</summary>
    public string Display() => $"{Service} {MethodsKey()} {Path}";

    /// <summary><see cref="Display"/> suivi des masques, sous la forme <c>--mask champ[:regex]</c> qui les a créés.</summary>
    public string DisplayDetailed() => Display() + string.Concat((Redactions ?? new List<RedactionSpec>())
        .Select(spec => " --mask " + spec.Field + (spec.Regex.Length > 0 ? ":" + spec.Regex : "")));
}
