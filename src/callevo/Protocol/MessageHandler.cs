/*
 * Turns each JSON text message from the MusicBee plug-in into typed C# events. ProcessMessage
 * parses the envelope, lowercases its "context" string and passes the "data" token to one private
 * handler. That handler reads fields, often trying several key spellings, and builds an EventArgs
 * object. Some handlers also update the shared NowPlayingStateService singleton before raising the
 * matching event. All of this runs synchronously inside ProcessMessage's try block, so a parse
 * failure or an exception thrown by a subscriber is logged and ends processing of that message. No
 * state is kept between messages except what NowPlayingStateService stores.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using NLog;
using callevo;

namespace callevo.Protocol
{
    /// <summary>
    /// Handles incoming messages from MusicBee
    /// </summary>
    public class MessageHandler : IMessageHandler
    {
        /// <summary>
        /// One static logger serves every instance; the Info and Debug lines throughout exist only
        /// for diagnostics and do not affect routing.
        /// </summary>
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        // Events for different message types
        public event EventHandler<NowPlayingEventArgs>? NowPlayingUpdated;
        /// <summary>
        /// Every event here is raised synchronously on whichever thread calls ProcessMessage,
        /// usually the one on which SocketClient raises MessageReceived. If one subscriber throws,
        /// the remaining subscribers of that event are not called, and the exception is caught and
        /// logged by ProcessMessage.
        /// </summary>
        public event EventHandler<LibraryDataEventArgs>? LibraryDataReceived;
        /// <summary>
        /// Raised for both "nowplayinglist" and "nowplayinglistchanged", with the same payload
        /// shape for each.
        /// </summary>
        public event EventHandler<QueueDataEventArgs>? QueueDataReceived;
        /// <summary>
        /// Raised even when no playlist array is found, in which case Playlists is an empty list.
        /// </summary>
        public event EventHandler<PlaylistDataEventArgs>? PlaylistDataReceived;
        /// <summary>
        /// Receives a volume that may come from an object's "volume" key or from a bare number.
        /// </summary>
        public event EventHandler<VolumeEventArgs>? VolumeChanged;
        /// <summary>
        /// Shared by three contexts: full player state, shuffle only and repeat only. A subscriber
        /// cannot tell which fields were actually sent, because unsent fields keep their defaults.
        /// </summary>
        public event EventHandler<PlayStateEventArgs>? PlayStateChanged;

        // Library subscription events (from MusicBee library change notifications)
        public event EventHandler<LibraryTagChangedEventArgs>? LibraryTagChanged;
        /// <summary>
        /// Each library change event carries the file path and a timestamp produced by
        /// ParseTimestamp, which falls back to the current UTC time when the plug-in sends none.
        /// </summary>
        public event EventHandler<LibraryFileAddedEventArgs>? LibraryFileAdded;
        /// <summary>
        /// Carries only the path and timestamp; no tag data is read for a deleted file.
        /// </summary>
        public event EventHandler<LibraryFileDeletedEventArgs>? LibraryFileDeleted;
        /// <summary>
        /// The rating is read as a float and defaults to 0 when absent.
        /// </summary>
        public event EventHandler<LibraryRatingChangedEventArgs>? LibraryRatingChanged;
        /// <summary>
        /// Carries play count, skip count and a last-played time, each of which has a fallback.
        /// </summary>
        public event EventHandler<LibraryPlayCountChangedEventArgs>? LibraryPlayCountChanged;
        /// <summary>
        /// Raised when the plug-in confirms a library subscription, with the list of event names it
        /// accepted.
        /// </summary>
        public event EventHandler<LibrarySubscriptionEventArgs>? LibrarySubscriptionChanged;

        // Plugin instance ID event (received on connection)
        public event EventHandler<InstanceIdEventArgs>? InstanceIdReceived;

        /// <summary>
        /// Feeds every line the socket receives into ProcessMessage, so the one MessageHandler
        /// singleton is joined to the SocketClient singleton once.
        /// </summary>
        public MessageHandler(RemoteViewer.Networking.SocketClient client)
        {
            // The lambda makes the client hold a reference to this handler and is never removed,
            // so the handler stays reachable for as long as the client does.
            client.MessageReceived += (_, json) => ProcessMessage(json);
        }

        /// <summary>
        /// Process a JSON message and route to appropriate handler
        /// </summary>
        public void ProcessMessage(string jsonMessage)
        {
            // Any exception raised here, including those from JSON parsing, value conversion
            // inside the handlers or event subscribers, is caught below. One bad message is
            // therefore logged and dropped without stopping later messages.
            try
            {
                // JObject.Parse accepts only a JSON object at the top level; an array, a bare
                // value or malformed text throws and goes to the catch.
                var json = JObject.Parse(jsonMessage);
                // A missing "context" becomes an empty string, which matches no case and ends up
                // in the default branch as a Debug log line.
                var context = json["context"]?.ToString() ?? "";
                // data may be null when the key is absent. Most handlers then return without
                // raising anything; HandleError and HandleProtocolInfo log a fallback instead.
                var data = json["data"];

                // Log raw data for browse and listing messages
                if (context.ToLower().StartsWith("browse") || context.ToLower().Contains("list"))
                {
                    // The check is case-insensitive, so "BrowseArtists" and "playlistlist" both
                    // log here. The raw dump just below is limited to contexts starting with
                    // "browse".
                    Logger.Info($"Received {context} message from MusicBee");
                    // Log data structure for debugging
                    if (context.ToLower().StartsWith("browse") && data != null)
                    {
                        var dataStr = data.ToString(Newtonsoft.Json.Formatting.None);
                        // Caps the logged sample: a 4000-character payload logs its first 3000
                        // characters followed by "...", while a 2500-character payload logs
                        // unchanged.
                        var dataSample = dataStr.Length > 3000 ? dataStr.Substring(0, 3000) + "..." : dataStr;
                        Logger.Info($"📥 RAW DATA from plugin for {context}: {dataSample}");
                    }
                }

                // Matching on the lowercased context makes routing case-insensitive. For example,
                // "NowPlayingTrack" and "nowplayingtrack" both reach HandleNowPlayingTrack.
                switch (context.ToLower())
                {
                    case "nowplayingtrack":
                        HandleNowPlayingTrack(data);
                        break;

                    case "nowplayingcover":
                        HandleNowPlayingCover(data);
                        break;

                    case "nowplayingposition":
                        HandleNowPlayingPosition(data);
                        break;

                    case "nowplayingrating":
                        HandleNowPlayingRating(data);
                        break;

                    case "nowplayinglyrics":
                        HandleNowPlayingLyrics(data);
                        break;

                    case "browseartists":
                        // Log artist data for debugging
                        if (data != null)
                        {
                            var artistDataStr = data.ToString(Newtonsoft.Json.Formatting.None);
                            // Math.Min keeps Substring within range: a 1200-character string is
                            // logged whole and a 9000-character one is cut to 5000, with no
                            // ellipsis added.
                            var artistSample = artistDataStr.Substring(0, Math.Min(artistDataStr.Length, 5000));
                            Logger.Info($"📥 ARTISTS DATA: {artistSample}");
                        }
                        // The string passed in is compared literally inside HandleLibraryData and
                        // copied into LibraryDataEventArgs.DataType, so its spelling must stay
                        // "Artists", "Albums", "Tracks" or "Genres".
                        HandleLibraryData("Artists", data);
                        break;

                    case "browsealbums":
                        HandleLibraryData("Albums", data);
                        break;

                    case "browsetracks":
                        HandleLibraryData("Tracks", data);
                        break;

                    case "browsegenres":
                        // Log genre data for debugging
                        if (data != null)
                        {
                            var genreDataStr = data.ToString(Newtonsoft.Json.Formatting.None);
                            // Same 5000-character cap as the artists dump above.
                            var genreSample = genreDataStr.Substring(0, Math.Min(genreDataStr.Length, 5000));
                            Logger.Info($"📥 GENRES DATA: {genreSample}");
                        }
                        HandleLibraryData("Genres", data);
                        break;

                    case "nowplayinglist":
                        HandleNowPlayingList(data);
                        break;

                    case "nowplayinglistchanged":
                        // Queue-change notifications are parsed exactly like a full queue listing,
                        // so both raise QueueDataReceived and both update the cached queue length.
                        HandleQueueChanged(data);
                        break;

                    case "playlistlist":
                        HandlePlaylistList(data);
                        break;

                    case "volumechanged":
                    // Two context names share one handler; the same is true of the player state
                    // contexts below.
                    case "volume":
                        HandleVolumeChange(data);
                        break;

                    case "playerstatechanged":
                    case "playerstate":
                        HandlePlayStateChange(data);
                        break;

                    case "playershuffle":
                        HandleShuffleChange(data);
                        break;

                    case "playerrepeat":
                        HandleRepeatChange(data);
                        break;

                    case "error":
                        // Errors reported by the plug-in are only logged; no event is raised.
                        HandleError(data);
                        break;

                    case "protocol":
                        HandleProtocolInfo(data);
                        break;

                    // Library subscription events
                    case "librarysubscribe":
                        HandleLibrarySubscription(data);
                        break;

                    case "librarytagchanged":
                        HandleLibraryTagChanged(data);
                        break;

                    case "libraryfileadded":
                        HandleLibraryFileAdded(data);
                        break;

                    case "libraryfiledeleted":
                        HandleLibraryFileDeleted(data);
                        break;

                    case "libraryratingchanged":
                        HandleLibraryRatingChanged(data);
                        break;

                    case "libraryplaycountchanged":
                        HandleLibraryPlayCountChanged(data);
                        break;

                    case "plugininstanceid":
                        // The instance ID arrives as the first message of a connection and is
                        // forwarded through InstanceIdReceived.
                        HandlePluginInstanceId(data);
                        break;

                    default:
                        Logger.Debug($"Unhandled message context: {context}");
                        break;
                }
            }
            catch (Exception ex)
            {
                // The full raw message is logged along with the exception, which helps when
                // diagnosing which payload failed to parse or convert.
                Logger.Error(ex, $"Error processing message: {jsonMessage}");
            }
        }

        /// <summary>
        /// Handle now playing track information
        /// </summary>
        private void HandleNowPlayingTrack(JToken? data)
        {
            // A message without data raises nothing and leaves the cached now-playing state
            // unchanged.
            if (data == null) return;

            // Each field tries the camelCase key first, then snake_case or other aliases, and
            // finally a default. For example, {"track_no": 4} gives TrackNo 4 because "trackNo" is
            // absent. A present value that cannot convert to int or float throws, and
            // ProcessMessage then drops the whole message.
            var eventArgs = new NowPlayingEventArgs
            {
                Artist = data["artist"]?.ToString() ?? "",
                Album = data["album"]?.ToString() ?? "",
                AlbumArtist = data["albumArtist"]?.ToString() ?? data["album_artist"]?.ToString() ?? "",
                Title = data["title"]?.ToString() ?? "",
                Year = data["year"]?.ToString() ?? "",
                Genre = data["genre"]?.ToString() ?? "",
                Duration = data["duration"]?.Value<int>() ?? 0,
                Rating = data["rating"]?.Value<float>() ?? 0,
                PlayCount = data["playCount"]?.Value<int>() ?? data["play_count"]?.Value<int>() ?? 0,
                Path = data["path"]?.ToString() ?? "",
                Bitrate = data["bitrate"]?.Value<int>() ?? 0,
                Format = data["format"]?.ToString() ?? data["codec"]?.ToString() ?? "",
                TrackNo = data["trackNo"]?.Value<int>() ?? data["track_no"]?.Value<int>() ?? data["track"]?.Value<int>() ?? 0,
                DiscNo = data["discNo"]?.Value<int>() ?? data["disc_no"]?.Value<int>() ?? data["disc"]?.Value<int>() ?? 0
            };

            // Update NowPlayingStateService to cache the state
            callevo.Services.NowPlayingStateService.Instance.UpdateTrack(
                eventArgs.Artist,
                eventArgs.Title,
                eventArgs.Album,
                eventArgs.Duration
            );

            // The cache above is updated before the event fires, so subscribers that read
            // NowPlayingStateService during the event already see the new track.
            NowPlayingUpdated?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle now playing cover image (base64)
        /// </summary>
        private void HandleNowPlayingCover(JToken? data)
        {
            if (data == null) return;

            // The whole token's text is used as the cover string; no key is looked up and the
            // content is not checked.
            var coverBase64 = data.ToString();

            // Update NowPlayingStateService to cache the cover
            callevo.Services.NowPlayingStateService.Instance.UpdateCover(coverBase64);

            // Fire event for real-time updates
            var eventArgs = new NowPlayingEventArgs
            {
                Cover = coverBase64
            };
            // Only Cover is set here. Subscribers must treat this event as a partial update rather
            // than a full track description, which holds for the position, rating and lyrics
            // handlers as well.
            NowPlayingUpdated?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle now playing position update
        /// </summary>
        private void HandleNowPlayingPosition(JToken? data)
        {
            if (data == null) return;

            // Data can be just the position number or an object
            int position = 0;
            // Accepts either {"position": n} or a bare integer. Anything else, such as a string
            // "1234" or a float, leaves position at 0, and that 0 is still cached and raised.
            if (data is JObject obj && obj?["position"] != null)
            {
                position = obj!["position"]!.Value<int>();
            }
            else if (data.Type == JTokenType.Integer)
            {
                position = data.Value<int>();
            }

            // Update NowPlayingStateService to cache the position
            callevo.Services.NowPlayingStateService.Instance.UpdatePosition(position);

            // Fire event for real-time updates
            var eventArgs = new NowPlayingEventArgs
            {
                Position = position
            };
            NowPlayingUpdated?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle now playing rating update
        /// </summary>
        private void HandleNowPlayingRating(JToken? data)
        {
            if (data == null) return;

            // Starts at 0 so that an unrecognised shape still raises an event, carrying a zero
            // rating.
            float rating = 0;
            if (data is JObject obj && obj?["rating"] != null)
            {
                rating = obj!["rating"]!.Value<float>();
            }
            else if (data.Type == JTokenType.Float || data.Type == JTokenType.Integer)
            {
                rating = data.Value<float>();
            }
            else if (data.Type == JTokenType.String && float.TryParse(data.ToString(), out var parsedRating))
            {
                rating = parsedRating;
            }

            // Unlike the other now-playing handlers, the rating is not written to
            // NowPlayingStateService; it only reaches subscribers through this event.
            var eventArgs = new NowPlayingEventArgs
            {
                Rating = rating
            };
            NowPlayingUpdated?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle now playing lyrics
        /// </summary>
        private void HandleNowPlayingLyrics(JToken? data)
        {
            if (data == null) return;

            // An object with a "lyrics" key yields that value. Any other token yields its own
            // text, so an object without "lyrics" produces its JSON text as the lyrics.
            var lyrics = (data as JObject)?["lyrics"]?.ToString() ?? data.ToString() ?? "";
            Logger.Debug($"Received lyrics: {lyrics.Length} chars");

            // Update NowPlayingStateService to cache the lyrics
            callevo.Services.NowPlayingStateService.Instance.UpdateLyrics(lyrics);

            var eventArgs = new NowPlayingEventArgs
            {
                Lyrics = lyrics
            };
            NowPlayingUpdated?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library data (Artists, Albums, Tracks, Genres)
        /// </summary>
        private void HandleLibraryData(string dataType, JToken? data)
        {
            if (data == null)
            {
                Logger.Warn("HandleLibraryData: No data received for " + dataType);
                return;
            }

            // Paging values are read only when data is an object. A bare array gives Offset, Limit
            // and Total of 0, and the list starts empty so the event can be raised even when
            // nothing is extracted.
            var eventArgs = new LibraryDataEventArgs
            {
                DataType = dataType,
                Offset = (data as JObject)?["offset"]?.Value<int>() ?? 0,
                Limit = (data as JObject)?["limit"]?.Value<int>() ?? 0,
                Total = (data as JObject)?["total"]?.Value<int>() ?? 0,
                Data = new List<object>()
            };

            // Debug logging
            Logger.Info($"HandleLibraryData: {dataType} - Offset: {eventArgs.Offset}, Limit: {eventArgs.Limit}, Total: {eventArgs.Total}");

            // Handle different data structures
            if (data.Type == JTokenType.Array)
            {
                Logger.Info($"HandleLibraryData: Received array with {((JArray)data).Count} items for {dataType}");
            }
            else if (data.Type == JTokenType.Object)
            {
                if (data["data"] != null)
                {
                    var itemsArray = data["data"] as JArray;
                    Logger.Info($"HandleLibraryData: Received object with 'data' field containing {itemsArray?.Count ?? 0} items for {dataType}");
                }
                else
                {
                    Logger.Info($"HandleLibraryData: Received object without 'data' field for {dataType}");
                }
            }

            if (data != null)
            {
                JArray? itemsArray = null;

                // Try different ways to extract items array
                if ((data as JObject)?["data"] is JArray dataArray)
                {
                    itemsArray = dataArray;
                    Logger.Debug($"HandleLibraryData: Found items in data['data'] - {itemsArray.Count} items");
                }
                else if (data is JArray directArray)
                {
                    itemsArray = directArray;
                    Logger.Debug($"HandleLibraryData: Data is directly an array - {itemsArray.Count} items");
                }
                else if (data.Type == JTokenType.Object)
                {
                    // MusicBee might send array items as object properties
                    // Try to extract array values from object properties
                    var objectChildren = data.Children().ToList();
                    // Children of a JObject are its JProperty entries, so this test is true for
                    // any non-empty object and false for an empty one.
                    if (objectChildren.Any() && objectChildren.All(c => c.Type == JTokenType.Property))
                    {
                        // This might be an array that got serialized as an object
                        // Extract all property values (potential array items)
                        var extractedItems = new JArray();
                        foreach (var prop in data.Children<JProperty>())
                        {
                            // The paging keys are skipped so they are not mistaken for items. For
                            // example, {"offset":0,"total":2,"a":{…},"b":{…}} yields the two items
                            // under "a" and "b".
                            if (prop.Name != "offset" && prop.Name != "limit" && prop.Name != "total")
                            {
                                extractedItems.Add(prop.Value);
                            }
                        }
                        // An object holding only paging keys extracts nothing, leaves itemsArray
                        // null and reaches the warning branch below.
                        if (extractedItems.Count > 0)
                        {
                            itemsArray = extractedItems;
                            Logger.Debug($"HandleLibraryData: Extracted {itemsArray.Count} items from object properties");
                        }
                    }
                }

                // Items keep the order they arrived in. A JSON object is passed on as it came, since
                // LibraryService reads the plug-in's own key spellings from it; any other item
                // becomes an anonymous object, so the property names below are the shape consumers
                // read. Renaming one changes what they get.
                if (itemsArray != null && itemsArray.Count > 0)
                {
                    if (dataType == "Artists" || dataType == "Genres")
                    {
                        Logger.Info($"HandleLibraryData: Found {itemsArray.Count} {dataType} items to process");
                    }
                    foreach (var item in itemsArray)
                    {
                        if (item is JObject)
                        {
                            // JObject items are added as JTokens, not anonymous objects, so
                            // consumers of Data must handle both shapes.
                            eventArgs.Data.Add(item);
                            continue;
                        }
                        // Reached only for items that are not JSON objects, such as bare strings
                        // or numbers.
                        switch (dataType)
                        {
                            case "Artists":
                                // Handle both simple strings and objects with Artist field
                                // Format can be: "artist" or {"artist": "name", "albumCount": X} or {"Artist": "name", "Count": X, "AlbumCount": Y}
                                string? artistName = null;
                                if (item is JObject && item["artist"] != null)
                                {
                                    artistName = item["artist"]?.ToString();
                                }
                                else
                                {
                                    // For a bare string item, the item's own text becomes the
                                    // artist name. For example, "Abba" gives Artist "Abba" with
                                    // both counts at 0.
                                    artistName = (item as JObject)?["name"]?.ToString() ?? item?.ToString();
                                }

                                // On a non-object item these lookups yield null and fall through
                                // to 0.
                                var albumCount = (item as JObject)?["albumCount"]?.Value<int>() ?? (item as JObject)?["AlbumCount"]?.Value<int>() ?? 0;
                                var trackCount = (item as JObject)?["count"]?.Value<int>() ?? (item as JObject)?["trackCount"]?.Value<int>() ?? (item as JObject)?["Count"]?.Value<int>() ?? 0;
                                eventArgs.Data.Add(new
                                {
                                    Artist = artistName,
                                    AlbumCount = albumCount,
                                    TrackCount = trackCount
                                });
                                break;

                            case "Albums":
                                // Objects with Album field
                                string? albumName = null;
                                if (item["album"] != null)
                                {
                                    albumName = item["album"]?.ToString();
                                }
                                // Normalises a missing album to an empty string so consumers never
                                // receive a null Album.
                                if (string.IsNullOrEmpty(albumName)) albumName = "";

                                eventArgs.Data.Add(new
                                {
                                    Album = albumName,
                                    Artist = item?["artist"]?.ToString() ?? "",
                                    Year = item?["year"]?.ToString() ?? "",
                                    TrackCount = item?["count"]?.Value<int>() ?? item?["trackCount"]?.Value<int>() ?? 0
                                });
                                break;

                            case "Tracks":
                                // Objects with Title field
                                string? trackTitle = null;
                                if (item["title"] != null)
                                {
                                    trackTitle = item["title"]?.ToString();
                                }
                                // As with albums, a missing title becomes an empty string.
                                if (string.IsNullOrEmpty(trackTitle)) trackTitle = "";

                                eventArgs.Data.Add(new
                                {
                                    Title = trackTitle,
                                    Artist = item?["artist"]?.ToString() ?? "",
                                    Album = item?["album"]?.ToString() ?? "",
                                    Genre = item?["genre"]?.ToString() ?? "",
                                    Year = item?["year"]?.ToString() ?? "",
                                    TrackNo = item?["trackno"]?.Value<int>() ?? 0,
                                    Duration = item?["duration"]?.Value<int>() ?? 0,
                                    Path = item?["src"]?.ToString() ?? item?["path"]?.ToString() ?? ""
                                });
                                break;

                            case "Genres":
                                // Handle both simple strings and objects with Genre field
                                string? genreName = null;
                                if (item is JObject && item["genre"] != null)
                                {
                                    genreName = item["genre"]?.ToString();
                                }
                                else
                                {
                                    // Try other possible field names
                                    genreName = (item as JObject)?["name"]?.ToString() ?? (item as JObject)?["Genre"]?.ToString() ?? item?.ToString();
                                }
                                if (string.IsNullOrEmpty(genreName)) genreName = "";

                                var genreObj = new
                                {
                                    Genre = genreName,
                                    TrackCount = (item as JObject)?["count"]?.Value<int>()
                                        ?? (item as JObject)?["Count"]?.Value<int>()
                                        ?? 0,
                                    ArtistCount = (item as JObject)?["artistCount"]?.Value<int>()
                                        ?? (item as JObject)?["ArtistCount"]?.Value<int>()
                                        ?? 0
                                };
                                eventArgs.Data.Add(genreObj);
                                break;
                        }
                    }
                }
                else
                {
                    // The event still fires after this warning, carrying an empty Data list and
                    // whatever paging values were read, so subscribers get a reply for every
                    // browse message.
                    Logger.Warn($"HandleLibraryData: No items found for {dataType}");
                    Logger.Debug($"HandleLibraryData: Raw data structure: {data.Type}");
                    if (data.Type == JTokenType.Object)
                    {
                        var objProps = data.Children<JProperty>().Select(p => p.Name).ToList();
                        Logger.Debug($"HandleLibraryData: Object properties: {string.Join(", ", objProps)}");
                    }
                }
            }

            if (dataType == "Artists" || dataType == "Genres")
            {
                Logger.Info($"Sending {dataType}: {eventArgs.Data.Count} items (Total={eventArgs.Total})");
            }

            // Raised once per message with every extracted item; paging across several messages is
            // left to the subscriber, using Offset, Limit and Total.
            LibraryDataReceived?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle now playing list (queue)
        /// </summary>
        private void HandleNowPlayingList(JToken? data)
        {
            // This logs the entire payload at Debug level, which can be large for long queues.
            Logger.Debug($"HandleNowPlayingList received data: {data?.ToString()}");
            
            if (data == null)
            {
                Logger.Warn("HandleNowPlayingList: data is null");
                return;
            }
                
            // CurrentIndex defaults to -1 when "playingIndex" is absent. TotalTracks prefers
            // "total", then "count"; when both are missing it is filled in from the array length
            // further down.
            var eventArgs = new QueueDataEventArgs
            {
                QueueItems = new List<QueueItem>(),
                CurrentIndex = (data as JObject)?["playingIndex"]?.Value<int>() ?? -1,
                TotalTracks = (data as JObject)?["total"]?.Value<int>() ?? (data as JObject)?["count"]?.Value<int>() ?? 0
            };

            // Try to handle both direct tracks array and nested data structure
            var tracks = (data as JObject)?["data"] as JArray ?? 
                        (data as JObject)?["tracks"] as JArray ??
                        data as JArray;

            if (tracks != null)
            {
                Logger.Debug($"Found tracks array with {tracks.Count} items");
                
                int index = 0;
                foreach (var track in tracks)
                {
                    // Handle both lowercase and capitalized field names
                    var title = track["title"]?.ToString() ?? track["Title"]?.ToString() ?? "";
                    var artist = track["artist"]?.ToString() ?? track["Artist"]?.ToString() ?? "";
                    var album = track["album"]?.ToString() ?? track["Album"]?.ToString() ?? "";
                    var path = track["path"]?.ToString() ?? track["Path"]?.ToString() ?? "";
                    var position = track["position"]?.Value<int>() ?? 0;
                    var duration = track["duration"]?.Value<int>() ?? track["Duration"]?.Value<int>() ?? 0;

                    Logger.Debug($"Track {index}: {title} by {artist}");

                    eventArgs.QueueItems.Add(new QueueItem
                    {
                        Index = position > 0 ? position - 1 : index, // Some clients use 1-based index
                        Artist = artist,
                        Album = album,
                        Title = title,
                        Path = path,
                        Duration = duration
                    });

                    index++;
                }

                // Update total if not provided
                if (eventArgs.TotalTracks == 0 && tracks != null)
                {
                    // For example, a payload with five tracks and no "total" or "count" gives
                    // TotalTracks 5.
                    eventArgs.TotalTracks = tracks.Count;
                }
            }
            else
            {
                Logger.Warn("No tracks array found in queue data");
            }

            Logger.Info($"Queue updated with {eventArgs.QueueItems.Count} tracks, Total: {eventArgs.TotalTracks}");

            // Update NowPlayingStateService with the queue length
            callevo.Services.NowPlayingStateService.Instance.UpdateQueueLength(eventArgs.TotalTracks);

            QueueDataReceived?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle queue changed event
        /// </summary>
        private void HandleQueueChanged(JToken? data)
        {
            // Re-use the same logic as HandleNowPlayingList since data structure is similar
            HandleNowPlayingList(data);
        }

        /// <summary>
        /// Handle playlist list
        /// </summary>
        private void HandlePlaylistList(JToken? data)
        {
            Logger.Debug($"HandlePlaylistList received data: {data?.ToString()}");
            
            if (data == null)
            {
                Logger.Warn("HandlePlaylistList: data is null");
                return;
            }
                
            var eventArgs = new PlaylistDataEventArgs
            {
                Playlists = new List<PlaylistInfo>()
            };

            // Data is directly an array in the original plugin
            if (data is JArray playlists)
            {
                Logger.Debug($"Found {playlists.Count} playlists");
                
                foreach (var playlist in playlists)
                {
                    var playlistInfo = new PlaylistInfo
                    {
                        Name = playlist["name"]?.ToString() ?? "",
                        Url = playlist["url"]?.ToString() ?? playlist["path"]?.ToString() ?? "",
                        TrackCount = playlist["trackCount"]?.Value<int>() ?? 0
                    };

                    Logger.Debug($"Adding playlist: {playlistInfo.Name} ({playlistInfo.Url})");
                    eventArgs.Playlists.Add(playlistInfo);
                }
            }
            else
            {
                Logger.Warn("No playlists array found in data");
            }

            Logger.Debug($"Firing PlaylistDataReceived event with {eventArgs.Playlists.Count} playlists");
            PlaylistDataReceived?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle volume change
        /// </summary>
        private void HandleVolumeChange(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new VolumeEventArgs
            {
                Volume = (data as JObject)?["volume"]?.Value<int>() ?? data.Value<int>(),
                IsMuted = (data as JObject)?["mute"]?.Value<bool>() ?? false
            };

            VolumeChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle play state change
        /// </summary>
        private void HandlePlayStateChange(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new PlayStateEventArgs
            {
                State = (data as JObject)?["state"]?.ToString() ?? data.ToString() ?? "",
                Shuffle = (data as JObject)?["shuffle"]?.Value<bool>() ?? false,
                Repeat = (data as JObject)?["repeat"]?.ToString() ?? "none",
                Scrobble = (data as JObject)?["scrobble"]?.Value<bool>() ?? false
            };

            // Update NowPlayingStateService
            callevo.Services.NowPlayingStateService.Instance.UpdateState(eventArgs.State);

            PlayStateChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Raises PlayStateChanged with only Shuffle set, from {"shuffle": b} or a bare boolean.
        /// State keeps its default and the cached state is not updated.
        /// </summary>
        private void HandleShuffleChange(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new PlayStateEventArgs
            {
                Shuffle = (data as JObject)?["shuffle"]?.Value<bool>() ?? data.Value<bool>()
            };

            PlayStateChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Raises PlayStateChanged with only Repeat set, taken from an object's "repeat" key or
        /// from the token's own text, and does not touch NowPlayingStateService.
        /// </summary>
        private void HandleRepeatChange(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new PlayStateEventArgs
            {
                Repeat = (data as JObject)?["repeat"]?.ToString() ?? data.ToString() ?? "none"
            };

            PlayStateChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle error messages
        /// </summary>
        private void HandleError(JToken? data)
        {
            // A missing data token is logged as "Unknown error"; an object payload is logged as
            // its JSON text.
            var error = data?.ToString() ?? "Unknown error";
            Logger.Error($"Server error: {error}");
        }

        /// <summary>
        /// Handle protocol information
        /// </summary>
        private void HandleProtocolInfo(JToken? data)
        {
            // A missing version logs as 0; nothing else uses the value.
            var version = data?["version"]?.Value<int>() ?? 0;
            Logger.Info($"Protocol version: {version}");
        }

        /// <summary>
        /// Handle library subscription confirmation
        /// </summary>
        private void HandleLibrarySubscription(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibrarySubscriptionEventArgs
            {
                Success = data["success"]?.Value<bool>() ?? false,
                SubscribedEvents = new List<string>()
            };

            // A "subscribed" value that is not an array leaves SubscribedEvents empty; each array
            // element is added as its text.
            var subscribed = data["subscribed"] as JArray;
            if (subscribed != null)
            {
                foreach (var item in subscribed)
                {
                    eventArgs.SubscribedEvents.Add(item.ToString());
                }
            }

            Logger.Info($"Library subscription: success={eventArgs.Success}, events=[{string.Join(", ", eventArgs.SubscribedEvents)}]");
            LibrarySubscriptionChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library tag changed event
        /// </summary>
        private void HandleLibraryTagChanged(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibraryTagChangedEventArgs
            {
                EventType = "tagchanged",
                FilePath = data["path"]?.ToString() ?? "",
                Timestamp = ParseTimestamp(data["timestamp"]),
                Artist = data["artist"]?.ToString(),
                Album = data["album"]?.ToString(),
                Title = data["title"]?.ToString(),
                Genre = data["genre"]?.ToString(),
                Year = data["year"]?.ToString()
            };

            // Parse changes dictionary
            var changes = data["changes"] as JObject;
            if (changes != null)
            {
                foreach (var prop in changes.Properties())
                {
                    eventArgs.Changes[prop.Name] = prop.Value?.ToString() ?? "";
                }
            }

            Logger.Info($"Library tag changed: {eventArgs.FilePath} - {eventArgs.Changes.Count} fields changed");
            LibraryTagChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library file added event
        /// </summary>
        private void HandleLibraryFileAdded(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibraryFileAddedEventArgs
            {
                EventType = "fileadded",
                FilePath = data["path"]?.ToString() ?? "",
                Timestamp = ParseTimestamp(data["timestamp"]),
                Artist = data["artist"]?.ToString(),
                Album = data["album"]?.ToString(),
                Title = data["title"]?.ToString(),
                Genre = data["genre"]?.ToString(),
                Year = data["year"]?.ToString(),
                Duration = data["duration"]?.Value<int>() ?? 0,
                TrackNo = data["trackno"]?.Value<int>() ?? data["trackNo"]?.Value<int>() ?? 0,
                DiscNo = data["discno"]?.Value<int>() ?? data["discNo"]?.Value<int>() ?? 0,
                Rating = data["rating"]?.Value<float>() ?? 0,
                Loved = data["loved"]?.ToString()
            };

            Logger.Info($"Library file added: {eventArgs.FilePath} - {eventArgs.Title} by {eventArgs.Artist}");
            LibraryFileAdded?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library file deleted event
        /// </summary>
        private void HandleLibraryFileDeleted(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibraryFileDeletedEventArgs
            {
                EventType = "filedeleted",
                FilePath = data["path"]?.ToString() ?? "",
                Timestamp = ParseTimestamp(data["timestamp"])
            };

            Logger.Info($"Library file deleted: {eventArgs.FilePath}");
            LibraryFileDeleted?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library rating changed event
        /// </summary>
        private void HandleLibraryRatingChanged(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibraryRatingChangedEventArgs
            {
                EventType = "ratingchanged",
                FilePath = data["path"]?.ToString() ?? "",
                Timestamp = ParseTimestamp(data["timestamp"]),
                Rating = data["rating"]?.Value<float>() ?? 0
            };

            Logger.Info($"Library rating changed: {eventArgs.FilePath} -> {eventArgs.Rating}");
            LibraryRatingChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Handle library play count changed event
        /// </summary>
        private void HandleLibraryPlayCountChanged(JToken? data)
        {
            if (data == null) return;

            var eventArgs = new LibraryPlayCountChangedEventArgs
            {
                EventType = "playcountchanged",
                FilePath = data["path"]?.ToString() ?? "",
                Timestamp = ParseTimestamp(data["timestamp"]),
                PlayCount = data["playcount"]?.Value<int>() ?? data["playCount"]?.Value<int>() ?? 0,
                SkipCount = data["skipcount"]?.Value<int>() ?? data["skipCount"]?.Value<int>() ?? 0,
                LastPlayed = ParseTimestamp(data["lastplayed"] ?? data["lastPlayed"])
            };

            Logger.Info($"Library play count changed: {eventArgs.FilePath} -> PlayCount={eventArgs.PlayCount}, SkipCount={eventArgs.SkipCount}");
            LibraryPlayCountChanged?.Invoke(this, eventArgs);
        }

        /// <summary>
        /// Parse timestamp from JToken (handles various formats)
        /// </summary>
        private DateTime ParseTimestamp(JToken? token)
        {
            // A missing token is treated as the moment of receipt.
            if (token == null)
                return DateTime.UtcNow;

            var str = token.ToString();

            // Try parsing as DateTime first
            if (DateTime.TryParse(str, out var dateTime))
                return dateTime;

            // Try parsing as Unix timestamp (milliseconds since epoch)
            if (long.TryParse(str, out var unixMs))
                return DateTimeOffset.FromUnixTimeMilliseconds(unixMs).DateTime;

            // Text that is neither a date nor an integer also falls back to the receipt time.
            return DateTime.UtcNow;
        }

        /// <summary>
        /// Handle plugin instance ID (first message from plugin on connection)
        /// </summary>
        private void HandlePluginInstanceId(JToken? data)
        {
            if (data == null) return;

            // The token's text is the ID; an object payload would yield its JSON text.
            var instanceId = data.ToString();
            // An empty ID raises no event.
            if (string.IsNullOrEmpty(instanceId)) return;

            // Only up to the first 8 characters are logged. For example, a 36-character ID logs 8
            // characters followed by "...", while a 5-character ID logs all 5 followed by "...".
            Logger.Info($"Received plugin instance ID: {instanceId.Substring(0, Math.Min(8, instanceId.Length))}...");

            var eventArgs = new InstanceIdEventArgs
            {
                InstanceId = instanceId
            };

            // The full, unshortened ID is what subscribers receive.
            InstanceIdReceived?.Invoke(this, eventArgs);
        }
    }
}
