using System.Diagnostics;

namespace RestApiClient.Console.Tests;

public sealed record CliResult(int Code, string Out, string Err);

/// <summary>
/// Lance le programme construit comme son utilisateur : un répertoire de travail vierge (qui sert
/// aussi de HOME), l'entrée standard du test, sans variable RESTAPICLIENT_* héritée.
/// </summary>
public sealed class Cli : IDisposable {
    /// <summary>
    /// The built program is expected next to the test assembly and is started through "dotnet".
    /// </summary>
    private static readonly string Program = Path.Combine(AppContext.BaseDirectory, "restapi-client.dll");

    /// <summary>
    /// Each instance gets its own GUID directory, so tests never share configuration, policies or
    /// logs.
    /// </summary>
    public string Directory { get; } = Path.Combine(Path.GetTempPath(), "restapi-client-tests", Guid.NewGuid().ToString("N"));
    public Dictionary<string, string> Environment { get; } = new();

    public Cli() => System.IO.Directory.CreateDirectory(Directory);

    public string ConfigFile(string ns, string file) => Path.Combine(Directory, ".conf", "restapi-client", ns, file);
    public string LogDirectory => Path.Combine(Directory, ".log", "restapi-client");

    /// <summary>Tout le texte des journaux (debug et sessions), vide s'il n'y en a pas.</summary>
    public string AllLogs() => System.IO.Directory.Exists(LogDirectory)
        ? string.Concat(System.IO.Directory.GetFiles(LogDirectory, "*", SearchOption.AllDirectories).Select(File.ReadAllText))
        : "";

    /// <summary>
    /// This throws if no session was journaled, because the sessions directory then does not exist.
    /// </summary>
    public string[] JournalLines() => System.IO.Directory.GetFiles(Path.Combine(LogDirectory, "sessions"), "*.jsonl")
        .SelectMany(File.ReadAllLines).ToArray();

    public CliResult Run(params string[] args) => RunWithInput("", args);

    public CliResult RunWithInput(string input, params string[] args) {
        ProcessStartInfo start = new("dotnet") {
            WorkingDirectory = Directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        start.ArgumentList.Add(Program);
        foreach (string arg in args) {
            start.ArgumentList.Add(arg);
        }
        // ToList copies the keys before removal; removing while enumerating would throw. Inherited
        // RESTAPICLIENT_ variables would otherwise change what the test observes.
        foreach (string name in start.Environment.Keys.Where(name => name.StartsWith("RESTAPICLIENT_")).ToList()) {
            start.Environment.Remove(name);
        }
        // Configuration under .conf and logs under .log are resolved from HOME, so both land in
        // the test directory.
        start.Environment["HOME"] = Directory;
        foreach ((string name, string value) in Environment) {
            start.Environment[name] = value;
        }
        using Process process = Process.Start(start)!;
        // Both pipes are read asynchronously before input is written and the test waits. A child
        // that filled either pipe could otherwise block forever.
        Task<string> stdout = process.StandardOutput.ReadToEndAsync();
        Task<string> stderr = process.StandardError.ReadToEndAsync();
        process.StandardInput.Write(input);
        // Closing stdin signals end of input to --token-stdin, --password-stdin and --body-stdin
        // readers, even when the input is empty.
        process.StandardInput.Close();
        process.WaitForExit();
        return new CliResult(process.ExitCode, stdout.Result, stderr.Result);
    }

    /// <summary>Déclare un service (bearer si un jeton est donné) ; échoue si la commande échoue.</summary>
    public void AddService(string name, string url, string? token = null, params string[] extra) {
        string[] auth = token is null ? [] : ["--auth", "bearer", "--token-stdin"];
        Assert.Equal(0, RunWithInput(token ?? "", ["service", "add", name, "--base-url", url, .. auth, .. extra]).Code);
    }

    public void Policy(params string[] args) => Assert.Equal(0, Run(["policy", .. args]).Code);

    public void Dispose() {
        // A file still held open must not turn cleanup into a test failure.
        try {
            System.IO.Directory.Delete(Directory, true);
        } catch (IOException) {
        }
    }
}
