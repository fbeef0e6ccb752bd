using System.Diagnostics;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>`dalnolor rechualize FOLDER [--dry-run] [--verbose]` on a scratch folder.</summary>
public sealed class RechualizeTests : IDisposable
{
    readonly string _dir = TestPaths.NewTempDir("rechualize");

    public void Dispose()
    {
        try { Directory.Delete(_dir, true); } catch { }
    }

    (int Code, string Output) Run(params string[] args)
    {
        // Both streams are redirected and read asynchronously before waiting, so a full pipe
        // cannot stall the child. The run is limited to 30 seconds.
        var psi = new ProcessStartInfo(Path.Combine(TestPaths.Bin, "dalnolor")) { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        psi.ArgumentList.Add("rechualize");
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEndAsync();
        var error = p.StandardError.ReadToEndAsync();
        Assert.True(p.WaitForExit(30000));
        return (p.ExitCode, output.Result + error.Result);
    }

    [Fact]
    public void Dry_run_reports_and_the_real_run_rewrites_stale_owner_lines()
    {
        var sub = Directory.CreateDirectory(Path.Combine(_dir, "notes")).FullName;
        File.WriteAllText(Path.Combine(sub, "a.md"), "intro\nthe beta notes\n");
        var sidecar = Path.Combine(sub, ".a.md.chua");
        File.WriteAllText(sidecar, "{\"links\":[{\"file\":\"b.md\",\"linkedwords\":\"beta notes\",\"ownerLine-End\":\"9-9\"}]}");

        // A dry run reports the sidecar as DIRTY but leaves 9-9 in the file.
        var dry = Run(_dir, "--dry-run");
        Assert.Equal(0, dry.Code);
        Assert.Contains("DIRTY notes/.a.md.chua", dry.Output);
        Assert.Contains("\"9-9\"", File.ReadAllText(sidecar));

        var real = Run(_dir);
        Assert.Equal(0, real.Code);
        Assert.Contains("REWROTE notes/.a.md.chua", real.Output);
        Assert.Contains("\"2-2\"", File.ReadAllText(sidecar));
        // After the rewrite a verbose run finds nothing to change and lists the sidecar as OK.
        Assert.Contains("OK     notes/.a.md.chua", Run(_dir, "--verbose").Output);
    }

    [Fact]
    public void A_link_whose_words_are_gone_makes_the_exit_code_1_and_a_missing_root_2()
    {
        File.WriteAllText(Path.Combine(_dir, "a.md"), "nothing here\n");
        File.WriteAllText(Path.Combine(_dir, ".a.md.chua"), "{\"links\":[{\"file\":\"b.md\",\"linkedwords\":\"vanished words\"}]}");
        // Exit code 1 means some link's words were not found. The output names the sidecar, the
        // link index and the words.
        var run = Run(_dir);
        Assert.Equal(1, run.Code);
        Assert.Contains(".a.md.chua[0] : vanished words", run.Output);
        // A root folder that does not exist gives exit code 2.
        Assert.Equal(2, Run(Path.Combine(_dir, "missing")).Code);
    }
}
