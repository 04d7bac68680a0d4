using System;
using System.IO;
using System.Text;

namespace FoxCli.Host
{
   /// <summary>
   /// Objeto de consola para el codigo generado de los comandos.
   /// Dos modos: real, contra la consola del proceso, y captura, contra
   /// los TextWriter/TextReader que se le pasan, que es por donde se
   /// observa la salida sin consola de verdad.
   /// </summary>
   [System.Runtime.InteropServices.ComVisible(true)]
   [System.Runtime.InteropServices.ClassInterface(System.Runtime.InteropServices.ClassInterfaceType.AutoDual)]
   public class ConsoleBridge
   {
      /// <summary>
      /// Static because OnCancel is a static handler: a Ctrl+C marks every bridge in the process as
      /// cancelled, and nothing here ever clears it.
      /// </summary>
      static bool _cancelled;
      bool _eof;
      int _exitCode;
      string _format;
      bool _captura;
      TextWriter _salida;
      TextWriter _error;
      TextReader _entrada;
      bool _avisado;

      public ConsoleBridge()
      {
         _eof = false;
         _exitCode = 0;
         _format = "table";
         _captura = false;
         _avisado = false;
      }

      /// <summary>
      /// The capture constructor does not check its arguments; a null writer fails only when
      /// something is written to it, while a null reader is handled by ReadLine.
      /// </summary>
      public ConsoleBridge(TextWriter salida, TextWriter error, TextReader entrada) : this()
      {
         _captura = true;
         _salida = salida;
         _error = error;
         _entrada = entrada;
      }

      // El destino se resuelve en el momento de escribir, y no se guarda:
      // asi se sigue cualquier Console.SetOut que se haga despues.
      TextWriter Salida() { return _captura ? _salida : Console.Out; }
      TextWriter Errores() { return _captura ? _error : Console.Error; }

      // En modo captura sin entrada se avisa una sola vez.
      void AvisaSinEntrada()
      {
         if (!_avisado)
         {
            _avisado = true;
            // In capture mode this writes to the error writer given to the constructor, so that
            // writer must not be null.
            _error.WriteLine(Msg.T("mcp_no_stdin"));
         }
      }

      // Ctrl+C se atrapa y se marca como cancelado para que el programa
      // pueda terminar limpio
      public static void OnCancel(object sender, ConsoleCancelEventArgs e)
      {
         _cancelled = true;
         // Setting Cancel keeps the process alive; the running code has to poll IsCancelled and
         // finish on its own.
         e.Cancel = true;
      }

      public void Write(object oValue = null) { Salida().Write(Texto(oValue)); }
      public void WriteLine(object oValue = null) { Salida().WriteLine(Texto(oValue)); }
      public void Error(object oValue = null) { Errores().WriteLine(Texto(oValue)); }

      // Texto de un valor tal como lo escribiria FoxPro: .NULL., .T./.F.,
      // fechas ISO y numeros en cultura invariante
      internal static string Texto(object oValue)
      {
         // Missing is what COM passes for an omitted optional argument, so it prints as nothing.
         if (oValue == null || oValue is System.Reflection.Missing) return "";
         if (oValue is System.DBNull) return ".NULL.";
         if (oValue is string) return (string)oValue;
         if (oValue is bool) return (bool)oValue ? ".T." : ".F.";
         if (oValue is DateTime)
         {
            DateTime d = (DateTime)oValue;
            // Example: 2024-03-05 00:00 prints "2024-03-05", and 2024-03-05 14:30 prints
            // "2024-03-05T14:30:00". Milliseconds are dropped.
            return d.TimeOfDay == TimeSpan.Zero
               ? d.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)
               : d.ToString("yyyy-MM-dd'T'HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
         }
         // Numbers go through the invariant culture, so 1.5 prints "1.5" even under a
         // comma-decimal locale.
         if (oValue is IFormattable) return ((IFormattable)oValue).ToString(null, System.Globalization.CultureInfo.InvariantCulture);
         return oValue.ToString();
      }

      /// <summary>
      /// Linea de la entrada estandar. DBNull cuando se acaba la entrada:
      /// comprobar cadena vacia valdria solo a medias (una linea vacia
      /// tambien esta perfectamente permitida en el medio)
      /// </summary>
      public object ReadLine()
      {
         string cLine;
         if (_captura)
         {
            if (_entrada == null) { AvisaSinEntrada(); cLine = null; }
            else
               cLine = _entrada.ReadLine();
         }
         else
            cLine = Console.In.ReadLine();
         if (cLine == null)
         {
            // Eof stays true once set; a later ReadLine that returns a line does not reset it.
            _eof = true;
            return DBNull.Value;
         }
         return cLine;
      }

      public bool Eof() { return _eof; }

      /// <summary>
      /// Escribe el aviso y lee la linea de la entrada estandar. En modo
      /// captura es lo mismo que ReadLine
      /// </summary>
      public object Prompt(string cLabel = "")
      {
         if (_captura)
            return ReadLine(); // en captura no se escribe el aviso
         Console.Out.Write(cLabel);
         return ReadLine();
      }

      /// <summary>
      /// Lo mismo pero sin eco: cada tecla se muestra como un asterisco
      /// </summary>
      public string ReadPassword(string cLabel = "")
      {
         if (_captura)
         {
            object oLine = ReadLine();
            // At end of input ReadLine gives DBNull, which is turned into an empty string here, so
            // the caller cannot tell end of input from an empty password.
            return oLine is string ? (string)oLine : "";
         }
         Console.Out.Write(cLabel);
         StringBuilder b = new StringBuilder();
         while (true)
         {
            ConsoleKeyInfo k = Console.ReadKey(true);
            if (k.Key == ConsoleKey.Enter) break;
            if (k.Key == ConsoleKey.Backspace)
            {
               if (b.Length > 0)
               {
                  // Backspace only removes what was typed; "\b \b" rubs out the asterisk on
                  // screen. Other control keys, such as Tab, are appended as they are.
                  b.Length -= 1;
                  Console.Out.Write("\b \b");
               }
               continue;
            }
            // KeyChar is '\0' for keys such as arrows, which type nothing.
            if (k.KeyChar == '\0') continue;
            b.Append(k.KeyChar);
            Console.Out.Write("*");
         }
         Console.Out.WriteLine();
         return b.ToString();
      }

      /// <summary>
      /// El codigo generado usa esto para decidir si pide datos de forma
      /// interactiva. En modo captura la entrada y la salida cuentan
      /// siempre como redirigidas
      /// </summary>
      public bool IsInputRedirected() { return _captura ? true : Console.IsInputRedirected; }
      public bool IsOutputRedirected() { return _captura ? true : Console.IsOutputRedirected; }
      public int Width()
      {
         int n = 80;
         if (_captura) return n;
         // WindowWidth throws when there is no console window, so 80 columns is used.
         try { n = Console.WindowWidth; } catch { n = 80; }
         return n;
      }
      public bool IsCancelled() { return _cancelled; }
      public string Format() { return _format; }
      public bool IsJson() { return _format == "json"; }
      public string JsonEscape(string cText) { return OutputFormat.JsonEscape(cText); }

      /// <summary>
      /// An invalid format is ignored and the previous one is kept; it starts as "table".
      /// </summary>
      public void SetFormat(string cFormat) { if (OutputFormat.IsValid(cFormat)) _format = cFormat.Trim().ToLowerInvariant(); }

      // Los colores de la consola son cosa de la salida de texto para una
      // persona: con redireccion, modo captura o formato distinto de table
      // no se toca nada
      public void SetColor(string cColor)
      {
         if (_captura || Console.IsOutputRedirected) return;
         if (_format != "table") return;
         // Unknown colour names are ignored. The name is not case-sensitive, so "red" works.
         try { Console.ForegroundColor = (ConsoleColor)Enum.Parse(typeof(ConsoleColor), cColor, true); }
         catch { }
      }

      public void ResetColor()
      {
         if (_captura || Console.IsOutputRedirected) return;
         if (_format != "table") return;
         Console.ResetColor();
      }

      // El codigo de estado que devuelve este programa.
      public void SetExitCode(int nCode) { _exitCode = nCode; }
      public int GetExitCode() { return _exitCode; }
   }
}
