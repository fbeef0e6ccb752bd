/*
 * Keeps a process-wide registry of agents and binds terminal sessions to TUI agents of a detected
 * kind. Host code plugs in terminal listing, snapshots and terminal I/O through the Use* methods.
 * StartMaintainer then runs Keep on a background thread. Keep reads each terminal's screen tail or
 * process tree, picks a kind, and creates, reuses or drops the agent bound to that terminal, using
 * factories registered per kind. Every Register or Unregister rewrites a JSON summary under the
 * data directory. The registry and the binding map sit behind two separate locks, and Agents and
 * TuiAgents hand out copies rather than the live list.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.Shared.AgentComposer;

namespace Kebab.DalnoLor;

public static class AgentRuntime
{
    /// <summary>
    /// Describes one terminal through delegates. The defaults return empty values or do nothing, so
    /// callers can invoke them without null checks.
    /// </summary>
    public sealed class TerminalRef
    {
        public string Id = "";
        public string Name = "";
        public Func<string> ReadTuiTail = () => "";
        public Func<IReadOnlyList<string>> ReadProcessTree = Array.Empty<string>;
        public Action<string> SendInput = _ => { };
    }

    /// <summary>
    /// Guarded by RegistryGate. TuiGate separately guards TuiFactories and BoundByTerminal.
    /// </summary>
    private static readonly List<AbstractAgent> Registry = new();
    private static readonly object RegistryGate = new();
    private static readonly object TuiGate = new();
    /// <summary>
    /// IncludeFields lets field-based record types serialize and deserialize. Null members are left
    /// out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = false,
        IncludeFields = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };
    /// <summary>
    /// Kinds match case-insensitively, so "Claude" and "claude" reach the same factory.
    /// </summary>
    private static readonly Dictionary<string, Func<TerminalRef, AbstractTUIAgent>> TuiFactories = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps a terminal id, compared ordinally, to the one TUI agent currently bound to it.
    /// </summary>
    private static readonly Dictionary<string, AbstractTUIAgent> BoundByTerminal = new(StringComparer.Ordinal);
    private static Thread? _thread;
    /// <summary>
    /// Volatile so the maintainer thread sees the write made by StopMaintainer.
    /// </summary>
    private static volatile bool _running;
    private static Func<IReadOnlyList<TerminalRef>> _terminalSource = () => Array.Empty<TerminalRef>();
    private static Func<List<JsonElement>> _terminalSnapshots = () => new List<JsonElement>();
    /// <summary>
    /// Null until UseTerminalIo is called; until then the SendInput and CreateTerminal wrappers
    /// answer with a 503 result.
    /// </summary>
    private static Func<string, string, string, string, (int status, string body)>? _sendInput;
    private static Func<string, string, string, string, (int status, string body)>? _sendKey;
    private static Func<string, string, string[], int, int, (int status, string body)>? _createTerminal;
    private static Func<string>? _skillsDirectoryUrl;

    /// <summary>
    /// Returns a copy taken under the lock, so callers can enumerate it while other threads
    /// register or unregister agents.
    /// </summary>
    public static IReadOnlyList<AbstractAgent> Agents
    {
        get
        {
            lock (RegistryGate)
                return Registry.ToArray();
        }
    }

    public static IReadOnlyList<AbstractTUIAgent> TuiAgents => Agents.OfType<AbstractTUIAgent>().ToArray();

    /// <summary>
    /// A blank name gives null. The match ignores case, and among duplicate names the earliest
    /// still-registered agent wins.
    /// </summary>
    public static AbstractAgent? Find(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return null;
        lock (RegistryGate)
            return Registry.FirstOrDefault(a => string.Equals(a.Name, name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes this same instance and any agent bound to the same non-blank terminal id before
    /// adding, so re-registering moves the agent to the end. After a Register, a terminal has at
    /// most one registered TUI agent. The file is written after the lock is released.
    /// </summary>
    public static void Register(AbstractAgent agent)
    {
        if (agent is null)
            return;
        lock (RegistryGate)
        {
            Registry.RemoveAll(a => ReferenceEquals(a, agent) || SameRuntimeBinding(a, agent));
            Registry.Add(agent);
        }
        PersistAgentInfo();
    }

    public static void Unregister(AbstractAgent agent)
    {
        if (agent is null)
            return;
        lock (RegistryGate)
            Registry.Remove(agent);
        PersistAgentInfo();
    }

    /// <summary>
    /// A missing, unreadable or malformed file, or JSON null, all yield an empty list instead of an
    /// exception.
    /// </summary>
    public static IReadOnlyList<AgentInfoRecord> LoadAgentInfo()
    {
        try
        {
            var path = AgentInfoPath();
            if (!File.Exists(path))
                return Array.Empty<AgentInfoRecord>();
            return JsonSerializer.Deserialize<List<AgentInfoRecord>>(File.ReadAllText(path), JsonOptions) ?? [];
        }
        catch
        {
            return Array.Empty<AgentInfoRecord>();
        }
    }

    private static void PersistAgentInfo()
    {
        try
        {
            // One round-trip ("O") UTC timestamp is shared by every record in a single write.
            var now = DateTime.UtcNow.ToString("O");
            // Reads the Agents copy and sorts names case-insensitively, so the file order does not
            // depend on registration order.
            var records = Agents
                .Select(a => new AgentInfoRecord
                {
                    Name = a.Name ?? "",
                    Kind = a.Kind ?? "",
                    RuntimeType = a.GetType().Name,
                    TerminalId = (a as AbstractTUIAgent)?.TerminalId ?? "",
                    UpdatedAt = now
                })
                .OrderBy(a => a.Name, StringComparer.OrdinalIgnoreCase)
                .ToList();
            // Creates the agent-composer folder on first write; this does nothing if it already
            // exists.
            Directory.CreateDirectory(AgentComposerRoot());
            File.WriteAllText(AgentInfoPath(), JsonSerializer.Serialize(records, JsonOptions));
        }
        catch
        {
            // Metadata persistence is best-effort. Runtime state remains in memory.
        }
    }

    /// <summary>
    /// Passing null restores the empty source. Keep then sees no live terminals and drops every
    /// binding on its next pass.
    /// </summary>
    public static void UseTerminalSource(Func<IReadOnlyList<TerminalRef>> terminalSource)
    {
        _terminalSource = terminalSource ?? (() => Array.Empty<TerminalRef>());
    }

    public static void UseTerminalSnapshots(Func<List<JsonElement>> terminalSnapshots)
    {
        _terminalSnapshots = terminalSnapshots ?? (() => new List<JsonElement>());
    }

    /// <summary>
    /// A failing snapshot provider yields an empty list instead of throwing.
    /// </summary>
    public static List<JsonElement> TerminalSnapshots()
    {
        try { return _terminalSnapshots?.Invoke() ?? new List<JsonElement>(); }
        catch { return new List<JsonElement>(); }
    }

    /// <summary>
    /// Any of the three may be null; each wrapper falls back on its own.
    /// </summary>
    public static void UseTerminalIo(
        Func<string, string, string, string, (int status, string body)> sendInput,
        Func<string, string, string, string, (int status, string body)> sendKey,
        Func<string, string, string[], int, int, (int status, string body)> createTerminal)
    {
        _sendInput = sendInput;
        _sendKey = sendKey;
        _createTerminal = createTerminal;
    }

    public static void UseSkillsDirectoryUrl(Func<string> provider)
    {
        _skillsDirectoryUrl = provider;
    }

    public static string SkillsDirectoryUrl()
    {
        // Without a provider, this falls back to the loopback skills endpoint on Config.Port.
        return _skillsDirectoryUrl?.Invoke() ?? $"http://127.0.0.1:{Config.Port}/api/skills";
    }

    public static (int status, string body) SendInput(string terminalId, string text, string senderName, string reason)
    {
        return _sendInput?.Invoke(terminalId, text, senderName, reason)
            ?? MissingTerminalCapability("send-input");
    }

    /// <summary>
    /// With no key handler, the key argument is not used. CR LF is sent through SendInput instead,
    /// which in turn answers 503 if no input handler is set either.
    /// </summary>
    public static (int status, string body) SendKey(string terminalId, string key, string senderName, string reason)
    {
        return _sendKey?.Invoke(terminalId, key, senderName, reason)
            ?? SendInput(terminalId, "\r\n", senderName, reason);
    }

    public static (int status, string body) CreateTerminal(string name, string workdir, string[] command, int cols, int rows)
    {
        return _createTerminal?.Invoke(name, workdir, command, cols, rows)
            ?? MissingTerminalCapability("create-terminal");
    }

    /// <summary>
    /// A blank kind or a null factory is ignored. A later registration for the same kind replaces
    /// the earlier one.
    /// </summary>
    public static void RegisterTuiFactory(string kind, Func<TerminalRef, AbstractTUIAgent> factory)
    {
        if (string.IsNullOrWhiteSpace(kind) || factory is null)
            return;
        lock (TuiGate)
            TuiFactories[kind] = factory;
    }

    /// <summary>
    /// Binds a terminal explicitly, even one the terminal source does not list yet. Blank id or
    /// kind gives null.
    /// </summary>
    public static AbstractTUIAgent? BindTerminalAsTuiAgent(string terminalId, string kind, string fallbackName = "")
    {
        if (string.IsNullOrWhiteSpace(terminalId) || string.IsNullOrWhiteSpace(kind))
            return null;
        var terminal = FindTerminalRef(terminalId) ?? new TerminalRef
        {
            Id = terminalId,
            Name = string.IsNullOrWhiteSpace(fallbackName) ? terminalId : fallbackName,
            ReadTuiTail = () => FindTerminalRef(terminalId)?.ReadTuiTail() ?? "",
            ReadProcessTree = () => FindTerminalRef(terminalId)?.ReadProcessTree() ?? Array.Empty<string>(),
            SendInput = text =>
            {
                // Input goes through the runtime wrapper under a fixed sender and reason. Its
                // status result and any exception are discarded.
                try { _ = SendInput(terminalId, text, "agentcomposer", "tui-agent"); } catch { }
            }
        };
        return BindTerminal(terminal, kind);
    }

    /// <summary>
    /// Returns early while already running, so repeated calls do not start a second thread. The
    /// default tick is 2 seconds.
    /// </summary>
    public static void StartMaintainer(TimeSpan? tick = null)
    {
        if (_running)
            return;
        _running = true;
        var interval = tick ?? TimeSpan.FromSeconds(2);
        _thread = new Thread(() =>
        {
            while (_running)
            {
                try { Keep(); } catch { /* keep maintainer alive across unexpected faults */ }
                Thread.Sleep(interval);
            }
        })
        {
            // A background thread, so it does not keep the process alive on shutdown.
            IsBackground = true,
            Name = "agent-maintainer"
        };
        _thread.Start();
    }

    /// <summary>
    /// Runs one maintenance pass over all terminals. It detects each terminal's kind, binds or
    /// drops agents, runs each bound agent's maintain logic, and then removes bindings for
    /// terminals no longer listed.
    /// </summary>
    public static void Keep()
    {
        var terminals = _terminalSource?.Invoke() ?? Array.Empty<TerminalRef>();
        var live = new HashSet<string>(StringComparer.Ordinal);
        foreach (var terminal in terminals)
        {
            // Terminals with a null or empty id are skipped and never enter the live set.
            if (terminal is null || string.IsNullOrEmpty(terminal.Id))
                continue;
            live.Add(terminal.Id);
            var tui = "";
            // A failing read counts as an empty tail.
            try { tui = terminal.ReadTuiTail() ?? ""; } catch { }
            var kind = AgentUtilities.DetectTuiKind(tui);
            // The process tree is consulted only when the screen tail yields no kind.
            if (string.IsNullOrEmpty(kind))
            {
                IReadOnlyList<string> process = Array.Empty<string>();
                try { process = terminal.ReadProcessTree() ?? Array.Empty<string>(); } catch { }
                kind = AgentUtilities.DetectKindByProcessTree(process);
            }
            AbstractTUIAgent? bound;
            lock (TuiGate)
                BoundByTerminal.TryGetValue(terminal.Id, out bound);
            // A terminal with no detectable kind loses any agent bound to it but still counts as
            // live.
            if (string.IsNullOrEmpty(kind))
            {
                if (bound is not null)
                    DropBinding(terminal.Id, bound);
                continue;
            }
            // BindTerminal returns the existing agent when the kind is unchanged, so steady
            // terminals keep the same agent instance across passes.
            bound = BindTerminal(terminal, kind);
            if (bound is not null)
            {
                // Errors in one agent's maintain logic are swallowed so the rest of the pass still
                // runs.
                try { bound.AgentMaintainLogic(); } catch { }
            }
        }
        // Drop bindings whose terminals vanished so they stop reporting stale state.
        lock (TuiGate)
        {
            // ToArray snapshots the stale ids first, so the dictionary is not modified while it is
            // being enumerated.
            foreach (var id in BoundByTerminal.Keys.Where(k => !live.Contains(k)).ToArray())
            {
                Unregister(BoundByTerminal[id]);
                BoundByTerminal.Remove(id);
            }
        }
    }

    /// <summary>
    /// Only clears the flag. The loop exits after its current Keep and sleep, and the thread is not
    /// joined.
    /// </summary>
    public static void StopMaintainer()
    {
        _running = false;
    }

    /// <summary>
    /// Removes the map entry before unregistering, so Keep stops treating the terminal as bound
    /// even if unregistering throws.
    /// </summary>
    private static void DropBinding(string id, AbstractTUIAgent agent)
    {
        lock (TuiGate)
            BoundByTerminal.Remove(id);
        Unregister(agent);
    }

    /// <summary>
    /// Returns the bound agent when its kind matches (ignoring case). On a kind change, the old
    /// binding is dropped first, a new agent is built from the kind's factory, recorded in the map
    /// and registered. Register then evicts any other agent with the same terminal id.
    /// </summary>
    private static AbstractTUIAgent? BindTerminal(TerminalRef terminal, string kind)
    {
        if (terminal is null || string.IsNullOrWhiteSpace(terminal.Id) || string.IsNullOrWhiteSpace(kind))
            return null;
        AbstractTUIAgent? existing;
        lock (TuiGate)
            BoundByTerminal.TryGetValue(terminal.Id, out existing);
        if (existing is not null && string.Equals(existing.Kind, kind, StringComparison.OrdinalIgnoreCase))
            return existing;
        if (existing is not null)
            DropBinding(terminal.Id, existing);
        Func<TerminalRef, AbstractTUIAgent>? factory;
        lock (TuiGate)
            TuiFactories.TryGetValue(kind, out factory);
        // With no factory for the kind, the result is null, and a previous binding of a different
        // kind has already been dropped.
        if (factory is null)
            return null;
        existing = factory(terminal);
        existing.BindTerminal(terminal.Id);
        lock (TuiGate)
            BoundByTerminal[terminal.Id] = existing;
        Register(existing);
        return existing;
    }

    /// <summary>
    /// Invokes the whole terminal source on each call and matches the id ordinally. A throwing
    /// source gives null.
    /// </summary>
    private static TerminalRef? FindTerminalRef(string terminalId)
    {
        try
        {
            return (_terminalSource?.Invoke() ?? Array.Empty<TerminalRef>())
                .FirstOrDefault(t => string.Equals(t?.Id, terminalId, StringComparison.Ordinal));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Blank ids never match, so agents without a terminal id are deduplicated only by reference.
    /// </summary>
    private static bool SameRuntimeBinding(AbstractAgent left, AbstractAgent right)
    {
        var leftId = (left as AbstractTUIAgent)?.TerminalId;
        var rightId = (right as AbstractTUIAgent)?.TerminalId;
        return !string.IsNullOrWhiteSpace(leftId) && string.Equals(leftId, rightId, StringComparison.Ordinal);
    }

    /// <summary>
    /// For example, "send-input" gives status 503 with body {"ok":false,"error":"send-input
    /// unavailable"}.
    /// </summary>
    private static (int status, string body) MissingTerminalCapability(string capability)
    {
        return (503, JsonSerializer.Serialize(new { ok = false, error = capability + " unavailable" }));
    }

    private static string AgentComposerRoot()
        => Path.Combine(Config.DataDir, "agent-composer");

    /// <summary>
    /// Resolves to Config.DataDir/agent-composer/agents.json, which both LoadAgentInfo and
    /// PersistAgentInfo use.
    /// </summary>
    private static string AgentInfoPath()
        => Path.Combine(AgentComposerRoot(), "agents.json");
}
