/*
 * Declares the openhands agent profile through overridden properties only: command, install hint,
 * status reason, one binary name and two provider key variables.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>OpenHands agent (profile + SDK follow-up).</summary>
[Document(Name = "OpenHands")]
public sealed class OpenHandsAgent : AbstractAgent
{
    public override string Kind => "openhands";
    /// <summary>
    /// SdkKind is sdk-openhands, yet CreateSdkInvoker is not overridden here.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "openhands";
    public override string SourceUrl => "https://docs.openhands.dev/openhands/usage/cli/installation";
    public override string SdkKind => "sdk-openhands";
    public override string InstallCommand => "install OpenHands CLI per official docs";
    public override string AdapterStatusReason => "profile only; live CLI/runtime bridge pending";
    public override string[] BinaryNames => new[] { "openhands" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY" };
}
