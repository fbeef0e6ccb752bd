/*
 * Grades a permission prompt: not one, safe read-only, side-effecting, or needing a human.
 */
namespace Kebab.Shared.AgentTui;

public enum ClaudePermissionSafety
{
    NotClaudePermission,
    SafeReadOnly,
    UnsafeSideEffect,
    RequiresHuman,
}
