/*
 * Defines the qwen agent profile and a CommandLineSdkInvoker that runs qwen -p with the message,
 * switching to a DeepSeek setup when the config mentions deepseek. In that case BuildEnvironment
 * writes a settings file into a temp home, points HOME and USERPROFILE at it, and sets
 * OPENAI_BASE_URL and OPENAI_MODEL. BuildArgs adds --auth-type openai and the model. Each lambda
 * re-evaluates IsDeepSeek from the same config, so they agree.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

/// <summary>Qwen Code agent (profile + SDK follow-up).</summary>
[Document(Name = "Qwen Code")]
public sealed class QwenAgent : AbstractAgent
{
    public override string Kind => "qwen";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "qwen";
    public override string SourceUrl => "https://qwenlm.github.io/qwen-code-docs/en/users/overview/";
    public override string SdkKind => "sdk-qwen";
    public override string InstallCommand => "install Qwen Code per official docs";
    public override string AdapterStatusReason => "source-backed qwen -p headless bridge exists; media guarded until local verification";
    public override string[] BinaryNames => new[] { "qwen" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "OPENAI_BASE_URL", "DASHSCOPE_API_KEY", "DEEPSEEK_API_KEY" };

    public override ISdkInvoker CreateSdkInvoker() => new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
    {
        Kind = SdkKind,
        Exe = "qwen",
        ApiKeyEnvironmentName = r => IsDeepSeek(r.Config) ? "DEEPSEEK_API_KEY" : AgentAdapterContract.ResolveProviderEnvName(r.Config, "OPENAI_API_KEY"),
        BuildEnvironment = r =>
        {
            // For non-DeepSeek configs the returned dictionary is empty, and BuildArgs yields only
            // -p and the message.
            var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (IsDeepSeek(r.Config))
            {
                var home = WriteDeepSeekSettings(r.Config);
                // Both HOME and USERPROFILE are set so the child's home-relative .qwen directory
                // is the generated one on either platform convention.
                env["USERPROFILE"] = home;
                env["HOME"] = home;
                env["OPENAI_BASE_URL"] = DeepSeekBaseUrl(r.Config);
                env["OPENAI_MODEL"] = DeepSeekModel(r.Config);
            }
            return env;
        },
        BuildArgs = (r, _) =>
        {
            var args = new List<string>();
            if (IsDeepSeek(r.Config)) { args.Add("--auth-type"); args.Add("openai"); args.Add("--model"); args.Add(DeepSeekModel(r.Config)); }
            args.Add("-p"); args.Add(r.Message ?? "");
            return args;
        }
    });

    /// <summary>
    /// Model and BaseUrl are joined with a space and searched case-insensitively, so either field
    /// can trigger DeepSeek mode. Example: Model qwen-max with a BaseUrl containing deepseek
    /// returns true. A null config returns false.
    /// </summary>
    private static bool IsDeepSeek(SdkAgentConfig? config) => ((config?.Model ?? "") + " " + (config?.BaseUrl ?? "")).Contains("deepseek", StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// A blank model falls back to deepseek-chat, and the settings file, the env and the args all
    /// use this one helper.
    /// </summary>
    private static string DeepSeekModel(SdkAgentConfig? config) => string.IsNullOrWhiteSpace(config?.Model) ? "deepseek-chat" : config!.Model!;
    /// <summary>
    /// A configured BaseUrl has its trailing slashes trimmed. A blank one falls back to the
    /// built-in default.
    /// </summary>
    private static string DeepSeekBaseUrl(SdkAgentConfig? config) => string.IsNullOrWhiteSpace(config?.BaseUrl) ? "https://api.deepseek.com/v1" : config!.BaseUrl!.TrimEnd('/');
    private static string WriteDeepSeekSettings(SdkAgentConfig? config)
    {
        // The home path is fixed under the system temp directory, so every DeepSeek call rewrites
        // the same .qwen/settings.json. CreateDirectory does nothing when the folder already
        // exists.
        var home = Path.Combine(Path.GetTempPath(), "kebab-agent-composer", "qwen-deepseek-home");
        var dir = Path.Combine(home, ".qwen");
        Directory.CreateDirectory(dir);
        // The settings register one openai-type provider entry for the DeepSeek model and base
        // URL, select openai auth, and set the model name.
        var doc = new { modelProviders = new Dictionary<string, object[]> { ["openai"] = new object[] { new { id = DeepSeekModel(config), name = "DeepSeek Chat", envKey = "DEEPSEEK_API_KEY", baseUrl = DeepSeekBaseUrl(config) } } }, security = new { auth = new { selectedType = "openai" } }, model = new { name = DeepSeekModel(config) } };
        File.WriteAllText(Path.Combine(dir, "settings.json"), System.Text.Json.JsonSerializer.Serialize(doc, new System.Text.Json.JsonSerializerOptions { WriteIndented = true }));
        return home;
    }
}
