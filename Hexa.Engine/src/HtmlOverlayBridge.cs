/*
 * Hosts a WebView2 page in an off-screen, never-activated WPF window and streams its rendered
 * frames to a client over a loopback TCP socket. StartAsync waits for the page to report ready and
 * then starts Serve. Serve checks the 64-character secret and then loops: it reads a frame request
 * on a worker thread, runs RenderFrame on the window's dispatcher, and has EncodePatch cut the PNG
 * capture down to the changed BGRA rectangle. RenderNativeFrame runs the same render and patch
 * steps in process. Serve, RenderNativeFrame and VerifyPatchTransport all share previousPixels as
 * the diff baseline.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using System.Text.Json;
using System.Windows;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Hexa.Core;

namespace Hexa.Engine;

internal sealed class HtmlOverlayBridge : IAsyncDisposable
{
    private readonly Func<WebView2, Task> configure;
    private readonly Window window;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Port 0 lets the system pick a free loopback port, and Port reads back the bound port once
    /// the listener has started.
    /// </summary>
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);
    private TcpClient? client;
    private Task? server;
    /// <summary>
    /// Null until the first frame, so the first RenderFrame always sends the overlay mode to the
    /// page.
    /// </summary>
    private bool? shown;
    public WebView2 View { get; } = new();
    /// <summary>
    /// 32 random bytes give 64 uppercase hex characters, which is the length Serve checks for.
    /// </summary>
    public string Secret { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
    public int CapturedFrames { get; private set; }
    public long TransferredBytes { get; private set; }
    public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;
    /// <summary>
    /// Matches the window's initial size, so a first 1440x900 request skips the metrics override.
    /// </summary>
    private int width = 1440, height = 900;
    /// <summary>
    /// The last full BGRA frame sent, which EncodePatch compares against; null forces a full-frame
    /// patch.
    /// </summary>
    private byte[]? previousPixels;
    private int previousWidth, previousHeight;
    /// <summary>
    /// -1 never equals a page revision, which defaults to 0, so the next frame is captured.
    /// </summary>
    private long lastRevision = -1;
    private DateTime lastCapture = DateTime.MinValue;
    private DateTime lastInteraction = DateTime.MinValue;

    public HtmlOverlayBridge(Func<WebView2, Task> configure)
    {
        this.configure = configure;
        // Placing the window at -20000,-20000 keeps it rendering but out of view.
        window = new Window { Title = "Hexa · HTML renderer", Width = 1440, Height = 900, Left = -20000, Top = -20000, ShowActivated = false, ShowInTaskbar = false, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, Content = View };
    }

    public async Task StartAsync()
    {
        window.Show();
        await configure(View);
        // The window is never activated, so focus emulation makes the page behave as if it had
        // focus for input events.
        await View.CoreWebView2.CallDevToolsProtocolMethodAsync("Emulation.setFocusEmulationEnabled", "{\"enabled\":true}");
        // Polls up to 150 times at 100 ms intervals, about 15 seconds, for the page to set
        // window.hexaReady.
        for (int i = 0; i < 150; i++)
        {
            if (await View.CoreWebView2.ExecuteScriptAsync("Boolean(window.hexaReady)") == "true") break;
            await Task.Delay(100);
        }
        // The loop ends silently on timeout, so readiness is checked once more and any page
        // errors, text and URL go into the exception.
        if (await View.CoreWebView2.ExecuteScriptAsync("Boolean(window.hexaReady)") != "true")
        {
            var details = await View.CoreWebView2.ExecuteScriptAsync("({errors:window.__overlayErrors,body:document.body.innerText.slice(0,400),location:location.href})");
            throw new InvalidOperationException("El HTML del overlay no terminó de cargar: " + details);
        }
        // Backlog 1, and the listener is only opened once the page is ready.
        listener.Start(1);
        server = Serve();
    }

    private async Task Serve()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                // Kept in a field so DisposeAsync can close a live connection and unblock its
                // pending reads.
                client = await listener.AcceptTcpClientAsync(lifetime.Token);
                using var connection = client;
                connection.NoDelay = true;
                // The 7000 ms timeout applies to the blocking BinaryReader reads, so a silent
                // client ends with an IOException and the loop accepts the next one.
                connection.ReceiveTimeout = 7000;
                using var stream = connection.GetStream();
                using var reader = new BinaryReader(stream);
                using var writer = new BinaryWriter(stream);
                var token = await Task.Run(() => reader.ReadString(), lifetime.Token);
                // FixedTimeEquals only runs on equal-length inputs, so the length is checked
                // first. On a mismatch, continue disposes the connection without sending any
                // reply.
                if (token.Length != 64 || !CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(token), Encoding.ASCII.GetBytes(Secret))) continue;
                writer.Write(true); writer.Flush();
                // Each newly authenticated client starts from a null baseline, so its first patch
                // is a full frame.
                previousPixels = null;
                while (!lifetime.IsCancellationRequested && connection.Connected)
                {
                    var request = await Task.Run(() =>
                    {
                        var visible = reader.ReadBoolean();
                        var requestedWidth = reader.ReadInt32();
                        var requestedHeight = reader.ReadInt32();
                        var count = reader.ReadInt32();
                        // Requests are limited to at least 640x360, the session maxima, and 0 to
                        // 128 events.
                        if (requestedWidth is < 640 or > NativeOverlaySession.MaxWidth || requestedHeight is < 360 or > NativeOverlaySession.MaxHeight || count is < 0 or > 128)
                            throw new InvalidDataException("Petición de fotograma inválida.");
                        var items = new string[count];
                        for (int i = 0; i < count; i++) { items[i] = reader.ReadString(); if (items[i].Length > 2048) throw new InvalidDataException("Evento demasiado largo."); }
                        return (visible, requestedWidth, requestedHeight, items);
                    }, lifetime.Token);
                    // InvokeAsync yields a DispatcherOperation wrapping RenderFrame's task. The
                    // first await gets that task and the second gets the frame. WebView2 calls
                    // must run on the window's thread.
                    var frame = await await window.Dispatcher.InvokeAsync(() => RenderFrame(request.visible, request.requestedWidth, request.requestedHeight, request.items)).Task;
                    await Task.Run(() =>
                    {
                        // The reply layout is: pinned, width, height, origin X and Y, patch width
                        // and height, byte count, then the pixels. With no change, every size is 0
                        // and no pixels follow.
                        var patch = EncodePatch(frame.png, request.requestedWidth, request.requestedHeight);
                        writer.Write(frame.pinned); writer.Write(request.requestedWidth); writer.Write(request.requestedHeight);
                        writer.Write(patch.originX); writer.Write(patch.originY); writer.Write(patch.patchWidth); writer.Write(patch.patchHeight); writer.Write(patch.pixels.Length);
                        writer.Write(patch.pixels); writer.Flush(); TransferredBytes += patch.pixels.Length;
                    }, lifetime.Token);
                }
            }
            // A bad request (size, count, length, event JSON or DevTools parameters) ends only
            // that connection, like a transport error; the loop accepts the next client.
            catch (Exception error) when (error is IOException or SocketException or OperationCanceledException or ObjectDisposedException
                or InvalidDataException or JsonException or KeyNotFoundException or InvalidOperationException or ArgumentException) { }
            finally { client = null; }
        }
    }

    /// <summary>
    /// Applies any size or visibility change, replays the input events through DevTools, then reads
    /// pinned and revision from the page. It returns an empty PNG when nothing needs capturing, and
    /// otherwise a fresh capture.
    /// </summary>
    public async Task<(bool pinned, byte[] png)> RenderFrame(bool visible, int w, int h, string[] events)
    {
        var web = View.CoreWebView2;
        if (width != w || height != h)
        {
            width = w; height = h; lastRevision = -1;
            window.Width = w; window.Height = h; window.UpdateLayout();
            // Forces the page viewport to exactly w by h at scale 1, so captures match the size
            // EncodePatch expects.
            await web.CallDevToolsProtocolMethodAsync("Emulation.setDeviceMetricsOverride", JsonSerializer.Serialize(new { width = w, height = h, deviceScaleFactor = 1, mobile = false }));
        }
        if (shown != visible)
        {
            shown = visible;
            await web.ExecuteScriptAsync("window.setNativeOverlayMode(" + (visible ? "true" : "false") + ")");
            // The short delay lets the page apply the mode change, and resetting lastRevision
            // forces a capture.
            await Task.Delay(30); lastRevision = -1;
        }
        foreach (var item in events)
        {
            // Each event is a JSON object with a kind. Unknown kinds are ignored, and a missing
            // property throws KeyNotFoundException, which ends the Serve connection.
            using var document = JsonDocument.Parse(item);
            var root = document.RootElement;
            var kind = root.GetProperty("kind").GetString();
            if (kind == "text") await web.CallDevToolsProtocolMethodAsync("Input.insertText", JsonSerializer.Serialize(new { text = root.GetProperty("text").GetString() }));
            else if (kind == "key") await web.CallDevToolsProtocolMethodAsync("Input.dispatchKeyEvent", root.GetProperty("event").GetRawText());
            else if (kind == "mouse") await web.CallDevToolsProtocolMethodAsync("Input.dispatchMouseEvent", root.GetProperty("event").GetRawText());
        }
        // The mode is set again only to read its return value as pinned, together with the page's
        // revision counter.
        var meta = await web.ExecuteScriptAsync("({pinned:window.setNativeOverlayMode(" + (visible ? "true" : "false") + "),revision:window.__overlayRevision||0})");
        using var doc = JsonDocument.Parse(meta);
        bool pinned = doc.RootElement.GetProperty("pinned").GetBoolean();
        long revision = doc.RootElement.GetProperty("revision").GetInt64();
        if (!visible && !pinned) return (false, Array.Empty<byte>());
        // DevTools input/navigation is pull-based. Capture a rendered frame immediately
        // after input, otherwise a scene switch can remain hidden until another event.
        if (events.Length != 0) lastInteraction = DateTime.UtcNow;
        else if (revision == lastRevision && DateTime.UtcNow - lastInteraction > TimeSpan.FromMilliseconds(180))
            return (pinned, Array.Empty<byte>());
        // Limits captures to one per 16 ms. For example, if the last capture was 10 ms ago, this
        // waits 6 ms.
        var wait = TimeSpan.FromMilliseconds(16) - (DateTime.UtcNow - lastCapture);
        if (wait > TimeSpan.Zero) await Task.Delay(wait);
        lastRevision = revision; lastCapture = DateTime.UtcNow;
        using var memory = new MemoryStream();
        await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, memory);
        CapturedFrames++;
        return (pinned, memory.ToArray());
    }

    public async Task<OverlayPixels> RenderNativeFrame(bool visible, int w, int h, string[] events)
    {
        var frame = await await window.Dispatcher.InvokeAsync(() => RenderFrame(visible, w, h, events)).Task;
        return await Task.Run(() =>
        {
            var patch = EncodePatch(frame.png, w, h);
            return new OverlayPixels(frame.pinned, patch.originX, patch.originY, patch.patchWidth, patch.patchHeight, patch.pixels);
        });
    }

    /// <summary>
    /// Decodes the PNG to BGRA and finds the bounding box of pixels that differ from
    /// previousPixels. It returns that rectangle's rows packed together, or all zeros and no bytes
    /// when there is no change or no PNG.
    /// </summary>
    private (int originX, int originY, int patchWidth, int patchHeight, byte[] pixels) EncodePatch(byte[] png, int w, int h)
    {
        if (png.Length == 0) return (0, 0, 0, 0, Array.Empty<byte>());
        using var input = new MemoryStream(png, false);
        var bitmap = new FormatConvertedBitmap(new PngBitmapDecoder(input, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad).Frames[0], PixelFormats.Bgra32, null, 0);
        if (bitmap.PixelWidth != w || bitmap.PixelHeight != h) throw new InvalidDataException("Tamaño de fotograma inesperado.");
        int stride = w * 4;
        var pixels = new byte[stride * h];
        bitmap.CopyPixels(pixels, stride, 0);

        // The starting values leave right below left, so a frame with no changed pixel gives an
        // empty patch.
        int left = w, top = h, right = -1, bottom = -1;
        if (previousPixels is null || previousWidth != w || previousHeight != h)
        {
            left = top = 0; right = w - 1; bottom = h - 1;
        }
        else
        {
            for (int y = 0; y < h; y++)
            {
                int row = y * stride;
                // Identical rows are skipped quickly. Rows are scanned top-down, so bottom ends at
                // the last changed row.
                if (pixels.AsSpan(row, stride).SequenceEqual(previousPixels.AsSpan(row, stride))) continue;
                top = Math.Min(top, y); bottom = y;
                for (int x = 0; x < w; x++)
                {
                    int offset = row + x * 4;
                    if (pixels[offset] != previousPixels[offset] || pixels[offset + 1] != previousPixels[offset + 1] ||
                        pixels[offset + 2] != previousPixels[offset + 2] || pixels[offset + 3] != previousPixels[offset + 3])
                    { left = Math.Min(left, x); right = Math.Max(right, x); }
                }
            }
        }
        // The new frame becomes the baseline even when nothing changed.
        previousPixels = pixels; previousWidth = w; previousHeight = h;
        if (right < left) return (0, 0, 0, 0, Array.Empty<byte>());

        // For example, changes at x 10 to 12 on rows 5 and 6 give origin (10,5) and a 3x2 patch of
        // 24 bytes.
        int patchWidth = right - left + 1, patchHeight = bottom - top + 1;
        var patch = new byte[patchWidth * patchHeight * 4];
        for (int y = 0; y < patchHeight; y++) Buffer.BlockCopy(pixels, (top + y) * stride + left * 4, patch, y * patchWidth * 4, patchWidth * 4);
        return (left, top, patchWidth, patchHeight, patch);
    }

    // Deterministic transport regression probe: proves initial patches replace stale pixels in
    // the publisher and never publish empty updates for incomparable/full transitions.
    internal object VerifyPatchTransport(byte[] initial, byte[] changed, int w, int h)
    {
        // Starting from a null baseline makes the first patch a full frame. The later calls then
        // test an unchanged frame, then a real diff.
        previousPixels = null;
        var first = EncodePatch(initial, w, h);
        var unchanged = EncodePatch(initial, w, h);
        var patch = EncodePatch(changed, w, h);
        // Rebuilds the changed frame by pasting the patch onto the first frame, then compares it
        // with the baseline EncodePatch stored.
        var expected = (byte[])first.pixels.Clone();
        for (int y = 0; y < patch.patchHeight; y++)
            Buffer.BlockCopy(patch.pixels, y * patch.patchWidth * 4, expected, ((patch.originY + y) * w + patch.originX) * 4, patch.patchWidth * 4);
        bool changedExactly = expected.AsSpan().SequenceEqual(previousPixels!);
        // Clears the baseline again, so the next real frame is sent in full.
        previousPixels = null;
        bool passed = first.pixels.Length == w * h * 4 && unchanged.pixels.Length == 0 && patch.pixels.Length != 0 && patch.pixels.Length < first.pixels.Length && changedExactly;
        return new { passed, initialBytes = first.pixels.Length, unchangedBytes = unchanged.pixels.Length, patchBytes = patch.pixels.Length, changedExactly };
    }

    public ValueTask DisposeAsync()
    {
        // Cancelling the token ends Serve's loops, stopping the listener aborts a pending accept,
        // and disposing the client breaks its blocking reads.
        lifetime.Cancel(); listener.Stop(); client?.Dispose(); View.Dispose(); window.Close();
        return ValueTask.CompletedTask;
    }
}
