namespace RestApiClient.Console.Tests;

/// <summary><c>service add|list|remove|test</c> et les erreurs de configuration dont ils dépendent.</summary>
public sealed class ServiceTests : IDisposable {
    private readonly Cli _cli = new();
    private readonly TestServer _server = new();

    public void Dispose() {
        _server.Dispose();
        _cli.Dispose();
    }

    [Fact]
    public void AddWritesTheDeclarationAndTheSecretReadFromStdin() {
        _cli.AddService("api", _server.Url, "tok-123", "--header", "X-Team: blue");
        string config = File.ReadAllText(_cli.ConfigFile("default", "config.json"));
        Assert.Contains("\"base_url\": \"" + _server.Url + "\"", config);
        Assert.Contains("\"auth_method\": \"bearer\"", config);
        Assert.Contains("\"timeout_seconds\": 30", config);
        Assert.Contains("\"token\": \"tok-123\"", File.ReadAllText(_cli.ConfigFile("default", "credentials.json")));

        // Adding an existing name succeeds with a warning, and its credentials are replaced by the
        // basic ones.
        CliResult replaced = _cli.RunWithInput("user-pass", "service", "add", "api", "--base-url", _server.Url, "--auth", "basic", "--user", "bob", "--password-stdin");
        Assert.Equal(0, replaced.Code);
        Assert.Contains("existe déjà", replaced.Err);
        Assert.Contains("\"user_name\": \"bob\"", File.ReadAllText(_cli.ConfigFile("default", "credentials.json")));
    }

    [Theory]
    [InlineData("", "--base-url", "ftp://host", "invalide")]
    [InlineData("", "--auth", "none", "usage")]
    [InlineData("", "--base-url", "http://127.0.0.1:1", "--auth", "bearer", "--token-stdin", "vide")]
    [InlineData("secret", "--base-url", "http://127.0.0.1:1", "--auth", "basic", "--password-stdin", "--user")]
    public void AddRefusesBadArguments(string input, params string[] argsThenMessage) {
        // The last element is the expected stderr fragment, the rest are arguments, and input is
        // fed to stdin. A refused add must leave no config.json behind.
        CliResult result = _cli.RunWithInput(input, ["service", "add", "api", .. argsThenMessage[..^1]]);
        Assert.Equal(252, result.Code);
        Assert.Contains(argsThenMessage[^1], result.Err);
        Assert.False(File.Exists(_cli.ConfigFile("default", "config.json")));
    }

    [Fact]
    public void ListShowsEveryNamespaceQualifiedInBothForms() {
        Assert.Equal("(aucun service déclaré)", _cli.Run("service", "list").Out.Trim());
        _cli.AddService("prod/api", _server.Url, null, "--base-path", "v1");
        Assert.True(File.Exists(_cli.ConfigFile("prod", "config.json")));
        _cli.RunWithInput("k-1", "service", "add", "keyed", "--base-url", _server.Url, "--auth", "api-key", "--token-stdin");

        string[] lines = _cli.Run("service", "list").Out.Trim().Split('\n');
        // The base path is appended to the URL, and default/keyed is expected before prod/api.
        Assert.Equal([$"default/keyed  {_server.Url}  [auth : api-key]", $"prod/api  {_server.Url}/v1  [auth : none]"], lines);
        string json = _cli.Run("service", "list", "--json").Out;
        Assert.Contains("\"prod/api\": {", json);
        Assert.Contains("\"authMethod\": \"api-key\"", json);
        // The JSON listing carries the declaration only, with no effective or derived fields.
        Assert.DoesNotContain("effective", json, StringComparison.OrdinalIgnoreCase);
    }

    [Fact]
    public void RemoveDropsTheDeclarationAndItsCredentials() {
        _cli.AddService("api", _server.Url, "tok-123");
        Assert.Equal(0, _cli.Run("service", "remove", "api").Code);
        Assert.DoesNotContain("api", File.ReadAllText(_cli.ConfigFile("default", "config.json")));
        Assert.DoesNotContain("tok-123", File.ReadAllText(_cli.ConfigFile("default", "credentials.json")));

        CliResult unknown = _cli.Run("service", "remove", "api");
        // Removing an unknown service is not an error.
        Assert.Equal(0, unknown.Code);
        Assert.Contains("rien à supprimer", unknown.Err);
    }

    [Fact]
    public void TestCallsTheServiceWithItsAuthAndHeadersUnderThePolicy() {
        _cli.AddService("api", _server.Url, "tok-123", "--header", "X-Team: blue");
        CliResult ok = _cli.Run("service", "test", "api", "--path", "/ping");
        Assert.Equal(0, ok.Code);
        Assert.Contains($"service : default/api → {_server.Url}/ping", ok.Out);
        Assert.Contains("auth    : bearer", ok.Out);
        Assert.Contains("réponse : 200 OK", ok.Out);
        Received received = Assert.Single(_server.Requests);
        Assert.Equal("Bearer tok-123", received.Headers["Authorization"]);
        Assert.Equal("blue", received.Headers["X-Team"]);

        // A 404 from the service maps to exit code 4.
        Assert.Equal(4, _cli.Run("service", "test", "api", "--path", "/missing").Code);

        _cli.Policy("deny", "api", "GET", "/ping");
        CliResult denied = _cli.Run("service", "test", "api", "--path", "/ping");
        Assert.Equal(254, denied.Code);
        // Still two requests, the /ping and the /missing call, so a denied call never reaches the
        // server. The denial is still journaled.
        Assert.Equal(2, _server.Requests.Count);
        Assert.Contains(_cli.JournalLines(), line => line.Contains("\"decision\":\"deny\"") && line.Contains("\"path\":\"/ping\""));
    }

    [Fact]
    public void UnreadableOrAmbiguousConfigurationIsAConfigurationError() {
        foreach (string ns in new[] { "prod", "staging" }) {
            Directory.CreateDirectory(Path.GetDirectoryName(_cli.ConfigFile(ns, "config.json"))!);
            // Only base_url is written; the qualified call below shows such a minimal declaration
            // is usable.
            File.WriteAllText(_cli.ConfigFile(ns, "config.json"), $"{{\"services\": {{\"dup\": {{\"base_url\": \"{_server.Url}\"}}}}}}");
        }
        CliResult ambiguous = _cli.Run("service", "test", "dup");
        // A bare name found in two namespaces is refused with 250 and both qualified names.
        // Qualifying it resolves the ambiguity.
        Assert.Equal(250, ambiguous.Code);
        Assert.Contains("prod/dup ou staging/dup", ambiguous.Err);
        Assert.Equal(0, _cli.Run("service", "test", "prod/dup").Code);

        File.WriteAllText(_cli.ConfigFile("staging", "config.json"), "{oops");
        // A malformed file breaks even list, and the error names that file.
        CliResult invalid = _cli.Run("service", "list");
        Assert.Equal(250, invalid.Code);
        Assert.Contains(_cli.ConfigFile("staging", "config.json"), invalid.Err);
    }
}
