using PartyMode.Models;

namespace PartyMode.Services;

/// <summary>Queues a library track on the player for a guest.</summary>
public interface IQueueService
{
    Task<QueueResult> EnqueueAsync(int trackId, string requester);
}
