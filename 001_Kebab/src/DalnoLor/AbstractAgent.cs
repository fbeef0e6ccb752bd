using System.Reflection;
using System.Text.Json.Serialization;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.Models;

namespace Kebab.DalnoLor;

/// <summary>
/// Per-adapter attachment shape. Carries either a local path or a remote URL (plus the
/// raw bytes when they are already staged).
/// </summary>
public sealed class AgentAttachment
{
    /// <summary>
    /// With no kind given, an attachment counts as a file.
    /// </summary>
    [JsonPropertyName("kind")] public string Kind { get; set; } = "file";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("path")] public string Path { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("mimeType")] public string MimeType { get; set; } = "";
    [JsonPropertyName("base64")] public string Base64 { get; set; } = "";
    [JsonPropertyName("size")] public long? Size { get; set; }
}

/// <summary>
/// One message queued by <c>SendMessage</c>; the adapter drains the queue later.
/// </summary>
public sealed class PendingMessage
{
    public string Sender = "";
    public string Text = "";
    public IReadOnlyList<AgentAttachment> Attachments = Array.Empty<AgentAttachment>();
    /// <summary>
    /// Set in UTC when the entry is created, not when it is sent.
    /// </summary>
    public DateTime QueuedAt = DateTime.UtcNow;
}

/// <summary>
/// One recorded action — what the control plane pushed into the agent.
/// </summary>
public sealed class AgentAction
{
    public DateTime At = DateTime.UtcNow;
    public string Kind = "";
    public string Sender = "";
    public string Text = "";
}

/// <summary>
/// Result of an immediate send: the response string, a verdict and optional debug data.
/// </summary>
public sealed class AgentSendResult
{
    [JsonPropertyName("success")] public bool Success { get; set; }
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
    [JsonPropertyName("truth")] public string Truth { get; set; } = "";
    [JsonPropertyName("response")] public string Response { get; set; } = "";
    [JsonPropertyName("sourcePlugin")] public string SourcePlugin { get; set; } = "";
    [JsonPropertyName("sourceFunction")] public string SourceFunction { get; set; } = "";
    [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
    [JsonPropertyName("contactAgentName")] public string ContactAgentName { get; set; } = "";
    [JsonPropertyName("debug")] public object? Debug { get; set; }
}

/// <summary>
/// Persisted Agent Composer configuration.
/// </summary>
public sealed class AgentComposerSettings
{
    /// <summary>
    /// JSON names are fixed by attributes, so renaming a property does not change the persisted
    /// form.
    /// </summary>
    [JsonPropertyName("defaultAgent")]
    public AgentComposerDefaultAgentSettings DefaultAgent { get; set; } = new();
}

/// <summary>
/// Default agent to offer when the current session has no live agent composer.
/// </summary>
public sealed class AgentComposerDefaultAgentSettings
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; set; } = true;

    [JsonPropertyName("kind")]
    public string Kind { get; set; } = "codex";

    [JsonPropertyName("command")]
    public string Command { get; set; } = "codex --yolo -c model=gpt-5-codex";

    [JsonPropertyName("workdirPolicy")]
    public string WorkdirPolicy { get; set; } = "agent-data";

    [JsonPropertyName("workdir")]
    public string Workdir { get; set; } = "";

    /// <summary>
    /// The default terminal size is 120 columns by 30 rows.
    /// </summary>
    [JsonPropertyName("cols")]
    public int Cols { get; set; } = 120;

    [JsonPropertyName("rows")]
    public int Rows { get; set; } = 30;
}

/// <summary>Class name of an agent adapter, used instead of the .NET type name.</summary>
[AttributeUsage(AttributeTargets.Class, AllowMultiple = false, Inherited = false)]
public sealed class AgentClassAttribute : Attribute
{
    /// <summary>
    /// A null name becomes empty. AgentClassName falls back to the .NET type name only when the
    /// attribute is absent, so an empty name here gives an empty class name.
    /// </summary>
    public AgentClassAttribute(string name) { Name = name ?? ""; }

    public string Name { get; }
}

/// <summary>
/// Class-based agent definition. A vendor adapter is one class that derives from this base
/// and carries its identity (via <see cref="AgentClassAttribute"/>), its behaviour (via the
/// virtual properties below + the ActualSendMessage override), and its UI doc.
/// Memory-only: no db.
/// </summary>
public abstract class AbstractAgent
{
    /// <summary>Adapter display name.</summary>
    public string Name = "";

    /// <summary>
    /// The methods here change both lists only while holding Gate.
    /// </summary>
    public readonly List<PendingMessage> PendingMessages = new();
    public readonly List<AgentAction> HistoryActions = new();

    protected readonly object Gate = new();

    /// <summary>
    /// Register a message or control command for the agent:
    /// <list type="bullet">
    ///   <item><c>force=true</c> calls <see cref="ActualSendMessage"/> immediately.</item>
    ///   <item><c>force=false</c> queues a <see cref="PendingMessage"/> to be flushed later.</item>
    /// </list>
    /// </summary>
    public void SendMessage(string sender, string text, IReadOnlyList<AgentAttachment>? attachments = null, bool force = false)
    {
        // Null attachments are normalized, so a queued message never holds null.
        attachments ??= Array.Empty<AgentAttachment>();
        if (force)
        {
            // Forced text skips the queue and does not flush it, so it can reach the vendor ahead
            // of earlier queued messages. The vendor call runs outside the lock.
            lock (Gate) HistoryActions.Add(new AgentAction { Kind = "force", Sender = sender, Text = text });
            ActualSendMessage(sender, text, attachments, true);
            return;
        }
        lock (Gate)
        {
            // The queue entry and the history entry are added under one lock so they stay paired.
            PendingMessages.Add(new PendingMessage { Sender = sender, Text = text, Attachments = attachments });
            HistoryActions.Add(new AgentAction { Kind = "send", Sender = sender, Text = text });
        }
    }

    /// <summary>
    /// Concrete adapters override this to talk to the vendor surface. Default
    /// is a no-op so the class can be inspected without a live agent attached.
    /// </summary>
    protected virtual void ActualSendMessage(string sender, string text, IReadOnlyList<AgentAttachment> attachments, bool force)
    {
    }

    /// <summary>Adapters that support steering a running turn override this; default is a no-op.</summary>
    public virtual void Steer(string text)
    {
    }

    /// <summary>Drain the pending queue onto the vendor surface.</summary>
    protected void FlushPending()
    {
        List<PendingMessage> batch;
        lock (Gate)
        {
            // An empty queue returns without calling the vendor or recording history.
            if (PendingMessages.Count == 0) return;
            // The batch is copied and cleared under the lock, then sent outside it; messages
            // queued during the send wait for the next flush. If the send throws, the batch is not
            // requeued and no maintain entry is written.
            batch = new List<PendingMessage>(PendingMessages);
            PendingMessages.Clear();
        }
        // Example: senders "bob" and "" with texts "hi" and "go" give "[bob] hi\n\ngo".
        // Attachments are concatenated in queue order.
        var combined = string.Join("\n\n", batch.Select(m => string.IsNullOrWhiteSpace(m.Sender) ? m.Text : $"[{m.Sender}] {m.Text}"));
        ActualSendMessage("agentcomposer", combined, batch.SelectMany(m => m.Attachments ?? Array.Empty<AgentAttachment>()).ToList(), false);
        lock (Gate) HistoryActions.Add(new AgentAction { Kind = "maintain", Sender = "agentcomposer", Text = $"flushed {batch.Count} pending" });
    }

    /// <summary>
    /// How the control plane should deliver a queued turn end. Default is Enter;
    /// adapters whose TUI uses another key override here.
    /// </summary>
    public virtual string QueueSubmitKey { get { return "enter"; } }

    // Capability hooks: an adapter declares how it behaves so the composer does not assume
    // a uniform behaviour for every agent.
    public virtual string Kind { get { return ""; } }                 // overridden by adapter
    /// <summary>
    /// These are the defaults for an adapter that overrides nothing: TUI only, no chunking, no SDK.
    /// </summary>
    public virtual string Chunking { get { return "none"; } }
    public virtual bool RecognizesProgress { get { return false; } }
    public virtual bool SupportsTui { get { return true; } }
    public virtual bool SupportsSdk { get { return false; } }
    public virtual string HeadlessCommand { get { return ""; } }
    public virtual string SourceUrl { get { return ""; } }
    public virtual string SdkKind { get { return ""; } }
    public virtual string[] LaunchModes { get { return Array.Empty<string>(); } }
    public virtual string InstallCommand { get { return ""; } }
    public virtual string AdapterStatusReason { get { return ""; } }
    public virtual string IconKey { get { return ""; } }
    public virtual string[] BinaryNames { get { return Array.Empty<string>(); } }
    public virtual string[] AuthEnvironment { get { return Array.Empty<string>(); } }
    public virtual IReadOnlyList<Kebab.Shared.Models.AgentLaunchOption> LaunchOptions
    {
        get
        {
            // Agents without a TUI get no workspace-folder option.
            if (!SupportsTui) return Array.Empty<Kebab.Shared.Models.AgentLaunchOption>();
            return new[]
            {
                new Kebab.Shared.Models.AgentLaunchOption
                {
                    Key = "workdir",
                    Label = "Workspace folder",
                    Type = "folder",
                    Placeholder = "workspace folder",
                    Description = "Working directory used when launching this terminal-backed agent."
                }
            };
        }
    }

    /// <summary>
    /// Which transport carries this agent: TUI when supported, otherwise SDK.
    /// </summary>
    public virtual AgentTransportBinding TransportBinding(string terminalId = "", bool active = false)
    {
        // TUI wins when both are supported. The type is empty when neither is.
        return new AgentTransportBinding
        {
            Type = SupportsTui ? "tui" : SupportsSdk ? "sdk" : "",
            AgentKind = Kind, TerminalId = terminalId ?? "", Active = active
        };
    }

    /// <summary>
    /// Current readiness. Adapters with richer vendor classification override this.
    /// </summary>
    public virtual AgentReadiness Readiness()
    {
        return new AgentReadiness { Ready = true, Verdict = "ready", AgentName = Name ?? "", AgentKind = Kind ?? "", State = "idle", Reason = "ready" };
    }

    /// <summary>Human-visible confirmation text for the agent's native context reset, if it has one.</summary>
    public virtual string ResetContext() { return ""; }

    /// <summary>
    /// Looked up again on every access, not cached.
    /// </summary>
    private I18N.DocumentAttribute? Doc => GetType().GetCustomAttribute<I18N.DocumentAttribute>(inherit: false);

    /// <summary>
    /// A whitespace-only document name counts as absent, so DisplayName falls back to the class
    /// name.
    /// </summary>
    public bool HasDocumentName => !string.IsNullOrWhiteSpace(Doc?.Name);

    /// <summary>
    /// Class-name first (<see cref="AgentClassAttribute"/> or the .NET class name).
    /// </summary>
    public string AgentClassName =>
        GetType().GetCustomAttribute<AgentClassAttribute>(inherit: false)?.Name
        ?? GetType().Name;

    /// <summary>Adapter display name: the document name if set, otherwise the class name.</summary>
    public string DisplayName => !HasDocumentName ? AgentClassName : Doc!.Name!;
    public string Description => Doc?.Description ?? "";
    public string DocContent => Doc?.Content ?? "";

    /// <summary>
    /// Default SDK invoker for this adapter. Adapters with SDK / headless support
    /// override to return their bridge; others return a
    /// <see cref="Kebab.Shared.AgentComposer.Invokers.NotImplementedSdkInvoker"/>.
    /// </summary>
    public virtual ISdkInvoker CreateSdkInvoker()
    {
        // Uses SdkKind exactly as overridden; the SdkKindFor fallback in ToControlProfile is not
        // applied here.
        return new Kebab.Shared.AgentComposer.Invokers.NotImplementedSdkInvoker(SdkKind);
    }

    /// <summary>
    /// Runs the executable with "-p" and the message. The Spec keeps the default AcceptAttachment,
    /// so any attachment other than markdown or a link fails as unsupported_media.
    /// </summary>
    protected ISdkInvoker CreatePromptCommandInvoker(string exe)
    {
        return new Kebab.Shared.AgentComposer.Invokers.CommandLineSdkInvoker(new Kebab.Shared.AgentComposer.Invokers.CommandLineSdkInvoker.Spec
        {
            Kind = SdkKind,
            Exe = exe,
            BuildArgs = (r, _) => new List<string> { "-p", r.Message ?? "" }
        });
    }

    /// <summary>
    /// Projects this adapter into the composer control-profile view.
    /// </summary>
    public Kebab.Shared.Models.AgentControlProfile ToControlProfile()
    {
        // Blank values fall back here: IconKey to Kind, and SdkKind to SdkKindFor(Kind). Default
        // launch modes add "sdk" only when SupportsSdk is true.
        return new Kebab.Shared.Models.AgentControlProfile
        {
            Kind = Kind,
            ClassName = AgentClassName,
            QueueSubmitKey = QueueSubmitKey,
            Chunking = Chunking,
            RecognizesProgress = RecognizesProgress,
            DisplayName = DisplayName,
            IconKey = string.IsNullOrWhiteSpace(IconKey) ? Kind : IconKey,
            SupportsTui = SupportsTui,
            SupportsSdk = SupportsSdk,
            HeadlessCommand = HeadlessCommand,
            SourceUrl = SourceUrl,
            SdkKind = string.IsNullOrWhiteSpace(SdkKind) ? Kebab.Shared.AgentComposer.AgentAdapterContract.SdkKindFor(Kind) : SdkKind,
            LaunchModes = LaunchModes.Length > 0 ? LaunchModes : SupportsSdk ? new[] { "tui", "headless", "sdk" } : new[] { "tui", "headless" },
            InstallCommand = InstallCommand,
            AdapterStatusReason = AdapterStatusReason,
            BinaryNames = BinaryNames,
            AuthEnvironment = AuthEnvironment,
            LaunchOptions = LaunchOptions?.ToArray() ?? Array.Empty<Kebab.Shared.Models.AgentLaunchOption>()
        };
    }
}
