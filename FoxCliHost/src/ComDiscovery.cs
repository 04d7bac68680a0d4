using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;

namespace FoxCli.Host
{
	/// <summary>
	/// Obtiene desde un .exe, sin Visual FoxPro, los datos de registro de su CoClass:
	/// el GUID que identifica la clase y el nombre de PROGID.
	/// </summary>
	public static class ComDiscovery
	{
		/// <summary>
		/// REGKIND_NONE: cargar la typelib de este modo no escribe nada en el registro.
		/// </summary>
		private const int REGKIND_NONE = 2;

		/// <summary>
		/// PreserveSig false turns a failing HRESULT into an exception, so a path without a typelib
		/// throws rather than returning false below.
		/// </summary>
		[DllImport("oleaut32.dll", PreserveSig = false, CharSet = CharSet.Unicode)]
		private static extern void LoadTypeLibEx(string strTypeLibName, int regKind, out ITypeLib typeLib);

		/// <summary>
		/// Localiza la primera CoClass definida en la typelib del cDllPath y devuelve
		/// su GUID y su nombre de registro.
		/// </summary>
		public static bool FindCoClass(string cDllPath, out string cClsid, out string cCoClass)
		{
			cClsid = "";
			cCoClass = "";

			ITypeLib oTypeLib = null;
			// REGKIND_NONE keeps this lookup from registering the component as a side effect of
			// reading its typelib.
			LoadTypeLibEx(cDllPath, REGKIND_NONE, out oTypeLib);
			if ( oTypeLib == null )
			{
				return false;
			}

			try
			{
				int nCount = oTypeLib.GetTypeInfoCount();
				// Only the first CoClass counts; any later ones in the same typelib are never
				// reported.
				for ( int i = 0; i <= nCount - 1; i++ )
				{
					System.Runtime.InteropServices.ComTypes.TYPEKIND eKind = 0;
					oTypeLib.GetTypeInfoType(i, out eKind);
					if ( eKind != System.Runtime.InteropServices.ComTypes.TYPEKIND.TKIND_COCLASS )
					{
						continue;
					}

					ITypeInfo oTypeInfo = null;
					oTypeLib.GetTypeInfo(i, out oTypeInfo);

					IntPtr pAttrs = IntPtr.Zero;
					oTypeInfo.GetTypeAttr(out pAttrs);
					try
					{
						System.Runtime.InteropServices.ComTypes.TYPEATTR oAttr = (System.Runtime.InteropServices.ComTypes.TYPEATTR)Marshal.PtrToStructure(pAttrs, typeof(System.Runtime.InteropServices.ComTypes.TYPEATTR));
						// Format "B" gives braces, so the manifest and Type.GetTypeFromCLSID both
						// receive a form like {XXXXXXXX-...} in upper case.
						cClsid = oAttr.guid.ToString("B").ToUpperInvariant();
					}
					finally
					{
						if ( pAttrs != IntPtr.Zero )
						{
							// The TYPEATTR pointer is owned by the type info and must go back
							// through ReleaseTypeAttr, not be freed directly.
							oTypeInfo.ReleaseTypeAttr(pAttrs);
						}
					}

					string cName = "";
					string cDoc = "";
					int nHelpContext = 0;
					string cHelpFile = "";
					oTypeLib.GetDocumentation(i, out cName, out cDoc, out nHelpContext, out cHelpFile);
					cCoClass = cName;
					return true;
				}
				return false;
			}
			finally
			{
				// Liberar la typelib cargada para no mantener bloqueado el .exe
				if ( oTypeLib != null && Marshal.IsComObject(oTypeLib) )
				{
					Marshal.ReleaseComObject(oTypeLib);
				}
			}
		}

		/// <summary>
		/// Genera el manifiesto que acompaña al .exe con la CoClass encontrada.
		///
		/// Devuelve el PROGID escrito en el manifiesto, o vacío si no hay CoClass.
		/// </summary>
		public static string WriteManifest(string cDllPath)
		{
			string cClsid;
			string cCoClass;
			// A typelib with no CoClass writes no manifest, and an existing one is left untouched.
			if ( !FindCoClass(cDllPath, out cClsid, out cCoClass) )
			{
				// Sin typelib no hay CoClass; devolver vacío deja a quien llame
				// decidir el mensaje. Aquí no se muestra nada
				return "";
			}

			string cDir = Path.GetDirectoryName(cDllPath);
			string cAssemblyName = Path.GetFileNameWithoutExtension(cDllPath);
			string cFileName = Path.GetFileName(cDllPath);

			// PROGID: nombre del ensamblado en minúsculas, punto y nombre de la CoClass
			string cProgId = cAssemblyName.ToLowerInvariant() + "." + cCoClass;

			StringBuilder oXml = new StringBuilder();
			oXml.AppendLine("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
			oXml.AppendLine("<assembly xmlns=\"urn:schemas-microsoft-com:asm.v1\" manifestVersion=\"1.0\">");
			// The values go into the XML unescaped, so names containing quotes or angle brackets
			// would produce an invalid manifest.
			oXml.AppendLine("  <assemblyIdentity type=\"win32\" name=\"" + cAssemblyName.ToLowerInvariant() + "\" version=\"1.0.0.0\" />");
			oXml.AppendLine("  <file name=\"" + cFileName + "\">");
			oXml.AppendLine("    <comClass clsid=\"" + cClsid + "\"");
			oXml.AppendLine("              threadingModel=\"Apartment\"");
			oXml.AppendLine("              progid=\"" + cProgId + "\" />");
			oXml.AppendLine("  </file>");
			oXml.AppendLine("</assembly>");

			// <nombre>.exe.manifest junto al .exe
			string cManifestPath = Path.Combine(cDir, cAssemblyName + ".exe.manifest");
			File.WriteAllText(cManifestPath, oXml.ToString(), new UTF8Encoding(false));

			return cProgId;
		}

		/// <summary>
		/// Lee el atributo clsid de un manifiesto ya escrito
		///</summary>
		public static string ReadClsidFromManifest(string cManifestPath)
		{
			if ( !File.Exists(cManifestPath) )
			{
				return "";
			}

			string cContent = "";
			try
			{
				// Any read failure is reported as "no clsid", the same as a missing file.
				cContent = Compartido.LeerCompartido(cManifestPath, Encoding.UTF8);
			}
			catch
			{
				return "";
			}

			// Takes the first clsid attribute in the file, matched without regard to case.
			int nPos = cContent.IndexOf("clsid=\"", StringComparison.OrdinalIgnoreCase);
			if ( nPos < 0 )
			{
				return "";
			}

			// 7 is the length of the text clsid=" so nPos lands on the first character of the
			// value.
			nPos = nPos + 7;
			int nEnd = cContent.IndexOf('"', nPos);
			// An empty value (clsid="") also returns empty, so the caller falls through to the
			// PROGID.
			if ( nEnd <= nPos )
			{
				return "";
			}

			return cContent.Substring(nPos, nEnd - nPos);
		}
	}

}
