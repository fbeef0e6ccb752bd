/*
 * Defines the opencode agent profile and a CommandLineSdkInvoker spec that runs opencode run with
 * an optional model, file attachments and the message.
 */
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

/// <summary>OpenCode agent (headless run bridge).</summary>
[Document(Name = "OpenCode")]
public sealed class OpenCodeAgent : AbstractAgent
{
    public override string Kind => "opencode";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "opencode run";
    public override string SourceUrl => "https://opencode.ai/docs/cli/";
    public override string SdkKind => "sdk-opencode";
    public override string InstallCommand => "npm install -g opencode-ai or use the official install script";
    public override string AdapterStatusReason => "source-backed opencode run bridge exists";
    public override string[] BinaryNames => new[] { "opencode" };
    public override string[] AuthEnvironment => new[] { "ANTHROPIC_API_KEY", "OPENAI_API_KEY", "DEEPSEEK_API_KEY", "OPENCODE_SERVER_PASSWORD" };
    public override ISdkInvoker CreateSdkInvoker() => new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
    {
        Kind = SdkKind,
        Exe = "opencode",
        ApiKeyEnvironmentName = r => AgentAdapterContract.ResolveProviderEnvName(r.Config, "OPENAI_API_KEY"),
        AcceptAttachment = a => !string.IsNullOrWhiteSpace(a.Path),
        BuildArgs = (r, attachments) =>
        {
            // The message is the final positional argument, after run, the optional --model and
            // one --file per attachment. Example: model m, attachment notes.md and message hi give
            // run --model m --file notes.md hi. A null message becomes an empty string.
            var args = new List<string> { "run" };
            if (!string.IsNullOrWhiteSpace(r.Config?.Model)) { args.Add("--model"); args.Add(r.Config.Model); }
            foreach (var a in attachments) { args.Add("--file"); args.Add(a.Path); }
            args.Add(r.Message ?? "");
            return args;
        }
    });
}
