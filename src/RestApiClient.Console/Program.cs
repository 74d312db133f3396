/*
 * Entry point that reads leading options starting with "--", then sends the first other argument
 * to a command handler along with the remaining arguments. Main turns a CliException into a stderr
 * message and returns its exit code; other exceptions are not caught. The session and debug-log
 * switches are set from the environment before the options are read. The config catalog is loaded
 * only after help has been handled.
 */
using RestApiClient.Console.Commands;
using RestApiClient.Console.Core;

namespace RestApiClient.Console;

/// <summary>
/// Point d'entrée : options globales (avant la commande), puis commande. Une
/// <see cref="CliException"/> devient un message sur stderr et le code de sortie qu'elle porte.
/// </summary>
public static class Program {
    public static int Main(string[] args) {
        try {
            return Run(args);
        } catch (CliException ex) {
            Terminal.Error(ex.Message);
            return ex.ExitCode;
        }
    }

    private static int Run(string[] args) {
        string? configDirectory = null, sessionId = null;
        // The environment sets the starting value, and --no-sessions or --no-debug-log can then
        // only set the switch to true, so an option can never turn it back off.
        SessionStore.Disabled = SessionStore.DisabledByEnvironment();
        RestDebugLog.Disabled = RestDebugLog.DisabledByEnvironment();
        int index = 0;
        // The loop stops at the first argument without "--", so options placed after the command
        // go to that command in rest. For example, with "--session abc invoke", NextValue moves
        // index to 1, the loop step moves it to 2, and "invoke" becomes the command.
        for (; index < args.Length && args[index].StartsWith("--", StringComparison.Ordinal); index++) {
            switch (args[index]) {
                case "--config-dir":
                    configDirectory = NextValue(args, ref index);
                    break;
                case "--session":
                    sessionId = NextValue(args, ref index);
                    break;
                case "--no-sessions":
                    SessionStore.Disabled = true;
                    break;
                case "--no-debug-log":
                    RestDebugLog.Disabled = true;
                    break;
                case "--help":
                    // Help and version return at once, and any later arguments are ignored.
                    Terminal.Out(EmbeddedReadme.Load());
                    return ExitCodes.Success;
                case "--version":
                    Terminal.Out(typeof(Program).Assembly.GetName().Version!.ToString(3));
                    return ExitCodes.Success;
                default:
                    throw new CliException(ExitCodes.UsageError, $"option globale inconnue : {args[index]} (voir `restapi-client --help`).");
            }
        }
        if (index == args.Length) {
            throw new CliException(ExitCodes.UsageError, "commande manquante (service, policy, session, invoke) — voir `restapi-client --help`.");
        }
        string command = args[index];
        if (command == "help") {
            Terminal.Out(EmbeddedReadme.Load());
            return ExitCodes.Success;
        }
        List<string> rest = args.Skip(index + 1).ToList();
        // Loading the catalog only here lets help and option errors work even when the
        // configuration files are invalid.
        ConfigCatalog catalog = ConfigCatalog.Load(ConfigDirectory.Resolve(configDirectory));
        return command switch {
            "service" => ServiceCommand.Run(rest, catalog, sessionId),
            "policy" => PolicyCommand.Run(rest, catalog),
            "session" => SessionCommand.Run(rest, catalog),
            "invoke" => InvokeCommand.Run(rest, catalog, sessionId),
            _ => throw new CliException(ExitCodes.UsageError, $"commande inconnue : {command} (service, policy, session, invoke).")
        };
    }

    /// <summary>
    /// Moves index onto the option's value through ref, so the loop's own step then skips past that
    /// value; an option given as the last argument is a usage error.
    /// </summary>
    private static string NextValue(string[] args, ref int index) {
        if (index + 1 >= args.Length) {
            throw new CliException(ExitCodes.UsageError, $"valeur manquante pour {args[index]}.");
        }
        return args[++index];
    }
}
