/*
 * Runs a prompt through the @cursor/sdk package by launching node with an inline ES module script,
 * then turns the process outcome into an SdkInvocationResult. InvokeAsync returns early when the
 * API key is blank or when any attachment other than markdown or link is present. Otherwise it
 * serializes the key, model and message into one JSON environment variable and awaits the child
 * process. ToSdkResult then sorts the result into missing binary, missing package, auth failure,
 * vendor error or success.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

public sealed class CursorSdkInvoker : ISdkInvoker
{
    public string Kind => "sdk-cursor";

    public async System.Threading.Tasks.Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        var apiKey = AgentAdapterContract.ResolveApiKey(request.Config);
        // Every failure result carries the cursor profile's SourceUrl, or an empty string when no
        // profile resolves.
        if (string.IsNullOrWhiteSpace(apiKey))
            return new SdkInvocationResult { Ok = false, Verdict = "auth_failed", State = "auth-failed", Error = "CURSOR_API_KEY or sdk apiKeyRef is required", SourceUrl = Models.AgentControlProfiles.Resolve("cursor")?.SourceUrl ?? "" };
        // Only attachments whose Kind is neither markdown nor link, compared case-insensitively,
        // are collected by name. Ones whose name is blank are dropped from the list and so do not
        // block the call. Example: kinds markdown, link and an image named a.png give unsupported
        // = [a.png], and the error ends with ": a.png".
        var unsupported = (request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
            .Where(a => !string.Equals(a.Kind, "markdown", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.Kind, "link", StringComparison.OrdinalIgnoreCase))
            .Select(AgentAdapterContract.AttachmentName)
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .ToArray();
        if (unsupported.Length > 0)
            return new SdkInvocationResult { Ok = false, Verdict = "unsupported_media", State = "failed", Error = "Cursor SDK attachment support is not wired yet: " + string.Join(", ", unsupported), SourceUrl = Models.AgentControlProfiles.Resolve("cursor")?.SourceUrl ?? "" };

        // The key, model and message travel in one JSON environment variable rather than in argv,
        // so the node command line holds only the script. A blank configured model becomes
        // composer-2, and a null message becomes an empty string.
        var payload = JsonSerializer.Serialize(new
        {
            apiKey,
            model = string.IsNullOrWhiteSpace(request.Config.Model) ? "composer-2" : request.Config.Model,
            message = request.Message ?? ""
        });
        // The script uses top-level await, which node accepts here because of --input-type=module.
        // For each streamed event it tries four property shapes in order and skips blank strings.
        // It prints one JSON object whose response field joins the collected pieces with newlines.
        var script =
            "const payload = JSON.parse(process.env.KEBAB_CURSOR_SDK_PAYLOAD || \"{}\");\r\n" +
            "const { Agent } = await import(\"@cursor/sdk\");\r\n" +
            "const agent = await Agent.create({ apiKey: payload.apiKey, model: { id: payload.model || \"composer-2\" }, local: { cwd: process.cwd() } });\r\n" +
            "const run = await agent.send(payload.message || \"\");\r\n" +
            "let out = [];\r\n" +
            "for await (const event of run.stream()) {\r\n" +
            "  const text = event?.text || event?.message?.text || event?.message?.content || event?.data?.text;\r\n" +
            "  if (typeof text === \"string\" && text.trim()) out.push(text);\r\n" +
            "}\r\n" +
            "console.log(JSON.stringify({ ok: true, response: out.join(\"\\n\") }));";
        // The environment dictionary uses case-insensitive keys, and the run is bounded at 180
        // seconds.
        var result = await ExternalSdkProcess.RunAsync(new ExternalSdkProcessRequest
        {
            FileName = "node",
            Arguments = new List<string> { "--input-type=module", "-e", script },
            Environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase) { ["KEBAB_CURSOR_SDK_PAYLOAD"] = payload },
            TimeoutSeconds = 180
        }).ConfigureAwait(false);
        return ToSdkResult(result, request.Config);
    }

    /// <summary>
    /// Both output streams are trimmed and passed through RedactSensitiveText with the agent config
    /// before any check. Stderr falls back to StartError when Stderr is null.
    /// </summary>
    private static SdkInvocationResult ToSdkResult(ExternalSdkProcessResult result, SdkAgentConfig config)
    {
        var sourceUrl = Models.AgentControlProfiles.Resolve("cursor")?.SourceUrl ?? "";
        var stdout = AgentAdapterContract.RedactSensitiveText((result.Stdout ?? "").Trim(), config);
        var stderr = AgentAdapterContract.RedactSensitiveText((result.Stderr ?? result.StartError ?? "").Trim(), config);
        if (!result.Started)
            return new SdkInvocationResult { Ok = false, Verdict = "missing_binary", State = "missing-binary", Error = "node is required for @cursor/sdk. " + result.StartError, SourceUrl = sourceUrl };
        // This test runs before the auth keyword check, so any nonzero exit whose combined output
        // names @cursor/sdk is reported as a missing package, whatever else the output says.
        if ((stdout + stderr).Contains("@cursor/sdk", StringComparison.OrdinalIgnoreCase) && result.ExitCode != 0)
            return new SdkInvocationResult { Ok = false, Verdict = "missing_binary", State = "missing-binary", Error = "missing @cursor/sdk package. Run npm install @cursor/sdk.", SourceUrl = sourceUrl };
        if (result.ExitCode != 0)
        {
            // Auth detection is a case-insensitive substring test for auth, api key or
            // unauthorized. The error text prefers stderr and uses stdout only when stderr is
            // blank, and VendorStatus holds the exit code.
            var lower = (stdout + "\n" + stderr).ToLowerInvariant();
            var auth = lower.Contains("auth") || lower.Contains("api key") || lower.Contains("unauthorized");
            return new SdkInvocationResult { Ok = false, Verdict = auth ? "auth_failed" : "vendor_error", State = auth ? "auth-failed" : "failed", VendorStatus = result.ExitCode, Error = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr, SourceUrl = sourceUrl };
        }
        try
        {
            // Success expects the script's JSON line: stdout {"ok":true,"response":"hi"} yields
            // ResponseText hi. If response is missing or is not a string, the whole stdout is
            // returned instead.
            using var doc = JsonDocument.Parse(stdout);
            var response = doc.RootElement.TryGetProperty("response", out var prop) && prop.ValueKind == JsonValueKind.String
                ? prop.GetString()
                : stdout;
            return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", VendorStatus = 0, ResponseText = response ?? "", SourceUrl = sourceUrl };
        }
        catch
        {
            // Output that is not valid JSON, for example when other lines precede the script's
            // JSON, still counts as a successful send, with the raw stdout as the response.
            return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", VendorStatus = 0, ResponseText = stdout, SourceUrl = sourceUrl };
        }
    }
}
