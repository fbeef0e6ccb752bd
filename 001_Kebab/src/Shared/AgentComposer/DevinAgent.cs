/*
 * Declares the devin agent profile through overridden properties only: command, install hint,
 * status reason, one binary name and DEVIN_API_KEY.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>Devin API agent (profile + SDK follow-up).</summary>
[Document(Name = "Devin")]
public sealed class DevinAgent : AbstractAgent
{
    public override string Kind => "devin";
    /// <summary>
    /// SupportsSdk is true and SdkKind is sdk-devin, yet CreateSdkInvoker is not overridden here.
    /// </summary>
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "devin";
    public override string SourceUrl => "https://docs.devin.ai/api-reference/overview";
    public override string SdkKind => "sdk-devin";
    public override string InstallCommand => "use Devin API per official docs; no local CLI binary verified";
    public override string AdapterStatusReason => "official API exists, but no local TUI/headless CLI bridge was verified";
    public override string[] BinaryNames => new[] { "devin" };
    public override string[] AuthEnvironment => new[] { "DEVIN_API_KEY" };
}
