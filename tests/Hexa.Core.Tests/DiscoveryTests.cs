namespace Hexa.Core.Tests;

public class DiscoveryTests
{
    [Fact]
    public void ScanFindsEveryStoreAndMergesLocalDuplicates()
    {
        using var temp = new Temp();
        var games = Catalog.LoadAll(AppContext.BaseDirectory);
        string Install(string folder, GameProfile game) { temp.Write(Path.Combine(folder, game.ProcessName + ".exe")); temp.Write(Path.Combine(folder, game.VersionPath)); return Path.Combine(temp.Root, folder); }
        var library = Path.Combine(temp.Root, "SteamLib");
        temp.Write("pf86/Steam/steamapps/libraryfolders.vdf", "\"libraryfolders\"\n{\n \"0\"\n {\n  \"path\" \"" + library + "\"\n }\n}");
        temp.Write("SteamLib/steamapps/appmanifest_239140.acf", "\"AppState\"\n{\n \"installdir\" \"Dying Light\"\n}");
        var steam = Install("SteamLib/steamapps/common/Dying Light", games[0]);
        var epic = Install("Epic/REPO", games[1]);
        temp.Write("data/Epic/EpicGamesLauncher/Data/Manifests/a.item", System.Text.Json.JsonSerializer.Serialize(new { InstallLocation = epic }));
        var gog = Install("GOG/Dying Light", games[0]);
        var local = Install("Mine/Games/REPO", games[1]);
        var saved = Install("Saved/REPO", games[1]);
        var missing = Path.Combine(temp.Root, "missing");
        var environment = new DiscoveryEnvironment
        {
            ProgramFiles = Path.Combine(temp.Root, "pf"), ProgramFilesX86 = Path.Combine(temp.Root, "pf86"),
            ProgramData = Path.Combine(temp.Root, "data"), LocalData = Path.Combine(temp.Root, "local"),
            // Steam's own uninstall entry names the game's publisher, here another store's name.
            Registry = new(StringComparer.OrdinalIgnoreCase) { [@"SOFTWARE\GOG.com\Games\1207|path"] = gog,
                [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 239140|InstallLocation"] = steam,
                [@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\Steam App 239140|Publisher"] = "Ubisoft" }
        };
        var result = GameDiscovery.Scan(games, environment,
            [Path.Combine(temp.Root, "Mine"), Path.Combine(library, "steamapps", "common"), missing],
            [new GameInstallation("repo", "local", saved)]);
        Assert.Equal(new[] { ("dying-light", "steam", steam), ("repo", "epic", epic), ("dying-light", "gog", gog), ("repo", "local", local), ("repo", "local", saved) }.OrderBy(i => i.Item3),
            result.Installations.Select(i => (i.GameId, i.Source, i.Path)).OrderBy(i => i.Item3));
        var platforms = result.Platforms.ToDictionary(p => p.Id);
        Assert.Equal((1, 1, 1, 1, 0, 0), (platforms["steam"].CompatibleGames, platforms["epic"].CompatibleGames, platforms["gog"].CompatibleGames, platforms["local"].CompatibleGames, platforms["xbox"].CompatibleGames, platforms["ubisoft"].CompatibleGames));
        Assert.Equal((true, false), (platforms["steam"].Detected, platforms["ubisoft"].Detected));
        Assert.Contains("Carpeta no disponible: " + missing, result.Warnings);
    }
}
