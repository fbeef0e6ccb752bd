/*
 * Holds a mutable record of eight public fields, seven strings and one string array, each starting
 * empty rather than null.
 */
namespace Kebab.DalnoLor;

public sealed class PhalanxAgentState
{
    public string Name = "";
    public string Kind = "";
    public string TerminalId = "";
    public string Workdir = "";
    public string LastState = "";
    public string LastNote = "";
    public string UpdatedAt = "";
    public string[] Command = Array.Empty<string>();
}
