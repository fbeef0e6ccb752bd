/*
 * Declares the kiro agent profile through overridden properties only: command, install hint,
 * status reason and one binary name.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>Kiro agent (profile + SDK follow-up).</summary>
[Document(Name = "Kiro")]
public sealed class KiroAgent : AbstractAgent
{
    public override string Kind => "kiro";
    /// <summary>
    /// SdkKind is sdk-kiro, but CreateSdkInvoker is not overridden.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "kiro";
    public override string SourceUrl => "https://kiro.dev/docs/cli/";
    public override string SdkKind => "sdk-kiro";
    public override string InstallCommand => "install Kiro CLI per official Kiro docs";
    public override string AdapterStatusReason => "official CLI exists, but no local binary/auth/live bridge was verified";
    public override string[] BinaryNames => new[] { "kiro" };
    /// <summary>
    /// Besides an API key variable, AWS_PROFILE is listed.
    /// </summary>
    public override string[] AuthEnvironment => new[] { "KIRO_API_KEY", "AWS_PROFILE" };
}
