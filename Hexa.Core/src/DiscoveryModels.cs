namespace Hexa.Core;

public sealed record GameInstallation(string GameId, string Source, string Path);
/// <summary>
/// Record equality compares these arrays by reference, not by content.
/// </summary>
public sealed record PlatformDiscovery(string Id, string Name, bool Detected, string[] Libraries, int InstalledGames, int CompatibleGames);
public sealed record DiscoveryResult(PlatformDiscovery[] Platforms, GameInstallation[] Installations, string[] Folders, string[] Warnings);
