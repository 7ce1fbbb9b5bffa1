/*
 * Checks how LocalStore handles settings: defaults survive a save and reload, SelectGame swaps in
 * each game's own values, preference patches are checked before saving, and an unreadable settings
 * file is recovered from.
 */
using System.Text.Json;

namespace Hexa.Core.Tests;

public class LocalStoreTests
{
    /// <summary>
    /// Serializing with the store's own options names the patch keys as the store expects.
    /// </summary>
    static JsonElement Patch(object value) => JsonSerializer.SerializeToElement(value, LocalStore.Json);

    [Fact]
    public void NewStoreSavesAndReloadsValidDefaults()
    {
        using var temp = new Temp();
        new LocalStore(temp.Root).Save();
        var reloaded = new LocalStore(temp.Root);
        Assert.Null(reloaded.RecoveryMessage);
        var data = reloaded.Data;
        // These are the fresh defaults, read back from disk after the first Save.
        Assert.Equal(("#8B93FF", "aurora", 73d, 100d, 100d), (data.Accent, data.Backdrop, data.OverlayOpacity, data.Transparency, data.FontScale));
        Assert.Equal(("steam", "auto", "default"), (data.GameSource, data.TrainerChoice, data.ActivePreset));
        Assert.Equal("default", Assert.Single(data.Presets).Id);
    }

    [Fact]
    public void SelectGameKeepsEachGamesOwnValues()
    {
        using var temp = new Temp();
        var store = new LocalStore(temp.Root);
        store.Data.Favorite = true; store.Data.GameSource = "local";
        // The store starts on dying-light, so switching to repo shows repo's defaults rather than
        // the values just set.
        store.SelectGame("repo");
        Assert.Equal(("repo", false, "steam"), (store.Data.ActiveGameId, store.Data.Favorite, store.Data.GameSource));
        store.Data.TrainerChoice = "1.0.0";
        store.SelectGame("dying-light");
        // Switching back restores dying-light's values, and a fresh store already reads repo's
        // trainer choice from disk.
        Assert.Equal((true, "local", "auto"), (store.Data.Favorite, store.Data.GameSource, store.Data.TrainerChoice));
        Assert.Equal("1.0.0", new LocalStore(temp.Root).ForGame("repo").TrainerChoice);
    }

    [Fact]
    public void UpdatePreferencesSavesAllowedKeysAndRefusesTheRest()
    {
        using var temp = new Temp();
        var store = new LocalStore(temp.Root);
        store.UpdatePreferences(Patch(new { transparency = 80, backdrop = "ocean" }));
        var reloaded = new LocalStore(temp.Root).Data;
        Assert.Equal((80d, "ocean"), (reloaded.Transparency, reloaded.Backdrop));
        var file = Path.Combine(temp.Root, "settings.json");
        var saved = File.ReadAllText(file);
        // An unknown key and an out-of-range font scale both throw, leaving the file and the
        // in-memory value as they were.
        Assert.Throws<ArgumentException>(() => store.UpdatePreferences(Patch(new { theme = "aurora" })));
        Assert.Throws<ArgumentException>(() => store.UpdatePreferences(Patch(new { fontScale = 200 })));
        Assert.Equal(saved, File.ReadAllText(file));
        Assert.Equal(100, store.Data.FontScale);
    }

    [Fact]
    public void DamagedSettingsAreKeptAsideAndDefaultsLoad()
    {
        using var temp = new Temp();
        temp.Write("settings.json", "{ damaged");
        var store = new LocalStore(temp.Root);
        Assert.NotNull(store.RecoveryMessage);
        // The damaged text is moved aside unchanged under a name with a corrupt suffix.
        Assert.Equal("{ damaged", File.ReadAllText(Assert.Single(Directory.GetFiles(temp.Root, "settings.json.corrupt-*"))));
        // The defaults loaded in its place must pass the store's own validation.
        LocalStore.Validate(store.Data);
    }
}
