/*
 * Declares the gemini agent profile, including an icon key and two accepted auth variables, and
 * supplies its SDK invoker through an inherited helper.
 */
using Kebab.DalnoLor;
using Kebab.DalnoLor.I18N;

namespace Kebab.Shared.AgentComposer;

/// <summary>Google Gemini CLI agent (TUI + headless).</summary>
[Document(Name = "Gemini CLI", Description = "Google Gemini CLI agent (gemini -p headless + TUI).")]
public sealed class GeminiAgent : AbstractAgent
{
    public override string Kind => "gemini";
    public override string IconKey => "gemini";
    public override bool SupportsSdk => true;
    public override string HeadlessCommand => "gemini -p";
    public override string SourceUrl => "https://google-gemini.github.io/gemini-cli/docs/cli/headless.html";
    public override string SdkKind => "sdk-gemini";
    public override string InstallCommand => "npm install -g @google/gemini-cli";
    public override string AdapterStatusReason => "source-backed gemini -p headless bridge exists; direct media guarded until local verification";
    public override string[] BinaryNames => new[] { "gemini" };
    /// <summary>
    /// Either of the two listed environment variables is named for authentication.
    /// </summary>
    public override string[] AuthEnvironment => new[] { "GEMINI_API_KEY", "GOOGLE_API_KEY" };
    /// <summary>
    /// Rather than building its own CommandLineSdkInvoker spec, this agent gets its invoker from
    /// the inherited CreatePromptCommandInvoker helper, given only the gemini executable name.
    /// </summary>
    public override ISdkInvoker CreateSdkInvoker() => CreatePromptCommandInvoker("gemini");
}
