/*
 * Keeps a record of each agent message in a SQLite file under the data directory and reads the
 * records back per agent. Append and Read each take one process-wide lock, make sure the table and
 * index exist, and open a fresh connection that is closed when they finish. Append numbers
 * messages per agent and stores the lists and the delivery result as JSON columns; ReadRecord
 * turns them back into objects and falls back to empty values when the JSON does not parse.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Data.Sqlite;
namespace Kebab.DalnoLor;


// 智能体消息的审计日志 ~ SQLite 存储 以便后续分析
public static class AgentAudit
{
    /// <summary>
    /// Serializes Append and Read within this process, so concurrent callers here cannot compute
    /// the same chat number.
    /// </summary>
    private static readonly object Gate = new();

    public static AgentAuditRecord Append(string agentName, string agentKind, string role, string sender, string text, string formattedText = "", IReadOnlyList<string>? skills = null, IReadOnlyList<AgentAttachment>? attachments = null, AgentSendResult? delivery = null, string reason = "", string mode = "")
    {
        lock (Gate)
        {
            EnsureSchema();
            using var conn = Open();
            using var tx = conn.BeginTransaction();
            using var cmd = conn.CreateCommand();
            cmd.Transaction = tx;
            // The next chat number for this agent is the highest so far plus one, so rows 1 to 3
            // give 4 and no rows give 1; it runs in the same transaction as the insert.
            cmd.CommandText = "SELECT COALESCE(MAX(chat_number), 0) + 1 FROM agent_audit WHERE agent_name = $agent_name";
            cmd.Parameters.AddWithValue("$agent_name", agentName ?? "");
            var number = Convert.ToInt32(cmd.ExecuteScalar());
            // Null inputs become empty strings, blank skill names and null attachments are
            // dropped, and each attachment is copied through CloneAttachment.
            var record = new AgentAuditRecord
            {
                Id = Guid.NewGuid().ToString("N"),
                ChatNumber = number,
                At = DateTime.UtcNow.ToString("O"),
                AgentName = agentName ?? "",
                AgentKind = agentKind ?? "",
                Role = role ?? "",
                SenderName = sender ?? "",
                Reason = reason ?? "",
                Mode = mode ?? "",
                Text = text ?? "",
                FormattedText = formattedText ?? "",
                Skills = skills?.Where(s => !string.IsNullOrWhiteSpace(s)).ToList() ?? new List<string>(),
                Attachments = attachments?.Where(a => a != null).Select(CloneAttachment).ToList() ?? new List<AgentAttachment>(),
                Delivery = delivery
            };
            using var insert = conn.CreateCommand();
            insert.Transaction = tx;
            insert.CommandText = @"
INSERT INTO agent_audit
(agent_name, chat_number, id, at, agent_kind, role, sender_name, reason, mode, text, formatted_text, skills_json, attachments_json, delivery_json)
VALUES
($agent_name, $chat_number, $id, $at, $agent_kind, $role, $sender_name, $reason, $mode, $text, $formatted_text, $skills_json, $attachments_json, $delivery_json)";
            insert.Parameters.AddWithValue("$agent_name", record.AgentName);
            insert.Parameters.AddWithValue("$chat_number", record.ChatNumber);
            insert.Parameters.AddWithValue("$id", record.Id);
            insert.Parameters.AddWithValue("$at", record.At);
            insert.Parameters.AddWithValue("$agent_kind", record.AgentKind);
            insert.Parameters.AddWithValue("$role", record.Role);
            insert.Parameters.AddWithValue("$sender_name", record.SenderName);
            insert.Parameters.AddWithValue("$reason", record.Reason);
            insert.Parameters.AddWithValue("$mode", record.Mode);
            insert.Parameters.AddWithValue("$text", record.Text);
            insert.Parameters.AddWithValue("$formatted_text", record.FormattedText);
            insert.Parameters.AddWithValue("$skills_json", JsonSerializer.Serialize(record.Skills, JsonOptions));
            insert.Parameters.AddWithValue("$attachments_json", JsonSerializer.Serialize(record.Attachments, JsonOptions));
            // A missing delivery is stored as SQL NULL, which ReadRecord maps back to null.
            insert.Parameters.AddWithValue("$delivery_json", record.Delivery == null ? DBNull.Value : JsonSerializer.Serialize(record.Delivery, JsonOptions));
            insert.ExecuteNonQuery();
            // Other connections see nothing until this commit; an exception before it disposes the
            // transaction without committing.
            tx.Commit();
            return record;
        }
    }

    public static IReadOnlyList<AgentAuditRecord> Read(string agentName, int limit = 500)
    {
        lock (Gate)
        {
            EnsureSchema();
            using var conn = Open();
            using var c = conn.CreateCommand();
            // A positive limit fetches the newest rows and then reverses them, while zero or a
            // negative value returns all rows; for chats 1 to 5 with limit 2 the query yields 5
            // and 4, which are returned as 4 and 5.
            c.CommandText = limit > 0
                ? "SELECT * FROM agent_audit WHERE agent_name = $agent_name ORDER BY chat_number DESC LIMIT $limit"
                : "SELECT * FROM agent_audit WHERE agent_name = $agent_name ORDER BY chat_number ASC";
            c.Parameters.AddWithValue("$agent_name", agentName ?? "");
            if (limit > 0) c.Parameters.AddWithValue("$limit", limit);
            var rows = new List<AgentAuditRecord>();
            using var r = c.ExecuteReader();
            while (r.Read()) rows.Add(ReadRecord(r));
            if (limit > 0) rows.Reverse();
            return rows;
        }
    }

    /// <summary>
    /// Columns are looked up by name; JSON that fails to parse yields empty lists, or a null
    /// delivery.
    /// </summary>
    private static AgentAuditRecord ReadRecord(SqliteDataReader reader) => new()
    {
        AgentName = reader.GetString(reader.GetOrdinal("agent_name")),
        ChatNumber = reader.GetInt32(reader.GetOrdinal("chat_number")),
        Id = reader.GetString(reader.GetOrdinal("id")),
        At = reader.GetString(reader.GetOrdinal("at")),
        AgentKind = reader.GetString(reader.GetOrdinal("agent_kind")),
        Role = reader.GetString(reader.GetOrdinal("role")),
        SenderName = reader.GetString(reader.GetOrdinal("sender_name")),
        Reason = reader.GetString(reader.GetOrdinal("reason")),
        Mode = reader.GetString(reader.GetOrdinal("mode")),
        Text = reader.GetString(reader.GetOrdinal("text")),
        FormattedText = reader.GetString(reader.GetOrdinal("formatted_text")),
        Skills = Deserialize<List<string>>(reader.GetString(reader.GetOrdinal("skills_json"))) ?? new List<string>(),
        Attachments = Deserialize<List<AgentAttachment>>(reader.GetString(reader.GetOrdinal("attachments_json"))) ?? new List<AgentAttachment>(),
        Delivery = reader.IsDBNull(reader.GetOrdinal("delivery_json")) ? null : Deserialize<AgentSendResult>(reader.GetString(reader.GetOrdinal("delivery_json")))
    };

    /// <summary>
    /// Returns the type's default value instead of throwing on malformed JSON.
    /// </summary>
    private static T? Deserialize<T>(string json)
    {
        try
        {
            return JsonSerializer.Deserialize<T>(json ?? "", JsonOptions);
        }
        catch
        {
            return default;
        }
    }

    /// <summary>
    /// Runs on every Append and Read, creating the directory, the table and its index on agent name
    /// and chat number when they are missing.
    /// </summary>
    private static void EnsureSchema()
    {
        Directory.CreateDirectory(AgentComposerRoot());
        using var conn = Open();
        using var c = conn.CreateCommand();
        c.CommandText = @"
CREATE TABLE IF NOT EXISTS agent_audit (
    agent_name TEXT NOT NULL,
    chat_number INTEGER NOT NULL,
    id TEXT PRIMARY KEY,
    at TEXT NOT NULL,
    agent_kind TEXT NOT NULL,
    role TEXT NOT NULL,
    sender_name TEXT NOT NULL,
    reason TEXT NOT NULL,
    mode TEXT NOT NULL,
    text TEXT NOT NULL,
    formatted_text TEXT NOT NULL,
    skills_json TEXT NOT NULL,
    attachments_json TEXT NOT NULL,
    delivery_json TEXT
);
CREATE INDEX IF NOT EXISTS idx_agent_audit_agent_chat ON agent_audit(agent_name, chat_number);";
        c.ExecuteNonQuery();
    }

    /// <summary>
    /// Each call returns a new open connection that the caller must dispose.
    /// </summary>
    private static SqliteConnection Open()
    {
        var conn = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = DatabasePath() }.ToString());
        conn.Open();
        return conn;
    }

    /// <summary>
    /// Copies an attachment with nulls replaced: a missing kind becomes "file", and other text
    /// fields become empty.
    /// </summary>
    private static AgentAttachment CloneAttachment(AgentAttachment a) => new()
    {
        Kind = a.Kind ?? "file",
        Name = a.Name ?? "",
        Path = a.Path ?? "",
        Url = a.Url ?? "",
        Id = a.Id ?? "",
        MimeType = a.MimeType ?? "",
        Size = a.Size,
        Base64 = a.Base64 ?? ""
    };

    /// <summary>
    /// IncludeFields makes public fields serialize as well as properties, and null members are left
    /// out of the JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    private static string AgentComposerRoot() => Path.Combine(Config.DataDir, "agent-composer");
    /// <summary>
    /// The database file lives at agent-composer/agent-audit.sqlite under Config.DataDir.
    /// </summary>
    private static string DatabasePath() => Path.Combine(AgentComposerRoot(), "agent-audit.sqlite");
}
