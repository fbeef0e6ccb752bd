/*
 * Agent event names are kept as lowercase string constants rather than an enum, so any comparison
 * against them must match that exact text.
 */
namespace Kebab.Shared.AgentComposer;

public static class AgentEventType
{
    public const string Appeared = "appeared";
    public const string Disappeared = "disappeared";
    public const string Started = "started";
    public const string Completed = "completed";
    public const string Recovered = "recovered";
    public const string Errored = "errored";
    public const string Waiting = "waiting";
    public const string Changed = "changed";
    public const string Delivery = "delivery";
}
