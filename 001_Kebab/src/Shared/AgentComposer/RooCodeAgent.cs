/*
 * Declares the roo agent profile through overridden properties only, with two candidate binary
 * names and two provider key variables.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>Roo Code agent (profile + SDK follow-up).</summary>
[Document(Name = "Roo Code")]
public sealed class RooCodeAgent : AbstractAgent
{
    public override string Kind => "roo";
    /// <summary>
    /// SdkKind is sdk-roo, but CreateSdkInvoker is not overridden here.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "roo";
    public override string SourceUrl => "https://docs.roocode.com/";
    public override string SdkKind => "sdk-roo";
    public override string InstallCommand => "install Roo Code CLI/extension per official docs";
    public override string AdapterStatusReason => "profile only; no verified local CLI bridge yet";
    public override string[] BinaryNames => new[] { "roo", "roocode" };
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY" };
}
