/*
 * Declares the Windsurf agent's metadata for the composer: its kind, SDK kind, headless command,
 * install text, status reason, binary and auth variable. It overrides no invoker factory, so
 * whatever AbstractAgent provides applies.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

// Windsurf has an official IDE/cloud agent story, but no verified terminal
// headless SDK/CLI bridge in this repo.
[Document(Name = "Windsurf")]
public sealed class WindsurfAgent : AbstractAgent
{
    public override string Kind => "windsurf";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "windsurf";
    public override string SourceUrl => "https://docs.windsurf.com/";
    public override string SdkKind => "sdk-windsurf";
    public override string InstallCommand => "install Windsurf IDE per official docs; terminal agent CLI contract not verified";
    public override string AdapterStatusReason => "official IDE/cloud agent docs exist, but no local terminal/API bridge was verified";
    /// <summary>
    /// The single binary name matches the "windsurf" entry in the AgentUtilities profile table.
    /// </summary>
    public override string[] BinaryNames => ["windsurf"];
    public override string[] AuthEnvironment => ["WINDSURF_API_KEY"];
}
