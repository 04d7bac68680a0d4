using System;
using System.Collections.Generic;
using System.Globalization;

namespace FoxCli.Host
{
   /// <summary>
   /// Argumentos de la linea de comandos del programa: se interpretan
   /// contra el schema del comando cuando el primer argumento casa con un
   /// verbo, y de forma heuristica en otro caso.
   /// </summary>
   [System.Runtime.InteropServices.ComVisible(true)]
   [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
   public class ArgsBridge
   {
      Dictionary<string, string> _named;
      Dictionary<string, object> _typed;
      List<string> _flags;
      List<string> _positional;
      List<string> _errors;
      string[] _raw;
      CommandSchema _schema;
      CommandSpec _cmd;
      bool[] _claimed;

      public ArgsBridge(string[] args, CommandSchema oSchema)
      {
         _raw = args;
         _named = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
         _typed = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
         _flags = new List<string>();
         _positional = new List<string>();
         _errors = new List<string>();
         _schema = oSchema;
         _cmd = null;
         // At least one slot, so that an empty argument list still gets an array.
         _claimed = new bool[Math.Max(1, args.Length)];

         // Un guion-guion antes del comando es un error
         if (args.Length > 0 && String.Equals(args[0], "--", StringComparison.Ordinal))
            _errors.Add(Msg.T("dashdash_before"));

         // El schema solo mira el primer argumento para buscar el comando
         if (_schema != null && !_schema.IsEmpty && args.Length > 0
             && !args[0].StartsWith("-"))
            _cmd = _schema.FindCommand(args[0]);

         if (_cmd != null)
            ParseWithSchema(args);
         else
            ParseHeuristic(args);
      }

      void ParseWithSchema(string[] args)
      {
         int i = 0;
         while (i < args.Length)
         {
            string a = args[i];
            if (String.Equals(a, "--", StringComparison.Ordinal))
            {
               Claim(i);
               i++;
               while (i < args.Length)
               {
                  Claim(i);
                  _positional.Add(args[i]);
                  i++;
               }
               break;
            }
            if (!a.StartsWith("-"))
            {
               // The command word itself is added first and stays at index 0. It is never claimed,
               // because claiming starts at nPos 1.
               _positional.Add(a);
               // La ayuda nunca se reclama como valor posicional
               if (!Compartido.IsHelpToken(a))
               {
                  int nPos = _positional.Count - 1;
                  // A positional is claimed only up to the declared count, or without limit when
                  // the last one is variadic; extra ones stay unclaimed for the host.
                  if (nPos >= 1 && (nPos <= _cmd.Positionals.Count || UltimoPosicionalVariadico()))
                     Claim(i);
               }
               i++;
               continue;
            }

            // La forma larga es guion-guion, y lo que anda por guion normal
            // son las cortas (-s)
            string cName = a.TrimStart('-');
            string cInline = null;
            int nEq = cName.IndexOf('=');
            if (nEq >= 0)
            {
               cInline = cName.Substring(nEq + 1);
               cName = cName.Substring(0, nEq);
            }

            ArgSpec oOpt = _cmd.FindOption(cName);
            if (oOpt == null)
            {
               // '--format' es del host (ver OutputFormat): el token y su
               // valor se reclaman para que no queden sobrando
               if (a.StartsWith("--") && String.Equals(cName, "format", StringComparison.OrdinalIgnoreCase))
               {
                  i++;
                  // With "--format=x" the value is inside the token, so the next token is not
                  // taken.
                  if (nEq < 0 && i < args.Length) { Claim(i); i++; }
                  continue;
               }
               // Varias cortas pegadas (-sc): se despachan una a una
               if (a.StartsWith("-") && !a.StartsWith("--") && a.Length > 2
                   && !a.Contains("="))
               {
                  // TryBundle returns the extra tokens it used, 0 or 1, and the +1 covers the
                  // bundle token itself.
                  i += TryBundle(a, args, i) + 1;
                  continue;
               }
               // The option is reported as typed by the user, with any '=value' removed.
               _errors.Add(Msg.T("unknown_option", args[i].Split('=')[0], SuggestFor(cName)));
               i++;
               continue;
            }

            if (oOpt.IsFlag)
            {
               if (cInline != null)
               {
                  _errors.Add(Msg.T("flag_no_value", oOpt.Name, cInline));
                  i++;
               }
               else
               {
                  // Una bandera nunca lleva valor: un literal booleano
                  // detras es un error de sintaxis y se consume con ella
                  if (i + 1 < args.Length && IsBooleanLiteral(args[i + 1]))
                  {
                     _errors.Add(Msg.T("flag_no_value", oOpt.Name, args[i + 1]));
                     i += 2;
                  }
                  else
                  {
                     _flags.Add(oOpt.Name.ToLowerInvariant());
                     _typed[oOpt.Name] = true;
                     i++;
                  }
               }
               continue;
            }

            if (cInline == null)
            {
               if (i + 1 < args.Length)
               {
                  // The next token is taken as the value even when it starts with a dash, so
                  // "--out -x" sets out to "-x".
                  cInline = args[i + 1];
                  Claim(i + 1);
                  i++;
               }
               else
               {
                  _errors.Add(Msg.T("option_needs_value", oOpt.Name));
                  i++;
                  continue;
               }
            }
            // The raw text is kept even when conversion fails, so Has and Get still see the
            // option.
            _named[oOpt.Name] = cInline;
            StoreTyped(oOpt, cInline);
            i++;
         }
         ValidateRequired();
      }

      /// <summary>
      /// Trozo a trozo de un token con varias cortas pegadas ('-sc' o
      /// '-cH'), donde la primera que lleva valor lo toma del resto del
      /// token o del siguiente. Devuelve cuantos tokens extra consumio.
      /// </summary>
      int TryBundle(string cArg, string[] args, int nIndex)
      {
         // Letters are read left to right. The first option that needs a value takes the rest of
         // the token, or the next token, and ends the bundle. Example: "-cH8" gives c the value
         // "H8" when c takes a value.
         string cBody = cArg.Substring(1);
         int nConsumed = 0;
         string cLastFlag = "";
         for (int k = 0; k < cBody.Length; k++)
         {
            string cLetter = cBody.Substring(k, 1);
            ArgSpec oOpt = _cmd.FindOption(cLetter);
            if (oOpt == null)
            {
               _errors.Add(Msg.T("unknown_short", cLetter, cArg));
               // Flags before the unknown letter stay set.
               return nConsumed;
            }
            if (oOpt.IsFlag)
            {
               _flags.Add(oOpt.Name.ToLowerInvariant());
               _typed[oOpt.Name] = true;
               cLastFlag = oOpt.Name;
               continue;
            }
            string cInline;
            if (k < cBody.Length - 1)
               cInline = cBody.Substring(k + 1);
            else if (nIndex + 1 < args.Length)
            {
               cInline = args[nIndex + 1];
               Claim(nIndex + 1);
               nConsumed = 1;
            }
            else
            {
               _errors.Add(Msg.T("short_needs_value", cLetter));
               return nConsumed;
            }
            _named[oOpt.Name] = cInline;
            StoreTyped(oOpt, cInline);
            return nConsumed;
         }
         // A stray true or false after a bundle that ends in a flag is consumed as one extra token
         // and reported.
         if (cLastFlag.Length > 0 && nIndex + 1 < args.Length && IsBooleanLiteral(args[nIndex + 1]))
         {
            // This message is built in place and is not looked up through Msg.T.
            _errors.Add("'--" + cLastFlag + "' es un flag y no lleva valor ('" + args[nIndex + 1] + "')");
            return 1;
         }
         return nConsumed;
      }

      void StoreTyped(ArgSpec oSpec, string cVal)
      {
         object oVal = TypedValue(oSpec, cVal, "--" + oSpec.Name);
         if (oVal == null)
            return;
         _typed[oSpec.Name] = oVal;
         // Los enum se guardan con su forma canonica
         if (String.Equals(oSpec.TypeName, "enum", StringComparison.OrdinalIgnoreCase))
            _named[oSpec.Name] = (string)oVal;
      }

      /// <summary>
      /// El valor ya convertido segun el tipo del schema (int, num, date,
      /// enum), y null cuando el literal no casa, dejando el error anotado.
      /// </summary>
      object TypedValue(ArgSpec oSpec, string cVal, string cLabel)
      {
         double nVal;
         switch (oSpec.TypeName)
         {
            case "int":
               long nInt;
               // Integers are returned as double, so that int and num look the same to AsNumber,
               // Dump and the signature. Past 2^53 the value loses precision.
               if (Int64.TryParse(cVal, NumberStyles.Integer, CultureInfo.InvariantCulture, out nInt))
                  return (double)nInt;
               // A value that is a valid number but not an integer, such as "2.5", gets a more
               // specific message than text that is not a number at all.
               if (Double.TryParse(cVal, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out nVal))
                  _errors.Add(Msg.T("not_integer", cLabel, cVal));
               else
                  _errors.Add(Msg.T("not_number", cLabel, cVal));
               break;
            case "num":
               // Thousands separators and exponents are rejected. Example: "1,000" and "1e3" are
               // not numbers here.
               if (Double.TryParse(cVal, NumberStyles.AllowLeadingWhite | NumberStyles.AllowTrailingWhite | NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out nVal))
                  return nVal;
               _errors.Add(Msg.T("not_number", cLabel, cVal));
               break;
            case "date":
               DateTime dVal;
               // The formats are exact, so "2024-3-5" fails here; SugerenciaFecha then proposes a
               // padded or reordered form.
               if (DateTime.TryParseExact(cVal, FormatosFecha(), CultureInfo.InvariantCulture, DateTimeStyles.None, out dVal))
                  return dVal;
               _errors.Add(Msg.T("not_date", cLabel, cVal, SugerenciaFecha(cVal)));
               break;
            case "enum":
               string cCanon = EnumCanonical(oSpec, cVal);
               if (cCanon != null)
                  return cCanon;
               _errors.Add(Msg.T("not_in_enum", cLabel, cVal, String.Join(", ", oSpec.EnumValues.ToArray())));
               break;
            // Unknown type names, and a null one, leave the text unchanged.
            default:
               return cVal;
         }
         return null;
      }

      string EnumCanonical(ArgSpec oSpec, string cVal)
      {
         foreach (string cV in oSpec.EnumValues)
            if (String.Equals(cV, cVal, StringComparison.OrdinalIgnoreCase))
               return cV;
         return null;
      }

      void ValidateRequired()
      {
         foreach (ArgSpec oOpt in _cmd.Options)
            if (oOpt.Required && !_named.ContainsKey(oOpt.Name))
               _errors.Add(Msg.T("missing_required", oOpt.Name));

         // Example: 1 given and 2 required gives -1, which reports missing positionals.
         int nMinPos = PositionalCount();
         foreach (ArgSpec oPos in _cmd.Positionals)
            if (oPos.Required)
               nMinPos--;
         if (nMinPos < 0)
            _errors.Add(Msg.T("missing_positionals", _cmd.Verb));

         // Posicionales sobrantes, salvo que el ultimo sea variadico
         int nLastPos = PositionalCount();
         int nMaxPos = _cmd.Positionals.Count;
         if (nLastPos > nMaxPos && !UltimoPosicionalVariadico())
         {
            string cList = "";
            for (int k = nMaxPos + 1; k <= nLastPos; k++)
            {
               if (cList.Length > 0) cList += ", ";
               cList += "'" + Positional(k) + "'";
            }
            // The wording of the message changes for zero, one, or several accepted positionals.
            string cTakes = nMaxPos == 0
               ? Msg.T("takes_none")
               : (nMaxPos == 1 ? Msg.T("takes_one") : Msg.T("takes_n", nMaxPos));
            _errors.Add(nLastPos - nMaxPos == 1
               ? Msg.T("extra_one", cList, _cmd.Verb, cTakes)
               : Msg.T("extra_many", cList, _cmd.Verb, cTakes));
         }

         // Solo si no hubo errores se convierten los posicionales a su tipo
         if (_errors.Count == 0)
            for (int n = 1; n <= nMaxPos; n++)
               if (n <= nLastPos)
               {
                  ArgSpec oPos = _cmd.Positionals[n - 1];
                  object oVal = TypedValue(oPos, Positional(n), "<" + oPos.Name + ">");
                  if (oVal != null)
                  {
                     _typed[oPos.Name] = oVal;
                     if (String.Equals(oPos.TypeName, "enum", StringComparison.OrdinalIgnoreCase))
                        _positional[n - 1 + PositionalOffset()] = (string)oVal;
                     // This takes the value after enum canonicalisation, since the list was just
                     // updated.
                     _named[oPos.Name] = Positional(n);
                  }
               }
      }

      /// <summary>
      /// Si el ultimo posicional del comando termina en "...", se toma
      /// del resto de la linea
      /// </summary>
      bool UltimoPosicionalVariadico()
      {
         if (_cmd == null || _cmd.Positionals.Count == 0)
            return false;
         // The variadic marker is part of the name itself, so the typed value is stored under the
         // name including "...".
         return _cmd.Positionals[_cmd.Positionals.Count - 1].Name.EndsWith("...");
      }

      /// <summary>
      /// Literales booleanos: true o false, sin distinguir mayusculas
      /// </summary>
      bool IsBooleanLiteral(string cVal)
      {
         if (String.Equals(cVal, "true", StringComparison.OrdinalIgnoreCase)) return true;
         if (String.Equals(cVal, "false", StringComparison.OrdinalIgnoreCase)) return true;
         return false;
      }

      /// <summary>
      /// Sale de la tabla de opciones del comando, no de una lista fija
      /// aqui
      /// </summary>
      string SuggestFor(string cName)
      {
         string cBest = "";
         int nBest = 999;
         foreach (ArgSpec oOpt in _cmd.Options)
         {
            int nD = Distance(cName.ToLowerInvariant(), oOpt.Name.ToLowerInvariant());
            if (nD < nBest)
            {
               nBest = nD;
               cBest = oOpt.Name;
            }
         }
         // A partir de 3 el parecido ya no sirve de sugerencia
         return nBest <= 2 && cBest.Length > 0 ? Msg.T("did_you_mean", cBest) : "";
      }

      static int Distance(string a, string b)
      {
         int[,] d = new int[a.Length + 1, b.Length + 1];
         for (int i = 0; i <= a.Length; i++)
            d[i, 0] = i;
         for (int j = 0; j <= b.Length; j++)
            d[0, j] = j;
         for (int i = 1; i <= a.Length; i++)
            for (int j = 1; j <= b.Length; j++)
            {
               int nCost = a[i - 1] == b[j - 1] ? 0 : 1;
               // This is the Levenshtein edit distance, where insertion, deletion and substitution
               // each cost 1.
               d[i, j] = Math.Min(Math.Min(d[i - 1, j] + 1, d[i, j - 1] + 1), d[i - 1, j - 1] + nCost);
            }
         return d[a.Length, b.Length];
      }

      void ParseHeuristic(string[] args)
      {
         int i = 0;
         while (i < args.Length)
         {
            string a = args[i];
            if (String.Equals(a, "--", StringComparison.Ordinal))
            {
               Claim(i);
               i++;
               while (i < args.Length)
               {
                  Claim(i);
                  _positional.Add(args[i]);
                  i++;
               }
               break;
            }
            // A lone "-" is kept as a positional, since it is often used to mean stdin.
            if (a.StartsWith("--") || (a.StartsWith("-") && a.Length > 1))
            {
               string cName = a.TrimStart('-');
               int nEq = cName.IndexOf('=');
               if (nEq >= 0)
                  _named[cName.Substring(0, nEq)] = cName.Substring(nEq + 1);
               else
               {
                  string cNext = (i + 1 < args.Length) ? args[i + 1] : "";
                  // A named option with a following value is also recorded as a flag, so
                  // Flag(name) is true for "--x v" here, unlike in the schema path.
                  if (cNext != "" && !cNext.StartsWith("-"))
                  {
                     _named[cName] = cNext;
                     _flags.Add(cName.ToLowerInvariant());
                     Claim(i + 1);
                     i++;
                  }
                  else
                     _flags.Add(cName.ToLowerInvariant());
               }
            }
            else
               _positional.Add(a);
            i++;
         }
      }

      void Claim(int nIndex)
      {
         // Indices outside the range are ignored, which covers the single dummy slot used when
         // args is empty.
         if (nIndex >= 0 && nIndex < _claimed.Length)
            _claimed[nIndex] = true;
      }

      /// <summary>
      /// Si el token de la posicion indicada quedo reclamado por el comando
      /// </summary>
      internal bool LineClaims(int nIndex)
      {
         // Bounds are checked against _raw, because _claimed has one extra slot when there are no
         // arguments.
         if (nIndex < 0 || nIndex >= _raw.Length)
            return false;
         return _claimed[nIndex];
      }

      /// <summary>
      /// Si faltan posicionales respecto a los que declara el comando
      /// </summary>
      internal bool MissingPositionals()
      {
         if (_cmd == null) return false;
         return PositionalCount() < _cmd.Positionals.Count;
      }

      /// <summary>
      /// Si el host puede quedarse el token: ni lo reclamo el comando ni
      /// es una opcion suya
      /// </summary>
      internal bool CanHostClaim(int nIndex)
      {
         // A token is open to the host only when the command has not claimed it. A value that
         // looks like an option name of the command is still refused.
         if (LineClaims(nIndex))
            return false;
         if (nIndex < 0 || nIndex >= _raw.Length)
            return false;
         if (_cmd == null)
            return true;
         string cName = _raw[nIndex].TrimStart('-');
         int nEq = cName.IndexOf('=');
         if (nEq >= 0)
            cName = cName.Substring(0, nEq);
         return _cmd.FindOption(cName) == null;
      }

      public string Get(string cName, string cDefault = "")
      {
         string cVal;
         return _named.TryGetValue(cName, out cVal) ? cVal : cDefault;
      }

      /// <summary>
      /// El valor con su tipo -lo que ya pasa la conversion del schema-:
      /// DBNull cuando no se indico.
      /// </summary>
      public object Value(string cName)
      {
         object oVal;
         return _typed.TryGetValue(cName, out oVal) ? oVal : DBNull.Value;
      }

      public double AsNumber(string cName, double nDefault = 0)
      {
         object oVal;
         if (_typed.TryGetValue(cName, out oVal) && oVal is double)
            return (double)oVal;
         return nDefault;
      }

      /// <summary>
      /// DBNull si no se indico o no era una fecha
      /// </summary>
      public object AsDate(string cName)
      {
         object oVal;
         if (_typed.TryGetValue(cName, out oVal) && oVal is DateTime)
            return oVal;
         return DBNull.Value;
      }

      public bool Has(string cName)
      {
         return _named.ContainsKey(cName);
      }

      public bool Flag(string cName)
      {
         return _flags.Contains(cName.ToLowerInvariant());
      }

      /// <summary>
      /// Con schema, la posicion 0 guarda el nombre del comando,
      /// así que con _cmd hay que correr los índices.
      /// </summary>
      int PositionalOffset() { return _cmd != null ? 1 : 0; }

      /// <summary>
      /// Argumento posicional por número, desde 1: lo que hay después del
      /// comando en la línea de comandos.
      /// </summary>
      public string Positional(int nIndex)
      {
         if (nIndex < 1) return "";
         int nReal = nIndex - 1 + PositionalOffset();
         if (nReal >= _positional.Count) return "";
         return _positional[nReal];
      }

      /// <summary>
      /// Cuántos posicionales hay de verdad, excluyendo el comando del
      /// schema (que _positional también guarda en posición 0).
      /// </summary>
      public int PositionalCount()
      {
         // The offset subtracts the command word, so this never goes below zero.
         int nCount = _positional.Count - PositionalOffset();
         return nCount < 0 ? 0 : nCount;
      }

      /// <summary>
      /// With a schema this is the verb as typed; in heuristic mode it is simply the first
      /// positional.
      /// </summary>
      public string Command() { return _positional.Count > 0 ? _positional[0] : ""; }

      public int RawCount() { return _raw.Length; }

      public string Raw(int nIndex)
      {
         if (nIndex < 1 || nIndex > _raw.Length) return "";
         return _raw[nIndex - 1];
      }

      // --- Errores detectados al interpretar la linea ---

      public bool HasErrors() { return _errors.Count > 0; }

      public int ErrorCount() { return _errors.Count; }

      public string ErrorAt(int nIndex)
      {
         if (nIndex < 1 || nIndex > _errors.Count) return "";
         return _errors[nIndex - 1];
      }

      /// <summary>
      /// Los valores en el orden de la firma del comando
      /// (CommandSpec.Signature): bool para una bandera, el valor ya
      /// convertido para opciones y posicionales, su valor por defecto
      /// cuando no se indicaron y false si no hay nada.
      /// </summary>
      internal object[] SignatureValues(CommandSpec oCmd)
      {
         object[] aVal = new object[oCmd.Signature.Count];
         int i = 0;
         // The list is walked in signature order; each name is looked up among the options first,
         // then among the positionals.
         while (i <= oCmd.Signature.Count - 1)
         {
            string cName = oCmd.Signature[i];
            object oVal = null;
            ArgSpec oOpt = oCmd.FindOption(cName);
            if (oOpt != null)
            {
               if (oOpt.IsFlag)
                  oVal = Flag(oOpt.Name);
               else if (_typed.ContainsKey(oOpt.Name))
                  oVal = _typed[oOpt.Name];
               else if (_named.ContainsKey(oOpt.Name))
                  oVal = _named[oOpt.Name];
            }
            else
            {
               oOpt = oCmd.FindPositional(cName);
               if (oOpt != null)
               {
                  int nPos = oCmd.Positionals.IndexOf(oOpt) + 1;
                  if (_typed.ContainsKey(oOpt.Name))
                     oVal = _typed[oOpt.Name];
                  else if (nPos <= PositionalCount())
                     oVal = Positional(nPos);
               }
            }
            // A flag never reaches this point, because Flag always gives a bool.
            if (oVal == null && oOpt != null && oOpt.DefaultValue.Length > 0)
            {
               // El valor por defecto se convierte a su tipo; si no
               // convierte, es un fallo del schema
               oVal = TypedValue(oOpt, oOpt.DefaultValue, "--" + oOpt.Name + " =");
               if (oVal == null)
                  throw new Exception(Msg.T("bad_default", oOpt.Name, _errors[_errors.Count - 1]));
            }
            if (oVal == null)
               oVal = false;
            aVal[i] = oVal;
            i++;
         }
         return aVal;
      }

      public bool IsSchemaDriven() { return _cmd != null; }
      public string MatchedCommand() { return _cmd != null ? _cmd.Verb : ""; }

      /// <summary>
      /// Todo lo interpretado, una entrada por linea con sus campos
      /// separados por |
      /// </summary>
      public string Dump()
      {
         System.Text.StringBuilder b = new System.Text.StringBuilder();
         b.AppendLine("cmd|" + Esc(Command()));
         b.AppendLine("mat|" + Esc(MatchedCommand()));
         if (IsSchemaDriven()) b.AppendLine("sch|1"); else b.AppendLine("sch|0");
         foreach (KeyValuePair<string, string> kv in _named)
            b.AppendLine("opt|" + Esc(kv.Key) + "|" + Esc(kv.Value));
         foreach (KeyValuePair<string, object> kv in _typed)
         {
            object oVal = kv.Value;
            // Only double and DateTime get extra lines; enum and plain strings already appear as
            // opt lines.
            if (oVal is double)
            {
               double nVal = (double)oVal;
               b.AppendLine("num|" + Esc(kv.Key) + "|" + nVal.ToString("R", CultureInfo.InvariantCulture));
            }
            if (oVal is DateTime)
            {
               DateTime dVal = (DateTime)oVal;
               b.AppendLine("dat|" + Esc(kv.Key) + "|" + FechaIso(dVal));
            }
         }
         foreach (string cFlag in _flags)
            b.AppendLine("flg|" + Esc(cFlag));
         for (int i = 1; i <= PositionalCount(); i++)
            b.AppendLine("pos|" + i.ToString() + "|" + Esc(Positional(i)));
         for (int i = 1; i <= RawCount(); i++)
            b.AppendLine("raw|" + i.ToString() + "|" + Esc(Raw(i)));
         for (int i = 1; i <= ErrorCount(); i++)
            b.AppendLine("err|" + Esc(ErrorAt(i)));
         // Signature values are written only when there are no errors and the command is signed;
         // the type letters are L bool, N number, T date, C text.
         if (_cmd != null && _cmd.IsSigned && ErrorCount() == 0)
         {
            b.AppendLine("met|" + Esc(_cmd.Method));
            try
            {
               int nSV = 0;
               foreach (object oVal in SignatureValues(_cmd))
               {
                  nSV++;
                  if (oVal is bool)
                     b.AppendLine("sva|" + nSV.ToString() + "|L|" + ((bool)oVal ? "1" : "0"));
                  else if (oVal is double)
                     b.AppendLine("sva|" + nSV.ToString() + "|N|" + ((double)oVal).ToString("R", CultureInfo.InvariantCulture));
                  else if (oVal is DateTime)
                     b.AppendLine("sva|" + nSV.ToString() + "|T|" + FechaIso((DateTime)oVal));
                  else
                     b.AppendLine("sva|" + nSV.ToString() + "|C|" + Esc(oVal.ToString()));
               }
            }
            catch (Exception e)
            {
               b.AppendLine("fat|" + Esc(e.Message));
            }
         }
         return b.ToString();
      }

      /// <summary>
      /// Formatos de fecha admitidos: AAAA-MM-DD, con hora opcional
      /// separada por T o por espacio.
      /// </summary>
      internal static string[] FormatosFecha()
      {
         return new string[] {
            "yyyy-MM-dd", "yyyy-MM-dd'T'HH:mm", "yyyy-MM-dd'T'HH:mm:ss",
            "yyyy-MM-dd HH:mm", "yyyy-MM-dd HH:mm:ss"
         };
      }

      /// <summary>
      /// Sugerencia para una fecha mal escrita: AAAA-DD-MM con dia y mes
      /// cambiados, o DD/MM/AAAA y MM/DD/AAAA cuando solo una lectura es
      /// valida (o ambas coinciden). Vacia si no hay sugerencia clara.
      /// </summary>
      internal static string SugerenciaFecha(string cVal)
      {
         string[] aYMD = cVal.Split('-');
         // Example: "2024-31-12" suggests "2024-12-31". Days and months are padded, and a date
         // that only lacks its zeros keeps its order, so "2024-3-5" suggests "2024-03-05".
         if (aYMD.Length == 3 && aYMD[0].Length == 4 && aYMD[2].Length <= 2)
         {
            string cP = aYMD[0] + "-" + aYMD[1].PadLeft(2, '0') + "-" + aYMD[2].PadLeft(2, '0');
            if (EsFecha(cP)) return Msg.T("try_date", cP);
            string cJ = aYMD[0] + "-" + aYMD[2].PadLeft(2, '0') + "-" + aYMD[1].PadLeft(2, '0');
            return EsFecha(cJ) ? Msg.T("try_date", cJ) : "";
         }
         aYMD = cVal.Split('/');
         if (aYMD.Length == 3 && aYMD[2].Length == 4 && aYMD[0].Length <= 2 && aYMD[1].Length <= 2)
         {
            string cJ = aYMD[2] + "-" + aYMD[1].PadLeft(2, '0') + "-" + aYMD[0].PadLeft(2, '0');
            string cM = aYMD[2] + "-" + aYMD[0].PadLeft(2, '0') + "-" + aYMD[1].PadLeft(2, '0');
            bool lJ = EsFecha(cJ), lM = EsFecha(cM);
            // With "03/04/2024" both readings are valid and differ, so nothing is suggested; with
            // "13/04/2024" only the day-first reading works.
            if (lJ && (!lM || cJ == cM)) return Msg.T("try_date", cJ);
            if (lM && !lJ) return Msg.T("try_date", cM);
         }
         return "";
      }

      internal static bool EsFecha(string cVal)
      {
         DateTime dVal;
         return DateTime.TryParseExact(cVal, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out dVal);
      }

      /// <summary>
      /// Fecha en ISO: sin hora si es medianoche, con hora en otro caso
      /// </summary>
      internal static string FechaIso(DateTime dValue)
      {
         return dValue.TimeOfDay == TimeSpan.Zero
            ? dValue.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
            : dValue.ToString("yyyy-MM-dd'T'HH:mm:ss", CultureInfo.InvariantCulture);
      }

      // Escapa backslash, pipe, retorno de carro y salto de línea: la
      // serialización entera viaja en un solo string con los pipe como
      // separadores
      internal static string Esc(string cText)
      {
         if (cText == null) return "";
         string c = cText;
         // Backslash has to be doubled first, or the backslashes added for the other escapes would
         // be doubled as well.
         c = c.Replace("\\", "\\\\");
         c = c.Replace("|", "\\|");
         c = c.Replace("\r", "\\r");
         c = c.Replace("\n", "\\n");
         return c;
      }
   }
}
