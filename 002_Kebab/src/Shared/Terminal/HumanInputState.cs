/*
 * Plain holder for a state label starting as "idle", a length and change time.
 */
namespace Kebab.Shared.Terminal;

public sealed class HumanInputState
{
    public string State { get; set; } = "idle";
    public int Length { get; set; }
    public string LastChangedAt { get; set; }
}
