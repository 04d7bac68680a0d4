using System;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;

// An MCP host over stdio that publishes the tools of the child servers named on its command line, one
// argument per child: "alias=command arg...". Each child's status goes to stderr.
McpChildOptions opciones = new McpChildOptions { Log = Console.Error.WriteLine };
using McpChildren hijos = new McpChildren(opciones);
foreach (string argumento in args)
{
    int igual = argumento.IndexOf('=');
    string[] partes = argumento.Substring(igual + 1).Split(' ', StringSplitOptions.RemoveEmptyEntries);
    hijos.Open(new McpChildSpec(argumento.Substring(0, Math.Max(igual, 0)), partes[0], partes[1..]));
}

McpServer servidor = new McpServer("talvivio-mcp-example", opciones.ClientVersion);
hijos.Publish(servidor);
hijos.Watch(servidor);
foreach (McpChildStatus estado in hijos.Status())
    Console.Error.WriteLine("mcp " + estado.Alias + ": alive " + estado.Alive + ", tools " + estado.Tools
        + ", published " + estado.Published + ", hidden " + estado.Hidden + ", not published " + estado.NotPublished);

await servidor.ServeAsync(Console.In, Console.Out);
