namespace Talvivio.Mcp.Server;

// What one child was like at the time the status was asked for: enough to tell, without opening anything,
// whether it is running, how many of its tools are published, and why one of them was not published.
public class McpChildStatus
{
    // The alias the child was opened by.
    public string Alias { get; internal set; }
    // Whether the child is running right now.
    public bool Alive { get; internal set; }
    // What was read from its "tools/list": how many tools it has, and how many of them the host shows now.
    public int Tools { get; internal set; }
    /// <summary>
    /// Published can be lower than Tools when some were hidden or rejected.
    /// </summary>
    public int Published { get; internal set; }
    // How many of its tools the publish hook hid, and how many were not published for another reason.
    public int Hidden { get; internal set; }
    public int NotPublished { get; internal set; }
    // Everything said about a child that stopped answering: how many times the child has been relaunched,
    // whether the next call will relaunch it, how long the wait between relaunches still is, and why the
    // child is not running.
    public int Relaunches { get; internal set; }
    /// <summary>
    /// Only a snapshot: another call may relaunch the child before the next call is made.
    /// </summary>
    public bool RelaunchOnNextCall { get; internal set; }
    public int RelaunchWaitSeconds { get; internal set; }
    public string Reason { get; internal set; }
}
