/*
 * Checks GameLauncher's two entry points: WaitForReady, which polls a process finder and a
 * readiness test each tick, and StartInfo, which builds the start info for a game by its source.
 */
using System.Diagnostics;

namespace Hexa.Core.Tests;

public class LauncherTests
{
    /// <summary>
    /// A short poll interval keeps the timed cases quick.
    /// </summary>
    static readonly TimeSpan Tick = TimeSpan.FromMilliseconds(10);

    [Fact]
    public async Task WaitForReadyReturnsTheReadyProcessAndFailsWhenItClosesOrNeverComes()
    {
        var phases = new List<string>();
        var launched = 0;
        // The current process acts as a game already running and ready, so nothing is launched and
        // only the waiting phase is reported.
        using var ready = await GameLauncher.WaitForReady(Process.GetCurrentProcess, _ => true, () => launched++, phases.Add, TimeSpan.FromSeconds(5), default, Tick);
        Assert.Equal(Environment.ProcessId, ready.Id);
        Assert.Equal(0, launched);
        Assert.Equal(["waiting"], phases);

        var seen = 0;
        // The process is found twice, then gone, and is never ready, so its closing fails with
        // InvalidOperationException and still nothing is launched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => GameLauncher.WaitForReady(() => seen++ < 2 ? Process.GetCurrentProcess() : null, _ => false, () => launched++, _ => { }, TimeSpan.FromSeconds(5), default, Tick));
        Assert.Equal(0, launched);

        phases.Clear();
        // The process is never found, so there is one launch, opening then waiting, then a timeout
        // after 100 ms.
        await Assert.ThrowsAsync<TimeoutException>(() => GameLauncher.WaitForReady(() => null, _ => true, () => launched++, phases.Add, TimeSpan.FromMilliseconds(100), default, Tick));
        Assert.Equal(1, launched);
        Assert.Equal(["opening", "waiting"], phases);
    }

    [Fact]
    public void StartInfoUsesSteamOrTheLocalExecutable()
    {
        using var temp = new Temp();
        var game = Temp.Game("dying-light");
        // With no executable or install path, even the Steam source is refused.
        Assert.Throws<InvalidOperationException>(() => GameLauncher.StartInfo(game, "steam"));
        var executable = temp.Write(game.ProcessName + ".exe");
        game.InstallPath = temp.Root;
        var steam = GameLauncher.StartInfo(game, "steam");
        Assert.Equal(("steam://rungameid/239140", true), (steam.FileName, steam.UseShellExecute));
        var local = GameLauncher.StartInfo(game, "local");
        Assert.Equal((executable, temp.Root), (local.FileName, local.WorkingDirectory));
        // An unknown source name is an argument error.
        Assert.Throws<ArgumentException>(() => GameLauncher.StartInfo(game, "epic"));
    }
}
