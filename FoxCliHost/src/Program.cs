using System;
using System.Collections.Generic;
using System.IO;

namespace FoxCli.Host
{
    /// <summary>
    /// Main conductor for the foxcli host. This keeps all the logic in C#;
    /// the only job of foxcli.exe is to find and activate the .fxp component.
    /// </summary>
    public static class Program
    {
        const int EXIT_OK = 0;
        const int EXIT_COMMAND = 1;
        const int EXIT_USAGE = 2;
        const int EXIT_NO_COMPONENT = 3;
        const int EXIT_HOST_ERROR = 4;
        const int EXIT_CANCELLED = 130;

        /// <summary>HRESULT DISP_E_UNKNOWNNAME: the COM object doesn't have this method or property.</summary>
        const int DISP_E_UNKNOWNNAME = unchecked((int)0x80020006);

        /// <summary>
        /// Holds the licensee named by the seal; it stays empty when the seal names nobody, and an
        /// empty value both turns on the evaluation notice and leaves the licensee out of the
        /// version line.
        /// </summary>
        static string _cLicensedTo = "";

        /// <summary>True when the license seal names no licensee: the evaluation
        /// notice is printed after the command.</summary>
        static bool _lAvisarEvaluacion = false;

        // ===================================================================
        //  Argument handling
        // -------------------------------------------------------------------
        //  The host does not hardcode any part of the CLI surface. Help,
        //  usage errors and version come from the <exe>.commands.txt
        //  manifest.
        // ===================================================================

        /// <summary>
        /// Entry point of the .exe. Runs <see cref="Ejecutar"/> and, when no license
        /// seal names a licensee, prints the evaluation notice afterwards.
        /// </summary>
        /// <param name="args">Command-line arguments; see <see cref="Ejecutar"/> for their meaning.</param>
        /// <returns>The exit code of the process (0 when everything went well; see <see cref="Ejecutar"/> for the complete table).</returns>
        [STAThread]
        public static int Start(string[] args)
        {
            int nRes = Ejecutar(args);

            // Warn only when the seal names no licensee.
            if (_lAvisarEvaluacion)
            {
                // The notice goes to STDERR: at this point STDOUT may be redirected to a pipe
                // whose consumer has already finished reading, and writing to it would fail silently.
                try
                {
                    Console.Error.WriteLine(Msg.T("seal_evaluation"));
                    Console.Error.Flush();
                }
                catch { }
            }

            return nRes;
        }

        /// <summary>
        /// Main router of the host, called by <see cref="Start"/>. Processes the maintainer
        /// modes and activates the .fxp component. It writes the result to
        /// STDOUT and the diagnostics to STDERR, and returns the exit code.
        /// </summary>
        /// <param name="args">Command-line arguments. --@machine-id prints the machine's hardware id (XXXX-XXXX)
        /// and exits with 0; --@seal &lt;ts&gt; &lt;blob&gt; checks a license seal; --@manifest &lt;dll&gt; extracts
        /// a manifest from a COM DLL; --@schema &lt;.cs|.prg&gt; [salida] [version] extracts the help schema from the source;
        /// --@parse and --@docs are maintainer modes; &lt;comando&gt; [args] runs the .fxp.</param>
        /// <returns>The exit code of the process: 0 all good; 1 command failed (<c>ok=.F.</c>); 2 usage error;
        /// 3 component/compiled manifest missing; 4 host error; 130 cancelled.</returns>
        private static int Ejecutar(string[] args)
        {
            int nExit = EXIT_OK;

            // Runs before any mode is chosen, so even the maintainer modes start with the loader's
            // dialogs already turned off.
            Compartido.SinDialogosDelCargador();

            // Our own Msg.Es/Msg.En messages can carry Latin characters: the
            // console output uses the machine's ANSI code page, which mangles
            // "Att. - Español" on the terminal. UTF-8 gets the text right.
            try { Console.OutputEncoding = new System.Text.UTF8Encoding(false); }
            catch { }

            // Mode: write the hardware id and exit.
            if (args.Length >= 1 && string.Equals(args[0], "--@machine-id", StringComparison.OrdinalIgnoreCase))
            {
                // Exits before the manifest or the seal is read, so this mode works with no
                // compiled manifest next to the executable.
                Console.Out.WriteLine(MachineId.Dashed(MachineId.Current()));
                return EXIT_OK;
            }

            // Mode: check the license seal and exit.
            if (args.Length >= 3 && string.Equals(args[0], "--@seal", StringComparison.OrdinalIgnoreCase))
                return SealCheck.RunSealMode(args);

            // Maintainer mode --@manifest.
            if (args.Length >= 2 && string.Equals(args[0], "--@manifest", StringComparison.OrdinalIgnoreCase))
                return RunManifestMode(args[1]);

            // Maintainer mode --@schema.
            if (args.Length >= 2 && string.Equals(args[0], "--@schema", StringComparison.OrdinalIgnoreCase))
                return RunSchemaMode(args[1],
                                     args.Length >= 3 ? args[2] : "",
                                     args.Length >= 4 ? args[3] : "");

            // Maintainer mode --@parse: resolve the words against a manifest. No component involved.
            if (args.Length >= 3 && string.Equals(args[0], "--@parse", StringComparison.OrdinalIgnoreCase))
                return RunParseMode(args);

            // Maintainer mode --@docs: the Markdown CLI manual, from a
            // <exe>.commands.txt manifest or straight from the source's /* */ help.
            if (args.Length >= 2 && string.Equals(args[0], "--@docs", StringComparison.OrdinalIgnoreCase))
                return RunDocsMode(args[1],
                                   args.Length >= 3 ? args[2] : "",
                                   args.Length >= 4 ? args[3] : "");

            // The maintainer modes above return before this point, so none of them installs the
            // Ctrl+C handler or touches the component.
            ConsoleBridge oConsole = new ConsoleBridge();
            Console.CancelKeyPress += ConsoleBridge.OnCancel;

            // The executable's own file name without extension, for example "tool" for tool.exe;
            // every host message is prefixed with it.
            string cExe = Path.GetFileNameWithoutExtension(
                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName);

            // The compiled manifest sits next to the .exe. No manifest gives an
            // empty schema, and the host's usage checks are skipped.
            CommandSchema oSchema = CommandSchema.Load(
                System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName + ".commands.txt");

            // The static host resolves its messages in the language the tool was compiled in.
            Msg.Resolve(oSchema.Lang);

            // License seal
            _cLicensedTo    = SealCheck.LicensedTo(oSchema.Seal);
            // Decided once here and read by Start after Ejecutar returns, so the notice prints
            // after the command's output on every path that gets this far.
            _lAvisarEvaluacion = string.IsNullOrEmpty(_cLicensedTo);

            ArgsBridge oArgs;
            // A schema that the parser rejects is a host error (4), not a usage error, because the
            // fault lies in the manifest and not in the user's words.
            try { oArgs = new ArgsBridge(args, oSchema); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(cExe + ": " + ex.Message);
                return EXIT_HOST_ERROR;
            }

            string cFormat = "";
            // Every format value given is checked in turn and the last valid one wins; the first
            // empty or unknown value stops with a usage error before anything runs.
            foreach (string cVal in OutputFormat.Values(args, oArgs))
            {
                if (string.IsNullOrEmpty(cVal))
                {
                    Console.Error.WriteLine(Msg.T("format_needs_value", cExe));
                    return EXIT_USAGE;
                }
                if (!OutputFormat.IsValid(cVal))
                {
                    Console.Error.WriteLine(Msg.T("format_invalid", cExe, cVal));
                    return EXIT_USAGE;
                }
                cFormat = cVal.Trim().ToLowerInvariant();
            }
            // No explicit format: the format is detected instead, so a script that needs a fixed
            // output must pass it.
            if (cFormat.Length == 0)
                cFormat = OutputFormat.Detect();

            // The format has to be set before the version, help or command paths below, because
            // each of them writes in it.
            oConsole.SetFormat(cFormat);

            // The COM object is created and released on this same thread. It stays
            // assigned so the finally can release it on any path out, including an exception.
            object oEngine = null;

            // Everything from here on ends in the finally, so the streams are flushed and the
            // component is released even after an early return.
            try
            {
                // --version never goes to the component: it must work without one.
                if (WantsVersion(args, oArgs))
                {
                    Console.Out.WriteLine(VersionLine(oSchema, cExe, cFormat));
                    return EXIT_OK;
                }

                // `describe` when the CLI has no `describe` of its own.
                if (WantsDescribe(args, oSchema))
                {
                    Console.Out.WriteLine(Describe.Build(
                        oSchema, cExe,
                        HostVersion()));
                    return EXIT_OK;
                }

                // The CLI's own help and usage errors, without touching the component.
                if (oSchema.IsEmpty == false)
                {
                    // HandleUsage returns -1 to mean "pass it on", so any value of zero or more is
                    // final; 0 is help and 2 is a usage error.
                    nExit = HandleUsage(args, oSchema, oArgs, cExe, cFormat);
                    if (nExit >= 0)
                        return nExit;
                    // Resets the -1 from HandleUsage so that a negative value can never leak out
                    // as the exit code.
                    nExit = EXIT_OK;
                }

                // Help, version and usage errors are resolved above; what reaches the
                // component is a command it really handles.
                System.Type oType;
                // Activation hands back a Despacho only when it fails, for example when no
                // component is found; oEngine is set through out so the finally can release it.
                Despacho oActivar = CommandInvoker.Activar(
                    System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, cExe, out oType, out oEngine);
                if (oActivar != null)
                    return Pinta(cExe, cFormat, oActivar);

                Despacho oDesp = CommandInvoker.Ejecutar(oType, oEngine, oSchema, oConsole, oArgs);
                if (oDesp.Ok == false)
                    return Pinta(cExe, cFormat, oDesp);

                // The command's own code becomes the process exit code, so a command can return 2,
                // 3, 4 or 130 and look like a host failure; the next call warns about that.
                nExit = oDesp.Code;

                // Warn when the command's result ends in one of the host's own exit codes.
                AvisaCodigoDelHost(cExe, oDesp.Result, nExit);
            }
            catch (Exception ex)
            {
                // Any exception that escapes the component or the host path becomes exit code 4
                // and is reported in the chosen format.
                EmitError(cExe, cFormat, EXIT_HOST_ERROR, "host", ex.Message);
                nExit = EXIT_HOST_ERROR;
            }
            finally
            {
                // Release the object when it's a COM object.
                if (oEngine != null && System.Runtime.InteropServices.Marshal.IsComObject(oEngine))
                    System.Runtime.InteropServices.Marshal.FinalReleaseComObject(oEngine);

                // Flushing here keeps JSON or text output from being lost when the caller reads
                // the pipe as soon as the process ends.
                Console.Out.Flush();
                Console.Error.Flush();
            }

            return nExit;
        }

        /// <summary>
        /// Answers the CLI's own help (when asked for) and turns usage errors into exit code 2,
        /// both straight from the compiled manifest, without touching the component.
        /// </summary>
        /// <param name="args">Command-line arguments of the invocation.</param>
        /// <param name="oSchema">The compiled schema (<c>&lt;exe&gt;.commands.txt</c>).</param>
        /// <param name="oArgs">The classification of <paramref name="args"/> into tokens.</param>
        /// <param name="cExe">Executable name, used as the prefix of the messages.</param>
        /// <param name="cFormat">Output format (<c>text</c> or <c>json</c>), used to emit usage errors.</param>
        /// <returns>
        /// <c>0</c> when help is requested; <c>2</c> on a usage error;
        /// <c>-1</c> when arguments are good and should go to the component.
        /// </returns>
        private static int HandleUsage(string[] args, CommandSchema oSchema, ArgsBridge oArgs,
                                       string cExe, string cFormat)
        {
            // No arguments, or only the help token: the CLI's main help.
            if (args.Length == 0 || (args.Length == 1 && Compartido.IsHelpToken(args[0])))
            {
                Console.Out.Write(oSchema.BuildHelp(cExe, HostVerbFor(oSchema), Msg.T("describe_help")));
                return EXIT_OK;
            }

            // Looked up before the help-token case below, because a help token in first place
            // never matches a command and falls through to that case.
            CommandSpec oFirst = oSchema.FindCommand(args[0]);

            // `<exe> --help <command>`
            if (oFirst == null && args.Length >= 2 && Compartido.IsHelpToken(args[0]))
            {
                CommandSpec oN = oSchema.FindCommand(args[1]);
                if (oN != null)
                {
                    Console.Out.Write(oSchema.BuildCommandHelp(cExe, oN));
                    return EXIT_OK;
                }
            }

            // Unknown command: the word always says something about intention.
            if (oFirst == null && args[0] != "--")
            {
                string cMsg;
                // A first word without a leading dash is reported as an unknown command; one with
                // dashes gets a hint about the right syntax instead.
                if (!args[0].StartsWith("-"))
                    cMsg = Msg.T("unknown_command", args[0]);
                else
                {
                    // Commands are words, not flags: telling the user the error
                    // without saying how to fix it leaves them guessing at the syntax.
                    CommandSpec oFlag = oSchema.FindCommand(args[0].TrimStart('-'));
                    if (oFlag != null)
                        cMsg = Msg.T("no_dashes", args[0], oFlag.Verb, cExe);
                    else
                        cMsg = Msg.T("missing_command", args[0], cExe);
                }

                EmitError(cExe, cFormat, EXIT_USAGE, "usage", cMsg);
                // In json the stderr line must stay a single parseable object, so the help text is
                // added only in plain text.
                if (cFormat != "json")
                {
                    Console.Error.WriteLine();
                    Console.Error.Write(oSchema.BuildHelp(cExe, HostVerbFor(oSchema), Msg.T("describe_help")));
                }
                return EXIT_USAGE;
            }

            // `<command> --help`: only help tokens the host may claim answer with
            // the command's help.
            if (oFirst != null)
            {
                for (int i = 1; i < args.Length; i++)
                {
                    if (Compartido.IsHelpToken(args[i]) == false)
                        continue;
                    // A help token the host can't claim belongs to a command's value or comes
                    // after "--", and is left for the component.
                    if (oArgs.CanHostClaim(i) == false)
                        continue;

                    Console.Out.Write(oSchema.BuildCommandHelp(cExe, oFirst));
                    return EXIT_OK;
                }
            }

            if (oArgs.HasErrors())
            {
                List<string> oMsgs = new List<string>();
                // The parser's errors are numbered from 1, not 0, hence the range 1 to ErrorCount.
                for (int i = 1; i <= oArgs.ErrorCount(); i++)
                    oMsgs.Add(oArgs.ErrorAt(i));

                EmitError(cExe, cFormat, EXIT_USAGE, "usage", oMsgs.ToArray());
                if (cFormat != "json")
                {
                    Console.Error.WriteLine();
                    if (oFirst != null)
                        Console.Error.Write(oSchema.BuildCommandHelp(cExe, oFirst));
                }
                return EXIT_USAGE;
            }

            // -1 is the signal that the arguments are fine and the command should run in the
            // component.
            return -1;
        }

        /// <summary>
        /// <c>true</c> when a <c>--version</c> (or <c>-V</c>) appears in the arguments, the host
        /// may claim it, and no mandatory arguments are missing: handle it in
        /// the host before any activation.
        /// </summary>
        static bool WantsVersion(string[] args, ArgsBridge oArgs)
        {
            for (int i = 0; i < args.Length; i++)
            {
                if (IsVersionToken(args[i]) == false)
                    continue;
                if (oArgs.CanHostClaim(i) == false)
                    continue;

                // With mandatory arguments missing, --version is not a request for the version.
                if (oArgs.MissingPositionals())
                    continue;

                return true;
            }
            return false;
        }

        /// <summary>
        /// Verb the host offers for describing the CLI: empty when the CLI
        /// has a <c>describe</c> command of its own.
        /// </summary>
        static string HostVerbFor(CommandSchema oSchema)
        {
            // A null schema counts as having no describe command, so the host keeps offering its
            // own.
            if (oSchema != null)
            {
                // A command called describe belongs to the CLI.
                if (oSchema.FindCommand("describe") != null)
                    return "";
            }

            return "describe";
        }

        /// <summary>
        /// <c>true</c> when the user asks for the CLI's description with <c>describe</c>,
        /// while the CLI does not have a <c>describe</c> of its own.
        /// </summary>
        static bool WantsDescribe(string[] args, CommandSchema oSchema)
        {
            if (args.Length == 0)
                return false;
            // Only a describe in first position counts; a describe anywhere later is an argument
            // of another command.
            if (string.Equals(args[0], "describe",
                              StringComparison.OrdinalIgnoreCase) == false)
                return false;
            if (oSchema != null && oSchema.FindCommand("describe") != null)
                return false;
            return true;
        }

        /// <summary>
        /// Host version (the executing assembly), formatted as
        /// <c>major.minor.build</c> without revision.
        /// </summary>
        static string HostVersion()
        {
            return System.Reflection.Assembly.GetExecutingAssembly()
                .GetName().Version.ToString(3);
        }

        /// <summary>
        /// Write an error in the chosen format. In <c>json</c> it emits a single object
        /// on a stderr line; in plain text it emits each message on its own line,
        /// prefixed with the executable name.
        /// </summary>
        static void EmitError(string cExe, string cFormat, int nCode, string cKind, params string[] aMsgs)
        {
            if (cFormat == "json")
            {
                System.Text.StringBuilder oSb = new System.Text.StringBuilder();
                // The code is written as a bare number and kind and messages are escaped, so the
                // line stays valid JSON whatever the text holds.
                oSb.Append("{\"error\":{\"code\":").Append(nCode.ToString());
                oSb.Append(",\"kind\":\"").Append(OutputFormat.JsonEscape(cKind)).Append("\"");
                oSb.Append(",\"messages\":[");

                for (int i = 0; i < aMsgs.Length; i++)
                {
                    if (i > 0)
                        oSb.Append(",");
                    oSb.Append("\"").Append(OutputFormat.JsonEscape(aMsgs[i])).Append("\"");
                }

                oSb.Append("]}}");
                Console.Error.WriteLine(oSb.ToString());
                return;
            }

            // With no messages nothing is written in text, while json still writes an object with
            // an empty messages array.
            for (int i = 0; i < aMsgs.Length; i++)
                Console.Error.WriteLine(cExe + ": " + aMsgs[i]);
        }

        /// <summary>
        /// <c>true</c> if the argument is the version token (<c>--version</c> or <c>-V</c>).
        /// </summary>
        static bool IsVersionToken(string cArg)
        {
            // The long form is matched ignoring case, but -V only in capitals, so -v stays free
            // for the CLI's own use.
            return string.Equals(cArg, "--version", StringComparison.OrdinalIgnoreCase)
                || cArg == "-V";
        }

        /// <summary>
        /// Version line (<c>name version (FoxCli host)</c>) formatted for
        /// the chosen output.
        /// </summary>
        static string VersionLine(CommandSchema oSchema, string cExe, string cFormat)
        {
            string cCli  = cExe;
            string cVer  = "";
            if (oSchema != null)
            {
                // An empty name in the manifest falls back to the executable name, while an empty
                // version is left out of the text line below.
                if (!string.IsNullOrEmpty(oSchema.CliName))
                    cCli = oSchema.CliName;
                cVer = oSchema.CliVersion;
            }
            string cHost = HostVersion();

            if (cFormat == "json")
            {
                return "{\"cli\":\"" + OutputFormat.JsonEscape(cCli) + "\""
                     + ",\"version\":\"" + OutputFormat.JsonEscape(cVer) + "\""
                     + ",\"host\":\"" + OutputFormat.JsonEscape(cHost) + "\""
                     + (!string.IsNullOrEmpty(_cLicensedTo)
                        ? ",\"licensedTo\":\"" + OutputFormat.JsonEscape(_cLicensedTo) + "\""
                        : "")
                     + "}";
            }

            if (!string.IsNullOrEmpty(_cLicensedTo))
                cHost = cHost + ", " + Msg.T("seal_licensed_to", _cLicensedTo);

            if (string.IsNullOrEmpty(cVer))
                return cCli + " (FoxCli " + cHost + ")";
            return cCli + " " + cVer + " (FoxCli " + cHost + ")";
        }

        // ===================================================================
        //  Maintainer modes
        //    foxcli --@manifest <dll>
        //    foxcli --@schema   <.cs|.prg> [out.commands.txt] [version]
        // ===================================================================

        /// <summary>
        /// Maintainer mode <c>--@manifest</c>. Reads the type library of a compiled DLL and
        /// prints its method manifest, so developers can build the surface
        /// from .fxp without guessing.
        /// </summary>
        /// <param name="cDll">Path of the compiled DLL to read.</param>
        private static int RunManifestMode(string cDll)
        {
            if (!File.Exists(cDll))
            {
                Console.Error.WriteLine(Msg.T("tool_no_dll", cDll));
                return EXIT_HOST_ERROR;
            }

            string cManifest;
            try { cManifest = ComDiscovery.WriteManifest(cDll); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Msg.T("tool_no_tlb", ex.Message));
                return EXIT_HOST_ERROR;
            }

            // An empty manifest means the type library holds no coclass to describe, which is
            // reported as a host error rather than as empty output.
            if (string.IsNullOrEmpty(cManifest))
            {
                Console.Error.WriteLine(Msg.T("tool_no_coclass", cDll));
                return EXIT_HOST_ERROR;
            }

            Console.Out.WriteLine(cManifest);
            return EXIT_OK;
        }

        /// <summary>
        /// Maintainer mode <c>--@schema</c>.
        /// Extracts the CLI declaration from the source's help block
        /// (<c>/* */</c>) and generates the content of the
        /// <c>&lt;exe&gt;.commands.txt</c> schema file that the host reads to present the
        /// CLI's help and version.
        /// </summary>
        /// <param name="cSource">Path of the source: a <c>.cs</c> (C# component) or <c>.prg</c> (FoxPro module) with the <c>/* */</c> block of help.</param>
        /// <param name="cOut">Optional output: destination file written in UTF-8 without BOM; if missing, it writes to STDOUT.</param>
        /// <param name="cVersion">CLI version forced (<c>VER</c>). When empty the one in the source block is kept.</param>
        /// <returns>
        /// <c>0</c> extraction/generation done (also when the source has no help); <c>4</c> if the source
        /// doesn't exist or could not be read, or the output could not be written.
        /// </returns>
        private static int RunSchemaMode(string cSource, string cOut, string cVersion)
        {
            // Maintainer mode: the language comes from the source's project.
            SchemaExtractor.Lang = Msg.Normaliza(Compartido.LangDelProyecto(cSource));

            // Messages in that language.
            Msg.Resolve(SchemaExtractor.Lang);

            if (!File.Exists(cSource))
            {
                Console.Error.WriteLine(Msg.T("tool_no_source", cSource));
                return EXIT_HOST_ERROR;
            }

            string cContent;
            // Sources are read in the machine's ANSI code page, the same encoding that the .prg
            // and .cs files are expected to be saved in.
            try { cContent = Compartido.LeerCompartido(cSource, System.Text.Encoding.Default); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Msg.T("tool_cant_read", cSource, ex.Message));
                return EXIT_HOST_ERROR;
            }

            // The CLI name comes from the output name, or from the source when there is no output.
            string cCliName = CliNameFor(cSource, cOut);

            string cResultado = SchemaExtractor.Extract(cContent, cCliName, cVersion);

            // Warnings of the extractor even when there is a result (e.g. version defaulted):
            // go to STDERR with the "foxcli: " prefix consistent with the rest of the host.
            for (int i = 1; i <= SchemaExtractor.WarningCount(); i++)
                Console.Error.WriteLine("foxcli: " + SchemaExtractor.WarningAt(i));

            // A source without a help block is not an error: the mode exits 0 and only the note on
            // STDERR shows that nothing came out.
            if (string.IsNullOrEmpty(cResultado))
            {
                Console.Error.WriteLine(Msg.T("tool_no_help", cSource));
                return EXIT_OK;
            }

            // No destination: schema to STDOUT
            if (string.IsNullOrEmpty(cOut))
            {
                Console.Out.Write(cResultado);
                return EXIT_OK;
            }

            // Destination: UTF-8 (no BOM, the format is plain text)
            try { File.WriteAllText(cOut, cResultado, new System.Text.UTF8Encoding(false)); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Msg.T("tool_cant_write", cOut, ex.Message));
                return EXIT_HOST_ERROR;
            }

            // When writing to a file, only the CLI name goes to STDOUT, so build scripts can
            // capture it.
            Console.Out.WriteLine(cCliName);
            return EXIT_OK;
        }

        /// <summary>
        /// Maintainer mode <c>--@docs</c>.
        /// Generates the Markdown <em>CLI manual</em> straight from a <c>.prg</c> source's <c>/* */</c> block
        /// -- or from an already compiled <c>&lt;exe&gt;.commands.txt</c>.
        /// </summary>
        /// <param name="cInput">
        /// A <c>.commands.txt</c> manifest (already compiled) or a <c>.prg</c>
        /// source with the <c>/* */</c> block of help.
        /// </param>
        /// <param name="cOut">
        /// Destination file (<c>.md</c>); if missing or it's the dash, it writes to STDOUT.
        /// </param>
        /// <param name="cVersion">
        /// CLI version forced (<c>VER</c>) when reading a source. When empty, the source's wins.
        /// </param>
        /// <returns>
        /// <c>0</c> documentation generated; <c>4</c> when the input doesn't exist, can't be
        /// read, or there is nothing that could be documented.
        /// </returns>
        private static int RunDocsMode(string cInput, string cOut, string cVersion)
        {
            if (!File.Exists(cInput))
            {
                // This message is built directly and not through Msg, because the language is
                // resolved only after the input is known to exist.
                Console.Error.WriteLine("foxcli: no existe '" + cInput + "'");
                return EXIT_HOST_ERROR;
            }

            CommandSchema oSchema;
            // Anything that doesn't end in .prg is taken as a compiled manifest, whatever its
            // extension.
            if (cInput.EndsWith(".prg", StringComparison.OrdinalIgnoreCase))
            {
                // From the source help (the same extractor that generates the
                // manifest at compile time).
                string cContent;
                try { cContent = Compartido.LeerCompartido(cInput, System.Text.Encoding.Default); }
                catch (Exception ex)
                {
                    Console.Error.WriteLine(Msg.T("tool_cant_read", cInput, ex.Message));
                    return EXIT_HOST_ERROR;
                }

                // The name follows the output file, so that the manual names the same CLI as the
                // executable it documents; for "tool.md" it is "tool".
                string cCliName = string.IsNullOrEmpty(cOut) || string.Equals(cOut, "-", StringComparison.Ordinal)
                    ? Path.GetFileNameWithoutExtension(cInput).ToLowerInvariant()
                    : Path.GetFileNameWithoutExtension(cOut).ToLowerInvariant();

                // Manual: the language comes from the source's project.
                SchemaExtractor.Lang = Msg.Normaliza(Compartido.LangDelProyecto(cInput));

                Msg.Resolve(SchemaExtractor.Lang);

                string cSchema = SchemaExtractor.Extract(cContent, cCliName, cVersion);
                for (int i = 1; i <= SchemaExtractor.WarningCount(); i++)
                    Console.Error.WriteLine("foxcli: " + SchemaExtractor.WarningAt(i));

                oSchema = CommandSchema.Parse(cSchema);
            }
            else
            {
                oSchema = CommandSchema.Load(cInput);
                Msg.Resolve(oSchema.Lang);
            }

            // A source with no help block and an unreadable or empty manifest both end here as a
            // host error.
            if (oSchema.IsEmpty)
            {
                Console.Error.WriteLine(Msg.T("tool_nothing_to_doc", cInput));
                return EXIT_HOST_ERROR;
            }

            string cDocs = Docs.Build(oSchema, HostVersion());

            if (string.IsNullOrEmpty(cOut) || string.Equals(cOut, "-", StringComparison.Ordinal))
            {
                Console.Out.Write(cDocs);
                return EXIT_OK;
            }

            try { File.WriteAllText(cOut, cDocs, new System.Text.UTF8Encoding(false)); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Msg.T("tool_cant_write", cOut, ex.Message));
                return EXIT_HOST_ERROR;
            }

            Console.Out.WriteLine(cOut);
            return EXIT_OK;
        }

        /// <summary>
        /// CLI name from the source file name (e.g. <c>tool.cs</c> → <c>tool</c>).
        /// If <paramref name="cOut"/> is given, the name comes from it instead, without a
        /// <c>.commands.txt</c> or <c>.exe</c> suffix, so it matches what the host computes
        /// for the executable at runtime.
        /// </summary>
        /// <param name="cSource">Source path (.cs or .prg) supplied via <c>--@schema</c>.</param>
        /// <param name="cOut">Optional output path (for example <c>foxcli.commands.txt</c> or <c>foxcli.exe</c>).</param>
        /// <returns>CLI name normalized for manifest (lowercase).</returns>
        private static string CliNameFor(string cSource, string cOut)
        {
            if (string.IsNullOrEmpty(cOut))
                return Path.GetFileNameWithoutExtension(cSource).ToLowerInvariant();

            // cOut can be "<cli>.commands.txt", "<cli>.exe" or just the
            // destination path: in every case what's at the end is the CLI name.
            string cName = Path.GetFileName(cOut);
            if (cName.EndsWith(".commands.txt", StringComparison.OrdinalIgnoreCase))
                cName = cName.Substring(0, cName.Length - ".commands.txt".Length);
            // Applied after the .commands.txt strip, so "tool.exe.commands.txt" becomes "tool";
            // with only ".exe" given, "tool.exe" also becomes "tool".
            if (cName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
                cName = cName.Substring(0, cName.Length - 4);

            return cName.ToLowerInvariant();
        }

        /// <summary>
        /// <c>--@parse</c>: parses the words after <c>--</c> against a compiled manifest,
        /// without activation, and prints the result in text, for testing routing
        /// against the manifest itself.
        /// </summary>
        private static int RunParseMode(string[] args)
        {
            string cManifest = args[1];
            string cOut = args[2];

            // The word list is optional: without it, it parses an empty invocation.
            int nDesde = args.Length;
            if (args.Length > 3)
            {
                // A fourth argument other than "--" is a usage error, so the words to parse always
                // follow the separator.
                if (!string.Equals(args[3], "--", StringComparison.Ordinal))
                {
                    Console.Error.WriteLine("foxcli: uso: --@parse <comandos.txt|-> <salida|-> -- <argumentos...>");
                    return EXIT_USAGE;
                }
                nDesde = 4;
            }

            List<string> oRest = new List<string>();
            for (int i = nDesde; i < args.Length; i++)
                oRest.Add(args[i]);

            // A "-" or empty manifest parses against an empty schema, which tests the parser with
            // no commands declared.
            CommandSchema oSchema = new CommandSchema();
            if (!string.IsNullOrEmpty(cManifest) && !string.Equals(cManifest, "-", StringComparison.Ordinal))
            {
                if (!File.Exists(cManifest))
                {
                    Console.Error.WriteLine(Msg.T("tool_no_manifest", cManifest));
                    return EXIT_HOST_ERROR;
                }
                oSchema = CommandSchema.Load(cManifest);
            }

            // Messages in the manifest's language.
            Msg.Resolve(oSchema.Lang);

            ArgsBridge oArgs;
            try { oArgs = new ArgsBridge(oRest.ToArray(), oSchema); }
            catch (Exception ex)
            {
                Console.Error.WriteLine("foxcli: " + ex.Message);
                return EXIT_HOST_ERROR;
            }

            // cli|<nombre> and ver|<version> carry the manifest's identity into the
            // parser's dump.
            string cSalida = "# foxcli --@parse" + Environment.NewLine
                + "cli|" + ArgsBridge.Esc(oSchema.CliName) + Environment.NewLine
                + "ver|" + ArgsBridge.Esc(oSchema.CliVersion) + Environment.NewLine
                + oArgs.Dump();

            if (string.IsNullOrEmpty(cOut) || string.Equals(cOut, "-", StringComparison.Ordinal))
            {
                Console.Out.Write(cSalida);
                return EXIT_OK;
            }

            try { File.WriteAllText(cOut, cSalida, new System.Text.UTF8Encoding(false)); }
            catch (Exception ex)
            {
                Console.Error.WriteLine(Msg.T("tool_cant_write", cOut, ex.Message));
                return EXIT_HOST_ERROR;
            }

            // Unlike the other file-writing modes, nothing is echoed to STDOUT when the dump goes
            // to a file.
            return EXIT_OK;
        }

        /// <summary>
        /// Warns on STDERR when a command's result (neither text nor logical) ends in one of
        /// the host's own exit codes (usage, component, host, cancelled), so that the code
        /// isn't mistaken for a failure of the host itself.
        /// </summary>
        /// <param name="cExe">Executable name used as a prefix of the warning.</param>
        /// <param name="oResult">The result of the command; null, logical and string results are not checked.</param>
        /// <param name="nExit">The code the invoker settled on.</param>
        private static void AvisaCodigoDelHost(string cExe, object oResult, int nExit)
        {
            // Only numeric-like results are checked, because strings and logicals are not read as
            // exit codes in the way a number is.
            if (oResult == null || oResult is bool || oResult is string)
                return;

            string cMotivo;
            switch (nExit)
            {
                case EXIT_USAGE:
                    cMotivo = Msg.T("code_usage");   break;
                case EXIT_NO_COMPONENT:
                    cMotivo = Msg.T("code_component"); break;
                case EXIT_HOST_ERROR:
                    cMotivo = Msg.T("code_host");    break;
                case EXIT_CANCELLED:
                    cMotivo = Msg.T("code_cancel");  break;
                // Codes 0 and 1 and any other value not reserved by the host are left without a
                // warning.
                default:
                    return;
            }

            Console.Error.WriteLine(Msg.T("host_code_warning", cExe, nExit, cMotivo));
        }

        /// <summary>
        /// Picks up a <see cref="Despacho"/> that is not <c>ok</c> and reports it in the chosen
        /// format; it always returns <paramref name="oDesp"/>'s failure code so that
        /// <see cref="Start"/> leaves it as the process's exit code.
        /// </summary>
        private static int Pinta(string cExe, string cFormat, Despacho oDesp)
        {
            EmitError(cExe, cFormat, oDesp.Code, oDesp.Kind, oDesp.Messages);
            // For a failure, the Despacho's code is taken as it comes; it is not mapped onto the
            // host's code table.
            return oDesp.Code;
        }
    }

    /// <summary>
    /// Build stamp of the host.
    /// </summary>
    public static class BuildStamp
    {
        /// <summary>Date the host was built (informational).</summary>
        public const string BuildDate = "2026-10-02";
    }
}
