/*
 * Declares the public JSON records that describe agents: how each is carried, whether it can take
 * a message now, its registry entry, and its audit row. Each property has a camelCase JSON name
 * and defaults to an empty string, false, zero or an empty list, so records with missing fields
 * still deserialize. AgentAuditRecord repeats most fields of the composer's AgentChatMessage. It
 * adds agentName and agentKind but has no clientMessageId, sourcePlugin or sourceFunction.
 */
using System.Text.Json.Serialization;

namespace Kebab.DalnoLor;

/// <summary>Which transport carries an agent (tui or sdk) and, for a TUI, its terminal.</summary>
public sealed class AgentTransportBinding
{
    [JsonPropertyName("type")] public string Type { get; set; } = "";
    [JsonPropertyName("agentKind")] public string AgentKind { get; set; } = "";
    /// <summary>
    /// Stays empty when the binding has no terminal.
    /// </summary>
    [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
    [JsonPropertyName("active")] public bool Active { get; set; }
    [JsonPropertyName("workdir")] public string Workdir { get; set; } = "";
    [JsonPropertyName("createdAt")] public string CreatedAt { get; set; } = "";
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
}

/// <summary>Whether an agent can take a message now, and why.</summary>
public sealed class AgentReadiness
{
    [JsonPropertyName("ready")] public bool Ready { get; set; }
    [JsonPropertyName("verdict")] public string Verdict { get; set; } = "";
    [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
    [JsonPropertyName("agentKind")] public string AgentKind { get; set; } = "";
    [JsonPropertyName("state")] public string State { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    /// <summary>
    /// Typed object, so System.Text.Json serializes whatever runtime value is stored; it is null
    /// when unset.
    /// </summary>
    [JsonPropertyName("debug")] public object? Debug { get; set; }
}

/// <summary>One registered agent as written to agent-composer/agents.json.</summary>
public sealed class AgentInfoRecord
{
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("kind")] public string Kind { get; set; } = "";
    [JsonPropertyName("runtimeType")] public string RuntimeType { get; set; } = "";
    [JsonPropertyName("terminalId")] public string TerminalId { get; set; } = "";
    [JsonPropertyName("updatedAt")] public string UpdatedAt { get; set; } = "";
}

/// <summary>One row of the agent message audit (agent-audit.sqlite).</summary>
public sealed class AgentAuditRecord
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("chatNumber")] public int ChatNumber { get; set; }
    [JsonPropertyName("at")] public string At { get; set; } = "";
    [JsonPropertyName("agentName")] public string AgentName { get; set; } = "";
    [JsonPropertyName("agentKind")] public string AgentKind { get; set; } = "";
    [JsonPropertyName("role")] public string Role { get; set; } = "";
    [JsonPropertyName("senderName")] public string SenderName { get; set; } = "";
    [JsonPropertyName("reason")] public string Reason { get; set; } = "";
    [JsonPropertyName("mode")] public string Mode { get; set; } = "";
    [JsonPropertyName("text")] public string Text { get; set; } = "";
    [JsonPropertyName("formattedText")] public string FormattedText { get; set; } = "";
    [JsonPropertyName("skills")] public List<string> Skills { get; set; } = new();
    [JsonPropertyName("attachments")] public List<AgentAttachment> Attachments { get; set; } = new();
    /// <summary>
    /// Null when the row holds no delivery result.
    /// </summary>
    [JsonPropertyName("delivery")] public AgentSendResult? Delivery { get; set; }
}
