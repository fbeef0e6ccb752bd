/*
 * Runs a vendor's command-line tool as a one-shot SDK call and maps the outcome onto an
 * SdkInvocationResult. A Spec supplies the executable, the argument builder, an attachment filter
 * and optional environment hooks. InvokeAsync filters the attachments, builds the environment and
 * hands everything to ExternalSdkProcess.RunAsync with a 180-second timeout. ToSdkResult then
 * classifies the process result. The adapter profile is resolved from the base kind of Kind and
 * only supplies the display name, install command and source URL used in results.
 */
namespace Kebab.Shared.AgentComposer.Invokers;

public sealed class CommandLineSdkInvoker : ISdkInvoker
{
    public sealed class Spec
    {
        public string Kind { get; set; } = "";
        public string Exe { get; set; } = "";
        /// <summary>
        /// Has no default and must be set, because InvokeAsync calls it unconditionally; it
        /// receives the request and the already-filtered attachments.
        /// </summary>
        public Func<SdkInvocation, IReadOnlyList<SdkInvocationAttachment>, List<string>> BuildArgs { get; set; } = null!;
        /// <summary>
        /// The default rejects every attachment, so unless a spec overrides it, any attachment
        /// other than markdown or link makes InvokeAsync return unsupported_media.
        /// </summary>
        public Func<SdkInvocationAttachment, bool> AcceptAttachment { get; set; } = _ => false;
        public Func<SdkInvocation, string>? ApiKeyEnvironmentName { get; set; }
        public Func<SdkInvocation, Dictionary<string, string>>? BuildEnvironment { get; set; }
    }

    private readonly Spec _spec;

    public CommandLineSdkInvoker(Spec spec) { _spec = spec; }

    public string Kind { get { return _spec.Kind; } }

    public async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        var profile = Models.AgentControlProfiles.Resolve(AgentAdapterContract.BaseKindFromSdkKind(Kind));
        // Markdown and link attachments are dropped before the support check and never reach
        // BuildArgs.
        var attachments = (request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
            .Where(a => !string.Equals(a.Kind, "markdown", StringComparison.OrdinalIgnoreCase) && !string.Equals(a.Kind, "link", StringComparison.OrdinalIgnoreCase))
            .ToArray();
        // Only rejected attachments with a non-blank name are listed, so a rejected attachment
        // whose name is blank does not stop the call.
        var unsupported = attachments.Where(a => !_spec.AcceptAttachment(a)).Select(AgentAdapterContract.AttachmentName).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();
        if (unsupported.Length > 0)
        {
            return new SdkInvocationResult
            {
                Ok = false,
                Verdict = "unsupported_media",
                State = "failed",
                Error = (profile?.DisplayName ?? Kind) + " CLI bridge does not support these attachments yet: " + string.Join(", ", unsupported),
                SourceUrl = profile?.SourceUrl ?? ""
            };
        }
        // When BuildEnvironment is set, its dictionary is used and extended directly; otherwise a
        // fresh case-insensitive one is created.
        var env = _spec.BuildEnvironment?.Invoke(request) ?? new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var apiKey = AgentAdapterContract.ResolveApiKey(request.Config);
        var apiEnvName = _spec.ApiKeyEnvironmentName?.Invoke(request) ?? "";
        // The key is added only when it is non-blank and the name from ApiKeyEnvironmentName
        // (empty when that hook is unset) passes IsSafeEnvironmentName.
        if (!string.IsNullOrWhiteSpace(apiKey) && AgentAdapterContract.IsSafeEnvironmentName(apiEnvName)) env[apiEnvName] = apiKey;
        var process = await ExternalSdkProcess.RunAsync(new ExternalSdkProcessRequest
        {
            FileName = _spec.Exe,
            Arguments = _spec.BuildArgs(request, attachments),
            Environment = env,
            TimeoutSeconds = 180
        }).ConfigureAwait(false);
        return ToSdkResult(process, profile, request.Config);
    }

    private static SdkInvocationResult ToSdkResult(ExternalSdkProcessResult p, Models.AgentControlProfile? profile, SdkAgentConfig config)
    {
        var stdout = AgentAdapterContract.RedactSensitiveText((p.Stdout ?? "").Trim(), config);
        // Stderr falls back to StartError only when Stderr is null; both streams are redacted with
        // the request config before classification or return.
        var stderr = AgentAdapterContract.RedactSensitiveText((p.Stderr ?? p.StartError ?? "").Trim(), config);
        if (!p.Started)
        {
            return new SdkInvocationResult { Ok = false, Verdict = "missing_binary", State = "missing-binary", Error = $"command not found. Install {profile?.DisplayName}: {profile?.InstallCommand}. {p.StartError}", SourceUrl = profile?.SourceUrl ?? "" };
        }
        // Checks run in order (not started, timed out, exit 0), so a timed-out run is never read
        // as success, whatever its exit code.
        if (p.TimedOut) return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = (profile?.DisplayName ?? "CLI") + " timed out", SourceUrl = profile?.SourceUrl ?? "" };
        if (p.ExitCode == 0) return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", ResponseText = stdout, VendorStatus = 0, SourceUrl = profile?.SourceUrl ?? "" };
        // Categories are tested in a fixed order and the first match wins: output with both
        // "token" and "too many requests" becomes auth_failed, not rate_limited.
        var lower = (stdout + "\n" + stderr).ToLowerInvariant();
        bool auth = lower.Contains("auth") || lower.Contains("login") || lower.Contains("credential") || lower.Contains("token");
        bool quota = lower.Contains("usage limit") || lower.Contains("quota") || lower.Contains("credit");
        bool rateLimit = lower.Contains("rate limit") || lower.Contains("too many requests") || lower.Contains(" 429") || lower.Contains("429 ");
        bool network = lower.Contains("connection") || lower.Contains("network") || lower.Contains("econnreset") || lower.Contains("timeout") || lower.Contains("timed out");
        string verdict = auth ? "auth_failed" : quota ? "usage_limit" : rateLimit ? "rate_limited" : network ? "connection_broken" : "vendor_error";
        // Only authentication failures get a distinct state; every other non-zero exit is
        // "failed".
        string state = auth ? "auth-failed" : "failed";
        // Error prefers redacted stderr and falls back to stdout; VendorStatus carries the raw
        // exit code.
        return new SdkInvocationResult
        {
            Ok = false,
            Verdict = verdict,
            State = state,
            VendorStatus = p.ExitCode,
            Error = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr,
            SourceUrl = profile?.SourceUrl ?? ""
        };
    }
}
