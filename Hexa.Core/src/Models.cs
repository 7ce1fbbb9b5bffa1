using System;
using System.Collections.Generic;
using System.Text.Json;

namespace Hexa.Core;

/// <summary>Local user state persisted beside the installation.</summary>
public sealed class Preferences
{
    // ---- Application-wide (carried across games) ----------------------
    public bool AutomaticUpdates { get; set; } = true;
    public bool SetupStarted { get; set; }
    public bool SetupComplete { get; set; }
    public List<string> LibraryGameIds { get; set; } = [];
    public List<string> DiscoveryFolders { get; set; } = [];
    /// <summary>The selected game. A fresh install defaults to Dying Light.</summary>
    public string? ActiveGameId { get; set; } = "dying-light";
    /// <summary>Per-game state, so progress in one game never reads as another.</summary>
    public Dictionary<string, GamePreferences> Games { get; set; } = [];

    // ---- Legacy Dying Light fields, kept so an existing setup reads forward -----
    public string? DisplayName { get; set; } = "Jugador";
    /// <summary>
    /// These top-level fields are where the rest of the application reads the active game's state.
    /// Apply overwrites the per-game subset whenever a game's saved state is put back.
    /// </summary>
    public string? Accent { get; set; } = "#8B93FF";
    public string? Backdrop { get; set; } = "aurora";
    public double Transparency { get; set; } = 100;
    public double FontScale { get; set; } = 100;
    public bool ReduceMotion { get; set; }
    public bool Hotkeys { get; set; }
    public bool Sound { get; set; }
    public bool Notifications { get; set; }
    public bool Overlay { get; set; }
    public double OverlayOpacity { get; set; } = 73;
    public bool Favorite { get; set; }
    public bool Follow { get; set; }
    public bool Hidden { get; set; }
    public bool SaveMods { get; set; }
    public string? InstallPath { get; set; }
    public string? GameSource { get; set; } = "steam";
    public string? InstallationSource { get; set; }
    public string? TrainerChoice { get; set; } = "auto";
    public bool ShowGameArtwork { get; set; } = true;
    public bool CompactMods { get; set; }
    public string? ActivePreset { get; set; } = "default";
    public List<string> Pinned { get; set; } = [];
    /// <summary>customId → up to four virtual-key codes; 16, 17 and 18 are Shift, Ctrl and Alt.</summary>
    public Dictionary<string, int[]> HotkeyOverrides { get; set; } = [];
    public List<Preset> Presets { get; set; } = [new("default", "Predeterminado", [])];
    public List<SessionRecord> Sessions { get; set; } = [];
    public List<Report> Reports { get; set; } = [];
    public List<LocalMap> Maps { get; set; } = [];
    public List<Notice> Notices { get; set; } = [];
}

/// <summary>
/// Everything about the app that is really about a particular game.
/// </summary>
public sealed class GamePreferences
{
    /// <summary>
    /// Capture copies by JSON property name, so each property here must match a Preferences
    /// property in name and type. A property that exists only here comes back at its default.
    /// </summary>
    public bool Favorite { get; set; }
    public bool Follow { get; set; }
    public bool Hidden { get; set; }
    public bool SaveMods { get; set; }
    public string? InstallPath { get; set; }
    public string? GameSource { get; set; } = "steam";
    public string? InstallationSource { get; set; }
    public string? TrainerChoice { get; set; } = "auto";
    public bool ShowGameArtwork { get; set; } = true;
    public bool CompactMods { get; set; }
    public string? ActivePreset { get; set; } = "default";
    public List<string> Pinned { get; set; } = [];
    /// <summary>
    /// Same layout as Preferences.HotkeyOverrides: customId → virtual-key codes.
    /// </summary>
    public Dictionary<string, int[]> HotkeyOverrides { get; set; } = [];
    public List<Preset> Presets { get; set; } = [new("default", "Predeterminado", [])];
    public List<SessionRecord> Sessions { get; set; } = [];
    public List<LocalMap> Maps { get; set; } = [];

    /// <summary>Gathers a game's state out of the shared preferences, by round-tripping through JSON
    /// so every property — including any added later — moves without having to be named twice.</summary>
    public static GamePreferences Capture(Preferences p) =>
        JsonSerializer.Deserialize<GamePreferences>(JsonSerializer.Serialize(p, LocalStore.Json), LocalStore.Json)!;

    /// <summary>Puts a game's saved state back where the rest of the application reads it from.</summary>
    public void Apply(Preferences p)
    {
        // Apply writes back only the fields this class holds. Reports, Notices and the app-wide
        // fields of Preferences keep their current values.
        p.Favorite = Favorite;
        p.Follow = Follow;
        p.Hidden = Hidden;
        p.SaveMods = SaveMods;
        p.InstallPath = InstallPath;
        p.GameSource = GameSource;
        p.InstallationSource = InstallationSource;
        p.TrainerChoice = TrainerChoice;
        p.ShowGameArtwork = ShowGameArtwork;
        p.CompactMods = CompactMods;
        p.ActivePreset = ActivePreset;
        // The collections are assigned by reference, not copied. Afterwards Preferences and this
        // instance share the same lists and dictionaries, so a change through either shows in
        // both. Capture, by contrast, returns fresh copies.
        p.Pinned = Pinned;
        p.HotkeyOverrides = HotkeyOverrides;
        p.Presets = Presets;
        p.Sessions = Sessions;
        p.Maps = Maps;
    }
}

/// <summary>A saved set of named values.</summary>
public sealed record Preset(string Id, string Name, Dictionary<string, double> Values);

/// <summary>One recorded play session, in seconds, for the statistics view.</summary>
public sealed record SessionRecord(DateTimeOffset StartedAt, DateTimeOffset EndedAt, int Seconds);

/// <summary>A problem report, kept locally with its replies.</summary>
public sealed record Report(
    string Id, string Title, string Kind, string Description, string Status,
    DateTimeOffset CreatedAt, List<Reply> Replies);

/// <summary>
/// A reply carries only its text and time; it has no Id, so replies are told apart by their
/// position in Report.Replies.
/// </summary>
public sealed record Reply(string Text, DateTimeOffset CreatedAt);

/// <summary>A pin on a user-supplied map image.</summary>
public sealed record Pin(string Id, string Label, double X, double Y, bool Complete);

/// <summary>A custom map: an image the user chose, with pins.</summary>
public sealed record LocalMap(string Id, string Name, string FileName, List<Pin> Pins);
