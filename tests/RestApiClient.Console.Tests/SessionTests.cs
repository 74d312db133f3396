namespace RestApiClient.Console.Tests;

/// <summary>Sessions : création implicite, commandes <c>session</c>, <c>--session</c>, expiration, journal.</summary>
public sealed class SessionTests : IDisposable {
    private readonly Cli _cli = new();
    private readonly TestServer _server = new();

    /// <summary>
    /// Every test starts with service api and an allow rule for GET on any path, so invoke calls
    /// reach the server.
    /// </summary>
    public SessionTests() {
        _cli.AddService("api", _server.Url);
        _cli.Policy("allow", "api", "GET", "*");
    }

    public void Dispose() {
        _server.Dispose();
        _cli.Dispose();
    }

    /// <summary>
    /// Global options must come before the invoke command.
    /// </summary>
    private CliResult Invoke(params string[] global) => _cli.Run([.. global, "invoke", "--service", "api", "--method", "GET", "--path", "/x"]);

    [Fact]
    public void FirstCallCreatesASessionAndLaterCallsJoinIt() {
        Assert.Contains("nouvelle session créée", Invoke().Err);
        Assert.DoesNotContain("nouvelle session", Invoke().Err);
        Assert.Single(_cli.Run("session", "list").Out.Trim().Split('\n'));
        string[] journal = _cli.JournalLines();
        // One session-started line in auto mode, then one invoke line per call.
        Assert.Equal(3, journal.Length);
        Assert.Contains("\"type\":\"session-started\",\"mode\":\"auto\"", journal[0]);
        Assert.All(journal[1..], line => Assert.Contains("\"type\":\"invoke\"", line));
        Assert.Contains("\"sessions\"", File.ReadAllText(Path.Combine(_cli.LogDirectory, "sessions", "index.json")));
    }

    [Fact]
    public void SessionCommandsStartShowListAndEnd() {
        CliResult start = _cli.Run("session", "start", "mine");
        Assert.Equal(("mine", 0), (start.Out.Trim(), start.Code));
        Assert.Equal(252, _cli.Run("session", "start", "mine").Code);
        Assert.Contains("session    : mine", _cli.Run("session", "current").Out);
        Assert.Contains("\"state\": \"active\"", _cli.Run("session", "current", "--json").Out);
        Assert.Contains("\"session\": \"mine\"", _cli.Run("session", "list", "--json").Out);

        Assert.Contains("session terminée : mine", _cli.Run("session", "end").Err);
        Assert.Equal("(aucune session active)", _cli.Run("session", "current").Out.Trim());
        Assert.Equal("null", _cli.Run("session", "current", "--json").Out.Trim());
        Assert.StartsWith("mine  ended", _cli.Run("session", "list").Out);
        Assert.Contains("\"type\":\"session-ended\"", _cli.JournalLines()[^1]);
    }

    [Fact]
    public void SessionOptionJoinsOrCreatesAndRefusesEndedOrInvalidIds() {
        Assert.Equal(0, Invoke("--session", "chosen").Code);
        Assert.Equal(0, Invoke("--session", "chosen").Code);
        Assert.StartsWith("chosen  active", _cli.Run("session", "list").Out);
        _cli.Run("session", "end", "chosen");
        CliResult ended = Invoke("--session", "chosen");
        Assert.Equal(252, ended.Code);
        Assert.Contains("terminée", ended.Err);
        Assert.Equal(252, Invoke("--session", "bad id").Code);
        // Only the two calls in the chosen session reach the server. Ended and invalid ids are
        // refused before any request.
        Assert.Equal(2, _server.Requests.Count);
    }

    [Fact]
    public void SessionExpiresAfterTheInactivityTime() {
        string config = _cli.ConfigFile("default", "config.json");
        // This relies on the exact text the default config is written with. If formatting changes,
        // Replace does nothing and the expiry never happens.
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"session_inactivity_minutes\": 30", "\"session_inactivity_minutes\": 0"));
        Invoke();
        Assert.Contains("nouvelle session créée", Invoke().Err);
        string[] sessions = _cli.Run("session", "list").Out.Trim().Split('\n');
        Assert.Equal(2, sessions.Length);
        // With zero minutes, the second session is already expired too.
        Assert.All(sessions, line => Assert.Contains("expired", line));
    }
}
