using System;
using System.Text;

namespace FoxCli.Host
{
    // =========================================================================
    //  describe -- el contrato en JSON
    //  --------------------------------------------------------------
    //  El verbo no lo entiende FoxCLI: lo intercepta el host igual que
    //  help o version. Escribe el nombre, las versiones, el resumen y,
    //  por cada comando, su prosa, ejemplos, codigos de salida, el
    //  inputSchema (JSON Schema) y x-foxcli con lo que JSON Schema no
    //  sabe expresar.
    // =========================================================================
    public static class Describe
    {
        public const string VERB = "describe";

        /// <summary>
        /// JSON del contrato.
        /// </summary>
        public static string Build( CommandSchema oSchema,
                                    string        cExe,
                                    string        cHostVersion )
        {
            // El nombre sale del contrato cuando lo trae; si no, del propio
            // ejecutable.
            string cCli = cExe;
            if ( oSchema != null )
                if ( !string.IsNullOrEmpty( oSchema.CliName ) )
                    cCli = oSchema.CliName;

            var oSb = new StringBuilder();
            oSb.Append( "{" );
            // Every value goes through Q, so strings are always escaped and quoted; only numbers,
            // booleans and the exit code are written raw.
            oSb.Append( Pair( "cli", cCli ) );
            oSb.Append( "," );
            if ( oSchema != null )
                oSb.Append( Pair( "version", oSchema.CliVersion ) );
            else
                oSb.Append( Pair( "version", "" ) );
            oSb.Append( "," );
            oSb.Append( Pair( "host", cHostVersion ) );
            oSb.Append( "," );
            if ( oSchema != null )
              if ( oSchema.Summary().Length > 0 )
              {
                oSb.Append( Pair( "description", oSchema.Summary() ) );
                oSb.Append( "," );
              }
            oSb.Append( Q( "commands" ) );
            oSb.Append( ":[" );
            int nCount = 0;
            // With no schema the commands array is written empty, so the output stays valid JSON.
            if ( oSchema != null )
                foreach ( var oCmd in oSchema.Commands )
                {
                    if ( nCount > 0 )
                        oSb.Append( "," );
                    nCount++;
                    oSb.Append( Command( oCmd ) );
                }
            oSb.Append( "]}" );
            return oSb.ToString();
        }

        private static string Command( CommandSpec oCmd )
        {
            var oSb = new StringBuilder();
            oSb.Append( "{" );
            oSb.Append( Pair( "name", oCmd.Verb ) );
            oSb.Append( "," );
            // description es la linea del contrato; lo de detras son
            // anadiduras, y el consumidor ignora las que no conoce.
            oSb.Append( Pair( "description", oCmd.Description ) );
            oSb.Append( "," );
            if ( oCmd.Doc.Count > 0 )
            {
                // Doc lines are joined with LF into one string, in contract order, and escaped to
                // \n by Q.
                oSb.Append( Pair( "details", string.Join( "\n", oCmd.Doc.ToArray() ) ) );
                oSb.Append( "," );
            }
            // examples y exitCodes: solo salen cuando el comando tiene lineas.
            if ( oCmd.Examples.Count > 0 )
            {
                oSb.Append( Q( "examples" ) );
                oSb.Append( ":[" );
                int nCountE = 0;
                foreach ( var cLine in oCmd.Examples )
                {
                    if ( nCountE > 0 )
                        oSb.Append( "," );
                    nCountE++;
                    oSb.Append( Q( cLine ) );
                }
                oSb.Append( "]," );
            }
            if ( oCmd.Exits.Count > 0 )
            {
                oSb.Append( Q( "exitCodes" ) );
                oSb.Append( ":[" );
                int nCountC = 0;
                foreach ( var oNote in oCmd.Exits )
                {
                    if ( nCountC > 0 )
                        oSb.Append( "," );
                    nCountC++;
                    // The exit code is written without quotes, so it must be numeric text in the
                    // contract or the JSON will not parse.
                    oSb.Append( "{" + Q( "code" ) + ":" + oNote.Code + ","
                                + Pair( "meaning", oNote.Meaning ) + "}" );
                }
                oSb.Append( "]," );
            }

            // inputSchema: el JSON Schema de los argumentos, para quien quiera
            // validar antes de llamar.
            oSb.Append( Q( "inputSchema" ) );
            oSb.Append( ":" );
            oSb.Append( InputSchema( oCmd ) );
            oSb.Append( "," );

            // x-foxcli: lo que el JSON Schema no tiene donde decir -- alias
            // (la clave corta que de verdad va en la cli), si es posicional y
            // su orden, y si es flag; al final, readonly cuando el comando lo
            // tiene marcado.
            oSb.Append( Q( "x-foxcli" ) );
            oSb.Append( ":{" );
            int nOx = 0;
            foreach ( var oArg in oCmd.Options )
            {
                if ( nOx > 0 ) oSb.Append( "," );
                nOx++;
                oSb.Append( Extra( oArg, false, 0 ) );
            }
            int nOp = 0;
            foreach ( var oArg in oCmd.Positionals )
            {
                // Positional order counts from 1 in contract order, apart from the options counted
                // before it.
                nOp++;
                // nOx keeps counting across options and positionals so the comma goes before every
                // entry but the first.
                if ( nOx > 0 ) oSb.Append( "," );
                nOx++;
                oSb.Append( Extra( oArg, true, nOp ) );
            }
            // readonly shares the x-foxcli object with the argument entries, so an argument named
            // readonly would give a duplicate key.
            if ( oCmd.IsReadOnly )
            {
                if ( nOx > 0 ) oSb.Append( "," );
                oSb.Append( Q( "readonly" ) + ":true" );
            }
            oSb.Append( "}}" );
            return oSb.ToString();
        }

        /// <summary>
        /// JSON Schema de los argumentos del comando: properties y, si hay
        /// alguno obligatorio, required.
        /// </summary>
        internal static string InputSchema( CommandSpec oCmd )
        {
            var oSb = new StringBuilder();
            oSb.Append( "{" );
            oSb.Append( Pair( "type", "object" ) );
            oSb.Append( "," );
            oSb.Append( Q( "properties" ) );
            oSb.Append( ":{" );
            int nCount = 0;
            foreach ( var oArg in oCmd.Options )
            {
                if ( nCount > 0 ) oSb.Append( "," );
                nCount++;
                oSb.Append( Property( oArg ) );
            }
            // Options and positionals share one properties object, so an option and positional
            // with the same name would give a duplicate key.
            foreach ( var oArg in oCmd.Positionals )
            {
                if ( nCount > 0 ) oSb.Append( "," );
                nCount++;
                oSb.Append( Property( oArg ) );
            }
            oSb.Append( "}" );

            // required solo sale cuando hay al menos un argumento obligatorio.
            nCount = 0;
            foreach ( var oArg in oCmd.Options )
                if ( oArg.Required ) nCount++;
            foreach ( var oArg in oCmd.Positionals )
                if ( oArg.Required ) nCount++;
            if ( nCount > 0 )
            {
                oSb.Append( "," );
                oSb.Append( Q( "required" ) );
                oSb.Append( ":[" );
                nCount = 0;
                foreach ( var oArg in oCmd.Options )
                    if ( oArg.Required )
                    {
                        if ( nCount > 0 ) oSb.Append( "," );
                        nCount++;
                        oSb.Append( Q( oArg.Name ) );
                    }
                foreach ( var oArg in oCmd.Positionals )
                    if ( oArg.Required )
                    {
                        if ( nCount > 0 ) oSb.Append( "," );
                        nCount++;
                        oSb.Append( Q( oArg.Name ) );
                    }
                oSb.Append( "]" );
            }
            oSb.Append( "}" );
            return oSb.ToString();
        }

        private static string Property( ArgSpec oArg )
        {
            var oSb = new StringBuilder();
            oSb.Append( Q( oArg.Name ) );
            oSb.Append( ":{" );
            // An enum is always a string with its listed values; an enum with no values left
            // writes an empty enum array.
            if ( oArg.TypeName == "enum" )
            {
                oSb.Append( Pair( "type", "string" ) );
                oSb.Append( "," );
                oSb.Append( Q( "enum" ) );
                oSb.Append( ":[" );
                int nCount = 0;
                foreach ( var cValue in oArg.EnumValues )
                {
                    if ( nCount > 0 ) oSb.Append( "," );
                    nCount++;
                    oSb.Append( Q( cValue ) );
                }
                oSb.Append( "]" );
            }
            else
            {
                oSb.Append( Pair( "type", JsonType( oArg.TypeName ) ) );
                // FoxCLI manda las fechas como date a secas; para JSON Schema
                // es format date, nada mas.
                if ( oArg.TypeName == "date" )
                {
                    oSb.Append( "," );
                    oSb.Append( Pair( "format", "date" ) );
                }
            }
            if ( !string.IsNullOrEmpty( oArg.Description ) )
            {
                oSb.Append( "," );
                oSb.Append( Pair( "description", oArg.Description ) );
            }
            if ( !string.IsNullOrEmpty( oArg.DefaultValue ) )
            {
                oSb.Append( "," );
                oSb.Append( Q( "default" ) );
                oSb.Append( ":" );
                oSb.Append( DefaultJson( oArg ) );
            }
            oSb.Append( "}" );
            return oSb.ToString();
        }

        /// <summary>Default con su tipo, porque "60" no es 60 ni para el que consume ni para JSON lo es.</summary>
        private static string DefaultJson( ArgSpec oArg )
        {
            long nInt;
            // An int default is written as a bare number only if it parses as a whole number with
            // an optional sign, e.g. "60" gives 60; "6.0" falls through to a quoted string.
            if ( oArg.TypeName == "int" && long.TryParse( oArg.DefaultValue,
                    System.Globalization.NumberStyles.AllowLeadingSign,
                    System.Globalization.CultureInfo.InvariantCulture, out nInt ) )
                return nInt.ToString( System.Globalization.CultureInfo.InvariantCulture );

            double nNum;
            // A num default accepts sign and decimal point in invariant culture; "R" keeps
            // round-trip digits, e.g. "0.1" stays 0.1. Thousands separators or exponents fall back
            // to a quoted string.
            if ( oArg.TypeName == "num" && double.TryParse( oArg.DefaultValue,
                     System.Globalization.NumberStyles.AllowLeadingSign
                     | System.Globalization.NumberStyles.AllowDecimalPoint,
                     System.Globalization.CultureInfo.InvariantCulture, out nNum ) )
                return nNum.ToString( "R", System.Globalization.CultureInfo.InvariantCulture );

            bool lVal;
            // A flag default of true or false, in any case, is written as a JSON boolean.
            if ( oArg.TypeName == "flag" && bool.TryParse( oArg.DefaultValue, out lVal ) )
                return lVal ? "true" : "false";

            // Any other type, or a default that fails to parse, stays a JSON string.
            return Q( oArg.DefaultValue );
        }

        /// <summary>x-foxcli, lo que JSON Schema no sabe expresar.</summary>
        private static string Extra( ArgSpec oArg, bool lPositional, int nOrder )
        {
            var oSb = new StringBuilder();
            oSb.Append( Q( oArg.Name ) );
            oSb.Append( ":{" );
            // alias is always written, as "" when there is none, so consumers can read it without
            // a presence check.
            oSb.Append( Pair( "alias", oArg.Alias ) );
            oSb.Append( "," );
            oSb.Append( Q( "positional" ) );
            oSb.Append( ":" );
            if ( lPositional )
            {
                oSb.Append( "true" );
                oSb.Append( "," );
                oSb.Append( Q( "order" ) );
                oSb.Append( ":" );
                oSb.Append( nOrder.ToString() );
            }
            else
                oSb.Append( "false" );
            oSb.Append( "," );
            oSb.Append( Q( "flag" ) );
            oSb.Append( ":" );
            if ( oArg.IsFlag )
                oSb.Append( "true" );
            else
                oSb.Append( "false" );
            oSb.Append( "}" );
            return oSb.ToString();
        }

        /// <summary>
        /// Tipo FoxCLI a tipo JSON Schema. date viaja como string con
        /// format date y flag como boolean, que es lo que significa en todo
        /// el catalogo.
        /// </summary>
        private static string JsonType( string cType )
        {
            switch ( cType )
            {
                case "int":  return "integer";
                case "num":  return "number";
                case "flag": return "boolean";
                // str, date, enum and any unknown type all map to string.
                default:     return "string";
            }
        }

        private static string Q( string cText )
        {
            // Character 34 is the double quote that delimits every JSON string here.
            string cQuote = new string( Convert.ToChar( 34 ), 1 );
            return cQuote + OutputFormat.JsonEscape( cText ) + cQuote;
        }

        private static string Pair( string cName, string cValue )
        {
            return Q( cName ) + ":" + Q( cValue );
        }
    }
}
