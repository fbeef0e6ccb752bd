/*
 * Holds one audit record of a host-changing operation as a flat data object with settable
 * properties and no behavior. Every string property defaults to "" and every number to zero, so a
 * partly filled entry still serializes without nulls. Each property carries an explicit JSON name,
 * which fixes the on-disk and wire field names however the serializer is configured.
 */
using System.Text.Json;

namespace Kebab.DalnoLor;

/// <summary>Operator-visible, redacted host mutation audit. Targets are stable
/// identities, never prose or raw environment/header dumps.</summary>
internal sealed class OperationAuditEntry
{
    /// <summary>
    /// The explicit camelCase name stays stable even if serializer options change naming policy, so
    /// stored records written earlier still bind to this property.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("id")]
    public string Id { get; set; } = "";

    /// <summary>
    /// At is kept as a string; no timestamp format is enforced here.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("at")]
    public string At { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("status")]
    public int Status { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("durationMs")]
    public long DurationMs { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("module")]
    public string Module { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("operation")]
    public string Operation { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("target")]
    public string Target { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("actor")]
    public string Actor { get; set; } = "";

    /// <summary>
    /// The caller and parent process ids default to 0 when unset.
    /// </summary>
    [System.Text.Json.Serialization.JsonPropertyName("callerPid")]
    public int CallerPid { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("parentPid")]
    public int ParentPid { get; set; }

    [System.Text.Json.Serialization.JsonPropertyName("source")]
    public string Source { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("outcome")]
    public string Outcome { get; set; } = "";

    [System.Text.Json.Serialization.JsonPropertyName("detail")]
    public string Detail { get; set; } = "";
}
