/*
 * Enums for how a game is installed, the running operation, and its phase.
 */
namespace Talrarix.Launcher.Services;

public enum InstallKind { None, Library, Adopted }
public enum GameOperation { None, Install, Update, Repair, Verify }
public enum GamePhase { Idle, Checking, Preparing, Downloading, Assembling, Verifying, Finalizing, Launching, Failed }
