/*
 * Models for broker state stored as JSON, plus a helper that builds per-process log paths.
 * BrokerSnapshot records a running broker's address, token, pid and log file paths.
 * BrokerLogLayout.Build derives every path from a state file location (or an override root) and a
 * pid. Ensure and WriteMetadata then act on those paths, so Build must come first.
 * PendingAiDelivery.Sanitize trims a deserialized record and collapses an empty one to null.
 * CwdRecoveryEntry stores a command line and terminal size keyed by working directory.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.Shared.Models;

public sealed class BrokerSnapshot
{
    [JsonPropertyName("port")]
    public int Port { get; set; }

    [JsonPropertyName("host")]
    public string Host { get; set; } = "127.0.0.1";

    [JsonPropertyName("token")]
    public string Token { get; set; } = "";

    /// <summary>
    /// Nullable so a missing pid stays distinct from zero.
    /// </summary>
    [JsonPropertyName("pid")]
    public int? Pid { get; set; }

    [JsonPropertyName("startedAt")]
    public string StartedAt { get; set; }

    [JsonPropertyName("logRootDir")]
    public string LogRootDir { get; set; }

    [JsonPropertyName("logDir")]
    public string LogDir { get; set; }

    [JsonPropertyName("stderrFile")]
    public string StderrFile { get; set; }

    [JsonPropertyName("stdoutStderrFile")]
    public string StdoutStderrFile { get; set; }

    [JsonPropertyName("runtimeLogFile")]
    public string RuntimeLogFile { get; set; }

    [JsonPropertyName("inputLogFile")]
    public string InputLogFile { get; set; }

    [JsonPropertyName("tuiAuditLogFile")]
    public string TuiAuditLogFile { get; set; }

    [JsonPropertyName("latestTuiFile")]
    public string LatestTuiFile { get; set; }

    [JsonPropertyName("metadataFile")]
    public string MetadataFile { get; set; }

    /// <summary>
    /// Nullable so an absent limit stays distinct from zero.
    /// </summary>
    [JsonPropertyName("maxSessions")]
    public int? MaxSessions { get; set; }

    [JsonPropertyName("brokerLogFile")]
    public string BrokerLogFile { get; set; }
}

public sealed class BrokerLogLayout
{
    public string LogRootDir { get; set; }
    public string LogDir { get; set; }
    public int? Pid { get; set; }
    public string InputLogFile { get; set; }
    public string TuiAuditLogFile { get; set; }
    public string LatestTuiFile { get; set; }
    public string RuntimeLogFile { get; set; }
    public string StderrFile { get; set; }
    public string StdoutStderrFile { get; set; }
    public string MetadataFile { get; set; }

    public static BrokerLogLayout Build(string stateFile, int? pid, string rootDirOverride = null)
    {
        // A blank override falls back to "log/brokers" beside the state file. With an empty
        // stateFile the current directory itself goes to GetDirectoryName, so its parent is used:
        // cwd /a/b yields /a/log/brokers.
        string root = string.IsNullOrWhiteSpace(rootDirOverride)
            ? Path.Combine(Path.GetDirectoryName(string.IsNullOrEmpty(stateFile) ? Directory.GetCurrentDirectory() : stateFile), "log", "brokers")
            : rootDirOverride.Trim();

        // Null, zero and negative pids all become null and share the "broker_unknown" folder; pid
        // 42 gives "broker_42".
        int? normalizedPid = pid.HasValue && pid.Value > 0 ? pid.Value : null;
        string dirName = normalizedPid.HasValue ? $"broker_{normalizedPid.Value}" : "broker_unknown";
        string logDir = Path.Combine(root, dirName);
        return new BrokerLogLayout
        {
            LogRootDir = root,
            LogDir = logDir,
            Pid = normalizedPid,
            InputLogFile = Path.Combine(logDir, "input.log"),
            TuiAuditLogFile = Path.Combine(logDir, "tui.jsonl"),
            LatestTuiFile = Path.Combine(logDir, "latestTUI.txt"),
            RuntimeLogFile = Path.Combine(logDir, "runtime.jsonl"),
            StderrFile = Path.Combine(logDir, "stderr.log"),
            StdoutStderrFile = Path.Combine(logDir, "stdout_stderr.log"),
            MetadataFile = Path.Combine(logDir, "metadata.json"),
        };
    }

    /// <summary>
    /// Creates LogDir and opens each file for append so it exists without losing earlier content.
    /// ReadWrite sharing lets other open handles coexist. Null or empty paths are skipped, and the
    /// metadata file is left to WriteMetadata.
    /// </summary>
    public void Ensure()
    {
        Directory.CreateDirectory(LogDir);
        string[] files = { InputLogFile, TuiAuditLogFile, LatestTuiFile, RuntimeLogFile, StderrFile, StdoutStderrFile };
        foreach (string file in files)
        {
            if (string.IsNullOrEmpty(file)) continue;
            using (File.Open(file, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
            {
            }
        }
    }

    public void WriteMetadata(object payload)
    {
        // With no metadata path this is a no-op. The directory is recreated so this works without
        // Ensure. Each call overwrites the whole file with pretty JSON plus a trailing newline.
        if (string.IsNullOrEmpty(MetadataFile)) return;
        Directory.CreateDirectory(Path.GetDirectoryName(MetadataFile));
        File.WriteAllText(MetadataFile, JsonSerializer.Serialize(payload, KebabJson.PrettyOptions) + "\n");
    }
}

public sealed class PendingAiDelivery
{
    [JsonPropertyName("deliveryId")]
    public string DeliveryId { get; set; }
    [JsonPropertyName("senderName")]
    public string SenderName { get; set; } = "";
    [JsonPropertyName("reason")]
    public string Reason { get; set; } = "";
    [JsonPropertyName("mode")]
    public string Mode { get; set; } = "queue";
    [JsonPropertyName("waitingFor")]
    public string WaitingFor { get; set; } = "";
    [JsonPropertyName("requestedAt")]
    public string RequestedAt { get; set; }
    [JsonPropertyName("messageText")]
    public string MessageText { get; set; } = "";
    [JsonPropertyName("messagePreview")]
    public string MessagePreview { get; set; } = "";

    /// <summary>
    /// Returns null for null input or when sender, reason, requestedAt, text and preview are all
    /// blank. DeliveryId, Mode and WaitingFor alone don't keep a record, so one holding only mode
    /// "direct" yields null. Blank mode becomes "queue", blank id becomes null, and RequestedAt is
    /// kept untrimmed.
    /// </summary>
    public static PendingAiDelivery Sanitize(PendingAiDelivery raw)
    {
        if (raw == null) return null;
        string senderName = (raw.SenderName ?? "").Trim();
        string reason = (raw.Reason ?? "").Trim();
        string mode = ((raw.Mode ?? "").Trim() == "") ? "queue" : raw.Mode.Trim();
        string waitingFor = (raw.WaitingFor ?? "").Trim();
        string requestedAt = string.IsNullOrEmpty(raw.RequestedAt) ? null : raw.RequestedAt;
        string messageText = (raw.MessageText ?? "").Trim();
        string messagePreview = (raw.MessagePreview ?? "").Trim();
        if (senderName == "" && reason == "" && requestedAt == null && messageText == "" && messagePreview == "") return null;
        var deliveryId = raw.DeliveryId?.Trim();
        return new PendingAiDelivery
        {
            DeliveryId = string.IsNullOrEmpty(deliveryId) ? null : deliveryId,
            SenderName = senderName,
            Reason = reason,
            Mode = mode,
            WaitingFor = waitingFor,
            RequestedAt = requestedAt,
            MessageText = messageText,
            MessagePreview = messagePreview,
        };
    }
}

public sealed class CwdRecoveryEntry
{
    [JsonPropertyName("workdir")]
    public string Workdir { get; set; } = "";
    [JsonPropertyName("name")]
    public string Name { get; set; } = "";
    /// <summary>
    /// The initializer survives when the key is absent from the JSON, so such entries get an empty
    /// list rather than null.
    /// </summary>
    [JsonPropertyName("command")]
    public List<string> Command { get; set; } = new();
    [JsonPropertyName("lastStartedAt")]
    public string LastStartedAt { get; set; }
    [JsonPropertyName("cols")]
    public int? Cols { get; set; }
    [JsonPropertyName("rows")]
    public int? Rows { get; set; }
}
