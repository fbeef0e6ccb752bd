/*
 * Agent lifecycle phase names, held as lowercase string constants rather than an enum.
 */
namespace Kebab.Shared.AgentComposer;

public static class AgentLifecyclePhase
{
    public const string Working = "working";
    public const string Done = "done";
    public const string Error = "error";
    public const string Waiting = "waiting";
    public const string Offline = "offline";
    public const string Unknown = "unknown";
}
