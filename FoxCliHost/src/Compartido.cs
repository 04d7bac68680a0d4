using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace FoxCli.Host
{
   public static class Compartido
   {
      // Evita que Windows levante dialogos de error critico, de fallo de
      // proteccion o de fichero que no se puede abrir: si algo falla, el
      // programa termina con su codigo de estado en vez de dejar un
      // dialogo bloqueando la maquina.
      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = false)]
      static extern uint SetErrorMode(uint uMode);

      /// <summary>
      /// The thread mask is set as well as the process mask; the old thread mode is read into a
      /// local and discarded, so it is never restored.
      /// </summary>
      [System.Runtime.InteropServices.DllImport("kernel32.dll", SetLastError = true)]
      static extern bool SetThreadErrorMode(uint dwNewMode, out uint lpOldMode);

      const uint SEM_FAILCRITICALERRORS = 0x0001;
      const uint SEM_NOGPFAULTERRORBOX = 0x0002;
      const uint SEM_NOOPENFILEERRORBOX = 0x8000;

      internal static void SinDialogosDelCargador()
      {
         // Se fijan la mascara global del proceso y la del thread principal
         // por separado.
         uint mascara = SEM_FAILCRITICALERRORS | SEM_NOGPFAULTERRORBOX | SEM_NOOPENFILEERRORBOX;
         // Any failure of either call is swallowed: the host keeps running with whatever error
         // mode it already had.
         try
         {
            SetErrorMode(mascara);
            uint previa;
            SetThreadErrorMode(mascara, out previa);
         }
         catch { }
      }

      internal static bool IsHelpToken(string cArg)
      {
         return String.Equals(cArg, "--help", StringComparison.OrdinalIgnoreCase)
             || String.Equals(cArg, "-h", StringComparison.OrdinalIgnoreCase)
             || String.Equals(cArg, "/?", StringComparison.OrdinalIgnoreCase);
      }

      internal static string LangDelProyecto(string cSource)
      {
         try
         {
            // The project folder is the folder holding the source file, and its parent is the
            // root; foxforge.json in the root is tried before the one in the project folder.
            string lcProj = Path.GetDirectoryName(Path.GetFullPath(cSource));
            string lcRaiz = Path.GetDirectoryName(lcProj);
            string[] lcCand = new string[] { Path.Combine(lcRaiz, "foxforge.json"), Path.Combine(lcProj, "foxforge.json") };
            foreach (string cJ in lcCand)
            {
               if (File.Exists(cJ))
               {
                  string cJson = LeerCompartido(cJ, Encoding.UTF8);
                  // Only the first two letters after "lang" are taken, so "es-ES" gives "es". The
                  // first existing file decides, even when it has no lang key.
                  Match m = Regex.Match(cJson, "\"lang\"\\s*:\\s*\"([A-Za-z]{2})");
                  return m.Success ? m.Groups[1].Value.ToLowerInvariant() : "";
               }
            }
         }
         catch { return ""; }
         return "";
      }

      // El ProgID es el fichero .cli en minusculas, un punto, y el mismo
      // nombre con la primera mayuscula y el sufijo Command
      internal static string ProgIdDe(string cCli)
      {
         if (String.IsNullOrEmpty(cCli)) return "";
         string cIni = cCli.ToLowerInvariant();
         // Example: "Deploy" gives "deploy.DeployCommand". A one-letter name works, since
         // Substring(1) is then empty.
         return cIni + "." + char.ToUpperInvariant(cIni[0]) + cIni.Substring(1) + "Command";
      }

      // Lectura compartida y SIN encerrojo del codigo fuente: el fichero
      // puede estar abierto y guardandose en otro programa mientras se lee.
      internal static string LeerCompartido(string cPath, Encoding oEnc)
      {
         // FileShare.ReadWrite | FileShare.Delete lets another program keep writing, or even
         // delete, the file while it is read; the reader may then see a partly saved file.
         using (FileStream f = new FileStream(cPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
         using (StreamReader r = new StreamReader(f, oEnc, true))
            return r.ReadToEnd();
      }
   }
}
