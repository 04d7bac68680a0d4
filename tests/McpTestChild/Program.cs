using System.Text.Json.Nodes;
using Talvivio.Mcp;

// A child MCP server for the tests, on the library's own McpServer: "echo" gives its text back, "fail"
// answers with a tool error, "slow" waits before answering, and "change" changes the catalogue while it
// runs ("drop" takes "fail" away, "edit" changes echo's description, "add" adds "extra").
const string TEXT_SCHEMA = "{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}}}";
McpServer servidor = new McpServer("test-child", "1.0.0");

static Task<JsonNode> Texto(string texto, bool error = false)
{
    JsonNode resultado = new JsonObject
    {
        ["content"] = new JsonArray(new JsonObject { ["type"] = "text", ["text"] = texto }),
        ["isError"] = error
    };
    return Task.FromResult(resultado);
}

McpTool Echo(string descripcion)
{
    return new McpTool("echo", descripcion, TEXT_SCHEMA, new McpToolAnnotations { Title = "Echo", ReadOnlyHint = true },
        (args, ct) => Texto((string)args["text"]));
}

servidor.AddTool(Echo("Gives the text back"));
servidor.AddTool(new McpTool("fail", "Always fails", null, null, (args, ct) => Texto("it failed", true)));
servidor.AddTool(new McpTool("slow", "Answers after ms milliseconds", null, null, async (args, ct) =>
{
    await Task.Delay((int)args["ms"], ct);
    return await Texto("done");
}));
servidor.AddTool(new McpTool("bad name", "A name MCP does not allow", null, null, (args, ct) => Texto("")));
servidor.AddTool(new McpTool("change", "Changes the catalogue", null, null, async (args, ct) =>
{
    foreach (string cambio in ((string)args["mode"]).Split(','))
    {
        if (cambio == "drop") servidor.RemoveTool("fail");
        if (cambio == "edit") { servidor.RemoveTool("echo"); servidor.AddTool(Echo("Says the text again")); }
        if (cambio == "add") servidor.AddTool(new McpTool("extra", "Added later", null, null, (a, c) => Texto("extra")));
    }
    return await Texto("changed");
}));

await servidor.ServeAsync(Console.In, Console.Out);
