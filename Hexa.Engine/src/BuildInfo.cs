namespace Hexa.Engine;

static class BuildInfo
{
    /// <summary>The engine assembly's version, as the project file sets it.</summary>
    public static string Version { get; } = typeof(BuildInfo).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
