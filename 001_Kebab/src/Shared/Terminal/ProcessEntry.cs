namespace Kebab.Shared.Terminal;

/// <summary>One process as ProcessGraph parses it.</summary>
public sealed class ProcessEntry
{
    public int Pid { get; set; }
    public int? ParentPid { get; set; }
    public string Name { get; set; } = "";
    public string CommandLine { get; set; } = "";
    /// <summary>Creation time in epoch milliseconds, when known.</summary>
    public long? CreatedAtMs { get; set; }
}
