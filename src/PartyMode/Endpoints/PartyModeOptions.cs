/*
 * Queue limits, which default to 10 adds a minute and 3 pending tracks per session.
 */
namespace PartyMode.Endpoints;

public class PartyModeOptions
{
    public int RateLimitPerMinute { get; set; } = 10;
    public int MaxQueuePerSession { get; set; } = 3;
}
