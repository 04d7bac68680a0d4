/*
 * Exercises the bridge end to end. An McpServer is driven over Wire as a client would drive it,
 * and McpChildren launches McpTestChild as real processes. Their tools are published on a host
 * server under alias__tool names, then called, killed and relaunched. Each test disposes its
 * children at the end through using, and Kids.Kill waits for the exit, so the next call meets a
 * dead child.
 */
using System.Text.Json.Nodes;
using Talvivio.Mcp;
using Talvivio.Mcp.Server;
using Xunit;

namespace TalvivioMcpServer.Tests;

// One test per job of the bridge, each against the test child server started as a real process.
public class McpJobTests
{
    [Fact]
    public void HostAnswersAnMcpClient()
    {
        var server = new McpServer("host", "1.0.0");
        server.AddTool(new McpTool("hi", "Says hi", "{\"type\":\"object\"}", null,
            (args, ct) => Task.FromResult<JsonNode>(new JsonObject { ["content"] = new JsonArray(), ["isError"] = false })));
        var wire = new Wire(server);

        // The server answers with the protocol version it was asked for and announces listChanged
        // for tools.
        JsonObject hello = wire.Ask(1, "initialize", "{\"protocolVersion\":\"2025-06-18\"}");
        Assert.Equal("2025-06-18", (string)hello["result"]["protocolVersion"]);
        Assert.True((bool)hello["result"]["capabilities"]["tools"]["listChanged"]);
        wire.Send("{\"jsonrpc\":\"2.0\",\"method\":\"notifications/initialized\"}");
        Assert.Equal("{}", wire.Ask(2, "ping")["result"].ToJsonString());
        // A tool without annotations is listed with name, description and inputSchema only.
        Assert.Equal("[{\"name\":\"hi\",\"description\":\"Says hi\",\"inputSchema\":{\"type\":\"object\"}}]",
                     wire.Ask(3, "tools/list")["result"]["tools"].ToJsonString());
        Assert.False((bool)wire.Ask(4, "tools/call", "{\"name\":\"hi\"}")["result"]["isError"]);
        // An unknown tool is a JSON-RPC error, not a tool result with isError.
        Assert.Equal("unknown tool: nope", (string)wire.Ask(5, "tools/call", "{\"name\":\"nope\"}")["error"]["message"]);
        // Completing the input makes ReadLine return null, which ends ServeAsync.
        wire.End();
        Assert.True(wire.Serving.Wait(5000));
    }

    [Fact]
    public void ChildToolsArePublishedUnderTheirAlias()
    {
        var lines = new List<string>();
        // Of the child's five tools, only echo and fail are published. kid__slow is taken by the
        // host's own tool, which keeps its description. bad name is invalid, and kid__change has
        // 11 characters against a limit of 10. The alias no__way holds the __ separator, so it is
        // refused and only logged.
        using var children = Kids.Open(new McpChildOptions { MaxToolNameLength = 10, Log = lines.Add }, "kid", "no__way");
        var server = new McpServer("host", "1.0.0");
        server.AddTool(new McpTool("kid__slow", "Mine", null, null, null));

        Assert.Equal(2, children.Publish(server));

        McpTool echo = server.FindTool("kid__echo");
        Assert.Equal("Gives the text back", echo.Description);
        Assert.Equal("{\"type\":\"object\",\"properties\":{\"text\":{\"type\":\"string\"}}}", echo.SchemaJson);
        Assert.Equal("{\"title\":\"Echo\",\"readOnlyHint\":true}", echo.Annotations.ToJson().ToJsonString());
        Assert.NotNull(server.FindTool("kid__fail"));
        Assert.Equal("Mine", server.FindTool("kid__slow").Description);
        McpChild kid = Assert.Single(children.All);
        Assert.Equal(new[] { "slow name_taken", "bad name invalid_name", "change name_too_long" },
                     kid.NotPublished.Select(r => r.Tool + " " + r.Code));
        Assert.Equal("'kid__change' is longer than 10 characters. It is not truncated: rename it in the server", kid.NotPublished[2].Text);
        Assert.Contains("mcp no__way: not opened: the alias 'no__way' holds '__'", lines);
    }

    [Fact]
    public void CallingAPublishedToolGivesTheChildsAnswer()
    {
        using var children = Kids.Open(null, "kid");
        var server = new McpServer("host", "1.0.0");
        children.Publish(server);

        JsonNode echo = Kids.Call(server, "kid__echo", "{\"text\":\"hola\"}");
        Assert.Equal("{\"content\":[{\"type\":\"text\",\"text\":\"hola\"}],\"isError\":false}", echo.ToJsonString());
        JsonNode fail = Kids.Call(server, "kid__fail");
        Assert.True((bool)fail["isError"]);
        Assert.Equal("it failed", Kids.Text(fail));
    }

    [Fact]
    public void AFallenChildIsRelaunchedOnceAndThenWaitsOutTheGap()
    {
        using var children = Kids.Open(null, "kid");
        var server = new McpServer("host", "1.0.0");
        children.Publish(server);
        McpChild kid = children.All[0];

        // The first call after a death relaunches the child and still answers, marking the result
        // with relaunched and a note.
        Kids.Kill(kid);
        JsonNode again = Kids.Call(server, "kid__echo", "{\"text\":\"back\"}");
        Assert.Equal("back", Kids.Text(again));
        Assert.True((bool)again["relaunched"]);
        Assert.StartsWith("That MCP server had fallen and was relaunched", (string)again["note"]);
        Assert.Equal(1, kid.Relaunches);

        // A second death soon after is not relaunched. The call gets an isError result whose text
        // is JSON giving too_soon and a wait of 1 to 60 seconds, and the tool stays published.
        Kids.Kill(kid);
        JsonNode down = Kids.Call(server, "kid__echo");
        Assert.True((bool)down["isError"]);
        JsonNode said = JsonNode.Parse(Kids.Text(down));
        Assert.Equal("server_down", (string)said["error"]);
        Assert.Equal("too_soon", (string)said["relaunch"]);
        Assert.InRange((int)said["retry_in_s"], 1, 60);
        Assert.NotNull(server.FindTool("kid__echo"));
    }

    [Fact]
    public void AChildThatCannotStartAgainAnswersFailed()
    {
        // The child starts only while the marker file exists. GetTempFileName creates it, so the
        // first launch works, and deleting it makes the relaunch fail before any greeting.
        string marker = Path.GetTempFileName();
        using var children = new McpChildren();
        McpChild kid = children.Open(new McpChildSpec("kid", "sh", "-c", "test -f '" + marker + "' && exec '" + Kids.Program + "'"));
        var server = new McpServer("host", "1.0.0");
        children.Publish(server);

        File.Delete(marker);
        Kids.Kill(kid);
        JsonNode said = JsonNode.Parse(Kids.Text(Kids.Call(server, "kid__echo")));
        Assert.Equal("failed", (string)said["relaunch"]);
        Assert.Equal("no greeting (closed)", (string)said["reason"]);
    }

    [Fact]
    public void ACatalogueChangeIsFollowedWithOneNotification()
    {
        // Polling every 50 ms keeps the wait for the change short.
        using var children = Kids.Open(new McpChildOptions { WatchIntervalMs = 50 }, "kid");
        var server = new McpServer("host", "1.0.0");
        children.Publish(server);
        var wire = new Wire(server);
        // The change is whole before the watcher starts, so its one notice cannot come before the answer
        // to the call, nor between the child's edits.
        Kids.Call(server, "kid__change", "{\"mode\":\"drop,edit,add\"}");
        children.Watch(server);

        // drop, edit and add arrive as one notification, and none follows within half a second.
        JsonObject notice = wire.Next();
        Assert.Equal("notifications/tools/list_changed", (string)notice["method"]);
        Thread.Sleep(500);
        Assert.Null(wire.Next(0));

        Assert.Null(server.FindTool("kid__fail"));
        Assert.Equal("Says the text again", server.FindTool("kid__echo").Description);
        Assert.Equal("extra", Kids.Text(Kids.Call(server, "kid__extra")));
        // Five tools remain (echo, slow, bad name, change and extra), since fail was dropped.
        Assert.Equal(5, children.All[0].Tools);
    }

    [Fact]
    public void StatusTellsHowEachChildIsDoing()
    {
        // The hook hides slow, so of five tools three are published (echo, fail, change), one is
        // hidden and bad name is refused. The killed child was relaunched once by the call.
        var options = new McpChildOptions { PublishHook = (tool, alias, name) => name == "slow" ? null : tool };
        using var children = Kids.Open(options, "kid");
        var server = new McpServer("host", "1.0.0");
        children.Publish(server);
        Kids.Kill(children.All[0]);
        Kids.Call(server, "kid__echo");

        McpChildStatus status = Assert.Single(children.Status());
        Assert.Equal(("kid", true, 5, 3, 1, 1, 1, false, 0, null),
                     (status.Alias, status.Alive, status.Tools, status.Published, status.Hidden, status.NotPublished,
                      status.Relaunches, status.RelaunchOnNextCall, status.RelaunchWaitSeconds, status.Reason));

        // Killed again at once, the child is reported dead, waiting 1 to 60 seconds, with no
        // relaunch on the next call.
        Kids.Kill(children.All[0]);
        status = children.Status()[0];
        Assert.False(status.Alive);
        Assert.InRange(status.RelaunchWaitSeconds, 1, 60);
        Assert.False(status.RelaunchOnNextCall);
    }
}
