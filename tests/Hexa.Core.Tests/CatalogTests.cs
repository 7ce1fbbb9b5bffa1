namespace Hexa.Core.Tests;

public class CatalogTests
{
    [Fact]
    public void ShippedCatalogHoldsBothGamesAndChecksTheInstalledVersion()
    {
        var games = Catalog.LoadAll(AppContext.BaseDirectory);
        Assert.Equal(["dying-light", "repo"], games.Select(g => g.Id));
        using var temp = new Temp();
        var game = games[1];
        Assert.Throws<InvalidOperationException>(() => game.ValidateGameVersion(null));
        var version = temp.Write(game.VersionPath, "build 1");
        game.InstallPath = temp.Root;
        var hash = game.CurrentGameHash;
        Assert.Equal(FileFingerprint.Read(version), hash!);
        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.False(game.VersionSupported);
        Assert.Throws<InvalidOperationException>(() => game.ValidateGameVersion("0" + hash![1..]));
        Assert.Equal(hash, game.ValidateGameVersion(hash));
        game.GameHashes = [hash!];
        Assert.True(game.VersionSupported);
        Assert.Equal(hash, game.ValidateGameVersion(null));
    }

    [Fact]
    public void CheatValidateFollowsItsType()
    {
        var toggle = new Cheat { Type = "toggle" };
        var button = new Cheat { Type = "button" };
        var slider = new Cheat { Type = "slider", Min = 0.5, Max = 3 };
        toggle.Validate(0); toggle.Validate(1); button.Validate(1); slider.Validate(0.5); slider.Validate(3);
        foreach (var (cheat, value) in new[] { (toggle, 0.5), (button, 0), (slider, 3.1), (slider, 0.4), (slider, double.NaN), (new Cheat { Type = "other" }, 1) })
            Assert.Throws<ArgumentException>(() => cheat.Validate(value));
        // Every saveable default passes, because resetMods sends it.
        foreach (var cheat in Catalog.LoadAll(AppContext.BaseDirectory).SelectMany(g => g.Cheats).Where(c => c.CanSave)) cheat.Validate(cheat.Default);
    }
}
