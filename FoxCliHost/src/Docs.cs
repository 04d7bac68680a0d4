/*
 * Renders one Markdown reference page from a CommandSchema, appending every piece to a single
 * StringBuilder, so the page follows the order of the calls. Build writes the title, summary and
 * lead paragraphs, a usage block, a command table linking to per-command sections, the global
 * examples, then one section per command through Command. It then writes the fixed host-option and
 * exit-code tables and a footer. The small helpers each append or return one fragment: paragraphs,
 * fenced code blocks, option and type cells, an "or" list and a heading anchor.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FoxCli.Host
{
    // Documentation generation from a CommandSchema. "describe" is the
    // wire, Markdown is a view; this class
    // renders the view. Because it reads the same descriptors dispatch does,
    // the documentation can never drift from the CLI itself.
    //
    // Every prose string comes from Msg. Argument names, enum values and
    // command names are data and stay as they are.
    public static class Docs
    {
        /// <summary>
        /// Returns the whole page as one string; cHostVersion is used only in the footer.
        /// </summary>
        public static string Build(CommandSchema oSchema, string cHostVersion)
        {
            StringBuilder oSb;
            string        cName;

            cName = oSchema.CliName;
            // The fallback name "cli" is used everywhere cName appears: the title, the usage line
            // and each command's usage line.
            if (string.IsNullOrEmpty(cName)) cName = "cli";
            oSb   = new StringBuilder();

            oSb.AppendLine("# " + cName);
            oSb.AppendLine();

            if (oSchema.Doc.Count > 0) {
                // The summary comes first; the doc lines after its first
                // non-empty line are the lead paragraphs.
                oSb.AppendLine(oSchema.Summary());
                oSb.AppendLine();
                // AfterSummary drops everything up to and including the first non-empty doc line,
                // so the summary is not printed twice; a Doc of just ["Copies files."] gives an
                // empty list and Paragraphs writes nothing.
                Paragraphs(oSb, AfterSummary(oSchema.Doc));
            }

            oSb.AppendLine(Msg.T("docs_usage"));
            oSb.AppendLine();
            oSb.AppendLine("```");
            oSb.AppendLine(Msg.T("usage_general", cName));
            oSb.AppendLine("```");
            oSb.AppendLine();

            oSb.AppendLine(Msg.T("docs_cmd_th"));
            oSb.AppendLine("|---|---|");
            foreach (CommandSpec oCmd in oSchema.Commands)
                oSb.AppendLine("| [`" + oCmd.Verb + "`](#" + Anchor(oCmd.Verb) + ") | " + oCmd.Description + " |");
            oSb.AppendLine();

            if (oSchema.Examples.Count > 0)
                Examples(oSb, oSchema.Examples);

            oSb.AppendLine(Msg.T("docs_commands"));
            oSb.AppendLine();
            // Sections come in the same order as the table rows above, since both loops walk
            // oSchema.Commands.
            foreach (CommandSpec oCmd in oSchema.Commands)
                Command(oSb, cName, oCmd);

            oSb.AppendLine(Msg.T("docs_host"));
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("docs_host_intro"));
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("docs_host_th"));
            oSb.AppendLine("|---|---|");
            oSb.AppendLine(Msg.T("docs_host_help"));
            oSb.AppendLine(Msg.T("docs_host_version"));
            oSb.AppendLine(Msg.T("docs_host_format"));
            oSb.AppendLine(Msg.T("docs_host_describe"));
            oSb.AppendLine();

            oSb.AppendLine(Msg.T("docs_exit"));
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("docs_exit_th"));
            oSb.AppendLine("|---|---|");
            // The built-in codes 0 to 4 and 130 come from Msg; the schema's own Exits are appended
            // as extra rows of the same table.
            oSb.AppendLine(Msg.T("docs_exit_0"));
            oSb.AppendLine(Msg.T("docs_exit_1"));
            oSb.AppendLine(Msg.T("docs_exit_2"));
            oSb.AppendLine(Msg.T("docs_exit_3"));
            oSb.AppendLine(Msg.T("docs_exit_4"));
            oSb.AppendLine(Msg.T("docs_exit_130"));
            foreach (ExitNote oExit in oSchema.Exits)
                oSb.AppendLine("| " + oExit.Code + " | " + oExit.Meaning + " |");
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("docs_exit_more"));
            oSb.AppendLine();

            oSb.AppendLine("---");
            oSb.AppendLine();
            oSb.AppendLine(Msg.T("docs_footer", cHostVersion));

            return oSb.ToString();
        }

        /// <summary>
        /// Writes one command's section; the argument, option, example and exit subsections are
        /// skipped when their lists are empty, so a bare command gets only its heading and usage
        /// block.
        /// </summary>
        private static void Command(StringBuilder oSb, string cName, CommandSpec oCmd)
        {
            oSb.AppendLine("### " + oCmd.Verb);
            oSb.AppendLine();

            if (!string.IsNullOrEmpty(oCmd.Description)) {
                oSb.AppendLine(oCmd.Description);
                oSb.AppendLine();
            }
            if (oCmd.IsReadOnly) {
                oSb.AppendLine(Msg.T("docs_readonly"));
                oSb.AppendLine();
            }

            if (oCmd.Doc.Count > 0)
                Paragraphs(oSb, oCmd.Doc);

            oSb.AppendLine("```");
            oSb.AppendLine(CommandSchema.UsageLine(cName, oCmd, true));
            oSb.AppendLine("```");
            oSb.AppendLine();

            if (oCmd.Positionals.Count > 0) {
                oSb.AppendLine(Msg.T("docs_args_title"));
                oSb.AppendLine();
                oSb.AppendLine(Msg.T("docs_args_th"));
                oSb.AppendLine("|---|---|---|");
                foreach (ArgSpec oArg in oCmd.Positionals)
                    oSb.AppendLine("| `" + oArg.Name + "` | " + TypeCell(oArg) + " | " + oArg.Description + " |");
                oSb.AppendLine();
            }

            if (oCmd.Options.Count > 0) {
                oSb.AppendLine(Msg.T("docs_opts_title"));
                oSb.AppendLine();
                oSb.AppendLine(Msg.T("docs_opts_th"));
                oSb.AppendLine("|---|---|---|");
                foreach (ArgSpec oArg in oCmd.Options)
                    oSb.AppendLine("| " + OptionCell(oArg) + " | " + TypeCell(oArg) + " | " + oArg.Description + " |");
                oSb.AppendLine();
            }

            if (oCmd.Examples.Count > 0) {
                oSb.AppendLine(Msg.T("docs_examples_title"));
                oSb.AppendLine();
                CodeBlock(oSb, oCmd.Examples);
            }

            if (oCmd.Exits.Count > 0) {
                oSb.AppendLine(Msg.T("docs_exits_title"));
                oSb.AppendLine();
                oSb.AppendLine(Msg.T("docs_exit_th"));
                oSb.AppendLine("|---|---|");
                foreach (ExitNote oExit in oCmd.Exits)
                    oSb.AppendLine("| " + oExit.Code + " | " + oExit.Meaning + " |");
                oSb.AppendLine();
            }
        }

        /// <summary>
        /// Lines are written as they are, with one blank line after them; only blank lines inside
        /// aDoc split the text into separate Markdown paragraphs.
        /// </summary>
        private static void Paragraphs(StringBuilder oSb, List<string> aDoc)
        {
            // An empty list writes nothing, not even the closing blank line, which leaves no stray
            // gap.
            if (aDoc.Count == 0) return;
            foreach (string cLine in aDoc) oSb.AppendLine(cLine);
            oSb.AppendLine();
        }

        // Lines after the first non-empty line, without the blank lines
        // that directly follow it.
        private static List<string> AfterSummary(List<string> aDoc)
        {
            var aOut = new List<string>();
            bool lSeen = false;
            // Trace: ["", "Sum", "", "", "More", "", "Tail"] gives ["More", "", "Tail"]; blanks
            // before "More" are skipped, and the later blank is kept as a paragraph break.
            foreach (string cLine in aDoc) {
                if (!lSeen) {
                    if (cLine.Length > 0) lSeen = true;
                    continue;
                }
                // Blank lines are dropped only while nothing has been collected yet.
                if (aOut.Count == 0 && cLine.Length == 0) continue;
                aOut.Add(cLine);
            }
            return aOut;
        }

        private static void Examples(StringBuilder oSb, List<string> aExamples)
        {
            oSb.AppendLine(Msg.T("docs_examples_h"));
            oSb.AppendLine();
            CodeBlock(oSb, aExamples);
        }

        private static void CodeBlock(StringBuilder oSb, List<string> aLines)
        {
            // Lines are written verbatim inside the fence, which suits literal command lines.
            oSb.AppendLine("```");
            foreach (string cLine in aLines) oSb.AppendLine(cLine);
            oSb.AppendLine("```");
            oSb.AppendLine();
        }

        private static string OptionCell(ArgSpec oArg)
        {
            // With alias "v" and name "verbose", this gives "`-v`, `--verbose`".
            if (oArg.Alias.Length > 0) return "`-" + oArg.Alias + "`, `--" + oArg.Name + "`";
            return "`--" + oArg.Name + "`";
        }

        private static string TypeCell(ArgSpec oArg)
        {
            // Flags return early, so they never get a required or default suffix.
            if (oArg.IsFlag) return "flag";

            string cType;
            if (oArg.TypeName == "enum") {
                var aParts = new List<string>();
                // Each enum value is set in backticks before being joined, e.g. "`a`, `b`" plus
                // the "or" text plus "`c`".
                foreach (string cValue in oArg.EnumValues) aParts.Add("`" + cValue + "`");
                cType = JoinOr(aParts);
            } else {
                cType = CommandSchema.TypeWord(oArg);
            }
            // Required takes precedence, and a default is shown only when it is non-empty.
            if (oArg.Required)
                cType += Msg.T("docs_required");
            else if (oArg.DefaultValue.Length > 0)
                cType += Msg.T("docs_default", oArg.DefaultValue);
            return cType;
        }

        // "a, b or c" in the reader's language.
        private static string JoinOr(List<string> aVals)
        {
            // No values give an empty string, and one value is returned unchanged, without any
            // "or" text.
            if (aVals.Count == 0) return "";
            if (aVals.Count == 1) return aVals[0];
            // Every value except the last is joined with commas, then Msg's "or" text and the last
            // value are appended.
            return string.Join(", ", aVals.GetRange(0, aVals.Count - 1).ToArray())
                 + Msg.T("docs_or") + aVals[aVals.Count - 1];
        }

        private static string Anchor(string cVerb)
        {
            // Only case and spaces are changed; any other character in the verb is kept as it is
            // in the anchor.
            return cVerb.ToLowerInvariant().Replace(" ", "-");
        }
    }
}
