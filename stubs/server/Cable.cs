// Stand-in for the back office: the Action Cable socket at /cable and the clock that closes raffles.
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace LormeMex.StubServer;

public sealed partial class BackOffice
{
    private const string SubProtocol = "actioncable-v1-json";

    /// <summary>Every second the due raffles close; every three seconds each socket gets a ping.</summary>
    private async Task TickAsync(CancellationToken stopping)
    {
        using var timer = new PeriodicTimer(TimeSpan.FromSeconds(1));
        for (var tick = 1; await timer.WaitForNextTickAsync(stopping).ConfigureAwait(false); tick++)
        {
            await CloseDueAsync();
            if (tick % 3 == 0)
                await SendAllAsync(new JsonObject { ["type"] = "ping", ["message"] = DateTimeOffset.UtcNow.ToUnixTimeSeconds() }, subscribedOnly: false);
        }
    }

    private async Task CableAsync(HttpContext context)
    {
        if (!context.WebSockets.IsWebSocketRequest)
        {
            context.Response.StatusCode = 400;
            return;
        }
        var protocol = context.WebSockets.WebSocketRequestedProtocols.Contains(SubProtocol) ? SubProtocol : null;
        var peer = new CablePeer(await context.WebSockets.AcceptWebSocketAsync(protocol));
        lock (peers)
            peers.Add(peer);
        try
        {
            await peer.SendAsync(new JsonObject { ["type"] = "welcome" });
            while (await peer.ReceiveAsync() is { } text)
            {
                var command = JsonNode.Parse(text) as JsonObject;
                var identifier = command?["identifier"]?.ToString() ?? "";
                // Only subscribe is handled here. The unsubscribe and message commands, which
                // Action Cable carries out, are ignored.
                if (command?["command"]?.ToString() != "subscribe")
                    continue;
                var channel = (JsonNode.Parse(identifier) as JsonObject)?["channel"]?.ToString();
                var accepted = channel == "NotifyChannel";
                if (accepted)
                    peer.Identifier = identifier;
                await peer.SendAsync(new JsonObject { ["identifier"] = identifier, ["type"] = accepted ? "confirm_subscription" : "reject_subscription" });
            }
        }
        catch (Exception exception) when (exception is WebSocketException or System.Text.Json.JsonException or OperationCanceledException)
        {
            // A socket that breaks or talks nonsense is dropped.
        }
        finally
        {
            lock (peers)
                peers.Remove(peer);
            peer.Socket.Dispose();
        }
    }

    private Task BroadcastAsync(JsonObject message) => SendAllAsync(message, subscribedOnly: true);

    private async Task SendAllAsync(JsonObject frame, bool subscribedOnly)
    {
        List<CablePeer> targets;
        lock (peers)
            targets = peers.Where(peer => !subscribedOnly || peer.Identifier is not null).ToList();
        foreach (var peer in targets)
        {
            var copy = (JsonObject)frame.DeepClone();
            if (subscribedOnly)
                copy = new JsonObject { ["identifier"] = peer.Identifier, ["message"] = copy };
            try
            {
                await peer.SendAsync(copy);
            }
            catch (Exception exception) when (exception is WebSocketException or ObjectDisposedException)
            {
                // The receive loop of that socket removes it.
            }
        }
    }
}

public sealed class CablePeer(WebSocket socket)
{
    private readonly SemaphoreSlim sending = new(1, 1);

    public WebSocket Socket { get; } = socket;
    public string? Identifier { get; set; }

    public async Task SendAsync(JsonObject frame)
    {
        await sending.WaitAsync();
        try
        {
            await Socket.SendAsync(Encoding.UTF8.GetBytes(frame.ToJsonString()), WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sending.Release();
        }
    }

    /// <summary>The next text message, or null once the socket closes.</summary>
    public async Task<string?> ReceiveAsync()
    {
        var buffer = new byte[4096];
        using var message = new MemoryStream();
        while (true)
        {
            var result = await Socket.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close)
                return null;
            message.Write(buffer, 0, result.Count);
            if (result.EndOfMessage)
                return Encoding.UTF8.GetString(message.ToArray());
        }
    }
}
