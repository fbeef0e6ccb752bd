namespace Kebab.Shared.AgentComposer.Invokers;

/// <summary>
/// Self-test invoker: deterministic echo so the SDK pipeline can be exercised
/// end-to-end without burning vendor budget.
/// </summary>
public sealed class EchoSdkInvoker : ISdkInvoker
{
    public string Kind { get { return "sdk-echo"; } } // not a real vendor kind — purely for self-test

    public Task<SdkInvocationResult> InvokeAsync(SdkInvocation request)
    {
        // Reflect what was sent so the caller can confirm the input arrived as expected.
        var inputs = (request.Attachments ?? Array.Empty<SdkInvocationAttachment>()).Select(a => $"{a.Kind}:{AgentAdapterContract.AttachmentName(a)}:{AgentAdapterContract.AttachmentMime(a)}").ToArray();
        // Example: message "hi" with one file gives "KEBAB_AGENT_COMPOSER_ECHO", then "hi", then
        // "attachments=file:name:mime". With no attachments the last line is just "attachments=".
        var echo = new System.Text.StringBuilder()
            .AppendLine("KEBAB_AGENT_COMPOSER_ECHO")
            .AppendLine(request.Message ?? "")
            .Append("attachments=")
            .Append(string.Join("|", inputs))
            .ToString();
        // This always succeeds and never starts a process.
        return Task.FromResult(new SdkInvocationResult
        {
            Ok = true,
            Verdict = "sent",
            State = "completed",
            ResponseText = echo,
            SourceUrl = "local:self-test"
        });
    }
}
