/*
 * Tests the occupancy rules of RemoteBrowserSlotService, built as the program builds it over
 * LiteDB repositories in a temp folder with generated LiveKit credentials and no media server. The
 * first occupant id to join holds a slot; another device gets 409 with the holder's name, the same
 * device rejoins with its occupancy reused, and an unknown slot gives 404. After a kick the kicked
 * occupant id gets 403 while a different device may take the slot.
 */
using Microsoft.Extensions.Logging.Abstractions;
using TelreLia.Core.Intercom;
using TelreLia.Core.Storage;
using TelreLia.Io;
using TelreLia.Io.Intercom;

namespace TelreLia.Tests.Intercom;

public sealed class RemoteBrowserJoinTests : IDisposable
{
    /// <summary>
    /// A new Guid per instance gives each test its own folder, so tests never share database files.
    /// </summary>
    private readonly string _dir = Path.Combine(Path.GetTempPath(), "telrelia-rbs-" + Guid.NewGuid().ToString("N"));
    private readonly List<IDisposable> _repos = [];

    public void Dispose()
    {
        // Repositories are disposed first so their database files are closed before the folder is
        // removed.
        foreach (var repo in _repos) repo.Dispose();
        // A missing folder is ignored; any other failure to delete still fails the test.
        try { Directory.Delete(_dir, recursive: true); } catch (DirectoryNotFoundException) { }
    }

    private LiteDbRepository<T> Repo<T>() where T : class, IHasId
    {
        // Every repository opens the same show folder and is tracked so Dispose can close it.
        var repo = new LiteDbRepository<T>(new ShowDataDirectory(_dir));
        _repos.Add(repo);
        return repo;
    }

    /// <summary>The slot service as the program wires it, over LiteDB in a temp folder and no media server.</summary>
    private RemoteBrowserSlotService CreateService()
    {
        // One credentials object under the intercom subfolder is shared by the token service, the
        // intercom and the room client through the same delegate.
        var credentials = LiveKitCredentials.LoadOrCreate(Path.Combine(_dir, "intercom"));
        var tokens = new LiveKitTokenService(() => credentials);
        var intercom = new IntercomService(() => credentials, Repo<IntercomSettings>(), Repo<IntercomChannel>(), Repo<IntercomRoute>(),
            new LiveKitServerManager(Path.Combine(_dir, "intercom"), NullLogger<LiveKitServerManager>.Instance),
            tokens, new LiveKitRoomServiceClient(() => credentials), NullLogger<IntercomService>.Instance);
        var contributor = new WebRtcContributorService(intercom, tokens, new EndpointRegistry(), Repo<WebRtcContributorRecipe>(),
            new WebRtcSidecarLease(), NullLogger<WebRtcContributorService>.Instance);
        return new RemoteBrowserSlotService(Repo<RemoteBrowserSlot>(), contributor, intercom, NullLogger<RemoteBrowserSlotService>.Instance);
    }

    [Fact]
    public async Task First_join_holds_the_slot_and_another_device_is_refused()
    {
        var service = CreateService();
        // A view-only slot publishes nothing, so joining needs no media server.
        var slot = await service.UpsertAsync(new RemoteBrowserSlot { Name = "Desk", ViewOnly = true });

        var first = await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-a", "Ann"), "127.0.0.1");
        Assert.True(first.IsOk, first.Error);
        Assert.False(first.Payload!.OccupancyReused);
        Assert.True(service.TryGetOccupant(slot.Id, out var holder));
        Assert.Equal("tablet-a", holder.OccupantId);

        // A different occupant id on a held slot gets 409, and the holder stays tablet-a.
        var busy = await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-b", "Bob"), "127.0.0.1");
        Assert.False(busy.IsOk);
        Assert.Equal(409, busy.StatusCode);
        Assert.Equal("Ann", busy.HolderName);
        Assert.True(service.TryGetOccupant(slot.Id, out holder));
        Assert.Equal("tablet-a", holder.OccupantId);

        var again = await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-a", "Ann"), "127.0.0.1");
        Assert.True(again.IsOk, again.Error);
        Assert.True(again.Payload!.OccupancyReused);

        // An unknown slot id answers 404 before any occupancy check.
        Assert.Equal(404, (await service.JoinAsync("nope", new RemoteBrowserJoinRequest("tablet-a", "Ann"), "127.0.0.1")).StatusCode);
    }

    [Fact]
    public async Task A_kicked_device_cannot_come_back()
    {
        var service = CreateService();
        var slot = await service.UpsertAsync(new RemoteBrowserSlot { Name = "Desk", ViewOnly = true });
        Assert.True((await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-a", "Ann"), "127.0.0.1")).IsOk);

        await service.KickAsync(slot.Id);

        // The kicked occupant id is refused with 403, yet a new id is accepted, so the refusal
        // follows the device, not the slot.
        Assert.Equal(403, (await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-a", "Ann"), "127.0.0.1")).StatusCode);
        Assert.True((await service.JoinAsync(slot.Id, new RemoteBrowserJoinRequest("tablet-b", "Bob"), "127.0.0.1")).IsOk);
    }
}
