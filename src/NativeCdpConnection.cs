/*
 * Keeps one Chrome DevTools Protocol websocket to a page, sends commands one at a time and matches
 * replies by id on a single background receive loop. Connect opens the socket and starts that loop
 * before sending the first command, since each Request waits for the loop to deliver its reply.
 * Binding calls and top-level navigations arriving on the same loop are passed to the wake
 * callback, and a navigation also marks the binding for rebinding. Request and Receive share the
 * pending id and reply slot, and Dispose cancels both the loop and any waiting reply.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// One keep-alive CDP page connection for the lifetime of a native music runtime.
/// Receives runtime events as demand signals and always reads current DOM values.
/// </summary>
internal sealed class NativeCdpConnection : IDisposable
{
    /// <summary>
    /// Registered by Runtime.addBinding, removed by Runtime.removeBinding, and matched against the
    /// name in Runtime.bindingCalled events.
    /// </summary>
    internal const string WakeBinding = "__vallatroNcmImmersiveNativeWake";

    /// <summary>
    /// Called from the receive loop with the binding payload, or with "context" after a top-level
    /// navigation.
    /// </summary>
    private readonly Action<string> wake;
    private readonly ClientWebSocket socket = new ClientWebSocket();
    /// <summary>
    /// Its token drives ReceiveAsync, so cancelling it in Dispose ends the receive loop.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new CancellationTokenSource();

    /// <summary>
    /// Allows serialized or deserialized JSON up to 32 * 1024 * 1024 = 33,554,432 characters.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 32 * 1024 * 1024 };
    private Task receiver;
    /// <summary>
    /// Single reply slot: the receiver completes it only for a response whose id equals pendingId.
    /// </summary>
    private TaskCompletionSource<Dictionary<string, object>> reply;

    private int sequence;
    private int pendingId;
    private bool disposed;
    private bool needsRebind;

    internal NativeCdpConnection(Action<string> wake)
    {
        this.wake = wake;
        // A null proxy makes the websocket connect directly to the endpoint.
        socket.Options.Proxy = null;
    }

    internal bool IsOpen
    {
        get { return !disposed && socket.State == WebSocketState.Open; }
    }

    /// <summary>True after CDP reports the WebView host document was replaced.</summary>
    internal bool NeedsRebind
    {
        get { return needsRebind; }
    }

    /// <summary>
    /// Opens the websocket, starts the shared receiver, then enables Page events and
    /// the event-only wake binding.
    /// </summary>
    internal async Task Connect(Uri endpoint, CancellationToken token)
    {
        await socket.ConnectAsync(endpoint, token).ConfigureAwait(false);
        // Started before the first Request; without the loop no reply would arrive and Request
        // would wait until its token was cancelled.
        receiver = Receive();
        await Request("Page.enable", new { }, token).ConfigureAwait(false);
        await Request("Runtime.addBinding", new { name = WakeBinding }, token).ConfigureAwait(false);
    }

    internal async Task<string> Evaluate(string expression, CancellationToken token)
    {
        var response = await Request("Runtime.evaluate",
                                     new {
                                         expression = expression,
                                         returnByValue = true,
                                         awaitPromise = true
                                     },
                                     token).ConfigureAwait(false);
        return Launch.ReadEvaluationResult(response);
    }

    internal async Task RemoveBinding(CancellationToken token)
    {
        await Request("Runtime.removeBinding", new { name = WakeBinding }, token).ConfigureAwait(false);
    }

    /// <summary>
    /// Asks the page to release unused style/render caches, then signals moderate
    /// memory pressure to the renderer when the page accepted the request.
    /// </summary>
    internal async Task<bool> ReclaimIdleMemory(CancellationToken token)
    {
        string requested = await Evaluate(
            "String(window.__vallatroImmersive?.reclaimNativeStyleCache?.() === true)",
            token).ConfigureAwait(false);
        // Anything other than the exact string "true", including "false", skips the pressure
        // notification.
        if (requested != "true")
        {
            return false;
        }

        await Request(
            "Memory.simulatePressureNotification",
            new { level = "moderate" },
            token).ConfigureAwait(false);
        return true;
    }

    /// <summary>
    /// Renderer navigation destroys the bound context, so the wake binding is removed
    /// and added again only when a top-level navigation was reported.
    /// </summary>
    internal async Task RebindIfNeeded(CancellationToken token)
    {
        if (!needsRebind)
        {
            return;
        }
        // Cleared before the requests so a navigation reported while they run sets the flag again
        // for the next call.
        needsRebind = false;
        await RemoveBinding(token).ConfigureAwait(false);
        await Request("Runtime.addBinding", new { name = WakeBinding }, token).ConfigureAwait(false);
    }

    private async Task<Dictionary<string, object>> Request(
        string method,
        object parameters,
        CancellationToken token)
    {
        var completion = new TaskCompletionSource<Dictionary<string, object>>();
        // Ids rise 1, 2, 3, and pendingId is overwritten so the receiver matches only the latest
        // request.
        int id = Interlocked.Increment(ref sequence);
        pendingId = id;
        reply = completion;
        try
        {
            // Cancelling the token ends the wait for the reply as well as the send.
            using (token.Register(() => completion.TrySetCanceled()))
            {
                var payload = Encoding.UTF8.GetBytes(json.Serialize(new { id = id, method = method, @params = parameters }));
                await socket.SendAsync(
                    new ArraySegment<byte>(payload),
                    WebSocketMessageType.Text,
                    true,
                    token).ConfigureAwait(false);

                var response = await completion.Task.ConfigureAwait(false);
                // CDP error replies carry an "error" member; any such reply becomes an
                // InvalidOperationException with a fixed message.
                if (response.ContainsKey("error"))
                {
                    throw new InvalidOperationException("网易云原生窗口连接失败，请重新打开沉浸听歌入口。");
                }
                return response;
            }
        }
        finally
        {
            // Cleared only if no later Request has already put its own completion in the slot.
            if (reply == completion)
            {
                reply = null;
            }
        }
    }

    private async Task Receive()
    {
        // Frames are read in 8192-byte chunks and gathered until EndOfMessage; a 20,000-byte
        // message takes reads of 8192, 8192 and 3616 bytes.
        var buffer = new byte[8192];
        try
        {
            while (!disposed && socket.State == WebSocketState.Open)
            {
                using (var message = new MemoryStream())
                {
                    WebSocketReceiveResult result;
                    do
                    {
                        result = await socket.ReceiveAsync(new ArraySegment<byte>(buffer), lifetime.Token).ConfigureAwait(false);
                        if (result.MessageType == WebSocketMessageType.Close)
                        {
                            // A close frame is treated as a failure so the catch block fails the
                            // pending reply.
                            throw new WebSocketException("网易云渲染页面已断开连接。");
                        }
                        message.Write(buffer, 0, result.Count);
                    } while (!result.EndOfMessage);

                    // GetBuffer may be longer than the written data, so only Length bytes are
                    // decoded; the checked cast throws if the length exceeds int.
                    var incoming = json.Deserialize<Dictionary<string, object>>(Encoding.UTF8.GetString(message.GetBuffer(), 0, checked((int)message.Length)));
                    object identifier;
                    if (incoming.TryGetValue("id", out identifier))
                    {
                        // Replies with another id are dropped, as are replies arriving when no
                        // request is waiting.
                        if (Convert.ToInt32(identifier) == pendingId && reply != null)
                        {
                            reply.TrySetResult(incoming);
                        }
                        continue;
                    }

                    object name;
                    if (!incoming.TryGetValue("method", out name))
                    {
                        continue;
                    }
                    if ((string)name == "Runtime.bindingCalled")
                    {
                        var parameters = (Dictionary<string, object>)incoming["params"];
                        if ((string)parameters["name"] == WakeBinding)
                        {
                            wake((string)parameters["payload"]);
                        }
                    }
                    else if ((string)name == "Page.frameNavigated")
                    {
                        var parameters = (Dictionary<string, object>)incoming["params"];
                        var frame = (Dictionary<string, object>)parameters["frame"];
                        // Only the main frame has no parentId, so child-frame navigations are
                        // ignored.
                        if (!frame.ContainsKey("parentId"))
                        {
                            needsRebind = true;
                            wake("context");
                        }
                    }
                }
            }
        }
        catch (Exception error)
        {
            // Passes the receive failure to the request awaiting its reply.
            if (reply != null)
            {
                reply.TrySetException(error);
            }
            if (!disposed)
            {
                // Aborting the socket takes it out of the Open state, so IsOpen becomes false.
                socket.Abort();
            }
        }
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }
        disposed = true;
        // Cancelled before the socket is disposed so the pending ReceiveAsync ends through the
        // token.
        lifetime.Cancel();
        socket.Dispose();
        if (reply != null)
        {
            // A request still waiting for its reply ends as cancelled.
            reply.TrySetCanceled();
        }
        lifetime.Dispose();
    }
}
