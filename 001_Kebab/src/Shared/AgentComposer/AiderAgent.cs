/*
 * Describes one command-line agent profile and builds its SDK invoker. The invoker runs the aider
 * executable in ask mode with auto-commits off and passes the message as one argument.
 */
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Aider")]
public sealed class AiderAgent : AbstractAgent
{
public override string Kind => "aider";
public override bool SupportsSdk => true;
public override string HeadlessCommand => "aider --message";
public override string SourceUrl => "https://aider.chat/docs/install.html";
public override string SdkKind => "sdk-aider";
public override string InstallCommand => "pipx install aider-chat or pip install aider-chat";
public override string AdapterStatusReason => "source-backed aider --message bridge exists in ask mode; direct media guarded until local verification";
public override string[] BinaryNames => new[] { "aider" };
public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "DEEPSEEK_API_KEY" };

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public override ISdkInvoker CreateSdkInvoker()
{
return new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
{
Kind = SdkKind,
Exe = "aider",
ApiKeyEnvironmentName = request => AgentAdapterContract.ResolveProviderEnvName(request.Config, "OPENAI_API_KEY"),
BuildArgs = (r, _) =>
{
var args = new List<string> { "--chat-mode", "ask", "--no-auto-commits" };
// The model flag is added only when Config has a non-blank model. With model "m" and message "hi"
// the arguments are --chat-mode ask --no-auto-commits --model m --message hi.
if (!string.IsNullOrWhiteSpace(r.Config?.Model)) { args.Add("--model"); args.Add(r.Config.Model); }
args.Add("--message");
// A null message becomes an empty string, so --message always has a value; attachments are ignored
// here.
args.Add(r.Message ?? "");
return args;
}
});
}
}
