/*
 * Describes one agent profile whose SDK invoker runs the cline executable with --json and a single
 * prompt argument.
 */
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Cline")]
public sealed class ClineAgent : AbstractAgent
{
public override string Kind => "cline";
public override bool SupportsSdk => true;
public override string HeadlessCommand => "cline";
public override string SourceUrl => "https://docs.cline.bot/usage/cli-overview";
public override string SdkKind => "sdk-cline";
public override string InstallCommand => "install Cline CLI per official docs";
public override string AdapterStatusReason => "source-backed cline CLI bridge exists; local media references guarded by path-only requirement";
public override string[] BinaryNames => new[] { "cline" };
public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY" };

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public override ISdkInvoker CreateSdkInvoker()
{
return new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
{
Kind = SdkKind,
Exe = "cline",
AcceptAttachment = a => !string.IsNullOrWhiteSpace(a.Path),
BuildArgs = (r, attachments) =>
{
var prompt = r.Message ?? "";
// Each attachment appends a line "@<path>", and the spec's predicate holds only for attachments
// with a non-blank path. Message "fix" with /src/a.cs gives "fix\n@/src/a.cs"; a null message
// starts from an empty string.
foreach (var a in attachments)
prompt += "\n@" + a.Path;
return new List<string> { "--json", prompt };
}
});
}
}
