namespace callevo.Services;

/// <summary>
/// Types of guest activities.
/// </summary>
public enum GuestActivityType
{
    /// <summary>Guest session started</summary>
    SessionStart,

    /// <summary>Guest session ended</summary>
    SessionEnd,

    /// <summary>Guest searched library</summary>
    Search,

    /// <summary>Guest requested a track</summary>
    TrackRequest,

    /// <summary>Guest's requested track was played</summary>
    TrackPlayed
}
