namespace RestApiClient.Console.Core;

/// <summary>résultat d'un appel rest exécuté</summary>
public sealed record RestExecution(
  int? StatusCode,
  string? ReasonPhrase,
  string ContentType,
  string Body,
  Dictionary<string, string> RequestHeaders,
  Dictionary<string, string> ResponseHeaders,
  string? Location,
  long DurationMs,
  bool TimedOut);
