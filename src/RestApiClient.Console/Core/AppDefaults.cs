namespace RestApiClient.Console.Core;

/// <summary>Défauts d'un espace (<c>defaults</c> de config.json) ; une clé absente garde sa valeur ici.</summary>
public sealed class AppDefaults {
    /// <summary>Durée maximale d'un appel ; 0 = illimité.</summary>
    public int TimeoutSeconds { get; set; } = 30;

    /// <summary>Redirections suivies au plus par <c>invoke</c>.</summary>
    public int MaxRedirects { get; set; } = 5;

    /// <summary>Inactivité au-delà de laquelle une session expire.</summary>
    public int SessionInactivityMinutes { get; set; } = 30;
}
