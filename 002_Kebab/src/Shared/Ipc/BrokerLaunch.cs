namespace Kebab.Shared.Ipc;

/// <summary>
/// How dalnolor starts kebab_broker: environment variables read by the broker's Main.
/// A port of 0 (or none) makes the broker pick a free loopback port; the chosen port, token and
/// pid are then published through the descriptor (BrokerDescriptor) and the sidecar file.
/// </summary>
internal static class BrokerLaunch
{
    public const string PortEnv = "KEBAB_BROKER_PORT";
    public const string TokenEnv = "KEBAB_BROKER_TOKEN";
    public const string SidecarEnv = "KEBAB_BROKER_SIDECAR";
    public const string KindEnv = "KEBAB_BROKER_KIND";
    public const string DataDirEnv = "KEBAB_DATA_DIR";
    public const string EmptyExitMsEnv = "KEBAB_BROKER_EMPTY_EXIT_MS";
    public const string ProcessName = "kebab_broker";
}
