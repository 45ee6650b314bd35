namespace PartyMode.Models;

/// <summary>JSON body of POST /api/session/validate.</summary>
public class ValidatePinRequest
{
    public string? Pin { get; set; }
}

/// <summary>JSON body of POST /api/queue/add.</summary>
public class QueueAddRequest
{
    public int TrackId { get; set; }
    public string? Requester { get; set; }
}

/// <summary>Outcome of a queue request; Position is -1 when it failed.</summary>
public record QueueResult(bool Success, int Position);

/// <summary>A token session issued by POST /api/session/validate.</summary>
public class SessionInfo
{
    public DateTime CreatedAt { get; set; }
    public DateTime ExpiresAt { get; set; }
    public string IpAddress { get; set; } = "";
}
