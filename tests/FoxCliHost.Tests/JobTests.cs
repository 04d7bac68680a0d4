/*
 * Runs each of the host's jobs through ToolRun.Shared, which starts the built executable and
 * returns its exit code, stdout and stderr, and then checks the exact code and text a user would
 * see. Host jobs are chosen by a first word starting with "--@" (machine-id, seal, manifest,
 * schema, parse, docs), while Run.Tool drives the example CLI through its help, its refusals of
 * bad words and its activation. The exit codes checked are 0 for success, 1 for a seal run with
 * unlicensed folders, 2 for usage errors, 3 for a missing component and 4 for host errors. The
 * last test builds a ConsoleBridge directly, after Msg.Resolve has chosen the Spanish texts.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using FoxCli.Host;
using Xunit;

namespace FoxCliHost.Tests;

// One test per job of the host, each through the built executable as a user starts it.
public class JobTests
{
    /// <summary>
    /// A single runner serves every test, so any file a test makes goes into a fresh temp folder,
    /// or into Run.Dir under a name no other test reads.
    /// </summary>
    static readonly ToolRun Run = ToolRun.Shared;

    [Fact]
    public void MachineIdPrintsFourDashedGroups()
    {
        var oRes = Run.Host("--@machine-id");
        Assert.Equal(0, oRes.Code);
        // Trim drops the trailing newline, and the pattern wants exactly four groups of four
        // uppercase hex digits joined by dashes, such as 0A1B-2C3D-4E5F-6071.
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$", oRes.Out.Trim());
    }

    [Fact]
    public void SealReportsEachFolderAndDropsTheSealLinesOfTheManifest()
    {
        string cDir = Directory.CreateTempSubdirectory("seal-").FullName;
        string cEmpty = Directory.CreateDirectory(Path.Combine(cDir, "empty")).FullName;
        string cBad = Directory.CreateDirectory(Path.Combine(cDir, "bad")).FullName;
        File.WriteAllText(Path.Combine(cBad, "foxcli.lic"), "not a licence");
        string cManifest = Path.Combine(cDir, "tool.commands.txt");
        // The manifest holds "sel" and "mcp" lines that the seal job must remove, the "empty"
        // folder has no licence file, and the "bad" folder has a licence file whose text is not a
        // licence.
        File.WriteAllText(cManifest, "cli|tool\r\nsel|old seal\r\nmcp|old mcp seal\r\n");

        var oRes = Run.Host("--@seal", cManifest, cEmpty, cBad);

        // The run exits 1 and writes one stderr line per problem, each prefixed with its folder.
        Assert.Equal(1, oRes.Code);
        Assert.Contains(cEmpty + ": no hay licencia de FoxCli (foxcli.lic)", oRes.Err);
        Assert.Contains(cBad + ": la licencia de FoxCli no vale: la firma no es válida", oRes.Err);
        Assert.Contains(cBad + ": no hay licencia del motor MCP", oRes.Err);
        // Even with no valid licence, stdout gets the mcpholder and mcpexp lines with empty
        // values, ended by a bare \n, while the manifest file keeps \r\n.
        Assert.Equal("mcpholder|\nmcpexp|\n", oRes.Out);
        // Only the cli line survives, because the sel and mcp lines are removed from the file in
        // place.
        Assert.Equal("cli|tool\r\n", File.ReadAllText(cManifest));
    }

    [Fact]
    public void ManifestOfAMissingFileOrOneWithoutTypeLibraryIsAHostError()
    {
        var oMissing = Run.Host("--@manifest", Path.Combine(Run.Dir, "none.dll"));
        // Exit 4 is the host error, and it is what both a missing file and a file without a type
        // library give.
        Assert.Equal(4, oMissing.Code);
        Assert.Contains("foxcli: no existe", oMissing.Err);

        var oNoTlb = Run.Host("--@manifest", Path.Combine(Run.Dir, "FoxCli.runtimeconfig.json"));
        Assert.Equal(4, oNoTlb.Code);
        Assert.Contains("foxcli: no se pudo leer la biblioteca de tipos", oNoTlb.Err);
    }

    [Fact]
    public void SchemaWritesTheManifestWithTheProjectLanguage()
    {
        var oOut = Run.Host("--@schema", Run.Example);
        Assert.Equal(0, oOut.Code);
        // With only a source file, the manifest goes to stdout, starting with the header, the cli
        // line and the project's language line, each ended by \r\n.
        Assert.StartsWith("# generado por FoxForge -- no editar a mano\r\ncli|deploy\r\nlng|en\r\n", oOut.Out);
        Assert.Contains("cmd|push|Push|Pushes a build to an environment\r\n", oOut.Out);

        string cFile = Path.Combine(Run.Dir, "other.commands.txt");
        // Given a target file and a version, the manifest is written to that file, stdout gets
        // only the cli name, and a ver line follows lng.
        var oFile = Run.Host("--@schema", Run.Example, cFile, "2.0");
        Assert.Equal("other\n", oFile.Out);
        Assert.Contains("cli|other\r\nlng|en\r\nver|2.0\r\n", File.ReadAllText(cFile));

        string cPlain = Path.Combine(Directory.CreateTempSubdirectory("src-").FullName, "plain.prg");
        File.WriteAllText(cPlain, "PROCEDURE Alone\r\nENDPROC\r\n");
        // A source without a help block still exits 0, with nothing on stdout and a note on
        // stderr, while a missing source exits 4.
        var oNoHelp = Run.Host("--@schema", cPlain);
        Assert.Equal(0, oNoHelp.Code);
        Assert.Equal("", oNoHelp.Out);
        Assert.Contains("no tiene bloque de ayuda", oNoHelp.Err);

        Assert.Equal(4, Run.Host("--@schema", cPlain + ".missing").Code);
    }

    [Fact]
    public void SchemaWarningsGoToStandardError()
    {
        string cSrc = Path.Combine(Directory.CreateTempSubdirectory("src-").FullName, "warn.prg");
        File.WriteAllText(cSrc, "DEFINE CLASS W AS Custom OLEPUBLIC\r\n*!* Does it\r\n*!* @exit 2 clash\r\nPROCEDURE Go(tcA)\r\nENDPROC\r\nENDDEFINE\r\n");
        var oRes = Run.Host("--@schema", cSrc);
        Assert.Equal(0, oRes.Code);
        // The @exit 2 tag clashes with one of the host's own codes, so the schema still succeeds
        // but warns, naming the method in lowercase.
        Assert.Equal("foxcli: go: @exit 2 es también un código del host\n", oRes.Err);
    }

    [Fact]
    public void ParseDumpsTheWordsAgainstTheManifest()
    {
        var oRes = Run.Host("--@parse", Path.Combine(Run.Dir, "deploy.commands.txt"), "-", "--", "push", "1.0", "-ne", "prod");
        Assert.Equal(0, oRes.Code);
        Assert.Contains("cli|deploy\nver|1.4.0\ncmd|push\nmat|push\nsch|1\n", oRes.Out);
        // Each sva line gives an argument slot, its type letter and its value.
        Assert.Contains("met|Push\nsva|1|C|1.0\nsva|2|C|prod\nsva|3|N|3\nsva|4|L|1\n", oRes.Out);
    }

    [Fact]
    public void DocsWritesTheManualInTheManifestLanguage()
    {
        var oRes = Run.Host("--@docs", Path.Combine(Run.Dir, "deploy.commands.txt"));
        Assert.Equal(0, oRes.Code);
        // Each expected line is checked with a newline on both sides, so it must stand in the
        // output as a whole line.
        Assert.StartsWith("# deploy\n", oRes.Out);
        foreach (string cLine in new[] { "## Usage", "| Command | Description |", "### push", "#### Arguments",
                                         "| Argument | Type | Description |", "| `-e`, `--env` | `dev`, `test` or `prod` (default `dev`) | Target environment |",
                                         "> Read-only: it changes nothing.", "## Host options", "| 130 | Cancelled (Ctrl+C) |" })
            Assert.Contains("\n" + cLine + "\n", oRes.Out);
    }

    [Fact]
    public void ToolAnswersHelpVersionAndDescribeItself()
    {
        var oHelp = Run.Tool();
        Assert.Equal(0, oHelp.Code);
        Assert.Contains("Usage: deploy <command> [options]\n", oHelp.Out);
        Assert.Contains("  describe      Describes the CLI as JSON\n", oHelp.Out);
        // With no arguments, the tool prints its usage and exits 0, and the evaluation notice is
        // the whole of stderr.
        Assert.Equal("FoxCli: evaluation copy, no licence names a licensee.\n", oHelp.Err);

        string cPushHelp = Run.Tool("push", "--help").Out;
        Assert.StartsWith("push -- Pushes a build to an environment\n", cPushHelp);
        // A command's help is the same whichever side of the command --help stands.
        Assert.Equal(cPushHelp, Run.Tool("--help", "push").Out);

        Assert.Equal("deploy 1.4.0 (FoxCli 1.0.0)\n", Run.Tool("--version").Out);
        Assert.Equal("{\"cli\":\"deploy\",\"version\":\"1.4.0\",\"host\":\"1.0.0\"}\n", Run.Tool("-V", "--format", "json").Out);

        using var oDoc = JsonDocument.Parse(Run.Tool("describe").Out);
        Assert.Equal("push", oDoc.RootElement.GetProperty("commands")[0].GetProperty("name").GetString());
    }

    [Theory]
    [InlineData("deploy: unknown command 'bogus'", "bogus")]
    [InlineData("deploy: '--push' is not an option: commands take no dashes ('deploy push')", "--push")]
    [InlineData("deploy: unknown option '--envv' (did you mean '--env'?)", "push", "1", "--envv=prod")]
    [InlineData("deploy: --retries: '2.5' is not a whole number", "push", "1", "--retries", "2.5")]
    [InlineData("deploy: --since: '2024-31-12' is not a YYYY-MM-DD date; try 2024-12-31", "list", "--since", "2024-31-12")]
    [InlineData("deploy: --env: 'qa' is not an allowed value (dev, test, prod)", "push", "1", "-e", "qa")]
    [InlineData("deploy: missing required option '--since'", "list")]
    [InlineData("deploy: extra arguments '2', '3': 'push' takes one", "push", "1", "2", "3")]
    [InlineData("deploy: 'xml' is not a valid format: use table, plain or json", "push", "1", "--format", "xml")]
    public void ToolRefusesBadWordsWithExitTwo(string cMessage, params string[] aArgs)
    {
        var oRes = Run.Tool(aArgs);
        Assert.Equal(2, oRes.Code);
        // Every case exits 2, and only the first stderr line is compared.
        Assert.StartsWith(cMessage + "\n", oRes.Err);
    }

    [Fact]
    public void ToolUsageErrorUnderJsonIsOneObject()
    {
        var oRes = Run.Tool("push", "1", "--retries", "x", "--format", "json");
        Assert.Equal(2, oRes.Code);
        // Under --format json, the usage error is a single JSON object on stderr, carrying code 2
        // and kind usage.
        Assert.StartsWith("{\"error\":{\"code\":2,\"kind\":\"usage\",\"messages\":[\"--retries: 'x' is not a number\"]}}\n", oRes.Err);
    }

    [Fact]
    public void ToolSendsAValidCommandToActivationWhichFindsNoComponent()
    {
        var oRes = Run.Tool("push", "1.4.0", "-ne", "prod");
        Assert.Equal(3, oRes.Code);
        // The valid words reach activation, and with no registered component the run exits 3, with
        // the evaluation notice still coming last.
        Assert.Equal("deploy: COM component 'deploy.DeployCommand' not found\n"
                   + "deploy: register the component, or name it with FOXCLI_CLSID or FOXCLI_PROGID\n"
                   + "FoxCli: evaluation copy, no licence names a licensee.\n", oRes.Err);
    }

    [Fact]
    public void ConsoleBridgeReadLineWithoutReaderWarnsOnceAndGivesNull()
    {
        // The null reader means there is no standard input, and the warning is compared against
        // the Spanish text.
        Msg.Resolve("es");
        var oErr = new StringWriter();
        var oCon = new ConsoleBridge(new StringWriter(), oErr, null);
        Assert.Equal(DBNull.Value, oCon.ReadLine());
        // Both reads give DBNull, but the warning is written only once, and Eof is true
        // afterwards.
        Assert.Equal(DBNull.Value, oCon.ReadLine());
        Assert.True(oCon.Eof());
        Assert.Equal("no hay entrada estándar: la lectura devuelve .NULL." + Environment.NewLine, oErr.ToString());
    }
}
