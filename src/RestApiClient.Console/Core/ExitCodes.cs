namespace RestApiClient.Console.Core;

/// <summary>Codes de sortie du CLI.</summary>
public static class ExitCodes {
    public const int Success = 0;
    public const int ConfigurationError = 250;
    public const int Timeout = 251;
    public const int UsageError = 252;
    public const int ApprovalRequired = 253;
    public const int Denied = 254;
    public const int HttpError = 255;

    /// <summary>Exit code associé à un statut HTTP : 2xx en succès, sinon le premier chiffre (4xx → 4, 5xx → 5).</summary>
    public static int FromHttpStatus(int statusCode) => statusCode is >= 200 and < 300 ? Success : statusCode / 100;
}
