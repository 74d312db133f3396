namespace RestApiClient.Console.Core;

/// <summary>
/// Chemin demandé à une API : normalisé puis validé, pour ne pas tomber sur le 403 généré
/// par un chemin non canonique.
/// </summary>
public static class RequestPath
{
    /// <summary>Présence de <c>%2e</c>, <c>%2f</c> ou <c>%5c</c> : séparateur ou point
    /// encodés, soit exactement le contournement sanctionné par le serveur (politique
    /// non canonique toujours refusée, 403) → refus.</summary>
    public static bool HasAmbiguousEncoding(string path) =>
        path.Contains("%2e", StringComparison.OrdinalIgnoreCase)
        || path.Contains("%2f", StringComparison.OrdinalIgnoreCase)
        || path.Contains("%5c", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Valeur lisible comme un chemin Windows <c>C:\...</c> ou <c>C:/...</c>. Git
    /// Bash (MSYS) réécrit ainsi tout argument de la forme <c>/client/v4</c> en
    /// <c>C:/Program Files/Git/client/v4</c> avant l'exec du programme (cf.
    /// <see cref="RequestPath.RejectWindowsAbsolute"/>) ; le refus nomme alors
    /// la cause réelle au lieu de l'attendre au 403 générique.
    /// </summary>
    public static bool LooksWindowsAbsolute(string value) =>
        value.Length >= 3
            && char.IsAsciiLetter(value[0])
            && value[1] == ':'
            && value[2] is '/' or '\\';

    /// <summary>
    /// Refus (code de sortie 252) d'une valeur résolue comme chemin Windows : toute
    /// suite (appel ou écriture du point de suivi) partirait vers un chemin devenu
    /// absurde.
    /// </summary>
    public static void RejectWindowsAbsolute(string value, string what)
    {
        if (!LooksWindowsAbsolute(value))
        {
            return;
        }
        throw new CliException(
            ExitCodes.UsageError,
            $"{what} refusé : « {value} » est un chemin Windows, pas un chemin d'URL. " +
            "Git Bash (MSYS) réécrit ainsi tout argument ressemblant à un chemin POSIX absolu. " +
            "Reprendre en préfixant l'appel de `MSYS_NO_PATHCONV=1`, en doublant la barre oblique de tête (`//client/v4`), " +
            "ou depuis PowerShell.");
    }

    /// <summary>
    /// Chemin normalisé : barre de tête obligatoire, séparateurs <c>\</c> → <c>/</c>,
    /// segments vides, <c>.</c> et <c>..</c> résolus, fragment retiré, query
    /// conservée telle quelle.
    /// </summary>
    public static string Normalize(string? path)
    {
        // Null, empty and whitespace-only input all give the root "/". Whitespace-only input only
        // becomes empty after Trim, which is why the length is checked again below.
        if (string.IsNullOrEmpty(path))
        {
            return "/";
        }

        // Backslashes become separators before segments are resolved, so "a\..\b" normalizes like
        // "a/../b", to "/b".
        path = path.Trim().Replace('\\', '/');
        if (path.Length == 0)
        {
            return "/";
        }

        if (!path.StartsWith('/'))
        {
            path = "/" + path;
        }

        // The fragment is cut before the query is looked for, so a '?' after '#' never starts a
        // query: "/a#x?y" gives "/a".
        int fragment = path.IndexOf('#');
        if (fragment >= 0)
        {
            path = path[..fragment];
        }

        int queryStart = path.IndexOf('?');
        string query = queryStart < 0 ? "" : path[queryStart..];
        string pathPart = queryStart < 0 ? path : path[..queryStart];

        var segments = new List<string>();
        // The leading slash and doubled slashes produce empty segments, which are dropped like
        // ".": "//a//b" gives "/a/b".
        foreach (string segment in pathPart.Split('/'))
        {
            switch (segment)
            {
                case "":
                case ".":
                    break;
                // A ".." at the root is dropped instead of climbing above it: "/../a" gives "/a".
                case "..":
                    if (segments.Count > 0)
                    {
                        segments.RemoveAt(segments.Count - 1);
                    }
                    break;
                default:
                    segments.Add(segment);
                    break;
            }
        }

        var result = new System.Text.StringBuilder("/");
        result.AppendJoin('/', segments);

        // The trailing slash is kept only when a segment remains, so "/" and "//" give "/" rather
        // than "//". For example, "/items/./1/" gives "/items/1/".
        return (segments.Count > 0 && pathPart.EndsWith('/') ? result.Append('/') : result).Append(query).ToString();
    }

    /// <summary>Chemin réduit à la forme comparée aux politiques : normalisé, query retirée,
    /// barre finale retirée hors racine (<c>/repos/</c> → <c>/repos</c>).</summary>
    public static string ForPolicy(string? path)
    {
        string normalized = Normalize(path);
        int query = normalized.IndexOf('?');
        // The query is cut before the slash is trimmed, so "/repos/?x" gives "/repos". TrimEnd
        // removes every final slash ("/a//" gives "/a"), but "/" stays as it is.
        return TrimTrailingSlash(query < 0 ? normalized : normalized[..query]);
    }

    /// <summary>
    /// Forme comparée aux politiques : les barres finales sont retirées hors racine.
    /// </summary>
    public static string TrimTrailingSlash(string path) =>
        path.Length > 1 && path.EndsWith('/') ? path.TrimEnd('/') : path;

    /// <summary>Chemin prêt pour l'envoi : chemin Windows et encodage ambigu refusés,
    /// puis normalisé.</summary>
    public static string Require(string path, string what)
    {
        // This runs on the raw value. Normalize would turn "C:\x" into "/C:/x" and hide the Git
        // Bash rewrite behind a later 403.
        RejectWindowsAbsolute(path, what);

        // This is also checked before Normalize, which does not decode percent sequences, so
        // "/a%2fb" would otherwise reach the server unchanged.
        if (HasAmbiguousEncoding(path))
        {
            throw new CliException(
                ExitCodes.UsageError,
                $"{what} refusé : séparateur ou point percent-encodé (%2e, %2f, %5c) — " +
                "le serveur et le client ne l'interprètent pas de la même façon.");
        }

        return Normalize(path);
    }
}
