namespace RestApiClient.Console.Core;

/// <summary>
/// Erreur fonctionnelle du CLI : son message part sur stderr et son code (<see cref="ExitCodes"/>)
/// devient le code de sortie du programme.
/// </summary>
public sealed class CliException : Exception {
    public CliException(int exitCode, string message) : base(message) {
        ExitCode = exitCode;
    }

    public int ExitCode { get; }
}
