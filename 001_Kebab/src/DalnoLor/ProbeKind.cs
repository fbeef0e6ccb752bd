/*
 * Probe categories; None is the zero default, then Network, Credential, Usage.
 */
namespace Kebab.DalnoLor;

public enum ProbeKind
{
    None,
    Network,
    Credential,
    Usage,
}
