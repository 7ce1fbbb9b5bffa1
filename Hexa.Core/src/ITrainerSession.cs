namespace Hexa.Core;

/// <summary>What the engine drives: a trainer connected to a running game.</summary>
public interface ITrainerSession : IAsyncDisposable
{
    bool IsReady { get; }
    int ProcessId { get; }
    event Action<string>? Message;
    event Action<string, double>? ValueChanged;
    event Action? Disconnected;
    Task ConnectAsync(CancellationToken token = default);
    Task<uint> SetValueAsync(string variable, double value, CancellationToken token = default);
    Task DisconnectAsync();
}
