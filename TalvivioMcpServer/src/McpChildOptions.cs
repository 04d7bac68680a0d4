using System;
using System.Reflection;

namespace Talvivio.Mcp.Server;

// Tunables for the bridge to the child servers. Every knob has a default that is good for ordinary use;
// a caller only fills them in to change limits or give their own name and logging.
public class McpChildOptions
{
    // How long a greeting is waited for by default.
    public const int DEFAULT_GREET_TIMEOUT_MS = 30_000;
    // A call can hold a dialog open on the other side for a long while, so its default is generous.
    public const int DEFAULT_CALL_TIMEOUT_MS = 240_000;
    // The shortest gap between two relaunches of the same child, and the watcher default.
    public const int DEFAULT_RELAUNCH_INTERVAL_S = 60;
    /// <summary>
    /// Four reads a second of the child's tools/list while it runs.
    /// </summary>
    public const int DEFAULT_WATCH_INTERVAL_MS = 250;

    // Name and version used when the child is opened. Defaulted to the library's own name and release.
    public string ClientName { get; set; }
    public string ClientVersion { get; set; }
    // How long to wait for a child to greet, and for a call to come back, in milliseconds.
    public int GreetTimeoutMs { get; set; }
    public int CallTimeoutMs { get; set; }
    // The longest name a published tool may have. A child tool whose composed name is longer is not
    // published: the name is not cut, because two tools must not end up taking the same name.
    public int MaxToolNameLength { get; set; }
    // The shortest gap, in whole seconds, between two relaunches of the same child. A child still down
    // inside this gap is not relaunched again: the call comes back saying to try again later, and the
    // catalog keeps what was published before. This keeps a server that will not run from being
    // relaunched without end while it is being used.
    public int RelaunchIntervalSeconds { get; set; }
    // How often, in milliseconds, the watcher looks at the child's "tools/list" again while the child is
    // running.
    public int WatchIntervalMs { get; set; }
    // Where a human-readable line about what the bridge did goes, one per line, without a line ending.
    // May be null, in which case nothing is written.
    public Action<string> Log { get; set; }
    // What happens to a tool the child advertised before it is published. Null publishes every tool
    // under the prefixed name; see McpChildPublishHook.
    public McpChildPublishHook PublishHook { get; set; }

    public McpChildOptions()
    {
        ClientName = "talvivio-mcp-server";
        // Read once per options object; a build whose assembly has no version gets "0.0.0".
        ClientVersion = VersionDeLaLibreria();
        GreetTimeoutMs = DEFAULT_GREET_TIMEOUT_MS;
        CallTimeoutMs = DEFAULT_CALL_TIMEOUT_MS;
        // Composed names above this are rejected, not cut; with the "__" separator the alias and
        // the tool name share these 64 characters.
        MaxToolNameLength = 64;
        RelaunchIntervalSeconds = DEFAULT_RELAUNCH_INTERVAL_S;
        WatchIntervalMs = DEFAULT_WATCH_INTERVAL_MS;
    }

    // Writes a line to the log, skipping what goes wrong inside the callback: logging must never take
    // down the work it is telling about.
    internal void Note(string texto)
    {
        if (Log == null) return;
        // Exceptions thrown by the callback are swallowed so a failing logger never aborts a
        // relaunch or a resync.
        try { Log(texto); } catch (Exception) { }
    }

    // The release of the library, as it is printed in menus and logs ("1.2.1"), read from the assembly;
    // "0.0.0" when the assembly carries no usable version.
    private static string VersionDeLaLibreria()
    {
        try
        {
            Version version = typeof(McpChildOptions).Assembly.GetName().Version;
            return version.Major + "." + version.Minor + "." + version.Build;
        }
        catch (Exception) { return "0.0.0"; }
    }
}
