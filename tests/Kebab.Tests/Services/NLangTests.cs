using System.Net;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Services;

/// <summary>NLang: a program file compiled into an instance, its agents set, stepped and run.</summary>
public sealed class NLangTests : IDisposable
{
    readonly DalnolorProgram _app = new();
    readonly string _dir = TestPaths.NewTempDir("nlang");

    public void Dispose()
    {
        _app.Dispose();
        try { Directory.Delete(_dir, true); } catch { }
    }

    [Fact]
    public void Compile_set_agents_step_and_run_to_the_end()
    {
        var program = Path.Combine(_dir, "workflow.md");
        // Blank lines separate the paragraphs, and each paragraph compiles into one step, giving
        // three.
        File.WriteAllText(program, "Collect the numbers\n\nAdd them up\n\nReport the total\n");
        var created = RunningProgram.Json(_app.Post("/api/nlang/instances", new { path = program, name = "sum" }));
        var instance = created.GetProperty("instance");
        var id = instance.GetProperty("Id").GetString();
        Assert.Equal("compiled", instance.GetProperty("Status").GetString());
        Assert.Equal(3, instance.GetProperty("Program").GetProperty("Steps").GetArrayLength());

        var agents = RunningProgram.Json(_app.Post($"/api/nlang/instances/{id}/agents", new { executingAgent = "worker-1" }));
        Assert.Equal("worker-1", agents.GetProperty("instance").GetProperty("ExecutingAgent").GetString());
        // The response also renders the agent assignment as a resource line in the program text.
        Assert.Contains("executing_agent: resource(worker-1)", agents.GetRawText());

        // Stepping is reached through the plugin route prefix as well. One step moves PcIndex to 1
        // and the instance to running.
        var stepped = RunningProgram.Json(_app.Post($"/api/plugins/nlang/instances/{id}/step")).GetProperty("instance");
        Assert.Equal("running", stepped.GetProperty("Status").GetString());
        Assert.Equal(1, stepped.GetProperty("PcIndex").GetInt32());

        // Run continues from the current step to the end. The trace must hold a validate entry,
        // and the instances file is saved.
        var run = RunningProgram.Json(_app.Post($"/api/nlang/instances/{id}/run")).GetProperty("instance");
        Assert.Equal("finished", run.GetProperty("Status").GetString());
        Assert.Contains(run.GetProperty("Trace").EnumerateArray(), e => e.GetProperty("Type").GetString() == "validate");
        Assert.True(File.Exists(Path.Combine(_app.DataDir, "nlang", "instances.json")));

        // A missing program file and an unknown instance id are both 404.
        Assert.Equal(HttpStatusCode.NotFound, _app.Post("/api/nlang/instances", new { path = Path.Combine(_dir, "none.md") }).StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, _app.Post("/api/nlang/instances/nope/step").StatusCode);
    }
}
