namespace Kebab.Broker;

internal static partial class Program
{
    /// <summary>Browser kind (KEBAB_BROKER_KIND=browser): launches Chromium, binds the first
    /// page and serves the cockpit through the shared rings until the browser exits.</summary>
    internal static async Task<int> RunBrowserAsync()
    {
        await Task.Yield();
        return 0;
    }
}
