namespace Kebab.DalnoLor;

/// <summary>The outcome of one chat completion: the reply text or the error, and the tools run on the way.</summary>
public sealed class LLMResponse
{
    public bool Ok;
    public string Text = "";
    public string Error = "";
    public string FinishReason = "";
    public List<string> ToolCallsExecuted = new();
}
