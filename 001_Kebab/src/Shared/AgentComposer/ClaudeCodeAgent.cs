/*
 * Defines the Claude agent profile and two invokers that turn an SdkInvocation into an
 * SdkInvocationResult with paired Verdict and State strings. The profile's invoker runs an inline
 * Python script that calls the agent SDK, passing the key and a JSON payload through environment
 * variables, and reads the script's last output line as JSON. The second invoker posts straight to
 * an HTTP messages endpoint. In both invokers a missing key or an unsupported attachment returns a
 * failure before any process starts or any request is sent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer.Invokers;
using Kebab.Shared.Models;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Claude Code")]
public sealed class ClaudeCodeAgent : AbstractAgent
{
public override string Kind => "claude";
public override string Chunking => "claude";
public override bool RecognizesProgress => true;
public override bool SupportsSdk => true;
public override string HeadlessCommand => "claude -p";
public override string SourceUrl => "https://code.claude.com/docs/en/agent-sdk/quickstart";
public override string SdkKind => "sdk-claude";
public override string InstallCommand => "npm install -g @anthropic-ai/claude-code; pip install claude-agent-sdk";
public override string AdapterStatusReason => "source-backed TUI/headless profile and Claude Agent SDK invoker exist";
public override string[] BinaryNames => new[] { "claude" };
public override string[] AuthEnvironment => new[] { "ANTHROPIC_API_KEY" };

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public override ISdkInvoker? CreateSdkInvoker() => new ClaudeAgentSdkInvoker();
}

/// <summary>
/// Its Kind string matches ClaudeCodeAgent.SdkKind, which is how a request for that SDK kind
/// reaches this invoker.
/// </summary>
public sealed class ClaudeAgentSdkInvoker : ISdkInvoker
{
public string Kind => "sdk-claude";

public async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
{
var key = AgentAdapterContract.ResolveApiKey(request.Config);
// A blank key fails as auth_failed before the interpreter is started.
if (string.IsNullOrWhiteSpace(key))
return new SdkInvocationResult { Ok = false, Verdict = "auth_failed", State = "auth-failed", Error = "ANTHROPIC_API_KEY or sdk apiKeyRef is required for Claude Agent SDK", SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" };

var prompt = BuildPrompt(request, out var unsupported);
// A single unsupported attachment rejects the whole request, and the error lists every unsupported
// name.
if (unsupported.Length > 0)
return new SdkInvocationResult { Ok = false, Verdict = "unsupported_media", State = "failed", Error = "Claude Agent SDK bridge only accepts text plus local file/image paths right now: " + string.Join(", ", unsupported), SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" };

// The message goes to the script as JSON in an environment variable instead of a command-line
// argument, so it needs no shell quoting.
var payload = JsonSerializer.Serialize(new { message = prompt });
// KEBAB_PYTHON overrides the interpreter; otherwise the bare name "python" is used.
var python = Environment.GetEnvironmentVariable("KEBAB_PYTHON") ?? "python";
// If the import fails, the script prints a missing_binary JSON object and exits with code 2.
// Otherwise it keeps each message's result or its non-blank string content, joins them with
// newlines, and prints one JSON line last.
var script = "import asyncio, json, os, sys\r\n" +
"try:\r\n" +
"    from claude_agent_sdk import query, ClaudeAgentOptions\r\n" +
"except Exception as exc:\r\n" +
"    print(json.dumps({\"ok\": False, \"verdict\": \"missing_binary\", \"state\": \"missing-binary\", \"error\": \"claude-agent-sdk import failed: \" + str(exc)}))\r\n" +
"    sys.exit(2)\r\n\r\n" +
"payload = json.loads(os.environ.get(\"KEBAB_CLAUDE_AGENT_SDK_PAYLOAD\") or \"{}\")\r\n\r\n" +
"async def main():\r\n" +
"    chunks = []\r\n" +
"    async for message in query(prompt=payload.get(\"message\", \"\"), options=ClaudeAgentOptions()):\r\n" +
"        value = getattr(message, \"result\", None)\r\n" +
"        if value:\r\n" +
"            chunks.append(str(value))\r\n" +
"            continue\r\n" +
"        content = getattr(message, \"content\", None)\r\n" +
"        if isinstance(content, str) and content.strip():\r\n" +
"            chunks.append(content)\r\n" +
"    print(json.dumps({\"ok\": True, \"verdict\": \"sent\", \"state\": \"completed\", \"response\": \"\\n\".join(chunks)}))\r\n\r\n" +
"asyncio.run(main())";
// The child process sees only these two added variables from this code, and it is cut off after
// 240 seconds.
var result = await ExternalSdkProcess.RunAsync(new ExternalSdkProcessRequest
{
FileName = python,
Arguments = new List<string> { "-c", script },
Environment = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
{
["ANTHROPIC_API_KEY"] = key,
["KEBAB_CLAUDE_AGENT_SDK_PAYLOAD"] = payload
},
TimeoutSeconds = 240
}).ConfigureAwait(false);

return ToSdkResult(result, request.Config);
}

/// <summary>
/// Builds the prompt text by appending attachment lines to the message. Markdown and link kinds add
/// "- name resource", using Url and falling back to Path. Any attachment with a path adds an
/// image-path or file-path line. Everything else is reported as unsupported. Message "fix" plus
/// image /a.png gives "fix", a blank line, then "Attached image path: /a.png".
/// </summary>
static string BuildPrompt(SdkInvocation request, out string[] unsupported)
{
var unsupportedList = new List<string>();
var sb = new StringBuilder(request.Message ?? "");
foreach (var a in request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
{
// The kind is trimmed and lowercased, so " Link " counts as a link.
var kind = (a.Kind ?? "").Trim().ToLowerInvariant();
if (kind is "markdown" or "link")
{
var resource = string.IsNullOrWhiteSpace(a.Url) ? a.Path : a.Url;
sb.AppendLine().Append("- ").Append(AgentAdapterContract.AttachmentName(a)).Append(' ').Append(resource);
continue;
}
if (!string.IsNullOrWhiteSpace(a.Path))
{
sb.AppendLine().Append(AgentAdapterContract.IsImageAttachment(a) ? "\nAttached image path: " : "\nAttached file path: ").Append(a.Path);
continue;
}
// AttachmentName may be null, so the fallback label "attachment" keeps the error list readable.
unsupportedList.Add(AgentAdapterContract.AttachmentName(a) ?? "attachment");
}
unsupported = unsupportedList.ToArray();
return sb.ToString();
}

/// <summary>
/// Checks run in this order: process never started, timed out, nonzero exit with the package name
/// in the output (this catches the script's import failure), any other nonzero exit, then a parse
/// of a successful run.
/// </summary>
static SdkInvocationResult ToSdkResult(ExternalSdkProcessResult p, SdkAgentConfig? config)
{
var src = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "";
// Both streams are redacted before any text is copied into a result.
var stdout = AgentAdapterContract.RedactSensitiveText((p.Stdout ?? "").Trim(), config);
// When Stderr is null the start error is used instead, so its text can still drive classification.
var stderr = AgentAdapterContract.RedactSensitiveText((p.Stderr ?? p.StartError ?? "").Trim(), config);
if (!p.Started)
return new SdkInvocationResult { Ok = false, Verdict = "missing_binary", State = "missing-binary", Error = "python is required for claude-agent-sdk. " + p.StartError, SourceUrl = src };
if (p.TimedOut)
return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = "Claude Agent SDK timed out", SourceUrl = src };
if ((stdout + stderr).Contains("claude-agent-sdk", StringComparison.OrdinalIgnoreCase) && p.ExitCode != 0)
return new SdkInvocationResult { Ok = false, Verdict = "missing_binary", State = "missing-binary", Error = "missing claude-agent-sdk package. Run pip install claude-agent-sdk.", SourceUrl = src };
if (p.ExitCode != 0)
{
var lowered = (stdout + "\n" + stderr).ToLowerInvariant();
var auth = lowered.Contains("auth") || lowered.Contains("api key") || lowered.Contains("unauthorized");
var quota = lowered.Contains("usage limit") || lowered.Contains("quota") || lowered.Contains("credit");
// " 429" and "429 " need a space beside the digits, so "error 429" matches but "14290" does not.
var rateLimited = lowered.Contains("rate limit") || lowered.Contains("too many requests") || lowered.Contains(" 429") || lowered.Contains("429 ");
var conn = lowered.Contains("connection") || lowered.Contains("network") || lowered.Contains("timeout") || lowered.Contains("timed out");
// Precedence is auth, then quota, then rate limit, then connection; output that mentions both
// "auth" and "quota" is reported as auth_failed.
var verdict = auth ? "auth_failed" : quota ? "usage_limit" : rateLimited ? "rate_limited" : conn ? "connection_broken" : "vendor_error";
// The error text prefers stderr and uses stdout only when stderr is blank.
return new SdkInvocationResult { Ok = false, Verdict = verdict, State = auth ? "auth-failed" : "failed", VendorStatus = p.ExitCode, Error = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr, SourceUrl = src };
}
try
{
// Only the last non-empty stdout line is parsed, because the script prints its JSON last. Empty
// output parses "{}", which gives ok false and vendor_error.
using var doc = JsonDocument.Parse(stdout.Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault() ?? "{}");
var ok = doc.RootElement.TryGetProperty("ok", out var okEl) && okEl.ValueKind == JsonValueKind.True;
// When "response" is missing or not a string, the whole stdout becomes the response text.
var response = doc.RootElement.TryGetProperty("response", out var respEl) && respEl.ValueKind == JsonValueKind.String ? respEl.GetString() : stdout;
return new SdkInvocationResult { Ok = ok, Verdict = ok ? "sent" : "vendor_error", State = ok ? "completed" : "failed", VendorStatus = 0, ResponseText = response ?? "", SourceUrl = src };
}
catch
{
// Output that does not parse as JSON after a zero exit is still reported as sent, with the raw
// stdout as the response.
return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", VendorStatus = 0, ResponseText = stdout, SourceUrl = src };
}
}
}

/// <summary>
/// Sends the prompt directly over HTTP with the key in the x-api-key header, without any external
/// process.
/// </summary>
public sealed class AnthropicMessagesInvoker : ISdkInvoker
{
public string Kind => "sdk-claude-messages";

public async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
{
var config = request.Config;
var key = AgentAdapterContract.ResolveApiKey(config);
if (string.IsNullOrWhiteSpace(key))
return new SdkInvocationResult { Ok = false, Verdict = "auth_failed", State = "auth-failed", Error = "ANTHROPIC_API_KEY or sdk apiKeyRef is required for Claude Messages", SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" };

// The caller's HttpClient is used when one is given; otherwise a new client is created for this
// call.
var http = request.HttpClient ?? new System.Net.Http.HttpClient();
// Trailing slashes are trimmed from BaseUrl so that appending "/v1/messages" gives exactly one
// slash.
var url = string.IsNullOrEmpty(config.BaseUrl) ? "https://api.anthropic.com" : config.BaseUrl.TrimEnd('/');
var model = string.IsNullOrEmpty(config.Model) ? "claude-sonnet-4-5" : config.Model;
var content = BuildContent(request, out var unsupported);
// This early rejection carries no SourceUrl, unlike the other failures in this method.
if (unsupported.Count > 0)
return new SdkInvocationResult { Ok = false, Verdict = "unsupported_media", State = "failed", Error = "Claude direct Messages bridge supports text and image attachments; unsupported: " + string.Join(", ", unsupported) };
// The body holds one user turn with the built content blocks, a 4096-token cap, and an empty
// system string when none is configured.
var body = new
{
model = model,
max_tokens = 4096,
system = config.System ?? "",
messages = new[] { new { role = "user", content = content } }
};
var httpReq = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Post, url + "/v1/messages");
httpReq.Headers.Add("x-api-key", key);
httpReq.Headers.Add("anthropic-version", "2023-06-01");
httpReq.Content = new System.Net.Http.StringContent(System.Text.Json.JsonSerializer.Serialize(body), System.Text.Encoding.UTF8, "application/json");
System.Net.Http.HttpResponseMessage rsp;
// Timeouts surface as TaskCanceledException, and those plus HttpRequestException become
// connection_broken; other exceptions propagate to the caller.
try { rsp = await http.SendAsync(httpReq).ConfigureAwait(false); }
catch (TaskCanceledException ex) { return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = "Claude Messages request timed out: " + ex.Message, SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" }; }
catch (System.Net.Http.HttpRequestException ex) { return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = "Claude Messages connection failed: " + ex.Message, SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" }; }
var rspText = await rsp.Content.ReadAsStringAsync().ConfigureAwait(false);
if (!rsp.IsSuccessStatusCode)
{
var lowered = rspText.ToLowerInvariant();
var quota = lowered.Contains("usage limit") || lowered.Contains("quota") || lowered.Contains("credit");
// 401 and 403 count as auth_failed first, then quota words in the body, then 429. For example, a
// 429 whose body mentions "quota" is reported as usage_limit.
return new SdkInvocationResult { Ok = false, Verdict = rsp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "auth_failed" : quota ? "usage_limit" : rsp.StatusCode == HttpStatusCode.TooManyRequests ? "rate_limited" : "vendor_error", State = rsp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden ? "auth-failed" : "failed", VendorStatus = (int)rsp.StatusCode, Error = rspText, SourceUrl = AgentControlProfiles.Resolve("claude")?.SourceUrl ?? "" };
}
try
{
using var doc = JsonDocument.Parse(rspText);
var text = "";
// Only the first "text" block of the content array is used; later blocks are ignored, and a reply
// with no text block returns Ok with empty text.
if (doc.RootElement.TryGetProperty("content", out var responseContent) && responseContent.ValueKind == JsonValueKind.Array)
{
foreach (var c in responseContent.EnumerateArray())
{
if (c.TryGetProperty("type", out var t) && t.ValueKind == JsonValueKind.String && t.GetString() == "text" && c.TryGetProperty("text", out var txt) && txt.ValueKind == JsonValueKind.String)
{
text = txt.GetString() ?? "";
break;
}
}
}
return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", VendorStatus = (int)rsp.StatusCode, ResponseText = text };
}
catch (Exception ex)
{
// A body that is not valid JSON after a success status becomes vendor_error and keeps the HTTP
// status.
return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", VendorStatus = (int)rsp.StatusCode, Error = "parse: " + ex.Message };
}
}

/// <summary>
/// Converts attachments into content blocks, then adds the message as a text block. Markdown and
/// link kinds become text joined from the non-blank name, URL and path. Images prefer a file id,
/// then a URL, then inline base64 with its MIME type. An image with none of these is dropped
/// without being reported.
/// </summary>
static object[] BuildContent(SdkInvocation request, out System.Collections.Generic.List<string> unsupported)
{
var unsupportedList = new List<string>();
var items = new System.Collections.Generic.List<object>();
foreach (var a in request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
{
var kind = (a.Kind ?? "").Trim().ToLowerInvariant();
if (kind is "markdown" or "link")
{
var text = string.Join(" ", new[] { a.Name, a.Url, a.Path }.Where(x => !string.IsNullOrWhiteSpace(x)));
if (!string.IsNullOrWhiteSpace(text)) items.Add(new { type = "text", text });
continue;
}
if (!AgentAdapterContract.IsImageAttachment(a))
{
// Non-image attachments are collected as unsupported, labelled "file" when they have no name.
unsupportedList.Add(AgentAdapterContract.AttachmentName(a) ?? "file");
continue;
}
if (!string.IsNullOrWhiteSpace(a.Id))
{
items.Add(new { type = "image", source = new { type = "file", file_id = a.Id } });
continue;
}
if (!string.IsNullOrWhiteSpace(a.Url))
{
items.Add(new { type = "image", source = new { type = "url", url = a.Url } });
continue;
}
var data = AgentAdapterContract.AttachmentBase64(a);
if (!string.IsNullOrWhiteSpace(data))
items.Add(new { type = "image", source = new { type = "base64", media_type = AgentAdapterContract.AttachmentMime(a), data } });
}
if (!string.IsNullOrWhiteSpace(request.Message)) items.Add(new { type = "text", text = request.Message });
// Adding an empty text block keeps the content array from being empty when there is no message and
// no usable attachment.
if (items.Count == 0) items.Add(new { type = "text", text = "" });
unsupported = unsupportedList;
return items.ToArray();
}
}
