/*
 * Declares agent profiles for four command-line coding agents, each overriding AbstractAgent
 * values and handing out an ISdkInvoker for its SDK lane. The Codex invoker picks one of two paths
 * per request: a marker in the config's BaseUrl or Model sends it to a local `codex exec` process,
 * and otherwise it builds a Responses request and posts it over HttpClient. Both paths end in an
 * SdkInvocationResult whose Verdict and State come from the status code or from keywords in the
 * error text. ContinueAgent assembles `cn` arguments for CommandLineSdkInvoker and may first write
 * a provider config file. The remaining agents delegate to CursorSdkInvoker or the inherited
 * CreatePromptCommandInvoker.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Kebab.Shared.AgentComposer.Invokers;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.Models;

namespace Kebab.Shared.AgentComposer
{
    /// <summary>OpenAI Codex CLI / IDE / Cloud. Source: https://developers.openai.com/codex/cli. SDK lane uses the OpenAI Responses API per https://developers.openai.com/api/reference/resources/responses/methods/create.</summary>
    [Document(Name = "Codex")]
    public sealed class CodexAgent : AbstractAgent
    {
        /// <summary>
        /// Kind is "codex", the same key that the invoker passes to AgentControlProfiles.Resolve
        /// when it fills SourceUrl on failures.
        /// </summary>
        public override string Kind => "codex";
        public override string QueueSubmitKey => "tab";
        public override string Chunking => "codex";
        /// <summary>
        /// Besides the plain profile values, this override and SupportsSdk turn on features in the
        /// base class, and CreateSdkInvoker supplies the invoker for the SDK lane.
        /// </summary>
        public override bool RecognizesProgress => true;
        public override bool SupportsSdk => true;
        public override string HeadlessCommand => "codex exec";
        public override string SourceUrl => "https://developers.openai.com/codex/cli";
        public override string SdkKind => "sdk-codex";
        public override string InstallCommand => "npm install -g @openai/codex";
        public override string AdapterStatusReason => "source-backed TUI/headless profile and OpenAI Responses SDK invoker exist";
        public override string[] BinaryNames => new[] { "codex" };
        public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY" };
        /// <summary>
        /// Each call returns a new invoker; the invoker holds no fields, so instances share no
        /// state.
        /// </summary>
        public override ISdkInvoker CreateSdkInvoker() => new OpenAiResponsesInvoker();
    }

    /// <summary>
    /// OpenAI Responses API client over HttpClient, with a local codex exec fallback.
    /// Used by the Codex SDK lane.
    /// </summary>
    public sealed class OpenAiResponsesInvoker : ISdkInvoker
    {
        /// <summary>
        /// Matches CodexAgent.SdkKind, so the lane key and the invoker's own Kind are the same
        /// string.
        /// </summary>
        public string Kind => "sdk-codex";

        /// <summary>
        /// Returns failures as result objects instead of throwing: missing key, transport
        /// exceptions, non-success status and unparsable bodies each map to a Verdict/State pair.
        /// </summary>
        public async Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
        {
            // A null Config acts as an empty one, so every later config read sees blank fields and
            // falls back to its default.
            var sdkConfig = request.Config ?? new SdkAgentConfig();
            // The local marker is checked before the API key, so local runs need no key.
            if (UseLocalCodexExec(sdkConfig))
                return await InvokeLocalCodexExecAsync(request).ConfigureAwait(false);
            // ResolveApiKey is called again when the header is built, so both calls must return
            // the same value.
            if (string.IsNullOrWhiteSpace(AgentAdapterContract.ResolveApiKey(sdkConfig)))
            {
                return new SdkInvocationResult
                {
                    Ok = false, Verdict = "auth_failed", State = "auth-failed",
                    Error = "OPENAI_API_KEY or sdk apiKeyRef is required for Codex/OpenAI Responses",
                    SourceUrl = AgentControlProfiles.Resolve("codex")?.SourceUrl ?? "",
                };
            }
            // The caller's HttpClient is used when one is given, and a new one is created
            // otherwise.
            var client = request.HttpClient ?? new HttpClient();
            // Trailing slashes are trimmed so that a base URL ending in '/' still joins
            // "/v1/responses" with a single slash.
            var baseUrl = string.IsNullOrEmpty(sdkConfig.BaseUrl) ? "https://api.openai.com" : sdkConfig.BaseUrl.TrimEnd('/');
            var model = string.IsNullOrEmpty(sdkConfig.Model) ? "gpt-5-codex" : sdkConfig.Model;

            // instructions is sent as "" rather than omitted when no System prompt is configured.
            var body = new { model, input = BuildInput(request), instructions = sdkConfig.System ?? "" };
            var upstream = new HttpRequestMessage(HttpMethod.Post, $"{baseUrl}/v1/responses");
            upstream.Headers.Add("Authorization", $"Bearer {AgentAdapterContract.ResolveApiKey(sdkConfig)}");
            upstream.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");

            HttpResponseMessage response;
            // Timeouts (TaskCanceledException) and transport errors both become connection_broken;
            // any other exception propagates to the caller.
            try { response = await client.SendAsync(upstream).ConfigureAwait(false); }
            catch (TaskCanceledException ex) { return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = $"OpenAI Responses request timed out: {ex.Message}", SourceUrl = AgentControlProfiles.Resolve("codex")?.SourceUrl ?? "" }; }
            catch (HttpRequestException ex) { return new SdkInvocationResult { Ok = false, Verdict = "connection_broken", State = "failed", Error = $"OpenAI Responses connection failed: {ex.Message}", SourceUrl = AgentControlProfiles.Resolve("codex")?.SourceUrl ?? "" }; }

            // The body is read before the status check because the failure branch stores the raw
            // text as Error and scans it for keywords.
            var raw = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // Verdict precedence: 401/403 gives auth_failed, then quota wording gives
                // usage_limit, then 429 gives rate_limited, and anything else gives vendor_error.
                // For example, a 429 whose body mentions "quota" becomes usage_limit.
                var lower = raw.ToLowerInvariant();
                // Keyword matching runs on the lowercased body, so matches ignore case.
                bool usage = lower.Contains("usage limit") || lower.Contains("quota") || lower.Contains("insufficient_quota") || lower.Contains("credit");
                return new SdkInvocationResult
                {
                    Ok = false,
                    Verdict = (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) ? "auth_failed" : usage ? "usage_limit"
                            : response.StatusCode == System.Net.HttpStatusCode.TooManyRequests ? "rate_limited" : "vendor_error",
                    State = (response.StatusCode == System.Net.HttpStatusCode.Unauthorized || response.StatusCode == System.Net.HttpStatusCode.Forbidden) ? "auth-failed" : "failed",
                    VendorStatus = (int)response.StatusCode,
                    Error = raw,
                    SourceUrl = AgentControlProfiles.Resolve("codex")?.SourceUrl ?? "",
                };
            }

            try
            {
                // Responses API schema per https://developers.openai.com/api/reference/resources/responses/methods/create
                using var doc = JsonDocument.Parse(raw);
                // Stays "" when the reply has neither output_text nor an output array, and that
                // still counts as success.
                string text = "";
                // A top-level output_text string takes priority, and the output array is walked
                // only when it is absent.
                if (doc.RootElement.TryGetProperty("output_text", out var ot) && ot.ValueKind == JsonValueKind.String) text = ot.GetString() ?? "";
                else if (doc.RootElement.TryGetProperty("output", out var output) && output.ValueKind == JsonValueKind.Array)
                {
                    var sb = new StringBuilder();
                    foreach (var item in output.EnumerateArray())
                        if (item.TryGetProperty("content", out var content) && content.ValueKind == JsonValueKind.Array)
                            foreach (var part in content.EnumerateArray())
                                if (part.TryGetProperty("text", out var t) && t.ValueKind == JsonValueKind.String)
                                {
                                    // Parts are joined with '\n' and no separator goes before the
                                    // first, so parts "a" and "b" give "a\nb".
                                    if (sb.Length > 0) sb.Append('\n');
                                    sb.Append(t.GetString());
                                }
                    text = sb.ToString();
                }
                // The success result carries no SourceUrl, unlike the failure results above.
                return new SdkInvocationResult { Ok = true, Verdict = "sent", State = "completed", VendorStatus = (int)response.StatusCode, ResponseText = text };
            }
            catch (Exception ex) { return new SdkInvocationResult { Ok = false, Verdict = "vendor_error", State = "failed", VendorStatus = (int)response.StatusCode, Error = $"parse: {ex.Message}" }; }
        }

        /// <summary>
        /// Builds a single user message whose content parts come first from the message text and
        /// then from the attachments in their given order.
        /// </summary>
        private static object[] BuildInput(SdkInvocation request)
        {
            var content = new System.Collections.Generic.List<object>();
            // A blank message adds no text part, so the content may hold only attachments.
            if (!string.IsNullOrWhiteSpace(request.Message))
                content.Add(new { type = "input_text", text = request.Message });
            foreach (var attachment in request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
            {
                // Kind is trimmed and lowercased, so " Markdown " takes the reference branch; a
                // null Kind becomes "".
                var kind = (attachment.Kind ?? "").Trim().ToLowerInvariant();
                // Codex Responses supports text/image/file. Documentation URLs are
                // passed as text references only.
                if (kind == "markdown" || kind == "link")
                {
                    // Joins the non-blank Name, Url and Path with spaces. For example, Name
                    // "spec", blank Url and Path "docs/a.md" give "spec docs/a.md". If all three
                    // are blank, nothing is added.
                    var reference = string.Join(" ", new[] { attachment.Name, attachment.Url, attachment.Path }.Where(x => !string.IsNullOrWhiteSpace(x)));
                    if (!string.IsNullOrWhiteSpace(reference)) content.Add(new { type = "input_text", text = reference });
                    continue;
                }
                // Only non-image files take this branch; a "file" kind that IsImageAttachment
                // accepts falls through to the image handling below.
                if (kind == "file" && !AgentAdapterContract.IsImageAttachment(attachment))
                {
                    var filename = AgentAdapterContract.AttachmentName(attachment);
                    // Source precedence is Id, then Url, then an inline data URL; when all three
                    // are blank, the attachment is dropped silently.
                    if (!string.IsNullOrWhiteSpace(attachment.Id)) content.Add(new { type = "input_file", file_id = attachment.Id, filename });
                    else if (!string.IsNullOrWhiteSpace(attachment.Url)) content.Add(new { type = "input_file", file_url = attachment.Url, filename });
                    else
                    {
                        var dataUrl = AgentAdapterContract.AttachmentDataUrl(attachment);
                        if (!string.IsNullOrWhiteSpace(dataUrl)) content.Add(new { type = "input_file", file_data = dataUrl, filename });
                    }
                    continue;
                }
                // Every other kind, including unknown or empty ones, is sent as an image using the
                // same Id, Url, data-URL precedence.
                if (!string.IsNullOrWhiteSpace(attachment.Id))
                    content.Add(new { type = "input_image", file_id = attachment.Id });
                else if (!string.IsNullOrWhiteSpace(attachment.Url))
                    content.Add(new { type = "input_image", image_url = attachment.Url });
                else
                {
                    var dataUrl = AgentAdapterContract.AttachmentDataUrl(attachment);
                    if (!string.IsNullOrWhiteSpace(dataUrl)) content.Add(new { type = "input_image", image_url = dataUrl });
                }
            }
            // Adds an empty text part when nothing else was added, so the content array is never
            // empty.
            if (content.Count == 0) content.Add(new { type = "input_text", text = "" });
            // Returns an array with exactly one user-role item.
            return new object[] { new { role = "user", content = content.ToArray() } };
        }

        /// <summary>
        /// Either field can switch a request to the local path, and a null config matches neither.
        /// </summary>
        private static bool UseLocalCodexExec(SdkAgentConfig config)
            => IsLocalCodexMarker(config?.BaseUrl) || IsLocalCodexMarker(config?.Model);

        private static bool IsLocalCodexMarker(string value)
        {
            // Comparison ignores surrounding whitespace and case, so " Codex-Exec " matches
            // "codex-exec".
            var normalized = (value ?? "").Trim().ToLowerInvariant();
            return normalized == "local:codex-cli"
                || normalized == "local-codex-cli"
                || normalized == "codex-cli"
                || normalized == "codex-exec"
                || normalized == "codex exec";
        }

        /// <summary>
        /// Runs `codex exec` read-only and non-interactively, collects the final message through a
        /// temp file, and deletes that file whatever the outcome.
        /// </summary>
        private static async Task<SdkInvocationResult> InvokeLocalCodexExecAsync(SdkInvocation request)
        {
            var profile = AgentControlProfiles.Resolve("codex");
            var sdkConfig = request.Config ?? new SdkAgentConfig();
            var attachments = request.Attachments ?? Array.Empty<SdkInvocationAttachment>();
            // Lists attachments the CLI cannot take: anything that is not markdown or link and is
            // not an image with a local Path; hosted images and files count as unsupported here.
            var unsupported = attachments
                .Where(a => !string.Equals(a.Kind, "markdown", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(a.Kind, "link", StringComparison.OrdinalIgnoreCase)
                    && (!AgentAdapterContract.IsImageAttachment(a) || string.IsNullOrWhiteSpace(a.Path)))
                .Select(AgentAdapterContract.AttachmentName)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            // Rejects the whole request before starting any process if even one attachment is
            // listed.
            if (unsupported.Length != 0)
            {
                return new SdkInvocationResult
                {
                    Ok = false,
                    Verdict = "unsupported_media",
                    State = "failed",
                    Error = "codex exec accepts text and local image paths; unsupported attachments: " + string.Join(", ", unsupported),
                    SourceUrl = profile?.SourceUrl ?? "",
                };
            }

            // A GUID in "N" format makes the file name unique per call, so concurrent runs do not
            // share an output file.
            var outputFile = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kebab-codex-exec-" + Guid.NewGuid().ToString("N") + ".txt");
            try
            {
                // The CLI is asked to write its last message to outputFile, which
                // ToLocalCodexResult then reads in preference to parsing stdout.
                var args = new System.Collections.Generic.List<string>
                {
                    "exec",
                    "--skip-git-repo-check",
                    "--sandbox", "read-only",
                    "--ephemeral",
                    "--output-last-message", outputFile,
                    "--color", "never",
                };
                // A Model that is itself the local marker is not passed as --model, because here
                // it only selects this path.
                if (!string.IsNullOrWhiteSpace(sdkConfig.Model) && !IsLocalCodexMarker(sdkConfig.Model))
                {
                    args.Add("--model");
                    args.Add(sdkConfig.Model);
                }
                // Each local image becomes its own --image pair, in attachment order.
                foreach (var image in attachments.Where(a => AgentAdapterContract.IsImageAttachment(a) && !string.IsNullOrWhiteSpace(a.Path)))
                {
                    args.Add("--image");
                    args.Add(image.Path!);
                }
                // The prompt goes last, after all options.
                args.Add(BuildLocalCodexPrompt(request));

                // The process is given 240 seconds, after which the result reports TimedOut.
                var process = await ExternalSdkProcess.RunAsync(new ExternalSdkProcessRequest
                {
                    FileName = "codex",
                    Arguments = args,
                    TimeoutSeconds = 240,
                }).ConfigureAwait(false);
                // Converted while still inside the try, because the finally block deletes
                // outputFile right after.
                return ToLocalCodexResult(process, outputFile, profile, sdkConfig);
            }
            finally
            {
                // Delete failures are swallowed so that cleanup never replaces the result already
                // produced.
                try { if (System.IO.File.Exists(outputFile)) System.IO.File.Delete(outputFile); }
                catch { }
            }
        }

        /// <summary>
        /// Builds the prompt text: an optional trimmed System block and a blank line, then the
        /// message, then one "Attachment reference:" line per markdown or link attachment.
        /// </summary>
        private static string BuildLocalCodexPrompt(SdkInvocation request)
        {
            var sb = new StringBuilder();
            // AppendLine twice leaves an empty line between the system text and the message.
            if (!string.IsNullOrWhiteSpace(request.Config?.System)) sb.AppendLine(request.Config.System.Trim()).AppendLine();
            sb.Append(request.Message ?? "");
            foreach (var attachment in request.Attachments ?? Array.Empty<SdkInvocationAttachment>())
            {
                if (!string.Equals(attachment.Kind, "markdown", StringComparison.OrdinalIgnoreCase)
                    && !string.Equals(attachment.Kind, "link", StringComparison.OrdinalIgnoreCase))
                    continue;
                var reference = string.Join(" ", new[] { attachment.Name, attachment.Url, attachment.Path }.Where(x => !string.IsNullOrWhiteSpace(x)));
                // Each reference starts on a new line, and attachments with no Name, Url or Path
                // add nothing.
                if (!string.IsNullOrWhiteSpace(reference)) sb.AppendLine().Append("Attachment reference: ").Append(reference);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Maps a process outcome to a result in fixed order: not started, then timed out, then
        /// exit code zero, then keyword classification of the output.
        /// </summary>
        private static SdkInvocationResult ToLocalCodexResult(ExternalSdkProcessResult process, string outputFile, AgentControlProfile? profile, SdkAgentConfig config)
        {
            var stdout = AgentAdapterContract.RedactSensitiveText((process.Stdout ?? "").Trim(), config);
            // StartError stands in only when Stderr is null; both streams are redacted with the
            // config before any use.
            var stderr = AgentAdapterContract.RedactSensitiveText((process.Stderr ?? process.StartError ?? "").Trim(), config);
            // A process that never started is reported as a missing binary, with the install hint
            // taken from the profile.
            if (!process.Started)
            {
                return new SdkInvocationResult
                {
                    Ok = false,
                    Verdict = "missing_binary",
                    State = "missing-binary",
                    Error = $"command not found. Install {profile?.DisplayName}: {profile?.InstallCommand}. {(process.StartError)}",
                    SourceUrl = profile?.SourceUrl ?? "",
                };
            }
            // Checked before the exit code, so a killed process is never read as a success or
            // failure by its code.
            if (process.TimedOut)
            {
                return new SdkInvocationResult
                {
                    Ok = false,
                    Verdict = "connection_broken",
                    State = "failed",
                    Error = "codex exec timed out",
                    SourceUrl = profile?.SourceUrl ?? "",
                };
            }
            // Only exit code 0 counts as success; VendorStatus is then 0 as well.
            if (process.ExitCode == 0)
            {
                // A missing output file falls back to the last non-blank stdout line.
                var text = System.IO.File.Exists(outputFile)
                    ? System.IO.File.ReadAllText(outputFile).Trim()
                    : ExtractCodexExecFinalText(stdout);
                return new SdkInvocationResult
                {
                    Ok = true,
                    Verdict = "sent",
                    State = "completed",
                    ResponseText = AgentAdapterContract.RedactSensitiveText(text, config),
                    VendorStatus = 0,
                    SourceUrl = profile?.SourceUrl ?? "",
                };
            }
            // Precedence is auth, usage, rate limit, connection, then vendor_error. For example,
            // stderr "429 too many requests: quota" gives usage_limit, because usage is tested
            // before the rate limit.
            var lower = (stdout + "\n" + stderr).ToLowerInvariant();
            bool auth = lower.Contains("auth") || lower.Contains("login") || lower.Contains("credential") || lower.Contains("token");
            bool usage = lower.Contains("usage limit") || lower.Contains("quota") || lower.Contains("credit");
            bool rateLimit = lower.Contains("rate limit") || lower.Contains("too many requests") || lower.Contains(" 429") || lower.Contains("429 ");
            bool connection = lower.Contains("connection") || lower.Contains("network") || lower.Contains("econnreset") || lower.Contains("timeout") || lower.Contains("timed out");
            // Error prefers stderr and uses stdout only when stderr is blank; VendorStatus holds
            // the process exit code.
            return new SdkInvocationResult
            {
                Ok = false,
                Verdict = auth ? "auth_failed" : usage ? "usage_limit" : rateLimit ? "rate_limited" : connection ? "connection_broken" : "vendor_error",
                State = auth ? "auth-failed" : "failed",
                VendorStatus = process.ExitCode,
                Error = string.IsNullOrWhiteSpace(stderr) ? stdout : stderr,
                SourceUrl = profile?.SourceUrl ?? "",
            };
        }

        /// <summary>
        /// Takes the last non-blank line after trimming each one, so "a\n\n  b  \n" gives "b".
        /// </summary>
        private static string ExtractCodexExecFinalText(string stdout)
        {
            if (string.IsNullOrWhiteSpace(stdout)) return "";
            var lines = stdout.Split(new[] { "\r\n", "\n" }, StringSplitOptions.None)
                .Select(x => x.Trim())
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .ToArray();
            // Returns "" when every line is blank.
            return lines.Length == 0 ? "" : lines[^1];
        }
    }

    /// <summary>Continue headless mode. Source: https://docs.continue.dev/cli/headless-mode. Continue supports arbitrary OpenAI-compatible providers through config.yaml; a DeepSeek config is generated when the model or base URL names DeepSeek.</summary>
    [Document(Name = "Continue")]
    public sealed class ContinueAgent : AbstractAgent
    {
        /// <summary>
        /// The Kind and binary names are the profile keys for this agent; authentication is
        /// selected per request by the invoker spec below.
        /// </summary>
        public override string Kind => "continue";
        public override bool SupportsSdk => true;
        public override string HeadlessCommand => "cn";
        public override string SourceUrl => "https://docs.continue.dev/cli/headless-mode";
        public override string SdkKind => "sdk-continue";
        public override string InstallCommand => "install Continue CLI per official docs";
        public override string AdapterStatusReason => "source-backed cn -p headless bridge exists; media guarded until local verification";
        public override string[] BinaryNames => new[] { "cn", "continue" };
        public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY", "CONTINUE_API_KEY" };
        /// <summary>
        /// The key variable is DEEPSEEK_API_KEY when IsDeepSeek matches, and otherwise whatever
        /// ResolveProviderEnvName picks with CONTINUE_API_KEY as its default.
        /// </summary>
        public override ISdkInvoker CreateSdkInvoker() => new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
        {
            Kind = "sdk-continue",
            Exe = "cn",
            ApiKeyEnvironmentName = r => IsDeepSeek(r.Config) ? "DEEPSEEK_API_KEY" : AgentAdapterContract.ResolveProviderEnvName(r.Config, "CONTINUE_API_KEY"),
            BuildArgs = (r,_) =>
            {
                // Builds the arguments in order: an optional --config pair, then -p with the
                // message ("" when null), then --silent.
                var args = new System.Collections.Generic.List<string>();
                // The config file is written on every DeepSeek invocation, before the arguments
                // are returned.
                if (IsDeepSeek(r.Config)) { args.Add("--config"); args.Add(WriteDeepSeekConfig(r.Config)); }
                args.Add("-p"); args.Add(r.Message ?? ""); args.Add("--silent");
                return args;
            },
        });
        /// <summary>
        /// Model and BaseUrl are joined with a space and searched ignoring case; with a null config
        /// the string is " " and the test is false.
        /// </summary>
        private static bool IsDeepSeek(SdkAgentConfig config) => (config?.Model + " " + config?.BaseUrl).Contains("deepseek", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// Falls back to "deepseek-chat" when Model is blank.
        /// </summary>
        private static string DeepSeekModel(SdkAgentConfig config) => string.IsNullOrWhiteSpace(config?.Model) ? "deepseek-chat" : config!.Model;
        /// <summary>
        /// Writes a YAML model config that names the model twice and refers to the key only through
        /// a secrets expression, then returns the file path.
        /// </summary>
        private static string WriteDeepSeekConfig(SdkAgentConfig config)
        {
            // CreateDirectory does nothing when the directory already exists.
            var dir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "kebab-agent-composer", "continue");
            System.IO.Directory.CreateDirectory(dir);
            // The path is fixed, so each call overwrites the same file and the last writer's model
            // wins.
            var path = System.IO.Path.Combine(dir, "deepseek.config.yaml");
            var model = DeepSeekModel(config);
            // In this interpolated verbatim string, four braces emit two, so the file holds ${{
            // secrets.DEEPSEEK_API_KEY }}. The key itself is never written to the file.
            System.IO.File.WriteAllText(path, $@"name: Kebab H337 DeepSeek
version: 0.0.1
schema: v1
models:
  - name: {model}
    provider: deepseek
    model: {model}
    apiKey: ${{{{ secrets.DEEPSEEK_API_KEY }}}}
    roles:
      - chat
      - edit
");
            // The path is returned for the --config argument.
            return path;
        }
    }

    /// <summary>GitHub Copilot CLI. Source: https://docs.github.com/en/enterprise-cloud@latest/copilot/reference/copilot-cli-reference/acp-server (documents the ACP JSON-RPC surface). This SDK lane uses the copilot CLI prompt mode.</summary>
    [Document(Name = "GitHub Copilot")]
    public sealed class CopilotAgent : AbstractAgent
    {
        /// <summary>
        /// Prompt mode is used here, as HeadlessCommand shows, and the three tokens in
        /// AuthEnvironment are the variables this profile lists.
        /// </summary>
        public override string Kind => "copilot";
        public override bool SupportsSdk => true;
        public override string HeadlessCommand => "copilot -p";
        public override string SourceUrl => "https://docs.github.com/en/enterprise-cloud@latest/copilot/reference/copilot-cli-reference/acp-server";
        public override string SdkKind => "sdk-copilot";
        public override string InstallCommand => "install GitHub Copilot CLI per GitHub docs";
        public override string AdapterStatusReason => "source-backed CLI prompt bridge exists; media guarded";
        public override string[] BinaryNames => new[] { "copilot" };
        public override string[] AuthEnvironment => new[] { "COPILOT_GITHUB_TOKEN", "GH_TOKEN", "GITHUB_TOKEN" };
        /// <summary>
        /// The invoker comes from the inherited CreatePromptCommandInvoker, which is given the
        /// binary name "copilot".
        /// </summary>
        public override ISdkInvoker CreateSdkInvoker() => CreatePromptCommandInvoker("copilot");
    }

    /// <summary>Cursor SDK/CLI. Source: https://cursor.com/changelog/sdk-release.</summary>
    [Document(Name = "Cursor")]
    public sealed class CursorAgent : AbstractAgent
    {
        /// <summary>
        /// BinaryNames lists "cursor-agent" before "cursor", and HeadlessCommand uses the first.
        /// </summary>
        public override string Kind => "cursor";
        public override bool SupportsSdk => true;
        public override string HeadlessCommand => "cursor-agent -p";
        public override string SourceUrl => "https://cursor.com/changelog/sdk-release";
        public override string SdkKind => "sdk-cursor";
        public override string InstallCommand => "npm install @cursor/sdk; install Cursor Agent CLI from Cursor";
        public override string AdapterStatusReason => "source-backed @cursor/sdk invoker exists; media support still guarded";
        public override string[] BinaryNames => new[] { "cursor-agent", "cursor" };
        public override string[] AuthEnvironment => new[] { "CURSOR_API_KEY" };
        /// <summary>
        /// Unlike the command-line agents, this lane uses a dedicated CursorSdkInvoker, created new
        /// on each call.
        /// </summary>
        public override ISdkInvoker CreateSdkInvoker() => new CursorSdkInvoker();
    }
}
