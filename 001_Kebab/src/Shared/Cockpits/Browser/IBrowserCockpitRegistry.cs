/*
 * Tracks browser cockpits by id: lists, adds local or remote ones, removes them, and starts one on
 * demand.
 */
namespace Kebab.Shared.Cockpits.Browser;

public interface IBrowserCockpitRegistry
{
    IReadOnlyList<BrowserCockpitInfo> List();
    BrowserCockpitInfo Get(string id);
    BrowserCockpitInfo AddLocal(AddLocalRequest req);
    BrowserCockpitInfo AddRemote(AddRemoteRequest req);
    bool Remove(string id);
    Task<IBrowserCockpit> GetOrStartAsync(string id, CancellationToken ct);
}
