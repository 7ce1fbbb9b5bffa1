namespace Hexa.Core;

public static class Catalog
{
    /// <summary>One profile per directory/catalog/*.json, ordered by file name.</summary>
    public static GameProfile[] LoadAll(string directory) =>
        Directory.GetFiles(Path.Combine(directory, "catalog"), "*.json").Order(StringComparer.Ordinal)
            .Select(file => System.Text.Json.JsonSerializer.Deserialize<GameProfile>(File.ReadAllText(file), LocalStore.Json) ?? throw new InvalidDataException("Catálogo vacío: " + file))
            .ToArray();
}
