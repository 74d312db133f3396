namespace RestApiClient.Console.Tests;

/// <summary>Démarrage : aide, version, commande absente ou inconnue, racine des configurations.</summary>
public sealed class ProgramTests : IDisposable {
    /// <summary>
    /// Each test gets its own Cli, disposed with the test class.
    /// </summary>
    private readonly Cli _cli = new();

    public void Dispose() => _cli.Dispose();

    [Fact]
    public void HelpPrintsTheReadmeAndVersionPrintsTheVersionPlainly() {
        CliResult help = _cli.Run("--help");
        Assert.Equal(0, help.Code);
        Assert.Contains("# restapi-client", help.Out);
        Assert.Contains("policy check", help.Out);
        CliResult version = _cli.Run("--version");
        Assert.Equal(0, version.Code);
        Assert.Matches(@"^\d+\.\d+\.\d+\s*$", version.Out);
    }

    /// <summary>
    /// The empty case runs with no arguments at all. An unknown global option still fails even when
    /// a valid command follows it.
    /// </summary>
    [Theory]
    [InlineData]
    [InlineData("frobnicate")]
    [InlineData("--frobnicate", "service", "list")]
    public void MissingOrUnknownCommandIsAUsageError(params string[] args) {
        CliResult result = _cli.Run(args);
        Assert.Equal(252, result.Code);
        Assert.NotEmpty(result.Err);
        Assert.Empty(result.Out);
    }

    [Fact]
    public void ConfigDirAndEnvironmentMoveTheConfigurationRoot() {
        string byOption = Path.Combine(_cli.Directory, "by-option");
        Assert.Equal(0, _cli.Run("--config-dir", byOption, "service", "add", "a", "--base-url", "http://127.0.0.1:1").Code);
        Assert.True(File.Exists(Path.Combine(byOption, "default", "config.json")));
        // The chosen root and its source are reported on stderr, not stdout.
        Assert.Contains($"{byOption} (--config-dir)", _cli.Run("--config-dir", byOption, "service", "list").Err);

        _cli.Environment["RESTAPICLIENT_HOME"] = byOption;
        CliResult list = _cli.Run("service", "list");
        Assert.Contains($"{byOption} (RESTAPICLIENT_HOME)", list.Err);
        Assert.Contains("default/a", list.Out);
        // With RESTAPICLIENT_HOME set, nothing may be created under .conf in the test directory.
        Assert.False(Directory.Exists(Path.Combine(_cli.Directory, ".conf")));
    }
}
