namespace RestApiClient.Console.Core;

/// <summary>
/// méthodes http connues : valeur unique ou liste
/// </summary>
public static class RestMethods {
  /// <summary>méthodes acceptées</summary>
  public static readonly string[] Known = { "GET", "POST", "PUT", "PATCH", "DELETE", "HEAD", "OPTIONS" };

  /// <summary>valide et normalise une méthode unique erreur 252</summary>
  public static string Normalize(string method) {
    // the input is trimmed and upper-cased before lookup, so " get " becomes "GET"; the error
    // message shows the raw input.
    var normalized = method.Trim().ToUpperInvariant();
    if (System.Array.IndexOf(Known, normalized) < 0) {
      throw new CliException(
        ExitCodes.UsageError,
        $"méthode rest invalide : {method} (attendu : {string.Join(", ", Known)}).");
    }
    return normalized;
  }

  /// <summary>
  /// `*` désigne toutes les méthodes, sinon liste séparée par des virgules,
  /// normalisée et sans doublon
  /// </summary>
  public static List<string> ParseList(string raw) {
    raw = raw.Trim();
    // "", "  " and ",,," are all rejected here, before any split.
    if (raw.Replace(",", "").Trim().Length == 0) {
      throw new CliException(ExitCodes.UsageError, "liste de méthodes vide.");
    }
    // "*" counts only when it stands alone; "GET,*" reaches Normalize and fails with a usage
    // error.
    if (raw == "*") {
      return new List<string> { "*" };
    }
    // duplicates are removed after normalizing, so "get,GET" gives one entry, kept in first-seen
    // order.
    return raw.Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries)
      .Select(Normalize)
      .Distinct()
      .ToList();
  }
}
