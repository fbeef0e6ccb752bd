/*
 * Declares the goose agent profile through overridden properties only: command, install hint,
 * status reason and one binary name.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>Goose agent (profile + SDK follow-up).</summary>
[Document(Name = "Goose")]
public sealed class GooseAgent : AbstractAgent
{
    public override string Kind => "goose";
    /// <summary>
    /// SdkKind is sdk-goose, but CreateSdkInvoker is not overridden here.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "goose";
    public override string SourceUrl => "https://goose-docs.ai/docs/getting-started/installation/";
    public override string SdkKind => "sdk-goose";
    public override string InstallCommand => "install goose CLI or desktop per official docs";
    public override string AdapterStatusReason => "official CLI exists, but no local binary/auth/live bridge was verified";
    public override string[] BinaryNames => new[] { "goose" };
    /// <summary>
    /// Lists three provider key variables rather than a goose-specific one.
    /// </summary>
    public override string[] AuthEnvironment => new[] { "OPENAI_API_KEY", "ANTHROPIC_API_KEY", "GOOGLE_API_KEY" };
}
