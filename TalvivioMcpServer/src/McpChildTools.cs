using System;
using System.Collections.Generic;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server;

// The bridge's side inside the host: what the children's tools look like as the host's own tools, what
// is done when such a tool is called, and what a relaunch of a child does to the tools the host is
// showing. It works only with what McpChildren has: the children, their catalogues and their sessions.
internal class McpChildTools
{
    private McpChildren _hijos;
    private McpChildOptions _opciones;

    internal McpChildTools(McpChildren hijos, McpChildOptions opciones)
    {
        _hijos = hijos;
        _opciones = opciones;
    }

    // Publishes the catalogue of every running child on the host from the start, and says how many tools
    // went up.
    internal int Publish(McpServer servidor)
    {
        int publicadas = 0;
        foreach (McpChild hijo in _hijos.Alive)
        {
            // Counts and lists are reset per child so Publish can be run again without piling up
            // old rejections.
            hijo.Published = 0;
            hijo.NotPublished.Clear();
            hijo.Hidden.Clear();
            foreach (JsonNode remota in McpChildBridge.ToolsArray(hijo.Catalog))
                if (Publicar(hijo, servidor, remota)) publicadas = publicadas + 1;
        }
        return publicadas;
    }

    // The child's own tool as the host shows it, and what the host does when it is called. The handler
    // holds the child object itself, which a relaunch keeps and fills with the new process.
    private bool Publicar(McpChild hijo, McpServer servidor, JsonNode remota)
    {
        string motivo; string suNombre = McpChildBridge.Text(remota, "name");
        string nombre = McpChildToolName.Compose(hijo.Alias, suNombre, _opciones.MaxToolNameLength, out motivo);
        // An empty composed name means the name was refused, with motivo saying why.
        if (nombre.Length == 0)
        { hijo.NotPublished.Add(new McpChildRejection(suNombre, motivo, PorQue(motivo, hijo.Alias, suNombre, _opciones.MaxToolNameLength))); return false; }
        // First come keeps the name: a later child or duplicate cannot replace a tool already on
        // the host.
        if (servidor.FindTool(nombre) != null)
        { hijo.NotPublished.Add(new McpChildRejection(suNombre, "name_taken", "there was already a tool called '" + nombre + "': the earlier one stays")); return false; }

        McpTool publicada = new McpTool(nombre, McpChildBridge.Text(remota, "description"),
            McpChildBridge.Schema(remota), McpChildBridge.Annotations(remota),
            (args, ct) => ForwardAsync(hijo, suNombre, args, ct, servidor));

        // The host may decide, per tool, not to show it at all.
        if (_opciones.PublishHook != null)
        {
            McpTool resultado;
            try { resultado = _opciones.PublishHook(publicada, hijo.Alias, suNombre); }
            catch (Exception ex) { hijo.NotPublished.Add(new McpChildRejection(suNombre, "hook_failed", "the publish hook threw: " + ex.Message)); return false; }
            if (resultado == null)
            { hijo.Hidden.Add(suNombre); return false; }
            // A renamed tool could not be found again by its alias prefix, so resync and retire
            // would lose track of it.
            if (!string.Equals(resultado.Name, nombre, StringComparison.Ordinal))
            { hijo.NotPublished.Add(new McpChildRejection(suNombre, "hook_renamed", "the hook returned the tool with another name ('" + resultado.Name + "'), and the name is what ties the tool to its child")); return false; }
            publicada = resultado;
        }

        servidor.AddTool(publicada);
        hijo.Published = hijo.Published + 1;
        return true;
    }

    // Re-reads one child's "tools/list", and brings the tools the host is showing in line with it: a tool
    // the child no longer has is taken away, a tool whose description, inputSchema or annotations have
    // changed is taken away and published again, and a tool the child now has is published. When anything
    // changed, the host's clients are told once for this child, not once per tool.
    internal async Task<bool> ResyncAsync(McpChild hijo, McpServer servidor)
    {
        if (hijo == null || servidor == null) return false;
        // Only one read of this child's catalogue at a time.
        if (!hijo.EnterSync()) return false;
        try
        {
            // Read off the caller's thread.
            McpSession sesion = hijo.Session;
            int plazo = _opciones.GreetTimeoutMs;
            // Reuses the greet timeout as the wait for the list.
            McpToolList catalogo = await Task.Run(() => McpTools.List(sesion, plazo));
            if (catalogo == null || !catalogo.Ok)
            {
                // On a failed read the published tools are kept as they are, so a child that
                // stutters does not lose its catalogue.
                _opciones.Note("mcp " + hijo.Alias + ": catalog change announced, but it did not answer when asked (" + Motivo(catalogo) + "). Nothing is withdrawn");
                return false;
            }

            Dictionary<string, McpTool> publicadas = PublicadasDe(hijo, servidor);
            Dictionary<string, JsonNode> nuevas = PorNombre(McpChildBridge.ToolsArray(catalogo.ToolsJson));
            int retiradas = 0, publicadasHoy = 0, cambiadas = 0;
            foreach (KeyValuePair<string, McpTool> vista in publicadas)
            {
                bool siguio = nuevas.ContainsKey(vista.Key);
                // Unchanged tools are skipped; changed ones are removed here and republished below
                // with the new text.
                if (siguio && McpChildBridge.SameAsPublished(vista.Value, nuevas[vista.Key])) continue;
                if (Retirar(hijo, servidor, vista.Key))
                { if (siguio) cambiadas = cambiadas + 1; else retiradas = retiradas + 1; }
            }

            // A tool the hook hid stays hidden while the child still advertises it; one the child dropped
            // is forgotten.
            hijo.NotPublished.Clear();
            foreach (string oculto in hijo.Hidden.ToArray())
                if (!nuevas.ContainsKey(oculto)) hijo.Hidden.Remove(oculto);

            // Publish what the child advertises and the host does not show.
            foreach (KeyValuePair<string, JsonNode> remota in nuevas)
            {
                if (hijo.Hidden.Contains(remota.Key)) continue;
                string nombre = McpChildToolName.Compose(hijo.Alias, remota.Key, _opciones.MaxToolNameLength);
                // Skips tools still published unchanged; an empty name is left to Publicar so its
                // rejection is recorded again.
                if (nombre.Length > 0 && servidor.FindTool(nombre) != null) continue;
                // A changed tool republished here is counted as changed above, not as new, because
                // it was already in publicadas.
                if (Publicar(hijo, servidor, remota.Value) && !publicadas.ContainsKey(remota.Key))
                    publicadasHoy = publicadasHoy + 1;
            }

            hijo.Catalog = catalogo.ToolsJson ?? "";
            hijo.Tools = Math.Max(catalogo.Count, 0);
            // Nothing changed, so clients are not notified and the call reports false.
            if (publicadasHoy == 0 && retiradas == 0 && cambiadas == 0) return false;
            _opciones.Note("mcp " + hijo.Alias + ": catalog changed, +" + publicadasHoy + " -" + retiradas + " ~" + cambiadas);
            // The host's own catalogue changed, so every client that is listening is told once.
            await servidor.NotifyToolsChanged();
            return true;
        }
        catch (Exception ex)
        { _opciones.Note("mcp " + hijo.Alias + ": resync failed: " + ex.Message); return false; }
        finally { hijo.LeaveSync(); }
    }

    // The host's published tools that belong to this child, keyed by the name the child gives its own.
    private static Dictionary<string, McpTool> PublicadasDe(McpChild hijo, McpServer servidor)
    {
        Dictionary<string, McpTool> encontradas = new Dictionary<string, McpTool>(StringComparer.Ordinal);
        if (hijo == null || servidor == null) return encontradas;
        // The prefix check keeps the tools of another child out even when one alias is the start
        // of another, because "__" ends it.
        string prefijo = hijo.Alias + "__";
        foreach (McpTool tool in servidor.Tools())
        {
            if (tool == null || tool.Name == null || !tool.Name.StartsWith(prefijo, StringComparison.Ordinal)) continue;
            string remota = McpChildToolName.ToolOf(tool.Name);
            // A later tool with the same child name overwrites an earlier one in the map.
            if (remota.Length > 0) encontradas[remota] = tool;
        }
        return encontradas;
    }

    // Takes one of this child's published tools off the host, if it is still published. The count goes
    // down only when something was taken: a tool that is not there any more changes nothing.
    private bool Retirar(McpChild hijo, McpServer servidor, string nombreRemoto)
    {
        string nombre = McpChildToolName.Compose(hijo.Alias, nombreRemoto, _opciones.MaxToolNameLength);
        if (nombre.Length == 0) return false;
        if (servidor.FindTool(nombre) == null) return false;
        servidor.RemoveTool(nombre);
        // Clamped so a count that has drifted never goes negative.
        hijo.Published = Math.Max(hijo.Published - 1, 0);
        return true;
    }

    // The tools of a "tools/list", keyed by the name the child gives each one; the first one answers for
    // a name that more than one of them uses.
    private static Dictionary<string, JsonNode> PorNombre(JsonArray tools)
    {
        Dictionary<string, JsonNode> encontrados = new Dictionary<string, JsonNode>(StringComparer.Ordinal);
        if (tools == null) return encontrados;
        foreach (JsonNode tool in tools)
        {
            string nombre = McpChildBridge.Text(tool, "name");
            // Blank names are dropped, and the first tool for a name wins, so a child listing a
            // name twice publishes it once.
            if (!string.IsNullOrWhiteSpace(nombre) && !encontrados.ContainsKey(nombre)) encontrados[nombre] = tool;
        }
        return encontrados;
    }

    // The reason a failed catalogue read is reported with.
    private static string Motivo(McpToolList catalogo)
    {
        if (catalogo == null) return "no answer";
        return string.IsNullOrWhiteSpace(catalogo.Reason) ? "no reason given" : catalogo.Reason;
    }

    // The wording printed when a tool could not be published because of its name.
    private static string PorQue(string motivo, string alias, string tool, int tope)
    {
        if (motivo == "name_too_long")
            return "'" + alias + "__" + tool + "' is longer than " + tope + " characters. It is not truncated: rename it in the server";
        return "'" + tool + "' is not a valid tool name (" + motivo + ")";
    }

    // Sends the call to the child it belongs to, waiting for its answer, and gives the host an object
    // carrying that answer, as the MCP carries it: content as reported, isError as reported. A host tool
    // that cannot reach its child, because the pipe is gone or the wait runs out and the child does not
    // come back, makes the host say so in its own answer, and the host keeps running for whoever else uses it.
    internal async Task<JsonNode> ForwardAsync(McpChild hijo, string tool, JsonNode args, CancellationToken ct, McpServer servidor)
    {
        string cuerpo = "{}";
        // No arguments are sent as an empty object rather than null.
        if (args != null) cuerpo = args.ToJsonString();
        McpToolCall llamada = null;

        // A child that is running and answers gives its answer, error included, as the host tool's answer.
        if (hijo.IsAlive)
        {
            llamada = await LlamarAsync(hijo, tool, cuerpo);
            // A tool error from the child is still Ok here: isError passes through and no relaunch
            // is tried.
            if (llamada != null && llamada.Ok) return Respuesta(llamada, false);
        }

        // The child is down, or has just turned out to be down on this call: relaunch it once, behind
        // that child's own turn, run this one call against the child that comes back, or answer that it
        // could not.
        return await TrasLaCaidaAsync(hijo, tool, cuerpo, llamada, servidor);
    }

    // One relaunch per child, however many calls found it down at the same time, and once per the
    // configured gap however long that keeps happening. The relaunch and the catalog from it are settled
    // behind the child's own turn, so two calls do not open two children and the second does not relaunch
    // the child the first one just put back up.
    private async Task<JsonNode> TrasLaCaidaAsync(McpChild hijo, string tool, string cuerpo, McpToolCall llamada, McpServer servidor)
    {
        // Read before waiting: if it has grown by the time the turn is ours, another call already
        // relaunched the child and this one only retries.
        int antes = hijo.Relaunches;
        await hijo.WaitTurnAsync();
        try
        {
            if (hijo.Relaunches == antes)
            {
                int faltan = hijo.SecondsUntilRelaunch();
                // Inside the gap the child is not touched again; the caller gets the seconds left.
                if (faltan > 0) return Caido(hijo, tool, llamada, "too_soon", faltan, null);
                hijo.MarkAttempt();
                string motivo = await _hijos.RelaunchAsync(hijo);
                if (motivo != null) return Caido(hijo, tool, llamada, "failed", 0, motivo);
                // Runs while the turn is held, so a second caller waits until the new catalogue is
                // published.
                await ResyncAsync(hijo, servidor);
            }
        }
        finally { hijo.ReleaseTurn(); }
        // The retry runs after the turn is released, so a slow call does not hold up other callers
        // of this child.
        McpToolCall de_nuevo = await LlamarAsync(hijo, tool, cuerpo);
        if (de_nuevo == null || !de_nuevo.Ok) return Caido(hijo, tool, de_nuevo, "failed", 0, null);
        return Respuesta(de_nuevo, true);
    }

    // Asks the child and gives back what it said, or null if nothing came back. When the call did not
    // work, the reason is remembered on the child.
    private async Task<McpToolCall> LlamarAsync(McpChild hijo, string tool, string cuerpo)
    {
        McpSession sesion = hijo.Session;
        int plazo = _opciones.CallTimeoutMs;
        // The blocking call runs on the pool so the host's thread is not held for up to the call
        // timeout.
        McpToolCall llamada = await Task.Run(() => McpTools.Call(sesion, tool, cuerpo, plazo));
        if (llamada == null || !llamada.Ok) hijo.LastError = Detalle(llamada);
        return llamada;
    }

    // A host tool's own answer, built from the child's.
    private static JsonNode Respuesta(McpToolCall llamada, bool relanzado)
    {
        JsonObject cuerpo = new JsonObject();
        cuerpo["content"] = McpChildBridge.Content(llamada.ContentJson);
        cuerpo["isError"] = llamada.IsError;
        if (relanzado)
        {
            cuerpo["relaunched"] = true;
            // Only calls that went through a relaunch carry this note.
            cuerpo["note"] = "That MCP server had fallen and was relaunched before this call: it is a NEW process, so anything it was holding -- sessions, connections, caches -- is gone. If this tool needed state from an earlier call, set it up again.";
        }
        return cuerpo;
    }

    // What to say about the way a call to a child failed, in one line.
    private static string Detalle(McpToolCall llamada)
    {
        string detalle = "no answer";
        if (llamada != null && !string.IsNullOrWhiteSpace(llamada.Reason)) detalle = llamada.Reason;
        // The RPC message is added to the reason, as in "reason: message".
        if (llamada != null && !string.IsNullOrEmpty(llamada.RpcMessage)) detalle = detalle + ": " + llamada.RpcMessage;
        return detalle;
    }

    // The answer a host tool gives when its child is not there and cannot be called, said the same way as
    // the host's own refusals, and not as a protocol error. It says why the child stopped answering and
    // what the relaunch did:
    //
    //  - relaunch "failed": the child could not be relaunched, or did not answer after it was;
    //  - relaunch "too_soon": the child is still down from the relaunch that was just done, and another
    //    one is allowed once the gap since it has passed.
    private static JsonNode Caido(McpChild hijo, string tool, McpToolCall llamada, string relanzamiento, int faltan, string motivo)
    {
        string causa = Detalle(llamada);
        // A relaunch failure reason replaces the call's own failure text.
        if (!string.IsNullOrWhiteSpace(motivo)) causa = motivo;
        hijo.LastError = causa;
        JsonObject cuerpo = new JsonObject();
        cuerpo["error"] = "server_down";
        cuerpo["alias"] = hijo.Alias;
        cuerpo["tool"] = tool ?? "";
        cuerpo["reason"] = causa;
        cuerpo["relaunch"] = relanzamiento;
        if (relanzamiento == "too_soon")
        {
            cuerpo["retry_in_s"] = faltan;
            cuerpo["recovery"] = "the MCP server '" + hijo.Alias + "' has just been relaunched and is down again; it is only relaunched once every " + hijo.RelaunchIntervalSeconds + " s, so try the same call again in " + faltan + " s. If it keeps falling, ask the person at that machine to look at it.";
        }
        else
        {
            cuerpo["recovery"] = "the MCP server '" + hijo.Alias + "' is not answering, and relaunching it did not work either; ask the person at that machine to look at it. Its tools stay published, so this call can be tried again later.";
        }
        // Sent as a tool error result, so the host's protocol session stays healthy.
        return McpToolResult.ErrorJson(cuerpo);
    }
}
