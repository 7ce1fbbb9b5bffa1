/*
 * ValidateBundle should accept a runtime folder only when the trainer matches the profile's hash
 * and the loader is present.
 */
namespace Hexa.Core.Tests;

public class RuntimeLoaderTests
{
    [Fact]
    public void ValidateBundleNeedsTheCatalogTrainerAndItsLoader()
    {
        using var temp = new Temp();
        var game = Temp.Game("repo");
        var trainer = temp.Write("runtime/Hexa.Repo.dll", "trainer");
        var loader = temp.Write("runtime/Hexa.Loader.dll", "loader");
        game.Hash = FileFingerprint.Read(trainer);
        RuntimeLoader.ValidateBundle(temp.Root, game);
        // Changed trainer content no longer matches the stored fingerprint.
        File.WriteAllText(trainer, "other trainer");
        Assert.Throws<InvalidDataException>(() => RuntimeLoader.ValidateBundle(temp.Root, game));
        game.Hash = FileFingerprint.Read(trainer);
        // The hash matches again, so only the missing loader can cause the failure.
        File.Delete(loader);
        Assert.Throws<InvalidDataException>(() => RuntimeLoader.ValidateBundle(temp.Root, game));
    }
}
