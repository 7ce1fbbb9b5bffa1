namespace Hexa.Core.Tests;

/// <summary>A temporary folder for one test, removed afterwards.</summary>
sealed class Temp : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("hexa-test-").FullName;

    /// <summary>Writes a file under Root, creating its folders, and returns its full path.</summary>
    public string Write(string relative, string content = "x")
    {
        var path = Path.Combine(Root, relative);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public static GameProfile Game(string id) => Catalog.LoadAll(AppContext.BaseDirectory).Single(g => g.Id == id);

    public void Dispose() { try { Directory.Delete(Root, true); } catch (IOException) { } }
}
