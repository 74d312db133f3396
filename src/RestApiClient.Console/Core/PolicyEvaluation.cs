namespace RestApiClient.Console.Core;

/// <summary>
/// Décision locale d'un appel : la règle qui a décidé (aucune pour <c>unknown</c>) et toutes les
/// règles redact qui le couvrent, quelle que soit la décision.
/// </summary>
public sealed record PolicyEvaluation(PolicyDecisionEnum Decision, PolicyRule? MatchedRule, IReadOnlyList<PolicyRule> RedactRules) {
    public bool Redacts => RedactRules.Count > 0;

    public string RedactDisplay() => string.Join(", ", RedactRules.Select(rule => rule.Display()));
}
