namespace RestApiClient.Console.Core;

/// <summary>
/// Masque d'une règle redact : le champ visé (<c>url</c>, <c>payload-query</c>,
/// <c>payload-response</c>, <c>header-{nom}</c>) et l'expression masquée ; vide, la valeur entière
/// est masquée (cf. <see cref="Redactor"/>).
/// </summary>
public sealed class RedactionSpec {
    public string Field { get; set; } = "";
    public string Regex { get; set; } = "";

    /// <summary>Lit <c>&lt;champ&gt;[:&lt;regex&gt;]</c>, coupé au premier <c>:</c>.</summary>
    public static RedactionSpec Parse(string raw) {
        int colon = raw.IndexOf(':');
        return colon < 0
            ? new RedactionSpec { Field = raw }
            : new RedactionSpec { Field = raw[..colon], Regex = raw[(colon + 1)..] };
    }
}
