using System.Text.RegularExpressions;

namespace RestApiClient.Console.Core;

/// <summary>
/// Correspondance par joker pour les services des règles de stratégie :
/// <c>*</c> remplace une suite quelconque de caractères, toute autre valeur, y compris
/// <c>.</c> et <c>?</c>, reste littérale. Sensible à la casse.
/// </summary>
public static class GlobMatcher {
    public static bool IsMatch(string pattern, string text) {
        // Each segment is escaped, so "api-*.v1" becomes "^api-.*\.v1$". A pattern with no * is an
        // exact match. Singleline lets * span newlines.
        string regex = "^" + string.Join(".*", pattern.Split('*').Select(Regex.Escape)) + "$";
        return Regex.IsMatch(text, regex, RegexOptions.Singleline);
    }
}
