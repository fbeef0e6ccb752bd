/*
 * Defines the hermes agent profile and builds its SDK invoker from a CommandLineSdkInvoker spec
 * that runs the hermes executable in quiet chat mode.
 */
using System;
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

/// <summary>Hermes agent (profile + SDK follow-up).</summary>
[Document(Name = "Hermes")]
public sealed class HermesAgent : AbstractAgent
{
    public override string Kind => "hermes";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "hermes chat -q";
    public override string SourceUrl => "https://hermes-agent.nousresearch.com/docs/";
    public override string SdkKind => "sdk-hermes";
    public override string InstallCommand => "install from NousResearch/hermes-agent official script or release";
    public override string AdapterStatusReason => "source-backed hermes chat -q bridge exists";
    public override string[] BinaryNames => new[] { "hermes" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY" };

    public override ISdkInvoker CreateSdkInvoker() => new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
    {
        Kind = SdkKind,
        Exe = "hermes",
        ApiKeyEnvironmentName = r => AgentAdapterContract.ResolveProviderEnvName(r.Config, "OPENAI_API_KEY"),
        AcceptAttachment = a => AgentAdapterContract.IsImageAttachment(a) && !string.IsNullOrWhiteSpace(a.Path),
        BuildArgs = (r, attachments) =>
        {
            // Arguments are assembled in a fixed order: base chat flags, optional provider,
            // optional model, one --image per attachment, then -q with the message last. Example:
            // model deepseek-chat, one image a.png and message hi give chat --quiet
            // --ignore-user-config --ignore-rules --provider deepseek --model deepseek-chat
            // --image a.png -q hi.
            var args = new List<string> { "chat", "--quiet", "--ignore-user-config", "--ignore-rules" };
            // --provider deepseek is added only when the model name contains deepseek in any case.
            // Other models get no provider flag, and a blank model adds no --model.
            if ((r.Config?.Model ?? "").Contains("deepseek", StringComparison.OrdinalIgnoreCase))
            { args.Add("--provider"); args.Add("deepseek"); }
            if (!string.IsNullOrWhiteSpace(r.Config?.Model)) { args.Add("--model"); args.Add(r.Config.Model); }
            foreach (var a in attachments) { args.Add("--image"); args.Add(a.Path); }
            // A null message is passed as an empty string so that -q always has a value.
            args.Add("-q"); args.Add(r.Message ?? "");
            return args;
        }
    });
}
