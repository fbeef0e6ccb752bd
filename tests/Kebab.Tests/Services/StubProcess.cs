using System.Diagnostics;
using System.Runtime.CompilerServices;
using Kebab.Tests.Support;

namespace Kebab.Tests.Services;

/// <summary>A stand-in from stubs/ (python3), on a free 127.0.0.1 port.</summary>
public sealed class StubProcess : IDisposable
{
    public int Port { get; }
    readonly Process _process;

    public StubProcess(string script, params string[] args)
    {
        Port = TestPaths.FreePort();
        var root = RepoRoot();
        var psi = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add(Path.Combine(root, "stubs", script));
        psi.ArgumentList.Add("--port");
        psi.ArgumentList.Add(Port.ToString());
        foreach (var a in args) psi.ArgumentList.Add(a);
        _process = Process.Start(psi)!;
        _process.ErrorDataReceived += (_, _) => { };
        _process.BeginErrorReadLine();
        var line = _process.StandardOutput.ReadLine();
        if (line == null || !line.Contains("listening")) throw new InvalidOperationException("stub did not start: " + script);
    }

    /// <summary>The repository, found from this source file (tests/Kebab.Tests/Services/).</summary>
    public static string RepoRoot([CallerFilePath] string file = "") =>
        Path.GetFullPath(Path.Combine(Path.GetDirectoryName(file)!, "../../.."));

    public string Url(string path) => $"http://127.0.0.1:{Port}{path}";

    public void Dispose()
    {
        try { _process.Kill(true); } catch { }
        _process.WaitForExit(3000);
        _process.Dispose();
    }
}
