/*
 * Declares the swe-agent profile through overridden properties only: sweagent command, install
 * hint, status reason, two binary names and two provider key variables.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>SWE-agent (profile + SDK follow-up).</summary>
[Document(Name = "SWE-agent")]
public sealed class SweAgent : AbstractAgent
{
    public override string Kind => "swe-agent";
    /// <summary>
    /// SdkKind is sdk-swe-agent, yet CreateSdkInvoker is not overridden here.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "sweagent";
    public override string SourceUrl => "https://swe-agent.com/latest/installation/";
    public override string SdkKind => "sdk-swe-agent";
    public override string InstallCommand => "install SWE-agent per official documentation";
    public override string AdapterStatusReason => "source-verified CLI, but not a locally verified Agent Composer chat bridge";
    public override string[] BinaryNames => new[] { "sweagent", "swe-agent" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY" };
}
