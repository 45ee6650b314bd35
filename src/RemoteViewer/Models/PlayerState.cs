/*
 * Holds the last known playback state of a remote player as bindable properties. Each setter
 * stores its value and raises PropertyChanged only when the value actually differs, so repeated
 * identical updates stay silent. Volume is clamped before the comparison, and the two millisecond
 * position setters also raise FormattedPosition, which is rebuilt from both values through
 * FormatTime. Reset puts every property back to its default through the same setters, so it
 * notifies only the properties that were not already at their defaults.
 */
using System;
using System.Text.Json;
using System.ComponentModel;

namespace RemoteViewer.Models
{
    /// <summary>
    /// Represents the current player state
    /// </summary>
    public class PlayerState : INotifyPropertyChanged
    {
        private bool _isPlaying;
        private bool _isMuted;
        private bool _isShuffled;
        private RepeatMode _repeatMode;
        private bool _isAutoDjEnabled;
        /// <summary>
        /// Held within 0 to 100 by the Volume setter, which clamps before storing.
        /// </summary>
        private int _volume; // 0-100
        private int _currentPositionMs;
        private int _totalPositionMs;
        /// <summary>
        /// Default shown until a version is reported; assigning null through the setter restores
        /// this same text.
        /// </summary>
        private string _pluginVersion = "Unknown";
        private string _pluginInstanceId = "";

        /// <summary>
        /// Whether currently playing
        /// </summary>
        public bool IsPlaying
        {
            get => _isPlaying;
            set
            {
                // The same compare-then-notify pattern is used by every setter here, so assigning
                // an equal value raises no event.
                if (_isPlaying != value)
                {
                    _isPlaying = value;
                    OnPropertyChanged(nameof(IsPlaying));
                }
            }
        }

        /// <summary>
        /// Whether muted
        /// </summary>
        public bool IsMuted
        {
            get => _isMuted;
            set
            {
                if (_isMuted != value)
                {
                    _isMuted = value;
                    OnPropertyChanged(nameof(IsMuted));
                }
            }
        }

        /// <summary>
        /// Whether shuffle is enabled
        /// </summary>
        public bool IsShuffled
        {
            get => _isShuffled;
            set
            {
                if (_isShuffled != value)
                {
                    _isShuffled = value;
                    OnPropertyChanged(nameof(IsShuffled));
                }
            }
        }

        /// <summary>
        /// Repeat mode setting
        /// </summary>
        public RepeatMode RepeatMode
        {
            get => _repeatMode;
            set
            {
                if (_repeatMode != value)
                {
                    _repeatMode = value;
                    OnPropertyChanged(nameof(RepeatMode));
                }
            }
        }

        /// <summary>
        /// Whether Auto DJ is enabled
        /// </summary>
        public bool IsAutoDjEnabled
        {
            get => _isAutoDjEnabled;
            set
            {
                if (_isAutoDjEnabled != value)
                {
                    _isAutoDjEnabled = value;
                    OnPropertyChanged(nameof(IsAutoDjEnabled));
                }
            }
        }

        /// <summary>
        /// Volume level (0-100)
        /// </summary>
        public int Volume
        {
            get => _volume;
            set
            {
                // Clamping happens before the comparison, so 150 becomes 100 and, if the volume is
                // already 100, nothing is raised; -5 becomes 0 the same way.
                int newVolume = Math.Max(0, Math.Min(100, value));
                if (_volume != newVolume)
                {
                    _volume = newVolume;
                    OnPropertyChanged(nameof(Volume));
                }
            }
        }

        /// <summary>
        /// Current playback position in milliseconds
        /// </summary>
        public int CurrentPositionMs
        {
            get => _currentPositionMs;
            set
            {
                if (_currentPositionMs != value)
                {
                    _currentPositionMs = value;
                    OnPropertyChanged(nameof(CurrentPositionMs));
                    // FormattedPosition is computed on read and has no setter, so the properties
                    // it depends on must announce it or bound displays would keep the old text.
                    OnPropertyChanged(nameof(FormattedPosition));
                }
            }
        }

        /// <summary>
        /// Total track length in milliseconds
        /// </summary>
        public int TotalPositionMs
        {
            get => _totalPositionMs;
            set
            {
                if (_totalPositionMs != value)
                {
                    _totalPositionMs = value;
                    OnPropertyChanged(nameof(TotalPositionMs));
                    // Same reason as CurrentPositionMs: the total is the right-hand half of
                    // FormattedPosition.
                    OnPropertyChanged(nameof(FormattedPosition));
                }
            }
        }

        /// <summary>
        /// MusicBee plugin version string (e.g. "1.0.26.1")
        /// </summary>
        public string PluginVersion
        {
            get => _pluginVersion;
            set
            {
                if (_pluginVersion != value)
                {
                    // A null assignment is stored as "Unknown", so readers never see null here.
                    _pluginVersion = value ?? "Unknown";
                    OnPropertyChanged(nameof(PluginVersion));
                }
            }
        }

        /// <summary>
        /// Unique identifier for this MBXRemote Portable plugin instance
        /// </summary>
        public string PluginInstanceId
        {
            get => _pluginInstanceId;
            set
            {
                if (_pluginInstanceId != value)
                {
                    // Null is stored as an empty string, which is also the value Reset uses.
                    _pluginInstanceId = value ?? "";
                    OnPropertyChanged(nameof(PluginInstanceId));
                }
            }
        }

        /// <summary>
        /// Formatted position for display (e.g., "1:23 / 4:56")
        /// </summary>
        public string FormattedPosition => $"{FormatTime(CurrentPositionMs)} / {FormatTime(TotalPositionMs)}";

        /// <summary>
        /// Property change notification
        /// </summary>
        public event PropertyChangedEventHandler? PropertyChanged;

        /// <summary>
        /// Raises the event on the caller's thread; handlers that touch UI must be safe for
        /// whichever thread set the property.
        /// </summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Splits milliseconds into whole minutes and zero-padded seconds, dropping the leftover
        /// milliseconds; minutes are not wrapped into hours.
        /// </summary>
        private string FormatTime(int ms)
        {
            int minutes = ms / 60000;
            int seconds = (ms % 60000) / 1000;
            // Example: 83456 ms gives 83456 / 60000 = 1 minute, (83456 % 60000) / 1000 = 23
            // seconds, so "1:23"; 3900000 ms gives "65:00".
            return $"{minutes}:{seconds:D2}";
        }

        /// <summary>
        /// Reset state to defaults
        /// </summary>
        public void Reset()
        {
            // Uses the property setters rather than the fields, so listeners hear about each value
            // that actually changes back to its default.
            IsPlaying = false;
            IsMuted = false;
            IsShuffled = false;
            RepeatMode = RepeatMode.Off;
            IsAutoDjEnabled = false;
            Volume = 0;
            CurrentPositionMs = 0;
            TotalPositionMs = 0;
            PluginVersion = "Unknown";
            PluginInstanceId = "";
        }
    }
}
