using System.Collections.Generic;

namespace Kebab.Shared.Cockpits.Browser;

public static class BrowserChromeResourcePolicy
{
    public const int ScreencastTargetFps = 30;
    public const int ScreencastEveryNthFrame = 1;

    /// <summary>
    /// The secure-origin flag lists only port 8081 on both loopback names. Another local origin
    /// would have to be added there to get WebGPU.
    /// </summary>
    public static IReadOnlyList<string> HeadlessGpuArguments(bool isWindows)
    {
        // Windows headless Chrome keeps a real rasterizer; elsewhere the
        // common --disable-gpu flag is used.
        if (!isWindows)
            return ["--disable-gpu"];

        // ANGLE on Direct3D 11 with GPU rasterization. WebGPU needs a secure
        // origin, hence the unsafe flag for the local HTTP origins.
        return [
            "--enable-gpu-rasterization",
            "--enable-zero-copy",
            "--ignore-gpu-blocklist",
            "--force_high_performance_gpu",
            "--use-angle=d3d11",
            "--enable-unsafe-webgpu",
            "--unsafely-treat-insecure-origin-as-secure=http://127.0.0.1:8081,http://localhost:8081"
        ];
    }
}
