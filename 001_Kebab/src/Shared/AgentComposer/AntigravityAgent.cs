/*
 * Declares a profile-only agent entry with two accepted binary names and two authentication
 * variable names. CreateSdkInvoker is not overridden, so any invoker comes from the base
 * AbstractAgent.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

[Document(Name = "Antigravity")]
public sealed class AntigravityAgent : AbstractAgent
{
public override string Kind => "antigravity";
public override bool SupportsSdk => true;
public override string HeadlessCommand => "agy";
public override string SourceUrl => "https://antigravity.google/docs/cli-getting-started";
public override string SdkKind => "sdk-antigravity";
public override string InstallCommand => "install agy CLI from official Antigravity docs";
public override string AdapterStatusReason => "official invocation contract not locally verifiable yet";
public override string[] BinaryNames => new[] { "agy", "antigravity" };
public override string[] AuthEnvironment => new[] { "GOOGLE_API_KEY", "GEMINI_API_KEY" };
}
