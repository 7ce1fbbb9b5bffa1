using System.Security.Cryptography;

namespace Hexa.Core;

public static class FileFingerprint
{
    /// <summary>Lowercase hex SHA-256 of the file's bytes.</summary>
    public static string Read(string path)
    {
        using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(SHA256.HashData(stream));
    }
}
