using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using Talvivio.Mcp;

namespace Talvivio.Mcp.Server;

// A child server as the caller names it: the alias its tools are published under, and the command, with
// its arguments, that starts it.
public class McpChildSpec
{
    public string Alias { get; private set; }
    public string Command { get; private set; }
    public string[] Arguments { get; private set; }

    public McpChildSpec(string alias, string command, params string[] arguments)
    {
        Alias = alias;
        Command = command;
        Arguments = arguments ?? new string[0];
    }
}

// A tool the child advertised that was not published: its name in the child, a short code and the words.
public class McpChildRejection
{
    public string Tool { get; private set; }
    public string Code { get; private set; }
    public string Text { get; private set; }

    public McpChildRejection(string tool, string code, string text)
    {
        Tool = tool;
        Code = code;
        Text = text;
    }
}

// Decides what becomes of a child's tool before it is published: the tool to publish (under the same
// name), or null to hide it.
public delegate McpTool McpChildPublishHook(McpTool tool, string alias, string toolInChild);

// The child's process, with its stdin and stdout as the pipe; its stderr goes to the host's own.
public class McpChildTransport
{
    private volatile bool _cerrado;

    public Process Process { get; private set; }
    // Whether the process is running and the pipe is still open.
    public bool IsOpen { get { return !_cerrado && !Process.HasExited; } }
    internal TextReader Input { get { return Process.StandardOutput; } }
    internal TextWriter Output { get { return Process.StandardInput; } }

    public McpChildTransport(McpChildSpec spec)
    {
        ProcessStartInfo inicio = new ProcessStartInfo(spec.Command)
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            StandardInputEncoding = new UTF8Encoding(false),
            StandardOutputEncoding = new UTF8Encoding(false)
        };
        foreach (string argumento in spec.Arguments) inicio.ArgumentList.Add(argumento);
        Process = Process.Start(inicio);
    }

    // Closes the pipe and ends the process if it still runs.
    public void Close()
    {
        _cerrado = true;
        try { Process.StandardInput.Close(); } catch (Exception) { }
        try { if (!Process.HasExited) Process.Kill(true); } catch (Exception) { }
    }
}

// The names children's tools are published under: "alias__tool".
public static class McpChildToolName
{
    public const string SEPARATOR = "__";
    private static readonly Regex VALIDO = new Regex("^[A-Za-z0-9_.-]+$");

    // The published name, or "" with the reason: "empty_name", "invalid_name" or "name_too_long".
    public static string Compose(string alias, string tool, int max, out string reason)
    {
        reason = null;
        if (string.IsNullOrEmpty(tool)) reason = "empty_name";
        else if (!VALIDO.IsMatch(tool)) reason = "invalid_name";
        else if (alias.Length + SEPARATOR.Length + tool.Length > max) reason = "name_too_long";
        return reason == null ? alias + SEPARATOR + tool : "";
    }

    public static string Compose(string alias, string tool, int max)
    {
        return Compose(alias, tool, max, out _);
    }

    // The tool's name in its child: what follows the first "__"; "" when there is none.
    public static string ToolOf(string name)
    {
        int corte = name == null ? -1 : name.IndexOf(SEPARATOR, StringComparison.Ordinal);
        return corte < 0 ? "" : name.Substring(corte + SEPARATOR.Length);
    }

    // Why an alias cannot be used, or null when it can.
    internal static string AliasProblem(string alias)
    {
        if (string.IsNullOrEmpty(alias)) return "the alias is empty";
        if (alias.Contains(SEPARATOR)) return "the alias '" + alias + "' holds '" + SEPARATOR + "'";
        if (!VALIDO.IsMatch(alias)) return "the alias '" + alias + "' holds characters a tool name may not";
        return null;
    }
}
