/*
 * Plain data shapes for desktop capture: displays that can be captured, single captured frames,
 * and desktop sources, local or remote, each with sharing status, an operation lock and its own
 * metrics. Every property is a settable auto-property with empty-string, zero or new-object
 * defaults, so a freshly built object has no null strings, lists or metrics. A state object holds
 * the list of sources. Times on sources and metrics are kept as strings, while a frame's capture
 * time is a DateTime.
 */
namespace Kebab.Shared.Cockpits.Desktop;

/// <summary>One display a frame provider can capture.</summary>
public sealed class CockpitDesktopDisplay
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
}

/// <summary>One captured display image, BGRA32 pixels (CockpitDesktopConstants.PixelFormatBgra32).</summary>
public sealed class CockpitDesktopFrame
{
    public string DisplayId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    /// <summary>
    /// Four bytes per pixel in BGRA order, so an unpadded 1920×1080 frame is 8,294,400 bytes; the
    /// default is an empty array, not null.
    /// </summary>
    public byte[] Pixels { get; set; } = Array.Empty<byte>();
    public DateTime CapturedAtUtc { get; set; }
}

public sealed class CockpitDesktopMetrics
{
    public long LastFrameBytes { get; set; }
    public double LastCaptureMs { get; set; }
    public string LastFrameAt { get; set; } = "";
}

/// <summary>A local display or a remote desktop shared through another server.</summary>
public sealed class CockpitDesktopSource
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>"local" or "remote".</summary>
    public string Origin { get; set; } = "local";
    public string DisplayId { get; set; } = "";
    public string DisplayName { get; set; } = "";
    public int Width { get; set; }
    public int Height { get; set; }
    public string RemoteAddress { get; set; } = "";
    public string RemoteSourceId { get; set; } = "";
    public bool RemoteTokenPresent { get; set; }
    public string Status { get; set; } = "unknown";
    public string LastError { get; set; } = "";
    public string ShareState { get; set; } = "stopped";
    public bool HumanOperationLocked { get; set; }
    public string HumanOperationLockUpdatedAt { get; set; } = "";
    public string HumanOperationLockUpdatedBy { get; set; } = "";
    public string StreamPath { get; set; } = "";
    public string RawFramePath { get; set; } = "";
    public string SnapshotPath { get; set; } = "";
    public string CreatedAt { get; set; } = "";
    public string UpdatedAt { get; set; } = "";
    public string LastProbeAt { get; set; } = "";
    public CockpitDesktopMetrics Metrics { get; set; } = new();
}

public sealed class CockpitDesktopState
{
    public List<CockpitDesktopSource> Sources { get; set; } = new();
}
