using Microsoft.AspNetCore.SignalR;

namespace TelreLia.Api.Hubs;

/// <summary>
/// The show's SignalR hub at <c>/hubs/show</c>. Clients only listen: every push goes out through
/// <see cref="ShowHubNotifier"/> as a <c>(type, id, data)</c> message named after its type.
/// </summary>
public sealed class ShowHub : Hub
{
}
