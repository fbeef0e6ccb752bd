using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>
/// A named value of an NLang instance. Type is "data" or "resource", Scope "local" or "global",
/// Origin tells where it came from ("stack:file", "instance:id", "agent-composer").
/// </summary>
internal sealed class NLangVariable
{
    public string Name { get; set; } = "";
    public string Type { get; set; } = "";
    public string Scope { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Value { get; set; } = "";

    public NLangVariable() { }

    [JsonConstructor]
    public NLangVariable(string name, string type, string scope, string origin, string value)
    {
        Name = name ?? "";
        Type = type ?? "";
        Scope = scope ?? "";
        Origin = origin ?? "";
        Value = value ?? "";
    }

    public NLangVariable Clone() => new(Name, Type, Scope, Origin, Value);
}

/// <summary>A line/column range in a program file, one-based.</summary>
internal sealed class NLangTextRange
{
    public int LineStart { get; set; }
    public int ColStart { get; set; }
    public int LineEnd { get; set; }
    public int ColEnd { get; set; }
}

/// <summary>One variable write produced by executing a step.</summary>
internal sealed class NLangExecutionWrite
{
    public string Scope { get; set; } = "local";
    public string Name { get; set; } = "";
    public string Value { get; set; } = "";
}

/// <summary>The verdict of validating a step.</summary>
internal sealed class NLangValidationResult
{
    public bool Accepted { get; set; }
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}

/// <summary>A record of an agent being opened or dispatched for a role.</summary>
internal sealed class NLangAgentHandoff
{
    public string Kind { get; set; } = "";
    public string Role { get; set; } = "";
    public string AgentName { get; set; } = "";
    public string Action { get; set; } = "";
    public string StepId { get; set; } = "";
    public int Pc { get; set; }
    public int Attempt { get; set; }
    public bool Success { get; set; }
    public string Verdict { get; set; } = "";
    public string Error { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string ResponseText { get; set; } = "";
}

/// <summary>A snapshot of what the instance shows: the marked step, variables, stack and handoffs.</summary>
internal sealed class NLangPanelState
{
    public string CurrentFile { get; set; } = "";
    public string CurrentStepId { get; set; } = "";
    public string MarkedText { get; set; } = "";
    public NLangTextRange? Range { get; set; }
    public string LoopId { get; set; } = "";
    public int Iteration { get; set; } = -1;
    public List<string> Locals { get; set; } = [];
    public List<string> Globals { get; set; } = [];
    public List<string> Stack { get; set; } = [];
    public List<string> AgentHandoffs { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
}

/// <summary>One entry of an instance's trace (compile, execute, validate, transition, agent events).</summary>
internal sealed class NLangTraceEvent
{
    public string Type { get; set; } = "";
    public string File { get; set; } = "";
    public string Agent { get; set; } = "";
    public string Role { get; set; } = "";
    public string Action { get; set; } = "";
    public string Verdict { get; set; } = "";
    public string StepId { get; set; } = "";
    public string StepText { get; set; } = "";
    public string FromStepId { get; set; } = "";
    public string ToStepId { get; set; } = "";
    public string LoopId { get; set; } = "";
    public int Pc { get; set; }
    public int PcFrom { get; set; }
    public int PcTo { get; set; }
    public int Iteration { get; set; } = -1;
    public int Attempt { get; set; }
    public bool DeliverySuccess { get; set; }
    public string DeliveryError { get; set; } = "";
    public string DeliveryTerminalId { get; set; } = "";
    public string ResponseText { get; set; } = "";
    public List<string> Stack { get; set; } = [];
    public List<string> Warnings { get; set; } = [];
    public List<string> Errors { get; set; } = [];
    public List<NLangExecutionWrite> Writes { get; set; } = [];
    public NLangPanelState? Panel { get; set; }
}
