using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server;

// One opened child server: its alias and arguments, its transport and session, and what was read from
// its "tools/list". Every child has its own transport and its own session.
public class McpChild
{
    /// <summary>
    /// Guards both the sync flag and the last relaunch time; the relaunch turn is a separate
    /// semaphore so waiting for it can be async.
    /// </summary>
    private object _candado;
    private bool _sincronizando;
    private DateTime _ultimoIntento;
    // A relaunch is settled by one caller at a time, behind this turn.
    private SemaphoreSlim _turno;

    // The participant as it was opened, and the key it is known by: its alias.
    public McpChildSpec Spec { get; private set; }
    public string Alias { get { return Spec.Alias; } }
    // What was read from its "tools/list", before anything was published from it: how many tools, and the
    // text of the catalogue as the child itself describes it.
    public int Tools { get; internal set; }
    public string Catalog { get; internal set; }
    // How many of its tools are published on the host right now.
    public int Published { get; internal set; }
    // The tools that were not published: its name in the child, and why.
    public List<McpChildRejection> NotPublished { get; private set; }
    // The tools the host's publish hook chose not to show.
    public List<string> Hidden { get; private set; }
    // Whether the child is running right now.
    public bool IsAlive { get { return Transport != null && Transport.IsOpen; } }
    // The running process, or null when there is no transport.
    public Process Process { get { return Transport == null ? null : Transport.Process; } }
    // How many times this child has been replaced by a relaunched one since it was opened.
    public int Relaunches { get; internal set; }
    // Why the child stopped answering, as it was said at the time: the wording of the error it gave back
    // to the tool that noticed. Null while the child has not been called wrong.
    public string LastError { get; internal set; }

    // A child is relaunched at most once per this gap, and a call that finds it down sooner answers with
    // what is left of that gap as the time to wait. The first relaunch of a child is never held off by it.
    public Func<DateTime> Clock { get; set; }
    /// <summary>
    /// Starts at the library default; a value of 0 or less means SecondsUntilRelaunch always
    /// returns 0.
    /// </summary>
    public int RelaunchIntervalSeconds { get; internal set; }

    // A child exactly as it was just opened, not yet anyone's tools.
    internal McpChild(McpChildSpec spec, McpChildTransport transporte, McpSession sesion)
    {
        Spec = spec;
        Transport = transporte;
        Session = sesion;
        Tools = 0;
        Published = 0;
        Catalog = "";
        NotPublished = new List<McpChildRejection>();
        Hidden = new List<string>();
        Relaunches = 0;
        RelaunchIntervalSeconds = McpChildOptions.DEFAULT_RELAUNCH_INTERVAL_S;
        Clock = () => DateTime.UtcNow;
        _candado = new object();
        _sincronizando = false;
        // MinValue marks "never attempted", which is why the first relaunch is never held off.
        _ultimoIntento = DateTime.MinValue;
        _turno = new SemaphoreSlim(1, 1);
    }

    // The transport the child is reached through, and the session that speaks over it.
    internal McpChildTransport Transport { get; private set; }
    internal McpSession Session { get; private set; }

    // Takes the right to re-read this child's catalogue, or reports that someone already has it: only one
    // reader at a time.
    internal bool EnterSync()
    {
        lock (_candado)
        {
            // Does not wait: a second reader simply gives up, because the first one will pick up
            // the same catalogue.
            if (_sincronizando) return false;
            _sincronizando = true; return true;
        }
    }

    internal void LeaveSync()
    {
        lock (_candado) { _sincronizando = false; }
    }

    // How many whole seconds have to go before this child may be relaunched again; 0 once the gap is over.
    public int SecondsUntilRelaunch()
    {
        DateTime ultimo;
        lock (_candado) { ultimo = _ultimoIntento; }
        // Without this check, MinValue would still give 0, but only after subtracting across the
        // whole calendar range.
        if (ultimo == DateTime.MinValue) return 0;
        double falta = (Clock() - ultimo).TotalSeconds;
        if (falta >= RelaunchIntervalSeconds) return 0;
        // Rounded up so a caller told to wait never retries early: with a 60 s gap and 59.2 s
        // gone, this gives 1, not 0.
        return (int)Math.Ceiling(RelaunchIntervalSeconds - falta);
    }

    // Notes that a relaunch attempt is happening now, so the count starts over from here.
    internal void MarkAttempt()
    {
        // Marked before the relaunch runs, so a relaunch that fails still starts the gap.
        lock (_candado) { _ultimoIntento = Clock(); }
    }

    // Waits for this child's turn, so two calls that find it down at the same time do not relaunch it
    // twice in a row.
    internal async Task WaitTurnAsync()
    {
        await _turno.WaitAsync();
    }

    // Gives this child's turn up. Releasing a turn that was never taken is reported as an error by the
    // semaphore, and that must not crash the call.
    internal void ReleaseTurn()
    {
        // Also covers a semaphore already at its maximum count of 1.
        try { _turno.Release(); } catch (Exception) { }
    }

    // Closes what this child was holding onto and takes another child's pipe, session and catalogue in
    // its place. The host keeps this child's published tools and calls them through this same object.
    internal void Replace(McpChild nuevo)
    {
        if (nuevo == null) return;
        // The old session's reader and pipe are closed before the new ones are taken, so nothing
        // keeps reading the dead process.
        Close();
        Transport = nuevo.Transport;
        Session = nuevo.Session;
        Tools = nuevo.Tools;
        Catalog = nuevo.Catalog;
        // Bumping the count is what tells callers already waiting for the turn that someone else
        // relaunched it.
        Relaunches = Relaunches + 1;
        LastError = null;
    }

    // Closes everything a child keeps: its session's reader first, then its pipe.
    internal void Close()
    {
        // The reader stops first so it does not report the pipe closing under it as an error.
        try { if (Session != null) Session.StopReader(); }
        catch (Exception) { }
        try { if (Transport != null) Transport.Close(); }
        catch (Exception) { }
    }
}
