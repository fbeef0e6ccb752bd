namespace Kebab.Shared.AgentComposer.Invokers;

/// <summary>
/// Stub for kinds whose vendor SDK isn't wired yet: they stay reachable from the registry but
/// report "not implemented" instead of throwing.
/// </summary>
public sealed class NotImplementedSdkInvoker : ISdkInvoker
{
    public NotImplementedSdkInvoker(string kind) { Kind = kind; }

    public string Kind { get; }

    public Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        var profile = Kebab.Shared.Models.AgentControlProfiles.Resolve(AgentAdapterContract.BaseKindFromSdkKind(Kind));
        // With no profile for the base kind, the message names the raw kind. Otherwise it shows
        // the profile's status reason.
        var message = profile == null ? "sdk invoker for " + Kind + " is registered but the vendor SDK is not yet wired" : profile.DisplayName + " SDK bridge pending: " + profile.AdapterStatusReason;
        return Task.FromResult(AgentAdapterContract.NotImplemented(Kind, message, profile?.SourceUrl ?? ""));
    }
}
