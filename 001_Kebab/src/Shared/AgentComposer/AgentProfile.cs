/*
 * Holds one coding agent's recognition data: binary names, auth variables, prompt glyphs, a
 * working-state regex, and predicates that inspect terminal text. The predicates default to never
 * matching or to an empty state, so they can always be called without null checks.
 * ToControlProfile copies only the plain settings into an AgentControlProfile, leaving the
 * predicates and patterns behind.
 */
using System;
using Kebab.Shared.Models;

namespace Kebab.Shared.AgentComposer;

/// <summary>Static per-agent recognition profile: what a coding agent's CLI looks like on screen and where its TUI lives.</summary>
public sealed class AgentProfile
{
    public string Kind { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public string QueueSubmitKey { get; set; } = "enter";
    public string Chunking { get; set; } = "none";
    public bool RecognizesProgress { get; set; }
    public bool SupportsTui { get; set; } = true;
    public string[] BinaryNames { get; set; } = [];
    public string[] AuthEnvironment { get; set; } = [];
    public string PromptGlyphs { get; set; } = "";
    public string WorkingTuiPattern { get; set; } = "";
    /// <summary>
    /// Each predicate receives terminal text and returns false or "" unless a profile supplies its
    /// own.
    /// </summary>
    public Func<string, bool> HasStrongTuiSignal { get; set; } = _ => false;
    public Func<string, bool> MatchesReadyPrompt { get; set; } = _ => false;
    public Func<string, string> InteractionPromptState { get; set; } = _ => "";

    public AgentControlProfile ToControlProfile() => new()
    {
        Kind = Kind,
        DisplayName = string.IsNullOrWhiteSpace(DisplayName) ? Kind : DisplayName,
        QueueSubmitKey = QueueSubmitKey,
        Chunking = Chunking,
        RecognizesProgress = RecognizesProgress,
        SupportsTui = SupportsTui,
        BinaryNames = BinaryNames,
        AuthEnvironment = AuthEnvironment,
    };
}
