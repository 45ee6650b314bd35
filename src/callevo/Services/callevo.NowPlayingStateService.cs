/*
 * Holds one process-wide snapshot of the player's current track, playback state, position, queue
 * length, lyrics and cover, reached through Instance, which Lazy creates on first access. Every
 * Update method and Clear take _lock, and GetState builds its anonymous object under the same
 * lock, so a snapshot never mixes fields from a half-applied update. Callers pass times in
 * milliseconds, which are stored as whole seconds, and null strings are stored as empty strings.
 */
using System;

namespace callevo.Services
{
    /// <summary>
    /// Singleton service that maintains the current MusicBee player state
    /// </summary>
    public class NowPlayingStateService
    {
        private static readonly Lazy<NowPlayingStateService> _instance =
            new Lazy<NowPlayingStateService>(() => new NowPlayingStateService());

        public static NowPlayingStateService Instance => _instance.Value;

        /// <summary>
        /// Taken by each write and by the reads in GetState and GetCover.
        /// </summary>
        private readonly object _lock = new object();

        public string Title { get; private set; } = "";
        public string Artist { get; private set; } = "";
        public string Album { get; private set; } = "";
        public int Duration { get; private set; } = 0;  // seconds
        public int Position { get; private set; } = 0;  // seconds
        public string State { get; private set; } = "stopped";
        public int QueueLength { get; private set; } = 0;
        public string Lyrics { get; private set; } = "";
        public string Cover { get; private set; } = "";

        private NowPlayingStateService() { }

        public void UpdateState(string state)
        {
            lock (_lock)
            {
                // Null becomes "stopped" and any other value is lowercased, so "Playing" is stored
                // as "playing".
                State = state?.ToLowerInvariant() ?? "stopped";
            }
        }

        public void UpdateTrack(string artist, string title, string album, int durationMs)
        {
            lock (_lock)
            {
                Artist = artist ?? "";
                Title = title ?? "";
                Album = album ?? "";
                // Integer division truncates: 215999 ms becomes 215 s, and anything under 1000 ms
                // becomes 0.
                Duration = durationMs / 1000;
            }
        }

        public void UpdatePosition(int positionMs)
        {
            lock (_lock)
            {
                Position = positionMs / 1000;
            }
        }

        public void UpdateQueueLength(int length)
        {
            lock (_lock)
            {
                QueueLength = length;
            }
        }

        public void UpdateLyrics(string lyrics)
        {
            lock (_lock)
            {
                Lyrics = lyrics ?? "";
            }
        }

        public void UpdateCover(string cover)
        {
            lock (_lock)
            {
                Cover = cover ?? "";
            }
        }

        public object GetState()
        {
            lock (_lock)
            {
                // Exposes only whether a cover exists, not the cover itself; the cover string is
                // read separately through GetCover.
                return new
                {
                    state = State,
                    track = new
                    {
                        title = Title,
                        artist = Artist,
                        album = Album,
                        position = Position,
                        duration = Duration,
                        lyrics = Lyrics,
                        hasCover = !string.IsNullOrEmpty(Cover)
                    },
                    queueLength = QueueLength
                };
            }
        }

        /// <summary>
        /// Restores the same values the properties start with.
        /// </summary>
        public void Clear()
        {
            lock (_lock)
            {
                Title = "";
                Artist = "";
                Album = "";
                Lyrics = "";
                Cover = "";
                Duration = 0;
                Position = 0;
                QueueLength = 0;
                State = "stopped";
            }
        }

        public string GetCover()
        {
            lock (_lock)
            {
                return Cover;
            }
        }
    }
}
