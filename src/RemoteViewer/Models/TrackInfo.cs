using System;
using System.ComponentModel;
using System.Drawing;

namespace RemoteViewer.Models
{
    /// <summary>
    /// The track the player reports as now playing, as the Now Playing screen shows it
    /// </summary>
    public class TrackInfo : INotifyPropertyChanged, IDisposable
    {
        /// <summary>
        /// Like PlayerState, every setter raises PropertyChanged only when the value changes. Text
        /// fields store null as an empty string.
        /// </summary>
        private string _title = "";
        private string _artist = "";
        private string _album = "";
        private string _year = "";
        private string _genre = "";
        private string _bitrate = "";
        private float _rating;
        private bool _isLoved;
        private Image? _albumArt;

        public string Title
        {
            get => _title;
            set => SetText(ref _title, value, nameof(Title));
        }

        public string Artist
        {
            get => _artist;
            set => SetText(ref _artist, value, nameof(Artist));
        }

        public string Album
        {
            get => _album;
            set => SetText(ref _album, value, nameof(Album));
        }

        public string Year
        {
            get => _year;
            set => SetText(ref _year, value, nameof(Year));
        }

        public string Genre
        {
            get => _genre;
            set => SetText(ref _genre, value, nameof(Genre));
        }

        /// <summary>
        /// Bitrate as the player's song details give it, e.g. "320"
        /// </summary>
        public string Bitrate
        {
            get => _bitrate;
            set => SetText(ref _bitrate, value, nameof(Bitrate));
        }

        /// <summary>
        /// Rating on the player's 0-5 scale
        /// </summary>
        public float Rating
        {
            get => _rating;
            set
            {
                if (_rating != value)
                {
                    _rating = value;
                    OnPropertyChanged(nameof(Rating));
                }
            }
        }

        public bool IsLoved
        {
            get => _isLoved;
            set
            {
                if (_isLoved != value)
                {
                    _isLoved = value;
                    OnPropertyChanged(nameof(IsLoved));
                }
            }
        }

        /// <summary>
        /// The cover of the current track; null when it has none. The image replaced by a new value
        /// is disposed once PropertyChanged has run, so listeners keep their own copy, not this one.
        /// </summary>
        public Image? AlbumArt
        {
            get => _albumArt;
            set
            {
                if (!ReferenceEquals(_albumArt, value))
                {
                    var old = _albumArt;
                    _albumArt = value;
                    OnPropertyChanged(nameof(AlbumArt));
                    old?.Dispose();
                }
            }
        }

        /// <summary>
        /// True when the player named a title or an artist
        /// </summary>
        public bool HasTrack => !string.IsNullOrEmpty(Title) || !string.IsNullOrEmpty(Artist);

        public event PropertyChangedEventHandler? PropertyChanged;

        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        private void SetText(ref string field, string? value, string propertyName)
        {
            value ??= "";
            if (field != value)
            {
                field = value;
                OnPropertyChanged(propertyName);
                if (propertyName == nameof(Title) || propertyName == nameof(Artist))
                {
                    OnPropertyChanged(nameof(HasTrack));
                }
            }
        }

        /// <summary>
        /// Clears every field, the album art included
        /// </summary>
        public void Reset()
        {
            Title = "";
            Artist = "";
            Album = "";
            Year = "";
            Genre = "";
            Bitrate = "";
            Rating = 0f;
            IsLoved = false;
            AlbumArt = null;
        }

        /// <summary>
        /// Releases the album art
        /// </summary>
        public void Dispose()
        {
            AlbumArt = null;
        }
    }
}
