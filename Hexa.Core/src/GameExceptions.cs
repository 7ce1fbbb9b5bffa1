namespace Hexa.Core;
/// <summary>Impide trainers mientras la instancia del juego no sea la preparada por Hexa.</summary>
public sealed class GameNotReadyException : InvalidOperationException
{
    /// <summary>
    /// Derives from InvalidOperationException, so existing catches for that type also handle it.
    /// </summary>
    public GameNotReadyException(string message) : base(message) { }
}
/// <summary>Se lanza cuando el estado del juego exige reiniciarlo.</summary>
public sealed class GameRestartRequiredException : InvalidOperationException
{
    public GameRestartRequiredException(string message) : base(message) { }
}
