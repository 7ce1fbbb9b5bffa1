/*
 * Keeps user preferences as indented camelCase JSON in settings.json inside one directory, holding
 * the loaded Preferences object in Data. The constructor loads and validates the file, or copies a
 * damaged file aside and starts from defaults. SelectGame and UpdatePreferences both build and
 * validate a candidate before changing Data, then call Save. The active game's settings live in
 * the top-level fields, and other games' settings are kept in Data.Games.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
namespace Hexa.Core;
public sealed record Notice(string Id,string Text,string Route,DateTimeOffset CreatedAt,bool Read);
public sealed class LocalStore {
public static readonly JsonSerializerOptions Json=new(){PropertyNamingPolicy=JsonNamingPolicy.CamelCase,PropertyNameCaseInsensitive=true,WriteIndented=true};
public string DirectoryPath {get;}
public Preferences Data {get;private set;}=new();
public string? RecoveryMessage {get;private set;}
/// <summary>
/// With no file, defaults are kept and SetupStarted is set, but nothing is written. Only
/// JsonException or ArgumentException from Validate triggers recovery, so I/O errors still
/// propagate. The backup name ends in a UTC timestamp to the millisecond, and File.Copy throws if
/// that name already exists.
/// </summary>
public LocalStore(string directory){DirectoryPath=Path.GetFullPath(directory);Directory.CreateDirectory(DirectoryPath);var path=Path.Combine(DirectoryPath,"settings.json");if(!File.Exists(path)){Data.SetupStarted=true;return;}try{Data=JsonSerializer.Deserialize<Preferences>(File.ReadAllText(path),Json)??throw new JsonException("Preferencias vacías.");Validate(Data);}catch(Exception ex) when(ex is JsonException or ArgumentException){var backup=path+".corrupt-"+DateTime.UtcNow.ToString("yyyyMMddHHmmssfff");File.Copy(path,backup);Data=new();RecoveryMessage="Se ha conservado una copia de los ajustes dañados. Hexa ha restaurado los valores iniciales.";}}
/// <summary>
/// Validating first means invalid Data is never written. Writing to .tmp and then moving it with
/// overwrite replaces settings.json in one step instead of leaving a half-written file.
/// </summary>
public void Save(){Validate(Data);var path=Path.Combine(DirectoryPath,"settings.json");var temp=path+".tmp";File.WriteAllText(temp,JsonSerializer.Serialize(Data,Json));File.Move(temp,path,true);}
/// <summary>
/// The switch is first checked on a deep copy made by a JSON round-trip, so an invalid stored
/// profile throws before Data changes. Only then is the outgoing game captured under its old id and
/// the incoming profile applied.
/// </summary>
public void SelectGame(string id){if(id is not ("repo" or "dying-light"))throw new ArgumentException("Juego desconocido.");if(Data.ActiveGameId==id)return;var current=GamePreferences.Capture(Data);var next=Data.Games.GetValueOrDefault(id)??new();var copy=JsonSerializer.Deserialize<Preferences>(JsonSerializer.Serialize(Data,Json),Json)!;next.Apply(copy);copy.ActiveGameId=id;Validate(copy);Data.Games[Data.ActiveGameId]=current;next.Apply(Data);Data.ActiveGameId=id;Save();}
public GamePreferences ForGame(string id)=>id==Data.ActiveGameId?GamePreferences.Capture(Data):Data.Games.GetValueOrDefault(id)??new();
/// <summary>
/// Each allowed key replaces the whole property in the JSON form of Data, and an unknown key throws
/// before any change. The merged result is validated before assignment.
/// </summary>
public void UpdatePreferences(JsonElement patch){var node=JsonNode.Parse(JsonSerializer.Serialize(Data,Json))!.AsObject();string[] allowed={"automaticUpdates","displayName","accent","backdrop","transparency","fontScale","reduceMotion","hotkeys","sound","notifications","overlay","overlayOpacity","favorite","follow","hidden","saveMods","activePreset","pinned","showGameArtwork","compactMods"};foreach(var property in patch.EnumerateObject()){if(!allowed.Contains(property.Name))throw new ArgumentException("Ajuste no permitido.");node[property.Name]=JsonNode.Parse(property.Value.GetRawText());}var updated=JsonSerializer.Deserialize<Preferences>(node,Json)!;Validate(updated);Data=updated;Save();}
/// <summary>
/// The ranges are: trimmed name 2–32, Transparency 35–100, FontScale 85–130, OverlayOpacity 40–100,
/// and map pins 0–1 on both axes. Preset ids must be unique and one must equal ActivePreset. Each
/// hotkey override holds up to 4 codes from 1 to 254.
/// </summary>
public static void Validate(Preferences d){if(d.DiscoveryFolders==null||d.DiscoveryFolders.Any(p=>string.IsNullOrWhiteSpace(p)||!Path.IsPathFullyQualified(p)))throw new ArgumentException("Carpetas de búsqueda no válidas.");if(d.ActiveGameId is not ("repo" or "dying-light")||d.Games==null||d.Games.Any(g=>g.Key is not ("repo" or "dying-light")||g.Value==null))throw new ArgumentException("Biblioteca local no válida.");if(d.GameSource is not ("steam" or "local")||d.TrainerChoice==null||!Regex.IsMatch(d.TrainerChoice,"^(auto|[0-9]+\\.[0-9]+\\.[0-9]+)$"))throw new ArgumentException("La configuración del juego no es válida.");if((d.DisplayName==null||d.DisplayName.Trim().Length<2||d.DisplayName.Trim().Length>32)||!Regex.IsMatch(d.Accent??"","^#[0-9a-fA-F]{6}$")||d.Backdrop is not ("aurora"or"ocean"or"sunset"or"forest"or"graphite")||!double.IsFinite(d.Transparency)||d.Transparency<35||d.Transparency>100||!double.IsFinite(d.FontScale)||d.FontScale<85||d.FontScale>130||!double.IsFinite(d.OverlayOpacity)||d.OverlayOpacity<40||d.OverlayOpacity>100||d.Presets==null||d.Presets.Count==0||d.Presets.Any(p=>p==null)||d.Presets.All(p=>p.Id!=d.ActivePreset)||d.Pinned==null||d.HotkeyOverrides==null||d.Sessions==null||d.Reports==null||d.Maps==null||d.Notices==null)throw new ArgumentException("Los ajustes no son válidos.");if(d.Presets.Any(p=>p==null||p.Id==null||p.Name==null||p.Values==null||p.Name.Length is<2or>40||p.Values.Values.Any(v=>!double.IsFinite(v)))||d.Presets.Select(p=>p.Id).Distinct().Count()!=d.Presets.Count||d.Reports.Any(r=>r==null||r.Title==null||r.Description==null||r.Replies==null)||d.Maps.Any(m=>m==null||m.Name==null||m.FileName==null||m.Pins==null||!Regex.IsMatch(m.FileName,"^[a-f0-9]{32}\\.(png|jpg|jpeg|webp)$")||m.Pins.Any(p=>p==null||p.Label==null||!double.IsFinite(p.X)||!double.IsFinite(p.Y)||p.X<0||p.X>1||p.Y<0||p.Y>1))||d.HotkeyOverrides.Values.Any(v=>v==null||v.Length>4||v.Any(k=>k<1||k>254)))throw new ArgumentException("Los datos locales no son válidos.");}
}
