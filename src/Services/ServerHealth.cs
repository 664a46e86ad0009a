namespace Talrarix.Launcher.Services;

/// <summary>
/// Unknown is the first value and so the default before any status check.
/// </summary>
public enum ServerHealth { Unknown, Online, Degraded, Offline, Maintenance }
