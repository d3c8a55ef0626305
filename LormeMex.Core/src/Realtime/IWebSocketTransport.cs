namespace LormeMex.Core.Realtime;

/// <summary>
/// One WebSocket connection. A failed connect ends in Closed.
/// </summary>
public interface IWebSocketTransport : IDisposable
{
    event EventHandler Opened;
    event EventHandler<string> MessageReceived;
    event EventHandler Closed;

    void Open();
    void Send(string text);
}
