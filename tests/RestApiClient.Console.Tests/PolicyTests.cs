namespace RestApiClient.Console.Tests;

/// <summary><c>policy allow|deny|redact|remove|list|check</c> et les règles de décision.</summary>
public sealed class PolicyTests : IDisposable {
    private readonly Cli _cli = new();

    public void Dispose() => _cli.Dispose();

    private int Check(string service, string method, string path) => _cli.Run("policy", "check", service, method, path).Code;

    [Fact]
    public void AllowAndDenyGoToTheNamespaceWhereTheServiceResolves() {
        // The "prod/api" service lives in namespace prod. Rules for "api" go there, while "other",
        // which resolves nowhere, falls back to default.
        _cli.AddService("prod/api", "http://127.0.0.1:1");
        _cli.Policy("allow", "api", "GET,POST", "/items/*");
        _cli.Policy("deny", "other", "DELETE", "*");
        string prod = File.ReadAllText(_cli.ConfigFile("prod", "policies.json"));
        Assert.Contains("\"path\": \"/items/*\"", prod);
        Assert.DoesNotContain("DELETE", prod);
        Assert.Contains("DELETE", File.ReadAllText(_cli.ConfigFile("default", "policies.json")));
    }

    [Theory]
    [InlineData("GET", "items", "ne peut correspondre")]
    [InlineData("GET", "C:/items", "chemin Windows")]
    [InlineData("FETCH", "/items", "méthode rest invalide")]
    public void AllowRefusesUnusablePatternsAndMethods(string methods, string pattern, string message) {
        // A pattern without a leading slash can never match a normalized path, so it is refused.
        // So are Windows paths and unknown methods, all with exit 252.
        CliResult result = _cli.Run("policy", "allow", "api", methods, pattern);
        Assert.Equal(252, result.Code);
        Assert.Contains(message, result.Err);
    }

    [Fact]
    public void RedactKeepsItsMasksAndReplacesThemOnTheSameRule() {
        _cli.Policy("redact", "api", "*", "/users/*", "--mask", "payload-response:\"ssn\":\"[0-9-]+\"", "--mask", "header-x-token");
        // A redact with the same service, methods and path replaces the earlier masks instead of
        // adding a second rule.
        _cli.Policy("redact", "api", "*", "/users/*", "--mask", "url");
        string[] section = _cli.Run("policy", "list").Out.Split("redact:")[1].Trim().Split('\n');
        Assert.Equal("api * /users/* --mask url", Assert.Single(section).Trim());

        _cli.Policy("redact", "api", "*", "/users/*", "--mask", "payload-response:\"ssn\":\"[0-9-]+\"", "--mask", "header-x-token");
        Assert.Contains("api * /users/* --mask payload-response:\"ssn\":\"[0-9-]+\" --mask header-x-token", _cli.Run("policy", "list").Out);
    }

    [Fact]
    public void RemoveDeletesTheRuleEvenWhenItsPatternWouldBeRefused() {
        Directory.CreateDirectory(Path.GetDirectoryName(_cli.ConfigFile("default", "policies.json"))!);
        // The file is written by hand because allow would refuse "items". Remove still matches it
        // despite the spaces and the reversed method order.
        File.WriteAllText(_cli.ConfigFile("default", "policies.json"),
            "{\"allow\": [{\"service\": \"api\", \"methods\": [\"POST\", \"GET\"], \"path\": \"items\"}]}");
        _cli.Policy("remove", "api", "GET,POST", " items ");
        Assert.DoesNotContain("items", File.ReadAllText(_cli.ConfigFile("default", "policies.json")));

        // Removing a rule that no longer exists is not an error; it exits 0 with a notice.
        CliResult again = _cli.Run("policy", "remove", "api", "GET,POST", "items");
        Assert.Equal(0, again.Code);
        Assert.Contains("rien à supprimer", again.Err);
    }

    [Fact]
    public void ListSortsEachSectionInBothForms() {
        _cli.Policy("allow", "zeta", "GET", "/a");
        _cli.Policy("allow", "api", "POST", "/b");
        _cli.Policy("allow", "api", "GET", "/a");
        Assert.Equal(
            "[default]\nallow:\n  api GET /a\n  api POST /b\n  zeta GET /a\ndeny:\n  (vide)\nredact:\n  (vide)",
            _cli.Run("policy", "list").Out.Trim());
        string json = _cli.Run("policy", "list", "--json").Out;
        // The JSON form uses the same order as the text form: api rules before zeta.
        Assert.True(json.IndexOf("\"/b\"") < json.IndexOf("\"zeta\""));
        Assert.Contains("\"deny\": []", json);
    }

    [Fact]
    public void CheckPrintsTheDecisionAndExitsWithItsCode() {
        _cli.Policy("allow", "api", "GET", "/items/*");
        _cli.Policy("deny", "api", "DELETE", "*");
        _cli.Policy("redact", "api", "GET", "/items/*", "--mask", "url");
        // The method is upper-cased and the path normalized before matching, so "get /items/./1/"
        // is checked as GET /items/1.
        CliResult allow = _cli.Run("policy", "check", "api", "get", "/items/./1/");
        Assert.Equal(0, allow.Code);
        Assert.Equal("allow    default/api GET /items/1  (règle : api GET /items/*)\nredact   (règle : api GET /items/*)", allow.Out.Trim());
        Assert.Equal(254, Check("api", "DELETE", "/items/1"));
        CliResult unknown = _cli.Run("policy", "check", "api", "POST", "/items");
        Assert.Equal(253, unknown.Code);
        Assert.StartsWith("unknown  default/api POST /items", unknown.Out);
    }

    [Fact]
    public void DecisionRules() {
        _cli.Policy("allow", "api", "*", "/data/*");
        _cli.Policy("deny", "api", "PUT", "/data/locked*");
        _cli.Policy("allow", "svc-*", "GET", "*/health");
        _cli.Policy("redact", "api", "*", "/data/*", "--mask", "url");
        _cli.Policy("redact", "*", "GET", "/data/x", "--mask", "payload-response");

        Assert.Equal(0, Check("api", "PUT", "/data/open"));          // * dans les méthodes
        Assert.Equal(254, Check("api", "PUT", "/data/locked/1"));    // deny l'emporte sur allow
        Assert.Equal(0, Check("svc-a", "GET", "/v1/health"));        // jokers du service et du chemin
        Assert.Equal(253, Check("svc-a", "POST", "/v1/health"));     // rien ne correspond
        Assert.Equal(253, Check("other", "GET", "/v1/health"));
        // Every matching redact rule applies and is listed, in declaration order.
        Assert.Contains("redact   (règles : api * /data/*, * GET /data/x)", _cli.Run("policy", "check", "api", "GET", "/data/x").Out);
    }
}
