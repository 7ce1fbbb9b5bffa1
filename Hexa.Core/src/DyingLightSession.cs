using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Runtime.InteropServices;

namespace Hexa.Core;

/// <summary>Trainer de Dying Light: escribe directamente en la memoria del juego (kernel32, Windows only).</summary>
public sealed class DyingLightSession : ITrainerSession
{
    private const string GameModule = "gamedll_x64_rwdi.dll";
    private readonly GameProfile game;
    private readonly string? approvedGameHash;
    private readonly SemaphoreSlim gate = new(1, 1);
    private readonly CancellationTokenSource lifetime = new();
    private Process? process;
    private nint handle;
    private bool disposed;
    public bool IsReady { get; private set; }
    public int ProcessId { get; private set; }
    public event Action<string>? Message;
    public event Action<string, double>? ValueChanged;
    public event Action? Disconnected;

    public DyingLightSession(GameProfile game, string? approvedGameHash)
    {
        this.game = game;
        this.approvedGameHash = approvedGameHash;
    }

    public Task ConnectAsync(CancellationToken token = default)
    {
        token.ThrowIfCancellationRequested();
        game.ValidateBinary();
        game.ValidateGameVersion(approvedGameHash);
        var found = game.FindProcess() ?? throw new InvalidOperationException("Abre el juego manualmente antes de conectar.");
        try
        {
            if (ModuleBase(found, GameModule) == 0) throw new GameNotReadyException("Dying Light todavía está cargando. Espera a que llegue al menú.");
            // Query, VM operation, VM read and VM write.
            handle = Kernel32.OpenProcess(0x0400 | 0x0008 | 0x0010 | 0x0020, false, found.Id);
            if (handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo abrir el proceso del juego.");
        }
        catch { found.Dispose(); throw; }
        process = found; ProcessId = found.Id; IsReady = true;
        Message?.Invoke("Trainer de Dying Light " + game.TrainerVersion + " conectado. Todas las opciones empiezan desactivadas.");
        // Runs without being awaited, like OwnTrainerSession's heartbeat.
        _ = Watch();
        return Task.CompletedTask;
    }

    private async Task Watch()
    {
        try { while (!process!.HasExited) await Task.Delay(1000, lifetime.Token); }
        catch (OperationCanceledException) { return; }
        if (disposed) return;
        IsReady = false;
        Message?.Invoke("Dying Light se ha cerrado. El trainer se desconecta.");
        await DisposeAsync();
        Disconnected?.Invoke();
    }

    public async Task<uint> SetValueAsync(string variable, double value, CancellationToken token = default)
    {
        if (!IsReady || disposed) throw new InvalidOperationException("Trainer de Dying Light desconectado.");
        var cheat = game.Cheats.SingleOrDefault(c => c.Target == variable) ?? throw new ArgumentException("Variable desconocida.");
        cheat.Validate(value);
        await gate.WaitAsync(token);
        try { await Task.Run(() => Write(cheat, value), token); }
        finally { gate.Release(); }
        ValueChanged?.Invoke(variable, value); Message?.Invoke(variable + " = " + value); return 0;
    }

    private void Write(Cheat cheat, double value)
    {
        if (handle == 0) throw new InvalidOperationException("Trainer de Dying Light desconectado.");
        // "module+offset,offset,…": the module base plus the first offset, then one pointer read
        // and add per further offset.
        var parts = (cheat.Address ?? throw new InvalidDataException("Sin dirección para " + cheat.Name + ".")).Split(',');
        var start = parts[0].Split('+');
        if (start.Length != 2) throw new InvalidDataException("Dirección no válida para " + cheat.Name + ".");
        var moduleBase = ModuleBase(process!, start[0]);
        if (moduleBase == 0) throw new IOException(start[0] + " no está cargado en el juego.");
        var address = moduleBase + long.Parse(start[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        foreach (var offset in parts.Skip(1))
        {
            var pointer = new byte[8];
            if (!Kernel32.ReadProcessMemory(handle, (nint)address, pointer, 8, out var read) || read != 8) throw new IOException("No se pudo leer la memoria de " + cheat.Name + ".");
            address = BitConverter.ToInt64(pointer) + long.Parse(offset, NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        }
        // Toggles and buttons are one byte; sliders a 32-bit float.
        var bytes = cheat.Type == "slider" ? BitConverter.GetBytes((float)value) : [(byte)value];
        if (!Kernel32.WriteProcessMemory(handle, (nint)address, bytes, (nuint)bytes.Length, out var written) || written != (nuint)bytes.Length)
            throw new IOException("No se pudo escribir " + cheat.Name + " en el juego.");
    }

    private static long ModuleBase(Process target, string module)
    {
        // Modules cannot be listed while the process is still starting; that counts as not loaded.
        try { target.Refresh(); return target.Modules.Cast<ProcessModule>().FirstOrDefault(m => m.ModuleName.Equals(module, StringComparison.OrdinalIgnoreCase))?.BaseAddress ?? 0; }
        catch (Exception error) when (error is Win32Exception or InvalidOperationException) { return 0; }
    }

    public Task DisconnectAsync() => DisposeAsync().AsTask();

    public async ValueTask DisposeAsync()
    {
        if (disposed) return;
        disposed = true;
        IsReady = false;
        lifetime.Cancel();
        // A write in progress finishes before the handle closes.
        await gate.WaitAsync();
        try { if (handle != 0) Kernel32.CloseHandle(handle); handle = 0; process?.Dispose(); }
        finally { gate.Release(); }
    }
}
