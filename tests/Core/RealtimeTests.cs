/*
 * Tests NotifyChannelClient against fake sockets and a clock the tests move by hand. The socket
 * factory adds every socket it creates to `sockets`. Frames are pushed in with Receive, and
 * CheckConnection is called after `now` moves, so drop and reconnect timing can be checked
 * exactly. The file also checks ActionCableProtocol parsing and the ZlibBase64 round trip.
 */
using LormeMex.Core.Compression;
using LormeMex.Core.Realtime;
using Xunit;

namespace LormeMex.Tests.Core;

public class RealtimeTests
{
    /// <summary>
    /// Raises its events at once from Open, Receive and Close. Send only records the text, and
    /// Dispose only sets a flag so a test can see that a socket was dropped.
    /// </summary>
    private sealed class FakeTransport : IWebSocketTransport
    {
        public readonly List<string> Sent = [];
        public bool Disposed;
        public event EventHandler? Opened;
        public event EventHandler<string>? MessageReceived;
        public event EventHandler? Closed;
        public void Open() => Opened?.Invoke(this, EventArgs.Empty);
        public void Send(string text) => Sent.Add(text);
        public void Receive(string text) => MessageReceived?.Invoke(this, text);
        public void Close() => Closed?.Invoke(this, EventArgs.Empty);
        public void Dispose() => Disposed = true;
    }

    private readonly List<FakeTransport> sockets = [];
    private DateTimeOffset now = new(2026, 12, 15, 12, 0, 0, TimeSpan.Zero);
    private readonly NotifyChannelClient client;
    private readonly List<bool> changes = [];
    private readonly List<int> closed = [];

    public RealtimeTests()
    {
        // Start in the constructor already creates the first socket, so sockets[0] exists at the
        // start of every test.
        client = new NotifyChannelClient(() => { var socket = new FakeTransport(); sockets.Add(socket); return socket; }, () => now);
        client.ConnectionChanged += (_, connected) => changes.Add(connected);
        client.RaffleClosed += (_, raffleId) => closed.Add(raffleId);
        client.Start();
    }

    [Fact]
    public void WelcomeSubscribesAndConfirmationRaisesConnected()
    {
        // A welcome frame must make the client send the subscribe command. Only the confirmation
        // raises ConnectionChanged(true).
        sockets[0].Receive("{\"type\":\"welcome\"}");
        sockets[0].Receive("{\"identifier\":\"x\",\"type\":\"confirm_subscription\"}");

        // The identifier is a JSON object encoded as a string inside the command, hence the
        // doubled escaping.
        Assert.Equal(["{\"command\":\"subscribe\",\"identifier\":\"{\\\"channel\\\":\\\"NotifyChannel\\\"}\"}"], sockets[0].Sent);
        Assert.Equal([true], changes);
    }

    [Fact]
    public void CloseRaffleMessageRaisesRaffleClosedAndOtherFramesDoNot()
    {
        // raffle_id is given as the string "42" and still comes out as the number 42. The OTHER
        // command and the non-JSON text raise nothing and throw nothing.
        sockets[0].Receive("{\"identifier\":\"x\",\"message\":{\"data\":{\"cmd\":\"CLOSE_RAFFLE\",\"raffle_id\":\"42\"}}}");
        sockets[0].Receive("{\"identifier\":\"x\",\"message\":{\"data\":{\"cmd\":\"OTHER\",\"raffle_id\":7}}}");
        sockets[0].Receive("not json");

        Assert.Equal([42], closed);
        Assert.Equal(CableFrameType.Ping, ActionCableProtocol.Parse("{\"type\":\"ping\",\"message\":1}").Type);
    }

    [Fact]
    public void AStaleSocketIsDroppedAndReplacedOnceTheBackoffHasPassed()
    {
        // Traced: the socket is confirmed at 0 s and gets no frames for 7 s. The check then
        // disposes it and reports false, but opens no socket yet. One second later the next check
        // opens the replacement.
        sockets[0].Receive("{\"type\":\"confirm_subscription\"}");
        now += TimeSpan.FromSeconds(7);
        client.CheckConnection();
        Assert.True(sockets[0].Disposed);
        Assert.Equal([true, false], changes);
        Assert.Single(sockets);

        now += TimeSpan.FromSeconds(1);
        client.CheckConnection();
        Assert.Equal(2, sockets.Count);
    }

    [Fact]
    public void AClosedSocketWaitsLongerAfterEachFailureAndIgnoresLateEvents()
    {
        // Traced: the first socket closes at 0 s and a new one opens at 1 s. That socket closes at
        // 1 s, and the check one second later opens nothing. The next socket comes only after two
        // seconds, so the wait grows after each failure.
        sockets[0].Close();
        now += TimeSpan.FromSeconds(1);
        client.CheckConnection();
        sockets[1].Close();
        now += TimeSpan.FromSeconds(1);
        client.CheckConnection();
        Assert.Equal(2, sockets.Count);
        now += TimeSpan.FromSeconds(1);
        client.CheckConnection();
        Assert.Equal(3, sockets.Count);

        // A frame from the discarded first socket changes nothing. Closes before any confirmation
        // raised no change either, so `changes` stays empty.
        sockets[0].Receive("{\"type\":\"confirm_subscription\"}");
        Assert.Empty(changes);
    }

    [Fact]
    public void ZlibBase64RoundTripsAndRefusesOtherData()
    {
        // 0x78 is the usual first byte of a zlib stream. The round trip with "ó" also covers UTF-8
        // text, and the bytes 1, 2, 3 are not a valid zlib stream.
        var compressed = ZlibBase64.Compress("Sesión 123");
        Assert.Equal(0x78, Convert.FromBase64String(compressed)[0]);
        Assert.Equal("Sesión 123", ZlibBase64.Decompress(compressed));
        Assert.Throws<InvalidDataException>(() => ZlibBase64.Decompress(Convert.ToBase64String([1, 2, 3])));
    }
}
