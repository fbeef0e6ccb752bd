/*
 * Declares the data shapes for a step-based runtime. Options configure a run, and a compiled
 * program holds steps, variables, routes and warnings, both overall and per file. An instance
 * record carries the mutable state of one run, including position, variables, stack, trace and
 * handoffs. Request and result pairs describe opening an agent and dispatching work to it. Only
 * properties and their defaults are defined here, so every list starts empty rather than null.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Kebab.DalnoLor;

/// <summary>
/// Not sealed, because the compile options type derives from it; its defaults for dispatch mode,
/// agent kind and sender name match those on the instance record.
/// </summary>
internal class NLangRuntimeOptions
{
    public string InstanceId { get; set; } = "";
    public string Name { get; set; } = "";
    public string CompilerAgent { get; set; } = "";
    public string ExecutingAgent { get; set; } = "";
    public string ValidatingAgent { get; set; } = "";
    public bool AgentCooperationEnabled { get; set; }
    public string AgentDispatchMode { get; set; } = "queue";
    public string AgentKind { get; set; } = "codex";
    public string SenderName { get; set; } = "nlang-runtime";
    public bool OpenAgents { get; set; }
    public string Workdir { get; set; } = "";
}

/// <summary>
/// Adds no members, so it carries exactly the runtime settings under a separate type name.
/// </summary>
internal sealed class NLangCompileOptions : NLangRuntimeOptions;

/// <summary>
/// Steps and locals appear both at program level and inside each compiled file, while globals,
/// routes and warnings exist only at program level.
/// </summary>
internal sealed class NLangCompiledProgram
{
    public string EntryFile { get; set; } = "";
    public string EntryPath { get; set; } = "";
    public string CompilerAgent { get; set; } = "";
    public string ExecutingAgent { get; set; } = "";
    public string ValidatingAgent { get; set; } = "";
    public List<NLangCompiledFile> Files { get; set; } = [];
    public List<NLangProgramStep> Steps { get; set; } = [];
    public List<NLangVariable> Locals { get; set; } = [];
    public List<NLangVariable> Globals { get; set; } = [];
    public List<NLangSelfChuaRoute> SelfChuaRoutes { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
}

internal sealed class NLangCompiledFile
{
    public string File { get; set; } = "";
    public string Path { get; set; } = "";
    public string Frame { get; set; } = "";
    public List<NLangProgramStep> Steps { get; set; } = [];
    public List<NLangVariable> Locals { get; set; } = [];
}

internal sealed class NLangProgramStep
{
    public int Pc { get; set; }
    public string Id { get; set; } = "";
    public string File { get; set; } = "";
    public string Path { get; set; } = "";
    public string Title { get; set; } = "";
    public string Text { get; set; } = "";
    /// <summary>
    /// Defaults to a fresh range object, so readers never see null here, unlike the instance's
    /// nullable current range.
    /// </summary>
    public NLangTextRange Range { get; set; } = new();
    public string NextStepId { get; set; } = "";
    public string NextCondition { get; set; } = "";
    public string BranchCondition { get; set; } = "";
    public string LoopId { get; set; } = "";
    /// <summary>
    /// Defaults to -1 rather than 0, so an unset iteration stays distinct from a first iteration
    /// numbered 0; the same sentinel is used on stack frames, routes and dispatch requests.
    /// </summary>
    public int Iteration { get; set; } = -1;
    public string IterationValue { get; set; } = "";
    public string DetailFile { get; set; } = "";
    public List<string> Tools { get; set; } = [];
}

/// <summary>
/// Pairs a source and a target position, each given as step id, loop id, iteration and text range,
/// together with a condition and a reason; both iterations start at -1 and both ranges start as
/// fresh objects.
/// </summary>
internal sealed class NLangSelfChuaRoute
{
    public int FromPc { get; set; }
    public int ToPc { get; set; }
    public string File { get; set; } = "";
    public string FromStepId { get; set; } = "";
    public string ToStepId { get; set; } = "";
    public string FromLoopId { get; set; } = "";
    public int FromIteration { get; set; } = -1;
    public string ToLoopId { get; set; } = "";
    public int ToIteration { get; set; } = -1;
    public NLangTextRange FromRange { get; set; } = new();
    public NLangTextRange ToRange { get; set; } = new();
    public string Condition { get; set; } = "";
    public string Reason { get; set; } = "";
}

/// <summary>
/// Holds the live state of one run and copies the agent settings of the runtime options with the
/// same defaults.
/// </summary>
internal sealed class NLangInstance
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string EntryPath { get; set; } = "";
    public string EntryFile { get; set; } = "";
    public string Status { get; set; } = "";
    public string CompilerAgent { get; set; } = "";
    public string ExecutingAgent { get; set; } = "";
    public string ValidatingAgent { get; set; } = "";
    public bool AgentCooperationEnabled { get; set; }
    public string AgentDispatchMode { get; set; } = "queue";
    public string AgentKind { get; set; } = "codex";
    public string SenderName { get; set; } = "nlang-runtime";
    public string Workdir { get; set; } = "";
    public string CurrentFile { get; set; } = "";
    public string CurrentStepId { get; set; } = "";
    public int PcIndex { get; set; }
    public string CurrentMarkedText { get; set; } = "";
    /// <summary>
    /// Nullable, so code that reads it must handle the null that it starts with.
    /// </summary>
    public NLangTextRange? CurrentRange { get; set; }
    /// <summary>
    /// Stays null until a compiled program is attached, so anything that reads steps from it has to
    /// check first.
    /// </summary>
    public NLangCompiledProgram? Program { get; set; }
    /// <summary>
    /// Ordinal comparison makes keys case-sensitive and culture-independent, so two keys differing
    /// only in case stay separate; the same holds for globals and attempts.
    /// </summary>
    public Dictionary<string, NLangVariable> Locals { get; set; } = new(StringComparer.Ordinal);
    public Dictionary<string, NLangVariable> Globals { get; set; } = new(StringComparer.Ordinal);
    public List<NLangStackFrame> Stack { get; set; } = [];
    public List<NLangTraceEvent> Trace { get; set; } = [];
    public List<NLangAgentHandoff> AgentHandoffs { get; set; } = [];
    /// <summary>
    /// Ordinal string keys mapped to counts, starting empty.
    /// </summary>
    public Dictionary<string, int> Attempts { get; set; } = new(StringComparer.Ordinal);
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public NLangPanelState Panel { get; set; } = new();
}

internal sealed class NLangStackFrame
{
    public int Pc { get; set; }
    public string File { get; set; } = "";
    public string Path { get; set; } = "";
    public string CurrentStepId { get; set; } = "";
    public string LoopId { get; set; } = "";
    public int Iteration { get; set; } = -1;
    public string Status { get; set; } = "";
}

/// <summary>
/// Agent kind defaults to "codex" like the options, but the sender name starts empty instead of
/// "nlang-runtime", so callers must fill it in.
/// </summary>
internal sealed class NLangAgentOpenRequest
{
    public string InstanceId { get; set; } = "";
    public string Role { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string AgentKind { get; set; } = "codex";
    public string Workdir { get; set; } = "";
    public string SenderName { get; set; } = "";
}

internal sealed class NLangAgentOpenResult
{
    public bool Success { get; set; }
    public string Verdict { get; set; } = "";
    public string Error { get; set; } = "";
    public string TerminalId { get; set; } = "";
}

/// <summary>
/// Mode defaults to "queue", matching the default dispatch mode, and iteration defaults to -1 like
/// steps.
/// </summary>
internal sealed class NLangAgentDispatchRequest
{
    public string InstanceId { get; set; } = "";
    public int Pc { get; set; }
    public int Attempt { get; set; }
    public string Role { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string Action { get; set; } = "";
    public string Prompt { get; set; } = "";
    public string Mode { get; set; } = "queue";
    public string SenderName { get; set; } = "";
    public string StepId { get; set; } = "";
    public string File { get; set; } = "";
    public string LoopId { get; set; } = "";
    public int Iteration { get; set; } = -1;
}

/// <summary>
/// Validation stays null unless a result sets it, while writes always start as an empty list.
/// </summary>
internal sealed class NLangAgentDispatchResult
{
    public bool Success { get; set; }
    public string Verdict { get; set; } = "";
    public string Error { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string ResponseText { get; set; } = "";
    public List<NLangExecutionWrite> Writes { get; set; } = [];
    public NLangValidationResult? Validation { get; set; }
}
