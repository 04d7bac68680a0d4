using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace FoxCli.Host
{
	/// <summary>
	/// Resultado de despachar un comando
	///
	/// Lo devuelve el despacho en vez de escribirse a consola, para que quien
	/// llame decida cómo mostrarlo.
	/// </summary>
	internal class Despacho
	{
		/// <summary>
		/// Código de salida del proceso
		///</summary>
		internal int Code { get; set; }

		/// <summary>
		/// Clase de error: "command", "usage", "component" o "host"
		///
		/// Vacía cuando el despacho acabó bien
		///</summary>
		internal string Kind { get; set; }

		/// <summary>
		/// Mensajes a mostrar
		///</summary>
		internal string[] Messages { get; set; }

		/// <summary>
		/// Resultado devuelto por el componente
		///</summary>
		internal object Result { get; set; }

		/// <summary>
		/// ¿El despacho acabó bien?
		///</summary>
		internal bool Ok
		{
			// Success is read from Kind alone, not Code, so a successful dispatch can still carry
			// a non-zero exit code.
			get { return string.IsNullOrEmpty(Kind); }
		}

		internal Despacho(int nCode, string cKind, string[] aMsgs, object oResult)
		{
			Code = nCode;
			Kind = cKind;
			Messages = aMsgs;
			Result = oResult;
		}
	}

	/// <summary>
	/// Crea el objeto del componente foxcli por CLSID o PROGID y lo invoca por
	/// nombre según la orden
	/// </summary>
	internal static class CommandInvoker
	{
		private const int EXIT_OK = 0;
		private const int EXIT_COMMAND = 1;
		private const int EXIT_USAGE = 2;
		private const int EXIT_NO_COMPONENT = 3;
		private const int EXIT_HOST_ERROR = 4;
		/// <summary>
		/// 130 follows the shell convention of 128 plus SIGINT (2) for a run cut short by Ctrl+C.
		/// </summary>
		private const int EXIT_CANCELLED = 130;

		// DISP_E_UNKNOWNNAME (0x80020006, negativo en .NET): el objeto COM no
		// tiene un miembro con ese nombre
		private const int DISP_E_UNKNOWNNAME = unchecked((int)0x80020006);

		/// <summary>
		/// Resuelve el componente por su CLSID y lo instancia
		///
		/// Prioridad de la resolución:
		///  1) FOXCLI_CLSID: override por variable de entorno
		///  2) el manifiesto que acompaña al ejecutable
		///  3) el PROGID (FOXCLI_PROGID o Compartido.ProgIdDe), vía
		///     Type.GetTypeFromProgID
		///
		/// Si no se consigue ninguno o no se puede instanciar, devuelve un Despacho
		/// con Kind "component" (exit 3). Si todo va bien devuelve null.
		/// </summary>
		internal static Despacho Activar(string cExePath, string cCli, out Type oType, out object oVfp)
		{
			oType = null;
			oVfp = null;

			// 1) Override de entorno
			string cClsid = Environment.GetEnvironmentVariable("FOXCLI_CLSID");

			// 2) Manifiesto junto al ejecutable
			if ( string.IsNullOrEmpty(cClsid) )
			{
				// Looks for "<exe path>.manifest", for example "FoxCli.exe.manifest", the same
				// name WriteManifest produces for an .exe.
				cClsid = ComDiscovery.ReadClsidFromManifest(cExePath + ".manifest");
			}

			// 3) PROGID. Override: FOXCLI_PROGID
			string cProgId = Environment.GetEnvironmentVariable("FOXCLI_PROGID");
			if ( string.IsNullOrEmpty(cProgId) )
			{
				cProgId = Compartido.ProgIdDe(cCli);
			}

			Guid gClsid;
			if ( !string.IsNullOrEmpty(cClsid) && Guid.TryParse(cClsid, out gClsid) )
			{
				oType = Type.GetTypeFromCLSID(gClsid);
				// GetTypeFromCLSID gives a type for any CLSID, so one with no key under
				// HKCR\CLSID is dropped here.
				if ( oType != null && Microsoft.Win32.Registry.ClassesRoot.OpenSubKey(@"CLSID\" + gClsid.ToString("B"), false) == null )
				{
					oType = null;
				}
			}
			// A CLSID that is malformed or not registered falls back to the PROGID instead of failing.
			if ( oType == null )
			{
				oType = Type.GetTypeFromProgID(cProgId);
			}

			if ( oType == null )
			{
				return new Despacho(EXIT_NO_COMPONENT, "component",
					new string[]
					{
						Msg.T("com_not_found", cProgId),
						Msg.T("com_not_found_hint")
					},
					null);
			}

			try
			{
				oVfp = Activator.CreateInstance(oType);
			}
			catch (Exception oEx)
			{
				// Both outputs are cleared so callers never keep a type that could not be
				// instantiated.
				oType = null;
				oVfp = null;
				return new Despacho(EXIT_NO_COMPONENT, "component",
					new string[]
					{
						Msg.T("com_no_activate", cProgId),
						oEx.Message,
						Msg.T("com_no_activate_hint")
					},
					null);
			}

			return null;
		}

		/// <summary>
		/// Despacha una orden y devuelve el resultado (el fallo de inicialización del
		/// componente no pasa por aquí: lo reporta Activar)
		///</summary>
		internal static Despacho Ejecutar(Type oType, object oVfp, CommandSchema oSchema, ConsoleBridge oCon, ArgsBridge oArgs)
		{
			try
			{
				object oResult = Dispatch(oType, oVfp, oSchema, oCon, oArgs);
				// Kind empty marks success even when the exit code is not 0, for example when the
				// component returns .F.
				return new Despacho(ToExitCode(oResult, oCon), "", new string[0], oResult);
			}
			catch (TargetInvocationException oTie)
			{
				// El método del componente lanzó: fallo de ejecución
				return ErrorVfp(oTie.InnerException);
			}
			catch (SinDespachoException oSin)
			{
				return new Despacho(EXIT_USAGE, "usage", new string[] { oSin.Message }, null);
			}
			catch (COMException oCom)
			{
				return ErrorVfp(oCom);
			}
			catch (Exception oEx)
			{
				// Problema del propio host, no del componente
				return new Despacho(EXIT_HOST_ERROR, "host", new string[] { oEx.Message }, null);
			}
		}

		/// <summary>
		/// Error propio de Visual FoxPro: código 1 y clase "command"
		///</summary>
		private static Despacho ErrorVfp(Exception oEx)
		{
			string cMsg = Msg.T("unknown_error");
			if ( oEx != null )
			{
				cMsg = oEx.Message;
			}
			return new Despacho(EXIT_COMMAND, "command",
				new string[] { Msg.T("vfp_error", cMsg) },
				null);
		}

		/// <summary>
		/// Selecciona el mecanismo de invocación por orden y devuelve su resultado
		///
		/// Con esquema y firma, la invocación es directa al método de la orden con
		/// los valores de su firma. Sin ellos queda el Run genérico, que recibe el
		/// puente de consola y el de argumentos.
		/// </summary>
		internal static object Dispatch(Type oType, object oVfp, CommandSchema oSchema, ConsoleBridge oCon, ArgsBridge oArgs)
		{
			CommandSpec oSpec = null;
			if ( oArgs.IsSchemaDriven() )
			{
				oSpec = oSchema.FindCommand(oArgs.MatchedCommand());
			}

			// Los puentes se publican siempre como propiedades del componente:
			// Run los consume y las órdenes tipadas también
			TrySetProperty(oType, oVfp, "oCon", oCon);
			TrySetProperty(oType, oVfp, "oArgs", oArgs);

			// An unsigned spec or an unmatched command always takes the generic Run path.
			if ( oSpec == null || !oSpec.IsSigned )
			{
				try
				{
					return oType.InvokeMember("Run",
						BindingFlags.InvokeMethod,
						null,
						oVfp,
						new object[] { oCon, oArgs });
				}
				catch (COMException oCom)
				{
					// Only a missing Run member becomes a usage error; any other COM failure is
					// rethrown and ends up as "command".
					if ( oCom.ErrorCode == DISP_E_UNKNOWNNAME )
					{
						// El componente no tiene Run: uso incorrecto, no error interno
						throw new SinDespachoException(
							Msg.T("no_dispatch"));
					}
					throw;
				}
			}

			// Un resultado lógico se traduce a código: .T. -> 0, .F. -> 1
			object vResult = oType.InvokeMember(oSpec.Method,
				BindingFlags.InvokeMethod,
				null,
				oVfp,
				oArgs.SignatureValues(oSpec));
			if ( vResult is bool )
			{
				// Boxing as byte lets ToExitCode convert it through Convert.ToInt32 exactly as it
				// converts any other number.
				return ((bool)vResult) ? (byte)EXIT_OK : (byte)EXIT_COMMAND;
			}
			return vResult;
		}

		/// <summary>
		/// Asigna <c>cName</c> en el componente cuando lo declara
		///
		/// Si el componente no publica esa propiedad el fallo se ignora: un
		/// componente antiguo no debe impedir la invocación.
		///</summary>
		private static void TrySetProperty(Type oType, object oVfp, string cName, object oValue)
		{
			try
			{
				oType.InvokeMember(cName,
					BindingFlags.SetProperty,
					null,
					oVfp,
					new object[] { oValue });
			}
			catch
			{
				// componente sin la propiedad: se sigue igual
			}
		}

		/// <summary>
		/// Código de salida de un resultado
		///
		///  - Parte del ExitCode del puente de consola
		///  - Si el resultado se convierte a entero, manda ese valor
		///  - Un 0 con la consola cancelada sale como 130
		/// </summary>
		internal static int ToExitCode(object oResult, ConsoleBridge oCon)
		{
			// ExitCode del puente: cubre también las rutas sin valor de retorno
			int nCode = oCon.GetExitCode();
			if ( oResult != null )
			{
				// Un lógico sale como .T. -> 0, .F. -> 1, igual que en una orden con firma;
				// Convert gestiona Char, enteros y Double; otro tipo se queda con el ExitCode
				try
				{
					// Strings parse too, so "3" gives 3. Non-numeric text or a Double beyond the
					// Int32 range throws and is ignored.
					nCode = (oResult is bool) ? ((bool)oResult ? EXIT_OK : EXIT_COMMAND) : Convert.ToInt32(oResult);
				}
				catch
				{
				}
			}
			// Anulación por Ctrl+C con código intacto
			if ( nCode == EXIT_OK && oCon.IsCancelled() )
			{
				return EXIT_CANCELLED;
			}
			return nCode;
		}

	}

	/// <summary>
	/// Error de invocación que debe tratarse como uso incorrecto del comando
	/// (código 2) y no como error interno (código 4)
	///</summary>
	internal class SinDespachoException : System.Exception
	{
		public SinDespachoException(string cMsg) : base(cMsg)
		{
		}
	}

}
