namespace RestApiClient.Console.Tests;

/// <summary><c>invoke</c> : décision, options, redirections, masquage et journal de debug.</summary>
public sealed class InvokeTests : IDisposable {
    /// <summary>
    /// The whole token and its "value-123" tail are both asserted absent, so a partial leak is
    /// caught too.
    /// </summary>
    private const string Token = "tok-secret-value-123";
    private readonly Cli _cli = new();
    private readonly TestServer _server = new();

    /// <summary>
    /// Each test starts with service "api" using this bearer token and no policy, so uncovered
    /// calls exit with 253.
    /// </summary>
    public InvokeTests() => _cli.AddService("api", _server.Url, Token);

    public void Dispose() {
        _server.Dispose();
        _cli.Dispose();
    }

    private CliResult Invoke(params string[] args) => _cli.Run(["invoke", "--service", "api", .. args]);

    [Fact]
    public void AllowedCallPrintsTheBodyAndExitsFromTheStatus() {
        _cli.Policy("allow", "api", "GET", "*");
        CliResult ok = Invoke("--method", "GET", "--path", "/items/1");
        Assert.Equal(0, ok.Code);
        Assert.Equal("GET /items/1 auth=Bearer [REDACTED] body=", ok.Out.Trim());
        Assert.Contains($"GET {_server.Url}/items/1 → 200 OK (", ok.Err);
        // The exit code follows the response status: the /missing and /fail routes give 4 and 5.
        Assert.Equal(4, Invoke("--method", "GET", "--path", "/missing").Code);
        Assert.Equal(5, Invoke("--method", "GET", "--path", "/fail").Code);
    }

    [Fact]
    public void UncoveredCallIsRefusedUnlessOnce() {
        CliResult refused = Invoke("--method", "GET", "--path", "/items/1");
        Assert.Equal(253, refused.Code);
        Assert.Empty(_server.Requests);
        Assert.Contains("restapi-client policy allow default/api GET \"/items/1\"", refused.Err);
        Assert.Contains("restapi-client policy deny  default/api GET \"/items/1\"", refused.Err);

        // --once sends a single uncovered call without recording a rule, so no policies.json is
        // created.
        Assert.Equal(0, Invoke("--method", "GET", "--path", "/items/1", "--once").Code);
        Assert.Single(_server.Requests);
        Assert.False(File.Exists(_cli.ConfigFile("default", "policies.json")));
    }

    [Fact]
    public void DeniedCallIsRefusedAndJournaled() {
        _cli.Policy("deny", "api", "DELETE", "*");
        CliResult denied = Invoke("--method", "DELETE", "--path", "/items/1", "--json");
        Assert.Equal(254, denied.Code);
        Assert.Empty(_server.Requests);
        Assert.Contains("\"decision\": \"deny\"", denied.Out);
        Assert.Contains("\"matchedRule\": \"api DELETE *\"", denied.Out);
        Assert.Contains(_cli.JournalLines(), line => line.Contains("\"method\":\"DELETE\"") && line.Contains("\"decision\":\"deny\""));
    }

    [Fact]
    public void BodyQueryHeaderAndJsonOptionsShapeTheCall() {
        _cli.Policy("allow", "api", "*", "/echo");
        // Repeated --query options are joined with '&' in the order given: k=v&n=2.
        CliResult json = Invoke("--method", "POST", "--path", "/echo", "--body", "{\"a\":1}", "--query", "k=v", "--query", "n=2", "--header", "X-Extra: 1", "--json");
        Assert.Equal(0, json.Code);
        Assert.Contains("\"statusCode\": 200", json.Out);
        Assert.Contains($"\"url\": \"{_server.Url}/echo?k=v&n=2\"", json.Out);
        Received post = _server.Requests[^1];
        Assert.Equal(("POST", "/echo?k=v&n=2", "{\"a\":1}", "1"), (post.Method, post.Path, post.Body, post.Headers["X-Extra"]));

        File.WriteAllText(Path.Combine(_cli.Directory, "body.json"), "from-file");
        Invoke("--method", "PUT", "--path", "/echo", "--body-file", "body.json");
        Assert.Equal("from-file", _server.Requests[^1].Body);
        Assert.Equal(0, _cli.RunWithInput("from-stdin", "invoke", "--service", "api", "--method", "PUT", "--path", "/echo", "--body-stdin").Code);
        Assert.Equal("from-stdin", _server.Requests[^1].Body);
    }

    [Theory]
    [InlineData(252, "--body", "a", "--body-stdin")]
    [InlineData(250, "--body-file", "absent.json")]
    [InlineData(252, "--query", "novalue")]
    [InlineData(252, "--path", "/a%2fb")]
    [InlineData(252, "--timeout", "-1")]
    public void InvalidOptionsAreRefusedBeforeAnyCall(int code, params string[] args) {
        _cli.Policy("allow", "api", "*", "*");
        // --path is added only when the case gives none, so "/a%2fb" is checked on its own.
        string[] path = args.Contains("--path") ? [] : ["--path", "/echo"];
        Assert.Equal(code, Invoke(["--method", "POST", .. path, .. args]).Code);
        Assert.Empty(_server.Requests);
    }

    [Fact]
    public void TimeoutStopsASlowCall() {
        _cli.Policy("allow", "api", "GET", "/slow");
        // The 1 passed to --timeout against /slow must end in exit 251 and the message "délai
        // dépassé".
        CliResult slow = Invoke("--method", "GET", "--path", "/slow", "--timeout", "1");
        Assert.Equal(251, slow.Code);
        Assert.Contains("délai dépassé", slow.Err);
    }

    [Fact]
    public void RedirectToAnotherServiceFollowsItsPolicyAndCredentials() {
        // Les deux racines couvrent /v2/… : la plus longue (other) l'emporte.
        _cli.AddService("other", _server.Url + "/v2", "tok-other-999");
        _cli.Policy("allow", "api", "GET", "/redirect");
        _cli.Policy("allow", "other", "GET", "/target/*");
        // The redirect target is passed through the query and lands under /v2, which is covered by
        // "other".
        CliResult followed = Invoke("--method", "GET", "--path", "/redirect", "--query", $"to={_server.Url}/v2/target/1");
        Assert.Equal(0, followed.Code);
        Assert.Equal("GET /v2/target/1 auth=Bearer [REDACTED] body=", followed.Out.Trim());
        // The redirected call carries the credentials of "other", not those of "api".
        Assert.Equal("Bearer tok-other-999", _server.Requests[^1].Headers["Authorization"]);
        Assert.Contains("redirection 302 →", followed.Err);
    }

    [Fact]
    public void RedirectsThatAreNotFollowed() {
        _cli.AddService("other", _server.Url + "/v2");
        _cli.Policy("allow", "api", "GET", "/redirect");
        _cli.Policy("allow", "other", "GET", "/open");
        _cli.Policy("deny", "other", "GET", "/closed");
        CliResult Redirect(string to) => Invoke("--method", "GET", "--path", "/redirect", "--query", "to=" + to);

        CliResult outside = Redirect("http://outside.invalid/x");
        Assert.Equal(3, outside.Code);
        Assert.Contains("hors des services déclarés", outside.Err);
        // A deny on the target gives 254 and an uncovered target gives 253, just as for a direct
        // call.
        Assert.Equal(254, Redirect(_server.Url + "/v2/closed").Code);
        Assert.Equal(253, Redirect(_server.Url + "/v2/unknown").Code);
        // Only the first request of each redirect reached the server; none of the three targets
        // was requested.
        Assert.Equal(3, _server.Requests.Count);

        string config = _cli.ConfigFile("default", "config.json");
        // This textual replace depends on the exact "max_redirects": 5 formatting. If it changes,
        // the replace does nothing and the limit assertion fails.
        File.WriteAllText(config, File.ReadAllText(config).Replace("\"max_redirects\": 5", "\"max_redirects\": 0"));
        CliResult limit = Redirect(_server.Url + "/v2/open");
        // With a limit of 0 the first response is received but its redirect is refused with exit
        // 3.
        Assert.Equal(3, limit.Code);
        Assert.Contains("nombre maximal de redirections atteint (0)", limit.Err);
        Assert.Equal(4, _server.Requests.Count);
    }

    [Theory]
    [InlineData(301, "POST", "GET", "")]
    [InlineData(302, "GET", "GET", "")]
    [InlineData(303, "PUT", "GET", "")]
    [InlineData(307, "POST", "POST", "payload")]
    public void RedirectMethodRules(int status, string method, string nextMethod, string nextBody) {
        _cli.Policy("allow", "api", "*", "*");
        // GET is sent without a body, so the expected body is empty.
        string[] body = method == "GET" ? [] : ["--body", "payload"];
        Assert.Equal(0, Invoke(["--method", method, "--path", "/redirect", "--query", $"status={status}", "--query", $"to={_server.Url}/next", .. body]).Code);
        Received next = _server.Requests[^1];
        Assert.Equal(("/next", nextMethod, nextBody), (next.Path, next.Method, next.Body));
    }

    [Fact]
    public void SecretsAndDeclaredFieldsAreMaskedInOutputAndLogs() {
        _cli.Policy("allow", "api", "*", "*");
        _cli.Policy("redact", "api", "*", "/echo", "--mask", "payload-response:ab", "--mask", "payload-response:bc", "--mask", "payload-response:cd", "--mask", "header-x-echo-auth");
        CliResult masked = Invoke("--method", "POST", "--path", "/echo", "--body", "xabcdy", "--json");
        Assert.Equal(0, masked.Code);
        // ab/bc se recouvrent, bc/cd se touchent : une seule zone masquée.
        Assert.Contains("body=x[REDACTED]y", masked.Out);
        Assert.Contains("\"X-Echo-Auth\": \"[REDACTED]\"", masked.Out);
        Assert.Contains("auth=Bearer [REDACTED]", masked.Out);
        string logs = _cli.AllLogs();
        // The Authorization header name is logged, but its value must not be.
        Assert.Contains(">>> HEADER: Authorization: Bearer ", logs);
        Assert.DoesNotContain(Token, masked.Out + masked.Err + logs);
        Assert.DoesNotContain("value-123", logs);

        // A second redact on the same rule replaces its masks. The unrecognised "bogus" mask masks
        // everything, including the URL on stderr.
        _cli.Policy("redact", "api", "*", "/echo", "--mask", "bogus");
        CliResult everything = Invoke("--method", "GET", "--path", "/echo");
        Assert.Equal("[REDACTED]", everything.Out.Trim());
        Assert.Contains("GET [REDACTED] → 200", everything.Err);
    }

    [Fact]
    public void PercentEncodedSecretIsMasked() {
        // Re-adding "api" with basic auth and a password containing spaces checks that the secret
        // is masked in both '+' and "%20" encodings.
        _cli.RunWithInput("pa ss word", "service", "add", "api", "--base-url", _server.Url, "--auth", "basic", "--user", "bob", "--password-stdin");
        _cli.Policy("allow", "api", "GET", "/echo");
        CliResult result = Invoke("--method", "GET", "--path", "/echo", "--query", "q=pa+ss+word", "--query", "r=pa%20ss%20word");
        Assert.Equal(0, result.Code);
        Assert.Equal("GET /echo?q=[REDACTED]&r=[REDACTED] auth=Basic [REDACTED] body=", result.Out.Trim());
        Assert.DoesNotContain("ss+word", _cli.AllLogs());
    }

    [Fact]
    public void DebugLogRecordsEachCallUnlessDisabled() {
        _cli.Policy("allow", "api", "GET", "*");
        // The global flags and the environment variables each disable both logs. "1" and "true"
        // are both accepted values.
        Assert.Equal(0, _cli.Run("--no-debug-log", "--no-sessions", "invoke", "--service", "api", "--method", "GET", "--path", "/a").Code);
        _cli.Environment["RESTAPICLIENT_NO_DEBUG_LOG"] = "1";
        _cli.Environment["RESTAPICLIENT_NO_SESSIONS"] = "true";
        Assert.Equal(0, Invoke("--method", "GET", "--path", "/b").Code);
        Assert.Equal(2, _server.Requests.Count);
        // No log directory must exist after two calls with logging disabled.
        Assert.False(Directory.Exists(_cli.LogDirectory));

        _cli.Environment.Clear();
        Invoke("--method", "GET", "--path", "/c");
        // The log name uses the local date, so a run spanning midnight may look for the wrong
        // file.
        string log = File.ReadAllText(Path.Combine(_cli.LogDirectory, $"restapi-debug-{DateTime.Now:yyyy-MM-dd}.log"));
        Assert.Contains($">>> REQUEST: GET {_server.Url}/c", log);
        Assert.Contains("<<< RESPONSE: 200 OK", log);
        Assert.Contains("<<< BODY:\nGET /c auth=Bearer [REDACTED] body=", log);
    }
}
