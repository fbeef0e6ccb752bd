/*
 * Retry settings for one fault type: whether to retry, which probe, how long to wait.
 */
using System;
namespace Kebab.DalnoLor;

public sealed class BrokenPolicy
{
    public bool AutoRetry;
    public ProbeKind Probe;
    public TimeSpan Wait;
}
