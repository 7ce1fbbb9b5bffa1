/*
 * Talks to a trainer component running inside the game through a line-based text protocol on a
 * loopback TCP port. ConnectAsync checks the profile and game, optionally loads the runtime, reads
 * an endpoint file for this process and completes a HELLO/READY handshake using the secret from
 * that file. Every request goes through Exchange, which allows one request and its reply at a
 * time. A background heartbeat asks for STATE each second and mirrors overlay visibility and cheat
 * values into a snapshot, raising events on change; when an exchange fails the stream is closed,
 * and a failing heartbeat ends the session.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

namespace Hexa.Core;

/// <summary>Cliente del trainer propio inyectado. Las órdenes son primitivas de texto por un puerto local.</summary>
public sealed class OwnTrainerSession : ITrainerSession, IAsyncDisposable
{
    private readonly GameProfile profile;
    private readonly string? endpointDirectory;
    private readonly string? runtimeRoot;
    private readonly string? approvedGameHash;

    public bool OverlayVisible { get; private set; }

    public event Action? StateChanged;
    public OwnTrainerSession(GameProfile profile, string? endpointDirectory = null, string? runtimeRoot = null, string? approvedGameHash = null)
    {
        this.profile = profile;
        this.endpointDirectory = endpointDirectory;
        this.runtimeRoot = runtimeRoot;
        this.approvedGameHash = approvedGameHash;
    }
    /// <summary>
    /// Serialises exchanges: replies carry no request id, so a reply is matched to its request only
    /// by order.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private TcpClient? client;
    private Stream? transport;
    private StreamReader? reader;
    private StreamWriter? writer;
    private bool disposed;
    /// <summary>
    /// Last value seen per cheat target, so ValueChanged fires only on a change.
    /// </summary>
    private readonly Dictionary<string, double> snapshot = [];
    public bool IsReady { get; private set; }
    public int ProcessId { get; private set; }
    public event Action<string>? Message;
    public event Action<string, double>? ValueChanged;
    public event Action? Disconnected;

    public async Task ConnectAsync(CancellationToken token = default)
    {
        profile.ValidateBinary();
        var gameHash = profile.ValidateGameVersion(approvedGameHash);
        // The process object is only needed for its id and start time and is disposed when
        // ConnectAsync returns.
        using var process = profile.FindProcess() ?? throw new InvalidOperationException("Abre el juego manualmente antes de conectar.");
        ProcessId = process.Id;
        if (runtimeRoot is not null)
        {
            Message?.Invoke("Preparando el trainer en el juego abierto…");
            await RuntimeLoader.EnsureLoaded(profile, runtimeRoot, token, approvedGameHash);
        }
        // Defaults to Hexa\repo under local application data.
        var directory = endpointDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hexa", "repo");
        var endpoint = Path.Combine(directory, ProcessId + ".endpoint");
        if (!File.Exists(endpoint))
            throw new InvalidOperationException("El trainer no ha confirmado su carga. Espera a que el juego llegue al menú y vuelve a conectar.");
        var parts = await File.ReadAllLinesAsync(endpoint, token);
        // The endpoint file must have six lines: protocol "3", the trainer version, the port, a
        // 64-hex-digit secret, the game hash, and the game's start time in UTC ticks, which ties
        // the file to this process instance and not to an earlier one with the same id.
        if (parts.Length != 6 || parts[0] != "3" || parts[1] != profile.TrainerVersion || parts[3].Length != 64 || !parts[3].All(Uri.IsHexDigit) || parts[4] != gameHash || parts[5] != process.StartTime.ToUniversalTime().Ticks.ToString(System.Globalization.CultureInfo.InvariantCulture))
            throw new InvalidDataException("El complemento instalado no corresponde al trainer seleccionado.");
        if (!int.TryParse(parts[2], out var port) || port is < 1024 or > 65535) throw new InvalidDataException("Puerto local del trainer inválido.");
        client = new TcpClient(AddressFamily.InterNetwork);
        // Connecting gives up after 3 seconds.
        await client.ConnectAsync(IPAddress.Loopback, port, token).AsTask().WaitAsync(TimeSpan.FromSeconds(3), token);
        transport = client.GetStream();
        // Reader and writer leave the stream open, so disposing transport is what closes the
        // connection; the writer uses UTF-8 without a byte-order mark and flushes every line.
        reader = new StreamReader(transport, System.Text.Encoding.UTF8, false, 256, true);
        writer = new StreamWriter(transport, new System.Text.UTF8Encoding(false), 256, true) { AutoFlush = true };
        // The secret from the endpoint file is sent first, and the reply must echo the trainer
        // version and game hash.
        var status = await Exchange("HELLO\t" + parts[3], token);
        if (status != "READY\t" + profile.TrainerVersion + "\t" + gameHash) throw new InvalidDataException("Respuesta inesperada del complemento propio.");
        IsReady = true;
        Message?.Invoke("Trainer propio " + profile.TrainerVersion + " conectado. Todas las opciones empiezan desactivadas.");
        // Heartbeat runs unawaited and handles its own failures.
        _ = Heartbeat();
    }

    private async Task<string> Exchange(string text, CancellationToken token)
    {
        await gate.WaitAsync(token);
        try
        {
            // Replies are capped at 4 seconds, and a null line means the peer closed the stream.
            await writer!.WriteLineAsync(text.AsMemory(), token);
            return await reader!.ReadLineAsync(token).AsTask().WaitAsync(TimeSpan.FromSeconds(4), token) ?? throw new IOException("El complemento cerró la conexión.");
        }
        catch
        {
            // Closing the stream after any failure keeps a late reply from being read as the
            // answer to the next request.
            transport?.Dispose();
            throw;
        }
        finally { gate.Release(); }
    }

    private async Task Heartbeat()
    {
        try
        {
            while (!lifetime.IsCancellationRequested)
            {
                await Task.Delay(1000, lifetime.Token);
                var status = await Exchange("STATE", lifetime.Token);
                ReadState(status);
            }
        }
        catch (Exception error)
        {
            // A failure caused by disposal, including the cancelled delay, ends quietly.
            if (disposed) return;
            IsReady = false;
            Message?.Invoke("Trainer propio desconectado: " + error.Message);
            await DisposeAsync();
            Disconnected?.Invoke();
        }
    }
    private void ReadState(string status)
    {
        var parts = status.Split('\t');
        // A valid reply is STATE, then 0 or 1 for overlay visibility, then semicolon-separated
        // target=value pairs, such as "STATE\t1\ta=1;b=2.5".
        if (parts.Length != 3 || parts[0] != "STATE" || parts[1] is not ("0" or "1")) throw new IOException("Estado de trainer incorrecto.");
        var changed = OverlayVisible != (parts[1] == "1");
        OverlayVisible = parts[1] == "1";
        // The snapshot is locked because ResetValuesAsync may clear it on another thread.
        lock (snapshot) foreach (var item in parts[2].Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            // A target must match exactly one cheat in the profile; an unknown target or malformed
            // pair fails the whole reply, and Heartbeat then disconnects.
            var pair = item.Split('='); var cheat = pair.Length == 2 ? profile.Cheats.SingleOrDefault(c => c.Target == pair[0]) : null;
            if (cheat is null || !double.TryParse(pair[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)) throw new IOException("Valor de trainer incorrecto.");
            // Each value is validated against its cheat before it enters the snapshot.
            cheat.Validate(value);
            if (!snapshot.TryGetValue(cheat.Target, out var previous) || previous != value)
            {
                snapshot[cheat.Target] = value;
                ValueChanged?.Invoke(cheat.Target, value);
                changed = true;
            }
        }
        // StateChanged fires at most once per reply, whether visibility or values changed.
        if (changed)
        {
            StateChanged?.Invoke();
        }
    }
    /// <summary>Cambia únicamente la presentación del complemento ya inyectado.</summary>
    public async Task<bool> ToggleOverlayAsync(CancellationToken token = default)
    {
        if (!IsReady || disposed) throw new InvalidOperationException("Conecta el trainer para abrir el overlay dentro del juego.");
        var response = await Exchange("OVERLAY\tTOGGLE", token);
        // ERR replies pass on their text after the 4-character prefix as the message.
        if (response is not ("OVERLAY\t0" or "OVERLAY\t1")) throw new InvalidOperationException(response.StartsWith("ERR\t") ? response[4..] : "Respuesta de overlay incorrecta.");
        OverlayVisible = response == "OVERLAY\t1"; StateChanged?.Invoke(); return OverlayVisible;
    }
    /// <summary>Envía un único evento estructurado desde la interfaz; la cadena viaja codificada en Base64.</summary>
    public async Task SendOverlayInputAsync(string json, CancellationToken token = default)
    {
        // Una sola línea de protocolo de como máximo 250 caracteres.
        var frame = "OVERLAY\tINPUT\t" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(json));
        // The prefix is 14 characters, leaving 236 for Base64, which holds at most 177 bytes of
        // UTF-8 JSON.
        if (frame.Length > 250) throw new ArgumentException("Evento demasiado largo.");
        if (await Exchange(frame, token) != "OK") throw new IOException("El overlay no aceptó el evento.");
    }

    public async Task ResetValuesAsync(CancellationToken token = default)
    {
        if (await Exchange("RESET", token) != "OK") throw new IOException("No se pudo restablecer el trainer.");
        // After clearing, the next STATE reply reports every value as changed.
        lock (snapshot) snapshot.Clear();
    }

    public async Task ConfigureOverlayBrowserAsync(int port, string secret, CancellationToken token = default)
    {
        // Same shape as the endpoint file: a port from 1024 to 65535 and a 64-hex-digit secret.
        if (port is < 1024 or > 65535 || secret.Length != 64 || !secret.All(Uri.IsHexDigit)) throw new ArgumentException("Renderizador de overlay inválido.");
        var result = await Exchange("OVERLAY\tBROWSER\t" + port + "\t" + secret, token);
        // Any reply other than OK becomes the exception message.
        if (result != "OK") throw new IOException(result);
    }

    public async Task SetOverlayMapAsync(string path, CancellationToken token = default)
    {
        var frame = "OVERLAY\tMAP\t" + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(path));
        // With the 12-character prefix, 238 characters remain, so the path can be at most 177
        // bytes of UTF-8.
        if (frame.Length > 250) throw new ArgumentException("Ruta del mapa demasiado larga.");
        if (await Exchange(frame, token) != "OK") throw new IOException("No se pudo cargar el mapa en el overlay.");
    }
    public Task<string> ReadOverlayDiagnosticsAsync(CancellationToken token = default) => Exchange("OVERLAY\tSTATUS", token);
    public async Task<string> CaptureOverlayAsync(CancellationToken token = default)
    {
        var response = await Exchange("OVERLAY\tCAPTURE", token);
        // Returns the text after the 8-character CAPTURE prefix; any other reply becomes the
        // exception message.
        return response.StartsWith("CAPTURE\t", StringComparison.Ordinal) ? response[8..] : throw new IOException(response);
    }

    public async Task<uint> SetValueAsync(string variable, double value, CancellationToken token = default)
    {
        if (!IsReady || disposed) throw new InvalidOperationException("Trainer propio desconectado.");
        var cheat = profile.Cheats.SingleOrDefault(c => c.Target == variable) ?? throw new ArgumentException("Variable desconocida.");
        cheat.Validate(value);
        // The "R" format with invariant culture sends a value that parses back to the same double.
        var response = await Exchange("SET\t" + variable + "\t" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture), token);
        if (response != "OK") throw new InvalidOperationException(response.StartsWith("ERR\t", StringComparison.Ordinal) ? response[4..] : "Respuesta incorrecta del complemento.");
        // Always returns 0.
        ValueChanged?.Invoke(variable, value); Message?.Invoke(variable + " = " + value); return 0;
    }

    public async Task DisconnectAsync()
    {
        // Takes the gate so BYE is never written in the middle of another exchange.
        await gate.WaitAsync();
        try { if (writer is not null && !disposed) await writer.WriteLineAsync("BYE"); }
        catch (IOException) { }
        finally { gate.Release(); await DisposeAsync(); }
    }

    public ValueTask DisposeAsync()
    {
        // Waits for neither the gate nor the heartbeat; cancelling lifetime and closing the stream
        // make both fail, and the disposed flag keeps Heartbeat from reporting it.
        disposed = true;
        IsReady = false;
        lifetime.Cancel();
        transport?.Dispose();
        client?.Dispose();
        return ValueTask.CompletedTask;
    }
}
