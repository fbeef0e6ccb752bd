/*
 * Declares the deepseek agent profile purely through overridden properties: command, install hint,
 * status reason, one binary name and DEEPSEEK_API_KEY as the auth variable.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>DeepSeek API agent (profile + OpenAI-compatible SDK/CLI follow-up).</summary>
[Document(Name = "DeepSeek")]
public sealed class DeepSeekAgent : AbstractAgent
{
    public override string Kind => "deepseek";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "deepseek";
    public override string SourceUrl => "https://api-docs.deepseek.com/";
    /// <summary>
    /// It reports SDK support with SdkKind sdk-deepseek but, unlike the command-line agents, does
    /// not override CreateSdkInvoker.
    /// </summary>
    public override string SdkKind => "sdk-deepseek";
    public override string InstallCommand => "use DeepSeek OpenAI-compatible API per official docs";
    public override string AdapterStatusReason => "DeepSeek is a provider/API source here, not a verified standalone coding-agent TUI";
    public override string[] BinaryNames => new[] { "deepseek" };
    public override string[] AuthEnvironment => new[] { "DEEPSEEK_API_KEY" };
}
