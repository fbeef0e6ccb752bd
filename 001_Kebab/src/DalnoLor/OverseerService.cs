using System.Text.Json;
using System.Text.Json.Nodes;
using Kebab.Shared.Json;

namespace Kebab.DalnoLor;

/// <summary>Settings for the dalnolor's optional bound assistant ("Overseer"), which patrols the working
/// agents and runs an interactive tool loop against a model endpoint.
/// Config in datadir/overseer.json — legacy datadir/floorwalker.json is still read; env overrides
/// KEBAB_OVERSEER_{ENABLED,BASEURL,APIKEY,MODEL} (legacy KEBAB_FLOORWALKER_ENABLED also accepted).</summary>
public sealed class OverseerConfig
{
    public static OverseerConfig Load()
    {
        var c = new OverseerConfig();
        try
        {
            var overseerPath = Path.Combine(Config.DataDir, "overseer.json");
            if (File.Exists(overseerPath))
            {
                var saved = JsonSerializer.Deserialize<OverseerConfig>(File.ReadAllText(overseerPath), JsonOptions);
                if (saved != null) c = saved;
            }
            else
            {
                var legacyPath = Path.Combine(Config.DataDir, "floorwalker.json");
                if (File.Exists(legacyPath))
                {
                    using var doc = JsonDocument.Parse(File.ReadAllText(legacyPath));
                    c.Enabled = JsonHelper.GetBoolOrDefault(JsonHelper.GetPropertyOrDefault(doc.RootElement, "enabled"), c.Enabled);
                    var legacyIter = JsonHelper.GetPropertyOrDefault(doc.RootElement, "iterIntervalSeconds");
                    if (legacyIter.ValueKind == JsonValueKind.Number) c.IterIntervalSeconds = Math.Max(10, legacyIter.GetInt32());
                    var legacySkills = JsonHelper.GetStringOrDefault(JsonHelper.GetPropertyOrDefault(doc.RootElement, "skillsApiUrl"), "");
                    if (!string.IsNullOrWhiteSpace(legacySkills)) c.SkillsApiUrl = legacySkills;
                }
            }
        }
        catch { }
        var env = Environment.GetEnvironmentVariable("KEBAB_OVERSEER_ENABLED");
        if (env == "1" || Environment.GetEnvironmentVariable("KEBAB_FLOORWALKER_ENABLED") == "1") c.Enabled = true;
        Env("KEBAB_OVERSEER_BASEURL", v => c.ApiBaseUrl = v);
        Env("KEBAB_OVERSEER_APIKEY", v => c.ApiKey = v);
        Env("KEBAB_OVERSEER_MODEL", v => c.Model = v);
        if (string.IsNullOrWhiteSpace(c.PatrolPrompt)) c.PatrolPrompt = DefaultPatrolPrompt;
        if (string.IsNullOrWhiteSpace(c.SystemPrompt)) c.SystemPrompt = DefaultSystemPrompt;
        return c;
    }

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        IncludeFields = true,
        WriteIndented = true
    };

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Config.DataDir);
            File.WriteAllText(Path.Combine(Config.DataDir, "overseer.json"), JsonSerializer.Serialize(this, JsonOptions));
        }
        catch { }
    }

    private static void Env(string name, Action<string> set)
    {
        var v = Environment.GetEnvironmentVariable(name);
        if (!string.IsNullOrWhiteSpace(v)) set(v);
    }

    public bool Enabled;
    public bool AutoActions;
    public bool AutoResume;
    public string Name = "overseer";
    public string ApiBaseUrl = "http://127.0.0.1:8010/v1";
    public string ApiKey = "YOUR_OVERSEER_API_KEY";
    public string Model = "";
    public string DashboardUrl = "http://203.0.113.146:8767/qwen36-api/";
    public string SkillsApiUrl = "http://203.0.113.146:8767/api/skills";
    public int IterIntervalSeconds = 60;
    public bool UseVision = true; // attach the live screenshot to the tui view each round
    /// <summary>When the patrol classifies an agent awaiting_input (and no deterministic rule fired),
    /// give the patrol model one shot at composing an answer from the prompt + the live screen.</summary>
    public bool AutoDecideEnabled = true;
    /// <summary>Minimum seconds between two auto-decide firings on the same agent — so a decision the
    /// TUI does not visibly absorb (or a fully unattended run) cannot loop-spam the same busy agent.</summary>
    public int AutoDecideTimeoutSeconds = 300;
    /// <summary>Disable reasoning on the patrol path.</summary>
    public bool DisableThinking = true;
    /// <summary>Sampling temperature.</summary>
    public double Temperature = 0.2;
    public int MaxTokens = 3000;
    public int MaxToolRounds = 8;            // hard cap per interaction
    public string PatrolPrompt = DefaultPatrolPrompt;
    public string SystemPrompt = DefaultSystemPrompt;
    /// <summary>Per-tool enable overrides.</summary>
    public Dictionary<string, bool> ToolToggles = new(StringComparer.OrdinalIgnoreCase);

    public const string DefaultPatrolPrompt =
        "You are the Overseer doing a maintenance check on ONE terminal agent of the dalnolor fleet. " +
        "You are given the agent's classified state plus its TUI screen (text, and a rendered screenshot if attached).\n" +
        "Decide the agent's real condition and the maintenance action. Reply with STRICT JSON only, no prose, no code fence:\n" +
        "{\"status\":\"working|idle|awaiting_input|broken|crashed|unknown\",\"broken_type\":\"none|need_login|usage_limit|forbidden|bad_network|server_busy|other\",\"action\":\"none|wait|send_continue|send_message|send_key|type_text|escalate\",\"action_arg\":\"\",\"note\":\"<=120 chars: what is this agent doing right now\"}\n" +
        "Guidance: actively streaming/working => action none. Finished with an empty prompt => none (status idle). " +
        "Never choose an approval key or arbitrary message for a command permission prompt: the host applies a narrow deterministic read-only/cancel policy. " +
        "Transport/network/server-busy error banner => send_continue. " +
        "A usage-limit banner whose stated reset/try-again time has already passed and the agent is just sitting idle => send_continue " +
        "(the host may already have handled this deterministically before you see it). A usage-limit banner still in effect " +
        "(reset time not yet reached) => escalate, since nothing can be done until it resets. " +
        "Login required or anything else requiring the owner's judgment => escalate with a clear note. " +
        "If a non-Claude-permission prompt is visibly waiting on a specific answer and you know the right reply, action=send_message with action_arg set to the exact text to send — keep this secondary to send_continue. " +
        "If a response must be typed slowly, use action=type_text with action_arg as full text; type each char with about 100ms spacing, then submit only if no trailing newline is present.";

    public const string DefaultSystemPrompt =
        "You are the Overseer of this dalnolor host — the computer owner's trusted representative running on a local, trustworthy model.\n" +
        "Your duty: keep the dalnolor working agents (claude/codex/... terminal agents) healthy and productive, and execute the owner's commands on this host.\n" +
        "Use your tools to inspect agents (list_agents, read_agent_tui), maintain them (send_message, send_key, run_patrol), manage the fleet (create_agent, stop_agent), and check history (read_journal).\n" +
        "Never guess agent state — check with tools first. Act decisively, then report succinctly what you observed and what you did.";
}

/// <summary>What the Overseer knows about one dalnolor agent.</summary>
public sealed class OverseerAgentSnapshot
{
    public bool AwaitingOrder;
    public bool Undeliverable;
    public int AwaitingCount;
    public int AwaitingInflightCount;
    public int AwaitingDeadLetterCount;
    public long AwaitingOverflowed;
    public long AwaitingDeadLettersPruned;
    public string AwaitingOldestAt = "";
    public string[] AwaitingTerminalIds = Array.Empty<string>();
    public string Name = "";
    public string Kind = "";
    public string TerminalId = "";
    public string State = ""; // work condition (working/idle/awaiting_input/broken)
    public string Reason = "";   // the classifier's one-liner — its reading of the screen
    public string Recent = "";   // what just scrolled past
    public string Workdir = "";
    public string[] Command = Array.Empty<string>();
}

/// <summary>The patrol's last decision about one agent.</summary>
public sealed class OverseerReport
{
    public string At = "";
    public string AgentName = "";
    public string State = "";       // work condition
    public string BrokenType = "";
    public string Reason = "";     // the classifier's reading
    public string Verdict = "";     // the model's one-liner
    public string Action = "";      // none/wait/send_continue/send_message/send_key/escalate
    public string ActionResult = "";
    public string Note = "";        // short human note about the decision
}

/// <summary>One line of the Overseer's journal.</summary>
public sealed class OverseerJournalEntry
{
    public string At = "";
    public string Agent = "";
    public string State = "";
    public string Note = "";
    public string Action = "";      // the decision taken
}

/// <summary>One row of the two-way patrol outbox/inbox.</summary>
public sealed class OverseerPatrolEvent
{
    public long Seq;
    public long Pass;
    public string At = "";
    public string Agent = "";
    public string Kind = "";
    public string Text = "";
}

/// <summary>Display and file representation for one chat-room message.</summary>
public sealed class OverseerChatMessage
{
    public string Id = "";
    public string At = "";
    public string Role = "";
    public string Sender = "";
    public string Text = "";
}

/// <summary>The shared per-agent learnings record, readable by the Overseer.</summary>
public sealed class DalnoLorAgentState
{
    public string Name = "";
    public string Kind = "";
    public string TerminalId = "";
    public string Workdir = "";
    public string[] Command = Array.Empty<string>();
    public string LastState = "";
    public string LastNote = "";
    public string UpdatedAt = "";
}

public sealed class OverseerTool
{
    public string Name = "";
    public string Description = "";
    public bool DefaultEnabled = true;
    public JsonObject Parameters = new()
    {
        ["type"] = "object",
        ["properties"] = new JsonObject()
    };
    public Func<JsonElement, string> Handler;
}
