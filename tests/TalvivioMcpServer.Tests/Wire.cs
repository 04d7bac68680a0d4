using System.Collections.Concurrent;
using System.Text;
using System.Text.Json.Nodes;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;

namespace TalvivioMcpServer.Tests;

// A client on the other end of an McpServer's ServeAsync: what it sends is read by the server line by
// line, and what the server writes comes back one message at a time.
public sealed class Wire : TextWriter
{
    readonly BlockingCollection<string> _toServer = new BlockingCollection<string>();
    readonly BlockingCollection<JsonObject> _fromServer = new BlockingCollection<JsonObject>();
    public Task Serving { get; }

    public Wire(McpServer server)
    {
        Serving = server.ServeAsync(new Lines(_toServer), this);
    }

    public override Encoding Encoding => Encoding.UTF8;
    public override void WriteLine(string line) { _fromServer.Add(JsonNode.Parse(line).AsObject()); }

    public void Send(string json) { _toServer.Add(json); }
    public void End() { _toServer.CompleteAdding(); }

    // The next message from the server, or null when none comes within the wait.
    public JsonObject Next(int ms = 10000)
    {
        return _fromServer.TryTake(out JsonObject message, ms) ? message : null;
    }

    // Sends a request and gives back the answer with that id; notifications met on the way are passed over.
    public JsonObject Ask(int id, string method, string paramsJson = "{}")
    {
        Send("{\"jsonrpc\":\"2.0\",\"id\":" + id + ",\"method\":\"" + method + "\",\"params\":" + paramsJson + "}");
        for (JsonObject message = Next(); message != null; message = Next())
            if (message["id"] != null && (int)message["id"] == id) return message;
        return null;
    }

    sealed class Lines(BlockingCollection<string> lines) : TextReader
    {
        public override string ReadLine()
        {
            try { return lines.Take(); }
            catch (InvalidOperationException) { return null; }
        }
    }
}

// Children of the test child server, and calls of their published tools.
public static class Kids
{
    public static readonly string Program = Path.Combine(AppContext.BaseDirectory, "McpTestChild");

    public static McpChildren Open(McpChildOptions options, params string[] aliases)
    {
        var children = new McpChildren(options);
        foreach (string alias in aliases) children.Open(new McpChildSpec(alias, Program));
        return children;
    }

    public static JsonNode Call(McpServer server, string tool, string argsJson = "{}")
    {
        return server.FindTool(tool).InvokeAsync(JsonNode.Parse(argsJson), CancellationToken.None).Result;
    }

    // The text of a result's one content entry.
    public static string Text(JsonNode result) { return (string)result["content"][0]["text"]; }

    public static void Kill(McpChild child)
    {
        child.Process.Kill();
        child.Process.WaitForExit();
    }
}
