/*
 * Runs a Python bridge script for one SDK call. The request is serialised as a single JSON line on
 * the script's stdin, the process gets up to 60 seconds, and the last object-shaped line of stdout
 * becomes the SdkInvocationResult. The script path and interpreter come from two static,
 * replaceable resolver delegates shared by every instance. A missing script, a launch error, a
 * timeout, a non-zero exit with empty output, and a missing or malformed JSON line each come back
 * as a failed result rather than an exception.
 */
using System.Diagnostics;
using System.Text.Json;

namespace Kebab.Shared.AgentComposer.Invokers;

/// <summary>
/// Bridges a vendor agent kind to a Python SDK by launching python_sdk_bridge.py as a
/// subprocess, writing one JSON line to its stdin and reading the last JSON line of its stdout.
///
/// Script lookup order:
///   1. env KEBAB_PYTHON_SDK_SCRIPT (if the file exists)
///   2. &lt;KEBAB_DATA_DIR&gt;/agents/python_sdk_bridge.py (if the file exists)
///   3. python_sdk_bridge.py in the current directory
///
/// Interpreter: env KEBAB_PYTHON, otherwise plain `python`.
/// </summary>
public sealed class PythonSdkInvoker : ISdkInvoker
{
    /// <summary>
    /// These are static and settable, so replacing either delegate affects all instances; the
    /// defaults reread environment variables on each call.
    /// </summary>
    public static Func<string> ResolveScriptPath { get; set; } = DefaultResolveScriptPath;
    public static Func<string> ResolvePythonExe { get; set; } = DefaultResolvePythonExe;

    private readonly string _kind;

    public PythonSdkInvoker(string kind) { _kind = kind; }

    public string Kind { get { return _kind; } }

    public async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        // Resolved per call, so a changed environment takes effect on the next invocation.
        var scriptPath = ResolveScriptPath();
        if (!File.Exists(scriptPath))
        {
            return new SdkInvocationResult
            {
                Ok = false,
                Verdict = "not_implemented",
                State = "not-implemented",
                Error = "python_sdk_bridge.py not found at " + scriptPath + ". Set KEBAB_PYTHON_SDK_SCRIPT or place under <KEBAB_DATA_DIR>/agents/."
            };
        }
        var pyExe = ResolvePythonExe();
        // The API key travels in the stdin payload, not on the command line; kind is taken from
        // the config, not from this invoker's Kind.
        var payload = JsonSerializer.Serialize(new
        {
            kind = request.Config.Kind,
            model = request.Config.Model ?? "",
            system = request.Config.System ?? "",
            message = request.Message ?? "",
            apiKey = AgentAdapterContract.ResolveApiKey(request.Config),
            baseUrl = request.Config.BaseUrl ?? "",
            sender = request.Sender ?? "",
            reason = request.Reason ?? ""
        });

        var psi = new ProcessStartInfo
        {
            FileName = pyExe,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes the script path as a single argument, so spaces in it need no
        // quoting.
        psi.ArgumentList.Add(scriptPath);
        using var proc = new Process { StartInfo = psi };
        try { proc.Start(); }
        catch (Exception ex)
        {
            // A start failure, such as the interpreter not being found, maps to state
            // missing-binary with verdict vendor_error.
            return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "missing-binary", Error = "python launch failed: " + ex.Message };
        }
        // Write and close errors are swallowed so a script that exits early still reaches the
        // output checks; closing stdin gives the script end-of-file after its one line.
        try { await proc.StandardInput.WriteLineAsync(payload).ConfigureAwait(false); } catch { }
        try { proc.StandardInput.Close(); } catch { }
        string stdout, stderr;
        try
        {
            // Both streams are read concurrently before the wait, so a script that fills one pipe
            // cannot stall while this side waits for it to exit.
            var stdoutTask = proc.StandardOutput.ReadToEndAsync();
            var stderrTask = proc.StandardError.ReadToEndAsync();
            // The 60-second limit covers only the wait for exit; on timeout the whole process tree
            // is killed.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false);
            stdout = await stdoutTask.ConfigureAwait(false);
            stderr = await stderrTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        { try { proc.Kill(true); } catch { } return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", Error = "python bridge timed out (>60s)" }; }
        // A non-zero exit fails here only when stdout is blank; otherwise stdout is still
        // searched, so a JSON error line from the script is reported instead.
        if (proc.ExitCode != 0 && string.IsNullOrWhiteSpace(stdout)) return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", Error = "python bridge exit=" + proc.ExitCode + ": " + (stderr ?? "").Trim() };
        // Example: stdout "loading\n{\"ok\":true,\"response\":\"hi\"}\r\n" splits into ["loading",
        // "{...}"]; the backward scan picks the second line, giving Ok true, response "hi" and
        // state "completed".
        var lines = (stdout ?? "").Replace("\r", "").Split('\n', StringSplitOptions.RemoveEmptyEntries);
        string? jsonLine = null;
        for (var i = lines.Length - 1; i >= 0; i--)
        {
            var trimmed = lines[i].Trim();
            if (trimmed.StartsWith("{") && trimmed.EndsWith("}")) { jsonLine = trimmed; break; }
        }
        if (jsonLine == null) return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", Error = "python bridge produced no JSON: " + (stderr ?? "").Trim() };
        try
        {
            using var doc = JsonDocument.Parse(jsonLine);
            var root = doc.RootElement;
            // Ok is true only for a literal JSON true; a string "true" or the number 1 counts as
            // false.
            var ok = root.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
            var verdict = root.TryGetProperty("verdict", out var vEl) && vEl.ValueKind == JsonValueKind.String ? vEl.GetString() ?? "" : "";
            // A missing or non-string state is derived from ok: "completed" when true, otherwise
            // "failed".
            var state = root.TryGetProperty("state", out var sEl) && sEl.ValueKind == JsonValueKind.String ? sEl.GetString() ?? "" : (root.TryGetProperty("ok", out var o2) && o2.ValueKind == JsonValueKind.True ? "completed" : "failed");
            var response = root.TryGetProperty("response", out var rEl) && rEl.ValueKind == JsonValueKind.String ? rEl.GetString() ?? "" : "";
            // A number that is not a 32-bit integer makes GetInt32 throw, and the catch below
            // reports that as a parse failure.
            var vendorStatus = root.TryGetProperty("vendorStatus", out var vsEl) && vsEl.ValueKind == JsonValueKind.Number ? (int?)vsEl.GetInt32() : null;
            var perr = root.TryGetProperty("error", out var eEl) && eEl.ValueKind == JsonValueKind.String ? eEl.GetString() : null;
            return new SdkInvocationResult
            {
                Ok = ok,
                Verdict = verdict,
                State = state,
                ResponseText = response,
                VendorStatus = vendorStatus,
                Error = perr
            };
        }
        catch (Exception ex)
        {
            // Also catches JsonDocument.Parse errors for a line that looks like an object but is
            // not valid JSON.
            return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", Error = "python bridge JSON parse failed: " + ex.Message };
        }
    }

    private static string DefaultResolveScriptPath()
    {
        var envOverride = Environment.GetEnvironmentVariable("KEBAB_PYTHON_SDK_SCRIPT");
        // The override is used only when it is set and the file exists; otherwise the lookup falls
        // through to the data directory.
        if (!string.IsNullOrEmpty(envOverride) && File.Exists(envOverride)) return envOverride;
        var dataDir = Environment.GetEnvironmentVariable("KEBAB_DATA_DIR");
        if (!string.IsNullOrEmpty(dataDir))
        {
            var inData = Path.Combine(dataDir, "agents", "python_sdk_bridge.py");
            if (File.Exists(inData)) return inData;
        }
        // This last resort is returned even if the file is absent; InvokeAsync then reports
        // not_implemented and names this path.
        return Path.Combine(Environment.CurrentDirectory, "python_sdk_bridge.py");
    }

    private static string DefaultResolvePythonExe()
    {
        return Environment.GetEnvironmentVariable("KEBAB_PYTHON") ?? "python";
    }
}
