using System.Collections.Concurrent;

namespace PartyMode.Services;

/// <summary>
/// Checks the party PIN and issues the invite access token derived from it.
/// </summary>
public class PinService
{
    private readonly ILogger<PinService> _logger;
    private readonly Func<string> _pin;
    private readonly Func<string, string> _accessTokenFor;
    private readonly ConcurrentDictionary<string, int> _failedAttempts = new();

    /// <param name="pin">Read at every check, so a PIN regenerated while the server runs applies at once.</param>
    /// <param name="accessTokenFor">
    /// The app's token derivation for a PIN (the app owns the install secrets it is keyed with), so the
    /// tokens issued here are the ones the login page accepts.
    /// </param>
    public PinService(ILogger<PinService> logger, Func<string> pin, Func<string, string> accessTokenFor)
    {
        _logger = logger;
        _pin = () => pin() ?? "";
        _accessTokenFor = accessTokenFor;
    }

    /// <summary>True when <paramref name="pin"/> equals the configured PIN; an unset PIN accepts nothing.</summary>
    public bool ValidatePin(string pin)
    {
        var expected = _pin();
        return expected.Length > 0 && string.Equals(pin, expected, StringComparison.Ordinal);
    }

    /// <summary>Counts and logs a failed PIN attempt from <paramref name="clientIp"/>.</summary>
    public void RecordFailedAttempt(string clientIp)
    {
        var count = _failedAttempts.AddOrUpdate(clientIp, 1, (_, n) => n + 1);
        _logger.LogWarning("Failed PIN attempt {Count} from {ClientIp}", count, clientIp);
    }

    /// <summary>The access token for the configured PIN, as carried in the invite URL (?t=).</summary>
    public string GenerateAccessToken() => _accessTokenFor(_pin());
}
