namespace PartyMode.Services;

/// <summary>Reads the JSON API's session token from a request.</summary>
public static class HttpRequestExtensions
{
    private const string BearerPrefix = "Bearer ";

    /// <summary>The token from an "Authorization: Bearer &lt;token&gt;" header, or null.</summary>
    public static string? ExtractToken(this HttpRequest request)
    {
        var header = request.Headers["Authorization"].ToString();
        if (!header.StartsWith(BearerPrefix, StringComparison.OrdinalIgnoreCase)) return null;
        var token = header.Substring(BearerPrefix.Length).Trim();
        return token.Length == 0 ? null : token;
    }

    /// <summary>True when the request carries the token of a live session in <paramref name="sessions"/>.</summary>
    public static bool ValidateToken(this HttpRequest request, SessionStore sessions)
    {
        var token = request.ExtractToken();
        return token != null && sessions.ValidateSession(token, out _);
    }
}
