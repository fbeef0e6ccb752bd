/*
 * Describes one agent profile whose SDK invoker runs the amp executable with -x followed by a
 * single prompt argument.
 */
using System.Collections.Generic;
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;
using Kebab.Shared.AgentComposer.Invokers;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Amp")]
public sealed class AmpAgent : AbstractAgent
{
public override string Kind => "amp";
public override bool SupportsSdk => true;
public override string HeadlessCommand => "amp";
public override string SourceUrl => "https://ampcode.com/manual";
public override string SdkKind => "sdk-amp";
public override string InstallCommand => "install Amp per official manual";
public override string AdapterStatusReason => "source-backed amp -x bridge exists; media guarded until local verification";
public override string[] BinaryNames => new[] { "amp" };

/// <summary>
/// Exposes SDK invoker factories.
/// </summary>
public override ISdkInvoker CreateSdkInvoker()
{
return new CommandLineSdkInvoker(new CommandLineSdkInvoker.Spec
{
Kind = SdkKind,
Exe = "amp",
AcceptAttachment = a => AgentAdapterContract.IsImageAttachment(a) && !string.IsNullOrWhiteSpace(a.Path),
BuildArgs = (r, attachments) =>
{
var prompt = r.Message ?? "";
// Each attachment adds a line "Image: <path>", so message "hi" with one image at /a.png gives
// "hi\nImage: /a.png". The spec's predicate holds only for image attachments with a non-blank
// path.
foreach (var a in attachments)
prompt += "\nImage: " + a.Path;
return new List<string> { "-x", prompt };
}
});
}
}
