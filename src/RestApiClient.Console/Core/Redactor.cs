using System.Text;
using System.Text.RegularExpressions;

namespace RestApiClient.Console.Core;

/// <summary>
/// Masquage des éléments sensibles d'un appel (URL, corps, en-têtes) avant sa trace ou son écho.
/// </summary>
/// <remarks>
/// Deux niveaux s'additionnent, sur la requête et la réponse de l'appel :
/// 1. les <strong>masques déclarés</strong> (<c>redact-*</c> des politiques), par
///    champ : <c>url</c>, <c>payload-query</c>, <c>payload-response</c> ou
///    <c>header-{nom}</c> ;
/// 2. la <strong>valeur effective du secret</strong> : toute occurrence du <c>token</c>
///    ou du <c>password</c> résolu est masquée où qu'elle apparaisse (URL, en-tête,
///    payload), y compris quand l'API nue l'a placée dans l'URL (`?token=…`).
/// </remarks>
public static class Redactor
{
    /// <summary>Substitut affiché à la place de tout élément sensible.</summary>
    public const string Mask = "[REDACTED]";

    /// <summary>
    /// Nombre de caractères du secret conservés comme indice au-delà des mots de tête.
    /// </summary>
    public const int CredentialHintLength = 5;

    /// <summary>
    /// En deçà de cette longueur un secret est masqué intégralement.
    /// </summary>
    public const int CredentialHintMinimumLength = CredentialHintLength * 2;

    /// <summary>
    /// Représentation affichée d'un secret résolu : le schéma (<c>local</c>,
    /// <c>Basic</c>) suivi de l'indication du secret, selon
    /// <see cref="CredentialHint"/>.
    /// </summary>
    public static string MaskCredential(string? scheme, string secret)
    {
        string hint = CredentialHint(secret);
        return scheme is null ? hint : $"{scheme} {hint}";
    }

    /// <summary>
    /// L'indication d'un secret : son début quand il se lit comme un identifiant
    /// composé de mots, masqué le reste ; sinon le secret est masqué intégralement.
    /// </summary>
    /// <remarks>
    /// Un secret trop court est entièrement masqué. Sans séparateur dans ses huit
    /// premiers caractères, seuls ses cinq premiers restent visibles s'il n'en
    /// contient aucun. Sinon les mots de tête, jusqu'au dernier séparateur de cette
    /// zone, restent visibles s'ils comptent au moins deux caractères hors séparateurs,
    /// suivis de cinq caractères de plus quand le reste est assez long.
    /// </remarks>
    private static string CredentialHint(string secret)
    {
        if (secret.Length < CredentialHintMinimumLength)
        {
            return Mask;
        }

        int separator = secret[..8].LastIndexOfAny(CredentialSeparators);
        if (separator < 0)
        {
            // Aucun séparateur à portée : seul un secret sans aucun séparateur
            // garde ses premiers caractères.
            return secret.IndexOfAny(CredentialSeparators) < 0 ? secret[..CredentialHintLength] + Mask : Mask;
        }

        int words = separator + 1;
        if (secret[..words].Count(character => !CredentialSeparators.Contains(character)) < 2)
        {
            return Mask;
        }

        int masked = secret.Length - words;

        return masked < CredentialHintMinimumLength ? secret[..words] + Mask : secret[..(words + CredentialHintLength)] + Mask;
    }

    /// <summary>
    /// Séparateurs tolérés à l'intérieur de l'identifiant d'une indication :
    /// couvre les noms de compte (<c>a-b-c</c>), les fragments (<c>a_b_c</c>) et
    /// le <c>+</c>. Le point n'en fait pas partie.
    /// </summary>
    private static readonly char[] CredentialSeparators = ['-', '_', '+'];

    /// <summary>Remplace, dans chaque valeur des champs désignés, tout ce qui correspond
    /// à un motif de masquage. <c>field</c> : <c>url</c>, <c>payload-query</c>,
    /// <c>payload-response</c> ou <c>header-{nom}</c> (insensible à la casse du nom).
    /// <paramref name="requestBody"/> peut être nul.
    /// <para>Une politique inutilisable (champ nul, vide ou inconnu) bascule tout
    /// l'appel en <see cref="Mask"/> ; un motif vide ou une expression qu'aucun regex
    /// .NET ne sait compiler masque intégralement la valeur concernée.</para></summary>
    public static RedactedCall Apply(
        IReadOnlyList<PolicyRule> redactRules,
        string url,
        IReadOnlyDictionary<string, string?> requestHeaders,
        string? requestBody,
        IReadOnlyDictionary<string, string?> responseHeaders,
        string? responseBody
    )
    {
        var request = new Dictionary<string, string?>(requestHeaders, StringComparer.OrdinalIgnoreCase);
        var response = new Dictionary<string, string?>(responseHeaders, StringComparer.OrdinalIgnoreCase);

        if (redactRules.Count == 0)
        {
            return new RedactedCall(url, request, requestBody, response, responseBody, false);
        }

        if (!TryCollectMasks(redactRules, out List<RedactionSpec>? specs))
        {
            MaskAllValues(request);
            MaskAllValues(response);
            return new RedactedCall(Mask, request, requestBody is null ? null : Mask, response, Mask, true);
        }

        // Regroupement par champ normalisé, dans l'ordre de première apparition.
        foreach (var group in specs!.GroupBy(spec => NormalizedField(spec.Field), StringComparer.Ordinal))
        {
            var patterns = new List<string>();
            foreach (RedactionSpec spec in group)
            {
                patterns.Add(spec.Regex);
            }

            switch (group.Key)
            {
                case "url":
                    url = MaskValue(url, patterns);
                    break;
                case "payload-query":
                    if (requestBody is not null)
                    {
                        requestBody = MaskValue(requestBody, patterns);
                    }
                    break;
                case "payload-response":
                    if (responseBody is not null)
                    {
                        responseBody = MaskValue(responseBody, patterns);
                    }
                    break;
                default:
                    // champ validé par IsValidField = "header-" + nom non vide
                    string name = group.Key["header-".Length..];
                    if (request.TryGetValue(name, out string? requestHeader))
                    {
                        request[name] = MaskValue(requestHeader, patterns);
                    }
                    if (response.TryGetValue(name, out string? responseHeader))
                    {
                        response[name] = MaskValue(responseHeader, patterns);
                    }
                    break;
            }
        }

        return new RedactedCall(url, request, requestBody, response, responseBody, true);
    }

    /// <summary>Recueil des spécifications de masque, ou <c>false</c> si l'une des
    /// politiques est inutilisable (sans masque, spécification nulle, champ nul, vide
    /// ou inconnu) : l'appelant masque alors l'intégralité — la priorité à la protection.</summary>
    private static bool TryCollectMasks(IReadOnlyList<PolicyRule> redactRules, out List<RedactionSpec>? specs)
    {
        specs = new List<RedactionSpec>();

        foreach (PolicyRule rule in redactRules)
        {
            List<RedactionSpec>? set = rule.Redactions;
            if (set is null || set.Count == 0)
            {
                return false;
            }
            foreach (RedactionSpec spec in set)
            {
                if (spec is null || !IsValidField(spec.Field))
                {
                    return false;
                }
                specs.Add(spec);
            }
        }

        return specs.Count > 0;
    }

    /// <summary>Champ connu (<c>url</c>, <c>payload-query</c>, <c>payload-response</c>
    /// ou <c>header-{nom}</c>), sans tenir compte de la casse ni des espaces de bord.</summary>
    private static bool IsValidField(string? field)
    {
        string? normalized = field?.Trim().ToLowerInvariant();
        return normalized is "url" or "payload-query" or "payload-response"
            || (normalized?.StartsWith("header-", StringComparison.Ordinal) == true && normalized.Length > "header-".Length);
    }

    /// <summary>
    /// Masque la cible <paramref name="location"/> (valeur de l'en-tête <c>Location</c>
    /// d'une réponse) selon les masques <c>field = header-location</c> déclarés, puis
    /// les <i>valeurs</i> des identifiants résolus qu'elle contiendrait. Une politique
    /// inutilisable masque la cible entière.
    /// </summary>
    public static string? MaskLocation(string? location, IReadOnlyList<PolicyRule> redactRules, IReadOnlyCollection<ServiceCredential> credentials)
    {
        if (location is null)
        {
            return null;
        }

        if (redactRules.Count > 0)
        {
            if (!TryCollectMasks(redactRules, out List<RedactionSpec>? specs))
            {
                return Mask;
            }
            // Seuls les masques `field = header-location` atteignent la cible.
            List<string> patterns = specs!
                .Where(spec => NormalizedField(spec.Field) is "header-location")
                .Select(spec => spec.Regex)
                .ToList();
            if (patterns.Count > 0)
            {
                location = MaskValue(location, patterns);
            }
        }

        return MaskSecretsIn(location, credentials);
    }

    /// <summary>Comme <see cref="MaskLocation(string?, IReadOnlyList{PolicyRule}, IReadOnlyCollection{ServiceCredential})"/>,
    /// pour un seul identifiant.</summary>
    public static string? MaskLocation(string? location, IReadOnlyList<PolicyRule> redactRules, ServiceCredential? credential) =>
        MaskLocation(location, redactRules, [credential!]);

    /// <summary>Motif d'échec masqué : intégralement si une politique de masque est
    /// inutilisable, sinon des seules valeurs des identifiants résolus.</summary>
    public static string? MaskReason(string? reason, IReadOnlyList<PolicyRule> redactRules, IReadOnlyCollection<ServiceCredential> credentials)
    {
        if (reason is null)
        {
            return null;
        }

        if (redactRules.Count > 0 && !TryCollectMasks(redactRules, out _))
        {
            return Mask;
        }

        return MaskSecretsIn(reason, credentials);
    }

    /// <summary>Comme <see cref="MaskReason(string?, IReadOnlyList{PolicyRule}, IReadOnlyCollection{ServiceCredential})"/>,
    /// pour un seul identifiant.</summary>
    public static string? MaskReason(string? reason, IReadOnlyList<PolicyRule> redactRules, ServiceCredential? credential) =>
        MaskReason(reason, redactRules, [credential!]);

    /// <summary>Chemin masqué : intégralement si une politique de masque de la source est
    /// inutilisable, sinon des seules valeurs des identifiants résolus.</summary>
    public static string MaskPath(string path, IReadOnlyList<PolicyRule> sourceRedactRules, IReadOnlyCollection<ServiceCredential> credentials)
    {
        if (sourceRedactRules.Count > 0 && !TryCollectMasks(sourceRedactRules, out _))
        {
            return Mask;
        }

        return MaskSecretsIn(path, credentials)!;
    }

    /// <summary>Champ de masque normalisé : sans espaces de bord, en minuscules.</summary>
    private static string NormalizedField(string? field) => (field ?? "").Trim().ToLowerInvariant();

    /// <summary>Comme <see cref="MaskSecrets(RedactedCall, IReadOnlyCollection{ServiceCredential})"/>,
    /// pour un seul identifiant.</summary>
    public static RedactedCall MaskSecrets(RedactedCall call, ServiceCredential? credential) =>
        MaskSecrets(call, [credential!]);

    /// <summary>
    /// Masque les <i>valeurs</i> des identifiants résolus (token d'accès, password, ou
    /// la chaîne Basic) dans l'URL, les en-têtes et les corps d'un appel. Ultime
    /// rempart, indépendant des masques déclarés : l'API nue concatène souvent le
    /// jeton dans l'URL (`?token=…`), un en-tête ou une ligne de trace.
    /// </summary>
    public static RedactedCall MaskSecrets(RedactedCall call, IReadOnlyCollection<ServiceCredential> credentials)
    {
        List<string> secrets = Secrets(credentials);
        if (secrets.Count == 0)
        {
            return call;
        }

        string? MaskIn(string? value) =>
            value is null
                ? null
                : secrets.Aggregate(value, (current, secret) => current.Replace(secret, Mask, StringComparison.Ordinal));

        MaskHeaders(call.RequestHeaders, MaskIn);
        MaskHeaders(call.ResponseHeaders, MaskIn);

        return call with
        {
            Url = MaskIn(call.Url)!,
            RequestBody = call.RequestBody is null ? null : MaskIn(call.RequestBody),
            ResponseBody = MaskIn(call.ResponseBody),
        };
    }

    /// <summary>Valeur (URL, libellé d'erreur, ligne de trace) masquée de tous les secrets
    /// connus, comme <see cref="MaskSecrets(RedactedCall, IReadOnlyCollection{ServiceCredential})"/>.</summary>
    public static string? MaskSecretsIn(string? value, ServiceCredential? credential) =>
        MaskSecretsIn(value, new[] { credential }.Where(candidate => candidate is not null).Select(c => c!).ToList());

    /// <summary>Valeur masquée de tous les secrets connus.</summary>
    public static string? MaskSecretsIn(string? value, IReadOnlyCollection<ServiceCredential> credentials)
    {
        if (value is null)
        {
            return null;
        }

        return Secrets(credentials).Aggregate(value, (current, secret) => current.Replace(secret, Mask, StringComparison.Ordinal));
    }

    /// <summary>Secrets distincts, encodages compris, les plus longs d'abord.
    /// Les encodages dérivent de la valeur brute (cf. <see cref="EncodedForms"/>).</summary>
    private static List<string> Secrets(IReadOnlyCollection<ServiceCredential> credentials) =>
        credentials
            .SelectMany(c => new[] { c?.Token, c?.Password, BasicHeaderBlob(c) })
            .Where(s => !string.IsNullOrEmpty(s))
            .Cast<string>()
            .SelectMany(EncodedForms)
            .Distinct(StringComparer.Ordinal)
            .OrderByDescending(s => s.Length)
            .ToList();

    /// <summary>
    /// Formulations plausibles d'un secret : le secret brut, sa forme percent-encodée,
    /// cette forme aux triplets hexadécimaux en minuscules, et ces deux dernières avec
    /// <c>+</c> à la place de <c>%20</c> (forme <c>application/x-www-form-urlencoded</c>).
    /// </summary>
    private static IEnumerable<string> EncodedForms(string secret)
    {
        string escaped = Uri.EscapeDataString(secret);
        string escapedLowercase = LowercaseHexEscapes(escaped);

        return new[] { secret, escaped, escapedLowercase, escaped.Replace("%20", "+"), escapedLowercase.Replace("%20", "+") };
    }

    /// <summary>Passe les triplets percent-encodés en minuscules ; les <c>%</c> en fin
    /// de chaîne sans deux caractères à leur suite sont conservés tels quels.</summary>
    private static string LowercaseHexEscapes(string escaped)
    {
        StringBuilder lowered = new StringBuilder(escaped.Length);
        for (int i = 0; i < escaped.Length; i++)
        {
            lowered.Append(escaped[i]);
            if (escaped[i] == '%' && i + 2 < escaped.Length)
            {
                lowered.Append(char.ToLowerInvariant(escaped[i + 1])).Append(char.ToLowerInvariant(escaped[i + 2]));
                i += 2;
            }
        }
        return lowered.ToString();
    }

    /// <summary>Fragment Base64 d'en-tête Basic d'un identifiant résolu
    /// (<c>{UserName}:{Password}</c>). Secret construit, distinct de ses deux parties :
    /// l'API peut propager le chargement entier dans un en-tête, une ligne de trace
    /// ou l'URL (<c>?basic=…</c>), où ni le password ni le token seul ne suffiraient.</summary>
    private static string? BasicHeaderBlob(ServiceCredential? credential) =>
        credential is { UserName: not null, Password: not null }
            ? Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes($"{credential.UserName}:{credential.Password}"))
            : null;

    /// <summary>Masque les valeurs <b>et</b> les noms d'en-têtes : on ne sait pas quels
    /// en-têtes l'API nue nommera d'après le secret résolu (une clé `Api-key = &lt;token&gt;`
    /// suffit).</summary>
    private static void MaskHeaders(Dictionary<string, string?> headers, Func<string?, string?> maskIn)
    {
        foreach (string name in headers.Keys.ToList())
        {
            string? maskedName = maskIn(name);
            string? maskedValue = maskIn(headers[name]);

            if (!string.Equals(maskedName, name, StringComparison.Ordinal))
            {
                headers.Remove(name);
            }
            headers[maskedName!] = maskedValue;
        }
    }

    /// <summary>Pessimisation d'une politique de masque inutilisable : les noms restent
    /// (debug utile), chaque valeur devient <see cref="Mask"/>.</summary>
    private static void MaskAllValues(Dictionary<string, string?> headers)
    {
        foreach (string name in headers.Keys.ToList())
        {
            headers[name] = Mask;
        }
    }

    /// <summary>
    /// Les zones de <paramref name="value"/> couvertes par l'un des motifs sont
    /// remplacées par <see cref="Mask"/> ; sans correspondance, la valeur est rendue
    /// telle quelle. Un motif vide ou une expression inutilisable → masquage intégral
    /// (pessimisation). Les masques <b>se composent</b> : les zones s'additionnent —
    /// ordonnées, fusionnées quand elles se recouvrent ou se jouxtent — puis chaque
    /// zone est remplacée une fois par <see cref="Mask"/>.
    /// </summary>
    private static string MaskValue(string value, IReadOnlyList<string> patterns)
    {
        var ranges = new List<(int Start, int End)>();
        foreach (string pattern in patterns)
        {
            // Un motif vide ou une expression inutilisable masque tout,
            // la priorité à la protection.
            if (string.IsNullOrEmpty(pattern))
            {
                return Mask;
            }
            try
            {
                foreach (Match match in Regex.Matches(value, pattern))
                {
                    if (match.Length > 0)
                    {
                        ranges.Add((match.Index, match.Index + match.Length));
                    }
                }
            }
            catch (ArgumentException)
            {
                return Mask;
            }
        }

        if (ranges.Count == 0)
        {
            return value;
        }

        // Recouvrement ou jonction : une réponse est l'addition de ce que ses politiques
        // masquent, pas une énumération mutuellement exclusive.
        var merged = new List<(int Start, int End)>();
        foreach ((int start, int end) in ranges.OrderBy(range => range.Start).ThenBy(range => range.End))
        {
            if (merged.Count > 0 && start <= merged[^1].End)
            {
                merged[^1] = (merged[^1].Start, Math.Max(merged[^1].End, end));
            }
            else
            {
                merged.Add((start, end));
            }
        }

        var masked = new StringBuilder(value.Length);
        int cursor = 0;
        foreach ((int start, int end) in merged)
        {
            masked.Append(value, cursor, start - cursor).Append(Mask);
            cursor = end;
        }
        return masked.Append(value, cursor, value.Length - cursor).ToString();
    }
}
