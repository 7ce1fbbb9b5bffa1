/*
 * Runs the engine process. It picks a data directory, LocalAppData\Hexa or the one given by
 * --data-dir, and holds a per-directory mutex so one directory has one instance. On WPF startup it
 * builds EngineHost and forwards its events to stdout. Stdin and stdout carry newline-delimited
 * JSON. Each request line holds an id, protocol 2, a command and args, runs on the dispatcher, and
 * is answered with a result or an error under the same id. When stdin ends or fails, the host and
 * application shut down.
 */
using System.Text;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Hexa.Core;

namespace Hexa.Engine;
static class Program
{
    /// <summary>
    /// Starts from LocalStore's JSON options but without indentation, so each message stays on one
    /// line.
    /// </summary>
    private static readonly JsonSerializerOptions Wire = new(LocalStore.Json) { WriteIndented = false };
    private static readonly object OutputLock = new();

    [STAThread]
    static void Main(string[] args)
    {
        Console.InputEncoding = Encoding.UTF8;
        Console.OutputEncoding = new UTF8Encoding(false);
        // With OnExplicitShutdown the app keeps running without windows until Shutdown is called.
        var app = new Application { ShutdownMode = ShutdownMode.OnExplicitShutdown };
        var directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Hexa");
        // --data-dir is used only when a value follows it.
        var dataDirectoryIndex = Array.IndexOf(args, "--data-dir");
        if (dataDirectoryIndex >= 0 && dataDirectoryIndex + 1 < args.Length) directory = Path.GetFullPath(args[dataDirectoryIndex + 1]);
        Directory.CreateDirectory(directory);
        // Distinct data directories may run together, while two instances for one
        // directory are rejected.
        var identity = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(directory.ToUpperInvariant()))).Substring(0, 24);
        // Upper-casing the path before hashing maps paths that differ only in case to the same
        // mutex. The Local\ prefix scopes the mutex to the session, and using holds it until Main
        // returns.
        using var single = new Mutex(true, @"Local\Hexa-" + identity, out var owner);
        if (!owner) { Console.Error.WriteLine("Hexa ya está usando esta carpeta de datos."); Environment.ExitCode = 1; return; }
        // Dispatcher exceptions are logged and marked handled, so the process keeps running.
        app.DispatcherUnhandledException += (_, e) => { Console.Error.WriteLine(e.Exception); e.Handled = true; };
        app.Startup += async (_, _) =>
        {
            try
            {
                var settingsPath = Path.Combine(directory, "settings.json");
                var migrationMarker = Path.Combine(directory, "v2-migration-complete");
                // Settings are copied once before the host first runs, and a backup that already
                // exists is left as is.
                if (File.Exists(settingsPath) && !File.Exists(migrationMarker))
                {
                    var backup = Path.Combine(directory, "settings.before-v2.json");
                    if (!File.Exists(backup)) File.Copy(settingsPath, backup);
                }
                var host = new EngineHost(new LocalStore(directory), args);
                host.Event += Send;
                await host.StartAsync();
                // The marker is written only after the host starts successfully.
                File.WriteAllText(migrationMarker, "2\n");
                Send(new { kind = "ready", protocol = 2 });
                _ = Task.Run(() => ReadRequests(app, host));
            }
            catch (Exception ex) { Console.Error.WriteLine(ex); app.Shutdown(1); }
        };
        app.Run();
    }

    private static void Send(object message)
    {
        // The lock stops concurrent senders from interleaving their lines.
        lock (OutputLock) { Console.Out.WriteLine(JsonSerializer.Serialize(message, Wire)); Console.Out.Flush(); }
    }

    private static async Task ReadRequests(Application app, EngineHost host)
    {
        using var input = Console.OpenStandardInput();
        using var reader = new StreamReader(input, Encoding.UTF8);
        // pending counts requests that have been dispatched but not yet answered.
        var frame = new StringBuilder(); var buffer = new char[4096]; int read; var pending = 0;
        try
        {
            while ((read = await reader.ReadAsync(buffer)) > 0)
            {
                for (int i = 0; i < read; i++)
                {
                    // A line over 250,000 characters throws, which ends the read loop and shuts
                    // the engine down.
                    if (buffer[i] != '\n') { if (frame.Length >= 250_000) throw new InvalidDataException("Solicitud demasiado grande."); frame.Append(buffer[i]); continue; }
                    var line = frame.ToString(); frame.Clear();
                    // The 65th unanswered request throws and ends the loop the same way.
                    if (Interlocked.Increment(ref pending) > 64) throw new InvalidDataException("Demasiadas solicitudes pendientes.");
                    _ = app.Dispatcher.InvokeAsync(async () =>
                    {
                        string? id = null;
                        try
                        {
                            using var document = JsonDocument.Parse(line);
                            id = document.RootElement.GetProperty("id").GetString();
                            // The id is read first, so errors reported after this point carry it.
                            if (id is null || id.Length > 64 || document.RootElement.GetProperty("protocol").GetInt32() != 2) throw new InvalidDataException("Protocolo incompatible.");
                            var command = document.RootElement.GetProperty("command").GetString();
                            // The shutdown reply is sent before Shutdown so the caller receives
                            // it.
                            if (command == "shutdown") { await host.ShutdownAsync(); Send(new { id, result = true }); app.Shutdown(); return; }
                            var result = await host.ExecuteAsync(command!, document.RootElement.GetProperty("args"));
                            Send(new { id, result });
                        }
                        catch (Exception ex) { Send(new { id, error = ex.Message }); }
                        finally { Interlocked.Decrement(ref pending); }
                    });
                }
            }
        }
        catch (Exception ex) { Console.Error.WriteLine(ex.Message); }
        finally { await app.Dispatcher.InvokeAsync(async () => { await host.ShutdownAsync(); app.Shutdown(); }).Task; }
    }
}
