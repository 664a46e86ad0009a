/*
 * Presence states; Offline, as the first member, is the default value.
 */
namespace Talrarix.Launcher.Services;

public enum Presence { Offline, Online, Searching, InRoom, InMatch }
