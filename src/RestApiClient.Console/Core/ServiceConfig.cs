using System.Text.Json.Serialization;

namespace RestApiClient.Console.Core;

/// <summary>Service cible déclaré par <c>service add</c> ; ses secrets vivent dans credentials.json.</summary>
public sealed class ServiceConfig {
    public required string BaseUrl { get; set; }
    public string? BasePath { get; set; }
    public AuthMethodEnum AuthMethod { get; set; }

    /// <summary>En-tête portant la clé d'api (mode api-key).</summary>
    public string? ApiKeyHeader { get; set; }

    /// <summary>En-têtes ajoutés à chaque appel.</summary>
    public Dictionary<string, string>? DefaultHeaders { get; set; }

    /// <summary>En-tête déclaré, sinon <c>X-API-Key</c>.</summary>
    [JsonIgnore]
    public string EffectiveApiKeyHeader => string.IsNullOrWhiteSpace(ApiKeyHeader) ? "X-API-Key" : ApiKeyHeader;
}
