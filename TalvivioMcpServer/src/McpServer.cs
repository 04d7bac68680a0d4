using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp.Server;

namespace Talvivio.Mcp;

// An MCP server over one client: JSON-RPC 2.0, one message per line. It answers "initialize", "ping",
// "tools/list" and "tools/call", ignores notifications, and runs each call on its own task so that a slow
// call does not hold the others; what it writes goes out one message at a time.
public class McpServer
{
    private readonly object _candado = new object();
    private readonly List<McpTool> _tools = new List<McpTool>();
    private readonly SemaphoreSlim _escritura = new SemaphoreSlim(1, 1);
    private TextWriter _salida;

    public string Name { get; private set; }
    public string Version { get; private set; }

    public McpServer(string name, string version)
    {
        Name = name;
        Version = version;
    }

    public void AddTool(McpTool tool)
    {
        lock (_candado) { _tools.Add(tool); }
    }

    // Takes the tool of that name off the server; false when there was none.
    public bool RemoveTool(string name)
    {
        lock (_candado) { return _tools.RemoveAll(t => t.Name == name) > 0; }
    }

    public McpTool FindTool(string name)
    {
        lock (_candado) { return _tools.Find(t => t.Name == name); }
    }

    // The tools as they are now.
    public McpTool[] Tools()
    {
        lock (_candado) { return _tools.ToArray(); }
    }

    // Tells the client that the list of tools changed; nothing is sent while no client is being served.
    public Task NotifyToolsChanged()
    {
        JsonObject aviso = new JsonObject();
        aviso["jsonrpc"] = "2.0";
        aviso["method"] = "notifications/tools/list_changed";
        return EscribirAsync(aviso);
    }

    // Serves the client on the other end of the reader and the writer until the reader ends, then waits
    // for the calls still running.
    public async Task ServeAsync(TextReader entrada, TextWriter salida, CancellationToken ct = default)
    {
        _salida = salida;
        List<Task> enCurso = new List<Task>();
        string linea;
        while ((linea = await entrada.ReadLineAsync(ct)) != null)
        {
            if (string.IsNullOrWhiteSpace(linea)) continue;
            JsonObject mensaje;
            try { mensaje = JsonNode.Parse(linea) as JsonObject; }
            catch (Exception) { mensaje = null; }
            if (mensaje == null)
            {
                await EscribirAsync(Error(null, -32700, "parse error"));
                continue;
            }
            // Notifications and answers carry no method or no id, and nothing is answered to them.
            if (mensaje["method"] == null || mensaje["id"] == null) continue;
            enCurso.RemoveAll(t => t.IsCompleted);
            enCurso.Add(Task.Run(() => AtenderAsync(mensaje, ct)));
        }
        await Task.WhenAll(enCurso);
    }

    private async Task AtenderAsync(JsonObject peticion, CancellationToken ct)
    {
        JsonNode id = peticion["id"].DeepClone();
        JsonNode parametros = peticion["params"];
        JsonObject respuesta;
        switch (McpChildBridge.Text(peticion, "method"))
        {
            case "initialize":
                JsonObject capacidades = new JsonObject();
                capacidades["tools"] = new JsonObject { ["listChanged"] = true };
                JsonObject inicio = new JsonObject();
                string version = McpChildBridge.Text(parametros, "protocolVersion");
                inicio["protocolVersion"] = string.IsNullOrEmpty(version) ? McpSession.PROTOCOL_VERSION : version;
                inicio["capabilities"] = capacidades;
                inicio["serverInfo"] = new JsonObject { ["name"] = Name, ["version"] = Version };
                respuesta = Resultado(id, inicio);
                break;
            case "ping":
                respuesta = Resultado(id, new JsonObject());
                break;
            case "tools/list":
                JsonArray lista = new JsonArray();
                foreach (McpTool tool in Tools()) lista.Add(tool.ToJson());
                respuesta = Resultado(id, new JsonObject { ["tools"] = lista });
                break;
            case "tools/call":
                string nombre = McpChildBridge.Text(parametros, "name");
                McpTool elegida = FindTool(nombre);
                if (elegida == null)
                {
                    respuesta = Error(id, -32602, "unknown tool: " + nombre);
                    break;
                }
                JsonNode args = parametros["arguments"] == null ? new JsonObject() : parametros["arguments"].DeepClone();
                JsonNode resultado;
                // A tool that throws answers as a tool error, and the server goes on.
                try { resultado = await elegida.InvokeAsync(args, ct); }
                catch (Exception ex) { resultado = McpToolResult.ErrorJson(new JsonObject { ["error"] = ex.Message }); }
                respuesta = Resultado(id, resultado);
                break;
            default:
                respuesta = Error(id, -32601, "method not found: " + McpChildBridge.Text(peticion, "method"));
                break;
        }
        await EscribirAsync(respuesta);
    }

    private async Task EscribirAsync(JsonObject mensaje)
    {
        TextWriter salida = _salida;
        if (salida == null) return;
        await _escritura.WaitAsync();
        try
        {
            await salida.WriteLineAsync(mensaje.ToJsonString());
            await salida.FlushAsync();
        }
        finally { _escritura.Release(); }
    }

    internal static JsonObject Resultado(JsonNode id, JsonNode resultado)
    {
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["result"] = resultado };
    }

    internal static JsonObject Error(JsonNode id, int codigo, string texto)
    {
        JsonObject error = new JsonObject { ["code"] = codigo, ["message"] = texto };
        return new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["error"] = error };
    }
}
