using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace FoxCli.Host
{
    // =========================================================================
    //  Modelos del contrato
    // -------------------------------------------------------------------------
    //  El contrato lo genera FoxCLI a partir de la ayuda del fuente con
    //  `foxcli --@schema`. El host lo consume para saber que verbos existen,
    //  que argumentos exigen y como validarlos -- sin esto seria un despachador
    //  mudo capaz de repartir flags y nada mas.
    //
    //  Modelo PLANO a proposito: el contrato es texto, una fila por linea con
    //  los campos separados por |. Limite real: un comando no lleva
    //  subcomandos.
    // =========================================================================
    public class ArgSpec
    {
        public string       Name            { get; set; }
        public string       Alias           { get; set; }  // clave corta
        public string       TypeName        { get; set; }  // str|int|num|date|flag|enum
        public bool         Required        { get; set; }
        public string       Description     { get; set; }
        public bool         IsFlag          { get; set; }
        /// <summary>Valores de una enum | en el orden en que estan en el contrato.</summary>
        public List<string> EnumValues      { get; set; }
        public string       DefaultValue    { get; set; }  // "" si no tiene default

        public ArgSpec()
        {
            Name         = "";
            Alias        = "";
            TypeName     = "str";
            Description  = "";
            DefaultValue = "";
            EnumValues   = new List<string>();
        }

        public bool Matches( string cName )
        {
            if ( string.Equals( Name, cName, StringComparison.OrdinalIgnoreCase ) )
                return true;
            if ( Alias.Length > 0 && string.Equals( Alias, cName, StringComparison.OrdinalIgnoreCase ) )
                return true;
            return false;
        }
    }

    public class ExitNote
    {
        public string Code    { get; set; }
        public string Meaning { get; set; }

        public ExitNote( string cCode, string cMeaning )
        {
            Code    = cCode;
            Meaning = cMeaning;
        }
    }

    public class CommandSpec
    {
        public string            Verb        { get; set; }
        public string            Method      { get; set; }  // device_port_list
        public string            Description { get; set; }
        public List<ArgSpec>     Options     { get; set; }
        public List<ArgSpec>     Positionals { get; set; }
        // Fichas: prosa larga que viaja en el mismo contrato, de modo que la
        // ayuda y describe dispongan de ella sin fichero aparte. Varias lineas
        // seguidas se unen con LF en describe. El orden de aparicion es el de
        // impresion de la ficha.
        public List<string>      Doc         { get; set; }
        public List<string>      Examples    { get; set; }
        public List<ExitNote>    Exits       { get; set; }
        public List<String>      Signature   { get; set; }
        public Boolean           IsSigned    { get; set; }
        public bool              IsReadOnly  { get; set; }   // lo marca una linea ann|verbo|readonly

        public CommandSpec()
        {
            Verb        = "";
            Method      = "";
            Description = "";
            Options     = new List<ArgSpec>();
            Positionals = new List<ArgSpec>();
            Signature   = new List<String>();
            Doc         = new List<string>();
            Examples    = new List<string>();
            Exits       = new List<ExitNote>();
        }

        public ArgSpec FindPositional( string cName )
        {
            foreach ( var oArg in Positionals )
                if ( string.Equals( oArg.Name, cName, StringComparison.OrdinalIgnoreCase ) )
                    return oArg;
            return null;
        }

        public ArgSpec FindOption( string cName )
        {
            foreach ( var oArg in Options )
                if ( oArg.Matches( cName ) )
                    return oArg;
            return null;
        }
    }

    public class CommandSchema
    {
        public string         CliName     { get; set; }
        public string         CliVersion  { get; set; }
        public List<CommandSpec> Commands { get; set; }

        /// <summary>
        /// Si el contrato no existe o esta vacio, el host arranca igual pero no
        /// sabe validar nada.
        /// </summary>
        public bool  IsEmpty        { get => Commands.Count == 0; }
        // Idioma en el que viene ESTE contrato (el que fija su cabecera LNG).
        // Vacio si el catalogo no declara idiomas, o si el .commands.txt es de un
        // binario anterior a G3.18.1: viejo no es roto, es vacio.
        public string Lang { get; set; } = "";
        public string Seal { get; set; } = "";

        public string McpSeal { get; set; } = "";

        // Prosa, ejemplos y codigos de salida del programa: las lineas
        // doc/exa/ext que llegan antes del primer cmd.
        public List<string> Doc      { get; set; }
        public List<string> Examples { get; set; }
        public List<ExitNote> Exits  { get; set; }

        public CommandSchema()
        {
            CliName        = "";
            CliVersion     = "";
            Commands       = new List<CommandSpec>();
            Doc     = new List<string>();
            Examples       = new List<string>();
            Exits          = new List<ExitNote>();
        }

        /// <summary>Primera linea de prosa, que sirve de resumen</summary>
        public string Summary()
        {
            // Blank entries are skipped; Parse never adds them since empty lines are skipped
            // earlier, but Doc is publicly settable.
            foreach ( var cLine in Doc )
                if ( cLine.Length > 0 )
                    return cLine;
            return "";
        }


        // =====================================================================
        //  Lectura del contrato
        // =====================================================================

        public static CommandSchema Load( string cPath )
        {
            // A missing or unreadable file gives an empty schema rather than an error, so the host
            // still starts with IsEmpty true.
            if ( !File.Exists( cPath ) )
                return new CommandSchema();   // vacio: el host muestra el aviso y sigue
            string cText;
            try   { cText = Compartido.LeerCompartido(cPath, Encoding.UTF8); }
            catch { return new CommandSchema(); }
            return Parse( cText );
        }

        /// <summary>
        /// Parsea el contrato. Las lineas que no reconoce se ignoran en silencio,
        /// igual que hace FoxCLI al cargarlo, para que un contrato de version
        /// posterior no rompa este host.
        /// </summary>
        public static CommandSchema Parse( string cText )
        {
            var oSchema  = new CommandSchema();
            if ( string.IsNullOrEmpty( cText ) )
                return oSchema;

            // CRLF is folded to LF first so no line keeps a trailing CR; a lone CR stays inside a
            // line and is later removed by Trim only at the ends.
            var aLines   = cText.Replace( "\r\n", "\n" ).Split( '\n' );
            CommandSpec oCurrent = null;

            foreach ( var cRaw in aLines )
            {
                var cLine = cRaw.Trim();
                if ( cLine.Length == 0 || cLine.StartsWith( "#" ) )
                    continue;

                // Splitting on | means no field can hold a |, except the last one read through
                // Rest, which joins the tail back together.
                var aParts = cLine.Split( '|' );
                switch ( aParts[0].Trim().ToLowerInvariant() )
                {
                    case "cli":
                        if ( aParts.Length > 1 ) oSchema.CliName    = aParts[1].Trim();
                        break;
                    case "ver":
                        if ( aParts.Length > 1 ) oSchema.CliVersion = aParts[1].Trim();
                        break;
                    case "lng":
                        if ( aParts.Length > 1 ) oSchema.Lang       = aParts[1].Trim();
                        break;
                    case "sel":
                        if ( aParts.Length > 1 ) oSchema.Seal       = aParts[1].Trim();
                        break;
                    case "mcp":
                        if ( aParts.Length > 1 ) oSchema.McpSeal    = aParts[1].Trim();
                        break;
                    // A cmd line opens a new current command; every later opt, flg, pos, sig, doc,
                    // exa and ext line belongs to it until the next cmd.
                    case "cmd":
                        oCurrent = new CommandSpec();
                        oCurrent.Verb        = Field( aParts, 1 );
                        oCurrent.Method      = Field( aParts, 2 );
                        oCurrent.Description = Field( aParts, 3 );
                        // Duplicate verbs are both kept, but FindCommand and ann only ever reach
                        // the first one.
                        oSchema.Commands.Add( oCurrent );
                        break;
                    case "opt":
                        // opt, flg, pos and sig lines before the first cmd have nowhere to go and
                        // are dropped.
                        if ( oCurrent != null )
                        {
                            var oArg = MakeArg( aParts );
                            oCurrent.Options.Add( oArg );
                        }
                        break;
                    case "flg":
                        if ( oCurrent != null )
                        {
                            var oArg = new ArgSpec();
                            oArg.Name        = Field( aParts, 1 );
                            oArg.TypeName    = "flag";
                            oArg.IsFlag      = true;
                            oArg.Description = Field( aParts, 2 );
                            // flg lines carry name, description, alias, in a different order from
                            // opt and pos lines, which MakeArg reads.
                            oArg.Alias       = Field( aParts, 3 );  // flg|verbose|...|v|...
                            oCurrent.Options.Add( oArg );
                        }
                        break;
                    case "pos":
                        if ( oCurrent != null )
                        {
                            var oArg = MakeArg( aParts );
                            oCurrent.Positionals.Add( oArg );
                        }
                        break;
                    case "sig":
                        if ( oCurrent != null )
                        {
                           oCurrent.IsSigned = true;
                           // Empty items in the comma list are skipped, so "a,,b" gives two
                           // entries; IsSigned is still set even if none remain.
                           foreach ( var cName in Field( aParts, 1 ).Split( ',' ) )
                              if ( cName.Trim().Length > 0 )
                                    oCurrent.Signature.Add( cName.Trim() );
                        }
                        break;
                    case "ann":
                        // ann|<verb>|<key>|<value> -- por ahora solo marca readonly;
                        // una clave desconocida se ignora sin mas.
                        var oVerb = oSchema.FindCommand( Field( aParts, 1 ) );
                        if ( oVerb != null
                             && string.Equals( Field( aParts, 2 ), "readonly",
                                               StringComparison.OrdinalIgnoreCase ) )
                            oVerb.IsReadOnly = true;
                        break;
                    case "doc":
                        // Antes del primer cmd la linea es del programa; despues,
                        // del comando en curso.
                        if ( oCurrent == null )
                            oSchema.Doc.Add( Rest( aParts, 1 ) );
                        else
                            oCurrent.Doc.Add( Rest( aParts, 1 ) );
                        break;
                    case "exa":
                        if ( oCurrent == null )
                            oSchema.Examples.Add( Rest( aParts, 1 ) );
                        else
                            oCurrent.Examples.Add( Rest( aParts, 1 ) );
                        break;
                    case "ext":
                        // ext|codigo|significado, con el mismo reparto que doc y exa.
                        if ( oCurrent == null )
                            oSchema.Exits.Add( new ExitNote( Field( aParts, 1 ), Rest( aParts, 2 ) ) );
                        else
                            oCurrent.Exits.Add( new ExitNote( Field( aParts, 1 ), Rest( aParts, 2 ) ) );
                        break;
                }
            }

            return oSchema;
        }


        /// <summary>
        /// Campo de una linea del contrato que ha cortado en | con
        ///  split: aParts[0] es la etiqueta cmd, opt, pos, etc. Los campos que no
        /// vienen en la linea se devuelven vacios para no partir por nulo. El
        /// valor se recorta.
        /// </summary>
        private static string Field( string[] aParts, int nIndex )
        {
            // Missing fields come back as "" rather than null, so callers can use Length and
            // Equals without checks.
            if ( nIndex >= aParts.Length )
                return "";
            return aParts[nIndex].Trim();
        }


        // =================================================================
        //  Resto de la linea desde nIndex: el ultimo campo puede llevar |,
        //  asi que se recompone con Join y se recorta.
        // =================================================================
        private static string Rest( string[] aParts, int nIndex )
        {
            if ( nIndex >= aParts.Length )
                return "";
            List<string> aTail = new List<string>();
            for ( int n = nIndex; n < aParts.Length; n++ )
                aTail.Add( aParts[n] );
            // E.g. "doc|a|b" with nIndex 1 returns "a|b"; only the whole result is trimmed, not
            // each piece.
            return string.Join( "|", aTail.ToArray() ).Trim();
        }

        private static ArgSpec MakeArg( string[] aParts )
        {
            var oArg         = new ArgSpec();
            oArg.Name        = Field( aParts, 1 );
            var cType        = Field( aParts, 2 );
            // Only the exact text "1" marks required; "true" or "yes" leave it optional.
            oArg.Required    = Field( aParts, 3 ) == "1";
            oArg.Description = Field( aParts, 4 );
            oArg.Alias       = Field( aParts, 5 );
            oArg.DefaultValue= Field( aParts, 6 );

            // A missing or empty type defaults to str.
            if ( string.IsNullOrEmpty( cType ) )
                cType = "str";
            // Any comma in the type field makes an enum, and the values keep their case and order;
            // a single-value enum needs a trailing comma, e.g. "on," gives [on].
            if ( cType.Contains( "," ) )
            {
                // una lista separada por comas es una enum: se parte aqui en
                // sus valores para que nadie tenga que saberlo.
                oArg.TypeName = "enum";
                foreach ( var cValue in cType.Split( ',' ) )
                    if ( cValue.Trim().Length > 0 )
                        oArg.EnumValues.Add( cValue.Trim() );
            }
            else
                oArg.TypeName = cType.ToLowerInvariant();

            return oArg;
        }

        // =====================================================================
        //  Ayuda: sale del contrato.
        // =====================================================================


        /// <summary>Busca un comando por su verbo.</summary>
        public CommandSpec FindCommand( string cVerb )
        {
            foreach ( var oCmd in Commands )
                if ( string.Equals( oCmd.Verb, cVerb, StringComparison.OrdinalIgnoreCase ) )
                    return oCmd;
            return null;
        }

        /// <summary>
        /// Ayuda del programa: lo que entrega --help. cHostVerb y cHostDesc
        /// anaden la fila de un verbo propio del host.
        /// </summary>
        public string BuildHelp( string cExeName,
                                 string cHostVerb = "",
                                 string cHostDesc = "" )
        {
            var oSb = new StringBuilder();
            oSb.AppendLine( cExeName + " -- " + CliName );
            if ( Summary().Length > 0 )
                oSb.AppendLine( Summary() );
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "usage", Msg.T( "usage_general", cExeName ) ) );
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "commands" ) );

            // 14 is the minimum width; a longer verb widens it to its length plus two, e.g. a
            // 20-character verb gives 22, so there are always at least two spaces before the
            // description.
            int nCol = 14;   //Alineacion columnas
            foreach ( var oCmd in Commands )
                if ( oCmd.Verb.Length + 2 > nCol )
                    nCol = oCmd.Verb.Length + 2;
            // The host verb is counted in the width even when only shown after the contract verbs,
            // so all rows line up.
            if ( cHostVerb.Length + 2 > nCol )
                nCol = cHostVerb.Length + 2;

            foreach ( var oCmd in Commands )
                oSb.AppendLine( HelpRow( oCmd.Verb, nCol, oCmd.Description ) );
            // The host verb row is added only when a verb is given; cHostDesc alone shows nothing.
            if ( cHostVerb.Length > 0 )
                oSb.AppendLine( HelpRow( cHostVerb, nCol, cHostDesc ) );


            // Only the program's examples are printed here; program-level doc lines past the first
            // and Exits are not shown.
            AppendExamples( oSb, Examples );
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "more_help", cExeName ) );
            return oSb.ToString();
        }

        /// <summary>Ejemplos: cabecera traducida y una linea por cada uno, con la sangria de las filas.</summary>
        private static void AppendExamples( StringBuilder oSb, List<string> aExamples )
        {
            if ( aExamples.Count == 0 )
                return;
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "examples" ) );
            foreach ( var cLine in aExamples )
                oSb.AppendLine( "  " + cLine );
        }

        /// <summary>Codigos de salida: cabecera traducida y una fila por codigo.</summary>
        private static void AppendExits( StringBuilder oSb,
            List<ExitNote> aExits, int  nCol )
        {
            if ( aExits.Count == 0 )
                return;
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "exit_codes" ) );
            foreach ( var oNote in aExits )
                oSb.AppendLine( HelpRow( oNote.Code, nCol, oNote.Meaning ) );
        }

        /// <summary>Prosa del comando: una linea en blanco y, debajo, una linea por cada una.</summary>
        private static void AppendDoc( StringBuilder oSb,
            List<string> aDoc )
        {
            if ( aDoc.Count == 0 )
                return;
            oSb.AppendLine();
            foreach ( var cLine in aDoc )
                oSb.AppendLine( cLine );
        }

        /// <summary>
        /// Fila de dos columnas con la izquierda rellenada hasta nCol. Sin
        /// descripcion sale solo la etiqueta, sin relleno a la derecha.
        /// </summary>
        private static string HelpRow( string cLabel,
                                       int nCol,
                                       string cDesc )
        {
            // With no description the label is not padded, so no row ends in trailing spaces.
            if ( string.IsNullOrEmpty( cDesc ) )
                return "  " + cLabel;
            return "  " + cLabel.PadRight( nCol ) + cDesc;
        }


        /// <summary>
        /// Marcador del tipo en la sintaxis de la ayuda. El contrato envia
        /// date y la ayuda muestra el marcador traducido de fecha; el resto
        /// de tipos sale con su nombre.
        /// </summary>
        public static string Marcador( string cTypeName )
        {
            if ( cTypeName == "date" )
                return Msg.T( "date_placeholder" );
            return cTypeName;   // str, int, num y el resto salen tal cual
        }

        /// <summary>
        /// Ayuda de un comando concreto: sintaxis, prosa y parametros. Lleva el
        /// nombre del ejecutable por delante
        /// </summary>
        public string BuildCommandHelp( string cExeName, CommandSpec oCmd )
        {
            var oSb = new StringBuilder();

            // la linea de uso, con la forma de cada parametro, p. ej.
            // stats --device <dispositivo> <mac>
            string cUsage = cExeName + " " + oCmd.Verb;
            // Only required options go in the usage line; optional ones show only under the
            // options list below.
            foreach ( var oArg in oCmd.Options )
                if ( oArg.Required )
                    cUsage += " --" + oArg.Name + " <" + Marcador( oArg.TypeName ) + ">";
            foreach ( var oArg in oCmd.Positionals )
                if ( oArg.Required )
                    cUsage += " <" + oArg.Name + ">";
                else
                    cUsage += " [" + oArg.Name + "]";

            oSb.AppendLine( oCmd.Verb + " -- " + oCmd.Description );
            oSb.AppendLine();
            oSb.AppendLine( Msg.T( "usage", cUsage ) );
            AppendDoc( oSb, oCmd.Doc );

            // anchura de la columna de la izquierda: el parametro mas largo
            int nCol = 28;
            foreach ( var oArg in oCmd.Options )
                if ( OptionUsage( oArg ).Length + 2 > nCol )
                    nCol = OptionUsage( oArg ).Length + 2;
            foreach ( var oArg in oCmd.Positionals )
                if ( oArg.Name.Length + 2 > nCol )
                    nCol = oArg.Name.Length + 2;


            if ( oCmd.Options.Count > 0 )
            {
                oSb.AppendLine();
                oSb.AppendLine( Msg.T( "options" ) );
                foreach ( var oArg in oCmd.Options )
                    oSb.AppendLine( HelpRow( OptionUsage( oArg ), nCol, OptionNote( oArg ) ) );
            }

            if ( oCmd.Positionals.Count > 0 )
            {
                oSb.AppendLine();
                oSb.AppendLine( Msg.T( "arguments" ) );
                foreach ( var oArg in oCmd.Positionals )
                    oSb.AppendLine( HelpRow( oArg.Name, nCol, OptionNote( oArg ) ) );
            }
            AppendExamples( oSb, oCmd.Examples );
            // Exit codes come last, after examples, and use the parameter column width.
            AppendExits( oSb, oCmd.Exits, nCol );

            return oSb.ToString();
        }

        /// <summary>
        /// Linea de uso de un comando: nombre del ejecutable, verbo, opciones
        /// obligatorias y argumentos en la notacion de la ayuda, en el orden del
        /// contrato. Las opciones no obligatorias se resumen en [opciones].
        /// Con lHuman el tipo de cada opcion sale con palabra legible.
        /// </summary>
        public static string UsageLine( string cExeName,
                                        CommandSpec oCmd,
                                        bool lHuman = false )
        {
            string cLine = cExeName + " " + oCmd.Verb;
            bool lHayOpcionales = false;
            foreach ( var oArg in oCmd.Options )
                if ( oArg.Required )
                    cLine += " --" + oArg.Name + " <"
                             + ( lHuman ? TypeWord( oArg ) : oArg.TypeName ) + ">";
                else
                    lHayOpcionales = true;
            foreach ( var oArg in oCmd.Positionals )
                if ( oArg.Required )
                    cLine += " <" + oArg.Name + ">";
                else
                    cLine += " [" + oArg.Name + "]";
            // Optional options are not listed one by one but summed up in a single [opciones] at
            // the end, after positionals.
            if ( lHayOpcionales )
                cLine += " [opciones]";
            return cLine;
        }

        /// <summary>
        /// Tipo de un argumento con palabra legible para quien lee el mensaje:
        /// str, int, num y date traducidos; una enum, sus valores separados
        /// por |; el resto tal cual.
        /// </summary>
        public static string TypeWord( ArgSpec oArg )
        {
            switch ( oArg.TypeName )
            {
                case "str":  return Msg.T( "type_text" );
                case "int":  return Msg.T( "type_int" );
                case "num":  return Msg.T( "type_num" );
                case "date": return Msg.T( "type_date" );
                // Enum values are joined with |, e.g. [a, b] gives "a|b".
                case "enum": return string.Join( "|", oArg.EnumValues.ToArray() );
                default:     return oArg.TypeName;
            }
        }

        /// <summary>
        /// Forma larga de un parametro para la ayuda:
        ///   -h, --help      --output <fichero>     --type BRAND|OPEN   --force
        /// </summary>
        private static string OptionUsage( ArgSpec oArg )
        {
            string cLead = "";
            if ( oArg.Alias.Length > 0 )
                cLead = "-" + oArg.Alias + ", ";
            cLead = cLead + "--" + oArg.Name;

            if ( oArg.IsFlag )
                return cLead;
            if ( oArg.TypeName == "enum" )
                return cLead + " " + string.Join( "|", oArg.EnumValues.ToArray() );
            return cLead + " <" + Marcador( oArg.TypeName ) + ">";
        }

        /// <summary>
        /// Texto de la columna de la derecha: descripcion mas las marcas
        /// traducidas de obligatorio y por defecto.
        /// </summary>
        private static string OptionNote( ArgSpec oArg )
        {
            string cNote = oArg.Description;
            if ( oArg.Required )
                cNote = ( cNote + " " + Msg.T( "required" ) ).Trim();
            if ( oArg.DefaultValue.Length > 0 )
                cNote = ( cNote + " " + Msg.T( "default", oArg.DefaultValue ) ).Trim();
            return cNote;
        }

    }
}
