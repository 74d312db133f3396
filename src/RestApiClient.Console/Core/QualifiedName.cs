namespace RestApiClient.Console.Core;

using System.Diagnostics.CodeAnalysis;

/// <summary>
/// Référence de membre au format `[namespace/]name` — commun aux sources,
/// services et exécutions.
/// </summary>
public readonly record struct QualifiedName
{
    /// <summary>
    /// Séparateur entre l'espace de nommage et le nom du membre.
    /// </summary>
    public const char Separator = '/';

    public QualifiedName(string Namespace, string Name)
    {
        this.Namespace = Namespace;
        this.Name = Name;
    }

    /// <summary>
    /// L’espace de nommage.
    /// </summary>
    public string? Namespace { get; init; }

    /// <summary>
    /// Le nom du membre.
    /// </summary>
    public string Name { get; init; }

    /// <summary>
    /// Si true, <see cref="Namespace"/> est défini et la référence est un nom qualifié.
    /// </summary>
    [MemberNotNullWhen(true, nameof(Namespace))]
    public bool IsQualified => Namespace is not null;

    /// <summary>
    /// Parse une référence de membre sous la forme name ou namespace/name, le
    /// membre pouvant être une source, une exécution ou un service.
    /// </summary>
    /// <param name="reference">La référence brute, tel que renseignée dans la configuration ou en option.</param>
    /// <param name="kind">Le type de référence pour les erreurs, par exemple "source" ou "execution".</param>
    /// <exception cref="CliException"></exception>
    public static QualifiedName Parse(string reference, string kind)
    {
        string text = reference.Trim();

        if (text.Length == 0)
        {
            throw new CliException(ExitCodes.UsageError, $"{kind} vide.");
        }

        int slash = text.IndexOf(Separator);
        return slash < 0
            ? new QualifiedName(null, text)
            : ParseQualified(reference, kind, text, slash);
    }

    private static QualifiedName ParseQualified(string reference, string kind, string text, int slash)
    {
        string ns = text[..slash];
        string name = text[(slash + 1)..];

        if (ns.Length == 0 || name.Length == 0 || name.Contains(Separator))
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"{kind} invalide : {reference} (forme attendue : <nom> ou <espace>/<nom>, un seul `/`)."
            );
        }

        return new QualifiedName(ns, name);
    }

    /// <summary>
    /// Mise en forme brute, pour sérialiser une référence déjà validée (par
    /// exemple la relecture du fichier local).
    /// </summary>
    public static string Qualify(string ns, string name) => ns + Separator + name;

    /// <summary>
    /// La référence au format <c>[espace/]nom</c> telle qu'acceptée en entrée.
    /// </summary>
    public override string ToString() => IsQualified ? Qualify(Namespace, Name) : Name;

    public void Deconstruct(out string? Namespace, out string Name)
    {
        Namespace = this.Namespace;
        Name = this.Name;
    }
}
