using System.Diagnostics;

namespace Talrarix.Launcher.SelfUpdate;

/// <summary>
/// The helper scripts, generated rather than committed: a file in the .app would itself be
/// verified and replaced by the next update. The <see cref="ApplyPlan"/> values are spliced in as
/// literals, single-quoted for the shell and with percent signs doubled for cmd, where launch
/// arguments are also double-quoted; the Windows body gets CRLF line endings.
/// </summary>
public static class SelfUpdateScripts
{
    private static string Q(string s) => "'" + s.Replace("'", "'\\''") + "'";

    public static string Mac(ApplyPlan p)
    {
        string launch = p.LaunchCommand ?? ("/usr/bin/open \"$APP\"" + (p.LaunchArgs.Length > 0 ? " --args " + string.Join(' ', p.LaunchArgs.Select(Q)) : ""));
        return $$"""
#!/bin/sh
# TALRARIX GAMES launcher self-update: swap after quit, health check, rollback. Generated, do not edit.
PID={{p.Pid}}
APP={{Q(p.InstallRoot)}}
NEW={{Q(p.StagedPath)}}
OLD={{Q(p.InstallRoot + ".old-update")}}
FAILED_APP={{Q(p.InstallRoot + ".failed-update")}}
PENDING={{Q(p.PendingManifest)}}
INSTALLED={{Q(p.InstalledManifest)}}
STAGING={{Q(p.StagingRoot)}}
FLAG={{Q(p.Flag)}}
SWAP={{Q(p.SwapFile)}}
STAGED={{Q(p.StagedFile)}}
FAILED_FILE={{Q(p.FailedFile)}}
LOG={{Q(p.LogFile)}}
FROM={{Q(p.FromVersion)}}
TO={{Q(p.ToVersion)}}
log() { printf '%s %s\n' "$(date -u +%Y-%m-%dT%H:%M:%SZ)" "$*" >> "$LOG"; }
failed() { printf '{"version":"%s","reason":"%s","utc":"%s"}\n' "$TO" "$1" "$(date -u +%Y-%m-%dT%H:%M:%SZ)" > "$FAILED_FILE"; }
launch() {
  {{launch}}
}

log "helper started: $FROM -> $TO (waiting for pid $PID)"
i=0
while kill -0 "$PID" 2>/dev/null; do
  i=$((i+1))
  if [ "$i" -gt {{p.ExitWaitSeconds * 10}} ]; then log "the launcher did not quit: update postponed"; exit 1; fi
  sleep 0.1
done
if [ ! -d "$NEW" ]; then log "staged launcher missing: nothing to do"; rm -f "$SWAP" "$STAGED"; launch; exit 1; fi
rm -rf "$OLD" "$FAILED_APP"
HAD_OLD=0
if [ -d "$APP" ]; then
  if ! mv "$APP" "$OLD" 2>>"$LOG"; then log "cannot move the installed launcher aside: update refused"; failed swap_denied; rm -f "$SWAP" "$STAGED"; launch; exit 1; fi
  HAD_OLD=1
fi
if ! mv "$NEW" "$APP" 2>>"$LOG"; then
  log "cannot move the new launcher in: rollback"
  rm -rf "$APP"
  if [ "$HAD_OLD" = 1 ]; then mv "$OLD" "$APP"; fi
  failed swap_failed; rm -f "$SWAP" "$STAGED"
  if [ "$HAD_OLD" = 1 ]; then launch; fi
  exit 1
fi
/usr/bin/xattr -dr com.apple.quarantine "$APP" 2>/dev/null || true
rm -f "$FLAG"
log "swapped, starting the new launcher"
launch
i=0
while [ ! -f "$FLAG" ]; do
  i=$((i+1))
  if [ "$i" -gt {{p.HealthWaitSeconds * 10}} ]; then break; fi
  sleep 0.1
done
if [ -f "$FLAG" ]; then
  mv -f "$PENDING" "$INSTALLED" 2>/dev/null
  rm -rf "$OLD" "$STAGING"; rm -f "$SWAP" "$STAGED"
  log "update $TO is healthy"
  exit 0
fi
log "the new launcher did not report healthy in {{p.HealthWaitSeconds}} s: rolling back"
pkill -f -- "$APP/Contents/MacOS/" 2>/dev/null
sleep 1
rm -rf "$FAILED_APP"
mv "$APP" "$FAILED_APP" 2>>"$LOG"
if [ "$HAD_OLD" = 1 ]; then
  if mv "$OLD" "$APP" 2>>"$LOG"; then log "previous launcher restored"; else log "ROLLBACK FAILED: the previous launcher is in $OLD"; fi
fi
failed unhealthy
rm -rf "$FAILED_APP" "$STAGING"; rm -f "$SWAP" "$STAGED" "$PENDING"
if [ "$HAD_OLD" = 1 ]; then launch; fi
exit 1

""";
    }

    static string Cmd(string s) => s.Replace("%", "%%");

    public static string Windows(ApplyPlan p)
    {
        string args = string.Join(' ', p.LaunchArgs.Select(a => "\"" + Cmd(a) + "\""));
        string launch = ("start \"\" \"%APP%\\" + p.ExecutableName + "\" " + args).TrimEnd();
        return $$"""
@echo off
rem TALRARIX GAMES launcher self-update: swap after quit, health check, rollback. Generated, do not edit.
setlocal EnableExtensions EnableDelayedExpansion
set "PID={{p.Pid}}"
set "APP={{Cmd(p.InstallRoot.TrimEnd('\\', '/'))}}"
set "NEW={{Cmd(p.StagedPath.TrimEnd('\\', '/'))}}"
set "OLD={{Cmd(p.InstallRoot.TrimEnd('\\', '/'))}}.old-update"
set "FAILEDAPP={{Cmd(p.InstallRoot.TrimEnd('\\', '/'))}}.failed-update"
set "PENDING={{Cmd(p.PendingManifest)}}"
set "INSTALLED={{Cmd(p.InstalledManifest)}}"
set "STAGING={{Cmd(p.StagingRoot)}}"
set "FLAG={{Cmd(p.Flag)}}"
set "SWAP={{Cmd(p.SwapFile)}}"
set "STAGED={{Cmd(p.StagedFile)}}"
set "FAILEDFILE={{Cmd(p.FailedFile)}}"
set "LOG={{Cmd(p.LogFile)}}"
set "FROM={{p.FromVersion}}"
set "TO={{p.ToVersion}}"
call :log helper started %FROM% to %TO%
set /a n=0
:waitexit
tasklist /FI "PID eq %PID%" /FI "IMAGENAME eq {{p.ExecutableName}}" /NH 2>nul | find /I "{{p.ExecutableName}}" >nul
if errorlevel 1 goto exited
set /a n+=1
if !n! GTR {{p.ExitWaitSeconds}} ( call :log the launcher did not quit: update postponed & exit /b 1 )
ping -n 2 127.0.0.1 >nul
goto waitexit
:exited
if not exist "%NEW%\{{p.ExecutableName}}" ( call :log staged launcher missing & del /q "%SWAP%" "%STAGED%" 2>nul & goto launchold )
if exist "%OLD%" rd /s /q "%OLD%" 2>nul
if exist "%FAILEDAPP%" rd /s /q "%FAILEDAPP%" 2>nul
set /a n=0
:movefirst
move "%APP%" "%OLD%" >nul 2>>"%LOG%"
if not errorlevel 1 goto movedaside
set /a n+=1
if !n! GTR 15 ( call :log cannot move the installed launcher aside: update refused & call :failed swap_denied & del /q "%SWAP%" "%STAGED%" 2>nul & goto launchold )
ping -n 2 127.0.0.1 >nul
goto movefirst
:movedaside
move "%NEW%" "%APP%" >nul 2>>"%LOG%"
if errorlevel 1 (
  call :log cannot move the new launcher in: rollback
  if exist "%APP%" rd /s /q "%APP%" 2>nul
  move "%OLD%" "%APP%" >nul 2>>"%LOG%"
  call :failed swap_failed
  del /q "%SWAP%" "%STAGED%" 2>nul
  goto launchold
)
if exist "%FLAG%" del /q "%FLAG%" 2>nul
call :log swapped, starting the new launcher
{{launch}}
set /a n=0
:waithealth
if exist "%FLAG%" goto healthy
set /a n+=1
if !n! GTR {{p.HealthWaitSeconds}} goto rollback
ping -n 2 127.0.0.1 >nul
goto waithealth
:healthy
move /y "%PENDING%" "%INSTALLED%" >nul 2>nul
set /a n=0
:cleanold
if exist "%OLD%" rd /s /q "%OLD%" 2>nul
if exist "%OLD%" ( set /a n+=1 & if !n! LSS 10 ( ping -n 2 127.0.0.1 >nul & goto cleanold ) )
if exist "%STAGING%" rd /s /q "%STAGING%" 2>nul
del /q "%SWAP%" "%STAGED%" 2>nul
call :log update %TO% is healthy
exit /b 0
:rollback
call :log the new launcher did not report healthy in {{p.HealthWaitSeconds}} s: rolling back
taskkill /F /IM {{p.ExecutableName}} >nul 2>nul
ping -n 3 127.0.0.1 >nul
set /a n=0
:dropnew
if exist "%APP%" rd /s /q "%APP%" 2>nul
if exist "%APP%" ( set /a n+=1 & if !n! LSS 15 ( ping -n 2 127.0.0.1 >nul & goto dropnew ) )
move "%OLD%" "%APP%" >nul 2>>"%LOG%"
if errorlevel 1 ( call :log ROLLBACK FAILED: the previous launcher is in "%OLD%" ) else ( call :log previous launcher restored )
call :failed unhealthy
if exist "%STAGING%" rd /s /q "%STAGING%" 2>nul
del /q "%SWAP%" "%STAGED%" "%PENDING%" 2>nul
:launchold
{{launch}}
exit /b 1
:log
>>"%LOG%" echo %DATE% %TIME% %*
exit /b 0
:failed
echo {"version":"%TO%","reason":"%~1","utc":"%DATE% %TIME%"}>"%FAILEDFILE%"
exit /b 0

""".Replace("\r\n", "\n").Replace("\n", "\r\n");
    }

    /// <summary>
    /// Starts the helper, which the caller then exits. Windows runs it under cmd, macOS in a
    /// backgrounded shell; a spawn error means the helper never ran, and the caller says so
    /// rather than promising a restart that will not come.
    /// </summary>
    public static bool Spawn(string os, string scriptPath)
    {
        try
        {
            var psi = os == "windows"
                ? new ProcessStartInfo("cmd.exe") { UseShellExecute = false, CreateNoWindow = true }
                : new ProcessStartInfo("/bin/sh") { UseShellExecute = false, CreateNoWindow = true };
            if (os == "windows") { psi.ArgumentList.Add("/d"); psi.ArgumentList.Add("/c"); psi.ArgumentList.Add(scriptPath); }
            else { psi.ArgumentList.Add("-c"); psi.ArgumentList.Add("nohup /bin/sh \"$0\" >/dev/null 2>&1 &"); psi.ArgumentList.Add(scriptPath); }
            using var p = Process.Start(psi);
            return p is not null;
        }
        catch (Exception e)
        {
            Log.Warn("self-update: helper did not start: " + e.GetType().Name);
            return false;
        }
    }
}
