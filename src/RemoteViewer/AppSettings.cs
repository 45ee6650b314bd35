/*
 * Persists the application's user settings as indented JSON in settings.json inside a logs folder
 * beside the executable, and keeps a short list of remote connections. AppSettings.Load is the
 * entry point: it reads and deserializes the file, falls back to a fresh instance on any problem,
 * and seeds the built-in initiator actions when none are stored. The mutating helpers change the
 * in-memory object and then call Save, which rewrites the whole file each time. ConnectionInfo is
 * the record kept both in Favorites and as LastConnection, and every lookup matches it by exact,
 * case-sensitive Host string plus Port.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using callevo.Models;
using RemoteViewer.Models;

namespace RemoteViewer
{
    /// <summary>
    /// One remote endpoint the viewer has connected to, serialized as part of AppSettings both
    /// inside Favorites and as LastConnection.
    /// </summary>
    public class ConnectionInfo
    {
        public string Host { get; set; } = "localhost";
        public int Port { get; set; } = 3000;
        public string Name { get; set; } = "";
        public DateTime LastConnected { get; set; }
        public string? InstanceId { get; set; } // MusicBee InstanceId for cache identification
        public int CachedTrackCount { get; set; } = 0; // Number of cached tracks for this connection
        
        // Short version of InstanceId for display purposes
        public string InstanceIdShort
        {
            // Takes at most the first 8 characters, so an id of "0123456789" gives "01234567"
            // while "abc" comes back whole; a null or empty id yields "unknown". Newtonsoft writes
            // this get-only value into the JSON too, but it has no setter, so loading ignores it.
            get
            {
                if (!string.IsNullOrEmpty(InstanceId))
                {
                    return InstanceId.Substring(0, Math.Min(8, InstanceId.Length));
                }
                return "unknown";
            }
        }
        
        /// <summary>
        /// With a name set this gives "Den (studio:3000)"; with an empty name it gives just
        /// "studio:3000".
        /// </summary>
        public override string ToString()
        {
            if (!string.IsNullOrEmpty(Name))
                return $"{Name} ({Host}:{Port})";
            return $"{Host}:{Port}";
        }
    }

    public class AppSettings
    {
        /// <summary>
        /// Computed once when the type is first used, so every Load and Save in the process targets
        /// the same file under the application's base directory.
        /// </summary>
        private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json");

        /// <summary>
        /// SaveConnection stops adding entries once there are 10, but ImportFromJson replaces the
        /// whole list and can bring in any number.
        /// </summary>
        public List<ConnectionInfo> Favorites { get; set; } = new();
        /// <summary>
        /// When SaveConnection appends a new favorite it adds this same object, so within one
        /// session changes through either reference show in both; after a reload from JSON they are
        /// separate objects.
        /// </summary>
        public ConnectionInfo? LastConnection { get; set; }
        public bool StartWithWindows { get; set; } = false;
        public bool StartMinimized { get; set; } = false;
        public bool MinimizeToTray { get; set; } = true;
        public bool ShowNotifications { get; set; } = true;
        public bool ShowTrayBalloonOnMinimize { get; set; } = true;
        public bool DontShowTrayBalloonAgain { get; set; } = false;
        public bool AutoSyncLibrary { get; set; } = false;
        public bool RememberWindowPosition { get; set; } = true;
        public int? WindowLeft { get; set; }
        public int? WindowTop { get; set; }
        public int? WindowWidth { get; set; }
        public int? WindowHeight { get; set; }
        public System.Windows.Forms.FormWindowState WindowState { get; set; } = System.Windows.Forms.FormWindowState.Normal;
        public int? LogWindowLeft { get; set; }
        public int? LogWindowTop { get; set; }
        public int? LogWindowWidth { get; set; }
        public int? LogWindowHeight { get; set; }
        
        // Connection settings
        public bool AutoConnect { get; set; } = false;
        public int AutoConnectDelaySeconds { get; set; } = 5;
        public int AutoConnectMaxRetries { get; set; } = 3;
        public int ConnectionTimeout { get; set; } = 5000;
        public int RetryAttempts { get; set; } = 3;
        public int DiscoveryPort { get; set; } = 5900;
        // Where discovery requests go; runs and tests point these at 127.0.0.1 / 127.0.0
        public string DiscoveryBroadcastAddress { get; set; } = "255.255.255.255";
        public string ProtocolTesterMulticastAddress { get; set; } = "239.1.5.10";
        public string ScanSubnetPrefix { get; set; } = ""; // favorites Scan: "" = every local /24
        
        // UI settings
        public int Theme { get; set; } = 0;
        public int TrayIconMode { get; set; } = 0;
        public bool ShowAlbumArt { get; set; } = true;
        public int AlbumArtSize { get; set; } = 300;
        public int FontSizeAdjustment { get; set; } = 0;
        public CloseAction? RememberedCloseAction { get; set; } = null;
        
        // Debug settings
        public bool ShowDebugInfo { get; set; } = false;
        public bool EnableLogging { get; set; } = false;
        public int? LogLevel { get; set; } = 2; // 0=Trace, 1=Debug, 2=Info, 3=Warning, 4=Error, 5=Critical
        
        // RDP settings
        public bool RdpShowSettingsBeforeConnect { get; set; } = false;
        
        // Performance
        public float ZoomLevel { get; set; } = 1.0f;
        public int PositionUpdateInterval { get; set; } = 20000;

        // Library Browser settings
        public string? LastLibrarySync { get; set; }
        public int? LastSelectedLibraryTab { get; set; }
        
        // Two-way sync and party mode settings
        public bool EnableTwoWaySync { get; set; }
        public bool EnableRealTimeSync { get; set; }
        public bool PartyModeEnabled { get; set; } = false;
        public int PartyModePort { get; set; } = 8080;
        public string PartyModeHostname { get; set; } = "";
        public string PartyModePin { get; set; } = "";
        public int PartyModeSessionTimeoutMinutes { get; set; } = 30;
        public int PartyModeMaxQueuePerSession { get; set; } = 3;
        public int PartyModeRateLimitPerMinute { get; set; } = 10;
        public bool PartyModeAutoFirewall { get; set; } = true;
        
        // Cache Display Settings
        public long? DatabaseSizeMB { get; set; } = null;
        /// <summary>
        /// Separate from ConnectionInfo.CachedTrackCount; UpdateConnectionCacheCount writes only
        /// the per-connection value, never this one.
        /// </summary>
        public int? CachedTrackCount { get; set; } = null;
        public int? CachedAlbumCount { get; set; } = null;
        public int? CachedArtistCount { get; set; } = null;
        public int? CachedGenreCount { get; set; } = null;
        public int? CachedPlaylistCount { get; set; } = null;
        public DateTime? LastDatabaseUpdate { get; set; } = null;
        
        // Cache Management Settings
        public string? CacheServerIdentifier { get; set; } = null; // "hostname:port" to identify current cache

        // Two-way sync settings for rating and love status
        public bool EnableTwoWayRating { get; set; } = true;
        public bool EnableTwoWayLove { get; set; } = true;
        
        // Global hotkeys settings
        public bool EnableGlobalHotkeys { get; set; } = true;
        public List<HotkeyConfiguration> HotkeyBindings { get; set; } = new();
        
        // Initiator actions
        public List<InitiatorAction> InitiatorActions { get; set; } = new();
        
        // Playlist tree state
        public List<string> ExpandedPlaylistNodes { get; set; } = new();
        
        // RDP audio mode: 0=GiveToRemote, 1=GiveToLocal (default), 2=PlayOnRemote, 3=DontPlay
        public int RdpAudioMode { get; set; } = 1;

        /// <summary>
        /// Any exception while reading or parsing is swallowed, so a corrupt or unreadable file
        /// gives the same result as a missing one: a default instance with the default initiator
        /// actions. Newtonsoft fills only the properties present in the JSON, so settings absent
        /// from an older file keep their initializer defaults.
        /// </summary>
        public static AppSettings Load()
        {
            try
            {
                if (File.Exists(SettingsPath))
                {
                    var json = File.ReadAllText(SettingsPath);
                    // A file whose content is the JSON literal null deserializes to null and is
                    // replaced by a default instance, which then still passes through the
                    // initiator-action check below.
                    var settings = JsonConvert.DeserializeObject<AppSettings>(json) ?? new AppSettings();
                    
                    // Ensure default initiator actions if none exist
                    if (settings.InitiatorActions == null || settings.InitiatorActions.Count == 0)
                    {
                        // Covers both an explicit null in the file and an empty list, so a user
                        // who deletes every action gets the ten defaults back on the next start.
                        settings.InitiatorActions = GetDefaultInitiatorActions();
                    }
                    
                    return settings;
                }
            }
            catch { }
            // Reached when the file does not exist or when reading or parsing threw.
            return new AppSettings { InitiatorActions = GetDefaultInitiatorActions() };
        }

        /// <summary>
        /// Builds a new list on every call, so settings instances never share the same action
        /// objects.
        /// </summary>
        private static List<InitiatorAction> GetDefaultInitiatorActions()
        {
            return new List<InitiatorAction>
            {
                new InitiatorAction { Name = "RIA1", Description = "Navigate to RIA1 in MusicBee", Hotkey = "CTRL ALT A", ActionScript = "sndKeys(CTRL ALT A)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA2", Description = "Navigate to RIA2 in MusicBee", Hotkey = "CTRL ALT S", ActionScript = "sndKeys(CTRL ALT S)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA3", Description = "Navigate to RIA3 in MusicBee", Hotkey = "CTRL ALT D", ActionScript = "sndKeys(CTRL ALT D)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA4", Description = "Navigate to RIA4 in MusicBee", Hotkey = "CTRL ALT F", ActionScript = "sndKeys(CTRL ALT F)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA5", Description = "Navigate to RIA5 in MusicBee", Hotkey = "CTRL ALT G", ActionScript = "sndKeys(CTRL ALT G)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA6", Description = "Navigate to RIA6 in MusicBee", Hotkey = "CTRL ALT H", ActionScript = "sndKeys(CTRL ALT H)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA7", Description = "Navigate to RIA7 in MusicBee", Hotkey = "CTRL ALT J", ActionScript = "sndKeys(CTRL ALT J)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA8", Description = "Navigate to RIA8 in MusicBee", Hotkey = "CTRL ALT K", ActionScript = "sndKeys(CTRL ALT K)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA9", Description = "Navigate to RIA9 in MusicBee", Hotkey = "CTRL ALT L", ActionScript = "sndKeys(CTRL ALT L)", IsGlobal = true, IsEnabled = true },
                new InitiatorAction { Name = "RIA10", Description = "Navigate to RIA10 in MusicBee", Hotkey = "CTRL ALT OemSemicolon", ActionScript = "sndKeys(CTRL ALT OemSemicolon)", IsGlobal = true, IsEnabled = true }
            };
        }

        /// <summary>
        /// Writes the full object, so every property, including window geometry and cache counters,
        /// is replaced on disk each time. Exceptions from directory creation or the write are
        /// discarded, and callers get no signal that persisting failed.
        /// </summary>
        public void Save()
        {
            try
            {
                var directory = Path.GetDirectoryName(SettingsPath);
                // The directory check matters on first run, because the logs folder may not exist
                // yet and WriteAllText does not create folders.
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                {
                    Directory.CreateDirectory(directory);
                }

                // Same format as ExportToJson, so a saved file and an exported string are
                // interchangeable as ImportFromJson input.
                var json = JsonConvert.SerializeObject(this, Formatting.Indented);
                File.WriteAllText(SettingsPath, json);
            }
            catch { }
        }

        /// <summary>
        /// Records the connection as LastConnection, then either refreshes the matching favorite or
        /// appends a new one, and persists immediately.
        /// </summary>
        public void SaveConnection(string host, int port, string name = "", string? instanceId = null)
        {
            LastConnection = new ConnectionInfo
            {
                Host = host,
                Port = port,
                Name = name,
                LastConnected = DateTime.Now,
                InstanceId = instanceId
            };

            // Add to favorites if not already there
            var existing = Favorites.FirstOrDefault(f => f.Host == host && f.Port == port);
            // A favorite with the same Host and Port keeps its position in the list and its
            // CachedTrackCount; only its time, name and possibly its id change.
            if (existing != null)
            {
                // Update last connected time and name
                existing.LastConnected = DateTime.Now;
                // The name is overwritten even when the caller passed the default empty string,
                // which makes ToString fall back to the bare host:port form.
                existing.Name = name;
                // A null instanceId leaves a previously stored id in place rather than erasing it.
                if (instanceId != null)
                {
                    existing.InstanceId = instanceId;
                }
            }
            else if (Favorites.Count < 10) // Keep max 10 favorites
            {
                // When Favorites already holds 10 entries, a new endpoint is kept only as
                // LastConnection and never enters the list.
                Favorites.Add(LastConnection);
            }

            // Persists on both branches, including the one where the favorites list was full.
            Save();
        }
        
        /// <summary>
        /// Updates the InstanceId for a specific connection that already exists.
        /// Returns true if the InstanceId changed for an existing connection.
        /// </summary>
        public bool UpdateConnectionInstanceId(string host, int port, string instanceId)
        {
            // The old id is read from the favorite first and from LastConnection only when the
            // favorite's id is null or no favorite matches. For example, a favorite holding "abc"
            // updated to "xyz" returns true, updating it to "abc" again returns false, and a
            // connection that never had an id returns false.
            string? oldInstanceId = null;
            bool updated = false;
            
            // Update in favorites
            var favorite = Favorites.FirstOrDefault(f => f.Host == host && f.Port == port);
            if (favorite != null)
            {
                oldInstanceId = favorite.InstanceId;
                favorite.InstanceId = instanceId;
                updated = true;
            }
            
            // Update last connection if it matches
            if (LastConnection != null && LastConnection.Host == host && LastConnection.Port == port)
            {
                // Keeps the favorite's earlier value when one was found, so LastConnection only
                // supplies the comparison value as a fallback.
                if (oldInstanceId == null)
                    oldInstanceId = LastConnection.InstanceId;
                LastConnection.InstanceId = instanceId;
                updated = true;
            }
            
            // Nothing is written when neither the favorites nor LastConnection match the host and
            // port, and the method then returns false.
            if (updated)
            {
                Save();
            }
            
            // Return true if this was an update to an existing InstanceId (different value)
            return oldInstanceId != null && oldInstanceId != instanceId;
        }
        
        /// <summary>
        /// Updates the cached track count for a specific connection
        /// </summary>
        public void UpdateConnectionCacheCount(string host, int port, int trackCount)
        {
            // Update in favorites
            var favorite = Favorites.FirstOrDefault(f => f.Host == host && f.Port == port);
            // Only favorites carry a cache count; LastConnection is not touched, and when no
            // favorite matches nothing is saved.
            if (favorite != null)
            {
                favorite.CachedTrackCount = trackCount;
                Save();
            }
        }

        /// <summary>
        /// Restores the listed properties to the same values as their initializers, drops
        /// LastConnection and empties Favorites, then persists at once.
        /// </summary>
        public void ResetToDefaults()
        {
            StartWithWindows = false;
            StartMinimized = false;
            MinimizeToTray = true;
            ShowNotifications = true;
            ShowTrayBalloonOnMinimize = true;
            DontShowTrayBalloonAgain = false;
            AutoSyncLibrary = false;
            RememberWindowPosition = true;
            AutoConnect = false;
            AutoConnectDelaySeconds = 5;
            AutoConnectMaxRetries = 3;
            ConnectionTimeout = 5000;
            RetryAttempts = 3;
            DiscoveryPort = 5900;
            Theme = 0;
            TrayIconMode = 0;
            ShowAlbumArt = true;
            AlbumArtSize = 300;
            FontSizeAdjustment = 0;
            ShowDebugInfo = false;
            EnableLogging = false;
            LogLevel = 2; // Info
            ZoomLevel = 1.0f;
            PositionUpdateInterval = 20000;
            LastConnection = null;
            Favorites.Clear();
            Save();
        }

        /// <summary>
        /// Produces the same indented JSON that Save writes, without touching the file.
        /// </summary>
        public string ExportToJson()
        {
            return JsonConvert.SerializeObject(this, Formatting.Indented);
        }

        /// <summary>
        /// Unlike Load, there is no try block here, so malformed JSON throws to the caller, and
        /// nothing is copied or saved in that case.
        /// </summary>
        public void ImportFromJson(string json)
        {
            // A string containing only the JSON literal null yields null, and the current settings
            // remain as they were.
            var imported = JsonConvert.DeserializeObject<AppSettings>(json);
            if (imported != null)
            {
                // Copy all properties except window positions
                StartWithWindows = imported.StartWithWindows;
                StartMinimized = imported.StartMinimized;
                MinimizeToTray = imported.MinimizeToTray;
                ShowNotifications = imported.ShowNotifications;
                ShowTrayBalloonOnMinimize = imported.ShowTrayBalloonOnMinimize;
                DontShowTrayBalloonAgain = imported.DontShowTrayBalloonAgain;
                AutoSyncLibrary = imported.AutoSyncLibrary;
                RememberWindowPosition = imported.RememberWindowPosition;
                AutoConnect = imported.AutoConnect;
                ConnectionTimeout = imported.ConnectionTimeout;
                RetryAttempts = imported.RetryAttempts;
                DiscoveryPort = imported.DiscoveryPort;
                Theme = imported.Theme;
                TrayIconMode = imported.TrayIconMode;
                ShowAlbumArt = imported.ShowAlbumArt;
                AlbumArtSize = imported.AlbumArtSize;
                FontSizeAdjustment = imported.FontSizeAdjustment;
                ShowDebugInfo = imported.ShowDebugInfo;
                EnableLogging = imported.EnableLogging;
                LogLevel = imported.LogLevel;
                ZoomLevel = imported.ZoomLevel;
                PositionUpdateInterval = imported.PositionUpdateInterval;
                LastConnection = imported.LastConnection;
                // Takes the imported list object itself, so the cap of 10 applied by
                // SaveConnection is not enforced for imported favorites.
                Favorites = imported.Favorites;
                Save();
            }
        }
    }
}
