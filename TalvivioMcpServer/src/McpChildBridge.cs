using System;
using System.Text.Json.Nodes;

namespace Talvivio.Mcp.Server;

// Small JSON helpers shared by the remote-tool side and the publish side.
internal static class McpChildBridge
{
    // A node as a plain string: "" when the key is missing, its JSON text when it is not a string.
    public static string Text(JsonNode nodo, string clave)
    {
        // A null node reads the same as a missing key, so callers never check for null before
        // asking.
        if (nodo == null) return "";
        JsonNode valor = nodo[clave];
        if (valor == null) return "";
        // A number, bool or object under the key throws here and comes back as its JSON text
        // instead, so comparisons still see a change in it.
        try { return valor.GetValue<string>(); }
        catch (Exception) { return valor.ToJsonString(); }
    }

    // The remote tool's inputSchema, or an empty object schema when it has none.
    public static string Schema(JsonNode remota)
    {
        if (remota != null)
        {
            JsonNode esquema = remota["inputSchema"];
            if (esquema != null) return esquema.ToJsonString();
        }
        // The fallback is a fixed text, so two tools without a schema always compare equal in
        // SameAsPublished.
        return "{\"type\":\"object\",\"properties\":{},\"required\":[]}";
    }

    // The remote tool's annotations, or null when it has none.
    public static McpToolAnnotations Annotations(JsonNode remota)
    {
        return remota == null ? null : McpToolAnnotations.FromJson(remota["annotations"]);
    }

    // An annotations hints object as text, for comparing two views of the same thing.
    public static string AnnotationsText(McpToolAnnotations pistas)
    {
        return pistas == null ? "" : pistas.ToJson().ToJsonString();
    }

    // Whether what is published for a tool still says exactly what the child says now.
    public static bool SameAsPublished(McpTool publicada, JsonNode remota)
    {
        if (publicada == null || remota == null) return false;
        // Missing and empty descriptions count as the same, so a child that drops an empty
        // description does not cause a republish.
        if (!string.Equals(publicada.Description ?? "", Text(remota, "description") ?? "", StringComparison.Ordinal)) return false;
        if (!string.Equals(publicada.SchemaJson ?? "", Schema(remota) ?? "", StringComparison.Ordinal)) return false;
        // Annotations are compared through their serialized text, which relies on ToJson writing
        // the same fields in the same order each time.
        return string.Equals(AnnotationsText(publicada.Annotations), AnnotationsText(Annotations(remota)), StringComparison.Ordinal);
    }

    // The "content" of a tools/call result, as an array: a remote body that is already an array stays as it
    // is, and anything else becomes one text entry (a missing value becomes an empty text, to keep the shape).
    public static JsonNode Content(string crudo)
    {
        if (!string.IsNullOrWhiteSpace(crudo))
        {
            // Text that parses but is not an array, or does not parse at all, falls through and is
            // wrapped whole as a single text entry.
            try { JsonNode nodo = JsonNode.Parse(crudo); if (nodo is JsonArray) return nodo; }
            catch (Exception) { }
        }
        JsonObject texto = new JsonObject();
        texto["type"] = "text";
        texto["text"] = crudo ?? "";
        JsonArray content = new JsonArray();
        content.Add(texto);
        return content;
    }

    // The "tools" of a tools/list result as an array. Anything that is not an array comes out empty.
    public static JsonArray ToolsArray(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return new JsonArray();
        // A parse failure and a non-array root both give an empty list, so a malformed catalogue
        // publishes nothing rather than throwing.
        try { JsonArray tools = JsonNode.Parse(texto) as JsonArray; if (tools != null) return tools; }
        catch (Exception) { }
        return new JsonArray();
    }
}
