using Microsoft.Win32;

namespace Hexa.Core;

public sealed class DiscoveryEnvironment
{
    public string ProgramData { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
    public string LocalData { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
    public string ProgramFiles { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
    public string ProgramFilesX86 { get; init; } = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
    /// <summary>
    /// Keys are "registry path|value name", compared ignoring case.
    /// </summary>
    public Dictionary<string, string> Registry { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public string[] Drives { get; init; } = [];

    public static DiscoveryEnvironment Capture()
    {
        var registry = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // LocalMachine is read after CurrentUser, so its value replaces one with the same path and
        // name.
        foreach (var root in new[] { Microsoft.Win32.Registry.CurrentUser, Microsoft.Win32.Registry.LocalMachine })
        {
            foreach (var prefix in new[] { @"SOFTWARE\", @"SOFTWARE\WOW6432Node\" })
            {
                foreach (var path in new[]
                {
                    prefix + @"Valve\Steam", prefix + @"Epic Games\EpicGamesLauncher", prefix + @"GOG.com\GalaxyClient",
                    prefix + @"Ubisoft\Launcher", prefix + @"Electronic Arts\EA Desktop", prefix + "Origin"
                }) ReadKey(root, path, false, ref registry);
                // These keys are read one level down; deeper subkeys are not.
                foreach (var path in new[]
                {
                    prefix + @"GOG.com\Games", prefix + @"Ubisoft\Launcher\Installs", prefix + @"Microsoft\Windows\CurrentVersion\Uninstall",
                    prefix + @"Microsoft\GamingServices\PackageRepository\Root", prefix + @"Microsoft\Windows\CurrentVersion\App Paths"
                }) ReadKey(root, path, true, ref registry);
            }
        }

        // Folder properties keep their defaults; drives must be ready and fixed or removable.
        return new DiscoveryEnvironment
        {
            Registry = registry,
            Drives = DriveInfo.GetDrives().Where(d => d.IsReady && (d.DriveType == DriveType.Fixed || d.DriveType == DriveType.Removable)).Select(d => d.RootDirectory.FullName).ToArray()
        };
    }

    private static void ReadKey(RegistryKey root, string path, bool children, ref Dictionary<string, string> values)
    {
        // An unreadable key is skipped silently, keeping values already stored from it.
        try
        {
            using var key = root.OpenSubKey(path);
            if (key is null) return;
            foreach (var name in key.GetValueNames())
                if (key.GetValue(name) is string value) values[path + "|" + name] = value;
            if (children)
                foreach (var child in key.GetSubKeyNames())
                    ReadKey(root, path + @"\" + child, false, ref values);
        }
        catch (Exception ex) when (ex is System.Security.SecurityException or UnauthorizedAccessException or IOException) { }
    }
}
