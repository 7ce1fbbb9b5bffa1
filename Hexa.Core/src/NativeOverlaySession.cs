/*
 * Shares a named memory mapping and a named mutex with an overlay library loaded into the game
 * process, and drives that library from a background loop. ConnectAsync loads the library in the
 * game, passes it both names with the process identifiers and window handle, starts the loop and
 * waits until the game side reports a presentation. Each loop pass writes a timestamp, turns the
 * shared input ring and desktop-queued input into JSON events, asks the render callback for pixels
 * and copies them into the mapping under the mutex. Visibility changes and shutdown are remote
 * calls into the same library, and DisposeAsync stops the loop before releasing the mapping.
 */
using System.Diagnostics;
using System.IO.MemoryMappedFiles;

namespace Hexa.Core;

public sealed class NativeOverlaySession : IAsyncDisposable
{
    /// <summary>
    /// The first 16 KB of the mapping hold the header fields and the input ring, and pixels start
    /// after it.
    /// </summary>
    public const int PixelOffset = 16 * 1024;
    public const int MaxWidth = 3840;
    public const int MaxHeight = 2160;
    /// <summary>
    /// Room for one frame of 4 bytes per pixel at the largest size: 16384 + 3840 × 2160 × 4 =
    /// 33,193,984 bytes.
    /// </summary>
    public const int Capacity = PixelOffset + MaxWidth * MaxHeight * 4;

    private readonly Process process;
    private readonly string library;
    private readonly string mappingName;
    private readonly string mutexName;
    private readonly MemoryMappedFile mapping;
    private readonly MemoryMappedViewAccessor memory;
    private readonly Mutex frameMutex;
    private readonly CancellationTokenSource lifetime = new();
    private Task? pump;
    private bool connected;
    private bool disposed;
    /// <summary>
    /// Size of the frame the loop requests and publishes; Publish and ReadInput read these, so they
    /// are set before each render.
    /// </summary>
    private int frameWidth;
    private int frameHeight;
    /// <summary>
    /// Bitmask of mouse buttons currently held, as sent to the renderer: 1 left, 2 right, 4 middle.
    /// </summary>
    private int buttons;
    private double mouseX;
    private double mouseY;
    /// <summary>
    /// Virtual key codes pressed and not yet released, kept so they can be released when the
    /// overlay hides.
    /// </summary>
    private readonly HashSet<int> heldKeys = [];
    /// <summary>
    /// Desktop-side input, appended after the ring's events on the next loop pass.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentQueue<(int Type, int X, int Y, int Data, int Modifiers, int Extra)> desktopInput = new();
    /// <summary>
    /// Visibility seen on the previous pass, compared each pass to detect transitions.
    /// </summary>
    private bool previousVisible;

    public NativeOverlaySession(Process process, string baseDirectory)
    {
        // The session owns its own handle to the game, because the caller disposes the one it
        // passes in.
        this.process = Process.GetProcessById(process.Id);
        library = Path.Combine(baseDirectory, "Hexa.Overlay.dll");
        // Unique per session and well under the 128 characters of each name slot.
        var id = process.Id + "-" + Guid.NewGuid().ToString("N");
        mappingName = @"Local\Hexa-Overlay-" + id;
        mutexName = @"Local\Hexa-OverlayFrame-" + id;
        // CreateNew fails if a mapping with this name already exists, so the session never
        // attaches to a mapping it did not create.
        mapping = MemoryMappedFile.CreateNew(mappingName, Capacity);
        memory = mapping.CreateViewAccessor();
        // Created without initial ownership; Publish takes it around each write to the pixel area.
        frameMutex = new Mutex(false, mutexName);
    }

    public void QueueInput(int type, int x, int y, int data = 0, int modifiers = 0, int extra = 0)
    {
        // Input is dropped while the overlay is hidden, and at most 512 items wait at once.
        if (Visible && desktopInput.Count < 512) desktopInput.Enqueue((type, x, y, data, modifiers, extra));
    }

    public event Action? StateChanged;
    public event Action<string>? Message;

    /// <summary>
    /// Each read builds a fresh snapshot of the header fields; nothing is cached.
    /// </summary>
    public NativeOverlayStatus Status => new(
        memory.ReadInt32(16) != 0,
        memory.ReadInt32(112) != 0,
        memory.ReadInt32(24),
        memory.ReadInt32(28),
        memory.ReadInt32(60),
        memory.ReadInt32(64),
        memory.ReadInt32(68),
        memory.ReadInt32(116) != 0,
        memory.ReadInt32(120),
        memory.ReadInt32(32),
        memory.ReadInt32(124) != 0);
    public bool IsRunning => connected && !disposed && pump is { IsCompleted: false };
    public bool Visible => !disposed && memory.ReadInt32(16) != 0;
    /// <summary>
    /// Eight consecutive integers at offsets 128 to 156.
    /// </summary>
    public int[] Diagnostics => Enumerable.Range(0, 8).Select(i => memory.ReadInt32(128 + i * 4)).ToArray();
    public int RenderCalls { get; private set; }
    public int InputEvents { get; private set; }
    public string LastInput { get; private set; } = "Ninguna";

    public async Task ConnectAsync(Func<bool, int, int, string[], Task<OverlayPixels>> render, CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        process.Refresh();
        // The window handle is passed to the library below, so a window must already exist.
        if (process.HasExited || process.MainWindowHandle == 0) throw new InvalidOperationException("Espera a que el juego tenga una ventana antes de abrir el overlay.");
        // Layout of the 528 bytes handed to the start function: mapping name as UTF-16 at 0, mutex
        // name at 256, game process id at 512, this process's id at 516, and the window handle as
        // 8 bytes at 520.
        var configuration = new byte[528];
        System.Text.Encoding.Unicode.GetBytes(mappingName).CopyTo(configuration, 0);
        System.Text.Encoding.Unicode.GetBytes(mutexName).CopyTo(configuration, 256);
        BitConverter.GetBytes(process.Id).CopyTo(configuration, 512);
        BitConverter.GetBytes(Environment.ProcessId).CopyTo(configuration, 516);
        BitConverter.GetBytes(process.MainWindowHandle.ToInt64()).CopyTo(configuration, 520);
        var status = await Task.Run(() =>
        {
            // Loading and invoking block, so they run on the thread pool.
            using var remote = new RemoteProcess(process.Id);
            remote.Load(library);
            return remote.Invoke(library, "HexaOverlayStart", configuration);
        }, token);
        // Status 2 means another controller already owns the overlay in this game; no stop is
        // sent, so that controller is left alone.
        if (status == 2) throw new IOException("Otro controlador del overlay está conectado a este juego.");
        if (status != 0)
        {
            // Any other nonzero status gets a best-effort stop before the error is thrown.
            try
            {
                using var remote = new RemoteProcess(process.Id);
                remote.Invoke(library, "HexaOverlayStop", new byte[1]);
            }
            catch
            {
                // Se conserva el fallo principal.
            }
            throw new IOException("No se pudo preparar el overlay DirectX 11 (código " + status + ").");
        }
        // Set before the loop starts so IsRunning and DisposeAsync treat the session as connected.
        connected = true;
        pump = Task.Run(() => Run(render));
        // Polls offset 80 every 50 ms, up to 100 times (about 5 seconds); a nonzero value there is
        // taken as a detected DirectX 11 presentation.
        for (var attempt = 0; attempt < 100 && memory.ReadInt64(80) == 0; attempt++)
        {
            token.ThrowIfCancellationRequested();
            if (process.HasExited) throw new IOException("El juego se ha cerrado.");
            await Task.Delay(50, token);
        }
        // This throw does not stop the loop started above; disposing the session does.
        if (memory.ReadInt64(80) == 0) throw new NotSupportedException("No se ha detectado presentación DirectX 11. Esta versión del overlay requiere un juego Windows x64 con DirectX 11.");
        Message?.Invoke("Overlay común DirectX 11 conectado; interfaz HTML compartida.");
    }

    /// <summary>
    /// Runs until disposal cancels lifetime or the game exits; any other exception ends the loop
    /// and marks the overlay hidden.
    /// </summary>
    private async Task Run(Func<bool, int, int, string[], Task<OverlayPixels>> render)
    {
        try
        {
        while (!lifetime.IsCancellationRequested && !process.HasExited)
        {
            // A tick-count stamp rewritten on every pass.
            memory.Write(72, Environment.TickCount64);
            var visible = Visible;
            // Width and height come from the game side; floors of 640 × 360 keep the frame usable
            // if they read as zero.
            var desktopWidth = Math.Max(640, memory.ReadInt32(24));
            var desktopHeight = Math.Max(360, memory.ReadInt32(28));
            // Only scales down, keeping aspect ratio: a 5120 × 2880 desktop gives min(3840/5120,
            // 2160/2880) = 0.75 and a 3840 × 2160 frame, while 1920 × 1080 stays at scale 1.
            var scale = Math.Min(1.0, Math.Min(MaxWidth / (double)desktopWidth, MaxHeight / (double)desktopHeight));
            frameWidth = (int)(desktopWidth * scale);
            frameHeight = (int)(desktopHeight * scale);
            var events = ReadInput();
            InputEvents += events.Count;
            if (events.Count > 0) LastInput = events[0];
            RenderCalls++;
            // When the overlay has just hidden, key-up and button-release events are appended to
            // this batch so the renderer is left with no held input.
            if (previousVisible && !visible) ReleaseInput(events);
            if (previousVisible != visible) { previousVisible = visible; StateChanged?.Invoke(); }
            var frame = await render(visible, frameWidth, frameHeight, events.ToArray());
            // Visible is read again because it may have changed during the render; a hidden,
            // unpinned frame only clears the published flag if a frame of nonzero size was
            // published.
            if (!frame.Pinned && !Visible)
            {
                if (memory.ReadInt32(36) > 0 && memory.ReadInt32(40) > 0) ClearFrame();
            }
            else if (frame.Pixels.Length == 0)
            {
                // An empty pixel array means nothing new to draw; the flag at 124 is set again
                // only if the published size still matches the current frame size.
                if (memory.ReadInt32(36) == frameWidth && memory.ReadInt32(40) == frameHeight) memory.Write(124, 1);
            }
            else Publish(frame);
            // About 60 passes per second while visible and 10 while hidden.
            await Task.Delay(visible ? 16 : 100, lifetime.Token);
        }
        }
        catch (OperationCanceledException) { }
        catch (Exception error)
        {
            // Clears the same two fields as DisposeAsync before reporting the error.
            memory.Write(16, 0);
            memory.Write(20, 0);
            Message?.Invoke("El overlay se ha detenido: " + error.Message);
            StateChanged?.Invoke();
        }
    }
    private void ClearFrame()
    {
        memory.Write(124, 0);
    }
    private void Publish(OverlayPixels frame)
    {
        // The region must lie inside the current frame and carry exactly width × height × 4 bytes.
        if (frame.Width < 0 || frame.Height < 0 || frame.X < 0 || frame.Y < 0 || frame.X + frame.Width > frameWidth || frame.Y + frame.Height > frameHeight || frame.Pixels.Length != frame.Width * frame.Height * 4)
            throw new InvalidDataException("Región del overlay inválida.");
        var locked = false;
        try
        {
            // Waits at most 100 ms; if the mutex is not obtained, this frame is skipped and the
            // next pass tries again.
            locked = frameMutex.WaitOne(100);
            if (!locked) return;
            // When the frame size changed, the whole pixel area for the new size is zeroed so
            // pixels outside the new region are blank.
            if (memory.ReadInt32(36) != frameWidth || memory.ReadInt32(40) != frameHeight)
            {
                memory.WriteArray(PixelOffset, new byte[frameWidth * frameHeight * 4], 0, frameWidth * frameHeight * 4);
            }
            for (var row = 0; row < frame.Height; row++)
            {
                // Rows are placed with a stride of frameWidth; for X = 10, Y = 2 and a 1920-wide
                // frame, the first row lands at 16384 + (2 × 1920 + 10) × 4 = 31,784.
                memory.WriteArray(PixelOffset + ((frame.Y + row) * (long)frameWidth + frame.X) * 4,
                    frame.Pixels, row * frame.Width * 4, frame.Width * 4);
            }
            memory.Write(36, frameWidth);
            memory.Write(40, frameHeight);
            memory.Write(44, frame.X);
            memory.Write(48, frame.Y);
            memory.Write(52, frame.Width);
            memory.Write(56, frame.Height);
            // The barrier keeps the size and region writes ahead of the counter increment that
            // announces the new frame.
            Thread.MemoryBarrier();
            memory.Write(32, memory.ReadInt32(32) + 1);
            memory.Write(124, 1);
        }
        finally { if (locked) frameMutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Consumes the shared input ring and the desktop queue and turns them into JSON events in
    /// frame coordinates.
    /// </summary>
    private List<string> ReadInput()
    {
        var result = new List<string>();
        var tail = memory.ReadInt32(88);
        var head = memory.ReadInt32(92);
        // Head and tail are free-running counters; the unsigned difference rejects both more than
        // 256 pending slots and a head behind the tail.
        if ((uint)(head - tail) > 256) throw new InvalidDataException("Cola de entrada inválida.");
        var raw = new List<(int Type, int X, int Y, int Data, int Modifiers, int Extra)>();
        for (; tail != head; tail++)
        {
            // 256 slots of 32 bytes starting at offset 256 end at 8448, inside the 16 KB header.
            var offset = 256 + ((uint)tail % 256) * 32;
            raw.Add((memory.ReadInt32(offset), memory.ReadInt32(offset + 4), memory.ReadInt32(offset + 8), memory.ReadInt32(offset + 12), memory.ReadInt32(offset + 16), memory.ReadInt32(offset + 20)));
        }
        // Writing the tail back marks these slots as consumed.
        memory.Write(88, tail);
        while (desktopInput.TryDequeue(out var injected)) raw.Add(injected);
        var coalesced = new List<(int Type, int X, int Y, int Data, int Modifiers, int Extra)>();
        foreach (var item in raw)
        {
            // Consecutive mouse moves collapse to the last one; a move separated from another by a
            // click is kept.
            if (item.Type == 1 && coalesced.Count > 0 && coalesced[^1].Type == 1) coalesced[^1] = item;
            else coalesced.Add(item);
        }
        foreach (var (type, x, y, data, modifiers, extra) in coalesced)
        {
            // Coordinates arrive in the source size at 96 and 100 and are scaled to the frame; a
            // source 1920 wide and a frame 3840 wide double x.
            var sourceW = Math.Max(1, memory.ReadInt32(96));
            var sourceH = Math.Max(1, memory.ReadInt32(100));
            var scaleX = frameWidth / (double)sourceW;
            var scaleY = frameHeight / (double)sourceH;
            if (type is >= 1 and <= 4)
            {
                mouseX = x * scaleX; mouseY = y * scaleY;
                var button = data == 0 ? "left" : data == 1 ? "middle" : "right";
                // data selects the button: 0 is left (bit 1), 1 is middle (bit 4), anything else
                // is right (bit 2).
                if (type == 2) buttons |= data == 0 ? 1 : data == 1 ? 4 : 2;
                if (type == 3) buttons &= ~(data == 0 ? 1 : data == 1 ? 4 : 2);
                // A nonzero extra marks a horizontal wheel; the delta is negated in both
                // directions.
                if (type == 4) result.Add(System.Text.Json.JsonSerializer.Serialize(new { kind = "mouse", @event = new { type = "mouseWheel", x = mouseX, y = mouseY, deltaX = extra != 0 ? -data : 0, deltaY = extra == 0 ? -data : 0, modifiers } }));
                else result.Add(System.Text.Json.JsonSerializer.Serialize(new { kind = "mouse", @event = new { type = type == 2 ? "mousePressed" : type == 3 ? "mouseReleased" : "mouseMoved", x = mouseX, y = mouseY, button = type == 1 ? "none" : button, buttons, clickCount = type == 1 ? 0 : 1, modifiers } }));
            }
            else if (type is 5 or 6)
            {
                var down = type == 5;
                if (down) heldKeys.Add(data); else heldKeys.Remove(data);
                result.Add(KeyEvent(down, data, modifiers));
            }
            else if (type == 7 && data is >= 32 and <= 0xFFFF)
            {
                // Only single UTF-16 code units from 32 upward become text; other type 7 values
                // are dropped.
                result.Add(System.Text.Json.JsonSerializer.Serialize(new { kind = "text", text = ((char)data).ToString() }));
            }
        }
        return result;
    }
    private static string KeyEvent(bool down, int key, int modifiers = 0)
    {
        // A few virtual key codes get names; any other code becomes the character with that code.
        var name = key switch { 13 => "Enter", 8 => "Backspace", 27 => "Escape", 37 => "ArrowLeft", 38 => "ArrowUp", 39 => "ArrowRight", 40 => "ArrowDown", 9 => "Tab", 46 => "Delete", _ => ((char)key).ToString() };
        return System.Text.Json.JsonSerializer.Serialize(new { kind = "key", @event = new { type = down ? "rawKeyDown" : "keyUp", key = name, windowsVirtualKeyCode = key, modifiers } });
    }
    private void ReleaseInput(List<string> events)
    {
        // Release events carry no modifiers.
        foreach (var key in heldKeys) events.Add(KeyEvent(false, key));
        heldKeys.Clear();
        foreach (var (bit, button) in new[] { (1, "left"), (2, "right"), (4, "middle") })
            if ((buttons & bit) != 0) events.Add(System.Text.Json.JsonSerializer.Serialize(new { kind = "mouse", @event = new { type = "mouseReleased", x = mouseX, y = mouseY, button, buttons = 0, clickCount = 1 } }));
        buttons = 0;
    }

    /// <summary>
    /// The target state is the opposite of the mapping's visibility field at the moment of the
    /// call.
    /// </summary>
    public async Task<bool> ToggleAsync(CancellationToken token = default) => await SetVisibleAsync(!Visible, token);

    public async Task<bool> SetVisibleAsync(bool next, CancellationToken token = default)
    {
        if (!IsRunning) throw new InvalidOperationException("El overlay no está conectado.");
        var status = await Task.Run(() =>
        {
            using var remote = new RemoteProcess(process.Id);
            // The flag travels as a 4-byte integer, 1 to show and 0 to hide.
            return remote.Invoke(library, "HexaOverlayVisibility", BitConverter.GetBytes(next ? 1 : 0));
        }, token);
        if (status != 0) throw new IOException("No se pudo cambiar la visibilidad del overlay.");
        StateChanged?.Invoke();
        return next;
    }

    public async ValueTask DisposeAsync()
    {
        // A second call returns at once.
        if (disposed) return;
        // Marks the overlay hidden in the mapping before the loop stops.
        memory.Write(16, 0);
        memory.Write(20, 0);
        // Cancelling wakes the loop's delay; Run catches the resulting cancellation, so awaiting
        // the pump does not throw.
        lifetime.Cancel();
        if (pump is not null) await pump;
        // A failed stop is still reported, after everything below is released.
        try
        {
        // No stop is sent if the start never succeeded or the game has already exited.
        if (connected && !process.HasExited)
        {
            await Task.Run(() =>
            {
                using var remote = new RemoteProcess(process.Id);
                if (remote.Invoke(library, "HexaOverlayStop", new byte[1]) != 0)
                    throw new IOException("El overlay no confirmó su cierre.");
            });
        }
        }
        finally
        {
        // Runs even when the stop fails, so the mapping, mutex and process handle are released in
        // every case.
        connected = false;
        disposed = true;
        memory.Dispose();
        mapping.Dispose();
        frameMutex.Dispose();
        process.Dispose();
        }
    }
}
