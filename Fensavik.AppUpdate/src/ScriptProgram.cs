/*
 * Writes a pair of platform-specific scripts into a job folder: an install script that copies the
 * job's snapshot into a fresh stage, waits for a commit marker and then for the parent process to
 * exit, and then swaps the application directory with the stage; and a supervisor that waits for
 * the install script to finish and, on success, runs the restart command. The two scripts and the
 * caller coordinate only through marker files in the job folder (ready, commit, cancel, ack,
 * failed, success, finished). The phase, state and result JSON files they copy must already be in
 * the job folder.
 */
using System.Text;

namespace Fensavik;

/// <summary>Writes the synchronous mutation and asynchronous supervisor programs in the update directory.</summary>
internal static class ScriptProgram
{
  public static void Write(
    string directory,
    InstallationPaths paths,
    ScriptJob job,
    InstallationOptions options,
    RestartOptions? restart)
  {
    // Each wait loop sleeps about one second per pass, so these are poll counts: seconds are
    // rounded up and clamped to 1..86400, e.g. 2.5 s gives 3 and zero gives 1.
    var startupTimeout = (int)Math.Clamp(Math.Ceiling(options.ScriptStartupTimeout.TotalSeconds), 1, TimeSpan.SecondsPerDay);
    var parentTimeout = (int)Math.Clamp(Math.Ceiling(options.ParentExitTimeout.TotalSeconds), 1, TimeSpan.SecondsPerDay);
    var stage = paths.Stage(job.Id);
    var backup = paths.Backup(job.Id);
    // The lease is created with a plain mkdir, which fails if it already exists, so a second
    // script stops before it touches the stage or the application.
    var lease = Path.Combine(paths.StateDirectory, "active-script");
    if (restart is not null && (!Path.IsPathFullyQualified(restart.ExecutablePath)
                                || !Path.IsPathFullyQualified(restart.WorkingDirectory)))
    {
      throw new ArgumentException("Restart paths must be absolute.");
    }
    string install;
    string supervisor;
    string extension;
    if (OperatingSystem.IsWindows())
    {
      // Each value goes into a fully quoted set "NAME=value" line, so spaces and & stay literal;
      // CmdLiteral has already doubled any % sign.
      var assignments = string.Join("\r\n", new Dictionary<string, string>
      {
        ["JOB"] = directory,
        ["APP"] = paths.DirectoryPath,
        ["STATE"] = paths.StateDirectory,
        ["STAGE"] = stage,
        ["BACKUP"] = backup,
        ["LEASE"] = lease
      }.Select(static pair => "set \"" + pair.Key + "=" + CmdLiteral(pair.Value) + "\""));
      // Pre-existing journal, stage or backup aborts the install. A robocopy exit code of 8 or
      // more means failure. Pinging localhost twice gives a one-second delay. The parent counts as
      // gone once the tasklist CSV output no longer contains its quoted PID field. Each journal
      // and state update is copied to a .tmp file and then moved over the target, so a reader sees
      // either the old file or the new one. The replace steps follow the same order as the
      // in-process apply: switching, moving the tree to the backup, moving the stage in, new
      // state, committed.
      install =
$"""
@echo off
setlocal DisableDelayedExpansion
chcp 65001 >nul
{assignments}
cd /d "%JOB%"
if not exist "%STATE%" mkdir "%STATE%" || goto fail
mkdir "%LEASE%" 2>nul || goto fail
type nul > "%LEASE%\{job.Id}"
if exist "%STATE%\transaction.json" goto abort
if exist "%STAGE%" goto abort
if exist "%BACKUP%" goto abort
mkdir "%STAGE%" || goto abort
type nul > "%JOB%\stage-owned"
"%SystemRoot%\System32\robocopy.exe" "%JOB%\snapshot" "%STAGE%" /e /copy:DAT /dcopy:DAT /r:0 /w:0 > "%JOB%\copy.log" 2>&1
if errorlevel 8 goto abort
type nul > "%JOB%\ready"
set /a LEFT={startupTimeout}
:authorization
if exist "%JOB%\cancel" goto abort
if exist "%JOB%\commit" goto accepted
set /a LEFT-=1
if %LEFT% LEQ 0 goto abort
"%SystemRoot%\System32\ping.exe" 127.0.0.1 -n 2 >nul
goto authorization
:accepted
copy /b /y "%JOB%\owner-source.json" "%LEASE%\owner.json" >nul || goto abort
type nul > "%JOB%\ack"
set /a LEFT={parentTimeout}
:parent
if exist "%JOB%\cancel" goto abort
"%SystemRoot%\System32\tasklist.exe" /fi "PID eq {job.ParentId}" /nh /fo csv > "%JOB%\parent.txt" 2>nul
if errorlevel 1 goto abort
"%SystemRoot%\System32\findstr.exe" /c:",\"{job.ParentId}\"," "%JOB%\parent.txt" >nul
if errorlevel 1 goto replace
set /a LEFT-=1
if %LEFT% LEQ 0 goto abort
"%SystemRoot%\System32\ping.exe" 127.0.0.1 -n 2 >nul
goto parent
:replace
copy /b /y "%JOB%\switching.json" "%STATE%\transaction.tmp" >nul || goto abort
move /y "%STATE%\transaction.tmp" "%STATE%\transaction.json" >nul || goto abort
move "%APP%" "%BACKUP%" >nul || goto rollback
move "%STAGE%" "%APP%" >nul || goto rollback
copy /b /y "%JOB%\new-state.json" "%STATE%\installed.tmp" >nul || goto rollback
move /y "%STATE%\installed.tmp" "%STATE%\installed.json" >nul || goto rollback
copy /b /y "%JOB%\committed.json" "%STATE%\transaction.tmp" >nul || goto rollback
move /y "%STATE%\transaction.tmp" "%STATE%\transaction.json" >nul || goto rollback
copy /b /y "%JOB%\success.json" "%STATE%\result.json" >nul
type nul > "%JOB%\success"
goto done
:rollback
copy /b /y "%JOB%\rolling-back.json" "%STATE%\transaction.tmp" >nul || goto fail_owned
move /y "%STATE%\transaction.tmp" "%STATE%\transaction.json" >nul || goto fail_owned
if not exist "%BACKUP%" goto restore_state
if exist "%APP%" rmdir /s /q "%APP%"
if exist "%APP%" goto fail_owned
move "%BACKUP%" "%APP%" >nul || goto fail_owned
:restore_state
if not exist "%APP%" goto fail_owned
if exist "%JOB%\old-state.json" (copy /b /y "%JOB%\old-state.json" "%STATE%\installed.json" >nul) else (del /q "%STATE%\installed.json" 2>nul)
copy /b /y "%JOB%\failure.json" "%STATE%\result.json" >nul
goto fail_owned
:abort
type nul > "%JOB%\cancel"
:fail_owned
type nul > "%JOB%\failed"
:done
type nul > "%JOB%\finished"
exit /b
:fail
type nul > "%JOB%\failed"
type nul > "%JOB%\finished"
exit /b 1
""";
      // Expanding !FENSAVIK_RESTART! with delayed expansion inserts the command after the line is
      // parsed, so &, | or quotes in it are not read as cmd operators. The variable must be in the
      // supervisor's environment.
      var launch = restart is null ? string.Empty :
$"""
cd /d "{CmdLiteral(restart.WorkingDirectory)}"
setlocal EnableDelayedExpansion
start "" /b !FENSAVIK_RESTART!
if errorlevel 1 exit /b 1
endlocal
type nul > "%JOB%\restart-started"
copy /b /y "%JOB%\restarted.json" "{CmdLiteral(paths.ResultPath)}" >nul
""";
      // The supervisor allows the full startup and parent waits plus 120 extra polls, e.g. 30 + 60
      // gives 210 seconds.
      supervisor =
$$"""
@echo off
setlocal DisableDelayedExpansion
chcp 65001 >nul
set "JOB={{CmdLiteral(directory)}}"
cd /d "%JOB%"
set /a LEFT={{startupTimeout + parentTimeout + 120}}
:wait
if exist "%JOB%\finished" goto finished
set /a LEFT-=1
if %LEFT% LEQ 0 exit /b 1
"%SystemRoot%\System32\ping.exe" 127.0.0.1 -n 2 >nul
goto wait
:finished
if not exist "%JOB%\success" exit /b
{{launch}}
exit /b
""";
      extension = ".cmd";
    }
    else
    {
      // Every value is single-quoted by ShQuote, so the shell expands nothing in it.
      var assignments = string.Join("\n", new Dictionary<string, string>
      {
        ["job"] = directory,
        ["app"] = paths.DirectoryPath,
        ["state"] = paths.StateDirectory,
        ["stage"] = stage,
        ["backup"] = backup,
        ["lease"] = lease
      }.Select(static pair => pair.Key + "=" + ShQuote(pair.Value)));
      // umask 077 makes every file and directory the script creates owner-only. The trap sends
      // signals through abort, so the caller still sees failed and finished. kill -0 only checks
      // whether the parent PID still exists. Inside rollback, abort marks the job failed even when
      // the restore succeeds.
      install =
$$"""
#!/bin/sh
umask 077
{{assignments}}
cd "$job" || exit 1
finished() { : > "$job/finished"; }
abort() { : > "$job/failed"; finished; exit 1; }
trap abort HUP INT TERM
mkdir -p "$state" || abort
mkdir "$lease" || abort
: > "$lease/{{job.Id}}"
[ ! -e "$state/transaction.json" ] || abort
[ ! -e "$stage" ] && [ ! -e "$backup" ] || abort
mkdir "$stage" || abort
: > "$job/stage-owned"
cp -Rp "$job/snapshot/." "$stage/" > "$job/copy.log" 2>&1 || abort
: > "$job/ready"
left={{startupTimeout}}
while [ ! -e "$job/commit" ]; do
  [ ! -e "$job/cancel" ] && [ "$left" -gt 0 ] || abort
  left=$((left - 1))
  sleep 1
done
cp "$job/owner-source.json" "$lease/owner.json" || abort
: > "$job/ack"
left={{parentTimeout}}
while kill -0 {{job.ParentId}} 2>/dev/null; do
  [ ! -e "$job/cancel" ] && [ "$left" -gt 0 ] || abort
  left=$((left - 1))
  sleep 1
done
phase() { cp "$job/$1.json" "$state/transaction.tmp" && mv -f "$state/transaction.tmp" "$state/transaction.json"; }
rollback() {
  phase rolling-back || abort
  if [ -d "$backup" ]; then
    rm -rf "$app" && mv "$backup" "$app" || abort
  fi
  [ -d "$app" ] || abort
  if [ -f "$job/old-state.json" ]; then cp "$job/old-state.json" "$state/installed.json" || abort; else rm -f "$state/installed.json" || abort; fi
  cp "$job/failure.json" "$state/result.json"
  abort
}
phase switching || abort
mv "$app" "$backup" || rollback
mv "$stage" "$app" || rollback
cp "$job/new-state.json" "$state/installed.tmp" && mv -f "$state/installed.tmp" "$state/installed.json" || rollback
phase committed || rollback
cp "$job/success.json" "$state/result.json"
: > "$job/success"
finished
""";
      // Each argument is quoted separately. The process gets /dev/null as stdin, appends its
      // output to restart.log and runs in the background, so the supervisor can exit at once.
      var launch = restart is null ? string.Empty :
$"""
cd {ShQuote(restart.WorkingDirectory)} || exit 1
{string.Join(" ", new[] { restart.ExecutablePath }.Concat(restart.Arguments).Select(ShQuote))} </dev/null >>"$job/restart.log" 2>&1 &
: > "$job/restart-started"
cp "$job/restarted.json" {ShQuote(paths.ResultPath)}
""";
      supervisor =
$"""
#!/bin/sh
job={ShQuote(directory)}
cd "$job" || exit 1
left={startupTimeout + parentTimeout + 120}
while [ ! -e "$job/finished" ]; do
  [ "$left" -gt 0 ] || exit 1
  left=$((left - 1))
  sleep 1
done
[ -f "$job/success" ] || exit 0
{launch}
exit 0
""";
      extension = ".sh";
    }
    // Both scripts are written as UTF-8 without a byte-order mark, because a mark before #!/bin/sh
    // or @echo off would break that first line.
    File.WriteAllText(
      Path.Combine(directory, "install" + extension),
      install.ReplaceLineEndings(OperatingSystem.IsWindows() ? "\r\n" : "\n"),
      new UTF8Encoding(false));
    File.WriteAllText(
      Path.Combine(directory, "supervisor" + extension),
      supervisor.ReplaceLineEndings(OperatingSystem.IsWindows() ? "\r\n" : "\n"),
      new UTF8Encoding(false));
  }

  /// <summary>
  /// Values are placed inside double quotes in set and cd lines, so quotes and line breaks cannot
  /// be represented and are rejected. Percent signs are doubled because batch parsing turns %% into
  /// one literal %, e.g. C:\100% becomes C:\100%%.
  /// </summary>
  internal static string CmdLiteral(string value)
  {
    if (value.IndexOfAny(['\r', '\n', '"', '\0']) >= 0)
      throw new ArgumentException("Windows script paths cannot contain control characters or quotes.");
    return value.Replace("%", "%%");
  }

  /// <summary>
  /// Each embedded apostrophe closes the quote, adds a double-quoted apostrophe and opens a new
  /// quote: it's becomes 'it'"'"'s'.
  /// </summary>
  internal static string ShQuote(string value)
  {
    if (value.Contains('\0')) throw new ArgumentException("Shell arguments cannot contain NUL.");
    return "'" + value.Replace("'", "'\"'\"'") + "'";
  }

  /// <summary>
  /// Backslashes are doubled only when a quote follows, which can be an embedded quote or the
  /// closing quote. For a\"b, the pending backslash becomes three before the quote, giving
  /// "a\\\"b". For C:\d\, the trailing backslash is doubled, giving "C:\d\\".
  /// </summary>
  internal static string WindowsArgument(string value)
  {
    if (value.Contains('\0')) throw new ArgumentException("CMD restart arguments cannot contain NUL.");
    var builder = new StringBuilder("\"");
    var pending = 0;
    foreach (var character in value)
    {
      if (character == '\\') pending++;
      else
      {
        builder.Append('\\', character == '"' ? pending * 2 + 1 : pending);
        builder.Append(character);
        pending = 0;
      }
    }
    return builder.Append('\\', pending * 2).Append('"').ToString();
  }
}
