/*
 * Describes the Trae agent and builds a command-line invoker that runs trae-cli with "run" and the
 * message. When the model or base URL mentions DeepSeek, the run is routed through Trae's OpenAI
 * provider in three ways: by setting OPENAI_BASE_URL and OPENAI_MODEL, by writing a YAML config
 * into a temp folder, and by adding provider, base URL, step-limit and console flags. The
 * executable is resolved once, when the invoker is created. It tries an explicit file path from
 * KEBAB_TRAE_CLI, then a virtual environment under KEBAB_TRAE_AGENT_DIR, and finally the bare
 * name. Binary names and auth variables match the "trae" entry in the AgentUtilities table.
 */
using Kebab.DalnoLor;
using Kebab.Shared.AgentComposer.Invokers;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json.Nodes;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

// Trae publishes a real CLI now: trae-agent, with executable entry `trae-cli`.
[Document(Name = "Trae")]
public sealed class TraeAgent : AbstractAgent
{
    public override string Kind => "trae";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "trae-cli run";
    public override string SourceUrl => "https://github.com/bytedance/trae-agent";
    public override string SdkKind => "sdk-trae";
    public override string InstallCommand => "git clone https://github.com/bytedance/trae-agent && uv sync --all-extras";
    public override string AdapterStatusReason => "source-backed trae-cli run bridge exists";
    public override string[] BinaryNames => ["trae-cli", "trae"];
    public override string[] AuthEnvironment => ["OPENAI_API_KEY", "OPENAI_BASE_URL", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY"];

    /// <summary>
    /// ResolveTraeCli runs once here, so a later change to the environment variables does not
    /// affect this invoker. The lambdas below run for each request r.
    /// </summary>
    public override ISdkInvoker CreateSdkInvoker()
    {
        return new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
        {
            Kind = SdkKind,
            Exe = ResolveTraeCli(),
            ApiKeyEnvironmentName = r => IsDeepSeek(r.Config) ? "OPENAI_API_KEY" : AgentAdapterContract.ResolveProviderEnvName(r.Config, "OPENAI_API_KEY"),
            BuildEnvironment = r =>
            {
                // The environment map is case-insensitive, and it stays empty for non-DeepSeek
                // requests.
                var env = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                if (IsDeepSeek(r.Config))
                {
                    // A blank base URL falls back to the DeepSeek endpoint. Trailing slashes are
                    // trimmed, so "…/v1/" becomes "…/v1".
                    env["OPENAI_BASE_URL"] = string.IsNullOrWhiteSpace(r.Config?.BaseUrl) ? "https://api.deepseek.com/v1" : r.Config!.BaseUrl!.TrimEnd('/');
                    env["OPENAI_MODEL"] = string.IsNullOrWhiteSpace(r.Config?.Model) ? "deepseek-chat" : r.Config!.Model!;
                }
                return env;
            },
            BuildArgs = (r, _) =>
            {
                // A null message is still passed as an empty positional argument after "run".
                var args = new List<string> { "run", r.Message ?? "" };
                if (IsDeepSeek(r.Config))
                {
                    // The config file is written before its path is added, so it already exists
                    // when the process starts.
                    args.Add("--config-file"); args.Add(WriteDeepSeekConfig(r.Config));
                    args.Add("--provider"); args.Add("openai");
                    args.Add("--model-base-url"); args.Add(string.IsNullOrWhiteSpace(r.Config?.BaseUrl) ? "https://api.deepseek.com/v1" : r.Config!.BaseUrl!.TrimEnd('/'));
                    // This step cap equals max_steps in the generated YAML.
                    args.Add("--max-steps"); args.Add("3");
                    args.Add("--console-type"); args.Add("simple");
                }
                // Any request with a model gets --model, so DeepSeek runs name the model both in
                // the YAML and on the command line.
                if (!string.IsNullOrWhiteSpace(r.Config?.Model))
                {
                    args.Add("--model");
                    args.Add(r.Config!.Model!);
                }
                return args;
            },
        });
    }

    private static bool IsDeepSeek(SdkAgentConfig? config) => ((config?.Model ?? "") + " " + (config?.BaseUrl ?? "")).Contains("deepseek", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Creates the directory if it is absent and overwrites the same fixed file on every call.
    /// Model and base URL are inserted into the YAML unquoted, with "deepseek-chat" and the
    /// DeepSeek endpoint as defaults.
    /// </summary>
    private static string WriteDeepSeekConfig(SdkAgentConfig? config)
    {
        var dir = Path.Combine(Path.GetTempPath(), "kebab-agent-composer", "trae");
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "deepseek.config.yaml");
        var model = string.IsNullOrWhiteSpace(config?.Model) ? "deepseek-chat" : config!.Model!;
        var baseUrl = string.IsNullOrWhiteSpace(config?.BaseUrl) ? "https://api.deepseek.com/v1" : config!.BaseUrl!.TrimEnd('/');
        File.WriteAllText(path, $"""
agents:
    trae_agent:
        enable_lakeview: false
        model: trae_agent_model
        max_steps: 3
        tools:
            - task_done
model_providers:
    openai:
        api_key: ""
        provider: openai
        base_url: {baseUrl}
models:
    trae_agent_model:
        model_provider: openai
        model: {model}
        max_tokens: 1024
        temperature: 0
        top_p: 1
        top_k: 0
        max_retries: 1
        parallel_tool_calls: false

""");
        return path;
    }

    private static string ResolveTraeCli()
    {
        var explicitPath = Environment.GetEnvironmentVariable("KEBAB_TRAE_CLI");
        // The explicit path is used only if that file exists; otherwise resolution falls through
        // to the next step.
        if (!string.IsNullOrWhiteSpace(explicitPath) && File.Exists(explicitPath)) return explicitPath;
        var repoDir = Environment.GetEnvironmentVariable("KEBAB_TRAE_AGENT_DIR");
        if (!string.IsNullOrWhiteSpace(repoDir))
        {
            // The Windows virtual-environment layout (Scripts\trae-cli.exe) is checked before the
            // Unix layout (bin/trae-cli).
            var venv = Path.Combine(repoDir, ".venv", "Scripts", "trae-cli.exe");
            if (File.Exists(venv)) return venv;
            venv = Path.Combine(repoDir, ".venv", "bin", "trae-cli");
            if (File.Exists(venv)) return venv;
        }
        // With no file found, the bare command name is returned for the invoker to launch.
        return "trae-cli";
    }
}
