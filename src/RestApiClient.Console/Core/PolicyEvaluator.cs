namespace RestApiClient.Console.Core;

/// <summary>
/// Évaluation d'un appel (service, méthode, chemin sous forme <see cref="RequestPath.ForPolicy"/>)
/// contre les règles d'un espace : une règle deny qui correspond l'emporte, puis une règle allow,
/// sinon la décision est <c>unknown</c>.
/// </summary>
public static class PolicyEvaluator {
    public static PolicyEvaluation Evaluate(PolicyStore policy, string service, string method, string path) {
        bool Matches(PolicyRule rule) =>
            GlobMatcher.IsMatch(rule.Service, service)
            && (rule.Methods.Contains("*") || rule.Methods.Contains(method))
            && GlobMatcher.IsMatch(RequestPath.TrimTrailingSlash(rule.Path), path);

        List<PolicyRule> redacts = policy.Redact.Where(Matches).ToList();
        PolicyRule? deny = policy.Deny.FirstOrDefault(Matches);
        if (deny is not null) {
            return new PolicyEvaluation(PolicyDecisionEnum.Deny, deny, redacts);
        }
        PolicyRule? allow = policy.Allow.FirstOrDefault(Matches);
        return allow is not null
            ? new PolicyEvaluation(PolicyDecisionEnum.Allow, allow, redacts)
            : new PolicyEvaluation(PolicyDecisionEnum.Unknown, null, redacts);
    }
}
