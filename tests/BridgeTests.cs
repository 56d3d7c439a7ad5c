/*
 * Integration tests that run the bridge process and check its start and stop lines, its relaying
 * between a TCP client and a local WebSocket server, and what it does when no server is listening.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Xunit;

public class BridgeTests
{
    [Fact]
    public async Task StartsAdvertisesAndStopsOnCtrlC()
    {
        // The port passed here is not a number, yet the test expects READY 3001.
        using var bridge = await Bridge.Start("abc");
        Assert.Equal("READY 3001", bridge.Ready);
        Assert.Matches(@"^ADVERTISING f7a42b9c-6d31-4f58-9b47-2f4cce218601 at 127\.0\.0\.1:\d+ 0x100=250C", bridge.Advertising);
        var (exitCode, errors) = await bridge.Stop();
        Assert.Equal(0, exitCode);
        Assert.Contains("STOPPED f7a42b9c-6d31-4f58-9b47-2f4cce218601", errors);
    }

    [Fact]
    public async Task RelaysLinesUpAndMessagesDown()
    {
        var port = Bridge.FreePort();
        using var server = new HttpListener();
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        using var bridge = await Bridge.Start($"{port}");
        using var client = bridge.Connect();
        var stream = client.GetStream();
        var context = await server.GetContextAsync().WaitAsync(Bridge.Timeout);
        Assert.Equal("?role=bluetooth", context.Request.Url!.Query);
        var websocket = (await context.AcceptWebSocketAsync(null)).WebSocket;

        var bytes = "one\r\n\n  two  \nhéllo\n"u8.ToArray();
        // The first write ends inside é. Its two UTF-8 bytes are split, so the second write after
        // the pause carries the second byte of é and then llo\n.
        await stream.WriteAsync(bytes[..^5]);
        await Task.Delay(100);
        await stream.WriteAsync(bytes[^5..]);
        var buffer = new byte[100];
        // These expected lines require both CRLF and LF to end a line, the blank line to send
        // nothing, and the spaces around two to be dropped.
        foreach (var line in new[] { "one", "two", "héllo" })
        {
            var result = await websocket.ReceiveAsync(buffer, default).WaitAsync(Bridge.Timeout);
            Assert.Equal(line, Encoding.UTF8.GetString(buffer, 0, result.Count));
        }

        // One text message sent in two frames must arrive at the client as a single line.
        await websocket.SendAsync("wé"u8.ToArray(), WebSocketMessageType.Text, false, default);
        await websocket.SendAsync("rld"u8.ToArray(), WebSocketMessageType.Text, true, default);
        Assert.Equal("wérld", await new StreamReader(stream).ReadLineAsync().WaitAsync(Bridge.Timeout));
    }

    [Fact]
    public async Task DropsClientWhenNoServerAnswers()
    {
        using var bridge = await Bridge.Start($"{Bridge.FreePort()}");
        using var client = bridge.Connect();
        // A read of zero bytes means the bridge closed the client's connection.
        Assert.Equal(0, await client.GetStream().ReadAsync(new byte[1]).AsTask().WaitAsync(Bridge.Timeout));
        Assert.Contains("CLIENT ", (await bridge.Stop()).Errors);
    }
}
