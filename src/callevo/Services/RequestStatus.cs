namespace callevo.Services;

/// <summary>
/// Status of a guest track request
/// </summary>
public enum RequestStatus
{
    /// <summary>
    /// Pending is value 0, so an unset status reads as Pending.
    /// </summary>
    Pending,
    Queued,
    Played,
    PlayedImmediately,
    Removed
}
