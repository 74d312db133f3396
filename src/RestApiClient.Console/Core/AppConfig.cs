namespace RestApiClient.Console.Core;

/// <summary>Contenu de <c>config.json</c> : défauts de l'espace puis services déclarés par nom.</summary>
public sealed class AppConfig {
    public AppDefaults Defaults { get; set; } = new();
    public Dictionary<string, ServiceConfig> Services { get; set; } = new(StringComparer.Ordinal);
}
