/*
 * Builds a pipe-delimited command schema from source text, one block of lines per exposed verb.
 * Verbs come from two passes that share a verb list for duplicate warnings. The first pass handles
 * PROCEDURE/FUNCTION declarations followed by a HELP "spec" string, which ParseSpec and ParseToken
 * parse. The second pass, ExtractSigned, handles methods of OLEPUBLIC classes that carry *!*
 * annotation blocks and renders them with RenderSigned. Blocks are keyed by zero-based source
 * line, so the output follows source order. The static warning list and CLI header are reset by
 * each Extract call and read afterwards through WarningCount and WarningAt.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Globalization;

namespace FoxCli.Host
{
	public static class SchemaExtractor
	{
		/// <summary>
		/// Null until the first Extract; while null, Warn drops messages and the readers return 0
		/// or "".
		/// </summary>
		private static List<string> _warnings;
		/// <summary>
		/// Rendered doc|/exa|/ext| lines for the CLI itself. They are taken from the annotation
		/// block above the first OLEPUBLIC class whose block renders non-empty.
		/// </summary>
		private static string _cliHeader;

		/// <summary>
		/// Emitted as a lng| line only when non-empty.
		/// </summary>
		public static string Lang { get; set; } = "";

		private const string TAG_EXAMPLE = "example";
		private const string TAG_EXIT = "exit";
		private const string TAG_READONLY = "readonly";

		/// <summary>
		/// Group 1 is the routine name and group 2 the HELP text. The parameter list is required
		/// and cannot contain ')', and the HELP string cannot contain a double quote. A trailing
		/// ';' and line breaks may sit between the ')' and HELP.
		/// </summary>
		private const string PATRON = "(?:PROCEDURE|FUNCTION)\\s+(\\w+)\\s*\\([^)]*\\)[ \\t]*;?[ \\t\\r\\n]*HELP[ \\t]+\"([^\"]*)\"";
		private const string CRLF = "\r\n";

		private const string PATRON_CLASE   = "^[ \\t]*DEFINE[ \\t]+CLASS[ \\t]+\\w+[^\\r\\n]*\\bOLEPUBLIC\\b";
		private const string PATRON_FINCLASE = "^[ \\t]*ENDDEFINE\\b";
		/// <summary>
		/// Group 1 is non-empty only for PROTECTED or HIDDEN methods; group 2 is the method name.
		/// </summary>
		private const string PATRON_METODO  = "^[ \\t]*((?:PROTECTED|HIDDEN)[ \\t]+)?(?:PROCEDURE|FUNCTION)[ \\t]+(\\w+)";
		private const string PATRON_ANOTA   = "^[ \\t]*\\*!\\*";   // comentario *!*
		/// <summary>
		/// Also matches LPARAMETERS because of the optional L.
		/// </summary>
		private const string PATRON_PARAMS  = "^[ \\t]*L?PARAMETERS\\b"; // PARAMETERS de contrato (proc sin parentesis)

		// --- Punto de entrada -------------------------------------------------

		public static string Extract(string cSource, string cCliName, string cVersion)
		{
			// Both static fields are reset here, so warnings and the header always describe the
			// latest call only.
			_warnings  = new List<string>();
			_cliHeader = "";
			var oOut   = new StringBuilder();
			// Shared with ExtractSigned, so a verb name used in both passes still gets a
			// w_verb_twice warning.
			var aVerbs = new List<string>();  // nombres de verbo ya vistos
			// clave = linea del PROCEDURE, para ordenar al final
			var oBlocks = new SortedDictionary<int, string>();

			// HELP explicito.
			var oMatches = Regex.Matches(cSource, PATRON, RegexOptions.IgnoreCase | RegexOptions.Multiline);
			foreach (Match oM in oMatches)
			{
				string cVerb = oM.Groups[1].Value;
				string cSpec = oM.Groups[2].Value;

				// Reserved names produce no block at all, only a warning.
				if (EsReservado(cVerb))
				{
					Warn(Msg.T("w_reserved", cVerb));
					continue;
				}

				var oSb = new StringBuilder();
				// ParseSpec's result is ignored. An empty spec leaves oSb empty, so an empty
				// string is stored under this key.
				ParseSpec(oSb, cVerb, cSpec, aVerbs);

				// LineOf counts '\n' before the match, and ExtractSigned splits on '\n'. That
				// makes a HELP routine get the same key in both passes, which MarcaHelp and the
				// doc append rely on.
				oBlocks[LineOf(cSource, oM.Index)] = oSb.ToString();
			}

			// Metodos firmados: encima llevan el bloque *!*.
			ExtractSigned(cSource, oBlocks, aVerbs);

			// Sin marcas el host no despacha nada (no anotar = no exponer).
			if (oBlocks.Count == 0) return "";

			// Every schema line ends in CRLF and uses '|' as field separator, which is why free
			// text is scrubbed of '|' elsewhere.
			oOut.Append("# generado por FoxForge -- no editar a mano" + CRLF);
			oOut.Append("cli|" + cCliName + CRLF);
			if (!string.IsNullOrEmpty(Lang)) oOut.Append("lng|" + Lang + CRLF);
			if (!string.IsNullOrEmpty(cVersion))
			{
				oOut.Append("ver|" + cVersion.Trim() + CRLF);
			}
			oOut.Append(_cliHeader); // bloque de la CLI (clase firmada): doc|/exa|/ext|; sin marca = ""
			// SortedDictionary enumerates by ascending line, so verbs appear in the order they are
			// declared.
			foreach (KeyValuePair<int, string> oEntry in oBlocks) oOut.Append(oEntry.Value);
			return oOut.ToString();
		}

		/// <summary>
		/// Returns the zero-based line of a character offset. Example: in "a\nb\nPROC", index 4
		/// gives 2.
		/// </summary>
		private static int LineOf(string cText, int nIndex)
		{
			int nLine = 0;
			int nEnd = Math.Min(nIndex, cText.Length);
			for (int i = 0; i < nEnd; i++) { if (cText[i] == '\n') nLine++; }
			return nLine;
		}

		// Lee los metodos de clases OLEPUBLIC con bloque *!* encima.
		private static void ExtractSigned(string cSource, SortedDictionary<int, string> oBlocks, List<string> aVerbs)
		{
			// Only CRLF is normalised. The split on '\n' then yields line indexes that match
			// LineOf's count.
			string[] aLines = cSource.Replace(CRLF, "\n").Split('\n');
			// True between an OLEPUBLIC DEFINE CLASS and the next ENDDEFINE. Methods outside that
			// span are not considered.
			bool lEnClase = false;
			for (int nLine = 0; nLine < aLines.Length; nLine++)
			{
				if (Regex.IsMatch(aLines[nLine], PATRON_CLASE, RegexOptions.IgnoreCase))
				{
					lEnClase = true;
					// El bloque encima del DEFINE CLASS alimenta la cabecera de la CLI.
					if (_cliHeader.Length == 0)
					{
						// The annotation block sits directly above the DEFINE CLASS line.
						List<string> aBH = BlockAbove(aLines, nLine);
						if (aBH.Count > 0) _cliHeader = RenderHeader(aBH);
					}
				}
				else if (Regex.IsMatch(aLines[nLine], PATRON_FINCLASE, RegexOptions.IgnoreCase))
				{
					lEnClase = false;
				}
				else if (lEnClase)
				{
					Match oMet = Regex.Match(aLines[nLine], PATRON_METODO, RegexOptions.IgnoreCase);
					if (!oMet.Success) { continue; }
					List<string> aBlock = BlockAbove(aLines, nLine);
					string cMethod = oMet.Groups[2].Value;
					// Lines ending in ';' are joined into one signature, and j ends on the last
					// line consumed. Example: "PROCEDURE Foo(a;" then "b)" becomes "PROCEDURE
					// Foo(a b)".
					string cFirma = aLines[nLine].TrimEnd();
					int j = nLine;
					while (cFirma.EndsWith(";") && j + 1 < aLines.Length) { j++; cFirma = cFirma.Substring(0, cFirma.Length - 1) + " " + aLines[j].Trim(); }
					// A reserved method is warned about here only when annotated without HELP.
					// With HELP, the first pass already warned.
					if (EsReservado(cMethod))
					{
						// The warning needs both an annotation block and no HELP string in the
						// joined signature.
						if (aBlock.Count > 0 && !Regex.IsMatch(cFirma, "\\bHELP[ \\t]+\"", RegexOptions.IgnoreCase))
							Warn(Msg.T("w_reserved", cMethod));
						ReadonlyFuera(aBlock, cMethod);
						continue;
					}
					// HELP explicito: el HELP manda; el bloque solo aporta doc y se
					// avisa si traia notas de parametros.
					if (Regex.IsMatch(cFirma, "\\bHELP[ \\t]+\"", RegexOptions.IgnoreCase))
					{
						// Without annotations the HELP-generated block stays as is.
						if (aBlock.Count == 0) continue;
						MarcaHelp(oBlocks, nLine, aBlock, cMethod);
						if (HasParamNotes(aBlock)) Warn(Msg.T("w_help_wins", cMethod));
						else if (oBlocks.ContainsKey(nLine)) oBlocks[nLine] = oBlocks[nLine] + RenderDocOnly(cMethod.ToLowerInvariant(), aBlock);
						continue;
					}
					// PROTECTED/HIDDEN y metodos del framework no son verbos.
					if (oMet.Groups[1].Value.Length > 0)
					{
						ReadonlyFuera(aBlock, cMethod);
						continue;
					}
					// Framework event and builtin method names are never verbs; a @readonly on
					// them is warned about.
					switch (cMethod.ToLowerInvariant())
					{
					case "run":
					case "init":
					case "destroy":
					case "error":
					case "addproperty":
					case "readexpression":
					case "readmethod":
					case "resettodefault":
					case "saveasclass":
					case "writeexpression":
					case "writemethod":
						ReadonlyFuera(aBlock, cMethod);
						continue;
					}
					// Property access/assign methods are excluded the same way.
					if (cMethod.EndsWith("_access", StringComparison.OrdinalIgnoreCase) ||
					    cMethod.EndsWith("_assign", StringComparison.OrdinalIgnoreCase))
					{
						ReadonlyFuera(aBlock, cMethod);
						continue;
					}

					string cParams = "";
					// Takes the text between the first '(' and the last ')' of the joined
					// signature.
					int iOpen = cFirma.IndexOf("(");
					if (iOpen >= 0)
					{
						int iClose = cFirma.LastIndexOf(")");
						if (iClose > iOpen) cParams = cFirma.Substring(iOpen + 1, iClose - iOpen - 1);
					}
					else if (j + 1 < aLines.Length && Regex.IsMatch(aLines[j + 1], PATRON_PARAMS, RegexOptions.IgnoreCase))
					{
						// PARAMETERS de contrato en la linea siguiente (proc sin parentesis).
						j++;
						// A parameter line without parentheses is read from the line after the
						// signature and may also continue with ';'. The keyword is stripped
						// afterwards.
						cParams = aLines[j].TrimEnd();
						while (cParams.EndsWith(";") && j + 1 < aLines.Length)
						{
							j++;
							cParams = cParams.Substring(0, cParams.Length - 1) + " " + aLines[j].Trim();
						}
						cParams = Regex.Replace(cParams, PATRON_PARAMS, "", RegexOptions.IgnoreCase);
					}
					// Parametro objeto sin bloque de notas: el verbo no entra.
					if (aBlock.Count == 0 && HasObjectParam(cParams))
					{
						Warn(Msg.T("w_object_param", cMethod));
						continue;
					}
					oBlocks[nLine] = RenderSigned(cMethod, cParams, aBlock, aVerbs);
				}
			}
		}

		// @readonly en un verbo con HELP explicito: agrega ann|verbo|readonly tras la linea cmd|.
		private static void MarcaHelp(SortedDictionary<int, string> oBlocks, int nLine, List<string> aBlock, string cMethod)
		{
			// Any @readonly that carries trailing text is warned about and does not set the flag.
			bool lRead = false;
			foreach (string cLine in aBlock)
			{
				if (TagOf(cLine) == TAG_READONLY)
				{
					if (TagText(cLine).Length > 0) Warn(Msg.T("w_readonly_text", cMethod.ToLowerInvariant()));
					else lRead = true;
				}
			}
			// Acts only when the HELP pass produced a block for this line.
			if (!lRead || !oBlocks.ContainsKey(nLine)) return;
			string cBlk = oBlocks[nLine];
			int iEnd = cBlk.IndexOf(CRLF);
			if (iEnd < 0 || !cBlk.StartsWith("cmd|")) return;
			// The verb is the second field. Example: "cmd|copy|Copy|Copies\r\n..." gets
			// "ann|copy|readonly\r\n" inserted after its first line.
			string cVerb = cBlk.Substring(0, iEnd).Split('|')[1];
			// va justo despues de cmd|
			oBlocks[nLine] = cBlk.Substring(0, iEnd + CRLF.Length) + "ann|" + cVerb + "|readonly" + CRLF + cBlk.Substring(iEnd + CRLF.Length);
		}

		private static void ReadonlyFuera(List<string> aBlock, string cDonde)
		{
			foreach (string cLine in aBlock)
			{
				if (TagOf(cLine) == TAG_READONLY) { Warn(Msg.T("w_readonly_where", cDonde)); return; }
			}
		}

		// Nombres reservados por el framework: no existen como verbos.
		private static bool EsReservado(string cMethod)
		{
			return cMethod.Equals("AfterCommand", StringComparison.OrdinalIgnoreCase);
		}

		// ¿La lista de parametros tiene al menos un objeto? Tipo AS no escalar,
		// o sin AS con prefijo to/tu.
		private static bool HasObjectParam(string cParams)
		{
			// An empty list splits into one empty item, which fails the match, so "" returns
			// false.
			foreach (string cItem in cParams.Split(','))
			{
				// Optional '@' marks a by-reference parameter. Group 1 is the name and group 2 the
				// AS type.
				Match oParam = Regex.Match(cItem.Trim(), "^@?(\\w+)(?:[ \\t]+AS[ \\t]+(\\w+))?", RegexOptions.IgnoreCase);
				if (!oParam.Success) continue;
				string cAs = oParam.Groups[2].Value.ToLowerInvariant();
				if (cAs.Length > 0)
				{
					switch (cAs) {
					case "string":
					case "character":
					case "variant":
					case "integer":
					case "number":
					case "double":
					case "float":
					case "currency":
					case "datetime":
					case "date":
					case "logical":
					case "boolean":
						continue;
					}
					// Any AS type outside the scalar list counts as an object.
					return true;
				}
				// The check is case-sensitive. "toForm" and "tuValue" are objects, while "tcName"
				// and "ToForm" are not.
				if (Regex.IsMatch(oParam.Groups[1].Value, "^t[ou][A-Z]")) return true;
			}
			return false;
		}

		private static List<string> BlockAbove(string[] aLines, int nLine)
		{
			// Walks upward over consecutive *!* lines; the first other line, including a blank
			// one, ends the block.
			var aBlock = new List<string>();
			int i = nLine - 1;
			while (i >= 0 && Regex.IsMatch(aLines[i], PATRON_ANOTA))
			{
				// Strips the marker and one following space or tab, then trims. Insert(0) keeps
				// source order.
				aBlock.Insert(0, Regex.Replace(aLines[i], "^[ \\t]*\\*!\\*[ \\t]?", "").Trim());
				i--;
			}
			return aBlock;
		}

		private static string TagOf(string cLine)
		{
			if (!cLine.StartsWith("@")) return "";
			// Tags are matched case-insensitively. "@Exit 5" gives "exit"; "@tcName ..." gives "".
			string cTag = Regex.Match(cLine.Substring(1), "^\\w+").Value.ToLowerInvariant();
			if (cTag == TAG_EXAMPLE || cTag == TAG_EXIT || cTag == TAG_READONLY) return cTag;
			return "";
		}

		private static string TagText(string cLine)
		{
			// Returns the text after the first space or tab. "@exit 5 Not found" gives "5 Not
			// found", and "@readonly" gives "".
			int iSpace = cLine.IndexOfAny(new char[] { ' ', '\t' });
			if (iSpace < 0) return "";
			return cLine.Substring(iSpace + 1).Trim();
		}

		private static bool HasParamNotes(List<string> aBlock)
		{
			foreach (string cLine in aBlock)
			{
				// Any @ line that is not one of the three tags counts as a parameter note.
				if (cLine.StartsWith("@") && TagOf(cLine).Length == 0) return true;
			}
			return false;
		}

		// Con lFirstIsSummary la primera linea no vacia es el resumen y no va a doc|;
		// el resto de las lineas sin @ es doc|. Marcas @example y @exit; las demas @ se ignoran.
		private static void SplitDoc(string cVerb, List<string> aBlock, bool lFirstIsSummary, List<string> aDoc, List<string> aExa, List<string> aExt)
		{
			// With lFirstIsSummary, the first non-empty non-@ line is skipped because RenderSigned
			// uses it as the cmd| help. Blank lines before it are dropped too.
			bool lInDoc = !lFirstIsSummary;
			foreach (string cLine in aBlock)
			{
				string cTag = TagOf(cLine);
				if (cTag == TAG_EXAMPLE)
				{
					string cText = TagText(cLine);
					// An @example without text adds nothing and produces a warning.
					if (cText.Length == 0) { Warn(Msg.T("w_example_empty", cVerb)); continue; }
					aExa.Add(cText);
					continue;
				}
				if (cTag == TAG_EXIT)
				{
					string cText = TagText(cLine);
					// The first word is the exit code and the rest its text. Example: "5 Not
					// found" becomes "5|Not found", and "7" alone becomes "7|".
					int iSpace = cText.IndexOfAny(new char[] { ' ', '\t' });
					string cCode;
					if (iSpace < 0) { cCode = cText; cText = ""; }
					else { cCode = cText.Substring(0, iSpace); cText = cText.Substring(iSpace + 1).Trim(); }
					int nCode;
					// A non-integer code is warned about and dropped.
					if (!int.TryParse(cCode, out nCode)) { Warn(Msg.T("w_exit_nan", cVerb, cCode)); continue; }
					// Codes 1 to 4 and 130 trigger w_exit_host, but the entry is still kept.
					if ((nCode >= 1 && nCode <= 4) || nCode == 130) Warn(Msg.T("w_exit_host", cVerb, cCode));
					aExt.Add(cCode + "|" + cText);
					continue;
				}
				if (cLine.StartsWith("@")) continue; // @readonly y notas de parametros
				// The first non-empty line switches into doc mode without being added itself; from
				// then on every line, blank or not, goes to aDoc.
				if (!lInDoc && cLine.Length > 0) lInDoc = true; // termino el resumen
				else if (lInDoc) aDoc.Add(cLine);
			}
			while (aDoc.Count > 0 && aDoc[0].Length == 0) aDoc.RemoveAt(0);
			while (aDoc.Count > 0 && aDoc[aDoc.Count - 1].Length == 0) aDoc.RemoveAt(aDoc.Count - 1);
		}

		/// <summary>
		/// Output order is fixed: all doc| lines, then exa|, then ext|.
		/// </summary>
		private static string RenderDocLines(List<string> aDoc, List<string> aExa, List<string> aExt)
		{
			var oSb = new StringBuilder();
			foreach (string cItem in aDoc) oSb.Append("doc|" + cItem + CRLF);
			foreach (string cItem in aExa) oSb.Append("exa|" + cItem + CRLF);
			foreach (string cItem in aExt) oSb.Append("ext|" + cItem + CRLF);
			return oSb.ToString();
		}

		/// <summary>
		/// No summary is split off, so every plain line of the block becomes doc|.
		/// </summary>
		private static string RenderDocOnly(string cVerb, List<string> aBlock)
		{
			var aDoc = new List<string>();
			var aExa = new List<string>();
			var aExt = new List<string>();
			SplitDoc(cVerb, aBlock, false, aDoc, aExa, aExt);
			return RenderDocLines(aDoc, aExa, aExt);
		}

		// Bloque de la CLI (doc|/exa|/ext|) encima de su DEFINE CLASS. Notas @ sueltas = aviso.
		private static string RenderHeader(List<string> aBlock)
		{
			// @readonly means nothing for the CLI header, and stray notes are warned about using
			// only their @word.
			ReadonlyFuera(aBlock, "la CLI");
			foreach (string cLine in aBlock)
			{
				if (cLine.StartsWith("@") && TagOf(cLine).Length == 0)
					Warn(Msg.T("w_header_note", Regex.Match(cLine, "^@\\w*").Value));
			}
			var aDoc = new List<string>();
			var aExa = new List<string>();
			var aExt = new List<string>();
			SplitDoc("la CLI", aBlock, false, aDoc, aExa, aExt);
			return RenderDocLines(aDoc, aExa, aExt);
		}

		// Verbo firmado + notas @param --> cmd/ann/flg/pos/opt + doc + sig.
		private static string RenderSigned(string cMethod, string cParams, List<string> aBlock, List<string> aVerbs)
		{
			var oSb = new StringBuilder();
			string cVerb = cMethod.ToLowerInvariant();
			string cHelp = "";
			// Keyed case-insensitively by the name written in the note; a later note for the same
			// parameter replaces an earlier one.
			var oNotes = new Dictionary<string, SigNote>(StringComparer.OrdinalIgnoreCase); // nombre real del parametro -> nota

			// Notas @param; las marcas @example/@exit/@readonly no son notas.
			foreach (string cLine in aBlock)
			{
				if (cLine.StartsWith("@"))
				{
					if (TagOf(cLine).Length > 0) continue;
					// Notes with no words after '@' yield null from ParseNote and are skipped.
					SigNote oN = ParseNote(cLine.Substring(1));
					if (oN != null) oNotes[oN.Param] = oN;
				}
				else if (cHelp.Length == 0 && cLine.Length > 0) cHelp = cLine;
			}

			var aDoc = new List<string>();
			var aExa = new List<string>();
			var aExt = new List<string>();
			// The summary skipped here is the same first plain line stored in cHelp.
			SplitDoc(cVerb, aBlock, true, aDoc, aExa, aExt);
			bool lReadOnly = false; // busqueda aparte del SplitDoc: @readonly no es doc ni notas
			foreach (string cLine in aBlock)
			{
				if (TagOf(cLine) == TAG_READONLY)
				{
					if (TagText(cLine).Length > 0) Warn(Msg.T("w_readonly_text", cVerb));
					else lReadOnly = true;
				}
			}

			// Parametros de la firma o del PARAMETERS de contrato
			var aNames = new List<string>();
			var aAs = new List<string>();
			foreach (string cItem in cParams.Split(','))
			{
				// Same parameter grammar as HasObjectParam; items that fail the match are dropped,
				// so aNames and aAs stay aligned.
				Match oParam = Regex.Match(cItem.Trim(), "^@?(\\w+)(?:[ \\t]+AS[ \\t]+(\\w+))?", RegexOptions.IgnoreCase);
				if (oParam.Success) { aNames.Add(oParam.Groups[1].Value); aAs.Add(oParam.Groups[2].Value); }
			}
			foreach (string cName in aNames)
			{
				if (cName.Equals(TAG_EXAMPLE, StringComparison.OrdinalIgnoreCase) ||
				    cName.Equals(TAG_EXIT, StringComparison.OrdinalIgnoreCase) ||
				    cName.Equals(TAG_READONLY, StringComparison.OrdinalIgnoreCase))
					Warn(Msg.T("w_reserved_param", cVerb, cName));
			}
			foreach (KeyValuePair<string, SigNote> oEntry in oNotes)
			{
				// A note whose name matches no signature parameter is only warned about.
				if (!ContainsIgnoreCase(aNames, oEntry.Key)) Warn(Msg.T("w_not_a_param", cVerb, oEntry.Key));
			}

			if (Seen(cVerb, aVerbs)) Warn(Msg.T("w_verb_twice", cVerb));

			// The fields are verb, method name, and help text with '|' turned into '/' so the
			// field count holds.
			oSb.Append("cmd|" + cVerb + "|" + cMethod + "|" + cHelp.Replace("|", "/") + CRLF);
			if (lReadOnly) oSb.Append("ann|" + cVerb + "|readonly" + CRLF); // justo despues de cmd|
			var aSig = new List<string>();
			var aArgs = new List<string>(); // nombres de interfaz ya usados

			for (int i = 0; i < aNames.Count; i++)
			{
				SigNote oN = null;
				oNotes.TryGetValue(aNames[i], out oN);
				string cName = PublicName(aNames[i]);
				string cAlias = "";
				string cDef = "";
				string cDesc = "";
				bool lPositional = false;
				// Signed parameters are required by default and become optional only through a
				// note "=default".
				string cReq = "1";

				if (oN != null)
				{
					if (oN.PubName.Length > 0) cName = oN.PubName;
					cAlias = oN.Alias;
					lPositional = oN.Positional;
					cDesc = oN.Desc;
					if (oN.Optional) { cReq = "0"; cDef = oN.DefaultValue; }
				}

				// The note's :type wins over AS, and AS wins over the name prefix.
				string cType = ParamType(cVerb, aNames[i], aAs[i], oN == null ? "" : oN.TypeName);
				bool lFlag = cType == "flag";
				// Flags are always optional and cannot keep a default.
				if (lFlag) { cReq = "0"; if (cDef.Length > 0) { Warn(Msg.T("w_flag_default", cVerb, cName)); cDef = ""; } }
				else if (cDef.Length > 0) { CheckDefault(cVerb, cName, cType, cDef); }

				if (Seen(cName, aArgs)) Warn(Msg.T("w_name_twice", cVerb, cName));
				if (cAlias.Length > 0 && !cAlias.Equals(cName, StringComparison.OrdinalIgnoreCase) && Seen(cAlias, aArgs)) Warn(Msg.T("w_name_twice", cVerb, cAlias));

				cDesc = cDesc.Replace("|", "/");
				if (lFlag) oSb.Append("flg|" + cName + "|" + cDesc + "|" + cAlias + CRLF);
				else if (lPositional) oSb.Append("pos|" + cName + "|" + cType + "|" + cReq + "|" + cDesc + (cDef.Length > 0 ? "||" + cDef : "") + CRLF);
				else oSb.Append("opt|" + cName + "|" + cType + "|" + cReq + "|" + cDesc + "|" + cAlias + (cDef.Length > 0 ? "|" + cDef : "") + CRLF);
				// sig| lists public names in declaration order. Example: Buscar(tcTexto, tnMax)
				// with note "@tnMax --max,-m =10 Max hits" yields "opt|texto|str|1||",
				// "opt|max|int|0|Max hits|m|10" and "sig|texto,max".
				aSig.Add(cName);
			}

			oSb.Append(RenderDocLines(aDoc, aExa, aExt));
			oSb.Append("sig|" + string.Join(",", aSig.ToArray()) + CRLF);

			return oSb.ToString();
		}

		// "param [<publico>] [--nombre,-alias] [:tipo] [=default] [descripcion]"
		private static SigNote ParseNote(string cText)
		{
			// Splitting on whitespace means names, types and defaults cannot contain spaces. The
			// first word is the parameter name.
			string[] aParts = cText.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
			if (aParts.Length == 0) return null;
			var oN = new SigNote();
			oN.Param = aParts[0];
			var oDesc = new StringBuilder();
			bool lInDesc = false;
			for (int i = 1; i < aParts.Length; i++)
			{
				string cPart = aParts[i];
				// Once a plain word starts the description, later words with '<', '-', ':' or '='
				// are kept as description text.
				if (!lInDesc && cPart.StartsWith("<"))
				{
					oN.Positional = true;
					// A bare "<>" still marks the parameter positional but keeps its derived name.
					string cPub = cPart.Replace("<", "").Replace(">", "").Trim();
					if (cPub.Length > 0) oN.PubName = cPub.ToLowerInvariant(); // nombres de interfaz en minusculas
				}
				else if (!lInDesc && cPart.StartsWith("-"))
				{
					foreach (string cFlag in cPart.Split(','))
					{
						if (cFlag.StartsWith("--")) oN.PubName = StripLead(cFlag).ToLowerInvariant();
						else if (cFlag.StartsWith("-")) oN.Alias = StripLead(cFlag).ToLowerInvariant();
					}
				}
				else if (!lInDesc && cPart.StartsWith(":")) oN.TypeName = cPart.Substring(1).Replace("|", ",").ToLowerInvariant();
				else if (!lInDesc && cPart.StartsWith("="))
				{
					oN.Optional = true;
					oN.DefaultValue = cPart.Substring(1);
				}
				else { lInDesc = true; if (oDesc.Length > 0) oDesc.Append(" "); oDesc.Append(cPart); }
			}
			oN.Desc = oDesc.ToString();
			return oN;
		}

		// Nombre del VFP --> nombre publico del parametro: tTexto --> texto.
		private static string PublicName(string cParam)
		{
			// Case-sensitive: "tcTexto" gives "texto", while "nombre" and "tx" are only
			// lowercased.
			if (cParam.Length > 2 && Regex.IsMatch(cParam, "^t[a-z][A-Z]")) return cParam.Substring(2).ToLowerInvariant();
			return cParam.ToLowerInvariant();
		}

		// Tipo del parametro: la nota :tipo manda, despues el AS, despues el prefijo hungaro.
		private static string ParamType(string cVerb, string cParam, string cAs, string cNote)
		{
			string cInfer = "";
			if (cAs.Length > 0)
			{
				switch (cAs.ToLowerInvariant()) {
				case "string":
				case "character":
				case "variant": cInfer = "str"; break;
				case "integer": cInfer = "int"; break;
				case "number":
				case "double":
				case "float":
				case "currency": cInfer = "num"; break;
				case "datetime": cInfer = "date"; break;
				case "date": Warn(Msg.T("w_as_date", cVerb, cParam)); cInfer = "date"; break;
				case "logical":
				case "boolean": cInfer = "flag"; break;
				default: Warn(Msg.T("w_as_unpassable", cVerb, cParam, cAs)); cInfer = "str"; break;
				}
			}
			if (cNote.Length > 0) // el :tipo de la nota MANDA
			{
				// An enum note on a non-text AS type is warned about, but the note still wins.
				if (cNote.Contains(",") && cInfer.Length > 0 && cInfer != "str")
					Warn(Msg.T("w_enum_not_text", cVerb, cParam));
				return cNote;
			}
			if (cInfer.Length > 0) return cInfer;
			if (cParam.Length > 2 && Regex.IsMatch(cParam, "^t[a-z][A-Z]"))
			{
				switch (char.ToLowerInvariant(cParam[1])) {
				// An n prefix maps to int, not num. Prefixes other than n, d, t, l, o and u fall
				// through to str.
				case 'n': return "int";
				case 'd': return "date";
				case 't': return "date";
				case 'l': return "flag";
				// Object and u-prefixed parameters are warned about and still typed str.
				case 'o': Warn(Msg.T("w_unpassable", cVerb, cParam)); break;
				case 'u': Warn(Msg.T("w_unpassable", cVerb, cParam)); break;
				}
			}
			return "str";
		}

		// Valida el valor por defecto contra el tipo; si no parsea, avisa.
		private static void CheckDefault(string cVerb, string cName, string cType, string cDefault)
		{
			bool lOk = true;
			long nInt;
			double nNum;
			DateTime dDate;
			// int allows only an optional sign and digits, and num adds an invariant '.' decimal
			// point. A date must be exactly yyyy-MM-dd.
			if (cType == "int") lOk = long.TryParse(cDefault, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out nInt);
			else if (cType == "num") lOk = double.TryParse(cDefault, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out nNum);
			else if (cType == "date") lOk = DateTime.TryParseExact(cDefault, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dDate);
			else if (cType.Contains(",")) // enum: a,b,c
			{
				lOk = false;
				foreach (string cTok in cType.Split(',')) { if (cTok.Trim().Equals(cDefault, StringComparison.OrdinalIgnoreCase)) lOk = true; }
			}
			if (!lOk) Warn(Msg.T("w_bad_default", cVerb, cDefault, cName, cType));
		}

		private static bool ContainsIgnoreCase(List<string> aList, string cText)
		{
			foreach (string cItem in aList) { if (cItem.Equals(cText, StringComparison.OrdinalIgnoreCase)) return true; }
			return false;
		}

		// --- Parseo de una declaracion --------------------------------------
		// "verbo token token ... : help"
		private static bool ParseSpec(StringBuilder oSb, string cMethod, string cSpec, List<string> aVerbs)
		{
			string cVerbPart;
			string cHelp;
			// Splits at the first " : " outside brackets, so "copy --x[a : b] : Copies" keeps "[a
			// : b]" inside the token.
			int iColon = FindOutside(cSpec, " : ");
			if (iColon >= 0)
			{
				cVerbPart = cSpec.Substring(0, iColon).Trim();
				cHelp = cSpec.Substring(iColon + 3).Trim();
			}
			else
			{
				cVerbPart = cSpec.Trim();
				cHelp = "";
			}
			// An empty verb part writes nothing to oSb.
			if (cVerbPart.Length == 0) return false;

			int iSpace = FindOutside(cVerbPart, " ");
			string cVerb;
			if (iSpace >= 0)
			{
				cVerb = cVerbPart.Substring(0, iSpace);
				cVerbPart = cVerbPart.Substring(iSpace + 1).Trim();
			}
			else
			{
				cVerb = cVerbPart;
				cVerbPart = "";
			}

			if (Seen(cVerb, aVerbs)) Warn(Msg.T("w_verb_twice", cVerb.ToLowerInvariant()));

			// The verb comes from the spec and the method field from the routine name, so the two
			// may differ.
			oSb.Append("cmd|" + cVerb.ToLowerInvariant() + "|" + cMethod + "|" + cHelp.Replace("|", "/") + CRLF);

			var aNames = new List<string>(); // publico + alias ya usados en el verbo

			// Tokens are split on single spaces outside brackets; trimming after each split
			// removes extra spaces.
			while (cVerbPart.Length > 0)
			{
				iSpace = FindOutside(cVerbPart, " ");
				string cToken;
				if (iSpace >= 0)
				{
					cToken = cVerbPart.Substring(0, iSpace);
					cVerbPart = cVerbPart.Substring(iSpace + 1).Trim();
				}
				else
				{
					cToken = cVerbPart;
					cVerbPart = "";
				}
				if (cToken.Length == 0) continue;
				ParseToken(oSb, cToken, cVerb, aNames);
			}
			return true;
		}

		// --- Parseo de UN token ----------------------------------------------
		// -alias, --nombre, "--nombre,-alias", <posicional>, [descripcion], :tipo, ! al final = obligatorio.
		// Tipo "flag" = bandera. Un token que no empieza con - ni < se ignora con aviso.
		private static void ParseToken(StringBuilder oSb, string cToken, string cVerb, List<string> aNames)
		{
			// Example: "--from,-f:str![Source file]" becomes "opt|from|str|1|Source file|f", and
			// "<dest>" becomes "pos|dest|str|0|".
			string cRest = cToken.Trim();
			string cDesc = "";

			if (!cRest.StartsWith("-") && !cRest.StartsWith("<"))
			{
				Warn(Msg.T("w_token_ignored", cRest));
				return;
			}
			// An unclosed '<' is only warned about; the token is still parsed as positional.
			if (cRest.StartsWith("<") && !cRest.Contains(">")) Warn(Msg.T("w_positional_open", cRest));

			// descripcion entre corchetes: "--flag[texto]"
			int iOpen = cRest.IndexOf("[");
			// The description runs from the first '[' to the last ']', and that span is cut out of
			// the token.
			if (iOpen >= 0)
			{
				int iClose = cRest.LastIndexOf("]");
				if (iClose > iOpen)
				{
					cDesc = cRest.Substring(iOpen + 1, iClose - iOpen - 1).Trim();
					cRest = (cRest.Substring(0, iOpen) + cRest.Substring(iClose + 1)).Trim();
				}
			}
			cDesc = cDesc.Replace("|", "/");

			bool lPositional = false;
			if (cRest.StartsWith("<"))
			{
				lPositional = true;
				cRest = cRest.Replace("<", "").Replace(">", "");
			}
			if (cRest.Length == 0) return;

			string cRequired = "0";
			// '!' must be the last character once the description is removed. "--from!:str" is not
			// required, and its name becomes "from!".
			if (cRest.EndsWith("!"))
			{
				cRequired = "1";
				cRest = cRest.Substring(0, cRest.Length - 1);
			}

			string cRaw;
			string cType = "str";
			int iColonType = cRest.IndexOf(":");
			if (iColonType >= 0)
			{
				cRaw = cRest.Substring(0, iColonType);
				cType = cRest.Substring(iColonType + 1);
			}
			else cRaw = cRest;

			// --nombre es el publico, -alias el corto; separados por coma, en cualquier orden.
			string cPublic = "";
			string cAlias = "";
			while (cRaw.Length > 0)
			{
				int iComma = cRaw.IndexOf(",");
				string cFlag;
				if (iComma >= 0)
				{
					cFlag = cRaw.Substring(0, iComma).Trim();
					cRaw = cRaw.Substring(iComma + 1).Trim();
				}
				else
				{
					cFlag = cRaw.Trim();
					cRaw = "";
				}
				if (cFlag.Length == 0) continue;
				string cName = StripLead(cFlag);
				if (cFlag.StartsWith("--")) cPublic = cName;
				else if (lPositional) cPublic = cName; // <nombre> = nombre publico
				else cAlias = cName;
			}
			if (cPublic.Length == 0)
			{
				// A token with a single short name such as "-v" uses it as the public name with no
				// alias.
				cPublic = cAlias; // un solo nombre -x: es el publico
				cAlias = "";
			}
			if (cPublic.Length == 0) return; // nada que hacer

			if (Seen(cPublic, aNames)) Warn(Msg.T("w_name_twice", cVerb.ToLowerInvariant(), cPublic.ToLowerInvariant()));
			if (cAlias.Length > 0)
			{
				if (Seen(cAlias, aNames)) Warn(Msg.T("w_name_twice", cVerb.ToLowerInvariant(), cAlias.ToLowerInvariant()));
			}

			cType = cType.Replace("|", ","); // lista de valores: | en la firma, , en el schema
			// The type test ignores case; flag lines carry no type, required field or default.
			if (cType.ToLowerInvariant() == "flag")
				oSb.Append("flg|" + cPublic.ToLowerInvariant() + "|" + cDesc + "|" + cAlias.ToLowerInvariant() + CRLF);
			else if (lPositional)
				oSb.Append("pos|" + cPublic.ToLowerInvariant() + "|" + cType.ToLowerInvariant() + "|" + cRequired + "|" + cDesc + CRLF);
			else
				oSb.Append("opt|" + cPublic.ToLowerInvariant() + "|" + cType.ToLowerInvariant() + "|" + cRequired + "|" + cDesc + "|" + cAlias.ToLowerInvariant() + CRLF);
		}

		// Comparacion sin distinguir mayusculas; agrega el nombre si no estaba. Devuelve si ya estaba.
		private static bool Seen(string cName, List<string> aNames)
		{
			// Null lists and empty names are never recorded and return false; stored names are
			// lowercase.
			if (aNames == null || string.IsNullOrEmpty(cName)) return false;
			string cLow = cName.ToLowerInvariant();
			if (aNames.Contains(cLow)) return true;
			aNames.Add(cLow);
			return false;
		}

		// Busca un separador ignorando lo que va entre []
		private static int FindOutside(string cText, string cNeedle)
		{
			// Brackets nest by depth. An unmatched ']' at depth 0 is ignored, and bracket
			// characters themselves are never tested as the separator.
			int nDepth = 0;
			for (int i = 0; i < cText.Length; i++)
			{
				string cChar = cText.Substring(i, 1);
				if (cChar == "[") nDepth++;
				else if (cChar == "]") { if (nDepth > 0) nDepth--; }
				else if (nDepth == 0 && i + cNeedle.Length <= cText.Length && cText.Substring(i, cNeedle.Length) == cNeedle) return i;
			}
			return -1;
		}

		private static void Warn(string cText)
		{
			if (_warnings != null) _warnings.Add(cText);
		}

		// Avisos de la ultima extraccion (indice base 1).
		public static int WarningCount()
		{
			return (_warnings == null) ? 0 : _warnings.Count;
		}

		public static string WarningAt(int nIndex)
		{
			// The index is 1-based; anything outside 1..count returns "".
			if (_warnings == null || nIndex < 1 || nIndex > _warnings.Count) return "";
			return _warnings[nIndex - 1];
		}

		private static string StripLead(string cText)
		{
			// Removes every leading '-': "--name" gives "name".
			string cOut = cText;
			while (cOut.StartsWith("-")) cOut = cOut.Substring(1);
			return cOut;
		}
	}

	// Una nota @param: la firma da el nombre, la nota da lo que falta.
	internal class SigNote
	{
		/// <summary>
		/// The name as written in the note, matched case-insensitively against signature parameter
		/// names.
		/// </summary>
		public string Param { get; set; }
		public string PubName { get; set; }     // "<nombre>" o "--nombre"
		public string Alias { get; set; }       // "-alias"
		public string TypeName { get; set; }    // ":tipo"; | pasa a ,
		public bool Optional { get; set; }      // "="
		public string DefaultValue { get; set; }
		public bool Positional { get; set; }    // "<nombre>"
		public string Desc { get; set; }

		/// <summary>
		/// Every string starts as "" so callers can test Length without null checks.
		/// </summary>
		public SigNote() { Param = ""; PubName = ""; Alias = ""; TypeName = ""; DefaultValue = ""; Desc = ""; }
	}
}
