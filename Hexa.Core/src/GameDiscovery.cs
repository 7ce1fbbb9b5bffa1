/*
 * Finds where catalog games are installed by reading each store's traces: Steam library files and
 * app manifests, Epic manifests, registry entries, EA and Ubisoft settings files, Xbox drive
 * markers, default folders, and folders the user picks. The local helpers inside Scan share
 * several collections: found installations, search roots and accepted folders per source, sources
 * that were seen, and warnings. A folder counts as a game only when Evidence finds both the game's
 * executable and its version file. Stores without usable manifests are found by walking their
 * roots. Saved entries are checked again, and duplicates are merged before the per-store summary
 * is built. GameLauncher starts a game, or attaches to one already running, and polls until it is
 * ready.
 */
using System.Diagnostics;
namespace Hexa.Core;
public static class GameDiscovery
{
    /// <summary>
    /// The order here sets the order of the platform summaries. Each key indexes the roots and
    /// installed maps, so Add or AddRoot with any other source string throws KeyNotFoundException.
    /// </summary>
    public static readonly (string Source, string Name)[] Sources =[ ("steam", "Steam"), ("epic", "Epic Games"),
        ("gog", "GOG Galaxy"), ("xbox", "Xbox app"), ("ea", "EA app"), ("ubisoft", "Ubisoft Connect"), ("local", "Otras carpetas")];
    public static DiscoveryResult Scan(IEnumerable<GameProfile> catalog, DiscoveryEnvironment env,
        IEnumerable<string>? folders = null, IEnumerable<GameInstallation>? saved = null, CancellationToken token=default)
    {
        var games=catalog.ToArray(); var results=new List<GameInstallation>();
        var roots=Sources.ToDictionary(static s=>s.Source,static _=>new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        // Folders that Add accepted, whether or not a game matched. Their count is reported per
        // store.
        var installed=Sources.ToDictionary(static s=>s.Source,static _=>new HashSet<string>(StringComparer.OrdinalIgnoreCase));
        var detected=new HashSet<string>(); var warnings=new HashSet<string>();
        // Checks the token, normalizes the path and ignores missing folders. It then adds one
        // installation per catalog game whose evidence files are present, unless the same game,
        // source and path (ignoring case) is already listed.
        void Add(string source,string? path){ token.ThrowIfCancellationRequested(); path=Normalize(path); if(path is null||!Directory.Exists(path)) return; installed[source].Add(path);
            foreach(var game in games) if(Evidence(game,path) && !results.Any(i=>i.GameId==game.Id && i.Source==source && i.Path.Equals(path, StringComparison.OrdinalIgnoreCase))) results.Add(new(game.Id,source,path)); }
        // A source is marked detected only when one of its roots exists on disk.
        void AddRoot(string source,string? path){ path=Normalize(path); if(path is not null && Directory.Exists(path)){roots[source].Add(path);detected.Add(source);} }
        // Only IO and access errors become warnings with a null result. Any other exception
        // reaches the caller of Scan.
        string? Read(string path){try{return File.ReadAllText(path);}catch(Exception e) when(e is IOException or UnauthorizedAccessException){warnings.Add("No se pudo leer "+path);return null;}}
        // The warning is recorded only if the folder exists, so store folders that are absent add
        // no warning.
        IEnumerable<string> Files(string path,string pattern){try{return Directory.GetFiles(path,pattern);}catch(Exception e) when(e is IOException or UnauthorizedAccessException){if(Directory.Exists(path)) warnings.Add("Sin acceso a "+path);return[];}}
        void ReadEpic(string file,bool list)
        {
            // With list set, records come from the InstallationList array; otherwise the whole
            // document is one manifest. Each install location is added, and its parent folder
            // becomes a root. A missing InstallationList throws KeyNotFoundException, which turns
            // the whole file into a single warning.
            try { var text=Read(file); if(text==null)return; using var doc=System.Text.Json.JsonDocument.Parse(text); var records=list ? doc.RootElement.GetProperty("InstallationList").EnumerateArray().ToArray() : new[]{doc.RootElement}; foreach(var r in records) if(r.TryGetProperty("InstallLocation",out var p)){Add("epic",p.GetString());AddRoot("epic",Path.GetDirectoryName(p.GetString()));} }
            catch(Exception e) when(e is System.Text.Json.JsonException or InvalidOperationException or KeyNotFoundException or ArgumentException){warnings.Add("Manifiesto no válido: "+file);}
        }
        void Walk(string source,string root)
        {
            // Iterative depth-first walk. The seen set stops a folder from being visited twice,
            // and reparse points are never followed, so junctions cannot loop or lead outside the
            // root.
            var stack=new Stack<string>(); var seen=new HashSet<string>(StringComparer.OrdinalIgnoreCase); stack.Push(root);
            while(stack.TryPop(out var path))
            { token.ThrowIfCancellationRequested(); if(!seen.Add(path))continue; if(games.Any(g=>Evidence(g,path)))Add(source,path);
              try{foreach(var child in new DirectoryInfo(path).EnumerateDirectories()){token.ThrowIfCancellationRequested(); if((child.Attributes & FileAttributes.ReparsePoint)==0)stack.Push(child.FullName);}}
              catch(Exception e) when(e is IOException or UnauthorizedAccessException or System.Security.SecurityException){warnings.Add("Sin acceso a "+path);} }
        }
        var steam=Path.Combine(env.ProgramFilesX86,"Steam");
        // Both SteamPath and InstallPath registry values are used, with the default folder tried
        // last. The regex takes both "path" entries and numeric-key entries from
        // libraryfolders.vdf, then collapses escaped backslashes, so "path" "D:\\Lib" becomes
        // D:\Lib.
        foreach(var s in env.Registry.Where(static v=>v.Key.Contains(@"Valve\Steam|",StringComparison.OrdinalIgnoreCase) && v.Key.EndsWith("|SteamPath",StringComparison.OrdinalIgnoreCase)).Select(static v=>v.Value).Concat(env.Registry.Where(static v=>v.Key.Contains(@"Valve\Steam|",StringComparison.OrdinalIgnoreCase) && v.Key.EndsWith("|InstallPath",StringComparison.OrdinalIgnoreCase)).Select(static v=>v.Value)).Append(steam).ToArray())
        { AddRoot("steam",s); var lib=Path.Combine(s,"steamapps","libraryfolders.vdf"); if(File.Exists(lib)){ var d=Read(lib); if(d!=null) foreach(System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(d,"\\\"(?:path|[0-9]+)\\\"\\s+\\\"([^\\\"]+)\\\""))AddRoot("steam",m.Groups[1].Value.Replace(@"\\",@"\")); } }
        // Each manifest's installdir is resolved inside the same library. For example, installdir
        // "Foo" under root D:\Lib gives D:\Lib\steamapps\common\Foo.
        foreach(var root in roots["steam"].ToArray()) foreach(var m in Files(Path.Combine(root,"steamapps"),"appmanifest_*.acf")) { var d=Read(m); if(d is null)continue; var x=System.Text.RegularExpressions.Regex.Match(d,"\\\"installdir\\\"\\s+\\\"([^\\\"]+)\\\""); if(x.Success)Add("steam",Path.Combine(root,"steamapps","common",x.Groups[1].Value.Replace(@"\\",@"\"))); }
        // Registering the manifest folder as a root marks Epic detected whenever that folder
        // exists, even when it holds no manifests.
        var epic=Path.Combine(env.ProgramData,"Epic","EpicGamesLauncher","Data","Manifests"); AddRoot("epic",epic); foreach(var m in Files(epic,"*.item")) ReadEpic(m,false);
        // This file holds a list of installations, so ReadEpic reads its InstallationList array.
        var legendary=Path.Combine(env.ProgramData,"Epic","UnrealEngineLauncher","LauncherInstalled.dat");if(File.Exists(legendary))ReadEpic(legendary,true);
        // Registry entries are keyed "key path|value name". Grouping by the text before the last
        // '|' gathers each key's values. Steam's uninstall entries ("Steam App N") name the game's
        // publisher, not a store, so their publisher is not read.
        foreach(var group in env.Registry.GroupBy(static pair=>pair.Key[..pair.Key.LastIndexOf('|')],StringComparer.OrdinalIgnoreCase))
        { var values=group.ToDictionary(static v=>v.Key[(v.Key.LastIndexOf('|')+1)..],static v=>v.Value,StringComparer.OrdinalIgnoreCase); var publisher=group.Key.Contains("Steam App ",StringComparison.OrdinalIgnoreCase)?"":values.GetValueOrDefault("Publisher",""); var key=group.Key;
            // The first match wins, in this order: GOG, Ubisoft, EA, Xbox, Epic. A key that names
            // both Ubisoft and Origin is classed as ubisoft. Keys that match no store are skipped.
            var source=key.Contains("GOG.com",StringComparison.OrdinalIgnoreCase)||publisher.Contains("GOG",StringComparison.OrdinalIgnoreCase)?"gog":key.Contains("Ubisoft",StringComparison.OrdinalIgnoreCase)||publisher.Contains("Ubisoft",StringComparison.OrdinalIgnoreCase)?"ubisoft":key.Contains("Electronic Arts",StringComparison.OrdinalIgnoreCase)||key.Contains("Origin",StringComparison.OrdinalIgnoreCase)||publisher.Contains("Electronic Arts",StringComparison.OrdinalIgnoreCase)?"ea":key.Contains("GamingServices",StringComparison.OrdinalIgnoreCase)||values.GetValueOrDefault("DisplayName","").Contains("Xbox",StringComparison.OrdinalIgnoreCase)?"xbox":key.Contains("EpicGamesLauncher",StringComparison.OrdinalIgnoreCase)?"epic":null;
            if(source is null)continue; detected.Add(source);
            // Keys that look like per-game entries (Uninstall, Installs\, Games\,
            // PackageRepository) hold an install folder, which is both added as an installation
            // and kept as a root. Any other matching key is taken as the launcher's own folder,
            // and only its "games" subfolder becomes a root.
            foreach(var k in new[]{"path","InstallLocation","InstallDir","InstallPath","Root"}) if(values.TryGetValue(k,out var value)){ if(!(key.Contains("Uninstall",StringComparison.OrdinalIgnoreCase)||key.Contains("Installs\\",StringComparison.OrdinalIgnoreCase)||key.Contains("Games\\",StringComparison.OrdinalIgnoreCase)||key.Contains("PackageRepository",StringComparison.OrdinalIgnoreCase)))AddRoot(source,Path.Combine(value,"games")); else {Add(source,value);AddRoot(source,value);} } }
        // These are fixed default library folders per store. AddRoot ignores the ones that do not
        // exist.
        foreach(var root in new[]{"ea","ubisoft","gog"}) foreach(var path in root=="ea"?new[]{Path.Combine(env.ProgramFiles,"EA Games"),Path.Combine(env.ProgramFilesX86,"Origin Games")}:root=="ubisoft"?[Path.Combine(env.ProgramFilesX86,"Ubisoft","Ubisoft Game Launcher","games")]:[Path.Combine(env.ProgramFilesX86,"GOG Galaxy","Games"),Path.Combine(env.ProgramFiles,"GOG Galaxy","Games")]) AddRoot(root,path);
        // The settings regex reads game_installation_path or game_installation_folder lines and
        // strips surrounding quotes and spaces from the value.
        foreach(var v in env.Registry.Where(static v=>v.Key.Contains(@"Ubisoft\Launcher|",StringComparison.OrdinalIgnoreCase)&&v.Key.EndsWith("|InstallDir",StringComparison.OrdinalIgnoreCase))) { AddRoot("ubisoft",Path.Combine(v.Value,"games")); var s=Path.Combine(v.Value,"settings.yml"); if(File.Exists(s)){ var d=Read(s); if(d!=null)foreach(System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(d,"(?m)^\\s*(?:game_installation_path|game_installation_folder):\\s*['\" ]*(.+?)['\" ]*\\s*$"))AddRoot("ubisoft",m.Groups[1].Value.Replace(@"\\",@"\"));}}
        // Every DownloadInPlaceDir value in either state file becomes an EA root. Read or parse
        // errors are recorded as warnings.
        foreach(var state in new[]{Path.Combine(env.ProgramData,"Origin","local.xml"),Path.Combine(env.ProgramData,"EA Desktop","local.xml")}) if(File.Exists(state))try{foreach(var n in System.Xml.Linq.XDocument.Load(state).Descendants().Where(static n=>(string?)n.Attribute("key")=="DownloadInPlaceDir"))AddRoot("ea",(string?)n.Attribute("value"));}catch(Exception e) when(e is IOException or UnauthorizedAccessException or System.Xml.XmlException){warnings.Add("Configuración no válida: "+state);}
        // A .GamingRoot file that starts with "RGBX" and is longer than 8 bytes is read past its
        // eighth byte as UTF-16 text. Trailing nulls and leading slashes are trimmed, and the
        // result is combined with the drive to give an Xbox root.
        foreach(var drive in env.Drives) { AddRoot("xbox",Path.Combine(drive,"XboxGames")); var marker=Path.Combine(drive,".GamingRoot"); if(File.Exists(marker))try{var data=File.ReadAllBytes(marker); if(data.Length>8&&System.Text.Encoding.ASCII.GetString(data,0,4)=="RGBX")AddRoot("xbox",Path.Combine(drive,System.Text.Encoding.Unicode.GetString(data,8,data.Length-8).TrimEnd('\0').TrimStart('\\','/')));}catch(Exception e) when(e is IOException or UnauthorizedAccessException){warnings.Add("Sin acceso a "+marker);} }
        // Only these four stores are walked; Steam and Epic rely on their manifests alone.
        foreach(var source in new[]{"ea","ubisoft","gog","xbox"}) foreach(var root in roots[source].ToArray()) Walk(source,root);
        // Blank or invalid folders drop out through Normalize, and duplicates are removed ignoring
        // case.
        var selected=(folders??[]).Select(Normalize).OfType<string>().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        foreach(var folder in selected)
        { AddRoot("local",folder); if(Directory.Exists(folder))Walk("local",folder); else warnings.Add("Carpeta no disponible: "+folder); }
        // A saved entry is kept only if its game is still in the catalog, its evidence files still
        // exist, and no source has already found that game at that path. Kept entries are added as
        // local.
        foreach(var entry in saved??[]) {var game=games.FirstOrDefault(g=>g.Id==entry.GameId); if(game is not null && Evidence(game,entry.Path) && !results.Any(r=>r.GameId==entry.GameId&&r.Path.Equals(entry.Path,StringComparison.OrdinalIgnoreCase)))Add("local",entry.Path);}
        // For each game and path (ignoring case), entries from stores replace local ones, and
        // several store entries are all kept. If only local entries exist, the first one is kept.
        // For example, a folder found by both steam and local keeps only the steam entry.
        results=results.GroupBy(static i=>(i.GameId,i.Path.ToUpperInvariant())).SelectMany(static g=>g.Any(static i=>i.Source!="local")?g.Where(static i=>i.Source!="local"):g.Take(1)).ToList();
        // Game counts are distinct game ids per source. Warnings are capped at 30.
        return new([.. Sources.Select(s=>new PlatformDiscovery(s.Source,s.Name,detected.Contains(s.Source),[.. roots[s.Source]],installed[s.Source].Count,results.Where(i=>i.Source==s.Source).Select(i=>i.GameId).Distinct().Count()))],results.ToArray(),selected,[.. warnings.Take(30)]);
    }
    /// <summary>
    /// Trims spaces and quotes, expands environment variables, makes the path absolute and drops a
    /// trailing separator. Paths that cannot be resolved give null.
    /// </summary>
    internal static string? Normalize(string? value){try{return string.IsNullOrWhiteSpace(value) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(Environment.ExpandEnvironmentVariables(value.Trim().Trim('"'))));}catch(Exception e) when(e is ArgumentException or NotSupportedException or IOException){return null;}}
    /// <summary>
    /// Both files must exist: the executable named after ProcessName and VersionPath, each relative
    /// to the folder.
    /// </summary>
    internal static bool Evidence(GameProfile game,string path)=>File.Exists(Path.Combine(path,game.ProcessName+".exe"))&&File.Exists(Path.Combine(path,game.VersionPath));
}
public static class GameLauncher
{
    public static ProcessStartInfo StartInfo(GameProfile game,string source)
    {
        // The executable check applies to both sources, including Steam launches.
        if(game.InstallPath==null||!File.Exists(Path.Combine(game.InstallPath,game.ProcessName+".exe")))throw new InvalidOperationException("Localiza el ejecutable del juego en su configuración antes de jugar.");
        // Steam is launched through its URL only when the id is non-empty ASCII digits. A Steam
        // game without such an id, or any other source, throws ArgumentException.
        return source switch {"steam" when game.SteamId.Length > 0 && game.SteamId.All(char.IsAsciiDigit) => new("steam://rungameid/"+game.SteamId){UseShellExecute=true},"local"=>new(Path.Combine(game.InstallPath,game.ProcessName+".exe")){UseShellExecute=true,WorkingDirectory=game.InstallPath},_=>throw new ArgumentException("Origen del juego no disponible.")};
    }
    /// <summary>The game's process is ready only once it has a main window and its engine module
    /// (the game DLL or the embedded Mono runtime) is loaded.</summary>
    public static bool IsRuntimeReady(GameProfile game,Process process)
    {
        try
        {
            // Refresh clears the cached exit state, window handle and module data, so each poll
            // reads the current process.
            process.Refresh();
            if(process.HasExited||process.MainWindowHandle==0)return false;
            // This game is recognised by its DLL name. Every other game needs the Mono DLL loaded
            // from its own install folder, compared by full path.
            if(game.Id=="dying-light")return process.Modules.Cast<ProcessModule>().Any(m=>m.ModuleName.Equals("gamedll_x64_rwdi.dll",StringComparison.OrdinalIgnoreCase));
            var mono=Path.GetFullPath(Path.Combine(game.InstallPath!,"MonoBleedingEdge","EmbedRuntime","mono-2.0-bdwgc.dll"));
            return process.Modules.Cast<ProcessModule>().Any(m=>m.FileName.Equals(mono,StringComparison.OrdinalIgnoreCase));
        }
        catch(InvalidOperationException){return false;}
    }
    /// <summary>
    /// Without mods, any process that FindProcess returns counts as ready. With mods, polling waits
    /// up to 120 seconds for the engine module.
    /// </summary>
    public static Task<Process> StartOrAttach(GameProfile game,string source,bool withMods,Action<string> phase,CancellationToken token)
    {
        static void Launch(GameProfile game,string source)
        {
            // Launch runs only after game.FindProcess returned nothing, so a process with this
            // name here is one that lookup did not return. Starting a second copy is refused.
            var running=Process.GetProcessesByName(game.ProcessName);
            var alreadyRunning=running.Length!=0; foreach(var candidate in running)candidate.Dispose();
            if(alreadyRunning)throw new InvalidOperationException("El juego está abierto desde otra carpeta o con otros permisos. Revisa su configuración.");
            // The handle from Start is disposed right away; polling finds the process through find
            // instead.
            using var process=Process.Start(StartInfo(game,source));
        }
        return WaitForReady(game.FindProcess,p=>!withMods||IsRuntimeReady(game,p),()=>Launch(game,source),phase,TimeSpan.FromSeconds(120),token);
    }
    /// <summary>Launches the game when no process is found, then polls until the process is ready.
    /// Fails if the process disappears while loading or the timeout passes.</summary>
    public static async Task<Process> WaitForReady(Func<Process?> find,Func<Process,bool> ready,Action launch,
        Action<string> phase,TimeSpan timeout,CancellationToken token,TimeSpan? interval=null)
    {
        token.ThrowIfCancellationRequested(); var clock=Stopwatch.StartNew();
        // observed records whether a process has ever been seen. An existing handle is disposed,
        // because every poll gets a fresh one.
        var observed=false; var running=find();
        if(running==null){phase("opening");launch();}
        else {running.Dispose();observed=true;}
        phase("waiting");
        while(clock.Elapsed<timeout)
        {
            token.ThrowIfCancellationRequested(); var candidate=find();
            if(candidate!=null)
            { observed=true; try{ if(ready(candidate))return candidate; } catch {candidate.Dispose();throw;} candidate.Dispose(); }
            else if(observed)throw new InvalidOperationException("El juego se ha cerrado durante la carga. Puedes volver a pulsar Jugar.");
            // The default interval is 350 ms. The delay also ends early when the token is
            // cancelled.
            await Task.Delay(interval ?? TimeSpan.FromMilliseconds(350),token);
        }
        throw new TimeoutException("El juego no ha terminado de abrirse. Revisa Steam o su ventana y vuelve a pulsar Jugar.");
    }
}
