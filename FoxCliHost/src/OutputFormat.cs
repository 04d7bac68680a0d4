/*
 * Checks, picks and collects the --format choice, and escapes text for JSON output. IsValid
 * accepts one of the three names. Detect supplies the default when no value is given. Values
 * collects every --format occurrence from the raw arguments, skipping indexes that the ArgsBridge
 * claims. JsonEscape is shared by the JSON writers, such as the describe verb's Q helper.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace FoxCli.Host
{
    // =========================================================================
    //  Formato de salida: table, plain o json, elegido con --format.
    // =========================================================================
    public static class OutputFormat
    {
        public const string TABLE       = "table";
        public const string PLAIN       = "plain";
        public const string JSON        = "json";
        public const string OPTION_NAME = "format";

        public static bool IsValid( string cValue )
        {
            if ( string.IsNullOrEmpty( cValue ) )
                return false;
            // The match ignores case and surrounding spaces, so " Json " is valid; Values returns
            // raw text, so each value it yields must be checked here.
            string cNorm = cValue.Trim().ToLowerInvariant();
            if ( cNorm == TABLE )
                return true;
            if ( cNorm == PLAIN )
                return true;
            return cNorm == JSON;
        }

        /// <summary>Sin --format: plain si la salida va redirigida, table en consola.</summary>
        public static string Detect()
        {
            try
            {
                // Any exception from the redirection check is treated like redirected output and
                // also gives plain.
                if ( Console.IsOutputRedirected )
                    return PLAIN;
            }
            catch
            {
                return PLAIN;
            }
            return TABLE;
        }

        /// <summary>
        /// Valores de --format en la linea, en las dos formas --format=x y
        /// --format x. Un --format al final sin valor da "". Se saltan las
        /// posiciones que reclama el puente de argumentos.
        /// </summary>
        public static List<string> Values( string[] args, ArgsBridge oArgs )
        {
            var aValues = new List<string>();
            // Null args gives an empty list, the same result as a line with no --format.
            if ( args == null )
                return aValues;

            for ( int n = 0; n < args.Length; n++ )
            {
                string cArg = args[n];
                // Only tokens starting with two dashes are examined; the value after a bare
                // --format is read by index below.
                if ( !cArg.StartsWith( "--" ) )
                    continue;
                // A position claimed by the bridge is skipped, so a --format there is not read as
                // the host's option.
                if ( oArgs != null && oArgs.LineClaims( n ) )
                    continue;

                string cBody = cArg.Substring( 2 );
                int    nEq   = cBody.IndexOf( '=' );
                // --format=json gives "json" and --format= gives ""; the part before = must equal
                // the option name apart from case, so --formatx=1 is ignored.
                if ( nEq >= 0 )
                {
                    if ( string.Equals( cBody.Substring( 0, nEq ), OPTION_NAME, StringComparison.OrdinalIgnoreCase ) )
                        aValues.Add( cBody.Substring( nEq + 1 ) );
                }
                else if ( string.Equals( cBody, OPTION_NAME, StringComparison.OrdinalIgnoreCase ) )
                {
                    // The next token is taken even if it starts with dashes, e.g. --format
                    // --verbose gives "--verbose", which IsValid then rejects.
                    if ( n + 1 < args.Length )
                        aValues.Add( args[n + 1] );
                    else
                        aValues.Add( "" );
                }
            }
            // Repeated options are all kept, in command-line order.
            return aValues;
        }

        /// <summary>Escapa un texto para ir entre comillas en JSON. Nulo da "".</summary>
        public static string JsonEscape( string cText )
        {
            if ( cText == null )
                return "";

            string cSlash = Convert.ToChar( 92 ).ToString();
            var    oSb    = new StringBuilder();
            for ( int n = 0; n < cText.Length; n++ )
            {
                int nChar = cText[n];
                if ( nChar == 34 )
                    oSb.Append( cSlash + Convert.ToChar( 34 ).ToString() );
                else if ( nChar == 92 )
                    oSb.Append( cSlash + cSlash );
                else if ( nChar == 10 )
                    oSb.Append( cSlash + "n" );
                else if ( nChar == 13 )
                    oSb.Append( cSlash + "r" );
                else if ( nChar == 9 )
                    oSb.Append( cSlash + "t" );
                else if ( nChar < 32 )
                    oSb.Append( cSlash + "u" + nChar.ToString( "x4" ) );
                else
                    oSb.Append( cText[n] );
            }
            return oSb.ToString();
        }
    }
}
