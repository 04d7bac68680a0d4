using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server;

// The child servers of one host: opens them, publishes their tools on a server, watches their catalogues
// while they run, relaunches a child that fell, tells how each one is doing, and closes them all.
public class McpChildren : IDisposable
{
    private readonly object _candado = new object();
    private readonly List<McpChild> _hijos = new List<McpChild>();
    private readonly McpChildTools _tools;
    private CancellationTokenSource _vigilancia;

    public McpChildOptions Options { get; private set; }

    public McpChildren(McpChildOptions options = null)
    {
        Options = options ?? new McpChildOptions();
        _tools = new McpChildTools(this, Options);
    }

    // Every child that was opened, running or not.
    public McpChild[] All
    {
        get { lock (_candado) { return _hijos.ToArray(); } }
    }

    // The children running now.
    public McpChild[] Alive
    {
        get { return Array.FindAll(All, h => h.IsAlive); }
    }

    // Opens a child and adds it; null, with a line on the log saying why, when it could not be opened.
    public McpChild Open(McpChildSpec spec)
    {
        McpChild hijo = Abrir(spec, out string motivo);
        if (hijo == null)
        {
            Options.Note("mcp " + spec.Alias + ": not opened: " + motivo);
            return null;
        }
        lock (_candado) { _hijos.Add(hijo); }
        Options.Note("mcp " + spec.Alias + ": opened, " + hijo.Tools + " tools");
        return hijo;
    }

    // Opens a new child from the same spec and puts it in the old one's place: null when it worked, else
    // the reason it did not.
    public async Task<string> RelaunchAsync(McpChild hijo)
    {
        string motivo = null;
        McpChild nuevo = await Task.Run(() => Abrir(hijo.Spec, out motivo));
        if (nuevo == null)
        {
            Options.Note("mcp " + hijo.Alias + ": relaunch failed: " + motivo);
            return motivo;
        }
        hijo.Replace(nuevo);
        Options.Note("mcp " + hijo.Alias + ": relaunched");
        return null;
    }

    // Publishes the tools of every running child on the server; says how many went up.
    public int Publish(McpServer servidor)
    {
        return _tools.Publish(servidor);
    }

    // Starts the watcher: every WatchIntervalMs, each running child's catalogue is read again and the
    // server's tools follow it.
    public void Watch(McpServer servidor)
    {
        CancellationTokenSource vigilancia = new CancellationTokenSource();
        _vigilancia = vigilancia;
        Task.Run(async () =>
        {
            while (!vigilancia.IsCancellationRequested)
            {
                try { await Task.Delay(Options.WatchIntervalMs, vigilancia.Token); }
                catch (OperationCanceledException) { return; }
                foreach (McpChild hijo in Alive) await _tools.ResyncAsync(hijo, servidor);
            }
        });
    }

    // How each child is doing now.
    public List<McpChildStatus> Status()
    {
        List<McpChildStatus> estados = new List<McpChildStatus>();
        foreach (McpChild hijo in All)
        {
            bool vivo = hijo.IsAlive;
            int espera = vivo ? 0 : hijo.SecondsUntilRelaunch();
            estados.Add(new McpChildStatus
            {
                Alias = hijo.Alias,
                Alive = vivo,
                Tools = hijo.Tools,
                Published = hijo.Published,
                Hidden = hijo.Hidden.Count,
                NotPublished = hijo.NotPublished.Count,
                Relaunches = hijo.Relaunches,
                RelaunchOnNextCall = !vivo && espera == 0,
                RelaunchWaitSeconds = espera,
                Reason = hijo.LastError
            });
        }
        return estados;
    }

    // Stops the watcher and closes every child.
    public void Dispose()
    {
        _vigilancia?.Cancel();
        foreach (McpChild hijo in All) hijo.Close();
    }

    // Starts the child, greets it and reads its first catalogue; null with the reason when any step fails.
    private McpChild Abrir(McpChildSpec spec, out string motivo)
    {
        motivo = McpChildToolName.AliasProblem(spec.Alias);
        if (motivo != null) return null;
        McpChildTransport transporte;
        try { transporte = new McpChildTransport(spec); }
        catch (Exception ex) { motivo = "could not start '" + spec.Command + "': " + ex.Message; return null; }
        McpSession sesion = new McpSession(transporte.Input, transporte.Output);
        McpChild hijo = new McpChild(spec, transporte, sesion);
        hijo.RelaunchIntervalSeconds = Options.RelaunchIntervalSeconds;
        McpToolList catalogo = null;
        if (!sesion.Greet(Options.ClientName, Options.ClientVersion, Options.GreetTimeoutMs, out motivo))
            motivo = "no greeting (" + motivo + ")";
        else
        {
            catalogo = McpTools.List(sesion, Options.GreetTimeoutMs);
            if (!catalogo.Ok) motivo = "no tools/list (" + catalogo.Reason + ")";
        }
        if (motivo != null) { hijo.Close(); return null; }
        hijo.Tools = catalogo.Count;
        hijo.Catalog = catalogo.ToolsJson;
        return hijo;
    }
}
