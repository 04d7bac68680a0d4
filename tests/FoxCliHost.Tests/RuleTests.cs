/*
 * Checks the host's rules in process, without launching a tool. One fixed manifest feeds
 * ArgsBridge to test typed values, bundled short options and error texts. SchemaExtractor turns
 * class source with *!* note blocks into manifest text and warnings, and CommandInvoker dispatches
 * to small test classes through reflection. Msg and SchemaExtractor keep their state in static
 * members, so each test sets its language before parsing or extracting, and reads warnings right
 * after the extraction that made them.
 */
using FoxCli.Host;
using Xunit;

namespace FoxCliHost.Tests;

// The rules the jobs rest on, in process: the parser, the extractor, the dispatch and the language.
public class RuleTests
{
    /// <summary>
    /// go has a positional file, an int count with short -c, a date when, a mode chosen from Fast
    /// or Slow with short -m and default fast, and flags verbose (-v) and all (-a). Its sig line
    /// fixes the order file, count, mode, verbose in which SignatureValues returns values. loose
    /// has no sig line, so dispatch sends it to Run.
    /// </summary>
    const string MANIFEST = "cli|t\r\ncmd|go|Go|Runs\r\npos|file|str|1|\r\nopt|count|int|0||c\r\nopt|when|date|0|\r\n"
                          + "opt|mode|Fast,Slow|0||m|fast\r\nflg|verbose||v\r\nflg|all||a\r\nsig|file,count,mode,verbose\r\n"
                          + "cmd|loose|Loose|Untyped\r\n";

    static ArgsBridge Parse(params string[] aArgs)
    {
        // Msg holds the language statically, so English is resolved before every parse for the
        // expected English texts to match.
        Msg.Resolve("en");
        return new ArgsBridge(aArgs, CommandSchema.Parse(MANIFEST));
    }

    static string[] Errors(ArgsBridge oArgs)
    {
        // Errors are numbered from 1 to ErrorCount, hence the range starting at 1.
        return Enumerable.Range(1, oArgs.ErrorCount()).Select(oArgs.ErrorAt).ToArray();
    }

    [Fact]
    public void TypedAndBundledArgumentsReachTheSignature()
    {
        // -vc 7 sets verbose and gives c the next token, --mode matches SLOW to the choice Slow
        // regardless of case, and counts come back as doubles.
        var oArgs = Parse("go", "f.txt", "-vc", "7", "--when=2024-03-05T10:30", "--mode", "SLOW");
        Assert.False(oArgs.HasErrors());
        Assert.Equal(7.0, oArgs.AsNumber("count"));
        Assert.Equal(new DateTime(2024, 3, 5, 10, 30, 0), oArgs.AsDate("when"));
        Assert.Equal("Slow", oArgs.Get("mode"));
        Assert.True(oArgs.Flag("verbose"));
        // Values follow sig order rather than command-line order, a flag appears as a bool, and
        // when is left out because sig does not name it.
        Assert.Equal(new object[] { "f.txt", 7.0, "Slow", true }, oArgs.SignatureValues(CommandSchema.Parse(MANIFEST).FindCommand("go")));
        Assert.True(oArgs.LineClaims(3));
        Assert.False(oArgs.CanHostClaim(3));

        // -c4 carries its value in the same token, mode falls back to its default (written fast
        // but returned as the choice Fast), and the absent flag is false.
        var oDefaults = Parse("go", "f.txt", "-c4");
        Assert.Equal(new object[] { "f.txt", 4.0, "Fast", false }, oDefaults.SignatureValues(CommandSchema.Parse(MANIFEST).FindCommand("go")));
    }

    [Fact]
    public void BundleErrorsAreReported()
    {
        // An unknown letter is reported together with the whole bundle it came in.
        Assert.Equal(new[] { "unknown short option '-x' in '-vxa'" }, Errors(Parse("go", "f", "-vxa")));
        // A value-taking letter that ends a bundle, with no token after it, has no value.
        Assert.Equal(new[] { "'-c' needs a value" }, Errors(Parse("go", "f", "-vc")));
        Assert.Equal(new[] { "'--all' es un flag y no lleva valor ('true')" }, Errors(Parse("go", "f", "-va", "true")));
    }

    [Fact]
    public void ValueErrorsAreReported()
    {
        // A flag refuses a value given with = or as the next token, even one that reads as a
        // boolean.
        Assert.Equal(new[] { "'--verbose' is a flag and takes no value ('yes')" }, Errors(Parse("go", "f", "--verbose=yes")));
        Assert.Equal(new[] { "'--verbose' is a flag and takes no value ('false')" }, Errors(Parse("go", "f", "--verbose", "false")));
        Assert.Equal(new[] { "'--count' needs a value" }, Errors(Parse("go", "f", "--count")));
        // Only YYYY-MM-DD passes, and a suggestion is added only when the input reads one way. 13
        // can only be the day in 13/04/2024, and 2024-3-5 only needs padding, while 03/04/2024
        // could be either order and gets none.
        Assert.Equal(new[] { "--when: '03/04/2024' is not a YYYY-MM-DD date" }, Errors(Parse("go", "f", "--when", "03/04/2024")));
        Assert.Equal(new[] { "--when: '13/04/2024' is not a YYYY-MM-DD date; try 2024-04-13" }, Errors(Parse("go", "f", "--when", "13/04/2024")));
        Assert.Equal(new[] { "--when: '2024-3-5' is not a YYYY-MM-DD date; try 2024-03-05" }, Errors(Parse("go", "f", "--when", "2024-3-5")));
        Assert.Equal(new[] { "'go' is missing arguments" }, Errors(Parse("go")));
        Assert.Equal(new[] { "'--' goes after the command, not before it" }, Errors(Parse("--", "go")));
        Assert.Equal(new[] { "unknown option '--zzzzz'" }, Errors(Parse("go", "f", "--zzzzz")));
    }

    [Fact]
    public void AHelpTokenAfterDashDashIsLeftToTheCommand()
    {
        // Everything after -- is positional, so --help becomes the command's first positional
        // instead of the host's help.
        var oArgs = Parse("go", "--", "--help");
        Assert.Equal("--help", oArgs.Positional(1));
        Assert.False(oArgs.CanHostClaim(2));
    }

    [Fact]
    public void ExtractorWritesSignedAndExplicitHelpVerbs()
    {
        const string SOURCE =
            "DEFINE CLASS Tool AS Custom OLEPUBLIC\r\n"
          + "*!* Sends a file\r\n*!* Longer words.\r\n*!* @tcFile <file> The file\r\n*!* @tnTimes --times,-t :int =2 How often\r\n*!* @readonly\r\n"
          + "PROCEDURE Send(tcFile AS String, tnTimes AS Integer, tlQuiet AS Logical)\r\nENDPROC\r\n"
          + "PROCEDURE Hidden(toThing)\r\nENDPROC\r\n"
          + "PROTECTED PROCEDURE Inner(tcA)\r\nENDPROC\r\n"
          + "PROCEDURE Pull(tcFrom) HELP \"pull <from>! --kind:a|b[which one] -q : Pulls it\"\r\nENDPROC\r\n"
          + "ENDDEFINE\r\n";
        // Lang is static, so it is set here rather than left to whatever an earlier test put
        // there.
        SchemaExtractor.Lang = "";
        Msg.Resolve("en");
        string cOut = SchemaExtractor.Extract(SOURCE, "tool", "");

        Assert.Equal("# generado por FoxForge -- no editar a mano\r\ncli|tool\r\n"
                   + "cmd|send|Send|Sends a file\r\nann|send|readonly\r\npos|file|str|1|The file\r\nopt|times|int|0|How often|t|2\r\n"
                   + "flg|quiet||\r\ndoc|Longer words.\r\nsig|file,times,quiet\r\n"
                   + "cmd|pull|Pull|Pulls it\r\npos|from|str|1|\r\nopt|kind|a,b|0|which one|\r\nopt|q|str|0||\r\n", cOut);
        // Warnings are numbered from 1; Hidden is dropped with a warning, Inner without one.
        Assert.Equal(new[] { "Hidden: has an object parameter and no *!* block: not published" },
                     Enumerable.Range(1, SchemaExtractor.WarningCount()).Select(SchemaExtractor.WarningAt));
    }

    [Fact]
    public void ExtractorWarnsAboutNotesThatDoNotFit()
    {
        const string SOURCE =
            "DEFINE CLASS Tool AS Custom OLEPUBLIC\r\n"
          + "*!* Does it\r\n*!* @tcNope --nope\r\n*!* @tlFlag =yes\r\n*!* @exit x bad\r\n*!* @tnN :int =many\r\n"
          + "PROCEDURE Go(tlFlag, tnN, tdWhen AS Date)\r\nENDPROC\r\n"
          + "*!* Again\r\nPROCEDURE go(tcA)\r\nENDPROC\r\n"
          + "ENDDEFINE\r\n";
        Msg.Resolve("en");
        SchemaExtractor.Extract(SOURCE, "tool", "");
        // One warning comes for each note that does not fit, then the duplicate: Go and go clash
        // although their case differs.
        Assert.Equal(new[]
        {
            "go: @exit 'x' is not a number",
            "go: note '@tcNope' belongs to no parameter",
            "go: 'flag' is a flag and takes no default; ignored",
            "go: default 'many' of 'n' is not of type int",
            "go: tdWhen AS Date arrives as a date and time",
            "command 'go' is declared twice"
        }, Enumerable.Range(1, SchemaExtractor.WarningCount()).Select(SchemaExtractor.WarningAt));
    }

    // Stands where the COM component would: the dispatch reaches it through reflection.
    public class Component
    {
        public ConsoleBridge oCon { get; set; }
        /// <summary>
        /// Reached for loose, which has no sig; the exit code set on the console becomes the
        /// dispatch's Code.
        /// </summary>
        public object Run(ConsoleBridge oC, ArgsBridge oA) { oC.SetExitCode(6); return null; }
        /// <summary>
        /// Receives go's values in sig order; returning true gives Code 0, false gives 1.
        /// </summary>
        public bool Go(object cFile, object nCount, object cMode, object lVerbose) { return (string)cMode == "Fast"; }
    }

    public class LogicalRun
    {
        public object Run(ConsoleBridge oC, ArgsBridge oA) { return true; }
    }

    public class Throwing
    {
        public object Go(object cFile, object nCount, object cMode, object lVerbose) { throw new InvalidOperationException("disk full"); }
    }

    static Despacho Dispatch(object oComponent, params string[] aArgs)
    {
        Msg.Resolve("en");
        CommandSchema oSchema = CommandSchema.Parse(MANIFEST);
        // Both writers are in-memory, so the command's output stays out of the test log.
        var oCon = new ConsoleBridge(new StringWriter(), new StringWriter(), null);
        return CommandInvoker.Ejecutar(oComponent.GetType(), oComponent, oSchema, oCon, new ArgsBridge(aArgs, oSchema));
    }

    [Fact]
    public void DispatchCallsTheSignedMethodOrTheGenericRun()
    {
        var oComponent = new Component();
        Despacho oTrue = Dispatch(oComponent, "go", "f");
        Assert.True(oTrue.Ok);
        Assert.Equal(0, oTrue.Code);
        Assert.NotNull(oComponent.oCon);
        // -m slow makes Go return false, which comes back as Code 1.
        Assert.Equal(1, Dispatch(oComponent, "go", "f", "-m", "slow").Code);

        Despacho oRun = Dispatch(oComponent, "loose", "x");
        Assert.True(oRun.Ok);
        Assert.Equal(6, oRun.Code);
        Assert.Equal(0, Dispatch(new LogicalRun(), "loose", "x").Code);
    }

    [Fact]
    public void DispatchReportsAThrowingMethodAndAMissingRun()
    {
        // An exception from the command becomes Code 1 of kind command, with its message prefixed.
        Despacho oThrow = Dispatch(new Throwing(), "go", "f");
        Assert.Equal(1, oThrow.Code);
        Assert.Equal("command", oThrow.Kind);
        Assert.Equal(new[] { "command error: disk full" }, oThrow.Messages);

        // loose needs Run and Throwing has none, so the host itself fails, with Code 4 and kind
        // host.
        Despacho oNoRun = Dispatch(new Throwing(), "loose");
        Assert.False(oNoRun.Ok);
        Assert.Equal(4, oNoRun.Code);
        Assert.Equal("host", oNoRun.Kind);
    }

    [Fact]
    public void ResolveSwitchesLanguageAndDefaultsToSpanish()
    {
        // Resolve trims and ignores case. An unknown language falls back to Spanish, and Normaliza
        // gives an empty string for it.
        Msg.Resolve(" EN ");
        Assert.Equal("Usage: x", Msg.T("usage", "x"));
        Msg.Resolve("fr");
        Assert.Equal("Uso: x", Msg.T("usage", "x"));
        Assert.Equal("", Msg.Normaliza("fr"));
        Assert.Equal("en", Msg.Normaliza(" En"));
    }
}
