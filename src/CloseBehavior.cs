/*
 * Enums choosing window behavior on close and when a game launches.
 */
namespace Talrarix.Launcher;

public enum CloseBehavior { Quit, Minimize }

public enum OnGameLaunchBehavior { KeepOpen, MinimizeToTray, Hide }
