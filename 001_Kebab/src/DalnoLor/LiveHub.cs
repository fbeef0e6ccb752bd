/*
 * SignalR hub that adds or removes the calling connection in a group named from a caller-supplied
 * scope.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR;

namespace Kebab.DalnoLor;

public sealed class LiveHub : Hub
{
    public Task Subscribe(string scope)
    {
        // A null scope maps to "*", and whitespace is trimmed, so " orders " joins "scope:orders";
        // Unsubscribe builds the same name to leave it.
        var group = "scope:" + ((scope ?? "*").Trim());
        return Groups.AddToGroupAsync(Context.ConnectionId, group);
    }

    public Task Unsubscribe(string scope)
    {
        var group = "scope:" + ((scope ?? "*").Trim());
        return Groups.RemoveFromGroupAsync(Context.ConnectionId, group);
    }
}
