/*
 * Runs an SdkInvocation asynchronously; each implementation reports its own Kind string.
 */
namespace Kebab.Shared.AgentComposer;

public interface ISdkInvoker
{
    string Kind { get; }
    Task<SdkInvocationResult> InvokeAsync(SdkInvocation request);
}
