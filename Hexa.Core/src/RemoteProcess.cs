using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Hexa.Core;

/// <summary>Loads libraries into another process and runs their exports there (kernel32, Windows only).</summary>
public sealed class RemoteProcess : IDisposable
{
    private readonly int processId;
    private readonly nint handle;

    public RemoteProcess(int processId)
    {
        this.processId = processId;
        // Create thread, query, VM operation, VM read and VM write.
        handle = Kernel32.OpenProcess(0x0002 | 0x0400 | 0x0008 | 0x0010 | 0x0020, false, processId);
        if (handle == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo abrir el proceso del juego.");
    }

    public void Load(string library)
    {
        var path = Path.GetFullPath(library);
        if (ModuleBase(path) != 0) return;
        var loadLibrary = Kernel32.GetProcAddress(Kernel32.GetModuleHandle("kernel32.dll"), "LoadLibraryW");
        // kernel32 sits at the same address in every process of a session, so the local
        // LoadLibraryW address is valid in the game too.
        Run(loadLibrary, System.Text.Encoding.Unicode.GetBytes(path + "\0"));
        if (ModuleBase(path) == 0) throw new IOException("El juego no cargó " + Path.GetFileName(path) + ".");
    }

    public int Invoke(string library, string export, byte[] argument)
    {
        var path = Path.GetFullPath(library);
        // DONT_RESOLVE_DLL_REFERENCES maps the file without running its entry point, only to
        // measure the export's offset from the module base.
        var local = Kernel32.LoadLibraryEx(path, 0, 0x00000001);
        if (local == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo leer " + Path.GetFileName(path) + ".");
        long offset;
        try
        {
            var function = Kernel32.GetProcAddress(local, export);
            if (function == 0) throw new IOException(Path.GetFileName(path) + " no exporta " + export + ".");
            offset = function - local;
        }
        finally { Kernel32.FreeLibrary(local); }
        var remoteBase = ModuleBase(path);
        if (remoteBase == 0) throw new IOException(Path.GetFileName(path) + " no está cargado en el juego.");
        return Run((nint)(remoteBase + offset), argument);
    }

    private int Run(nint start, byte[] argument)
    {
        // MEM_COMMIT | MEM_RESERVE, PAGE_READWRITE.
        var buffer = Kernel32.VirtualAllocEx(handle, 0, (nuint)Math.Max(1, argument.Length), 0x3000, 0x04);
        if (buffer == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo reservar memoria en el juego.");
        var finished = true;
        try
        {
            if (!Kernel32.WriteProcessMemory(handle, buffer, argument, (nuint)argument.Length, out _)) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo escribir en el juego.");
            var thread = Kernel32.CreateRemoteThread(handle, 0, 0, start, buffer, 0, out _);
            if (thread == 0) throw new Win32Exception(Marshal.GetLastWin32Error(), "No se pudo iniciar el hilo en el juego.");
            try
            {
                // A thread still running after 15 s may still read the buffer, so it is not freed.
                finished = Kernel32.WaitForSingleObject(thread, 15000) == 0;
                if (!finished) throw new IOException("El juego no respondió a tiempo.");
                if (!Kernel32.GetExitCodeThread(thread, out var code)) throw new Win32Exception(Marshal.GetLastWin32Error());
                return unchecked((int)code);
            }
            finally { Kernel32.CloseHandle(thread); }
        }
        finally { if (finished) Kernel32.VirtualFreeEx(handle, buffer, 0, 0x8000); }
    }

    private long ModuleBase(string path)
    {
        using var process = Process.GetProcessById(processId);
        return process.Modules.Cast<ProcessModule>().FirstOrDefault(m => m.FileName.Equals(path, StringComparison.OrdinalIgnoreCase))?.BaseAddress ?? 0;
    }

    public void Dispose() => Kernel32.CloseHandle(handle);
}

/// <summary>The kernel32 calls RemoteProcess and DyingLightSession share.</summary>
internal static class Kernel32
{
    [DllImport("kernel32", SetLastError = true)] internal static extern nint OpenProcess(uint access, bool inherit, int processId);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool CloseHandle(nint handle);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool ReadProcessMemory(nint process, nint address, byte[] buffer, nuint size, out nuint read);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool WriteProcessMemory(nint process, nint address, byte[] buffer, nuint size, out nuint written);
    [DllImport("kernel32", SetLastError = true)] internal static extern nint VirtualAllocEx(nint process, nint address, nuint size, uint type, uint protect);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool VirtualFreeEx(nint process, nint address, nuint size, uint type);
    [DllImport("kernel32", SetLastError = true)] internal static extern nint CreateRemoteThread(nint process, nint attributes, nuint stack, nint start, nint parameter, uint flags, out uint threadId);
    [DllImport("kernel32", SetLastError = true)] internal static extern uint WaitForSingleObject(nint handle, uint milliseconds);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool GetExitCodeThread(nint thread, out uint code);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern nint GetModuleHandle(string name);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Unicode)] internal static extern nint LoadLibraryEx(string path, nint file, uint flags);
    [DllImport("kernel32", SetLastError = true, CharSet = CharSet.Ansi, BestFitMapping = false)] internal static extern nint GetProcAddress(nint module, string name);
    [DllImport("kernel32", SetLastError = true)] internal static extern bool FreeLibrary(nint module);
}
