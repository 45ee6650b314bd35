// Stand-in for the desktop music player's remote plug-in: the player's library, playlists and
// last now-playing list, read from library.json (beside Player.exe unless --library names another).
using System.Collections.Generic;
using System.IO;
using Newtonsoft.Json;

namespace PlayerStub
{
    public class Track
    {
        public string Src { get; set; } = "";
        public string Title { get; set; } = "";
        public string Artist { get; set; } = "";
        public string AlbumArtist { get; set; } = "";
        public string Album { get; set; } = "";
        public string Genre { get; set; } = "";
        public string Year { get; set; } = "";
        public int TrackNo { get; set; }
        public int DiscNo { get; set; }
        /// <summary>Length in milliseconds.</summary>
        public int Duration { get; set; }
        /// <summary>0 to 5 stars.</summary>
        public double Rating { get; set; }
        /// <summary>"L" loved, "B" banned, "" neither.</summary>
        public string Loved { get; set; } = "";
        public int Bitrate { get; set; }
        public string Format { get; set; } = "";
        public int PlayCount { get; set; }
        public int SkipCount { get; set; }
        public string LastPlayed { get; set; } = "";
        public string DateAdded { get; set; } = "";
        public string Lyrics { get; set; } = "";
    }

    public class Playlist
    {
        public string Name { get; set; } = "";
        public string Url { get; set; } = "";
        public List<string> Tracks { get; set; } = new List<string>();
    }

    public class Library
    {
        public string Name { get; set; } = "";
        public string InstanceId { get; set; } = "";
        public string PluginVersion { get; set; } = "";
        public List<Track> Tracks { get; set; } = new List<Track>();
        public List<Playlist> Playlists { get; set; } = new List<Playlist>();
        /// <summary>Paths of the now-playing list the player starts with.</summary>
        public List<string> Queue { get; set; } = new List<string>();
        public int QueueIndex { get; set; }
        public int Volume { get; set; } = 100;

        public static Library Load(string path) =>
            JsonConvert.DeserializeObject<Library>(File.ReadAllText(path)) ?? new Library();
    }
}
