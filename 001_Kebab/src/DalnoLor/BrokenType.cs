/*
 * Failure categories; None is first, so it is the enum's default value.
 */
namespace Kebab.DalnoLor;

public enum BrokenType
{
    None,
    NeedLogin,
    UsageLimit,
    Forbidden,
    BadNetwork,
    ServerBusy,
    Other,
}
