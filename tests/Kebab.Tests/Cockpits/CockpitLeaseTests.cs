/*
 * Walks the cockpit lease rules twice: through the server's HTTP routes, and directly on
 * CockpitService with in-memory load and save delegates. A lease has one holder at a time. Other
 * agents get verdicts such as in_use or not_allowed and may hasten the holder. A human override
 * blocks acquiring until force-release clears it. Each lease answer carries its verdict under
 * held.
 */
using System.Net;
using System.Text.Json;
using Kebab.Shared.Cockpits;
using Kebab.Tests.Support;
using Xunit;

namespace Kebab.Tests.Cockpits;

public class CockpitLeaseTests
{
    [Fact]
    public void Cockpit_lease_walks_through_acquire_refusal_hasten_release_human_and_delete()
    {
        using var server = new DalnolorProgram();
        var created = RunningProgram.Json(server.Post("/api/core/cockpits", new { name = "lab browser" }));
        var id = created.GetProperty("cockpit").GetProperty("id").GetString();
        Assert.Equal("browser", created.GetProperty("cockpit").GetProperty("type").GetString());

        // Once agents are listed, only they may acquire; an outsider gets 409 with not_allowed.
        var allowed = RunningProgram.Json(server.Post($"/api/core/cockpits/{id}/allowed-agents", new { agents = new[] { "alice", "bob" } }));
        Assert.Equal(2, allowed.GetProperty("cockpit").GetProperty("allowedAgents").GetArrayLength());

        var outsider = server.Post($"/api/core/cockpits/{id}/acquire", new { agentName = "mallory" });
        Assert.Equal(HttpStatusCode.Conflict, outsider.StatusCode);
        Assert.Equal("not_allowed", Verdict(outsider));

        // The AI route names the agent as senderName, where the plain route uses agentName.
        var first = server.Post($"/api/core/cockpits/ai/{id}/acquire", new { senderName = "alice" });
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        // While the lease is held, a second agent gets 409 with the holder named.
        var second = server.Post($"/api/core/cockpits/{id}/acquire", new { agentName = "bob" });
        Assert.Equal(HttpStatusCode.Conflict, second.StatusCode);
        var held = RunningProgram.Json(second).GetProperty("held");
        Assert.Equal("in_use", held.GetProperty("verdict").GetString());
        Assert.Equal("alice", held.GetProperty("holder").GetString());

        Assert.Equal("hastened", Verdict(server.Post($"/api/core/cockpits/{id}/hasten", new { byAgent = "bob", reason = "my turn" })));
        Assert.Equal("bob", Cockpit(server, id).GetProperty("hastenedBy").GetString());
        // Only the holder can release; another agent's release leaves the lease in_use.
        Assert.Equal("in_use", Verdict(server.Post($"/api/core/cockpits/{id}/release", new { agentName = "bob" })));
        Assert.Equal("released", Verdict(server.Post($"/api/core/cockpits/{id}/release", new { agentName = "alice" })));
        Assert.Equal("acquired", Verdict(server.Post($"/api/core/cockpits/{id}/acquire", new { agentName = "bob" })));

        var touchedBefore = Cockpit(server, id).GetProperty("lastTouchedAt").GetString();
        // The pause gives the touch a chance to record a different timestamp from the one before.
        Thread.Sleep(20);
        Assert.Equal(HttpStatusCode.OK, server.Post($"/api/core/cockpits/{id}/touch").StatusCode);
        Assert.NotEqual(touchedBefore, Cockpit(server, id).GetProperty("lastTouchedAt").GetString());

        // A human override takes precedence: acquiring answers human_override until force-release
        // clears it.
        Assert.Equal("human_override", Verdict(server.Post($"/api/core/cockpits/{id}/human-involve", new { reason = "checking" })));
        Assert.Equal("human_override", Verdict(server.Post($"/api/core/cockpits/{id}/acquire", new { agentName = "alice" })));
        Assert.Equal("force_released", Verdict(server.Post($"/api/core/cockpits/{id}/force-release", new { reason = "done" })));
        Assert.Equal("acquired", Verdict(server.Post($"/api/core/cockpits/{id}/acquire", new { agentName = "alice" })));

        // Deleting removes the cockpit from lookup and from the list.
        Assert.Equal(HttpStatusCode.OK, server.Send(HttpMethod.Delete, $"/api/core/cockpits/{id}").StatusCode);
        Assert.Equal(HttpStatusCode.NotFound, server.Get($"/api/core/cockpits/{id}").StatusCode);
        Assert.Equal(0, RunningProgram.Json(server.Get("/api/core/cockpits")).GetProperty("cockpits").GetArrayLength());
    }

    [Fact]
    public void Lease_rules_refuse_blank_agents_self_hasten_and_hasten_of_an_idle_cockpit_and_survive_a_reload()
    {
        CockpitState? saved = null;
        // The load delegate starts from an empty state, and the save delegate keeps the last state
        // saved, which the reload below passes through JSON.
        var service = new CockpitService(() => new CockpitState(), s => saved = s);
        var c = service.Create("desk", "", "", "", new List<string>());

        // A blank agent name is not_allowed. Hastening or releasing an idle cockpit answers idle
        // and already_idle, and Touch reports false.
        Assert.Equal("not_allowed", service.Acquire(c.Id, " ").held.Verdict);
        Assert.Equal("idle", service.Hasten(c.Id, "bob", "").held.Verdict);
        Assert.Equal("already_idle", service.Release(c.Id, "bob").held.Verdict);
        Assert.False(service.Touch(c.Id));
        // Agent names compare without regard to case: the holder acquiring again in lower case
        // succeeds, and an upper-case hasten by the holder gets self_hasten.
        Assert.True(service.Acquire(c.Id, "Bob").ok);
        Assert.True(service.Acquire(c.Id, "bob").ok);
        Assert.Equal("self_hasten", service.Hasten(c.Id, "BOB", "").held.Verdict);
        Assert.Equal("not_found", service.Acquire("nope", "bob").held.Verdict);

        // The saved state is serialized and read back into a new service. The lease survives, and
        // the holder's name keeps the casing it was first acquired with.
        var reloaded = new CockpitService(() => JsonSerializer.Deserialize<CockpitState>(JsonSerializer.Serialize(saved))!, _ => { });
        var again = reloaded.Acquire(c.Id, "carol");
        Assert.False(again.ok);
        Assert.Equal("Bob", again.held.Holder);
    }

    private static string? Verdict(HttpResponseMessage res) =>
        RunningProgram.Json(res).GetProperty("held").GetProperty("verdict").GetString();

    private static JsonElement Cockpit(DalnolorProgram server, string? id) =>
        RunningProgram.Json(server.Get($"/api/core/cockpits/{id}")).GetProperty("cockpit");
}
