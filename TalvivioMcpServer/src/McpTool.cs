using System;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace Talvivio.Mcp;

// One tool a server offers: its name, description, input schema and hints, and the code that answers a
// call to it with the tool's result object ("content", "isError").
public class McpTool
{
    private Func<JsonNode, CancellationToken, Task<JsonNode>> _handler;

    public string Name { get; private set; }
    public string Description { get; private set; }
    public string SchemaJson { get; private set; }
    public McpToolAnnotations Annotations { get; private set; }

    public McpTool(string name, string description, string schemaJson, McpToolAnnotations annotations,
        Func<JsonNode, CancellationToken, Task<JsonNode>> handler)
    {
        Name = name;
        Description = description;
        SchemaJson = schemaJson;
        Annotations = annotations;
        _handler = handler;
    }

    // Runs the tool with the call's arguments.
    public Task<JsonNode> InvokeAsync(JsonNode args, CancellationToken ct)
    {
        return _handler(args, ct);
    }

    // The tool as a "tools/list" entry.
    internal JsonObject ToJson()
    {
        JsonObject tool = new JsonObject();
        tool["name"] = Name;
        tool["description"] = Description ?? "";
        tool["inputSchema"] = JsonNode.Parse(string.IsNullOrWhiteSpace(SchemaJson) ? "{\"type\":\"object\"}" : SchemaJson);
        if (Annotations != null) tool["annotations"] = Annotations.ToJson();
        return tool;
    }
}

// The hints MCP lets a tool carry about itself. A hint that was not given stays null and is not written.
public class McpToolAnnotations
{
    public string Title { get; set; }
    public bool? ReadOnlyHint { get; set; }
    public bool? DestructiveHint { get; set; }
    public bool? IdempotentHint { get; set; }
    public bool? OpenWorldHint { get; set; }

    // The hints of an "annotations" object; null when there is no object.
    public static McpToolAnnotations FromJson(JsonNode nodo)
    {
        JsonObject objeto = nodo as JsonObject;
        if (objeto == null) return null;
        McpToolAnnotations pistas = new McpToolAnnotations();
        pistas.Title = objeto["title"] is JsonValue titulo && titulo.TryGetValue(out string texto) ? texto : null;
        pistas.ReadOnlyHint = Pista(objeto, "readOnlyHint");
        pistas.DestructiveHint = Pista(objeto, "destructiveHint");
        pistas.IdempotentHint = Pista(objeto, "idempotentHint");
        pistas.OpenWorldHint = Pista(objeto, "openWorldHint");
        return pistas;
    }

    // The same fields, always in the same order, so two equal sets of hints give the same text.
    public JsonObject ToJson()
    {
        JsonObject objeto = new JsonObject();
        if (Title != null) objeto["title"] = Title;
        if (ReadOnlyHint != null) objeto["readOnlyHint"] = ReadOnlyHint.Value;
        if (DestructiveHint != null) objeto["destructiveHint"] = DestructiveHint.Value;
        if (IdempotentHint != null) objeto["idempotentHint"] = IdempotentHint.Value;
        if (OpenWorldHint != null) objeto["openWorldHint"] = OpenWorldHint.Value;
        return objeto;
    }

    private static bool? Pista(JsonObject objeto, string clave)
    {
        return objeto[clave] is JsonValue valor && valor.TryGetValue(out bool si) ? si : null;
    }
}

// Tool results built by the server itself.
public static class McpToolResult
{
    // A tool error whose one text entry carries the given object as JSON text.
    public static JsonNode ErrorJson(JsonObject cuerpo)
    {
        JsonObject texto = new JsonObject();
        texto["type"] = "text";
        texto["text"] = cuerpo.ToJsonString();
        JsonObject resultado = new JsonObject();
        resultado["content"] = new JsonArray(texto);
        resultado["isError"] = true;
        return resultado;
    }
}
