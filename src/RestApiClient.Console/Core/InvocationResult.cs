/*
 * Holds the result of one call as a positional record: its target, policy decision, response data,
 * redirect count, duration and timeout flag.
 */
namespace RestApiClient.Console.Core;

/// <summary>
/// StatusCode, ContentType, Body and MatchedRule are nullable, so a result can be built without
/// them.
/// </summary>
public sealed record InvocationResult(
    string Service,
    string Method,
    string Path,
    string Url,
    PolicyDecisionEnum Decision,
    string? MatchedRule,
    int? StatusCode,
    string? ContentType,
    Dictionary<string, string> ResponseHeaders,
    string? Body,
    bool Redacted,
    int RedirectCount,
    long DurationMs,
    bool TimedOut);
