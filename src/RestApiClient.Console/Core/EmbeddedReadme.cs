using System.Reflection;

namespace RestApiClient.Console.Core;

/// <summary>
/// <c>README.md</c> embarqué en ressource d'assembly : exécuté depuis un autre répertoire, le
/// client ne trouve pas le fichier sur disque et son aide en ligne se tairait sans cette intégration.
/// </summary>
public static class EmbeddedReadme {
    public static string Load() {
        using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("README.md")
            ?? throw new InvalidOperationException("README.md embarqué introuvable dans l'assembly.");
        using StreamReader reader = new(stream);
        return reader.ReadToEnd();
    }
}
