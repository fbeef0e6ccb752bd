using System;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Kebab.DalnoLor;

/// <summary>
/// dalnolor's start. Each part of the server joins the start through one of the partial
/// methods below, in the order they are called.
/// </summary>
public static partial class Program
{
    public static string Version { get; } =
        typeof(Program).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
        ?? "0.0.0-dev";

    public static int Main(string[] args)
    {
        if (args.Length >= 2 && args[0] == "--agent-hook")
            return AgentHookRelay.Run(args[1]);
        if (args.Length >= 1 && args[0] == "rechualize")
        {
            var rest = args.Skip(1).ToList();
            var root = rest.FirstOrDefault(a => !a.StartsWith("--", StringComparison.Ordinal)) ?? Directory.GetCurrentDirectory();
            return RechualizeTool.Run(root, rest.Contains("--dry-run"), rest.Contains("--verbose"));
        }

        var dataDir = Config.DataDir;
        Directory.CreateDirectory(dataDir);
        Auth.Init(dataDir, Config.Token);

        KebabHttp.AddGetHandler("/health", () => new { ok = true, version = Version });
        KebabHttp.SetRequestGuard(Guard);

        InitPlugins();
        InitBrokers();
        InitAgents();
        InitTaskCenter();
        InitServices();
        InitCockpits();
        InitBrowserCockpits();

        KebabHttp.StartSupervised(Config.Port);
        Console.WriteLine($"dalnolor {Version} on {KebabHttp.BindUrl(Config.Port)} (data: {dataDir})");

        StartAspNet();
        StartTray();
        return 0;
    }

    /// <summary>Plugin registries, built-in plugin inits, the dispatch and the core routes.</summary>
    static partial void InitPlugins();
    /// <summary>kebab_broker processes, terminal routes and the terminal hooks.</summary>
    static partial void InitBrokers();
    /// <summary>Agent composer, agent runtime hooks and the delivery pump.</summary>
    static partial void InitAgents();
    /// <summary>Task center hooks and the task loop.</summary>
    static partial void InitTaskCenter();
    /// <summary>Overseer, LLM, NLang and the other services.</summary>
    static partial void InitServices();
    /// <summary>Cockpits, streams, plugin cockpits and clipboard images.</summary>
    static partial void InitCockpits();
    /// <summary>Browser cockpit registry hooks.</summary>
    static partial void InitBrowserCockpits();
    /// <summary>The optional ASP.NET/Blazor/SignalR port.</summary>
    static partial void StartAspNet();
    /// <summary>The Windows tray icon.</summary>
    static partial void StartTray();
    /// <summary>Lets a narrower token through for the paths it was issued for.</summary>
    static partial void AllowScopedToken(string path, string token, ref bool allowed);

    /// <summary>No NLang UI assets are served, so none of them is public.</summary>
    public static bool IsPublicNLangUiStaticPath(string path) => false;

    /// <summary>Token from X-Kebab-Token, Bearer, ?token= or ?access_token=.</summary>
    public static string RequestToken(KebabHttp.HTTPCtx ctx)
    {
        var request = ctx.Underlying.Request;
        var provided = request.Headers["X-Kebab-Token"].ToString();
        if (string.IsNullOrEmpty(provided))
        {
            var auth = request.Headers["Authorization"].ToString();
            if (auth.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
                provided = auth.Substring(7).Trim();
        }
        if (string.IsNullOrEmpty(provided)) provided = request.Query["token"].ToString();
        if (string.IsNullOrEmpty(provided)) provided = request.Query["access_token"].ToString();
        return provided;
    }

    static KebabHttp.RequestGuardResult Guard(KebabHttp.HTTPCtx ctx)
    {
        var path = ctx.Request.LocalPath;
        if (path == "/health")
            return new KebabHttp.RequestGuardResult { Allowed = true };
        var provided = RequestToken(ctx);
        var allowed = provided.Length > 0 && provided == Auth.CurrentToken();
        if (!allowed && provided.Length > 0)
            AllowScopedToken(path, provided, ref allowed);
        return allowed
            ? new KebabHttp.RequestGuardResult { Allowed = true }
            : new KebabHttp.RequestGuardResult { Allowed = false, StatusCode = 401, Message = "Unauthorized" };
    }
}
