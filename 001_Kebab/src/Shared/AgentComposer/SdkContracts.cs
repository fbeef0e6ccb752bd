using System.Diagnostics;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

/// <summary>Per-agent SDK invoker configuration, stored in the agent composer's config.</summary>
public sealed class SdkAgentConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; set; }
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("apiKey")] public string? ApiKey { get; set; }
    /// <summary>Name of the environment variable that holds the key (an optional "env:" prefix is allowed).</summary>
    [JsonPropertyName("apiKeyRef")] public string? ApiKeyRef { get; set; }
    [JsonPropertyName("baseUrl")] public string? BaseUrl { get; set; }
    [JsonPropertyName("model")] public string? Model { get; set; }
    [JsonPropertyName("system")] public string? System { get; set; }
}

/// <summary>One attachment handed to an SDK invoker.</summary>
public sealed class SdkInvocationAttachment
{
    public string Kind { get; set; } = "file";
    public string Name { get; set; } = "";
    public string Path { get; set; } = "";
    public string Url { get; set; } = "";
    public string Id { get; set; } = "";
    public string MimeType { get; set; } = "";
    public string Base64 { get; set; } = "";
    public long? Size { get; set; }
}

/// <summary>One message sent to an agent through its SDK invoker.</summary>
public sealed class SdkInvocation
{
    public string AgentName { get; set; } = "";
    public string Sender { get; set; } = "";
    public string Reason { get; set; } = "";
    public string Message { get; set; } = "";
    public IReadOnlyList<SdkInvocationAttachment> Attachments { get; set; } = Array.Empty<SdkInvocationAttachment>();
    public SdkAgentConfig Config { get; set; } = new();
    public HttpClient? HttpClient { get; set; }
}

/// <summary>Outcome of one SDK invocation.</summary>
public sealed class SdkInvocationResult
{
    public bool Ok { get; set; }
    public bool Recoverable { get; set; }
    public string Verdict { get; set; } = "";
    public string State { get; set; } = "";
    public string ResponseText { get; set; } = "";
    public string SourceUrl { get; set; } = "";
    public string? Error { get; set; }
    public int? VendorStatus { get; set; }
}

/// <summary>Shared rules every SDK adapter follows: kinds, keys, redaction and attachment data.</summary>
public static class AgentAdapterContract
{
    static readonly Regex EnvName = new("^[A-Za-z_][A-Za-z0-9_]*$", RegexOptions.Compiled);

    /// <summary>"sdk-codex" gives "codex"; a kind without the prefix is returned trimmed.</summary>
    public static string BaseKindFromSdkKind(string? kind)
    {
        var k = (kind ?? "").Trim();
        return k.StartsWith("sdk-", StringComparison.OrdinalIgnoreCase) ? k.Substring(4) : k;
    }

    /// <summary>"codex" gives "sdk-codex"; blank gives "".</summary>
    public static string SdkKindFor(string? kind)
        => string.IsNullOrWhiteSpace(kind) ? "" : "sdk-" + BaseKindFromSdkKind(kind);

    public static bool IsSafeEnvironmentName(string? name) => !string.IsNullOrEmpty(name) && EnvName.IsMatch(name);

    public static SdkInvocationResult NotImplemented(string kind, string message, string sourceUrl)
        => new() { Ok = false, Verdict = "not_implemented", State = "not-implemented", Error = message, SourceUrl = sourceUrl ?? "" };

    /// <summary>
    /// The inline key first, then the variable named by ApiKeyRef, then the adapter's own
    /// authentication variables. Blank when none is set.
    /// </summary>
    public static string ResolveApiKey(SdkAgentConfig? cfg)
    {
        if (cfg == null) return "";
        if (!string.IsNullOrWhiteSpace(cfg.ApiKey)) return cfg.ApiKey.Trim();
        var refName = RefName(cfg);
        if (IsSafeEnvironmentName(refName))
        {
            var v = Environment.GetEnvironmentVariable(refName);
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        var profile = Models.AgentControlProfiles.Resolve(BaseKindFromSdkKind(cfg.Kind));
        foreach (var env in profile?.AuthEnvironment ?? Array.Empty<string>())
        {
            var v = IsSafeEnvironmentName(env) ? Environment.GetEnvironmentVariable(env) : null;
            if (!string.IsNullOrWhiteSpace(v)) return v.Trim();
        }
        return "";
    }

    /// <summary>The variable a child process reads the key from: ApiKeyRef's name when it is one, else the default.</summary>
    public static string ResolveProviderEnvName(SdkAgentConfig? cfg, string defaultEnv)
    {
        var refName = RefName(cfg);
        return IsSafeEnvironmentName(refName) ? refName : defaultEnv;
    }

    static string RefName(SdkAgentConfig? cfg)
    {
        var r = (cfg?.ApiKeyRef ?? "").Trim();
        return r.StartsWith("env:", StringComparison.OrdinalIgnoreCase) ? r.Substring(4).Trim() : r;
    }

    /// <summary>Replaces every occurrence of the configured or resolved key with "***".</summary>
    public static string RedactSensitiveText(string? text, SdkAgentConfig? cfg)
    {
        var s = text ?? "";
        if (s.Length == 0 || cfg == null) return s;
        foreach (var secret in new[] { cfg.ApiKey, ResolveApiKey(cfg) })
            if (!string.IsNullOrWhiteSpace(secret) && secret.Trim().Length >= 4)
                s = s.Replace(secret.Trim(), "***", StringComparison.Ordinal);
        return s;
    }

    /// <summary>
    /// "disabled" when the config is off, "unregistered" when no invoker serves its kind,
    /// "not_implemented" when only a placeholder does, "missing_key" when the adapter names
    /// key variables and none resolves, otherwise "registered".
    /// </summary>
    public static string ProbeConfigState(SdkAgentConfig? cfg)
    {
        if (cfg == null || !cfg.Enabled) return "disabled";
        var invoker = SdkInvokerRegistry.Resolve(cfg.Kind);
        if (invoker == null) return "unregistered";
        if (invoker is NotImplementedSdkInvoker) return "not_implemented";
        var profile = Models.AgentControlProfiles.Resolve(BaseKindFromSdkKind(cfg.Kind));
        if ((profile?.AuthEnvironment?.Length ?? 0) > 0 && string.IsNullOrWhiteSpace(ResolveApiKey(cfg))
            && !string.Equals(invoker.Kind, "sdk-echo", StringComparison.OrdinalIgnoreCase))
            return "missing_key";
        return "registered";
    }

    public static bool IsImageAttachment(SdkInvocationAttachment a) =>
        string.Equals(a?.Kind, "image", StringComparison.OrdinalIgnoreCase)
        || (a?.MimeType ?? "").StartsWith("image/", StringComparison.OrdinalIgnoreCase)
        || new[] { ".png", ".jpg", ".jpeg", ".gif", ".webp", ".bmp" }.Contains(System.IO.Path.GetExtension(AttachmentName(a)), StringComparer.OrdinalIgnoreCase);

    /// <summary>The name, else the file name of the path or URL, else the id; blank when none is set.</summary>
    public static string AttachmentName(SdkInvocationAttachment a)
    {
        if (a == null) return "";
        if (!string.IsNullOrWhiteSpace(a.Name)) return a.Name;
        if (!string.IsNullOrWhiteSpace(a.Path)) return System.IO.Path.GetFileName(a.Path);
        if (!string.IsNullOrWhiteSpace(a.Url)) return System.IO.Path.GetFileName(a.Url.Split('?', '#')[0].TrimEnd('/'));
        return a.Id ?? "";
    }

    public static string AttachmentMime(SdkInvocationAttachment a)
    {
        if (!string.IsNullOrWhiteSpace(a?.MimeType)) return a.MimeType;
        return System.IO.Path.GetExtension(AttachmentName(a)).ToLowerInvariant() switch
        {
            ".png" => "image/png",
            ".jpg" or ".jpeg" => "image/jpeg",
            ".gif" => "image/gif",
            ".webp" => "image/webp",
            ".bmp" => "image/bmp",
            ".md" => "text/markdown",
            ".txt" => "text/plain",
            ".json" => "application/json",
            ".pdf" => "application/pdf",
            _ => "application/octet-stream"
        };
    }

    /// <summary>The staged base64 data, else the bytes of the local file; blank when neither exists.</summary>
    public static string AttachmentBase64(SdkInvocationAttachment a)
    {
        if (a == null) return "";
        if (!string.IsNullOrWhiteSpace(a.Base64)) return a.Base64;
        try { return !string.IsNullOrWhiteSpace(a.Path) && File.Exists(a.Path) ? Convert.ToBase64String(File.ReadAllBytes(a.Path)) : ""; }
        catch { return ""; }
    }

    public static string AttachmentDataUrl(SdkInvocationAttachment a)
    {
        var data = AttachmentBase64(a);
        return data.Length == 0 ? "" : "data:" + AttachmentMime(a) + ";base64," + data;
    }
}

public sealed class ExternalSdkProcessRequest
{
    public string FileName { get; set; } = "";
    public List<string> Arguments { get; set; } = new();
    public Dictionary<string, string>? Environment { get; set; }
    public int TimeoutSeconds { get; set; } = 180;
}

public sealed class ExternalSdkProcessResult
{
    public bool Started { get; set; }
    public bool TimedOut { get; set; }
    public int ExitCode { get; set; }
    public string Stdout { get; set; } = "";
    public string? Stderr { get; set; }
    public string? StartError { get; set; }
}

/// <summary>Runs one vendor program to its end, with a time limit, and collects its output.</summary>
public static class ExternalSdkProcess
{
    public static async Task<ExternalSdkProcessResult> RunAsync(ExternalSdkProcessRequest request)
    {
        var psi = new ProcessStartInfo
        {
            FileName = request.FileName,
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (var a in request.Arguments ?? new List<string>()) psi.ArgumentList.Add(a);
        foreach (var kv in request.Environment ?? new Dictionary<string, string>()) psi.Environment[kv.Key] = kv.Value;
        using var proc = new Process { StartInfo = psi };
        try { proc.Start(); }
        catch (Exception ex) { return new ExternalSdkProcessResult { Started = false, ExitCode = -1, StartError = ex.Message }; }
        try { proc.StandardInput.Close(); } catch { }
        var stdoutTask = proc.StandardOutput.ReadToEndAsync();
        var stderrTask = proc.StandardError.ReadToEndAsync();
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(request.TimeoutSeconds > 0 ? request.TimeoutSeconds : 180));
        try { await proc.WaitForExitAsync(cts.Token).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            try { proc.Kill(true); } catch { }
            return new ExternalSdkProcessResult { Started = true, TimedOut = true, ExitCode = -1, Stdout = "", Stderr = "" };
        }
        return new ExternalSdkProcessResult { Started = true, ExitCode = proc.ExitCode, Stdout = await stdoutTask.ConfigureAwait(false), Stderr = await stderrTask.ConfigureAwait(false) };
    }
}

/// <summary>
/// SDK invokers by kind: the self-test echo plus every adapter's own invoker from
/// <see cref="AgentAdapterRegistry"/>.
/// </summary>
public static class SdkInvokerRegistry
{
    static readonly Lazy<Dictionary<string, ISdkInvoker>> Invokers = new(() =>
    {
        var d = new Dictionary<string, ISdkInvoker>(StringComparer.OrdinalIgnoreCase);
        var echo = new EchoSdkInvoker();
        d[echo.Kind] = echo;
        AgentAdapterRegistry.RegisterSdkInvokers(i => d.TryAdd(i.Kind, i));
        return d;
    });

    public static IReadOnlyCollection<string> KnownKinds => Invokers.Value.Keys.OrderBy(k => k, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Exact SDK kind first, then the adapter whose base kind matches ("codex" finds "sdk-codex").</summary>
    public static ISdkInvoker? Resolve(string? kind)
    {
        if (string.IsNullOrWhiteSpace(kind)) return null;
        if (Invokers.Value.TryGetValue(kind.Trim(), out var i)) return i;
        return Invokers.Value.TryGetValue(AgentAdapterContract.SdkKindFor(kind), out i) ? i : AgentAdapterRegistry.CreateSdkInvoker(kind);
    }

    public static async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        var invoker = Resolve(request?.Config?.Kind);
        if (invoker == null)
            return new SdkInvocationResult { Ok = false, Verdict = "unknown_kind", State = "failed", Error = "no sdk invoker for kind: " + request?.Config?.Kind };
        try { return await invoker.InvokeAsync(request!).ConfigureAwait(false); }
        catch (Exception ex)
        {
            return new SdkInvocationResult { Ok = false, Recoverable = true, Verdict = "vendor_error", State = "failed", Error = AgentAdapterContract.RedactSensitiveText(ex.Message, request!.Config) };
        }
    }
}

/// <summary>The communication-focus rule: an agent in focus hears only its contact agent.</summary>
public static class FocusGate
{
    public readonly record struct Verdict(bool Blocked, string ContactAgentName);

    public static Verdict Decide(IDictionary<string, Focus?> focus, string agentName, string sender)
    {
        if (focus == null || string.IsNullOrWhiteSpace(agentName)) return new Verdict(false, "");
        var f = focus.FirstOrDefault(kv => string.Equals(kv.Key, agentName, StringComparison.OrdinalIgnoreCase)).Value;
        if (f == null || !f.Enabled) return new Verdict(false, "");
        var contact = f.ContactAgentName ?? "";
        // The contact agent and the agent itself always get through.
        var allowed = string.Equals(sender, contact, StringComparison.OrdinalIgnoreCase)
            || string.Equals(sender, agentName, StringComparison.OrdinalIgnoreCase);
        return new Verdict(!allowed, contact);
    }
}
