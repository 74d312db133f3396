namespace RestApiClient.Console.Core;

/// <summary>Vue masquée d'un appel (cf. <see cref="Redactor"/>), seule forme affichée ou journalisée.</summary>
public sealed record RedactedCall(
    string Url,
    Dictionary<string, string?> RequestHeaders,
    string? RequestBody,
    Dictionary<string, string?> ResponseHeaders,
    string ResponseBody,
    bool Redacted);
