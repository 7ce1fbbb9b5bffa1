using System.Collections.Concurrent;
using System.Diagnostics;

namespace Hexa.Core.Tests;

/// <summary>Runs the real OwnTrainerSession against the R.E.P.O. stand-in (stubs/RepoGame).</summary>
public sealed class OwnTrainerSessionTests : IDisposable
{
    readonly Temp temp = new();
    readonly GameProfile game = Temp.Game("repo");
    readonly string endpoints;
    readonly Process standIn;

    public OwnTrainerSessionTests()
    {
        // Lay out an install folder: the stand-in's build output, REPO.exe and the version file.
        var output = AppContext.BaseDirectory.Replace(Path.Combine("tests", "Hexa.Core.Tests"), Path.Combine("stubs", "RepoGame"));
        foreach (var file in Directory.GetFiles(output)) File.Copy(file, Path.Combine(temp.Root, Path.GetFileName(file)));
        if (!File.Exists(Path.Combine(temp.Root, "REPO.exe"))) temp.Write("REPO.exe");
        temp.Write(game.VersionPath, "build 1");
        Assert.Single(GameDiscovery.Scan([game], new DiscoveryEnvironment(), saved: [new("repo", "local", temp.Root)]).Installations);
        game.InstallPath = temp.Root;
        endpoints = Path.Combine(temp.Root, "endpoints");
        standIn = Process.Start(Path.Combine(temp.Root, OperatingSystem.IsWindows() ? "REPO.exe" : "REPO"), [endpoints, game.TrainerVersion]);
        var endpoint = Path.Combine(endpoints, standIn.Id + ".endpoint");
        for (var clock = Stopwatch.StartNew(); !(File.Exists(endpoint) && File.ReadAllLines(endpoint).Length == 6); Thread.Sleep(50))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(20), "The stand-in wrote no endpoint.");
        // On Linux each .NET process estimates the boot time once, so two processes read one start
        // time up to about a millisecond apart (Windows reads it exactly). The stand-in's line must
        // be that close; it is then set to this process's reading, which the session makes too.
        var lines = File.ReadAllLines(endpoint);
        var started = standIn.StartTime.ToUniversalTime().Ticks;
        Assert.True(Math.Abs(long.Parse(lines[5]) - started) < TimeSpan.TicksPerSecond);
        lines[5] = started.ToString(System.Globalization.CultureInfo.InvariantCulture);
        File.WriteAllLines(endpoint, lines);
    }

    OwnTrainerSession Session() => new(game, endpoints, null, game.CurrentGameHash);

    [Fact]
    public async Task SessionConnectsSetsResetsTogglesAndDisconnects()
    {
        await using var session = Session();
        var changes = new ConcurrentQueue<(string, double)>();
        session.ValueChanged += (target, value) => changes.Enqueue((target, value));
        await session.ConnectAsync();
        Assert.Equal((true, standIn.Id), (session.IsReady, session.ProcessId));
        await session.SetValueAsync("godMode", 1);
        await session.SetValueAsync("moveSpeed", 2.5);
        // SetValueAsync reports each value once; the heartbeat's STATE reports it again.
        for (var clock = Stopwatch.StartNew(); changes.Count < 4; await Task.Delay(50))
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(5), "No STATE came back.");
        Assert.Equal(new[] { ("godMode", 1d), ("godMode", 1d), ("moveSpeed", 2.5), ("moveSpeed", 2.5) }, changes.Order());
        await session.ResetValuesAsync();
        Assert.True(await session.ToggleOverlayAsync());
        Assert.True(session.OverlayVisible);
        await session.DisconnectAsync();
        Assert.False(session.IsReady);
        Assert.True(standIn.WaitForExit(5000));
    }

    [Fact]
    public async Task StaleEndpointAndInvalidValuesAreRefused()
    {
        var endpoint = Path.Combine(endpoints, standIn.Id + ".endpoint");
        var lines = File.ReadAllLines(endpoint);
        foreach (var (index, stale) in new[] { (5, "1"), (1, "0.0.1") })
        {
            File.WriteAllLines(endpoint, lines.Select((line, i) => i == index ? stale : line));
            await Assert.ThrowsAsync<InvalidDataException>(() => Session().ConnectAsync());
        }
        File.WriteAllLines(endpoint, lines);
        await using var session = Session();
        var disconnected = false;
        session.Disconnected += () => disconnected = true;
        await session.ConnectAsync();
        await Assert.ThrowsAsync<ArgumentException>(() => session.SetValueAsync("moveSpeed", 99));
        await session.SetValueAsync("godMode", 1);
        // Had 99 reached the stand-in, the next STATE would fail validation and disconnect.
        await Task.Delay(1500);
        Assert.Equal((true, false), (session.IsReady, disconnected));
    }

    public void Dispose()
    {
        if (!standIn.HasExited) standIn.Kill();
        standIn.WaitForExit();
        standIn.Dispose();
        temp.Dispose();
    }
}
