using System.Text.Json;
using RestApiClient.Console.Core;

namespace RestApiClient.Console.Commands;

/// <summary>
/// Commandes <c>policy</c> : gestion des règles par service.
/// Code de sortie : 0 autorisé, 252 argument, <see cref="ExitCodes"/>.ApprovalRequired
/// (253) ou Denied (254) — pour <c>check</c>, servant de script de décision.
///
/// Les commandes de gestion (<c>allow</c>, <c>deny</c>, <c>remove</c>, <c>redact</c>) agissent sur
/// le catalogue des configurations : la règle est rangée dans l'espace où le
/// service se résout. Le motif de chemin est
/// validé : un motif qui ne peut correspondre à aucun
/// chemin comparé (chemin relatif sans caractère joker de tête) est refusé — le chemin d'un appel
/// commence toujours par <c>/</c>.
/// </summary>
public static class PolicyCommand
{
    /// <exception cref="CliException">Code 252 : argument invalide.</exception>
    public static int Run(IReadOnlyList<string> args, ConfigCatalog catalog)
    {
        if (args.Count == 0)
        {
            throw new CliException(ExitCodes.UsageError, "sous-commande policy manquante (check, allow, deny, redact, remove, list).");
        }

        string sub = args[0];
        // The remaining arguments are passed on without the subcommand name.
        var rest = args.Skip(1).ToList();
        switch (sub)
        {
            case "check":
                return Check(catalog, rest);
            case "allow":
                Add(catalog, ParseRule(rest, "policy allow <service> <méthodes> <motif-chemin>"), PolicyListEnum.Allow);
                return ExitCodes.Success;
            case "deny":
                Add(catalog, ParseRule(rest, "policy deny <service> <méthodes> <motif-chemin>"), PolicyListEnum.Deny);
                return ExitCodes.Success;
            case "redact":
                Add(catalog, ParseRedactRule(rest), PolicyListEnum.Redact);
                return ExitCodes.Success;
            case "remove":
                // Ne valide pas le motif (on peut nettoyer une règle déjà stockée), mais le motif
                // est trimé comme à l'ajout — sinon les espaces de bord rendraient la règle introuvable.
                var removal = ParseRule(rest, "policy remove <service> <méthodes> <motif-chemin>", validate: false);
                // Removal resolves the scope the same way Add does and stores the local name, so
                // the rule compares equal to the one that was stored.
                var (removeNs, removeLocal) = catalog.ResolvePolicyScope(removal.Service);
                removal.Service = removeLocal;
                removeNs.Policy.Remove(removal);
                return ExitCodes.Success;
            case "list":
                // --json may appear anywhere after `list`; other arguments are ignored.
                return List(catalog, rest.Contains("--json"));
            default:
                throw new CliException(ExitCodes.UsageError, "sous-commande policy inconnue : " + sub);
        }
    }

    private static void Add(ConfigCatalog catalog, PolicyRule rule, PolicyListEnum list)
    {
        // The stored rule carries only the local service name; the namespace is implied by where
        // it is stored.
        var (ns, localName) = catalog.ResolvePolicyScope(rule.Service);
        rule.Service = localName;
        ns.Policy.Add(rule, list);
    }

    /// <summary>
    /// Les sous-commandes partageant une forme <c>&lt;service&gt; &lt;méthodes&gt;
    /// &lt;motif&gt;</c>. <paramref name="validate"/> valide le motif pour les
    /// ajouts (<c>allow</c>, <c>deny</c>, <c>redact</c>) ; <c>remove</c> ne revalide pas, afin
    /// qu'une règle stockée puisse être supprimée telle qu'écrite via
    /// <see cref="PolicyStore"/>.<c>Remove</c>.
    /// </summary>
    private static PolicyRule ParseRule(IReadOnlyList<string> args, string usage, bool validate = true)
    {
        if (args.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, "usage : " + usage);
        }

        // The pattern is trimmed in every case, including for remove.
        string path = args[2].Trim();
        if (validate)
        {
            RequestPath.RejectWindowsAbsolute(path, "motif de chemin");
            // A leading "*" is allowed because a wildcard can match the leading "/".
            if (!path.StartsWith('/') && !path.StartsWith('*'))
            {
                throw new CliException(
                    ExitCodes.UsageError,
                    $"motif de chemin refusé : « {path} » ne peut correspondre à aucun appel — le chemin "
                    + "comparé commence toujours par `/` (E03). Écrire `/" + path + "` ou `*" + path + "`.");
            }
        }

        return new PolicyRule
        {
            Service = args[0].Trim(),
            Methods = RestMethods.ParseList(args[1]),
            Path = path
        };
    }

    /// <summary>
    /// Forme de <c>policy redact</c> : <c>&lt;service&gt; &lt;méthodes&gt; &lt;motif&gt; [--mask
    /// &lt;champ&gt;[:&lt;regex&gt;]]…</c>. Les options <c>--mask</c>
    /// peuvent se mêler librement aux arguments positionnels. Sans <c>--mask</c>, aucune
    /// spécification de masquage n'est attachée à la règle.
    /// </summary>
    private static PolicyRule ParseRedactRule(IReadOnlyList<string> args)
    {
        var positional = new List<string>();
        var masks = new List<RedactionSpec>();
        // A --mask value is consumed even if it looks like an option. All other tokens count as
        // positional.
        for (int i = 0; i < args.Count; i++)
        {
            if (args[i] == "--mask")
            {
                if (i + 1 >= args.Count)
                {
                    throw new CliException(ExitCodes.UsageError, "valeur manquante pour --mask.");
                }

                masks.Add(RedactionSpec.Parse(args[++i]));
            }
            else
            {
                positional.Add(args[i]);
            }
        }

        var rule = ParseRule(
            positional,
            "policy redact <service> <méthodes> <motif-chemin> [--mask <champ>[:<regex>]]…");
        // When there is no --mask, this is null rather than an empty list.
        rule.Redactions = masks.Count > 0 ? masks : null;
        return rule;
    }

    /// <summary>
    /// Décision politique locale d'un triplet. Code 0 si autorisé, 253 en
    /// <c>unknown</c>, 254 en deny. Le chemin de l'interrogation est rejeté avec la même
    /// validation que celui d'un appel réel — l'outil de diagnostic ne prétend pas
    /// décider sur un chemin que la plateforme bornerait différemment (la requête échouerait de
    /// toute façon, donc « autorisé » serait un faux positif).
    /// </summary>
    private static int Check(ConfigCatalog catalog, IReadOnlyList<string> args)
    {
        if (args.Count != 3)
        {
            throw new CliException(ExitCodes.UsageError, "usage : policy check <service> <méthode> <chemin>");
        }

        var (ns, local) = catalog.ResolvePolicyScope(args[0]);
        string method = RestMethods.Normalize(args[1]);
        // The same checks and policy form as a real invoke, so check and invoke agree on the
        // decision.
        RequestPath.RejectWindowsAbsolute(args[2], "chemin");
        string path = RequestPath.ForPolicy(args[2]);
        var eval = PolicyEvaluator.Evaluate(ns.Policy, local, method, path);
        string which = eval.MatchedRule == null ? "" : $"  (règle : {eval.MatchedRule.Display()})";

        // The decision is padded to 8 columns so the lines align.
        Terminal.Out($"{eval.Decision.ToString().ToLowerInvariant(),-8} {ns.Qualify(local)} {method} {path}{which}");
        if (eval.Redacts)
        {
            Terminal.Out($"redact   (règle{(eval.RedactRules.Count > 1 ? "s" : "")} : {eval.RedactDisplay()})");
        }

        // Unknown, and any other decision, maps to 253.
        return eval.Decision switch
        {
            PolicyDecisionEnum.Allow => ExitCodes.Success,
            PolicyDecisionEnum.Deny => ExitCodes.Denied,
            _ => ExitCodes.ApprovalRequired
        };
    }

    /// <summary>Liste des règles de politique, par espace de configuration.</summary>
    private static int List(ConfigCatalog catalog, bool json)
    {
        if (json)
        {
            // One entry per namespace name. A duplicate name would make ToDictionary throw.
            var all = catalog.Namespaces.ToDictionary(
                ns => ns.Name,
                ns => new
                {
                    allow = Sorted(ns.Policy.Allow),
                    deny = Sorted(ns.Policy.Deny),
                    redact = Sorted(ns.Policy.Redact)
                },
                StringComparer.Ordinal);
            Terminal.Out(JsonSerializer.Serialize(all, JsonDefaults.Output));
            return ExitCodes.Success;
        }

        Terminal.Diagnostic($"racine de configuration : {catalog.Root} ({ConfigDirectory.SourceLabel})");
        if (catalog.Namespaces.Count == 0)
        {
            Terminal.Out("(aucun espace de configuration)");
            return ExitCodes.Success;
        }

        foreach (var ns in catalog.Namespaces)
        {
            Terminal.Out($"[{ns.Name}]");
            PrintSection("allow", ns.Policy.Allow);
            PrintSection("deny", ns.Policy.Deny);
            PrintSection("redact", ns.Policy.Redact);
        }

        return ExitCodes.Success;
    }

    /// <summary>
    /// Ordinal keys give the same order in every culture, so list output is stable.
    /// </summary>
    private static List<PolicyRule> Sorted(IEnumerable<PolicyRule> rules)
        => rules.OrderBy(r => r.Service, StringComparer.Ordinal)
            .ThenBy(r => r.Path, StringComparer.Ordinal)
            .ThenBy(r => r.MethodsKey(), StringComparer.Ordinal)
            .ToList();

    private static void PrintSection(string name, IReadOnlyCollection<PolicyRule> rules)
    {
        Terminal.Out(name + ":");
        if (rules.Count == 0)
        {
            Terminal.Out("  (vide)");
            return;
        }

        foreach (var rule in Sorted(rules))
        {
            Terminal.Out("  " + rule.DisplayDetailed());
        }
    }
}
