using System;
using System.Collections.Generic;
using Kebab.Shared.AgentComposer;

namespace Kebab.Shared.Models
{
    /// <summary>
    /// Mirrors <see cref="AgentControlProfile"/> — the per-agent control-surface
    /// profile for AI-driven menu navigation, slash-command discovery, and
    /// auto-approval. Drives the cross-language parity guarantee described
    /// in <c>CLAUDE.md</c>: any agent present in one SDK's catalog must
    /// resolve to the same control profile across C#, TypeScript, and Python.
    ///
    /// Since the data now lives on <see cref="AgentAdapter"/> in
    /// <see cref="AgentAdapterRegistry"/>, this class is a thin projection
    /// that adapts the adapter dictionary to the legacy
    /// <c>IReadOnlyDictionary&lt;string, AgentControlProfile&gt;</c> shape
    /// callers depend on. The same dictionary is also exposed as
    /// <see cref="AgentAdapterRegistry.ControlProfiles"/> for newer code.
    /// </summary>
    public static class AgentControlProfiles
    {
        /// <summary>
        /// Read once when this class is first initialized, so it holds whatever
        /// AgentAdapterRegistry.ControlProfiles returned at that moment and does not follow later
        /// changes to that member. Legacy callers use this field; newer code reads the registry
        /// directly.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, AgentControlProfile> All =
            AgentAdapterRegistry.ControlProfiles;

        /// <summary>
        /// Looks up a profile by its Kind. Returns null for a null, empty or unrecognised kind and
        /// never throws for a missing entry, so callers must handle the null case themselves.
        /// </summary>
        public static AgentControlProfile? Resolve(string? kind)
        {
            // Keeps a null key away from TryGetValue, which standard dictionaries reject with an
            // exception. Empty is treated the same as absent, but a whitespace-only kind is not
            // caught here and goes on to the lookup.
            if (string.IsNullOrEmpty(kind)) return null;
            // Whether the lookup is case-sensitive depends on the key comparer of the registry's
            // dictionary, not on this method. A kind that differs only in case may therefore
            // resolve to null.
            return All.TryGetValue(kind, out var p) ? p : null;
        }
    }

    /// <summary>
    /// Capability bundle that tells KAIROS (and any future automation
    /// surface) how to drive a specific agent's existing UI. Each field is
    /// ordinarily derived from an <see cref="AgentAdapter"/>; see
    /// <c>docs/AI_DRIVEN_MENUS.md</c> for the larger picture.
    /// </summary>
    public sealed class AgentControlProfile
    {
        /// <summary>0.x API-style class name (e.g. <c>"ClaudeCliProvider"</c>).</summary>
        public string ClassName { get; set; } = "";

        /// <summary>Stable string identifier shared across C# / TS / Python.</summary>
        public string Kind { get; set; } = "";

        /// <summary>Human-readable label for capability-sheet rows.</summary>
        public string? DisplayName { get; set; }

        /// <summary>
        /// How KAIROS submits the next queue item into the agent's input
        /// box: <c>"enter"</c>, <c>"ctrl_enter"</c>, <c>"claude_tui"</c>,
        /// or <c>"posix_pty_write"</c>.
        /// </summary>
        public string QueueSubmitKey { get; set; } = "enter";

        /// <summary>How prompts are split into individual turns.
        /// <c>"none"</c> = send whole prompt; <c>"lines"</c> = line-by-line;
        /// <c>"semantic"</c> = sentence-level chunking.</summary>
        public string Chunking { get; set; } = "none";

        /// <summary>Whether the binary renders a live progress UI for
        /// in-flight turns. Used by the queue manager to decide if it should
        /// inject "progress" prompts.</summary>
        public bool RecognizesProgress { get; set; }

        /// <summary>SVG/glyph key for the Blazor UI. Gated by Settings → Brands.</summary>
        public string IconKey { get; set; } = "";

        /// <summary>True iff this agent can be hosted in xterm.js (PTY-driven).</summary>
        public bool SupportsTui { get; set; } = true;

        /// <summary>
        /// True only when the adapter has SDK session/send/stream/RPC wiring.
        /// Catalogued/headless agents intentionally leave this false and remain
        /// PTY/stdout fallbacks until their concrete SDK driver lands.
        /// </summary>
        public bool SupportsSdk { get; set; }

        /// <summary>
        /// Launch modes the ACC header/dock UI can select, ordered by UI
        /// preference. SDK/chat, TUI/terminal, and headless/one-shot share
        /// the same adapter metadata used by AI driving and queue submit.
        /// </summary>
        public string[] LaunchModes { get; set; } = Array.Empty<string>();

        /// <summary>Picker command for headless execution, for example <c>--print</c> (may contain <c>{TEXT}</c>).</summary>
        public string HeadlessCommand { get; set; } = "";

        /// <summary>Official/source docs URL. Intentionally community-maintained, not embedded.</summary>
        public string SourceUrl { get; set; } = "";

        /// <summary>Registry-backed SDK target family, for example <c>official_dotnet</c>.</summary>
        public string SdkKind { get; set; } = "";

        /// <summary>Known executable names the connection header can detect (agent CLI, terminal agent, etc.).</summary>
        public string[] BinaryNames { get; set; } = Array.Empty<string>();

        /// <summary>Known environment variables that indicate an alternate configured endpoint.</summary>
        public string[] AuthEnvironment { get; set; } = Array.Empty<string>();

        /// <summary>
        /// Per-session launch flags shown as toggleable chips in the
        /// pre-Run dialog. Each toggle contributes its <c>Flag</c> to
        /// the spawn command when on. Flags are agent-specific.
        /// </summary>
        public AgentLaunchOption[] LaunchOptions { get; set; } = Array.Empty<AgentLaunchOption>();

        /// <summary>
        /// Shell command that installs the agent for the user's
        /// platform, or empty if no one-click install is wired for
        /// this agent (e.g. closed-source / proprietary CLIs that
        /// can only be acquired through their own distribution
        /// channel).
        /// </summary>
        public string InstallCommand { get; set; } = "";

        /// <summary>
        /// Short human-readable explanation of why this CLI is flagged
        /// unsupported. Empty when the CLI is headless/one-shot compatible.
        /// </summary>
        public string AdapterStatusReason { get; set; } = "";
    }

    /// <summary>One option offered in the launch dialog of an agent (for example its workspace folder).</summary>
    public sealed class AgentLaunchOption
    {
        public string Key { get; set; } = "";
        public string Label { get; set; } = "";
        /// <summary>Input kind: text, folder, toggle or select.</summary>
        public string Type { get; set; } = "text";
        public string Placeholder { get; set; } = "";
        public string Description { get; set; } = "";
        public string DefaultValue { get; set; } = "";
        public bool Required { get; set; }
        public string[] Options { get; set; } = Array.Empty<string>();
    }
}
