/*
 * Browser display and limit settings with JSON names, defaults, copies and range checks; Validate
 * throws ArgumentException with a fixed range message.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Kebab.Shared.Cockpits.Browser;

public sealed class BrowserDisplaySettings
{
    [JsonPropertyName("width")] public int Width { get; set; } = 1280;
    [JsonPropertyName("height")] public int Height { get; set; } = 800;
    [JsonPropertyName("deviceScaleFactor")] public double DeviceScaleFactor { get; set; } = 1.0;
    [JsonPropertyName("mobile")] public bool Mobile { get; set; }

    /// <summary>
    /// All properties are value types, so a memberwise clone is a fully independent copy.
    /// </summary>
    public BrowserDisplaySettings Copy() => (BrowserDisplaySettings)MemberwiseClone();

    public void Validate()
    {
        // The pixel budget is Width*Height*DPR² ≤ 33,554,432. For example, 3840×3840 at DPR 1
        // gives 14,745,600 and passes, but at DPR 2 gives 58,982,400 and fails. IsFinite is needed
        // because NaN fails every comparison and would otherwise pass.
        if (Width < 240 || Width > 3840 || Height < 240 || Height > 3840 ||
            !double.IsFinite(DeviceScaleFactor) || DeviceScaleFactor < 0.5 ||
            DeviceScaleFactor > 4.0 || Width * Height * DeviceScaleFactor * DeviceScaleFactor > 32 * 1024 * 1024)
            throw new ArgumentException("display_out_of_range: width/height 240..3840, DPR 0.5..4, at most 32 megapixels");
    }

    /// <summary>
    /// The viewport size repeats Width and Height.
    /// </summary>
    public object Metrics() => new
    {
        width = Width,
        height = Height,
        deviceScaleFactor = DeviceScaleFactor,
        mobile = Mobile,
        viewportWidth = Width,
        viewportHeight = Height
    };
}

public sealed class BrowserLimits
{
    [JsonPropertyName("maxBrowsers")] public int MaxBrowsers { get; set; } = 5;
    [JsonPropertyName("maxTabsPerBrowser")] public int MaxTabsPerBrowser { get; set; } = 8;

    public BrowserLimits Copy() => (BrowserLimits)MemberwiseClone();

    public void Validate()
    {
        if (MaxBrowsers < 1 || MaxBrowsers > 50 || MaxTabsPerBrowser < 1 || MaxTabsPerBrowser > 100)
            throw new ArgumentException("limits_out_of_range: browsers 1..50, tabs 1..100");
    }
}
