/*
 * Declares a profile-only agent entry that sets descriptive properties and authentication variable
 * names. CreateSdkInvoker is not overridden, so the registry gets whatever the base AbstractAgent
 * returns for this agent.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Amazon Q")]
public sealed class AmazonQAgent : AbstractAgent
{
public override string Kind => "amazonq";
public override bool SupportsSdk => true;
public override string HeadlessCommand => "q";
public override string SourceUrl => "https://docs.aws.amazon.com/amazonq/latest/qdeveloper-ug/command-line.html";
public override string SdkKind => "sdk-amazonq";
public override string InstallCommand => "install Amazon Q Developer CLI per AWS docs";
public override string AdapterStatusReason => "profile only; live bridge pending";
public override string[] BinaryNames => new[] { "q" };
public override string[] AuthEnvironment => new[] { "AWS_PROFILE", "AWS_ACCESS_KEY_ID" };
}
