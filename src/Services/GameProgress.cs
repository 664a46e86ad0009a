/*
 * Plain data carriers for the progress of a game transfer and for the reason a game operation
 * failed.
 */
namespace Talrarix.Launcher.Services;

public sealed class TransferProgress
{
    public GameOperation Operation { get; init; }
    public GamePhase Phase { get; init; }
    public long Downloaded { get; init; }
    public long Total { get; init; }
    public double Speed { get; init; }
    public TimeSpan? Eta { get; init; }
    public bool Paused { get; init; }
    public long InstallBytes { get; init; }
    public long ReusedBytes { get; init; }
    public double Fraction { get; init; }
}

public sealed class GameFailure
{
    /// <summary>
    /// Defaults to "unknown" when no code is set.
    /// </summary>
    public string Code { get; init; } = "unknown";
    public long NeededBytes { get; init; }
}
