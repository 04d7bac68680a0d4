using System;
using System.Collections.Concurrent;
using System.IO;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp;

// The client side of one pipe to an MCP server: a reader over what the server writes, and requests
// matched to their answers by id. When the server's output ends, every request still waiting fails at
// once, and so does every later one.
public class McpSession
{
    public const string PROTOCOL_VERSION = "2025-06-18";

    private readonly TextReader _entrada;
    private readonly TextWriter _salida;
    private readonly object _escritura = new object();
    private readonly ConcurrentDictionary<long, TaskCompletionSource<JsonObject>> _esperando =
        new ConcurrentDictionary<long, TaskCompletionSource<JsonObject>>();
    private readonly CancellationTokenSource _parar = new CancellationTokenSource();
    private long _siguienteId;
    private volatile string _cerrada;

    // Starts reading what the server writes right away.
    public McpSession(TextReader entrada, TextWriter salida)
    {
        _entrada = entrada;
        _salida = salida;
        Task.Run(LeerAsync);
    }

    // Stops the reader; the requests still waiting fail.
    public void StopReader()
    {
        Cerrar("reader_stopped");
        _parar.Cancel();
    }

    // Says hello: "initialize" with the client's name and version, then "notifications/initialized".
    public bool Greet(string clientName, string clientVersion, int timeoutMs, out string reason)
    {
        JsonObject parametros = new JsonObject
        {
            ["protocolVersion"] = PROTOCOL_VERSION,
            ["capabilities"] = new JsonObject(),
            ["clientInfo"] = new JsonObject { ["name"] = clientName, ["version"] = clientVersion }
        };
        JsonObject respuesta = Request("initialize", parametros, timeoutMs, out reason);
        if (respuesta == null) return false;
        if (respuesta["result"] == null) { reason = "greeting_refused"; return false; }
        Enviar(new JsonObject { ["jsonrpc"] = "2.0", ["method"] = "notifications/initialized" });
        return true;
    }

    // Sends a request and waits for its answer: the whole answer object (with "result" or "error"), or
    // null with the reason ("timeout", "closed", ...) when none came.
    public JsonObject Request(string method, JsonNode parameters, int timeoutMs, out string reason)
    {
        reason = _cerrada;
        if (reason != null) return null;
        long id = Interlocked.Increment(ref _siguienteId);
        TaskCompletionSource<JsonObject> espera = new TaskCompletionSource<JsonObject>(TaskCreationOptions.RunContinuationsAsynchronously);
        _esperando[id] = espera;
        JsonObject peticion = new JsonObject { ["jsonrpc"] = "2.0", ["id"] = id, ["method"] = method };
        if (parameters != null) peticion["params"] = parameters;
        // The pipe may have closed between the check above and now: the reader has already failed
        // what was waiting, so this request is failed here.
        if (!Enviar(peticion) || _cerrada != null) espera.TrySetResult(null);
        bool llego = espera.Task.Wait(timeoutMs);
        _esperando.TryRemove(id, out _);
        if (!llego) { reason = "timeout"; return null; }
        reason = espera.Task.Result == null ? _cerrada ?? "closed" : null;
        return espera.Task.Result;
    }

    private bool Enviar(JsonObject mensaje)
    {
        try
        {
            lock (_escritura)
            {
                _salida.WriteLine(mensaje.ToJsonString());
                _salida.Flush();
            }
            return true;
        }
        catch (Exception) { return false; }
    }

    private async Task LeerAsync()
    {
        try
        {
            string linea;
            while ((linea = await _entrada.ReadLineAsync(_parar.Token)) != null)
            {
                JsonObject mensaje;
                try { mensaje = JsonNode.Parse(linea) as JsonObject; }
                catch (Exception) { continue; }
                if (mensaje == null) continue;
                JsonNode id = mensaje["id"];
                if (mensaje["method"] != null)
                {
                    // A request from the server: a ping is answered, anything else is refused.
                    // Notifications are let go.
                    if (id == null) continue;
                    Enviar(Server.McpChildBridge.Text(mensaje, "method") == "ping"
                        ? McpServer.Resultado(id.DeepClone(), new JsonObject())
                        : McpServer.Error(id.DeepClone(), -32601, "method not found"));
                    continue;
                }
                if (id is JsonValue valor && valor.TryGetValue(out long numero)
                    && _esperando.TryGetValue(numero, out TaskCompletionSource<JsonObject> espera))
                    espera.TrySetResult(mensaje);
            }
        }
        catch (Exception) { }
        Cerrar("closed");
    }

    private void Cerrar(string motivo)
    {
        if (_cerrada == null) _cerrada = motivo;
        foreach (TaskCompletionSource<JsonObject> espera in _esperando.Values) espera.TrySetResult(null);
    }
}

// What a "tools/list" gave.
public class McpToolList
{
    public bool Ok { get; internal set; }
    public string Reason { get; internal set; }
    // The "tools" array as JSON text.
    public string ToolsJson { get; internal set; }
    public int Count { get; internal set; }
}

// What a "tools/call" gave. Ok means the server answered the call with a result, even one with isError.
public class McpToolCall
{
    public bool Ok { get; internal set; }
    public bool IsError { get; internal set; }
    // The "content" array as JSON text.
    public string ContentJson { get; internal set; }
    // Why no result came: "timeout", "closed", "rpc_error", ...
    public string Reason { get; internal set; }
    // The message of the JSON-RPC error the server answered with, if it did.
    public string RpcMessage { get; internal set; }
}

// The two requests the bridge makes of a child server.
public static class McpTools
{
    public static McpToolList List(McpSession session, int timeoutMs)
    {
        McpToolList lista = new McpToolList();
        JsonObject respuesta = session.Request("tools/list", new JsonObject(), timeoutMs, out string motivo);
        JsonArray tools = respuesta?["result"]?["tools"] as JsonArray;
        if (tools == null)
        {
            lista.Reason = respuesta == null ? motivo : "bad_answer";
            return lista;
        }
        lista.Ok = true;
        lista.ToolsJson = tools.ToJsonString();
        lista.Count = tools.Count;
        return lista;
    }

    public static McpToolCall Call(McpSession session, string tool, string argsJson, int timeoutMs)
    {
        McpToolCall llamada = new McpToolCall();
        JsonObject parametros = new JsonObject
        {
            ["name"] = tool,
            ["arguments"] = JsonNode.Parse(string.IsNullOrWhiteSpace(argsJson) ? "{}" : argsJson)
        };
        JsonObject respuesta = session.Request("tools/call", parametros, timeoutMs, out string motivo);
        if (respuesta == null) { llamada.Reason = motivo; return llamada; }
        if (respuesta["error"] != null)
        {
            llamada.Reason = "rpc_error";
            llamada.RpcMessage = Server.McpChildBridge.Text(respuesta["error"], "message");
            return llamada;
        }
        JsonNode resultado = respuesta["result"];
        llamada.Ok = resultado is JsonObject;
        llamada.Reason = llamada.Ok ? null : "bad_answer";
        llamada.IsError = resultado?["isError"] is JsonValue error && error.TryGetValue(out bool si) && si;
        llamada.ContentJson = resultado?["content"]?.ToJsonString() ?? "";
        return llamada;
    }
}
