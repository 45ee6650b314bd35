/*
 * Unit tests for the client's connection state machine, reconnect backoff, offline command queue,
 * theme palettes and party-mode request tracker, each run on its own objects except the tracker,
 * which is a shared instance. TestPorts gives the reconnect and data tests a loopback port that
 * nothing is listening on, so connection attempts are refused.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using callevo.Services;
using RemoteViewer.Networking;
using RemoteViewer.Protocol;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// Rules the connection, replay, theme and party-request jobs rest on.
/// </summary>
public class CoreTests
{
    [Fact]
    public void ConnectionStateManager_CountsReconnectsUntilConnected()
    {
        var manager = new ConnectionStateManager();
        var changes = new List<(ConnectionState Old, ConnectionState New)>();
        manager.StateChanged += (_, e) => changes.Add((e.OldState, e.NewState));

        manager.TransitionTo(ConnectionState.Connecting);
        manager.TransitionTo(ConnectionState.Connecting); // same state: no event
        // The message of the exception passed here, not the reason text, is what LastError reports
        // afterwards.
        manager.TransitionTo(ConnectionState.Reconnecting, "lost", new InvalidOperationException("reset by peer"));
        manager.TransitionTo(ConnectionState.Connecting);
        manager.TransitionTo(ConnectionState.Reconnecting);
        // Each entry into Reconnecting counts one attempt, so the two entries give 2.
        Assert.Equal(2, manager.ReconnectAttempts);
        Assert.Equal("reset by peer", manager.LastError);
        Assert.False(manager.CanSendCommands);

        // Reaching Connected resets the attempt count and clears LastError.
        manager.TransitionTo(ConnectionState.Connected);
        Assert.Equal(0, manager.ReconnectAttempts);
        Assert.Null(manager.LastError);
        Assert.True(manager.CanSendCommands);
        // Five events: Connecting, Reconnecting, Connecting, Reconnecting, Connected; the repeated
        // Connecting raised none.
        Assert.Equal(5, changes.Count);
        // A new manager starts Disconnected, so this is the old state in the first event.
        Assert.Equal((ConnectionState.Disconnected, ConnectionState.Connecting), changes[0]);
    }

    [Fact]
    public async Task ReconnectionManager_RetriesWithBackoffAfterConnectionLoss()
    {
        var port = TestPorts.Free();
        var stateManager = new ConnectionStateManager();
        using var client = new SocketClient();
        using var reconnection = new ReconnectionManager(client, stateManager);
        var attempts = new List<ReconnectionEventArgs>();
        var second = new TaskCompletionSource<bool>();
        reconnection.ReconnectionAttempting += (_, e) =>
        {
            lock (attempts) attempts.Add(e);
            if (e.Attempt == 2) second.TrySetResult(true);
        };

        // The state change happens inside this call, before any attempt runs, so it can be
        // asserted at once.
        reconnection.OnConnectionLost("127.0.0.1", port);
        Assert.True(reconnection.IsReconnecting);
        Assert.Equal(ConnectionState.Reconnecting, stateManager.CurrentState);

        // Nothing listens on the port: attempt 1 fails after 1 s, attempt 2 follows 2 s later.
        Assert.Same(second.Task, await Task.WhenAny(second.Task, Task.Delay(15000)));
        // Cancelling before the checks stops further attempts from adding to the list while it is
        // read, and clears IsReconnecting.
        reconnection.CancelReconnection();
        // The announced delay doubles with each attempt: 2000 ms after attempt 1, 4000 ms after
        // attempt 2.
        Assert.Equal(new[] { 2000, 4000 }, attempts.Take(2).Select(a => a.NextDelayMs));
        Assert.Equal("Reconnecting... (attempt 1/10, next in 2s)", attempts[0].Status);
        Assert.False(reconnection.IsReconnecting);
    }

    [Fact]
    public async Task CommandQueue_ReplaysPriorityFirstAndRequeuesOnlyImportantFailures()
    {
        // The capacity of 3 is what makes the fourth accepted command push out the oldest one.
        var queue = new CommandQueue(maxQueueSize: 3);
        // ping and nowplayingposition are refused (Enqueue returns false), so they never take a
        // slot.
        Assert.False(queue.Enqueue(new SocketMessage("ping")));
        Assert.False(queue.Enqueue(new SocketMessage("nowplayingposition", 1000)));
        Assert.True(queue.Enqueue(new SocketMessage("playlistlist")));
        Assert.True(queue.Enqueue(new SocketMessage("playervolume", 40)));
        Assert.True(queue.Enqueue(new SocketMessage("playernext"), isPriority: true));
        Assert.True(queue.Enqueue(new SocketMessage("playermute", "toggle"))); // full: drops the oldest
        // The listing keeps insertion order; the priority flag affects only the order of replay.
        Assert.Equal(new[] { "playervolume", "playernext", "playermute" }, queue.GetQueuedCommands().Select(c => c.Message.Context));

        var sent = new List<string>();
        // The sender throws for every command except playernext, and the returned count includes
        // only successful sends.
        var processed = await queue.ProcessQueue(message =>
        {
            if (message.Context != "playernext") throw new System.IO.IOException("socket closed");
            sent.Add(message.Context);
            return Task.CompletedTask;
        });

        Assert.Equal(1, processed);
        // playernext is replayed first because it is the priority command and is the only one
        // sent; the other two fail.
        Assert.Equal(new[] { "playernext" }, sent);
        // playervolume is retried later, playermute is not.
        Assert.Equal(new[] { "playervolume" }, queue.GetQueuedCommands().Select(c => c.Message.Context));
    }

    [Fact]
    public void ThemeManager_AppliesAndSavesEachPalette()
    {
        var settings = new RemoteViewer.AppSettings();
        var themes = new ThemeManager(settings);
        var raised = new List<ThemeType>();
        themes.ThemeChanged += (_, e) => raised.Add(e.NewTheme);
        var all = Enum.GetValues(typeof(ThemeType)).Cast<ThemeType>().ToList();

        // Each of the eight theme values yields a palette different from all the others.
        Assert.Equal(8, all.Select(t => themes.GetThemeColors(t)).Distinct().Count());
        Assert.Equal(4, all.Count(themes.IsDarkTheme));

        using var form = new Form();
        var button = new Button();
        form.Controls.Add(button);
        themes.ApplyTheme(ThemeType.MidnightDark);
        themes.ApplyThemeToForm(form);

        // ApplyTheme stores the theme in the settings as its integer value and raises ThemeChanged
        // exactly once.
        Assert.Equal((int)ThemeType.MidnightDark, settings.Theme);
        Assert.Equal(ThemeType.MidnightDark, Assert.Single(raised));
        // ApplyThemeToForm takes the form's BackColor from the current palette's Background.
        Assert.Equal(themes.GetThemeColors(ThemeType.MidnightDark).Background, form.BackColor);
        // An undefined theme value returns the very same palette object as FireLight.
        Assert.Same(themes.GetThemeColors((ThemeType)99), themes.GetThemeColors(ThemeType.FireLight));
    }

    [Fact]
    public void PartyModeRequestTracker_KeepsQueueRequestsPendingAndOwnersOnlyRemove()
    {
        // The tracker is a process-wide instance, so it is cleared before and after the test to
        // keep other tests' requests out.
        var tracker = PartyModeRequestTracker.Instance;
        tracker.ClearAll();

        var queued = tracker.TrackRequest(1, "Song A", "Artist", "queue", "guest-1");
        var next = tracker.TrackRequest(2, "Song B", "Artist", "next", "guest-2");
        // A "now" request is counted but not kept pending; only the queue and next requests stay,
        // both with status Queued.
        tracker.TrackRequest(1, "Song A", "Artist", "now", "guest-2");

        Assert.Equal(new[] { queued, next }.OrderBy(id => id), tracker.GetPendingRequests().Select(r => r.RequestId).OrderBy(id => id));
        Assert.All(tracker.GetPendingRequests(), r => Assert.Equal(RequestStatus.Queued, r.Status));

        // A request can be removed by the session that made it or by "admin"; any other session
        // gets false.
        Assert.False(tracker.RemoveRequest(queued, "guest-2"));
        Assert.True(tracker.RemoveRequest(queued, "guest-1"));
        Assert.True(tracker.RemoveRequest(next, "admin"));
        Assert.Empty(tracker.GetPendingRequests());

        var analytics = tracker.GetAnalytics();
        // Today's total counts all three requests, including the "now" one and the two removed
        // ones; the sessions are guest-1 and guest-2, and Song A leads with its two requests.
        Assert.Equal(3, analytics.TotalRequestsToday);
        Assert.Equal(2, analytics.UniqueSessions);
        Assert.Equal(("Song A", 2), (analytics.TopTracks[0].TrackTitle, analytics.TopTracks[0].RequestCount));
        tracker.ClearAll();
    }
}

internal static class TestPorts
{
    /// <summary>A loopback port that nothing listens on right now.</summary>
    public static int Free()
    {
        // Binding port 0 lets the system choose; the listener is stopped at once, so the returned
        // port was free at that moment but is not held.
        var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        var port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }
}
