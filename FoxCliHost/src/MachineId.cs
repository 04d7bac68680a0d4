using System;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace FoxCli.Host
{
	/// <summary>
	/// Huella de este equipo para las licencias de puesto vinculado.
	///
	/// La huella nace de dos datos del propio equipo: el MachineGuid del registro
	/// y el nombre del equipo. De los dos sale un SHA-256; se escriben los
	/// primeros 8 bytes en hexadecimal y, al mostrarse, en cuatro grupos de cuatro
	/// para no transcribir 64 caracteres: 1F3A-9C02-77B7-20E1.
	/// </summary>
	public static class MachineId
	{
		/// <summary>La huella de este equipo, en hexadecimal sin guiones</summary>
		public static string Current()
		{
			return Compute(ReadMachineGuid(), Environment.MachineName);
		}

		/// <summary>
		/// Calcula la huella a partir de sus dos elementos (puro, para probar sin
		/// leer el registro). Sin guiones y en mayúsculas.
		/// </summary>
		public static string Compute(string cGuid, string cName)
		{
			// A missing GUID or name hashes as empty text, so the fingerprint is still computed
			// but is weaker.
			if ( cGuid == null ) { cGuid = ""; }
			if ( cName == null ) { cName = ""; }

			// Trim and upper case make the fingerprint independent of case and surrounding spaces;
			// "|" keeps the two parts from running together.
			string cMaterial = cGuid.Trim().ToUpperInvariant()
				+ "|"
				+ cName.Trim().ToUpperInvariant();

			SHA256 oSha = SHA256.Create();
			byte[] aHash = oSha.ComputeHash(Encoding.UTF8.GetBytes(cMaterial));

			StringBuilder oSb = new StringBuilder();
			// Bytes 0 to 7 give 16 hex digits, the length Dashed expects.
			for ( int k = 0; k <= 7; k++ )
			{
				oSb.Append(aHash[k].ToString("X2"));
			}
			return oSb.ToString();
		}

		/// <summary>16 caracteres hexadecimales -> en cuatro grupos de cuatro</summary>
		public static string Dashed(string cId)
		{
			string cHex = Normalize(cId);
			// Any other length is returned normalized but without grouping, so malformed input is
			// never cut.
			if ( cHex.Length != 16 )
			{
				return cHex;
			}
			return cHex.Substring(0, 4) + "-" + cHex.Substring(4, 4)
				+ "-" + cHex.Substring(8, 4) + "-" + cHex.Substring(12, 4);
		}

		/// <summary>
		/// Forma canónica: sin guiones, espacios, y en mayúsculas.
		/// La licencia puede llegar transcrita a mano.
		/// </summary>
		public static string Normalize(string cId)
		{
			if ( cId == null ) { return ""; }
			return cId.Replace("-", "").Replace(" ", "").Trim().ToUpperInvariant();
		}

		/// <summary>¿Es esta máquina la que nombra esta huella de licencia?</summary>
		public static bool Matches(string cClaim, string cThis)
		{
			// Both sides are normalized, so "1f3a 9c02-77b7-20e1" matches "1F3A9C0277B720E1".
			return string.Equals(Normalize(cClaim), Normalize(cThis), StringComparison.Ordinal);
		}

		/// <summary>
		/// El MachineGuid del registro:
		/// HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography
		///
		/// Se abre explícitamente por la vista de 64 bits, de modo que se lee el
		/// mismo valor también desde un proceso de 32 bits.
		/// </summary>
		private static string ReadMachineGuid()
		{
			try
			{
				RegistryKey oBase = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine,
					RegistryView.Registry64);
				RegistryKey oKey = oBase.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography", false);
				if ( oKey == null ) { return ""; }
				object oValue = oKey.GetValue("MachineGuid");
				if ( oValue == null ) { return ""; }
				return oValue.ToString();
			}
			catch
			{
				// A failure to read gives "", so this machine's fingerprint becomes the hash of an
				// empty GUID plus the name.
				return "";
			}
		}
	}
}
