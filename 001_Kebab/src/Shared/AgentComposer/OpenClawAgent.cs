/*
 * Defines the openclaw agent profile and a CommandLineSdkInvoker spec that runs openclaw agent
 * locally with JSON output, a session key and the message.
 */
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

/// <summary>OpenClaw agent (profile + SDK follow-up).</summary>
[Document(Name = "OpenClaw")]
public sealed class OpenClawAgent : AbstractAgent
{
    public override string Kind => "openclaw";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "openclaw agent --local --session-key <agent> --message";
    public override string SourceUrl => "https://docs.openclaw.ai/cli";
    public override string SdkKind => "sdk-openclaw";
    public override string InstallCommand => "install OpenClaw per docs.openclaw.ai or openclawlab.com CLI docs";
    public override string AdapterStatusReason => "source-backed OpenClaw CLI bridge exists; live use still depends on local openclaw binary and provider auth";
    public override string[] BinaryNames => new[] { "openclaw" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY" };

    public override ISdkInvoker CreateSdkInvoker() => new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
    {
        Kind = SdkKind,
        Exe = "openclaw",
        ApiKeyEnvironmentName = r => AgentAdapterContract.ResolveProviderEnvName(r.Config, "OPENAI_API_KEY"),
        AcceptAttachment = _ => false,
        BuildArgs = (r, _) =>
        {
            // A blank AgentName falls back to kebab-agent-composer as the session key, so all
            // unnamed calls pass the same key.
            var agent = string.IsNullOrWhiteSpace(r.AgentName) ? "kebab-agent-composer" : r.AgentName;
            // --local and --json are always present. Example: blank AgentName, model m and message
            // hi give agent --local --session-key kebab-agent-composer --json --model m --message
            // hi.
            var args = new List<string> { "agent", "--local", "--session-key", agent, "--json" };
            // --model is added only when the configured model is non-blank.
            if (!string.IsNullOrWhiteSpace(r.Config?.Model)) { args.Add("--model"); args.Add(r.Config.Model); }
            args.Add("--message"); args.Add(r.Message ?? "");
            return args;
        }
    });
}
