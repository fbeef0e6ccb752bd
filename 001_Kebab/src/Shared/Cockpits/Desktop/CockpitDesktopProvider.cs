/*
 * Shared desktop-cockpit constants, plus the contract for listing displays and capturing a frame
 * from one of them.
 */
using Kebab.Shared.Streaming;
using System.Text.Json;

namespace Kebab.Shared.Cockpits.Desktop;

public static class CockpitDesktopConstants
{
    public const string OriginLocal = "local";
    public const string OriginRemote = "remote";
    public const string StatusUnknown = "unknown";
    public const string StatusAvailable = "available";
    public const string StatusUnavailable = "unavailable";
    public const string ShareStopped = "stopped";
    public const string ShareSharing = "sharing";
    public const string PixelFormatBgra32 = "bgra32";
    public const string HumanOperationActorSystem = "system";
    public const string HumanOperationActorUi = "human-ui";
}

public interface ICockpitDesktopFrameProvider
{
    IReadOnlyList<CockpitDesktopDisplay> ListDisplays(string selectedDisplayId = "");
    /// <summary>
    /// Reports failure through the bool result and the error text instead of throwing an exception.
    /// </summary>
    bool TryCaptureFrame(string displayId, out CockpitDesktopFrame frame, out string error);
}
