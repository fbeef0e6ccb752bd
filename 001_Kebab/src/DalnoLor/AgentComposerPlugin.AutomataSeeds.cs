using System.Text.Json;
using System.Text.Json.Serialization;
using Kebab.DalnoLor;
using Kebab.Shared;
using Kebab.Shared.AgentComposer;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.RegularExpressions;

namespace Kebab.DalnoLor;

internal static partial class AgentComposerPlugin
{
    // ---------------------------------------------------------------- automata

    internal static void SeedOfficialAutomata(string root) {
        void Write(string plugin, string file, string content) {
            // The file argument may include a subfolder, as the htdocs pages do.
            var p = Path.Combine(root, plugin, file);
            // This is needed for the htdocs subfolder. CreateDirectory does nothing when the
            // folder already exists.
            Directory.CreateDirectory(Path.GetDirectoryName(p)!);
            // The encoder writes no byte-order mark, so each manifest and script starts with its
            // first real character. WriteAllText overwrites, so every seed run replaces local
            // edits to these official files.
            File.WriteAllText(p, content, new System.Text.UTF8Encoding(false));
        }
        // main.js repeats these defaults as its fallbacks (the message text and the 120-second
        // cooldown), so change both together.
        Write("ai-loop", "manifest.json", """
{
  "name": "ai-loop",
  "displayName": "AI Loop",
  "description": "Periodically nudges the bound agent with a prompt while it sits idle — kebab port of TerminalMan's ai-loop.",
  "version": "1.0",
  "defaultIntervalSeconds": 60,
  "funcs": [
    {
      "name": "loop",
      "description": "Send the configured message when the agent is idle/completed.",
      "defaultConfig": { "message": "continue your work according to plan; if everything is done, reply DONE and stop.", "onlyWhenIdle": true, "cooldownSeconds": 120 }
    }
  ]
}
""");
        // Only an explicit false turns off onlyWhenIdle. lastSentAt is saved after the chat call
        // whatever it returns, so the cooldown starts even when nothing was delivered.
        // cooldownSeconds 0 lets it send on every idle tick.
        Write("ai-loop", "main.js", """
// Official automata: ai-loop. input = {agentName, config, nowMs}; `kebab` is the host API.
exports.loop = function (input) {
  var cfg = input.config || {};
  var st = kebab.state();
  if (!st.found) return { skipped: 'agent has no terminal' };
  var s = String(st.agentState || '');
  if (cfg.onlyWhenIdle !== false && s !== 'completed' && s !== 'idle') return { skipped: 'agent busy: ' + s };
  var store = kebab.getStore();
  var cooldownMs = (cfg.cooldownSeconds == null ? 120 : cfg.cooldownSeconds) * 1000;
  if (store.lastSentAt && kebab.now() - store.lastSentAt < cooldownMs) return { skipped: 'cooldown' };
  var message = cfg.message || 'continue your work according to plan; if everything is done, reply DONE and stop.';
  var sent = kebab.chat(message, 'queue');
  store.lastSentAt = kebab.now();
  kebab.setStore(store);
  return { sent: sent, message: message };
};
""");
        Write("ai-loop", Path.Combine("htdocs", "index.html"), """
<!doctype html><html><head><meta charset="utf-8"><title>AI Loop automata</title>
<style>body{font-family:ui-monospace,monospace;background:#0b0e13;color:#d7dde6;padding:24px;max-width:760px;margin:auto;line-height:1.5}code,pre{background:#000;padding:2px 5px;border:1px solid #2a3140}h1{color:#ffbd3f}</style></head><body>
<h1>AI Loop</h1>
<p>Keeps an agent working by re-prompting it whenever it goes idle — the kebab equivalent of TerminalMan's <code>ai-loop</code>.</p>
<h3>Func <code>loop</code></h3>
<p>Every interval: read the agent's live state; if it is <code>idle</code>/<code>completed</code> (and the cooldown has passed) deliver the configured message through the normal agent-composer chat lane.</p>
<h3>Config</h3>
<pre>{
  "message": "continue your work according to plan; ...",
  "onlyWhenIdle": true,
  "cooldownSeconds": 120
}</pre>
<p>Address: <code>plugins/ai-loop/loop</code></p>
</body></html>
""");
        // The 300 seconds here match the script's fallback when cooldownSeconds is absent.
        Write("broken-process", "manifest.json", """
{
  "name": "broken-process",
  "displayName": "Broken Process Healer",
  "description": "Detects recoverable fault screens (usage limit, bad request, connection blips) and types a recovery message instead of leaving the agent stranded.",
  "version": "1.0",
  "defaultIntervalSeconds": 30,
  "funcs": [
    {
      "name": "heal",
      "description": "If the TUI shows a recoverable fault, send the recovery message (default: continue).",
      "defaultConfig": { "message": "continue", "cooldownSeconds": 300 }
    }
  ]
}
""");
        // This is a verbatim string, not a raw one. Each doubled quote inside is written as a
        // single quote, and the regex backslashes reach the script unchanged. A match in the last
        // 15 non-blank lines of the lower-cased screen, or "broken" in agentReason, types the
        // message and Enter, unless the agent is working. The
        // word boundaries keep 429 and the 5xx codes from matching inside longer numbers. The
        // script heals at most once per cooldownSeconds (default 300), and 0 removes the wait.
        Write("broken-process", "main.js", @"// Official automata: broken-process. Types `continue` (configurable) into agents whose
// screens show recoverable faults: usage limits with passed resets, bad requests,
// transient connection/server errors.
exports.heal = function (input) {
  var cfg = input.config || {};
  var st = kebab.state();
  if (!st.found) return { skipped: 'agent has no terminal' };
  if (st.agentState === 'working') return { skipped: 'working' };
  // Only the last 15 non-blank lines count: a banner already healed stays in the scrollback.
  var recent = String(kebab.readTui() || '').toLowerCase().split('\n').filter(function (l) { return l.trim().length > 0; });
  var tui = recent.slice(Math.max(0, recent.length - 15)).join('\n');
  // ""usage limit"" alone matches codex's benign ""1 usage limit reset available"" banner —
  // require reached/exceeded phrasing.
  var faultRe = /usage limit (reached|exceeded)|(hit|reached) your usage limit|rate limit|too many requests|bad request|api error|connection (error|reset|refused|closed)|econnreset|etimedout|stream disconnected|overloaded|server (error|busy)|\b(429|500|502|503|529)\b/;
  var broken = faultRe.test(tui) || /broken/.test(String(st.agentReason || ''));
  if (!broken) return { skipped: 'healthy' };
  var store = kebab.getStore();
  var cooldownMs = (cfg.cooldownSeconds == null ? 300 : cfg.cooldownSeconds) * 1000;
  if (store.lastHealAt && kebab.now() - store.lastHealAt < cooldownMs) return { skipped: 'cooldown' };
  var message = cfg.message || 'continue';
  kebab.type(message);
  kebab.key('enter');
  store.lastHealAt = kebab.now();
  store.healCount = (store.healCount || 0) + 1;
  kebab.setStore(store);
  return { healed: true, message: message, healCount: store.healCount };
};");
        // main.js reads every key listed here, with the same value as its fallback. Keys missing
        // from a binding's config take those fallbacks.
        Write("claude-recovery", "manifest.json", """
{
  "name": "claude-recovery",
  "displayName": "Claude Recovery",
  "description": "Classifies Claude Code fault screens (API 500/529, truncated stream, usage/session/weekly/Opus limits, 429, context overflow, auth) and applies the documented recovery for each; escalates the ones no keystroke can fix.",
  "version": "1.0",
  "defaultIntervalSeconds": 30,
  "funcs": [
    {
      "name": "recover",
      "description": "Detect the fault class on the agent's screen and apply its specific recovery.",
      "defaultConfig": {
        "resumeMessage": "continue",
        "retryCooldownSeconds": 60,
        "maxRetriesPerFault": 5,
        "usageLimitHoldMinutes": 30,
        "liveWindowLines": 15,
        "allowCompact": true,
        "allowModelSwitch": true,
        "notifyOnEscalation": true
      }
    }
  ]
}
""");
        Write("claude-recovery", "main.js", @"// Official automata: claude-recovery.
// Fault classes and their recoveries come from the Claude Code error reference; each
// class has its own cooldown and attempt cap so a hard-down agent is never hammered.
var CLASSES = [
  // benign — Claude is already retrying by itself, touching it would cancel the turn
  { id: 'self-retrying', action: 'wait',
    re: /waiting for api response|will retry in/ },

  // auth / billing / policy: no keystroke fixes these, a human must act
  { id: 'auth', action: 'escalate',
    re: /please run \/login|oauth token (has expired|revoked)|login expired|not logged in|invalid api key|could not resolve authentication method|authentication_error|api error:\s*401|organization has (been disabled|disabled)/ },
  { id: 'credit', action: 'escalate',
    re: /credit balance is too low|usage credits required/ },
  { id: 'policy', action: 'escalate',
    re: /violate our usage policy|safeguards flagged this message|safety measures that flagged|can't help with this\. start a new session/ },

  // context overflow: /compact is the documented fix
  { id: 'compaction-failed', action: 'escape-compact',
    re: /error during compaction|conversation too long/ },
  { id: 'context-overflow', action: 'compact',
    re: /prompt is too long|context exceeds the .*token limit|tokens past the .*compaction window|request too large \(max 32mb\)/ },

  // limits
  { id: 'opus-limit', action: 'switch-model',
    re: /hit your opus limit/ },
  { id: 'usage-limit', action: 'wait-for-reset',
    re: /hit your (session|weekly|5-hour) limit|usage limit reached|limit will reset at|\/rate-limit-options|stop and wait for limit to reset/ },
  { id: 'rate-limit', action: 'retry',
    re: /temporarily limiting requests|request rejected \(429\)|\b429\b|too many requests/ },

  // truncated response: the docs literally say reply ""continue""
  { id: 'partial-response', action: 'resume',
    re: /(server error|connection closed|response stalled) mid-?(response|stream)|the response above may be incomplete/ },

  // server + transport: retry the last prompt
  { id: 'server-error', action: 'retry',
    re: /api error:?\s*5\d\d|internal server error|repeated 529|overloaded|request timed out|is temporarily unavailable/ },
  { id: 'transport', action: 'retry',
    re: /unable to connect to api|fetch failed|socket is closed|econnreset|econnrefused|etimedout|enotfound|socket hang up|stream disconnected|bad gateway|service unavailable|gateway timeout/ }
];

function hashScreen(text) {
  // cheap FNV-1a over the visible text; only used to tell ""static banner"" from
  // ""still streaming"" between two ticks
  var h = 2166136261;
  var s = String(text || '');
  for (var i = 0; i < s.length; i++) { h ^= s.charCodeAt(i); h = (h * 16777619) >>> 0; }
  return h.toString(36) + ':' + s.length;
}

function minutesUntilResetText(tui) {
  // ""resets 3:45pm"", ""your limit will reset at 3pm (America/New_York)""
  var m = /reset(?:s)?(?: at)?\s+(\d{1,2})(?::(\d{2}))?\s*(am|pm)?/i.exec(tui);
  if (!m) return null;
  try {
    var hour = parseInt(m[1], 10);
    var min = m[2] ? parseInt(m[2], 10) : 0;
    var ap = (m[3] || '').toLowerCase();
    if (ap === 'pm' && hour < 12) hour += 12;
    if (ap === 'am' && hour === 12) hour = 0;
    var now = new Date();
    var target = new Date(now.getTime());
    target.setHours(hour, min, 0, 0);
    if (target.getTime() <= now.getTime()) target.setTime(target.getTime() + 24 * 3600 * 1000);
    var mins = Math.ceil((target.getTime() - now.getTime()) / 60000);
    return (mins > 0 && mins < 24 * 60) ? mins : null;
  } catch (e) { return null; }
}

exports.recover = function (input) {
  var cfg = input.config || {};
  var st = kebab.state();
  if (!st.found) return { skipped: 'agent has no terminal' };

  var store = kebab.getStore();
  store.attempts = store.attempts || {};
  var now = kebab.now();

  var tui = String(kebab.readTui() || '');
  var lower = tui.toLowerCase();

  // Claude only prints ""esc to interrupt"" while a turn is actually live. If that is
  // on screen the work is already moving and nothing here should touch it.
  if (/esc to interrupt/.test(lower)) {
    store.lastScreenHash = '';
    kebab.setStore(store);
    return { skipped: 'turn is live (esc to interrupt visible)' };
  }

  // Only the LIVE region counts. A banner we already recovered from stays in the
  // scrollback forever, and scanning the whole screen made the plugin ""recover"" the
  // same 529 again on every tick — resending prompts to a perfectly healthy agent.
  // The fault that matters is the one still sitting just above the prompt.
  var liveWindow = (cfg.liveWindowLines == null ? 15 : cfg.liveWindowLines);
  var recent = lower.split('\n').filter(function (l) { return l.trim().length > 0; });
  var live = recent.slice(Math.max(0, recent.length - liveWindow)).join('\n');

  var cls = null;
  for (var i = 0; i < CLASSES.length; i++) {
    if (CLASSES[i].re.test(live)) { cls = CLASSES[i]; break; }
  }

  // A usage-limit hold outranks everything — the agent is fine, the account is not —
  // but only while the limit is still on screen. Without this release the plugin would
  // stay asleep for the whole parsed window even after a human fixed it (upgraded the
  // plan, switched account) or the limit lifted early.
  if (store.holdUntil && now < store.holdUntil) {
    if (cls && cls.id === 'usage-limit') {
      return { skipped: 'holding for ' + Math.ceil((store.holdUntil - now) / 60000) + ' more minute(s) (' + (store.holdReason || 'limit') + ')' };
    }
    store.holdUntil = 0;
    store.holdReason = '';
    kebab.setStore(store);
  }

  // kebab's own classifier is the second opinion: it knows the per-agent prompt shapes
  // and can see faults the raw text scan misses.
  var verdict = {};
  try { verdict = kebab.classify() || {}; } catch (e) { verdict = {}; }
  if (!cls && verdict.faultKind) {
    var byKind = { 'usage-limit': 'usage-limit', 'auth-login': 'auth', 'connection-broken': 'transport', 'provider-rate-limit': 'rate-limit', 'startup-config': 'escalate-startup' };
    var mapped = byKind[verdict.faultKind];
    for (var j = 0; j < CLASSES.length; j++) if (CLASSES[j].id === mapped) { cls = CLASSES[j]; break; }
    if (!cls && mapped === 'escalate-startup') cls = { id: 'startup-config', action: 'escalate', re: null };
  }

  // Last resort: claude paints its error banners amber/red. If the wording changed
  // under us but a warm-coloured banner line is on screen next to an ""error"" word,
  // treat it as a server error rather than calling a broken agent healthy.
  if (!cls) {
    try {
      var colored = kebab.readTuiColored() || [];
      for (var c = 0; c < colored.length; c++) {
        var ln = colored[c];
        if (!/error|failed|unavailable/i.test(ln.text || '')) continue;
        var warm = (ln.spans || []).some(function (sp) {
          if (!sp.fg) return false;
          var r = parseInt(sp.fg.substr(1, 2), 16), g = parseInt(sp.fg.substr(3, 2), 16), b = parseInt(sp.fg.substr(5, 2), 16);
          return r > 150 && b < 120 && r > b + 60;      // amber / orange / red
        });
        if (warm) { cls = { id: 'coloured-error-banner', action: 'retry', re: null }; break; }
      }
    } catch (e) {}
  }

  if (!cls) {
    if (store.lastFault || store.notified) {
      store.lastFault = ''; store.attempts = {}; store.notified = {};
      kebab.setStore(store);
    }
    return { skipped: 'healthy', agentState: st.agentState || '' };
  }
  if (cls.action === 'wait') return { skipped: 'claude is retrying by itself', fault: cls.id };

  // Never interrupt a turn that is actually producing output — but ""working"" alone is
  // NOT that signal: kebab reports a faulted claude as state=working with
  // auxState=broken (see ClaudeCodeTUIAgent.TestStatus), which is exactly the case we
  // exist to fix. Only a working agent that kebab does NOT consider broken is left
  // alone. A visible human draft is also left alone: typing would clobber it.
  var working = String(verdict.agentState || st.agentState || '') === 'working';
  var brokenAux = String(verdict.agentAuxState || '') === 'broken' || !!verdict.faultKind;
  var screenHash = hashScreen(live);
  var screenChanged = store.lastScreenHash !== screenHash;
  store.lastScreenHash = screenHash;
  if (working && !brokenAux && screenChanged && cls.action !== 'escalate') {
    // Output is still moving and kebab does not consider the agent broken: give it one
    // more interval. A real fault banner is static, so it survives to the next tick;
    // a live stream does not, and we never cut a healthy turn short.
    kebab.setStore(store);
    return { skipped: 'screen still changing; will confirm next tick', fault: cls.id };
  }
  if (verdict.draftVisible && cls.action !== 'escalate') {
    return { skipped: 'human draft on screen', fault: cls.id };
  }

  var cooldownMs = (cfg.retryCooldownSeconds == null ? 60 : cfg.retryCooldownSeconds) * 1000;
  if (store.lastActionAt && now - store.lastActionAt < cooldownMs) {
    return { skipped: 'cooldown', fault: cls.id };
  }
  var attempts = store.attempts[cls.id] || 0;
  var maxRetries = cfg.maxRetriesPerFault == null ? 5 : cfg.maxRetriesPerFault;

  function note(done, detail) {
    store.lastFault = cls.id;
    store.lastActionAt = kebab.now();
    store.attempts[cls.id] = attempts + 1;
    store.healCount = (store.healCount || 0) + (done ? 1 : 0);
    kebab.setStore(store);
    return { fault: cls.id, action: cls.action, applied: done, attempt: attempts + 1, detail: detail || '' };
  }
  function escalate(reason) {
    store.lastFault = cls.id;
    store.lastActionAt = kebab.now();
    store.attempts[cls.id] = attempts + 1;
    // Say it ONCE per fault. Re-posting ""needs a human"" every interval buries the
    // real conversation under machine chatter; the counter resets when the screen
    // goes healthy again, so a genuinely new occurrence still gets announced.
    store.notified = store.notified || {};
    var already = !!store.notified[cls.id];
    store.notified[cls.id] = true;
    kebab.setStore(store);
    var msg = input.agentName + ' needs a human — ' + cls.id + ' (' + reason + ')';
    kebab.log(msg);
    if (cfg.notifyOnEscalation !== false && !already) { try { kebab.chat(msg, 'queue'); } catch (e) {} }
    return { fault: cls.id, action: 'escalate', applied: false, escalated: true, notified: !already, detail: reason };
  }

  if (cls.action === 'escalate') return escalate('not recoverable by keystrokes');
  if (attempts >= maxRetries) return escalate('gave up after ' + attempts + ' attempts');

  if (cls.action === 'wait-for-reset') {
    var mins = minutesUntilResetText(tui);
    if (mins == null) mins = cfg.usageLimitHoldMinutes == null ? 30 : cfg.usageLimitHoldMinutes;
    store.holdUntil = kebab.now() + mins * 60000;
    store.holdReason = cls.id;
    store.lastFault = cls.id;
    kebab.setStore(store);
    kebab.log('usage limit — holding ' + mins + ' minute(s) before retrying');
    return { fault: cls.id, action: 'wait-for-reset', applied: true, holdMinutes: mins };
  }
  if (cls.action === 'compact' || cls.action === 'escape-compact') {
    if (cfg.allowCompact === false) return escalate('context overflow but allowCompact is off');
    if (cls.action === 'escape-compact') { kebab.key('escape'); kebab.key('escape'); }
    kebab.type('/compact');
    kebab.key('enter');
    return note(true, 'sent /compact');
  }
  if (cls.action === 'switch-model') {
    if (cfg.allowModelSwitch === false) return escalate('opus limit but allowModelSwitch is off');
    kebab.type('/model');
    kebab.key('enter');
    return note(true, 'opened /model so a non-Opus model can take over');
  }
  if (cls.action === 'resume') {
    kebab.type(cfg.resumeMessage || 'continue');
    kebab.key('enter');
    return note(true, 'replied continue to a truncated response');
  }
  if (cls.action === 'retry') {
    // Recall the last prompt and resend it — the documented fix for a transient 500.
    kebab.key('up');
    kebab.key('enter');
    return note(true, 'resent the last prompt');
  }
  return { fault: cls.id, action: cls.action, applied: false, detail: 'no handler' };
};");
        // This page describes the classes and config in claude-recovery's main.js. When a class is
        // added or its action changes, update this table with it.
        Write("claude-recovery", Path.Combine("htdocs", "index.html"), """
<!doctype html><html><head><meta charset="utf-8"><title>Claude Recovery automata</title>
<style>body{font-family:ui-monospace,monospace;background:#0b0e13;color:#d7dde6;padding:24px;max-width:860px;margin:auto;line-height:1.55}code,pre{background:#000;padding:2px 5px;border:1px solid #2a3140}h1{color:#ffbd3f}table{border-collapse:collapse;width:100%;margin:10px 0}th,td{border:1px solid #2a3140;padding:6px 8px;text-align:left;font-size:12px;vertical-align:top}th{color:#ffbd3f}</style></head><body>
<h1>Claude Recovery</h1>
<p>Watches one Claude Code agent, classifies whatever fault is on its screen, and applies the recovery that
fault actually calls for. It is deliberately narrower than <code>broken-process</code>, which types
<code>continue</code> at anything that looks wrong — that is the correct answer for a truncated response and
the wrong answer for a context overflow, an Opus-only limit, or an expired login.</p>
<h3>Func <code>recover</code></h3>
<table>
  <tr><th>Screen says</th><th>Class</th><th>What this does</th></tr>
  <tr><td>Waiting for API response · will retry in</td><td>self-retrying</td><td>nothing — Claude is already retrying, input would cancel the turn</td></tr>
  <tr><td>Server error / Connection closed / Response stalled mid-response</td><td>partial-response</td><td>replies <code>continue</code></td></tr>
  <tr><td>API Error 500 / 529 Overloaded / Request timed out / ECONNRESET / fetch failed</td><td>server-error, transport</td><td>presses Up + Enter to resend the last prompt, with cooldown and an attempt cap</td></tr>
  <tr><td>Prompt is too long / Context exceeds the N-token limit</td><td>context-overflow</td><td>sends <code>/compact</code></td></tr>
  <tr><td>Error during compaction: Conversation too long</td><td>compaction-failed</td><td>Esc Esc then <code>/compact</code></td></tr>
  <tr><td>You've hit your Opus limit</td><td>opus-limit</td><td>opens <code>/model</code> — the Opus limit does not block other models</td></tr>
  <tr><td>session / weekly limit, "limit will reset at 3pm"</td><td>usage-limit</td><td>parses the reset time and holds until then instead of hammering</td></tr>
  <tr><td>429 / server is temporarily limiting requests</td><td>rate-limit</td><td>waits out the cooldown, then resends</td></tr>
  <tr><td>Please run /login, OAuth token expired, Invalid API key</td><td>auth</td><td><b>escalates</b> — posts to the agent chat, types nothing</td></tr>
  <tr><td>Credit balance is too low</td><td>credit</td><td><b>escalates</b></td></tr>
  <tr><td>Usage-policy refusal / safety flag</td><td>policy</td><td><b>escalates</b> — needs a new session and human judgement</td></tr>
</table>
<h3>Safety rules</h3>
<ul>
  <li>Never types while the agent is <code>working</code> — that would cancel a live turn.</li>
  <li>Per-fault attempt cap (<code>maxRetriesPerFault</code>); once exceeded it escalates instead of retrying forever.</li>
  <li>Counters reset as soon as the screen is healthy again, so a recovered agent starts fresh.</li>
  <li>kebab's own classifier (<code>kebab.classify().faultKind</code>) is consulted as a second opinion.</li>
</ul>
<h3>Config</h3>
<pre>{
  "resumeMessage": "continue",
  "retryCooldownSeconds": 60,
  "maxRetriesPerFault": 5,
  "usageLimitHoldMinutes": 30,
  "allowCompact": true,
  "allowModelSwitch": true,
  "notifyOnEscalation": true
}</pre>
<p>Address: <code>plugins/claude-recovery/recover</code></p>
</body></html>
""");
        Write("broken-process", Path.Combine("htdocs", "index.html"), """
<!doctype html><html><head><meta charset="utf-8"><title>Broken Process Healer automata</title>
<style>body{font-family:ui-monospace,monospace;background:#0b0e13;color:#d7dde6;padding:24px;max-width:760px;margin:auto;line-height:1.5}code,pre{background:#000;padding:2px 5px;border:1px solid #2a3140}h1{color:#ffbd3f}</style></head><body>
<h1>Broken Process Healer</h1>
<p>Watches the bound agent's terminal for recoverable fault screens — usage/rate limits, bad requests, connection resets, 5xx — and answers with a recovery message (default <code>continue</code>) typed straight into the TUI.</p>
<h3>Func <code>heal</code></h3>
<p>Runs every interval; a per-binding cooldown (default 5 min) prevents hammering a hard-down agent.</p>
<h3>Config</h3>
<pre>{ "message": "continue", "cooldownSeconds": 300 }</pre>
<p>Address: <code>plugins/broken-process/heal</code></p>
</body></html>
""");
    }

    /// <summary>
    /// Clone detaches the value from its JsonDocument, so it stays usable after that document is
    /// disposed. Booleans, null and undefined yield null instead of a config.
    /// </summary>
    static JsonElement? CloneAutomataConfig(JsonElement value)
        => value.ValueKind is JsonValueKind.Object or JsonValueKind.Array or JsonValueKind.String or JsonValueKind.Number
            ? value.Clone() : null;
    /// <summary>
    /// These test hooks reach the private runner and seeder. The runner is called with an empty
    /// string as its last argument.
    /// </summary>
    internal static string InternalRunAutomataForTest(string plugin, string func, string agentName, JsonElement? config) => RunAutomataFunc(plugin, func, agentName, config, "");
    internal static void InternalSeedAutomataForTest(string root) => SeedOfficialAutomata(root);
    /// <summary>
    /// Reads match property names regardless of case. Null properties are left out when writing.
    /// </summary>
    static readonly JsonSerializerOptions AgentComposerJsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    static readonly object Sync = new();
    /// <summary>
    /// One client is shared by every request. Its 15-second timeout applies to each call made
    /// through it.
    /// </summary>
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };
    static readonly (string Id, string Name, string Summary)[] ProcessorDescriptors =
    {
        ("claude-transport-recovery", "Claude Transport Recovery", "Sends a reset/resume prompt when a Claude transport error is visible, or after a Claude provider temporary rate-limit prompt has waited."),
        ("claude-usage-limit-options", "Claude Usage Limit Options", "Handles Claude usage-limit option screens when the wait/reset option is visible."),
        ("codex-transport-retry", "Codex Transport Retry", "Tracks visible Codex stream-disconnect transport errors and retry/continue eligibility."),
        ("background-terminal-guard", "Background Terminal Guard", "Tracks long background-terminal waits and guidance eligibility."),
        ("codex-auto-yes-interaction", "Codex Auto Yes Interaction", "Tracks visible Codex yes-confirmation prompts."),
        ("stranded-working-continue", "Stranded Working Continue", "Tracks working TUI sessions that need unchanged-output continuation handling."),
    };
    /// <summary>
    /// Ordinal set, so state names must match exactly, case included.
    /// </summary>
    static readonly HashSet<string> NonIdleVisibleStates = new(StringComparer.Ordinal)
    {
        "stuck",
        "typing",
        "type-stale",
        "draft-visible",
        "queued-followup-visible",
        "queued-editor-visible",
        "stranded-visible",
    };
    // Longer/more specific first: "cursor" and "trae" are substrings of "cursor-agent"
    // and "trae-cli".
    static readonly (string Pattern, string Kind)[] CommandKindPatterns =
    {
        ("cursor-agent", "cursor"),
        ("cursor", "cursor"),
        ("gemini", "gemini"),
        ("claude", "claude"),
        ("codex", "codex"),
        ("opencode", "opencode"),
        ("trae-cli", "trae"),
        ("trae", "trae"),
        ("hermes", "hermes"),
        ("qwen", "qwen"),
        ("aider", "aider"),
        ("amp", "amp"),
    };

    static readonly object AgentComposerSettingsGate = new();
    static readonly object DeliveryPumpLifecycleGate = new();
    /// <summary>
    /// Dictionary is not thread-safe, so the per-terminal anchor lists must only be read or changed
    /// while holding this lock.
    /// </summary>
    static readonly object _anchorLock = new();
    static readonly Dictionary<string, List<InFlightAnchor>> _inFlightByTerminal = new();
    static readonly TimeSpan AnchorTtl = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Ordinal, so field names count only in their exact case.
    /// </summary>
    static readonly HashSet<string> AwaitingContentFields = new(StringComparer.Ordinal)
    {
        "message", "prompt", "senderName", "reason", "mode", "sendAt",
    };
    /// <summary>
    /// Ordinal as well. A name differing only in case is not treated as a server field.
    /// </summary>
    static readonly HashSet<string> AwaitingServerFields = new(StringComparer.Ordinal)
    {
        // kebab-local
        "targetAgentName", "terminalId", "transport", "expectedAgentName",
        "state", "claimId", "claimedAt", "expiresAt", "lastAttemptAt",
        "deadLetterAt", "deadLetterReason", "supersededBy",
        "verdict", "verdictReason", "retryAfterAt", "attempts",
        "queuedAt", "updatedAt",
        // Tmn stack extras — kebab opaques these, never interprets them
        "sourcePlugin", "sourceFunction",
    };
    /// <summary>
    /// Returns true only for a non-empty screen containing "[pasted content" in any case, followed
    /// by a word boundary. Null and empty give false.
    /// </summary>
    internal static bool IsPastedContentVisible(string? tui)
        => !string.IsNullOrEmpty(tui) && Regex.IsMatch(tui, @"\[pasted content\b", RegexOptions.IgnoreCase);

    /// <summary>
    /// Keys differing only in case share one entry.
    /// </summary>
    static readonly ConcurrentDictionary<string, List<ProgressNote>> ChatProgress = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Keys differing only in case share one verdict.
    /// </summary>
    static readonly ConcurrentDictionary<string, OverseerVerdictOverlay> OverseerVerdicts = new(StringComparer.OrdinalIgnoreCase);
    static readonly AgentEventEngine EventEngine = new(AgentEventRingSize, null);

    static readonly object AutomataSync = new();
    // binding store + run results are in-memory only: restarting kebab resets them.
    static readonly Dictionary<string, long> AutomataLastRun = new();
    static readonly Dictionary<string, string> AutomataLastResult = new();
    static readonly Dictionary<string, string> AutomataStores = new();
    // Run log across all automata.
    static readonly LinkedList<AutomataRunRecord> AutomataRuns = new();
    /// <summary>
    /// Case-insensitive. Each name matches a folder that SeedOfficialAutomata writes.
    /// </summary>
    static readonly HashSet<string> OfficialAutomataNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "ai-loop",
        "broken-process",
        "claude-recovery",
    };

    sealed partial record ApiResponse(int StatusCode, object Text);
}
