namespace Kebab.DalnoLor;

public static partial class Program
{
    /// <summary>The browser cockpit registry over data/cockpits-browser.json, with its broker hooks.</summary>
    static partial void InitBrowserCockpits() => BrowserCockpitRoutes.Init(Config.DataDir);
}
