/*
 * Checks the bridge's rules on their own. It covers how McpChildToolName joins and splits
 * alias__tool names, which aliases McpChildren refuses to open, and what the publish hook may do.
 * It also covers how McpTools.Call fails on a timeout, a closed child or an RPC error.
 */
using System.Diagnostics;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;
using Xunit;

namespace TalvivioMcpServer.Tests;

// The rules the bridge's jobs rest on: names, the publish hook, and requests that get no answer.
public class McpRuleTests
{
    [Fact]
    public void NamesAreComposedOrRefusedWithAReason()
    {
        // The limit counts the whole composed name: kid__a__b has 9 characters and fits 9, while
        // kid__a__bc has 10 and is refused. A refused name comes back empty with its reason.
        Assert.Equal("kid__a__b", McpChildToolName.Compose("kid", "a__b", 9, out string reason));
        Assert.Null(reason);
        Assert.Equal("", McpChildToolName.Compose("kid", "a__bc", 9, out reason));
        Assert.Equal("name_too_long", reason);
        Assert.Equal("", McpChildToolName.Compose("kid", "a/b", 64, out reason));
        Assert.Equal("invalid_name", reason);
        Assert.Equal("", McpChildToolName.Compose("kid", "", 64, out reason));
        Assert.Equal("empty_name", reason);
        // ToolOf splits at the first __, so the tool may itself hold __; without one it gives an
        // empty string.
        Assert.Equal("a__b", McpChildToolName.ToolOf("kid__a__b"));
        Assert.Equal("", McpChildToolName.ToolOf("plain"));
    }

    [Fact]
    public void AnAliasWithCharactersAToolNameMayNotHaveIsRefused()
    {
        var lines = new List<string>();
        // Neither alias opens a child; each refusal is only logged.
        using var children = Kids.Open(new McpChildOptions { Log = lines.Add }, "a b", "");
        Assert.Empty(children.All);
        Assert.Equal(new[] { "mcp a b: not opened: the alias 'a b' holds characters a tool name may not",
                             "mcp : not opened: the alias is empty" }, lines);
    }

    [Fact]
    public void TheHookMayHideButNotRenameAndAThrowingHookPublishesNothing()
    {
        McpChildPublishHook hook = (tool, alias, name) => name switch
        {
            "echo" => null,
            "fail" => new McpTool("other", tool.Description, tool.SchemaJson, tool.Annotations, null),
            "slow" => throw new InvalidOperationException("no"),
            _ => tool
        };
        using var children = Kids.Open(new McpChildOptions { PublishHook = hook }, "kid");
        var server = new McpServer("host", "1.0.0");

        // Only change is published. The hook hides echo, a renamed tool is refused, and a throwing
        // hook refuses that tool with its message. bad name fails the name rules.
        Assert.Equal(1, children.Publish(server));
        McpChild kid = children.All[0];
        Assert.Equal(new[] { "echo" }, kid.Hidden);
        Assert.Equal(new[] { "fail hook_renamed", "slow hook_failed", "bad name invalid_name" },
                     kid.NotPublished.Select(r => r.Tool + " " + r.Code));
        Assert.Equal("the publish hook threw: no", kid.NotPublished[1].Text);
        Assert.Equal(new[] { "kid__change" }, server.Tools().Select(t => t.Name));
    }

    [Fact]
    public void ACallThatGetsNoAnswerInTimeTimesOut()
    {
        using var children = Kids.Open(null, "kid");
        // The child waits 3000 ms and the call allows 200, so it ends with timeout.
        McpToolCall call = McpTools.Call(children.All[0].Session, "slow", "{\"ms\":3000}", 200);
        Assert.False(call.Ok);
        Assert.Equal("timeout", call.Reason);
    }

    [Fact]
    public void WhenTheChildsOutputEndsAWaitingRequestFailsAtOnce()
    {
        using var children = Kids.Open(null, "kid");
        McpChild kid = children.All[0];
        // The call allows 30 s, but killing the child ends its output. The waiting call then
        // returns closed well within 5 s, as does any later request.
        Task<McpToolCall> waiting = Task.Run(() => McpTools.Call(kid.Session, "slow", "{\"ms\":30000}", 30000));
        Thread.Sleep(300);
        var clock = Stopwatch.StartNew();
        Kids.Kill(kid);

        Assert.Equal("closed", waiting.Result.Reason);
        Assert.True(clock.ElapsedMilliseconds < 5000);
        Assert.Equal("closed", McpTools.List(kid.Session, 30000).Reason);
    }

    [Fact]
    public void AnRpcErrorOfTheChildIsReportedWithItsMessage()
    {
        using var children = Kids.Open(null, "kid");
        // The child's JSON-RPC error comes back as rpc_error with the child's own message.
        McpToolCall call = McpTools.Call(children.All[0].Session, "missing", "{}", 5000);
        Assert.False(call.Ok);
        Assert.Equal(("rpc_error", "unknown tool: missing"), (call.Reason, call.RpcMessage));
    }
}
