/*
 * Exchanges a correct PIN for a session token. PinService checks the PIN, and on success a
 * 30-minute SessionInfo tied to the caller's IP is stored in the SessionStore, whose returned
 * token is sent back to the client.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PartyMode.Services;
using PartyMode.Models;

namespace PartyMode.Endpoints;

public static class SessionEndpoints
{
    public static void MapSessionEndpoints(this WebApplication app)
    {
        app.MapPost("/api/session/validate", ValidatePin);
    }

    private static IResult ValidatePin(
        ValidatePinRequest request,
        PinService pinService,
        SessionStore sessions,
        HttpContext httpContext,
        ILogger<PinService> logger)
    {
        var clientIp = httpContext.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        logger.LogDebug("PIN validation request from {ClientIp}", clientIp);

        // Blank or whitespace-only PINs are refused with 400 before validation, so they are not
        // recorded as failed attempts.
        if (string.IsNullOrWhiteSpace(request.Pin))
        {
            logger.LogWarning("PIN validation failed: empty PIN from {ClientIp}", clientIp);
            return Results.BadRequest(new { error = "pin required" });
        }

        if (!pinService.ValidatePin(request.Pin))
        {
            logger.LogWarning("PIN validation failed: invalid PIN from {ClientIp}", clientIp);
            // Failures are recorded per client IP, and callers with no known address all share the
            // unknown key.
            pinService.RecordFailedAttempt(clientIp);
            return Results.Unauthorized();
        }

        var session = new SessionInfo
        {
            CreatedAt = DateTime.UtcNow,
            ExpiresAt = DateTime.UtcNow.AddMinutes(30),
            IpAddress = clientIp
        };

        var token = sessions.CreateSession(session);
        logger.LogInformation("Session created for {ClientIp} - expires {ExpiresAt}", clientIp, session.ExpiresAt);

        // expiresIn is in seconds: 1800 equals the 30 minutes used for ExpiresAt, so the two
        // values must change together.
        return Results.Ok(new { token = token, expiresIn = 1800 });
    }
}
