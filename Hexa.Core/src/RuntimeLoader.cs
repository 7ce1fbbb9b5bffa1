using System.Diagnostics;

namespace Hexa.Core;

/// <summary>Puts the R.E.P.O. trainer (runtime/Hexa.Repo.dll, through its native runtime/Hexa.Loader.dll) into the running game.</summary>
public static class RuntimeLoader
{
    /// <summary>The trainer writes this file once it listens; OwnTrainerSession reads the same folder.</summary>
    public static bool HasEndpoint(GameProfile game, Process process) =>
        File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hexa", game.Id, process.Id + ".endpoint"));

    public static void ValidateBundle(string root, GameProfile game)
    {
        var trainer = Path.Combine(root, "runtime", "Hexa.Repo.dll");
        if (!File.Exists(trainer) || FileFingerprint.Read(trainer) != game.Hash)
            throw new InvalidDataException("El trainer del paquete no corresponde al catálogo de Hexa.");
        if (!File.Exists(Path.Combine(root, "runtime", "Hexa.Loader.dll")))
            throw new InvalidDataException("Falta el cargador del trainer en el paquete.");
    }

    public static async Task EnsureLoaded(GameProfile game, string root, CancellationToken token, string? approvedGameHash)
    {
        game.ValidateGameVersion(approvedGameHash);
        using var process = game.FindProcess() ?? throw new InvalidOperationException("Abre el juego manualmente antes de conectar.");
        if (HasEndpoint(game, process)) return;
        ValidateBundle(root, game);
        if (!GameLauncher.IsRuntimeReady(game, process)) throw new GameNotReadyException("El juego todavía está cargando. Espera a que llegue al menú.");
        var loader = Path.Combine(root, "runtime", "Hexa.Loader.dll");
        var trainer = System.Text.Encoding.Unicode.GetBytes(Path.GetFullPath(Path.Combine(root, "runtime", "Hexa.Repo.dll")) + "\0");
        var status = await Task.Run(() =>
        {
            using var remote = new RemoteProcess(process.Id);
            remote.Load(loader);
            return remote.Invoke(loader, "HexaLoadRuntime", trainer);
        }, token);
        if (status != 0) throw new GameRestartRequiredException("No se pudo cargar el trainer en esta partida (código " + status + "). Cierra el juego y vuelve a pulsar Jugar.");
        // The trainer writes its endpoint once it listens; it gets up to 10 s.
        for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(10); await Task.Delay(250, token))
            if (HasEndpoint(game, process)) return;
        throw new GameNotReadyException("El trainer todavía no ha confirmado su carga.");
    }
}
