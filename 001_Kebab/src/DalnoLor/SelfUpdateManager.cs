/*
 * Accepts an uploaded executable, checks its size, header bytes and embedded version string, and
 * writes it beside the running executable through a temporary file. It records the staging in
 * state.json and hands the swap to a generated bash or PowerShell script started as a separate
 * process. Install drives the sequence: validation, staging, SaveState, AppendLog, helper launch,
 * then a timed Environment.Exit. The _launching flag blocks a second Install until a failed one
 * releases it. The scripts report back only through result.json and update.log, which Snapshot
 * reads with state.json to derive a phase, so the C# side and the scripts must agree on every path
 * built in the constructor.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

using Kebab.DalnoLor;

namespace Kebab.DalnoLor;

/*
 * Host-local self-update helper.
 *
 * Windows and Linux preserve the current executable as a backup, launch a
 * detached helper that waits for the current process to release its
 * lock, swaps the new executable into place, starts it, and either confirms the
 * new /health response or restores the prior executable. The running process
 * exits shortly after the HTTP response, so the CLI gets that response first
 * and reconnects to the new host afterwards.
 */
internal sealed class SelfUpdateManager
{
    /// <summary>
    /// Bounds checked by ValidateCandidate, both inclusive: 262,144 bytes (256 KiB) up to
    /// 268,435,456 bytes (256 MiB).
    /// </summary>
    internal const long MinimumCandidateBytes = 256L * 1024;
    internal const long MaximumCandidateBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Three digit runs, a hyphen and a lowercase word; the lookarounds reject a letter or digit
    /// right before or after, so "1.2.3-beta" matches but "v1.2.3-beta" does not. The same pattern
    /// validates expectedVersion and scans candidate binaries.
    /// </summary>
    private static readonly Regex VersionPattern = new(
        @"(?<![0-9A-Za-z])(?<major>[0-9]+)\.(?<minor>[0-9]+)\.(?<patch>[0-9]+)-(?<word>[a-z][a-z0-9]*)(?![0-9A-Za-z])",
        RegexOptions.Compiled | RegexOptions.CultureInvariant);

    private readonly string _dataDir;
    private readonly string _updateDir;
    private readonly string _version;
    private readonly string _executablePath;
    private readonly string _stagePath;
    private readonly string _backupPath;
    private readonly string _statePath;
    private readonly string _resultPath;
    private readonly string _logPath;
    private readonly int _port;
    /// <summary>
    /// 0 when idle, 1 from the start of Install onward; only failure paths reset it, so after a
    /// successful launch it stays 1 until the process exits.
    /// </summary>
    private int _launching;

    /// <summary>
    /// A null version becomes "0.0.0". Stage and backup files sit beside the executable so the
    /// helper's moves stay within one directory, while state, result and log live under
    /// dataDir/self-update, created eagerly here.
    /// </summary>
    internal SelfUpdateManager(string dataDir, string version, string executablePath, int port)
    {
        _dataDir = Path.GetFullPath(dataDir ?? throw new ArgumentNullException(nameof(dataDir)));
        _version = version ?? "0.0.0";
        _executablePath = Path.GetFullPath(executablePath ?? throw new ArgumentNullException(nameof(executablePath)));
        _port = port;
        _updateDir = Path.Combine(_dataDir, "self-update");
        // For an executable /opt/app/host this gives /opt/app/host.self-update.new and, on the
        // next line, /opt/app/host.self-update.bak.
        _stagePath = _executablePath + ".self-update.new";
        _backupPath = _executablePath + ".self-update.bak";
        _statePath = Path.Combine(_updateDir, "state.json");
        _resultPath = Path.Combine(_updateDir, "result.json");
        _logPath = Path.Combine(_updateDir, "update.log");
        Directory.CreateDirectory(_updateDir);
    }

    /// <summary>
    /// Rereads state, result and log files on every call and takes no lock, so a snapshot can mix
    /// files written at slightly different moments.
    /// </summary>
    internal object Snapshot()
    {
        var state = ReadJsonDictionary(_statePath);
        var result = ReadJsonDictionary(_resultPath);
        var candidateVersion = Value(state, "candidateVersion");
        var phase = Value(result, "phase");
        // A present stage file means staging is under way, so the state phase wins, defaulting to
        // "staged"; otherwise the helper's result phase; otherwise "healthy" if the recorded
        // candidate equals the running version, else "idle". Example: after a successful swap the
        // stage file is gone and result.json says "success", so the phase is "success".
        var derivedPhase = File.Exists(_stagePath) ? Value(state, "phase") is { Length: > 0 } statePhase ? statePhase : "staged"
            : !string.IsNullOrEmpty(phase) ? phase : candidateVersion == _version ? "healthy" : "idle";
        return new
        {
            supported = true,
            available = true,
            phase = derivedPhase,
            currentVersion = _version,
            candidateVersion,
            executablePath = _executablePath,
            stagePath = _stagePath,
            backupPath = _backupPath,
            backupExists = File.Exists(_backupPath),
            pending = File.Exists(_stagePath),
            platform = OperatingSystem.IsWindows() ? "windows" : OperatingSystem.IsLinux() ? "linux" : "unsupported",
            systemdUnit = OperatingSystem.IsLinux() ? DetectSystemdUnit() : "",
            sha256 = Value(state, "sha256"),
            stagedAt = Value(state, "stagedAt"),
            helperResult = result,
            logPath = _logPath,
            recentLog = ReadLogTail(_logPath, 24)
        };
    }

    /// <summary>
    /// Returns 202 once the helper is launched, 409 while another staging holds the flag, and 400,
    /// 500 or 501 for rejected input or failures.
    /// </summary>
    internal KebabHttp.BCType Install(KebabHttp.HTTPCtx context, byte[] candidate)
    {
        // Sets the flag only if it was 0; every early rejection below goes through FailAndUnlock
        // so the flag is released.
        if (Interlocked.CompareExchange(ref _launching, 1, 0) != 0)
            return JsonResult(new { ok = false, error = "a self-update is already being staged" }, 409);
        string? uploadTemp = null;
        try
        {
            if (!OperatingSystem.IsWindows() && !OperatingSystem.IsLinux())
            {
                return FailAndUnlock("self-update is supported on Windows and Linux only", 501);
            }
            var validationError = ValidateCandidate(candidate, OperatingSystem.IsWindows());
            if (!String.IsNullOrEmpty(validationError))
            {
                return FailAndUnlock(validationError, 400);
            }
            // The query value takes precedence and the header is consulted only when that is
            // blank; a null context yields no expectation.
            var expected = QueryValue(context?.Request?.Query, "expectedVersion");
            if (String.IsNullOrWhiteSpace(expected)
                && context?.Request?.TryGetHeader("X-Kebab-Expected-Version", out var expectedHeader) == true)
            {
                expected = expectedHeader;
            }
            expected = (expected ?? "").Trim();
            // An empty expectation skips both the format and the mismatch checks, so a version is
            // enforced only when the caller supplies one.
            if (expected.Length > 0 && !VersionPattern.IsMatch(expected))
            {
                return FailAndUnlock("expectedVersion must use numeric.numeric.numeric-mnemonic format", 400);
            }
            // Detection may return null; with an expectation set, that counts as a mismatch
            // reported as "unknown".
            var detectedVersion = DetectCandidateVersion(candidate);
            if (expected.Length > 0 && !String.Equals(detectedVersion, expected, StringComparison.Ordinal))
            {
                return FailAndUnlock($"candidate version mismatch: expected {expected}, detected {detectedVersion ?? "unknown"}", 400);
            }
            if (!File.Exists(_executablePath))
            {
                return FailAndUnlock("running executable not found: " + _executablePath, 500);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(_executablePath)!);
            Directory.CreateDirectory(_updateDir);
            // Clears the previous helper outcome so Snapshot does not report an old run's phase
            // once this stage file is consumed.
            TryDelete(_resultPath);
            // Process id plus GUID keeps the name unique, which FileMode.CreateNew requires
            // because it throws if the file already exists.
            uploadTemp = _stagePath + ".upload-" + Environment.ProcessId + "-" + Guid.NewGuid().ToString("N");
            // WriteThrough and the explicit disk flush put the bytes on disk before the rename
            // makes the file visible as the stage path.
            using (var stream = new FileStream(uploadTemp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1 << 20, FileOptions.WriteThrough))
            {
                stream.Write(candidate, 0, candidate.Length);
                stream.Flush(flushToDisk: true);
            }
            // Overwrite replaces any earlier staged candidate; clearing uploadTemp afterwards
            // stops the catch block from deleting a path that no longer exists.
            File.Move(uploadTemp, _stagePath, overwrite: true);
            uploadTemp = null;
            // Hashes the in-memory bytes, giving 64 lowercase hex characters that are logged and
            // stored in state.json.
            var hash = Convert.ToHexString(SHA256.HashData(candidate)).ToLowerInvariant();
            var stagedAt = DateTime.UtcNow.ToString("O");
            // When both exist they are equal by the check above; with neither, an empty candidate
            // version is recorded and passed to the helper, which then skips its version check.
            var candidateVersion = detectedVersion ?? expected;
            SaveState(new Dictionary<string, string>
            {
                ["phase"] = "scheduled",
                ["currentVersion"] = _version,
                ["candidateVersion"] = candidateVersion ?? "",
                ["sha256"] = hash,
                ["stagedAt"] = stagedAt,
                ["executablePath"] = _executablePath
            });
            AppendLog($"staged version={candidateVersion ?? "unknown"} bytes={candidate.Length} sha256={hash}");
            // A helper that cannot be started throws, which lands in the catch block and releases
            // the flag.
            var mechanism = OperatingSystem.IsWindows()
                ? LaunchWindowsHelper(candidateVersion ?? "")
                : LaunchLinuxHelper(candidateVersion ?? "");
            AppendLog($"helper launched via {mechanism}; exiting pid={Environment.ProcessId} after response flush");
            // Fire-and-forget exit after 1800 ms, the same delayMs reported below, giving the
            // response time to be sent; the helper waits up to 30 seconds for this process id to
            // disappear.
            _ = Task.Run(async () =>
            {
                await Task.Delay(1800).ConfigureAwait(false);
                Environment.Exit(0);
            });
            return JsonResult(new
            {
                ok = true,
                accepted = true,
                phase = "scheduled",
                currentVersion = _version,
                candidateVersion,
                sha256 = hash,
                bytes = candidate.Length,
                mechanism,
                restart = true,
                delayMs = 1800
            }, 202);
        }
        catch (Exception e)
        {
            // If the failure came after the stage file was moved into place, it stays, and
            // Snapshot then shows "failed" from this state record because a stage file exists.
            if (uploadTemp != null) TryDelete(uploadTemp);
            AppendLog("staging failed: " + e.Message);
            SaveState(new Dictionary<string, string>
            {
                ["phase"] = "failed",
                ["currentVersion"] = _version,
                ["error"] = e.Message,
                ["stagedAt"] = DateTime.UtcNow.ToString("O")
            });
            // Releasing the flag lets a later Install retry.
            Interlocked.Exchange(ref _launching, 0);
            return JsonResult(new { ok = false, error = e.Message }, 500);
        }
    }

    private KebabHttp.BCType FailAndUnlock(string message, int statusCode)
    {
        Interlocked.Exchange(ref _launching, 0);
        return JsonResult(new { ok = false, error = message }, statusCode);
    }

    /// <summary>
    /// Returns an empty string when the candidate passes and a message otherwise; null counts as
    /// too small. Header checks use the executable magic bytes: "MZ" for Windows PE, 0x7F followed
    /// by "ELF" for Linux.
    /// </summary>
    internal static string ValidateCandidate(byte[] candidate, bool windows)
    {
        if (candidate == null || candidate.LongLength < MinimumCandidateBytes)
            return $"candidate is too small; minimum is {MinimumCandidateBytes} bytes";
        if (candidate.LongLength > MaximumCandidateBytes)
            return $"candidate is too large; maximum is {MaximumCandidateBytes} bytes";
        if (windows)
        {
            if (candidate.Length < 2 || candidate[0] != (byte)'M' || candidate[1] != (byte)'Z')
                return "candidate is not a Windows PE executable";
        }
        else if (candidate.Length < 4 || candidate[0] != 0x7F || candidate[1] != (byte)'E' || candidate[2] != (byte)'L' || candidate[3] != (byte)'F')
        {
            return "candidate is not a Linux ELF executable";
        }
        return "";
    }

    /// <summary>
    /// Picks the highest major.minor.patch found anywhere in the binary, ignoring the trailing
    /// word; ties keep the first match. Example: "1.9.0-beta" and "1.10.0-rc" compare as (1,9,0)
    /// against (1,10,0), so "1.10.0-rc" wins.
    /// </summary>
    internal static string? DetectCandidateVersion(byte[] candidate)
    {
        if (candidate == null || candidate.Length == 0) return null;
        // Latin-1 maps each byte to exactly one character, so arbitrary binary data decodes
        // without failure and ASCII version text survives intact.
        var text = Encoding.Latin1.GetString(candidate);
        Match? best = null;
        var bestNumbers = (-1L, -1L, -1L);
        foreach (Match match in VersionPattern.Matches(text))
        {
            // Digit runs too long for a long fail TryParse and the match is skipped rather than
            // throwing.
            if (!long.TryParse(match.Groups["major"].Value, out var major)
                || !long.TryParse(match.Groups["minor"].Value, out var minor)
                || !long.TryParse(match.Groups["patch"].Value, out var patch))
                continue;
            var numbers = (major, minor, patch);
            // Tuple comparison is element by element, so major decides first, then minor, then
            // patch.
            if (best == null || numbers.CompareTo(bestNumbers) > 0)
            {
                best = match;
                bestNumbers = numbers;
            }
        }
        return best?.Value;
    }

    /// <summary>
    /// Tests can pass cgroup text directly; otherwise /proc/self/cgroup is read, and a missing
    /// file, as off Linux, or any error yields "". Example line "0::/system.slice/host.service"
    /// returns "host.service", the first path segment ending in .service.
    /// </summary>
    internal static string DetectSystemdUnit(string? cgroupText = null)
    {
        try
        {
            cgroupText ??= File.Exists("/proc/self/cgroup") ? File.ReadAllText("/proc/self/cgroup") : "";
            foreach (var line in cgroupText.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
            {
                var match = Regex.Match(line, @"(?:^|/)(?<unit>[A-Za-z0-9_.@\\x-]+\.service)(?:/|$)", RegexOptions.CultureInvariant);
                if (match.Success) return match.Groups["unit"].Value;
            }
        }
        catch { }
        return "";
    }

    /// <summary>
    /// Every string value is single-quoted through BashQuote while the two integers go in raw. In
    /// this verbatim interpolated string "" emits one double quote and {{ }} emit braces, so edits
    /// must keep that doubling.
    /// </summary>
    internal static string BuildLinuxHelperScript(string target, string stage, string backup, string log, string result,
        string expectedVersion, string systemdUnit, int parentPid, int port)
    {
        static string Quote(string? value) => BashQuote(value ?? "");
        // The script waits up to 300 × 0.1 s for the parent to exit, backs up through a temp copy
        // then mv, moves the stage over the target, and restarts through systemctl or nohup. It
        // then polls /health 80 times at 0.5 s intervals and rolls back if no healthy response
        // carries the expected version; set -u without -e means each failure is handled by its
        // explicit check.
        return $@"#!/usr/bin/env bash
set -u
TARGET={Quote(target)}
STAGE={Quote(stage)}
BACKUP={Quote(backup)}
LOG={Quote(log)}
RESULT={Quote(result)}
EXPECTED={Quote(expectedVersion)}
UNIT={Quote(systemdUnit)}
PARENT_PID={parentPid}
PORT={port}

log() {{ printf '%s %s\n' ""$(date -u +%Y-%m-%dT%H:%M:%SZ)"" ""$*"" >> ""$LOG""; }}
result() {{ printf '{{""phase"":""%s"",""at"":""%s"",""version"":""%s""}}\n' ""$1"" ""$(date -u +%Y-%m-%dT%H:%M:%SZ)"" ""$EXPECTED"" > ""$RESULT""; }}

log ""helper waiting for pid=$PARENT_PID unit=${{UNIT:-none}}""
for _ in $(seq 1 300); do
  kill -0 ""$PARENT_PID"" 2>/dev/null || break
  sleep 0.1
done
if kill -0 ""$PARENT_PID"" 2>/dev/null; then log 'parent wait timed out'; result 'wait-timeout'; exit 1; fi
if [ ! -f ""$STAGE"" ]; then log 'staged candidate missing'; result 'stage-missing'; exit 1; fi

BACKUP_TMP=""$BACKUP.tmp.$$""
if ! cp -p -- ""$TARGET"" ""$BACKUP_TMP"" || ! mv -f -- ""$BACKUP_TMP"" ""$BACKUP""; then
  log 'could not create rollback backup'; result 'backup-failed'; exit 1
fi
if ! mv -f -- ""$STAGE"" ""$TARGET""; then log 'candidate swap failed'; result 'swap-failed'; exit 1; fi
chmod 0755 ""$TARGET"" 2>/dev/null || true
log 'candidate installed; starting host'

if [ -n ""$UNIT"" ]; then
  systemctl restart ""$UNIT"" >> ""$LOG"" 2>&1 || true
else
  cd ""$(dirname ""$TARGET"")""
  nohup ""$TARGET"" >> ""$LOG"" 2>&1 < /dev/null &
  NEXT_PID=$!
fi

for _ in $(seq 1 80); do
  BODY=""$(curl --max-time 2 -fsS ""http://127.0.0.1:$PORT/health"" 2>/dev/null || true)""
  if printf '%s' ""$BODY"" | grep -Fq '""ok"":true'; then
    if [ -z ""$EXPECTED"" ] || printf '%s' ""$BODY"" | grep -Fq ""\""version\"":\""$EXPECTED\""""; then
      log ""health check passed version=${{EXPECTED:-unknown}}""
      result 'success'
      exit 0
    fi
  fi
  sleep 0.5
done

log 'candidate health check failed; rolling back'
if [ -n ""${{NEXT_PID:-}}"" ]; then kill ""$NEXT_PID"" 2>/dev/null; for _ in $(seq 1 50); do kill -0 ""$NEXT_PID"" 2>/dev/null || break; sleep 0.1; done; fi
ROLLBACK_TMP=""$TARGET.rollback.$$""
if cp -p -- ""$BACKUP"" ""$ROLLBACK_TMP"" && mv -f -- ""$ROLLBACK_TMP"" ""$TARGET""; then
  chmod 0755 ""$TARGET"" 2>/dev/null || true
  if [ -n ""$UNIT"" ]; then systemctl restart ""$UNIT"" >> ""$LOG"" 2>&1 || true; else cd ""$(dirname ""$TARGET"")""; nohup ""$TARGET"" >> ""$LOG"" 2>&1 < /dev/null & fi
  result 'rolled-back'
  log 'rollback restored the previous executable'
else
  result 'rollback-failed'
  log 'rollback failed; manual recovery required from backup'
fi
exit 1";
    }

    /// <summary>
    /// PowerShell single-quoted literals escape a quote by doubling it. $ErrorActionPreference =
    /// 'Stop' turns any failing cmdlet into a jump to the outer catch, which records
    /// "helper-failed"; rollback restarts the executable directly, with no service manager
    /// involved.
    /// </summary>
    internal static string BuildWindowsHelperScript(string target, string stage, string backup, string log, string result,
        string expectedVersion, int parentPid, int port)
    {
        static string Quote(string? value) => "'" + (value ?? "").Replace("'", "''") + "'";
        return $@"$ErrorActionPreference = 'Stop'
$target = {Quote(target)}
$stage = {Quote(stage)}
$backup = {Quote(backup)}
$log = {Quote(log)}
$result = {Quote(result)}
$expected = {Quote(expectedVersion)}
$parentPid = {parentPid}
$port = {port}
function Log([string]$message) {{ Add-Content -LiteralPath $log -Value ((Get-Date).ToUniversalTime().ToString('o') + ' ' + $message) }}
function Result([string]$phase) {{ @{{ phase=$phase; at=(Get-Date).ToUniversalTime().ToString('o'); version=$expected }} | ConvertTo-Json -Compress | Set-Content -LiteralPath $result -Encoding utf8 }}
try {{
  for ($i=0; $i -lt 300; $i++) {{ if (-not (Get-Process -Id $parentPid -ErrorAction SilentlyContinue)) {{ break }}; Start-Sleep -Milliseconds 100 }}
  if (Get-Process -Id $parentPid -ErrorAction SilentlyContinue) {{ Log 'parent wait timed out'; Result 'wait-timeout'; exit 1 }}
  if (-not (Test-Path -LiteralPath $stage)) {{ Log 'staged candidate missing'; Result 'stage-missing'; exit 1 }}
  Copy-Item -LiteralPath $target -Destination ($backup + '.tmp') -Force
  Move-Item -LiteralPath ($backup + '.tmp') -Destination $backup -Force
  Move-Item -LiteralPath $stage -Destination $target -Force
  $next = Start-Process -FilePath $target -WorkingDirectory (Split-Path -Parent $target) -PassThru
  for ($i=0; $i -lt 80; $i++) {{
    try {{
      $body = (Invoke-WebRequest -UseBasicParsing -TimeoutSec 2 -Uri (""http://127.0.0.1:$port/health"")).Content
      if ($body -match '""ok""\s*:\s*true' -and ([string]::IsNullOrEmpty($expected) -or $body.Contains('""version"":""' + $expected + '""'))) {{ Log 'health check passed'; Result 'success'; exit 0 }}
    }} catch {{}}
    Start-Sleep -Milliseconds 500
  }}
  Log 'candidate health check failed; rolling back'
  Stop-Process -Id $next.Id -Force -ErrorAction SilentlyContinue
  $next.WaitForExit(5000) | Out-Null
  Copy-Item -LiteralPath $backup -Destination ($target + '.rollback') -Force
  Move-Item -LiteralPath ($target + '.rollback') -Destination $target -Force
  Start-Process -FilePath $target -WorkingDirectory (Split-Path -Parent $target) | Out-Null
  Result 'rolled-back'
  exit 1
}} catch {{
  Log ('helper failed: ' + $_.Exception.Message)
  Result 'helper-failed'
  exit 1
}}";
    }

    private string LaunchLinuxHelper(string expectedVersion)
    {
        // One script per process id; it is written UTF-8 without a byte-order mark so "#!" is the
        // first bytes of the file.
        var script = Path.Combine(_updateDir, $"apply-{Environment.ProcessId}.sh");
        var unit = DetectSystemdUnit();
        File.WriteAllText(script,
            BuildLinuxHelperScript(_executablePath, _stagePath, _backupPath, _logPath, _resultPath, expectedVersion, unit, Environment.ProcessId, _port),
            new UTF8Encoding(false));
        try
        {
            // Errors are ignored because the script is always passed as an argument to bash, so
            // the execute bit is not required to run it.
            File.SetUnixFileMode(script,
                UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute |
                UnixFileMode.GroupRead | UnixFileMode.GroupExecute |
                UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
        }
        catch { }
        // systemd-run puts the helper in its own transient unit, outside the host's service cgroup
        // that systemctl restart stops; --collect removes the unit after it ends even on failure.
        var systemdRun = FirstExisting("/usr/bin/systemd-run", "/bin/systemd-run");
        if (!String.IsNullOrEmpty(systemdRun))
        {
            var info = NewProcessInfo(systemdRun);
            info.ArgumentList.Add("--unit=kebab-self-update-" + Environment.ProcessId);
            info.ArgumentList.Add("--collect");
            info.ArgumentList.Add("--property=Type=exec");
            info.ArgumentList.Add("/bin/bash");
            info.ArgumentList.Add(script);
            if (StartDetached(info)) return "systemd-run";
        }
        var setsid = FirstExisting("/usr/bin/setsid", "/bin/setsid");
        // Fallback: setsid starts bash in a new session if available, otherwise bash is launched
        // directly as a plain child.
        var startInfo = NewProcessInfo(String.IsNullOrEmpty(setsid) ? "/bin/bash" : setsid);
        if (!String.IsNullOrEmpty(setsid)) startInfo.ArgumentList.Add("/bin/bash");
        startInfo.ArgumentList.Add(script);
        if (!StartDetached(startInfo))
            throw new InvalidOperationException("could not start detached Linux update helper");
        return String.IsNullOrEmpty(setsid) ? "bash" : "setsid";
    }

    private string LaunchWindowsHelper(string expectedVersion)
    {
        // Per-process script name, written without a byte-order mark like the Linux script.
        var script = Path.Combine(_updateDir, $"apply-{Environment.ProcessId}.ps1");
        File.WriteAllText(script,
            BuildWindowsHelperScript(_executablePath, _stagePath, _backupPath, _logPath, _resultPath, expectedVersion, Environment.ProcessId, _port),
            new UTF8Encoding(false));
        var info = NewProcessInfo("powershell.exe");
        info.ArgumentList.Add("-NoLogo");
        info.ArgumentList.Add("-NoProfile");
        info.ArgumentList.Add("-NonInteractive");
        // Bypass lets the unsigned generated script run regardless of the machine's execution
        // policy.
        info.ArgumentList.Add("-ExecutionPolicy");
        info.ArgumentList.Add("Bypass");
        info.ArgumentList.Add("-File");
        info.ArgumentList.Add(script);
        if (!StartDetached(info)) throw new InvalidOperationException("could not start Windows update helper");
        return "powershell";
    }

    private static ProcessStartInfo NewProcessInfo(string fileName) => new()
    {
        FileName = fileName,
        UseShellExecute = false,
        CreateNoWindow = true,
        WorkingDirectory = AppContext.BaseDirectory
    };

    /// <summary>
    /// Waits at most 5 seconds: true if the launcher is still running or exited with code 0, false
    /// on a null process, a start exception or a non-zero exit. systemd-run exits 0 quickly after
    /// starting the unit, while a bash helper is still waiting for the parent after 5 seconds; both
    /// count as success. Disposing the Process object does not stop the child.
    /// </summary>
    private static bool StartDetached(ProcessStartInfo info)
    {
        try
        {
            using var process = Process.Start(info);
            if (process == null) return false;
            // A launcher process may legitimately exit after launching its
            // child. Only treat an early non-zero launcher failure as fatal.
            return !process.WaitForExit(5000) || process.ExitCode == 0;
        }
        catch { return false; }
    }

    /// <summary>
    /// Writing to a temp file and then moving it over the target means a reader sees either the old
    /// or the new complete file. Exceptions are not caught here.
    /// </summary>
    private void SaveState(Dictionary<string, string> state)
    {
        Directory.CreateDirectory(_updateDir);
        var temp = _statePath + ".tmp-" + Environment.ProcessId;
        File.WriteAllText(temp, JsonSerializer.Serialize(state, new JsonSerializerOptions { WriteIndented = true }));
        File.Move(temp, _statePath, overwrite: true);
    }

    /// <summary>
    /// Best effort: logging failures are swallowed. The helper scripts append to the same file with
    /// their own timestamp format.
    /// </summary>
    private void AppendLog(string message)
    {
        try
        {
            Directory.CreateDirectory(_updateDir);
            File.AppendAllText(_logPath, DateTime.UtcNow.ToString("O") + " " + message + Environment.NewLine);
        }
        catch { }
    }

    /// <summary>
    /// A missing file, unreadable file, malformed JSON or non-string values all yield an empty
    /// dictionary rather than an exception.
    /// </summary>
    private static Dictionary<string, string> ReadJsonDictionary(string path)
    {
        try
        {
            if (!File.Exists(path)) return new Dictionary<string, string>();
            return JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) ?? new Dictionary<string, string>();
        }
        catch { return new Dictionary<string, string>(); }
    }

    private static string[] ReadLogTail(string path, int count)
    {
        // Reads the whole file and keeps only the last count lines.
        try { return File.Exists(path) ? File.ReadAllLines(path).TakeLast(count).ToArray() : Array.Empty<string>(); }
        catch { return Array.Empty<string>(); }
    }

    /// <summary>
    /// Missing keys and null values both come back as "".
    /// </summary>
    private static string Value(IReadOnlyDictionary<string, string> values, string key)
        => values != null && values.TryGetValue(key, out var value) ? value ?? "" : "";

    /// <summary>
    /// Names match case-insensitively and the first match wins; '+' becomes a space only in the
    /// value, and a name without '=' yields "". Example: "expectedVersion=1.2.3-rc&amp;x=1" gives
    /// "1.2.3-rc".
    /// </summary>
    private static string QueryValue(string query, string name)
    {
        foreach (var part in (query ?? "").Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            var pair = part.Split('=', 2);
            if (pair.Length == 0 || !String.Equals(Uri.UnescapeDataString(pair[0]), name, StringComparison.OrdinalIgnoreCase)) continue;
            return pair.Length == 2 ? Uri.UnescapeDataString(pair[1].Replace('+', ' ')) : "";
        }
        return "";
    }

    /// <summary>
    /// Closes the quote, emits a double-quoted single quote, and reopens, so it's becomes
    /// 'it'"'"'s'.
    /// </summary>
    private static string BashQuote(string value) => "'" + (value ?? "").Replace("'", "'\"'\"'") + "'";

    /// <summary>
    /// Returns the first path that exists as a file, or "" when none do.
    /// </summary>
    private static string FirstExisting(params string[] paths)
        => paths.FirstOrDefault(File.Exists) ?? "";

    private static void TryDelete(string path)
    {
        try { if (File.Exists(path)) File.Delete(path); }
        catch { }
    }

    /// <summary>
    /// Serializes with default options, so JSON property names match the anonymous members exactly
    /// as declared.
    /// </summary>
    private static KebabHttp.BCType JsonResult(object payload, int statusCode)
        => new()
        {
            statusCode = statusCode,
            contentType = "application/json; charset=utf-8",
            bytes = JsonSerializer.SerializeToUtf8Bytes(payload)
        };
}
