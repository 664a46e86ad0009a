/*
 * States of the launcher's own update process, Idle being the default.
 */
namespace Talrarix.Launcher.SelfUpdate;

public enum SelfUpdateState { Idle, Checking, UpdateAvailable, Downloading, Ready, Applying, Unavailable }
