/*
 * Keeps a subscription to NotifyChannel over a replaceable WebSocket transport, raising
 * ConnectionChanged when the subscription is confirmed or lost and RaffleClosed for close-raffle
 * broadcasts. Start opens the first connection, and the owner must then call CheckConnection
 * periodically: it drops a socket that has been silent for over 6 seconds and reconnects after an
 * exponential backoff. One lock guards all state, transport events whose sender is no longer the
 * current socket are ignored, and events are raised after the lock is released.
 */
namespace LormeMex.Core.Realtime;

public sealed class NotifyChannelClient : IDisposable
{
    public const string ChannelName = "NotifyChannel";
    public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(6);
    public static readonly TimeSpan MinReconnectDelay = TimeSpan.FromSeconds(1);
    public static readonly TimeSpan MaxReconnectDelay = TimeSpan.FromSeconds(30);

    private readonly Func<IWebSocketTransport> createTransport;
    private readonly Func<DateTimeOffset> utcNow;
    private readonly object sync = new();
    private IWebSocketTransport? transport;
    private DateTimeOffset lastFrameAt;
    private DateTimeOffset reconnectAt;
    /// <summary>
    /// Counts drops since the last confirmed subscription; it sets the backoff and is reset on
    /// confirmation.
    /// </summary>
    private int failedAttempts;
    private bool isSubscribed;
    private bool isStarted;
    private bool isDisposed;

    public NotifyChannelClient(Func<IWebSocketTransport> createTransport, Func<DateTimeOffset>? utcNow = null)
    {
        this.createTransport = createTransport;
        this.utcNow = utcNow ?? (() => DateTimeOffset.UtcNow);
    }

    public event EventHandler<int>? RaffleClosed;
    public event EventHandler<bool>? ConnectionChanged;

    public void Start()
    {
        lock (sync)
        {
            if (isStarted || isDisposed) return;
            isStarted = true;
            Connect();
        }
    }

    public void CheckConnection()
    {
        bool wasConnected = false;
        lock (sync)
        {
            if (!isStarted || isDisposed) return;
            var now = utcNow();
            if (transport is not null && now - lastFrameAt > StaleAfter)
                wasConnected = DropAndScheduleReconnect();
            // After a stale drop, reconnectAt is at least 1 second ahead, so the reconnection
            // waits for a later call.
            if (transport is null && now >= reconnectAt)
                Connect();
        }

        if (wasConnected)
            ConnectionChanged?.Invoke(this, false);
    }

    public void Dispose()
    {
        lock (sync)
        {
            isDisposed = true;
            DisposeTransport();
        }
    }

    private void Connect()
    {
        var socket = createTransport();
        transport = socket;
        // Starting the clock here means a socket that never opens is dropped after StaleAfter.
        lastFrameAt = utcNow();
        isSubscribed = false;
        socket.Opened += (sender, _) => Touch(sender);
        socket.MessageReceived += OnMessageReceived;
        socket.Closed += (sender, _) => OnClosed(sender);
        socket.Open();
    }

    private void Touch(object? sender)
    {
        lock (sync)
            if (sender == transport)
                lastFrameAt = utcNow();
    }

    private void OnMessageReceived(object? sender, string text)
    {
        var frame = ActionCableProtocol.Parse(text);
        bool connected = false;
        bool disconnected = false;
        lock (sync)
        {
            if (sender != transport || transport is null) return;
            lastFrameAt = utcNow();
            switch (frame.Type)
            {
                case CableFrameType.Welcome:
                    // Subscribes on welcome; the connection is reported only once the server
                    // confirms the subscription.
                    transport.Send(ActionCableProtocol.SubscribeCommand(ChannelName));
                    break;
                case CableFrameType.ConfirmSubscription:
                    isSubscribed = true;
                    failedAttempts = 0;
                    connected = true;
                    break;
                case CableFrameType.RejectSubscription:
                case CableFrameType.Disconnect:
                    disconnected = DropAndScheduleReconnect();
                    break;
            }
        }

        if (connected) ConnectionChanged?.Invoke(this, true);
        if (disconnected) ConnectionChanged?.Invoke(this, false);

        if (frame.Type is CableFrameType.Message && ActionCableProtocol.ClosedRaffleId(frame.Message) is { } raffleId)
            RaffleClosed?.Invoke(this, raffleId);
    }

    private void OnClosed(object? sender)
    {
        bool wasConnected;
        lock (sync)
        {
            if (sender != transport) return;
            wasConnected = DropAndScheduleReconnect();
        }
        if (wasConnected)
            ConnectionChanged?.Invoke(this, false);
    }

    private bool DropAndScheduleReconnect()
    {
        var wasSubscribed = isSubscribed;
        DisposeTransport();
        // The delay doubles from 1 second with each failure, up to 30: 0 to 4 failures give 1, 2,
        // 4, 8 and 16 seconds, while 5 or more give 32 capped to 30, and the shift stops growing
        // at 5.
        var delay = Math.Min(MaxReconnectDelay.Ticks, MinReconnectDelay.Ticks * (1L << Math.Min(failedAttempts, 5)));
        failedAttempts++;
        reconnectAt = utcNow() + TimeSpan.FromTicks(delay);
        // Returns true only if a subscription was lost, so ConnectionChanged(false) is not raised
        // for a connection that never subscribed.
        return wasSubscribed;
    }

    private void DisposeTransport()
    {
        var socket = transport;
        // Cleared before disposal, so a Closed event raised during Dispose no longer matches the
        // current transport.
        transport = null;
        isSubscribed = false;
        socket?.Dispose();
    }
}
