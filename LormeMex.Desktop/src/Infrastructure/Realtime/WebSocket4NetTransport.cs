/*
 * Adapts a WebSocket4Net socket to IWebSocketTransport by relaying its open, message and close
 * events as this object's own events, with itself as sender. An Error is logged and, when the
 * socket is not open, also reported as Closed, so listeners see a close even for a connect that
 * never succeeded.
 */
using System;
using System.Collections.Generic;
using LormeMex.Core.Realtime;
using WebSocket4Net;

namespace LormeMex.Desktop.Infrastructure.Realtime;

/// <summary>The cable's socket through WebSocket4Net, with the Action Cable sub-protocol and the configured Origin.</summary>
internal sealed class WebSocket4NetTransport : IWebSocketTransport
{
    private readonly WebSocket socket;

    public WebSocket4NetTransport(Uri cableUri, string origin)
    {
        socket = new WebSocket(cableUri.ToString(), ActionCableProtocol.SubProtocol, null, new List<KeyValuePair<string, string>>(), string.Empty, origin);
        socket.Opened += (_, _) => Opened?.Invoke(this, EventArgs.Empty);
        socket.MessageReceived += (_, e) => MessageReceived?.Invoke(this, e.Message);
        socket.Closed += (_, _) => Closed?.Invoke(this, EventArgs.Empty);
        // A failed connect raises Error and may never reach Closed.
        socket.Error += (_, e) =>
        {
            AppLog.Error("Cable socket error", e.Exception);
            // An error while the socket is still open is only logged; a real close then arrives
            // through the socket's own Closed event.
            if (socket.State != WebSocketState.Open)
            {
                Closed?.Invoke(this, EventArgs.Empty);
            }
        };
    }

    public event EventHandler? Opened;
    public event EventHandler<string>? MessageReceived;
    public event EventHandler? Closed;

    /// <summary>
    /// Starts the connection without waiting for it; success is reported only through Opened.
    /// </summary>
    public void Open() => socket.Open();

    public void Send(string text) => socket.Send(text);

    public void Dispose() => socket.Dispose();
}
