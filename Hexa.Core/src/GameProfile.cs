using System.Diagnostics;

namespace Hexa.Core;

/// <summary>A catalog entry, plus where the game is on this computer.</summary>
public sealed class GameProfile
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Cover { get; set; } = "";
    public string Hero { get; set; } = "";
    public string Logo { get; set; } = "";
    /// <summary>Process and executable name, without ".exe".</summary>
    public string ProcessName { get; set; } = "";
    /// <summary>File inside the install folder whose fingerprint identifies the game version.</summary>
    public string VersionPath { get; set; } = "";
    public string SteamId { get; set; } = "";
    public string TrainerVersion { get; set; } = "";
    /// <summary>Fingerprint of the trainer package that prepareTrainer requires.</summary>
    public string Hash { get; set; } = "";
    public bool SupportsOverlay { get; set; }
    public Cheat[] Cheats { get; set; } = [];
    /// <summary>Fingerprints of verified game versions.</summary>
    public string[] GameHashes { get; set; } = [];
    public string? InstallPath { get; set; }
    public string? TrainerPath { get; set; }

    public string? CurrentGameHash => InstallPath is not null && File.Exists(Path.Combine(InstallPath, VersionPath)) ? FileFingerprint.Read(Path.Combine(InstallPath, VersionPath)) : null;
    public bool VersionSupported => CurrentGameHash is { } hash && GameHashes.Contains(hash, StringComparer.OrdinalIgnoreCase);

    public string ValidateGameVersion(string? approvedGameHash)
    {
        var hash = CurrentGameHash ?? throw new InvalidOperationException("Localiza la carpeta de " + Name + " antes de continuar.");
        // A version outside the verified list runs only after the user approved that exact hash.
        if (!GameHashes.Contains(hash, StringComparer.OrdinalIgnoreCase) && !hash.Equals(approvedGameHash, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Esta versión de " + Name + " no está verificada. Apruébala para usar los mods.");
        return hash;
    }

    public void ValidateBinary()
    {
        if (TrainerPath is null) return;
        if (!File.Exists(TrainerPath) || FileFingerprint.Read(TrainerPath) != Hash)
            throw new InvalidDataException("El paquete del trainer no corresponde al catálogo de Hexa.");
    }

    public Process? FindProcess()
    {
        var processes = Process.GetProcessesByName(ProcessName);
        Process? found = null;
        foreach (var process in processes)
        {
            if (found is null && InstallPath is not null && InFolder(process)) found = process;
            else process.Dispose();
        }
        return found;
    }

    bool InFolder(Process process)
    {
        // A module that cannot be read (other permissions, exiting process) does not match.
        try { return Path.GetDirectoryName(process.MainModule?.FileName)?.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(InstallPath!)), StringComparison.OrdinalIgnoreCase) == true; }
        catch (Exception error) when (error is System.ComponentModel.Win32Exception or InvalidOperationException or NotSupportedException) { return false; }
    }
}
