using System;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using Talvivio;

namespace FoxCli.Host
{
	/// <summary>
	/// Comprobación del sello de licencia que acompaña a FoxCli.exe y de la
	/// licencia del puesto.
	///
	/// Cada producto tiene dos ficheros en la misma carpeta: el .lic, validado
	/// contra el nombre del producto, y el sello, validado contra su propio
	/// producto de sello. Los dos deben nombrar la misma licencia.
	/// </summary>
	public static class SealCheck
	{
		/// <summary>Producto firmado en el sello de FoxCli</summary>
		public const string SELLO_FOXCLI = "FoxCli.Seal";

		/// <summary>Producto firmado en el sello del motor MCP</summary>
		public const string SELLO_MCP = "FoxCliMcp.Seal";

		/// <summary>
		/// Titular de la licencia validada contra el sello de FoxCli, o vacío si no
		/// hay licencia utilizable. Falla cerrado: cualquier error o ausencia vale
		/// como "no licenciado" y nunca tumba el ejecutable
		///</summary>
		public static string LicensedTo(string cSeal)
		{
			return LicensedTo(cSeal, SELLO_FOXCLI);
		}

		/// <summary>
		/// Titular del sello validado contra el producto indicado, o vacío.
		/// Es el mismo criterio que LicensedTo, parametrizado por producto.
		///</summary>
		public static string LicensedTo(string cSeal, string cSub)
		{
			if ( string.IsNullOrWhiteSpace(cSeal) )
			{
				return "";
			}

			try
			{
				// Every exception from Validar, including Talvivio validation errors, becomes "", so
				// a bad seal never stops the host.
				return Validar(cSeal.Trim(), cSub);
			}
			catch
			{
				return "";
			}
		}

		/// <summary>
		/// Valida el sello contra el producto indicado y comprueba la caducidad
		/// del mantenimiento frente a la fecha de compilación.
		///</summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string Validar(string cSeal, string cSub)
		{
			LicenseInfo oInfo = LicenseValidator.Validate(cSeal, cSub);
			string cExpiry = oInfo.MaintenanceExpiry.UtcDateTime
				.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

			// Compilado después de que el mantenimiento caducara: sin licencia
			if ( BuildIsAfter("2026-10-02", cExpiry) )
			{
				return "";
			}

			return oInfo.Holder;
		}

		/// <summary>
		/// Modo --seal del ejecutable: args[1] es el manifiesto a actualizar ("-"
		/// solo informa, sin escribir) y args[2] en adelante las carpetas
		/// candidatas, por orden de prioridad.
		///
		/// Busca en ellas el .lic y el sello de FoxCli y los del motor MCP, escribe
		/// las líneas de sello válidas en el manifiesto y saca los datos por la
		/// salida estándar. Devuelve 0 si hay sello de FoxCli, 1 si no, y 4 si no
		/// se pudo escribir el manifiesto.
		/// </summary>
		public static int RunSealMode(string[] args)
		{
			// args[1] is read without a length check; the caller must pass at least two arguments.
			string cManifest = args[1];

			// Cada producto se busca por separado, con su .lic, su sello y su
			// prefijo de mensajes
			string[] aSello = Buscar(args, "foxcli.lic",
				"foxcli.seal", "FoxCli", SELLO_FOXCLI, "seal_");
			string[] aMcp = Buscar(args, "foxcli-mcp.lic",
				"foxcli-mcp.seal", "FoxCliMcp", SELLO_MCP, "mcpseal_");

			// "-" skips the write entirely; the report is still printed.
			if ( !string.Equals(cManifest, "-", StringComparison.Ordinal) )
			{
				// Cada línea sale solo si su validación ha sido buena
				try
				{
					EscribirSello(cManifest,
						aSello == null ? "" : aSello[0],
						aMcp == null ? "" : aMcp[0]);
				}
				catch (Exception oEx)
				{
					Console.Error.WriteLine(Msg.T("tool_cant_write", cManifest, oEx.Message));
					return 4;
				}
			}

			// Datos por la salida estándar para quien haya llamado
			if ( aSello != null )
			{
				Console.Out.WriteLine("holder|" + aSello[1]);
				Console.Out.WriteLine("exp|"    + aSello[2]);
				Console.Out.WriteLine("seats|"  + aSello[3]);
				Console.Out.WriteLine("machine|" + aSello[4]);
			}

			// La del motor lleva su propio prefijo, vacío cuando no hay
			Console.Out.WriteLine("mcpholder|" + (aMcp == null ? "" : aMcp[1]));
			Console.Out.WriteLine("mcpexp|"    + (aMcp == null ? "" : aMcp[2]));

			// The exit code depends only on the FoxCli seal; the MCP result never affects it.
			return aSello == null ? 1 : 0;
		}

		/// <summary>
		/// Barrido de las carpetas candidatas buscando el .lic y el sello del
		/// producto indicado. Devuelve la línea sello y los datos de la primera
		/// carpeta que valide, o null si ninguna lo hace. Los motivos de rechazo
		/// se avisan por carpeta en la salida de error
		/// </summary>
		private static string[] Buscar(string[] args, string cLic, string cSeal,
			string cProducto, string cSub, string cPre)
		{
			string[] aRet = null;

			// Folders are tried in argument order, and the first one that validates ends the
			// search.
			for ( int i = 2; i <= args.Length - 1; i++ )
			{
				string cDir = args[i];
				if ( string.IsNullOrWhiteSpace(cDir) )
				{
					continue;
				}

				string cLicPath = Path.Combine(cDir, cLic);
				if ( !File.Exists(cLicPath) )
				{
					Console.Error.WriteLine(Msg.T(cPre + "no_license", cDir));
					continue;
				}

				try
				{
					aRet = Comprobar(cDir, cLic, cSeal, cProducto, cSub, cPre);
					if ( aRet != null )
					{
						return aRet;
					}
				}
				catch (Exception oEx)
				{
					// Only exceptions thrown while validating the .lic land here; seal failures
					// are reported inside Comprobar.
					Console.Error.WriteLine(Msg.T(cPre + "bad_license", cDir, Motivo(oEx)));
				}
			}

			return null;
		}

		/// <summary>
		/// Valida un par .lic + sello de una carpeta: equipo, caducidad del
		/// mantenimiento, sello presente y válido, y misma licencia en los dos.
		/// Devuelve la línea sello y los datos, o null tras avisar por Error
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		private static string[] Comprobar(string cDir, string cLicF, string cSealF,
			string cProducto, string cSub, string cPre)
		{
			// The .lic is validated against the product name, while the seal uses the seal product
			// (cSub) further down.
			LicenseInfo oInfo = LicenseValidator.Validate(File.ReadAllText(Path.Combine(cDir, cLicF)).Trim(), cProducto);

			// Licencia vinculada a un equipo: tiene que ser este
			if ( oInfo.IsMachineBound )
			{
				string cThis = MachineId.Current();
				if ( !MachineId.Matches(oInfo.Machine, cThis) )
				{
					Console.Error.WriteLine(Msg.T(cPre + "other_machine",
						cDir,
						MachineId.Dashed(oInfo.Machine),
						MachineId.Dashed(cThis)));
					return null;
				}
			}

			string cExpiry = oInfo.MaintenanceExpiry.UtcDateTime
				.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

			if ( BuildIsAfter("2026-10-02", cExpiry) )
			{
				Console.Error.WriteLine(Msg.T(cPre + "maint_expired", cDir, cExpiry, "2026-10-02"));
				return null;
			}

			string cSealPath = Path.Combine(cDir, cSealF);
			if ( !File.Exists(cSealPath) )
			{
				Console.Error.WriteLine(Msg.T(cPre + "no_seal", cDir));
				return null;
			}

			string cSeal = File.ReadAllText(cSealPath).Trim();

			LicenseInfo oSealInfo;
			try
			{
				// Only LicenseException is caught here; any other exception propagates up to
				// Buscar's handler.
				oSealInfo = LicenseValidator.Validate(cSeal, cSub);
			}
			catch (LicenseException oEx)
			{
				Console.Error.WriteLine(Msg.T(cPre + "bad_seal", cDir, Motivo(oEx)));
				return null;
			}

			// Both files must carry the same LicenseId, so a seal cannot be paired with a
			// different licence.
			if ( !string.Equals(oSealInfo.LicenseId, oInfo.LicenseId, StringComparison.Ordinal) )
			{
				Console.Error.WriteLine(Msg.T(cPre + "mismatch", cDir));
				return null;
			}

			// Layout relied on by RunSealMode: [0] seal, [1] holder, [2] expiry, [3] seats, [4]
			// dashed machine or "".
			return new string[] { cSeal, oInfo.Holder, cExpiry, oInfo.Seats.ToString(), oInfo.IsMachineBound ? MachineId.Dashed(oInfo.Machine) : "" };
		}

		/// <summary>
		/// Actualiza las líneas <b>sel|</b> y <b>mcp|</b> del manifiesto: conserva
		/// el resto de líneas, quita las anteriores de sello y añade al final las
		/// que no lleguen vacías
		/// </summary>
		private static void EscribirSello(string cManifest, string cSeal, string cMcp)
		{
			StringBuilder oSb = new StringBuilder();

			if ( File.Exists(cManifest) )
			{
				string cOld = File.ReadAllText(cManifest, new UTF8Encoding(false));
				// Se conserva todo salvo las líneas de sello, normalizado a CRLF
				string[] aLines = cOld.Replace("\r\n", "\n").Split('\n');
				for ( int i = 0; i <= aLines.Length - 1; i++ )
				{
					string cLine = aLines[i];
					// Prefixes match after leading spaces and regardless of case, so old "SEL|"
					// lines are removed as well.
					if ( cLine.TrimStart().StartsWith("sel|", StringComparison.OrdinalIgnoreCase)
						|| cLine.TrimStart().StartsWith("mcp|", StringComparison.OrdinalIgnoreCase) )
					{
						continue;
					}
					oSb.Append(cLine).Append("\r\n");
				}
				// Trailing blank lines are dropped so repeated runs do not pile up empty lines
				// before the seal lines.
				cOld = oSb.ToString().TrimEnd('\r', '\n');
				oSb = new StringBuilder();
				if ( cOld.Length > 0 )
				{
					oSb.Append(cOld).Append("\r\n");
				}
			}
			// Sin manifiesto y sin nada que escribir: no se crea
			else if ( string.IsNullOrEmpty(cSeal) && string.IsNullOrEmpty(cMcp) )
			{
				return;
			}

			if ( !string.IsNullOrEmpty(cSeal) )
			{
				oSb.Append("sel|").Append(cSeal).Append("\r\n");
			}
			if ( !string.IsNullOrEmpty(cMcp) )
			{
				oSb.Append("mcp|").Append(cMcp).Append("\r\n");
			}
			File.WriteAllText(cManifest, oSb.ToString(), new UTF8Encoding(false));
		}

		/// <summary>
		/// Comparación ordinal de fechas en formato yyyy-MM-dd: ¿es la fecha de
		/// compilación posterior a la caducidad? Una fecha vacía o que no tenga
		/// diez caracteres no cuenta como posterior.
		/// </summary>
		internal static bool BuildIsAfter(string cBuild, string cExpiry)
		{
			// Malformed dates count as "not later", so a bad date never expires a licence on its
			// own.
			if ( string.IsNullOrEmpty(cBuild) || cBuild.Length != 10 )
			{
				return false;
			}
			if ( string.IsNullOrEmpty(cExpiry) || cExpiry.Length != 10 )
			{
				return false;
			}
			return string.CompareOrdinal(cBuild, cExpiry) > 0;
		}

		/// <summary>
		/// Motivo de rechazo de una licencia, como frase para el usuario
		/// </summary>
		internal static string Motivo(Exception oEx)
		{
			LicenseException oLic = oEx as LicenseException;
			if ( oLic == null )
			{
				return oEx.Message;
			}

			switch (oLic.Reason)
			{
				case LicenseFailure.ContentDamaged:     return Msg.T("lic_why_key");
				case LicenseFailure.SignatureInvalid:   return Msg.T("lic_why_signature");
				case LicenseFailure.ProductMismatch:    return Msg.T("lic_why_product");
				case LicenseFailure.MaintenanceExpired: return Msg.T("lic_why_expired");
				// These reasons fall through to a single message shared by all of them.
				case LicenseFailure.CorruptedJson:
				case LicenseFailure.MissingField:
				case LicenseFailure.DateOutOfRange:
				case LicenseFailure.MachineMismatch:
					// Todos estos casos se presentan como .lic dañado
					return Msg.T("lic_why_damaged");
			}

			return oEx.Message;
		}

	}

}
