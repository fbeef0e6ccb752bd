/*
 * Holds the JSON shape of one terminal session as stored in the running-terminals file.
 * RunningTerminalsState keeps a session only when Id is non-empty, groups recovery by Workdir,
 * picks recovery times from the first non-null of CreatedAt, UpdatedAt, LastOutputAt and
 * LastPromptAt, and uses the broker fields to derive the owning broker and match sessions to it.
 * Times are kept as strings and are parsed only where compared.
 */
using System.Text.Json.Serialization;

namespace Kebab.Shared.Models;

public sealed class SessionSnapshot
{
    [JsonPropertyName("id")]
    public string Id { get; set; } = "";

    [JsonPropertyName("name")]
    public string Name { get; set; } = "";

    [JsonPropertyName("pid")]
    public int? Pid { get; set; }

    [JsonPropertyName("status")]
    public string Status { get; set; } = "";

    [JsonPropertyName("command")]
    public List<string> Command { get; set; }

    [JsonPropertyName("workdir")]
    public string Workdir { get; set; }

    [JsonPropertyName("cols")]
    public int? Cols { get; set; }

    [JsonPropertyName("rows")]
    public int? Rows { get; set; }

    [JsonPropertyName("createdAt")]
    public string CreatedAt { get; set; }

    [JsonPropertyName("updatedAt")]
    public string UpdatedAt { get; set; }

    [JsonPropertyName("lastOutputAt")]
    public string LastOutputAt { get; set; }

    [JsonPropertyName("lastPromptAt")]
    public string LastPromptAt { get; set; }

    [JsonPropertyName("isIdle")]
    public bool? IsIdle { get; set; }

    [JsonPropertyName("idlePattern")]
    public string IdlePattern { get; set; }

    [JsonPropertyName("brokerHost")]
    public string BrokerHost { get; set; }

    [JsonPropertyName("brokerToken")]
    public string BrokerToken { get; set; }

    [JsonPropertyName("brokerPid")]
    public int? BrokerPid { get; set; }

    /// <summary>
    /// Must be positive for this session to contribute a broker candidate or match a broker by host
    /// and port.
    /// </summary>
    [JsonPropertyName("brokerPort")]
    public int? BrokerPort { get; set; }

    /// <summary>
    /// Together with BrokerPid, forms the "pid|startedAt" owner key that Merge uses to replace one
    /// broker's sessions.
    /// </summary>
    [JsonPropertyName("brokerStartedAt")]
    public string BrokerStartedAt { get; set; }

    [JsonPropertyName("brokerLogDir")]
    public string BrokerLogDir { get; set; }

    [JsonPropertyName("brokerStderrFile")]
    public string BrokerStderrFile { get; set; }

    [JsonPropertyName("brokerStdoutStderrFile")]
    public string BrokerStdoutStderrFile { get; set; }

    [JsonPropertyName("brokerRuntimeLogFile")]
    public string BrokerRuntimeLogFile { get; set; }

    [JsonPropertyName("brokerInputLogFile")]
    public string BrokerInputLogFile { get; set; }

    [JsonPropertyName("brokerTuiAuditLogFile")]
    public string BrokerTuiAuditLogFile { get; set; }

    [JsonPropertyName("brokerLatestTuiFile")]
    public string BrokerLatestTuiFile { get; set; }

    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; set; }

    [JsonPropertyName("exitReason")]
    public string ExitReason { get; set; }

    [JsonPropertyName("exitReasonDetail")]
    public string ExitReasonDetail { get; set; }

    [JsonPropertyName("exitAt")]
    public string ExitAt { get; set; }
}
