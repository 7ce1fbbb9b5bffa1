/*
 * Runs the engine behind a hidden, non-activating WPF window. The window's handle receives global
 * hotkey messages, and JSON commands from the UI and the in-game HTML overlay are routed through
 * ExecuteAsync. Most commands run one at a time behind a single-permit semaphore. The busy flag
 * and the session reference block changes to the installation or the active game while a trainer
 * is connecting or connected. Play launches or attaches to the game, retries ConnectSession until
 * the game is ready or a 150-second deadline passes, then prepares the native overlay. Session
 * events are moved onto the dispatcher, update the cached cheat values and trigger a state
 * broadcast built by Bootstrap, while settings, presets, reports, notices and history persist
 * through LocalStore.
 */
using Hexa.Core;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows;
using System.Windows.Input;
using System.Windows.Interop;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;

namespace Hexa.Engine;

/// <summary>
/// Never shown in the taskbar or activated. It exists so there is an HWND for RegisterHotKey and
/// the WM_HOTKEY hook, and a Dispatcher for moving session and overlay events onto the UI thread.
/// </summary>
public sealed class EngineHost : Window
{
    readonly LocalStore store;
    /// <summary>
    /// The active profile. Only SelectGame replaces it, and SelectGame refuses while a session
    /// exists or a play is in progress.
    /// </summary>
    GameProfile game;
    readonly string[] arguments;
    /// <summary>
    /// Loaded once from the application directory. The constructor falls back to games[0], so the
    /// catalog needs at least one profile.
    /// </summary>
    readonly GameProfile[] games = Catalog.LoadAll(AppContext.BaseDirectory);
    /// <summary>
    /// Empty until the first Rescan. Locate can also append local installations to it, which
    /// SelectInstallation later matches against.
    /// </summary>
    DiscoveryResult discovery = new([], [], [], []);
    /// <summary>
    /// Assigned by ConnectSession before the connection completes. EnsureIdle and SelectGame
    /// therefore already refuse during connection, not only once the trainer is ready.
    /// </summary>
    ITrainerSession? session;
    NativeOverlaySession? nativeOverlay;
    bool OverlayVisible => nativeOverlay?.Visible == true;
    DesktopOverlayInput? desktopOverlayInput;
    HtmlOverlayBridge? htmlOverlay;
    CoreWebView2Environment? windowedEnvironment;
    /// <summary>
    /// Per-game trainer package root recorded by PrepareTrainer. ConnectSession passes it to
    /// OwnTrainerSession and falls back to the application directory when it is absent.
    /// </summary>
    readonly Dictionary<string, string> trainerRoots = new();
    /// <summary>
    /// Last known cheat values, fed by SetValue and by session ValueChanged events. Cleared on game
    /// switch, connect, disconnect and reset, and copied into each Status snapshot.
    /// </summary>
    readonly Dictionary<string, double> values = [];
    /// <summary>
    /// Maps RegisterHotKey ids to cheats. Cheat ids start at 100, and id 1 is reserved for the
    /// Alt+W overlay toggle, which WindowMessage checks first.
    /// </summary>
    readonly Dictionary<int, Cheat> keys = [];
    /// <summary>
    /// One permit, shared by ExecuteAsync, hotkey actions, the Alt+W toggle and ShutdownAsync. A
    /// long Play holds it for its whole duration.
    /// </summary>
    readonly SemaphoreSlim operations = new(1, 1);
    DateTimeOffset? startedAt;
    nint hwnd;
    /// <summary>
    /// busy covers Play and Disconnect. closing makes ShutdownAsync run once and makes ExecuteAsync
    /// reject commands. allowClose is set at the end of shutdown and also mutes Broadcast.
    /// </summary>
    bool busy, closing, allowClose;
    /// <summary>
    /// User-side token source of the running Play. cancelPlay and ShutdownAsync cancel it without
    /// taking the semaphore.
    /// </summary>
    CancellationTokenSource? playCancellation;
    /// <summary>
    /// playPhase takes the values idle, connecting, waiting, playing, failed and disconnecting
    /// here, plus any phase GameLauncher reports through the Phase callback. playError holds the
    /// message shown after a failed play.
    /// </summary>
    string playPhase = "idle"; string? playError;
    /// <summary>
    /// True only when the last Play failed with GameRestartRequiredException. GameSettings,
    /// SelectGame and the next Play reset it.
    /// </summary>
    bool restartRequired;

    /// <summary>
    /// Win32 hotkey and foreground-window functions from user32, used by RegisterKeys,
    /// WindowMessage and ToggleOverlay.
    /// </summary>
    [DllImport("user32", SetLastError = true)]
    static extern bool RegisterHotKey(nint hwnd, int id, uint modifiers, uint key);

    [DllImport("user32")]
    static extern bool UnregisterHotKey(nint hwnd, int id);

    [DllImport("user32")]
    static extern nint GetForegroundWindow();

    [DllImport("user32")]
    static extern bool SetForegroundWindow(nint hwnd);

    [DllImport("user32")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint processId);

    /// <summary>
    /// Picks the stored active game or the first profile. A saved install path is restored only if
    /// the game's executable still exists there. EnsureHandle creates the HWND without showing the
    /// window, so the message hook and hotkeys work immediately. Because no session exists yet,
    /// RegisterKeys can register only Alt+W at this point.
    /// </summary>
    public EngineHost(LocalStore store, string[] arguments)
    {
        this.store = store; this.arguments = arguments;
        game = games.SingleOrDefault(g => g.Id == store.Data.ActiveGameId) ?? games[0];
        foreach (var profile in games)
        {
            var preferences = store.ForGame(profile.Id);
            if (!string.IsNullOrWhiteSpace(preferences.InstallPath) && File.Exists(Path.Combine(preferences.InstallPath, profile.ProcessName + ".exe")))
                profile.InstallPath = preferences.InstallPath;
        }
        var data = store.Data;
        // Guarantees a non-null library list, which Bootstrap later dereferences with the
        // null-forgiving operator.
        data.LibraryGameIds ??= [];
        store.Save();
        ShowInTaskbar = false; ShowActivated = false;
        hwnd = new WindowInteropHelper(this).EnsureHandle();
        HwndSource.FromHwnd(hwnd)?.AddHook(WindowMessage);
        RegisterKeys();
    }

    /// <summary>
    /// Runs the first discovery pass, so Bootstrap has installations to report.
    /// </summary>
    public async Task StartAsync() { await Rescan(); }

    /// <summary>
    /// Idempotent through the closing flag. Pending play is cancelled before waiting on the
    /// semaphore, because Play can otherwise hold the lock for up to 150 seconds. Hotkeys are
    /// released and allowClose is set in finally, so they happen even if stopping the overlay or
    /// disconnecting throws.
    /// </summary>
    public async Task ShutdownAsync()
    {
        if (closing) return;
        closing = true;
        playCancellation?.Cancel();
        await operations.WaitAsync();
        try
        {
            await StopOverlay();
            if (session != null) await session.DisconnectAsync();
            FinishSession();
        }
        finally
        {
            foreach (var id in keys.Keys) _ = UnregisterHotKey(hwnd, id);
            _ = UnregisterHotKey(hwnd, 1);
            operations.Release();
            allowClose = true;
        }
    }

    /// <summary>
    /// Appends one line per message to engine.log in the store directory. The timestamp uses the
    /// round-trip "O" format.
    /// </summary>
    void Log(string text)
    {
        var path = Path.Combine(store.DirectoryPath, "engine.log");
        File.AppendAllText(path, $"{DateTimeOffset.Now:O} {text}{Environment.NewLine}");
    }

    public event Action<object>? Event;

    /// <summary>
    /// Silently skips views whose CoreWebView2 is not initialized yet. The message is serialized
    /// with the store's JSON options.
    /// </summary>
    void Post(Microsoft.Web.WebView2.Wpf.IWebView2 view, object message)
    {
        if (view.CoreWebView2 != null)
            view.CoreWebView2.PostWebMessageAsJson(JsonSerializer.Serialize(message, LocalStore.Json));
    }

    /// <summary>
    /// Goes to Event subscribers and, when it exists, to the HTML overlay view. After shutdown
    /// completes, nothing is sent.
    /// </summary>
    void Broadcast(object message)
    {
        if (allowClose) return;
        Event?.Invoke(message);
        if (htmlOverlay != null) Post(htmlOverlay.View, message);
    }

    /// <summary>
    /// Only the exact executable name, compared case-insensitively, is accepted, and the profile's
    /// VersionPath file must exist next to it. The chosen folder is written to the active game's
    /// flat fields on store.Data. A cancelled dialog just returns Status.
    /// </summary>
    object Locate()
    {
        EnsureIdle();
        var dialog = new OpenFileDialog { Title = "Localizar " + game.ProcessName + ".exe", Filter = game.Name + "|" + game.ProcessName + ".exe" };
        if (dialog.ShowDialog() != true) return Status();
        var directory = Path.GetDirectoryName(dialog.FileName)!;
        if (!Path.GetFileName(dialog.FileName).Equals(game.ProcessName + ".exe", StringComparison.OrdinalIgnoreCase) ||
            !File.Exists(Path.Combine(directory, game.VersionPath)))
            throw new InvalidOperationException("Selecciona " + game.ProcessName + ".exe en la carpeta del juego.");
        game.InstallPath = directory;
        store.Data.InstallPath = directory;
        store.Data.GameSource = "local";
        store.Data.InstallationSource = "local";
        // Adds the path as a local discovery entry if it is not there yet, so SelectInstallation
        // can find a manually located folder without a rescan.
        if (!discovery.Installations.Any(i => i.GameId == game.Id && i.Path.Equals(directory, StringComparison.OrdinalIgnoreCase)))
            discovery = discovery with
            {
                Installations = [.. discovery.Installations, new GameInstallation(game.Id, "local", directory)]
            };
        store.Save();
        return Status();
    }

    /// <summary>
    /// Scans on the thread pool, then picks one installation per profile in this order: same path
    /// and same source, then same path, then the first found. For example, with saved path D:\G and
    /// source local, and found entries [steam C:\G, local D:\G], the local D:\G entry wins.
    /// Profiles with nothing found get an empty InstallPath.
    /// </summary>
    async Task<object> Rescan()
    {
        EnsureIdle();
        var folders = store.Data.DiscoveryFolders.ToArray();
        var saved = games
            .Where(g => g.InstallPath != null)
            .Select(g => new GameInstallation(g.Id, "local", g.InstallPath!))
            .ToArray();
        // Isolation needs both an argument ending in "-test" and HEXA_TEST_NO_DISCOVERY equal to
        // "1". Scan roots then point at empty folders, and extra folders and saved paths are
        // dropped.
        var isolatedTest = arguments.Any(a => a.EndsWith("-test")) &&
            Environment.GetEnvironmentVariable("HEXA_TEST_NO_DISCOVERY") == "1";
        var inputs = isolatedTest ? new DiscoveryEnvironment
        {
            ProgramFiles = Path.Combine(store.DirectoryPath, "empty-pf"),
            ProgramFilesX86 = Path.Combine(store.DirectoryPath, "empty-pf86"),
            ProgramData = Path.Combine(store.DirectoryPath, "empty-data"),
            LocalData = Path.Combine(store.DirectoryPath, "empty-local")
        } : DiscoveryEnvironment.Capture();
        discovery = await Task.Run(() => GameDiscovery.Scan(games, inputs,
            isolatedTest ? [] : folders, isolatedTest ? [] : saved));
        foreach (var profile in games)
        {
            var found = discovery.Installations.Where(i => i.GameId == profile.Id).ToArray();
            var preferences = store.ForGame(profile.Id);
            var selected = found.FirstOrDefault(i => i.Path.Equals(preferences.InstallPath, StringComparison.OrdinalIgnoreCase) &&
                i.Source == preferences.InstallationSource) ??
                found.FirstOrDefault(i => i.Path.Equals(preferences.InstallPath, StringComparison.OrdinalIgnoreCase)) ??
                found.FirstOrDefault();
            profile.InstallPath = selected?.Path;
            if (selected != null)
            {
                var changed = !selected.Path.Equals(preferences.InstallPath, StringComparison.OrdinalIgnoreCase);
                preferences.InstallPath = selected.Path;
                preferences.InstallationSource = selected.Source;
                // The game source is rewritten only when the path changed, or when a non-Steam
                // installation was chosen while the stored source still says steam.
                if (changed || (selected.Source != "steam" && preferences.GameSource == "steam"))
                    preferences.GameSource = selected.Source == "steam" ? "steam" : "local";
            }
            else preferences.InstallPath = "";
            // The active game's preferences live in the flat store.Data fields, so they are
            // applied there. Every other game is stored in the Games dictionary.
            if (profile.Id == game.Id) preferences.Apply(store.Data);
            else store.Data.Games[profile.Id] = preferences;
        }
        store.Save();
        return discovery;
    }

    /// <summary>
    /// The folder is normalised to a full path and deduplicated case-insensitively before being
    /// saved. A full Rescan follows. Returns false when the dialog is cancelled.
    /// </summary>
    async Task<object> AddDiscoveryFolder()
    {
        EnsureIdle();
        var dialog = new OpenFolderDialog
        {
            Title = "Añadir una carpeta donde buscar juegos instalados",
            Multiselect = false
        };
        if (dialog.ShowDialog() != true) return false;
        var path = Path.GetFullPath(dialog.FolderName);
        if (!store.Data.DiscoveryFolders.Contains(path, StringComparer.OrdinalIgnoreCase))
            store.Data.DiscoveryFolders.Add(path);
        store.Save();
        await Rescan();
        return true;
    }

    /// <summary>
    /// Accepts only an entry from the last discovery that matches id, source and path, with the
    /// path compared case-insensitively, and re-checks that the executable still exists. The game
    /// source becomes steam only for Steam installations.
    /// </summary>
    object SelectInstallation(JsonElement args)
    {
        EnsureIdle();
        var id = args.GetProperty("id").GetString() ?? "";
        var path = args.GetProperty("path").GetString() ?? "";
        var source = args.GetProperty("source").GetString() ?? "";
        var selected = discovery.Installations.FirstOrDefault(i => i.GameId == id &&
            i.Source == source && i.Path.Equals(path, StringComparison.OrdinalIgnoreCase)) ??
            throw new ArgumentException("Instalación no detectada. Busca de nuevo.");
        var profile = games.Single(g => g.Id == id);
        if (!File.Exists(Path.Combine(selected.Path, profile.ProcessName + ".exe")))
            throw new ArgumentException("Esta instalación ya no está disponible.");
        profile.InstallPath = selected.Path;
        var preferences = store.ForGame(id);
        preferences.InstallPath = selected.Path;
        preferences.InstallationSource = source;
        preferences.GameSource = source == "steam" ? "steam" : "local";
        if (id == game.Id) preferences.Apply(store.Data); else store.Data.Games[id] = preferences;
        store.Save();
        return true;
    }

    /// <summary>
    /// Every id must be unique and belong to an installed catalog game. The returned count is taken
    /// before any change: ids not yet in the library or currently hidden. For example, library [a]
    /// with a visible, and ids [a, b] with b hidden, gives 1. Complete mode replaces the library
    /// and marks setup done; otherwise ids are appended to the existing list in place.
    /// </summary>
    object ConfigureLibrary(JsonElement args)
    {
        EnsureIdle();
        var ids = JsonSerializer.Deserialize<string[]>(args.GetProperty("ids")) ?? throw new ArgumentException("Selecciona los juegos.");
        if (ids.Distinct().Count() != ids.Length ||
            ids.Any(id => !games.Any(g => g.Id == id && g.InstallPath != null)))
            throw new ArgumentException("Solo puedes añadir juegos instalados y compatibles con el catálogo.");
        var complete = args.TryGetProperty("complete", out var value) && value.GetBoolean();
        var library = store.Data.LibraryGameIds ??= [];
        var restored = ids.Count(id => !library.Contains(id) || store.ForGame(id).Hidden);
        if (complete)
        {
            library = [.. ids];
            store.Data.SetupStarted = true;
            store.Data.SetupComplete = true;
        }
        else foreach (var id in ids) if (!library.Contains(id)) library.Add(id);
        store.Data.LibraryGameIds = library;
        foreach (var id in ids)
            if (id == game.Id) store.Data.Hidden = false;
            else
            {
                var preferences = store.ForGame(id);
                preferences.Hidden = false;
                store.Data.Games[id] = preferences;
            }
        store.Save();
        return restored;
    }

    /// <summary>
    /// Temporarily makes the requested game active so Locate works on that profile, and restores
    /// the previous game in finally. If the id is unknown, SelectGame throws before Locate runs,
    /// and the restore returns early because the game never changed.
    /// </summary>
    object LocateGame(JsonElement args)
    {
        EnsureIdle();
        var id = args.GetProperty("id").GetString() ?? "";
        var active = game.Id;
        try { SelectGame(id); return Locate(); } finally { SelectGame(active); }
    }

    /// <summary>
    /// Guard for every installation or settings change: refuses while a session exists, connecting
    /// or ready, and while Play or Disconnect is running.
    /// </summary>
    void EnsureIdle()
    {
        if (session != null || busy)
            throw new InvalidOperationException("Desconecta el trainer antes de cambiar su instalación.");
    }

    /// <summary>
    /// Only the keys source and trainerVersion are allowed; a missing key keeps its stored value.
    /// The trainer must be "auto" or the active profile's version. A successful save clears the
    /// failed-play state so the UI leaves the error view.
    /// </summary>
    object GameSettings(JsonElement args)
    {
        EnsureIdle();
        foreach (var property in args.EnumerateObject())
            if (property.Name is not ("source" or "trainerVersion"))
                throw new ArgumentException("Configuración de juego desconocida.");
        var source = args.TryGetProperty("source", out var sourceValue) ? sourceValue.GetString()! : store.Data.GameSource;
        var trainer = args.TryGetProperty("trainerVersion", out var trainerValue) ? trainerValue.GetString()! : store.Data.TrainerChoice;
        if (source != "steam" && source != "local") throw new ArgumentException("Plataforma no disponible para este juego.");
        if (trainer != "auto" && trainer != game.TrainerVersion)
            throw new ArgumentException("Esa versión del trainer no está instalada.");
        store.Data.GameSource = source;
        store.Data.TrainerChoice = trainer;
        store.Save();
        playError = null; restartRequired = false; playPhase = "idle";
        return store.Data;
    }

    object OpenGameFolder()
    {
        if (game.InstallPath == null || !Directory.Exists(game.InstallPath))
            throw new InvalidOperationException("Localiza primero la carpeta del juego.");
        Process.Start(new ProcessStartInfo(game.InstallPath) { UseShellExecute = true });
        return true;
    }

    /// <summary>
    /// A null page gets an opaque dark background; a named page gets a transparent one for the
    /// overlay. For the WPF WebView2 control, one environment with the overlay-browser user data
    /// folder is created once and reused. DevTools are enabled only with --dev.
    /// </summary>
    async Task ConfigureBrowser(Microsoft.Web.WebView2.Wpf.IWebView2 view, bool floating, string? page = null)
    {
        view.DefaultBackgroundColor = page == null ? System.Drawing.Color.FromArgb(255, 11, 11, 16) : System.Drawing.Color.Transparent;
        if (view is Microsoft.Web.WebView2.Wpf.WebView2)
            windowedEnvironment ??= await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(store.DirectoryPath, "overlay-browser"));
        await view.EnsureCoreWebView2Async(windowedEnvironment);
        var web = view.CoreWebView2;
        web.Settings.AreDevToolsEnabled = arguments.Contains("--dev");
        web.Settings.AreDefaultContextMenusEnabled = false;
        web.Settings.IsStatusBarEnabled = false;
        web.Settings.IsPasswordAutosaveEnabled = false;
        web.Settings.IsGeneralAutofillEnabled = false;
        web.Settings.IsNonClientRegionSupportEnabled = false;
        // hexa.local serves the bundled web folder and hexa.media serves the per-user media
        // folder, which is created first so the mapping target exists.
        web.SetVirtualHostNameToFolderMapping("hexa.local", Path.Combine(AppContext.BaseDirectory, "web"),
            CoreWebView2HostResourceAccessKind.DenyCors);
        var media = Path.Combine(store.DirectoryPath, "media");
        Directory.CreateDirectory(media);
        web.SetVirtualHostNameToFolderMapping("hexa.media", media,
            CoreWebView2HostResourceAccessKind.DenyCors);
        web.NavigationStarting += (_, e) =>
        {
            if (!Uri.TryCreate(e.Uri, UriKind.Absolute, out var uri) ||
                uri.Scheme != "https" || uri.Host != "hexa.local") e.Cancel = true;
        };
        web.NewWindowRequested += (_, e) => e.Handled = true;
        web.PermissionRequested += (_, e) => e.State = CoreWebView2PermissionState.Deny;
        // Source and payload are read into locals before moving to the dispatcher. The command
        // then runs on the UI thread like every other command.
        web.WebMessageReceived += async (_, e) =>
        {
            var source = e.Source;
            var payload = e.WebMessageAsJson;
            await Dispatcher.InvokeAsync(() => ReceiveOverlay(view, source, payload)).Task.Unwrap();
        };
        // Installed only when a page is given. It collects script errors and unhandled rejections
        // in window.__overlayErrors before any page script runs.
        if (page != null) await web.AddScriptToExecuteOnDocumentCreatedAsync(
            "window.__overlayErrors=[];window.addEventListener('error',e=>window.__overlayErrors.push(e.message+' '+(e.error?.stack||'')));window.addEventListener('unhandledrejection',e=>window.__overlayErrors.push(String(e.reason?.stack||e.reason)));");
        // Every configured view navigates to this fixed overlay URL, which ReceiveOverlay accepts
        // once the query and fragment are stripped.
        web.Navigate("https://hexa.local/original-overlay.html?overlay=1&ingame=1#overlay");
    }

    /// <summary>
    /// Disposes the input hook first, then the native session, then the HTML renderer. Each field
    /// is nulled, so repeated calls do nothing.
    /// </summary>
    async Task StopOverlay()
    {
        desktopOverlayInput?.Dispose(); desktopOverlayInput = null;
        if (nativeOverlay != null) { await nativeOverlay.DisposeAsync(); nativeOverlay = null; }
        if (htmlOverlay != null) { await htmlOverlay.DisposeAsync(); htmlOverlay = null; }
    }

    /// <summary>
    /// Throws if the game process is not running. The Process handle is disposed after overlay
    /// preparation, whether it succeeds or fails.
    /// </summary>
    async Task PrepareNativeOverlay()
    {
        var target = game.FindProcess() ?? throw new InvalidOperationException("El juego no está abierto.");
        try { await PrepareOverlayForProcessAsync(target); } finally { target?.Dispose(); }
    }

    internal NativeOverlaySession? NativeOverlay => nativeOverlay;
    internal HtmlOverlayBridge? OverlayRenderer => htmlOverlay;

    /// <summary>
    /// Creates the HTML renderer once; if its startup fails it is disposed and cleared, so the next
    /// call tries again. A running native session is reused, and a stopped one is disposed together
    /// with its input hook. A new candidate is stored only after ConnectAsync succeeds, so the
    /// field never holds a half-connected session.
    /// </summary>
    internal async Task PrepareOverlayForProcessAsync(Process target)
    {
        if (htmlOverlay == null)
        {
            htmlOverlay = new HtmlOverlayBridge(view => ConfigureBrowser(view, true,
                "original-overlay.html?overlay=1&ingame=1#overlay"));
            try { await htmlOverlay.StartAsync(); }
            catch { await htmlOverlay.DisposeAsync(); htmlOverlay = null; throw; }
        }
        if (nativeOverlay is not { IsRunning: true })
        {
            if (nativeOverlay != null)
            {
                desktopOverlayInput?.Dispose(); desktopOverlayInput = null;
                await nativeOverlay.DisposeAsync();
                nativeOverlay = null;
            }
            var candidate = new NativeOverlaySession(target, AppContext.BaseDirectory);
            // Native overlay events may arrive off the UI thread, so state broadcasts and logging
            // are queued on the dispatcher.
            candidate.StateChanged += () => Dispatcher.BeginInvoke(Changed);
            candidate.Message += text => Dispatcher.BeginInvoke(() => Log(text));
            try
            {
                // Each native frame is drawn by the HTML renderer. htmlOverlay was made non-null
                // above in this same method.
                await candidate.ConnectAsync((focused, fontSize, gear, lines) => htmlOverlay.RenderNativeFrame(
                    focused, fontSize, gear, lines));
                desktopOverlayInput = new DesktopOverlayInput(candidate, target.Id);
                nativeOverlay = candidate;
            }
            catch { await candidate.DisposeAsync(); throw; }
        }
    }

    /// <summary>
    /// Requires the Overlay setting and a ready trainer. The game window is brought to the
    /// foreground before the native overlay is prepared and toggled. The nativeOverlay dereference
    /// relies on PrepareNativeOverlay either assigning it or throwing.
    /// </summary>
    async Task<object> ToggleOverlay()
    {
        if (!store.Data.Overlay)
            throw new InvalidOperationException("Activa el overlay en Ajustes.");
        if (session?.IsReady != true)
            throw new InvalidOperationException("Conecta el trainer antes de abrir el overlay.");
        if (htmlOverlay == null)
        {
            htmlOverlay = new HtmlOverlayBridge(view => ConfigureBrowser(view, true,
                "original-overlay.html?overlay=1&ingame=1#overlay"));
            try { await htmlOverlay.StartAsync(); }
            catch { await htmlOverlay.DisposeAsync(); htmlOverlay = null; throw; }
        }
        using var foreground = game.FindProcess();
        if (foreground != null) SetForegroundWindow(foreground.MainWindowHandle);
        await PrepareNativeOverlay();
        var visible = await nativeOverlay!.ToggleAsync();
        Log(visible ? "Overlay abierto." : "Overlay cerrado.");
        return visible;
    }

    /// <summary>
    /// Hides the native overlay if visible, then asks UI listeners to focus the main view.
    /// </summary>
    async Task<object> FocusMain()
    { if (nativeOverlay?.Visible == true) await nativeOverlay.SetVisibleAsync(false); Broadcast(new { type = "focusMain" }); return true; }

    /// <summary>
    /// Unregisters everything, then registers again from scratch, so it can be called after any
    /// settings or session change. Test runs register nothing. 0x4000 is MOD_NOREPEAT, 0x0001 is
    /// MOD_ALT and 0x57 is the W key. Cheat hotkeys are registered only with Hotkeys enabled and a
    /// ready session.
    /// </summary>
    void RegisterKeys()
    {
        foreach (var registered in keys.Keys) _ = UnregisterHotKey(hwnd, registered);
        keys.Clear(); _ = UnregisterHotKey(hwnd, 1);
        if (arguments.Any(a => a.EndsWith("-test"))) return;
        if (game.SupportsOverlay && store.Data.Overlay && !RegisterHotKey(hwnd, 1, 0x4000u | 0x0001u, 0x57u))
            Log("Alt+W no está disponible en este momento.");
        if (!store.Data.Hotkeys || session?.IsReady != true) return;
        var id = 100;
        foreach (var cheat in game.Cheats)
        {
            // An override replaces the catalog binding even when it is empty. An empty override
            // therefore leaves the cheat unbound, because key becomes 0.
            var combo = store.Data.HotkeyOverrides.GetValueOrDefault(cheat.Target) ?? cheat.Hotkey;
            uint modifiers = 0x4000;
            // Virtual keys 16, 17 and 18 (Shift, Control, Alt) map to MOD_SHIFT, MOD_CONTROL and
            // MOD_ALT. For example, [17, 16, 65] gives modifiers 0x4006 with key 65.
            if (combo.Contains(16)) modifiers |= 0x0004;
            if (combo.Contains(17)) modifiers |= 0x0002;
            if (combo.Contains(18)) modifiers |= 0x0001;
            // The last non-modifier key is the one registered. A combo made only of modifiers
            // gives 0 and is skipped without consuming an id.
            var key = combo.LastOrDefault(k => k is < 16 or > 18);
            if (key == 0) continue;
            if (RegisterHotKey(hwnd, id, modifiers, (uint)key)) keys[id] = cheat;
            else Broadcast(new { type = "notice", text = "Atajo ocupado: " + cheat.Name });
            id++;
        }
    }

    /// <summary>
    /// 0x0312 is WM_HOTKEY, and wParam carries the registration id. Cheat hotkeys act only when the
    /// foreground window belongs to the trainer's game process and the overlay is hidden; otherwise
    /// the message is left unhandled.
    /// </summary>
    nint WindowMessage(nint h, int msg, nint w, nint l, ref bool handled)
    {
        if (msg != 0x0312) return 0;
        if ((int)w == 1) { handled = true; ToggleOverlaySafely(); return 0; }
        if (keys.TryGetValue((int)w, out var cheat) && session?.IsReady == true)
        {
            GetWindowThreadProcessId(GetForegroundWindow(), out var processId);
            if (processId == session.ProcessId && !OverlayVisible)
            {
                handled = true;
                _ = Hotkey(cheat);
            }
        }
        return 0;
    }

    /// <summary>
    /// WaitAsync(0) drops the key press when another operation holds the lock instead of queueing
    /// it. Failures are logged and shown as notices, because the message hook cannot observe them.
    /// </summary>
    async Task ToggleOverlaySafely()
    {
        if (!await operations.WaitAsync(0)) return;
        try
        {
            await ToggleOverlay();
            Changed();
        }
        catch (Exception exception)
        {
            Log("Overlay: " + exception.Message);
            Broadcast(new { type = "notice", text = exception.Message });
        }
        finally { operations.Release(); }
    }

    /// <summary>
    /// Unlike the overlay toggle, waits for the lock, so it runs after any command already in
    /// progress. A toggle flips the cached value, and a missing value counts as 0, so the first
    /// press sends 1. A button sends 1. Any other type uses the active preset's value or the cheat
    /// default.
    /// </summary>
    async Task Hotkey(Cheat cheat)
    {
        await operations.WaitAsync();
        try
        {
            var preset = store.Data.Presets.Single(p => p.Id == store.Data.ActivePreset);
            var value = cheat.Type == "toggle" ? values.GetValueOrDefault(cheat.Target) == 1 ? 0 : 1
                : cheat.Type == "button" ? 1 : preset.Values.GetValueOrDefault(cheat.Target, cheat.Default);
            await SetValue(cheat.Target, value); Changed();
        }
        catch (Exception exception) { Broadcast(new { type = "notice", text = exception.Message }); }
        finally { operations.Release(); }
    }

    /// <summary>
    /// Hotkeys are re-registered because the Overlay and Hotkeys settings decide what RegisterKeys
    /// does. Turning the overlay off hides it without waiting.
    /// </summary>
    object Preferences(JsonElement args)
    {
        store.UpdatePreferences(args); RegisterKeys();
        if (!store.Data.Overlay && nativeOverlay?.Visible == true) _ = nativeOverlay.SetVisibleAsync(false);
        return store.Data;
    }

    /// <summary>
    /// Each key must match exactly one cheat of the active game, or Single throws. Each value
    /// passes the cheat's Validate. Values for cheats that cannot be saved are dropped without
    /// error.
    /// </summary>
    Dictionary<string, double> ValidPreset(JsonElement args)
    {
        var values = JsonSerializer.Deserialize<Dictionary<string, double>>(args.GetProperty("values"), LocalStore.Json)
            ?? throw new ArgumentException("Perfil vacío.");
        var valid = new Dictionary<string, double>();
        foreach (var item in values)
        {
            var cheat = game.Cheats.Single(c => c.Target == item.Key);
            cheat.Validate(item.Value);
            if (cheat.CanSave) valid[item.Key] = item.Value;
        }
        return valid;
    }

    /// <summary>
    /// The name is trimmed and must have 2–40 characters. A matching id is replaced in place, while
    /// a new preset gets a 32-character hex id and counts against the limit of 30. The saved preset
    /// becomes the active one.
    /// </summary>
    object SavePreset(JsonElement args)
    {
        var id = args.TryGetProperty("id", out var idValue) ? idValue.GetString() : null;
        var name = Text(args, "name", 2, 40);
        var values = ValidPreset(args);
        var index = store.Data.Presets.FindIndex(p => p.Id == id);
        if (index < 0 && store.Data.Presets.Count >= 30) throw new ArgumentException("Máximo de 30 perfiles.");
        var preset = new Preset(index >= 0 ? id! : Guid.NewGuid().ToString("N"), name, values);
        if (index >= 0) store.Data.Presets[index] = preset; else store.Data.Presets.Add(preset);
        store.Data.ActivePreset = preset.Id; store.Save(); return preset;
    }

    /// <summary>
    /// The default preset can never be removed. An unknown id removes nothing. Deleting the active
    /// preset makes default active.
    /// </summary>
    object DeletePreset(JsonElement args)
    {
        var id = args.GetProperty("id").GetString();
        if (id == "default") throw new ArgumentException("El perfil predeterminado se conserva.");
        store.Data.Presets.RemoveAll(p => p.Id == id);
        if (store.Data.ActivePreset == id) store.Data.ActivePreset = "default";
        store.Save(); return true;
    }

    /// <summary>
    /// OrderBy puts non-toggle cheats (key 0) before toggles (key 1), keeping the preset's order
    /// within each group. For example, {speed: 2, god: 1 as toggle} sets speed first. On failure
    /// the UI is refreshed with what was applied, and the error reports how many values went
    /// through.
    /// </summary>
    async Task<object> ApplyPreset()
    {
        if (session?.IsReady != true)
            throw new InvalidOperationException("Conecta el trainer antes de aplicar el perfil.");
        var preset = store.Data.Presets.Single(p => p.Id == store.Data.ActivePreset);
        var applied = new List<string>();
        try
        {
            foreach (var item in preset.Values.OrderBy(p =>
                game.Cheats.Single(c => c.Target == p.Key).Type == "toggle" ? 1 : 0))
            {
                var cheat = game.Cheats.Single(c => c.Target == item.Key);
                if (cheat.CanSave)
                {
                    await SetValue(item.Key, item.Value);
                    applied.Add(item.Key);
                }
            }
        }
        catch (Exception exception)
        {
            Changed();
            throw new InvalidOperationException(
                $"Se aplicaron {applied.Count} opciones antes del error: {exception.Message}");
        }
        return new { applied = applied.Count };
    }

    /// <summary>
    /// Shortcuts must have at most four distinct keys, each 1–254, with at most one non-modifier
    /// and not only modifiers. An empty array passes and unbinds the cheat. Any combo containing
    /// both Alt and W is refused because Alt+W opens the overlay.
    /// </summary>
    object SaveHotkey(JsonElement args)
    {
        var target = args.GetProperty("target").GetString();
        if (!game.Cheats.Any(c => c.Target == target)) throw new ArgumentException("Control desconocido.");
        var keys = JsonSerializer.Deserialize<int[]>(args.GetProperty("keys"))!;
        if (keys.Length > 4 || keys.Any(k => k is < 1 or > 254) || keys.Distinct().Count() != keys.Length ||
            keys.Count(k => k is not (16 or 17 or 18)) > 1 || (keys.Length > 0 && keys.All(k => k is 16 or 17 or 18)))
            throw new ArgumentException("Atajo inválido.");
        if (keys.Contains(18) && keys.Contains(0x57))
            throw new ArgumentException("Alt+W está reservado para el overlay.");
        foreach (var cheat in game.Cheats.Where(c => c.Target != target))
        {
            var current = store.Data.HotkeyOverrides.GetValueOrDefault(cheat.Target) ?? cheat.Hotkey;
            // Compares key sets regardless of order with every other cheat's current binding. For
            // example, [65, 17] conflicts with [17, 65].
            if (keys.Length > 0 && current.OrderBy(x => x).SequenceEqual(keys.OrderBy(x => x)))
                throw new ArgumentException("Ese atajo ya está asignado a " + cheat.Name + ".");
        }
        store.Data.HotkeyOverrides[target!] = keys;
        store.Save(); RegisterKeys(); return true;
    }

    /// <summary>
    /// The value is trimmed before its length is checked, and a null string counts as empty. A
    /// missing property makes GetProperty throw.
    /// </summary>
    static string Text(JsonElement args, string key, int min, int max)
    {
        var value = (args.GetProperty(key).GetString() ?? "").Trim();
        if (value.Length < min || value.Length > max)
            throw new ArgumentException($"Revisa {key}: entre {min} y {max} caracteres.");
        return value;
    }

    /// <summary>
    /// Limited to 500 notes, and the kind must be one of three fixed labels. The id is "HX-" plus
    /// the first eight hex characters of a new GUID in upper case. New notes go to the front of the
    /// list as open.
    /// </summary>
    object CreateReport(JsonElement args)
    {
        if (store.Data.Reports.Count >= 500) throw new ArgumentException("Máximo de 500 notas locales.");
        var kind = Text(args, "kind", 1, 30);
        if (kind is not ("Fallo" or "Sugerencia" or "Nota")) throw new ArgumentException("Tipo inválido.");
        var report = new Report("HX-" + Guid.NewGuid().ToString("N").Substring(0, 8).ToUpperInvariant(),
            Text(args, "title", 3, 100), kind, Text(args, "description", 5, 5000), "Abierto", DateTimeOffset.Now, []);
        store.Data.Reports.Insert(0, report); store.Save(); return report;
    }

    /// <summary>
    /// Single throws for an unknown id. Each note holds at most 200 replies, each trimmed to 1–3000
    /// characters.
    /// </summary>
    object ReplyToReport(JsonElement args)
    {
        var id = args.GetProperty("id").GetString();
        var report = store.Data.Reports.Single(r => r.Id == id);
        if (report.Replies.Count >= 200) throw new ArgumentException("Máximo de 200 anotaciones.");
        report.Replies.Add(new Reply(Text(args, "text", 1, 3000), DateTimeOffset.Now));
        store.Save(); return true;
    }

    /// <summary>
    /// Reports are immutable records, so the status change replaces the list entry with a copy.
    /// </summary>
    object ReportStatus(JsonElement args)
    {
        var id = args.GetProperty("id").GetString();
        var index = store.Data.Reports.FindIndex(r => r.Id == id);
        if (index < 0) throw new ArgumentException("Nota no encontrada.");
        var status = args.GetProperty("status").GetString()!;
        if (status is not ("Abierto" or "Cerrado")) throw new ArgumentException("Estado inválido.");
        store.Data.Reports[index] = store.Data.Reports[index] with { Status = status };
        store.Save(); return true;
    }

    object ReadNotices()
    {
        // Notices are records, so each one is replaced with a copy marked as read.
        for (var i = 0; i < store.Data.Notices.Count; i++) store.Data.Notices[i] = store.Data.Notices[i] with { Read = true };
        store.Save(); return true;
    }

    /// <summary>
    /// With reportId, only that report is written; otherwise all local data plus the engine version
    /// and active game name. A cancelled dialog returns false.
    /// </summary>
    object Export(JsonElement args)
    {
        var dialog = new SaveFileDialog { Title = "Exportar datos locales", Filter = "JSON|*.json", FileName = "hexa-local.json" };
        if (dialog.ShowDialog() != true) return false;
        object data = args.TryGetProperty("reportId", out var reportId)
            ? store.Data.Reports.Single(r => r.Id == reportId.GetString())
            : new { engineVersion = BuildInfo.Version, data = store.Data, game = game.Name };
        File.WriteAllText(dialog.FileName, JsonSerializer.Serialize(data, LocalStore.Json));
        return true;
    }

    object OpenData()
    { Process.Start(new ProcessStartInfo(store.DirectoryPath) { UseShellExecute = true }); return true; }

    /// <summary>
    /// Refuses while a session exists, because FinishSession would add a record afterwards.
    /// </summary>
    object ClearHistory()
    {
        if (session != null) throw new ArgumentException("Desconecta antes de borrar el historial.");
        store.Data.Sessions.Clear(); store.Save(); return true;
    }

    /// <summary>
    /// Sends fixed appearance defaults through UpdatePreferences, the same path as user edits.
    /// </summary>
    object ResetAppearance()
    {
        store.UpdatePreferences(JsonSerializer.SerializeToElement(new
        { accent = "#8B93FF", backdrop = "aurora", overlayOpacity = 73, transparency = 100, reduceMotion = false },
            LocalStore.Json));
        return true;
    }

    /// <summary>
    /// bootstrap, status, canUpdate and cancelPlay skip the semaphore, so they answer while a long
    /// Play holds it. canUpdate is false while busy, connected, or while any catalog game's process
    /// is running. Every other command takes the lock, and the state is broadcast after it
    /// succeeds.
    /// </summary>
    public async Task<object> ExecuteAsync(string command, JsonElement args)
    {
        if (closing) throw new InvalidOperationException("Hexa se está cerrando.");
        if (command == "bootstrap") return Bootstrap();
        if (command == "status") return Status();
        if (command == "canUpdate")
        {
            if (busy || session != null) return false;
            foreach (var candidate in games)
            {
                var processes = Process.GetProcessesByName(candidate.ProcessName);
                foreach (var process in processes) process.Dispose();
                if (processes.Length > 0) return false;
            }
            return true;
        }
        if (command == "cancelPlay")
        { playCancellation?.Cancel(); return true; }
        // Play commands are refused immediately while another Play is running, instead of waiting
        // up to the 150-second deadline for the lock.
        if (busy && command is "play" or "playWithoutMods" or "connect")
            throw new InvalidOperationException("El juego ya se está preparando.");
        await operations.WaitAsync();
        try
        {
            var result = command switch
            {
                "preferences" => Preferences(args),
                "selectGame" => SelectGame(args.GetProperty("id").GetString()),
                "prepareTrainer" => PrepareTrainer(args),
                "play" => await Play(true, args.TryGetProperty("approvedGameHash", out var play) ? play.GetString() : null),
                "playWithoutMods" => await Play(false),
                "connect" => await Play(true),
                "disconnect" => await Disconnect(),
                "gameSettings" => GameSettings(args),
                "openGameFolder" => OpenGameFolder(),
                "set" => await SetValue(args.GetProperty("target").GetString()!, args.GetProperty("value").GetDouble()),
                "locate" => Locate(),
                "rescan" => await Rescan(),
                "addDiscoveryFolder" => await AddDiscoveryFolder(),
                "selectInstallation" => SelectInstallation(args),
                "configureLibrary" => ConfigureLibrary(args),
                "locateGame" => LocateGame(args),
                "savePreset" => SavePreset(args),
                "deletePreset" => DeletePreset(args),
                "applyPreset" => await ApplyPreset(),
                "saveHotkey" => SaveHotkey(args),
                "report" => CreateReport(args),
                "reply" => ReplyToReport(args),
                "reportStatus" => ReportStatus(args),
                "readNotices" => ReadNotices(),
                "export" => Export(args),
                "openData" => OpenData(),
                "clearHistory" => ClearHistory(),
                "resetAppearance" => ResetAppearance(),
                "toggleOverlay" => await ToggleOverlay(),
                "resetMods" => await ResetMods(),
                "focusMain" => await FocusMain(),
                _ => throw new ArgumentException("Acción no disponible.")
            };
            Changed(); return result;
        }
        finally { operations.Release(); }
    }

    /// <summary>
    /// Accepts messages only from the overlay page URL, with the query and fragment ignored, with
    /// payloads of at most 250,000 characters and ids of at most 64 characters. caption and window
    /// answer true without running anything. Each reply echoes the id so the page can match it; the
    /// id is null if parsing failed before it was read.
    /// </summary>
    async Task ReceiveOverlay(Microsoft.Web.WebView2.Wpf.IWebView2 sender, string sourceUri, string payload)
    {
        string? id = null;
        try
        {
            var baseUrl = sourceUri.Split(['?', '#'], StringSplitOptions.None)[0];
            if (baseUrl != "https://hexa.local/original-overlay.html" || payload.Length > 250_000) return;
            using var document = JsonDocument.Parse(payload);
            id = document.RootElement.GetProperty("id").GetString();
            if (id == null || id.Length > 64) return;
            var command = document.RootElement.GetProperty("command").GetString()!;
            var args = document.RootElement.TryGetProperty("args", out var value) ? value : default;
            object result = command is "caption" or "window" ? true : await ExecuteAsync(command, args);
            Post(sender, new { id, result });
        }
        catch (Exception exception)
        {
            Log(exception.Message);
            Post(sender, new { id, error = exception.Message });
        }
    }

    /// <summary>
    /// For the repo game, readiness comes from RuntimeLoader's endpoint check on the live process;
    /// for other games it comes from the trainer session. values is copied so the snapshot does not
    /// change later.
    /// </summary>
    object Status()
    {
        using var process = game.FindProcess();
        return new
        {
            connected = session?.IsReady == true,
            busy,
            playPhase,
            playError,
            restartRequired,
            installed = game.InstallPath != null,
            versionSupported = game.VersionSupported,
            gameHash = game.CurrentGameHash,
            running = process != null,
            path = game.InstallPath,
            ready = process != null && (game.Id == "repo"
                ? RuntimeLoader.HasEndpoint(game, process)
                : session?.IsReady == true),
            values = new Dictionary<string, double>(values),
            startedAt,
            overlayOpen = OverlayVisible
        };
    }

    /// <summary>
    /// Full state pushed to the UI. Per-game preferences are read from the store, and library
    /// membership relies on the list the constructor made non-null.
    /// </summary>
    object Bootstrap() => new
    {
        currentGame = game,
        games = games.Select(g => new
        {
            g.Id,
            g.Name,
            g.Cover,
            g.Hero,
            g.Logo,
            g.TrainerVersion,
            cheats = g.Cheats.Length,
            installed = g.InstallPath != null,
            installations = discovery.Installations.Where(i => i.GameId == g.Id),
            g.InstallPath,
            installationSource = store.ForGame(g.Id).InstallationSource,
            inLibrary = store.Data.LibraryGameIds!.Contains(g.Id),
            g.VersionSupported,
            favorite = store.ForGame(g.Id).Favorite,
            hidden = store.ForGame(g.Id).Hidden
        }),
        discovery,
        settings = store.Data,
        status = Status(),
        version = BuildInfo.Version,
        dataPath = store.DirectoryPath
    };

    void Changed() => Broadcast(new { type = "state", data = Bootstrap() });

    /// <summary>
    /// Does nothing when notifications are off. Newest first, trimmed to 100 entries, then saved.
    /// </summary>
    void Notice(string text, string route = "game")
    {
        if (!store.Data.Notifications) return;
         store.Data.Notices.Insert(0, new Notice(Guid.NewGuid().ToString("N"), text,
             route, DateTimeOffset.Now, false));
         if (store.Data.Notices.Count > 100) store.Data.Notices.RemoveRange(100, store.Data.Notices.Count - 100);
         store.Save();
    }

    /// <summary>
    /// Selecting the current game just returns state, even while connected. Switching clears cached
    /// values and play state, and re-registers hotkeys for the new profile, which without a session
    /// means at most Alt+W.
    /// </summary>
    object SelectGame(string? id)
    {
        if (game.Id == id) return Bootstrap();
        if (session != null || busy) throw new InvalidOperationException("Desactiva los mods del juego actual antes de cambiar de juego.");
        var next = games.SingleOrDefault(g => g.Id == id) ?? throw new ArgumentException("Juego no disponible.");
        store.SelectGame(id!);
        game = next; values.Clear();
        playError = null;
        restartRequired = false;
        playPhase = "idle";
        RegisterKeys();
        return Bootstrap();
    }

    /// <summary>
    /// After full-path normalisation, the root must equal
    /// store/trainers/&lt;id&gt;/&lt;version&gt;/&lt;hash&gt;, compared case-insensitively. The
    /// fingerprint of the repo runtime DLL, or of the catalog JSON for other games, must equal the
    /// profile hash. The root is then kept for ConnectSession.
    /// </summary>
    object PrepareTrainer(JsonElement args)
    {
        if (busy || session != null)
            throw new InvalidOperationException("Desconecta los mods antes de preparar otro paquete.");
        var expected = Path.GetFullPath(Path.Combine(store.DirectoryPath,
            "trainers", game.Id, game.TrainerVersion, game.Hash));
        var root = Path.GetFullPath(args.GetProperty("root").GetString()!);
        if (!root.Equals(expected, StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Carpeta de mods no autorizada.");
        var target = Path.Combine(root, game.Id == "repo" ? "runtime/Hexa.Repo.dll" :
            "catalog/" + game.Id + ".json");
        if (FileFingerprint.Read(target) != game.Hash)
            throw new InvalidDataException("El paquete no corresponde al catálogo de Hexa.");
        if (game.Id == "repo") RuntimeLoader.ValidateBundle(root, game);
        game.TrainerPath = target;
        trainerRoots[game.Id] = root;
        return true;
    }

    /// <summary>
    /// Every phase change is broadcast immediately, so the UI can follow GameLauncher's steps.
    /// </summary>
    void Phase(string phase)
    {
        playPhase = phase;
        Changed();
    }

    /// <summary>
    /// Returns Status right away if already connected. The game version is checked only for modded
    /// play. The 150-second deadline is linked to the user token, so either one stops launching and
    /// connecting. Overlay failure does not fail the play; it becomes a notice.
    /// </summary>
    async Task<object> Play(bool withMods, string? approvedGameHash = null)
    {
        if (busy) throw new InvalidOperationException("El juego ya se está preparando.");
        if (session?.IsReady == true) return Status();
        if (game.InstallPath == null)
            throw new InvalidOperationException("Localiza el juego con el botón de configuración antes de jugar.");
        if (withMods) game.ValidateGameVersion(approvedGameHash);
        if (withMods && store.Data.TrainerChoice != "auto" && store.Data.TrainerChoice != game.TrainerVersion)
            throw new InvalidOperationException("La versión del trainer seleccionada no está instalada. Elige Automática en la configuración del juego.");
        busy = true; playError = null; restartRequired = false;
        using var userCancellation = new CancellationTokenSource();
        using var deadline = CancellationTokenSource.CreateLinkedTokenSource(userCancellation.Token);
        deadline.CancelAfter(TimeSpan.FromSeconds(150));
        playCancellation = userCancellation;
        try
        {
            using var gameProcess = await GameLauncher.StartOrAttach(game, store.Data.GameSource, withMods, Phase, deadline.Token);
            if (withMods)
            {
                // GameNotReadyException means retry: wait 750 ms, then connect again, until the
                // deadline cancels. ConnectSession clears session on failure, so the next attempt
                // does not hit its already-connected check.
                while (true)
                {
                    deadline.Token.ThrowIfCancellationRequested();
                    Phase("connecting");
                    try { await ConnectSession(deadline.Token, approvedGameHash); break; }
                    catch (GameNotReadyException)
                    {
                        Phase("waiting");
                        await Task.Delay(750, deadline.Token);
                    }
                }
                if (store.Data.Overlay && game.SupportsOverlay &&
                    !arguments.Any(a => a.EndsWith("-test")))
                    try { await PrepareNativeOverlay(); }
                    catch (Exception exception)
                    {
                        Log("Overlay: " + exception.Message);
                        Broadcast(new { type = "notice", text = "Trainer conectado. No se pudo preparar el overlay: " + exception.Message });
                    }
                Phase("playing");
            }
            else Phase("idle");
        }
        catch (OperationCanceledException)
        {
            // The two token sources tell a user cancel (idle, no error) apart from a deadline
            // (failed, with a message). Both are rethrown as InvalidOperationException.
            playPhase = userCancellation.IsCancellationRequested ? "idle" : "failed";
            playError = userCancellation.IsCancellationRequested ? null
                : "El juego ha tardado demasiado en estar preparado. Revisa su ventana y vuelve a pulsar Jugar.";
            throw new InvalidOperationException(playError ?? "Preparación cancelada. El juego puede seguir abierto.");
        }
        catch (Exception exception)
        {
            playError = exception.Message;
            restartRequired = exception is GameRestartRequiredException;
            playPhase = "failed";
            throw;
        }
        finally { playCancellation = null; busy = false; Changed(); }
        return Status();
    }

    /// <summary>
    /// session is set before connecting, so other commands see the engine as occupied during the
    /// handshake. Dying Light gets its own session type; other games use OwnTrainerSession with the
    /// root recorded by PrepareTrainer. Any failure, including cancellation right after
    /// ConnectAsync, disposes the session and clears it.
    /// </summary>
    async Task<object> ConnectSession(CancellationToken token, string? approvedGameHash)
    {
        if (session != null) throw new InvalidOperationException("Ya hay un trainer conectado.");
        game.ValidateGameVersion(approvedGameHash);
        ITrainerSession current = game.Id == "dying-light"
            ? new DyingLightSession(game, approvedGameHash)
            : new OwnTrainerSession(game, null,
                trainerRoots.GetValueOrDefault(game.Id, AppContext.BaseDirectory), approvedGameHash);
        session = current;
        current.Message += text => Dispatcher.BeginInvoke(() => { Log(text); Broadcast(new { type = "log", text }); });
        current.ValueChanged += (target, value) => Dispatcher.BeginInvoke(() => { values[target] = value; Changed(); });
        if (current is OwnTrainerSession ownSession)
            ownSession.StateChanged += () => Dispatcher.BeginInvoke(Changed);
        // The identity check keeps a late Disconnected event from an older session from tearing
        // down a newer one. Teardown stops the overlay, records history, resets values and phase,
        // and re-registers hotkeys.
        current.Disconnected += () => Dispatcher.BeginInvoke(async () =>
        {
            if (session != current) return;
            await StopOverlay();
            await current.DisposeAsync(); FinishSession(); session = null; values.Clear();
            playPhase = "idle";
            RegisterKeys(); Notice(game.Name + " se ha desconectado. Los mods dejan de aplicarse.");
            Changed();
        });
        try
        {
            await current.ConnectAsync(token);
            token.ThrowIfCancellationRequested();
            startedAt = DateTimeOffset.Now; values.Clear();
            RegisterKeys(); Notice("Trainer propio conectado. Los mods empiezan desactivados.");
            return Status();
        }
        catch { await current.DisposeAsync(); session = null; values.Clear(); throw; }
    }

    /// <summary>
    /// busy stays set during teardown. FinishSession runs even if no session existed, and then does
    /// nothing because startedAt is null.
    /// </summary>
    async Task<object> Disconnect()
    {
        busy = true; Phase("disconnecting");
        try
        {
            await StopOverlay();
            if (session != null) await session.DisconnectAsync();
            FinishSession(); session = null; values.Clear();
            playPhase = "idle"; playError = null;
            RegisterKeys();
            return Status();
        }
        finally { busy = false; Changed(); }
    }

    /// <summary>
    /// Records only when a start time exists. The duration is truncated to whole seconds, so 90.9 s
    /// is stored as 90. History keeps the newest 500 entries.
    /// </summary>
    void FinishSession()
    {
        if (startedAt is { } start)
        {
            var end = DateTimeOffset.Now;
            store.Data.Sessions.Insert(0, new SessionRecord(start, end, (int)(end - start).TotalSeconds));
            if (store.Data.Sessions.Count > 500) store.Data.Sessions.RemoveRange(500, store.Data.Sessions.Count - 500);
            store.Save(); startedAt = null;
        }
    }

    /// <summary>
    /// The value is validated against the cheat before the session check, so an invalid value fails
    /// even while disconnected. The cache is updated only after the session accepted the write.
    /// </summary>
    async Task<object> SetValue(string target, double value)
    {
        game.Cheats.Single(c => c.Target == target).Validate(value);
        if (session?.IsReady != true)
            throw new InvalidOperationException("Abre " + game.Name + " y conecta el trainer antes de aplicar mods.");
        await session.SetValueAsync(target, value);
        values[target] = value;
        if (store.Data.Sound) System.Media.SystemSounds.Asterisk.Play();
        return new { target, value };
    }

    /// <summary>
    /// OwnTrainerSession resets its values itself. Other sessions get the default value written
    /// back for each saveable cheat that has a cached value.
    /// </summary>
    async Task<object> ResetMods()
    {
        if (session?.IsReady != true) throw new InvalidOperationException("Trainer desconectado.");
        if (session is OwnTrainerSession ownSession) await ownSession.ResetValuesAsync();
        else foreach (var cheat in game.Cheats.Where(c => c.CanSave && values.ContainsKey(c.Target)))
            await session.SetValueAsync(cheat.Target, cheat.Default);
        values.Clear();
        return Status();
    }
}
