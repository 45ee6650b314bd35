/*
 * Reads a track list from an XML library file, loads the cached tracks from the database, and
 * reports which tracks appear on only one side and which differ in their fields. CompareAsync
 * drives the run. ParseXmlAsync picks one of three parsers from the document's shape, both sides
 * are keyed by lowercased artist and title through CreateKey, and CompareField plus a duration
 * check fill each TrackComparison. Progress goes through Log, which writes to NLog and raises
 * LogMessage, and a run that gets past the file check raises ComparisonCompleted. SaveReport is
 * static and turns a returned ComparisonResult into a text file.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;
using NLog;
using callevo.Data;
using callevo.Data.Entities;

namespace callevo.Testing
{
    /// <summary>
    /// Compares MusicBee XML library export against SQLite database
    /// Identifies tracks missing or different in the cache
    /// </summary>
    public class XmlDbComparer
    {
        /// <summary>
        /// Shared by all instances; every Log call writes here with a prefix, and failures of a run
        /// are logged here with their exception.
        /// </summary>
        private static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();
        /// <summary>
        /// A fresh context is created per CompareAsync call and disposed when its try block exits,
        /// so no context outlives a comparison.
        /// </summary>
        private readonly IDbContextFactory<MusicBeeContext> _contextFactory;

        /// <summary>
        /// Raised once for each Log call with the unprefixed message, so a listener sees the same
        /// lines as the NLog output in the same order.
        /// </summary>
        public event EventHandler<string>? LogMessage;
        /// <summary>
        /// Raised at the end of a run, including runs that failed with an exception; a missing XML
        /// file returns before this point, so no event is raised then.
        /// </summary>
        public event EventHandler<ComparisonResult>? ComparisonCompleted;

        /// <summary>
        /// One track as read from XML; numeric fields stay 0 when a value is absent or fails to
        /// parse, and Duration may hold milliseconds or seconds depending on the source.
        /// </summary>
        public class XmlTrack
        {
            public string? Path { get; set; }
            public string? Title { get; set; }
            public string? Artist { get; set; }
            public string? Album { get; set; }
            public string? AlbumArtist { get; set; }
            public string? Genre { get; set; }
            public string? Year { get; set; }
            public int TrackNo { get; set; }
            public int DiscNo { get; set; }
            public long Duration { get; set; }
            public int PlayCount { get; set; }
            public int Rating { get; set; }
        }

        /// <summary>
        /// One field that differs for a key; values are stored trimmed, and Duration values carry
        /// an "ms" suffix.
        /// </summary>
        public class TrackDifference
        {
            public string Field { get; set; } = "";
            public string? XmlValue { get; set; }
            public string? DbValue { get; set; }
        }

        /// <summary>
        /// The outcome for one key; the four computed flags are mutually exclusive, and each key
        /// from the union falls into exactly one of them.
        /// </summary>
        public class TrackComparison
        {
            public string Key { get; set; } = ""; // artist|title
            public bool FoundInXml { get; set; }
            public bool FoundInDb { get; set; }
            public bool IsMatch => FoundInXml && FoundInDb && Differences.Count == 0;
            public bool OnlyInXml => FoundInXml && !FoundInDb;
            public bool OnlyInDb => !FoundInXml && FoundInDb;
            public bool HasDifferences => FoundInXml && FoundInDb && Differences.Count > 0;
            public List<TrackDifference> Differences { get; set; } = new();
        }

        /// <summary>
        /// Aggregate counts plus every per-key comparison; the four counters together equal
        /// Comparisons.Count.
        /// </summary>
        public class ComparisonResult
        {
            /// <summary>
            /// Set when the object is constructed, in local time, at the start of CompareAsync.
            /// </summary>
            public DateTime ComparisonTime { get; set; } = DateTime.Now;
            public string XmlFilePath { get; set; } = "";
            public int XmlTrackCount { get; set; }
            public int DbTrackCount { get; set; }
            public int MatchingTracks { get; set; }
            public int OnlyInXml { get; set; }
            public int OnlyInDb { get; set; }
            public int DifferentFields { get; set; }
            public TimeSpan Duration { get; set; }
            public string? ErrorMessage { get; set; }
            public List<TrackComparison> Comparisons { get; set; } = new();
            public bool Success => ErrorMessage == null;
            /// <summary>
            /// Matches are divided by all parsed XML tracks, duplicates included; for example, 90
            /// matches out of 120 tracks gives 75.0, and zero XML tracks gives 0.
            /// </summary>
            public double MatchPercentage => XmlTrackCount > 0 ? (MatchingTracks * 100.0 / XmlTrackCount) : 0;
        }

        public XmlDbComparer(IDbContextFactory<MusicBeeContext> contextFactory)
        {
            _contextFactory = contextFactory;
        }

        /// <summary>
        /// Compare XML library export against database cache
        /// </summary>
        public async Task<ComparisonResult> CompareAsync(string xmlFilePath, int maxDifferences = 100, int? sampleSize = null)
        {
            // maxDifferences only caps how many non-matching keys are logged, while every key is
            // still stored in result.Comparisons; sampleSize, when given, caps how many keys are
            // compared at all.
            var result = new ComparisonResult { XmlFilePath = xmlFilePath };
            var sw = Stopwatch.StartNew();

            try
            {
                Log("=== XML/DB COMPARISON STARTING ===");
                Log($"XML File: {xmlFilePath}");
                Log($"Time: {DateTime.Now:yyyy-MM-dd HH:mm:ss}");
                Log("");

                // Parse XML
                if (!File.Exists(xmlFilePath))
                {
                    // Returns before the stopwatch is read, so Duration stays zero and
                    // ComparisonCompleted is not raised for this case.
                    result.ErrorMessage = $"XML file not found: {xmlFilePath}";
                    Log($"ERROR: {result.ErrorMessage}");
                    return result;
                }

                Log("Parsing XML file...");
                // Exceptions from parsing are rethrown and land in the catch below, which turns
                // them into ErrorMessage.
                var xmlTracks = await ParseXmlAsync(xmlFilePath);
                result.XmlTrackCount = xmlTracks.Count;
                Log($"Found {result.XmlTrackCount} tracks in XML");

                // Load database
                Log("Loading database tracks...");
                await using var db = await _contextFactory.CreateDbContextAsync();
                // The whole table is read without change tracking because the rows are only read.
                var dbTracks = await db.CachedTracks.AsNoTracking().ToListAsync();
                result.DbTrackCount = dbTracks.Count;
                Log($"Found {result.DbTrackCount} tracks in database");
                Log("");

                // Build lookup dictionaries
                var xmlLookup = xmlTracks.GroupBy(t => CreateKey(t.Artist, t.Title))
                    .ToDictionary(g => g.Key, g => g.First());
                
                // GroupBy keeps only the first track for each key, so duplicates on either side
                // are silently collapsed; for example, two XML tracks keyed "band|song" produce a
                // single comparison.
                var dbLookup = dbTracks.GroupBy(t => CreateKey(t.Artist, t.Title))
                    .ToDictionary(g => g.Key, g => g.First());

                Log("Comparing tracks...");
                
                // Compare all tracks, or only the first sampleSize keys when a sample is asked for
                var allKeys = xmlLookup.Keys.Union(dbLookup.Keys).Take(sampleSize ?? int.MaxValue).ToList();
                var loggedDifferences = 0;

                foreach (var key in allKeys)
                {
                    var comparison = new TrackComparison { Key = key };
                    
                    // The return values are ignored; a missing key leaves the out variable null,
                    // which the two flags below rely on.
                    xmlLookup.TryGetValue(key, out var xmlTrack);
                    dbLookup.TryGetValue(key, out var dbTrack);

                    comparison.FoundInXml = xmlTrack != null;
                    comparison.FoundInDb = dbTrack != null;

                    // Field checks run only when both sides exist; one-sided keys keep an empty
                    // Differences list.
                    if (xmlTrack != null && dbTrack != null)
                    {
                        // Compare fields
                        CompareField(comparison, "Album", xmlTrack.Album, dbTrack.Album);
                        CompareField(comparison, "AlbumArtist", xmlTrack.AlbumArtist, dbTrack.AlbumArtist);
                        CompareField(comparison, "Genre", xmlTrack.Genre, dbTrack.Genre);
                        CompareField(comparison, "Year", xmlTrack.Year, dbTrack.Year);
                        // Numbers are compared as their string forms, so 0 on both sides is "0"
                        // versus "0" and counts as equal.
                        CompareField(comparison, "TrackNo", xmlTrack.TrackNo.ToString(), dbTrack.TrackNo.ToString());
                        CompareField(comparison, "DiscNo", xmlTrack.DiscNo.ToString(), dbTrack.DiscNo.ToString());
                        CompareField(comparison, "PlayCount", xmlTrack.PlayCount.ToString(), dbTrack.PlayCount.ToString());
                        CompareField(comparison, "Rating", xmlTrack.Rating.ToString(), dbTrack.Rating.ToString());
                        
                        // Duration comparison with tolerance (1 second)
                        if (Math.Abs(xmlTrack.Duration - dbTrack.Duration) > 1000 &&
                            Math.Abs(xmlTrack.Duration * 1000 - dbTrack.Duration) > 1000)
                        {
                            comparison.Differences.Add(new TrackDifference
                            {
                                Field = "Duration",
                                XmlValue = $"{xmlTrack.Duration}ms",
                                DbValue = $"{dbTrack.Duration}ms"
                            });
                        }
                    }

                    // Update counters
                    if (comparison.IsMatch)
                        result.MatchingTracks++;
                    else if (comparison.OnlyInXml)
                        result.OnlyInXml++;
                    else if (comparison.OnlyInDb)
                        result.OnlyInDb++;
                    else if (comparison.HasDifferences)
                        result.DifferentFields++;

                    // Log first N differences
                    if (!comparison.IsMatch && loggedDifferences < maxDifferences)
                    {
                        // Matches are never logged; the first maxDifferences non-matching keys in
                        // iteration order are logged, and later ones are counted only.
                        LogComparison(comparison);
                        loggedDifferences++;
                    }

                    result.Comparisons.Add(comparison);
                }

                // Summary
                Log("");
                Log("=== COMPARISON SUMMARY ===");
                Log($"XML Tracks:       {result.XmlTrackCount}");
                Log($"DB Tracks:        {result.DbTrackCount}");
                Log($"Matching:         {result.MatchingTracks} ({result.MatchPercentage:F1}%)");
                Log($"Only in XML:      {result.OnlyInXml}");
                Log($"Only in DB:       {result.OnlyInDb}");
                Log($"Field Differences: {result.DifferentFields}");

                // Prints the note when the logging cap hid some non-matching keys, for example 100
                // logged out of 340.
                if (loggedDifferences < (result.OnlyInXml + result.OnlyInDb + result.DifferentFields))
                {
                    Log($"(Showing first {loggedDifferences} differences)");
                }
            }
            catch (Exception ex)
            {
                // Only the message is kept on the result; the full exception goes to NLog, and
                // counts gathered before the failure stay in place.
                result.ErrorMessage = ex.Message;
                Log($"ERROR: {ex.Message}");
                Logger.Error(ex, "XML/DB comparison failed");
            }

            sw.Stop();
            result.Duration = sw.Elapsed;
            
            Log($"Comparison completed in {result.Duration.TotalSeconds:F2}s");
            ComparisonCompleted?.Invoke(this, result);

            return result;
        }

        private async Task<List<XmlTrack>> ParseXmlAsync(string filePath)
        {
            var tracks = new List<XmlTrack>();

            try
            {
                // Loading runs on a pool thread so the caller's thread is not blocked by a large
                // file.
                var doc = await Task.Run(() => XDocument.Load(filePath));
                var root = doc.Root;

                if (root == null)
                {
                    Log("XML file has no root element");
                    return tracks;
                }

                // Try different MusicBee XML formats
                if (root.Name.LocalName == "plist")
                {
                    // iTunes XML format
                    tracks = ParseITunesXml(doc);
                    Log("Detected iTunes XML format");
                }
                else if (root.Name.LocalName == "MusicBeeLibrary" || 
                         root.Descendants().Any(e => e.Name.LocalName == "Track"))
                {
                    // MusicBee XML format
                    tracks = ParseMusicBeeXml(doc);
                    Log("Detected MusicBee XML format");
                }
                else
                {
                    // Try generic parsing
                    tracks = ParseGenericXml(doc);
                    Log("Using generic XML parser");
                }
            }
            catch (Exception ex)
            {
                Log($"XML parsing error: {ex.Message}");
                // Rethrown after logging so CompareAsync records the failure instead of comparing
                // against an empty list.
                throw;
            }

            return tracks;
        }

        private List<XmlTrack> ParseMusicBeeXml(XDocument doc)
        {
            var tracks = new List<XmlTrack>();
            
            // MusicBee XML structure: MusicBeeLibrary/Tracks/Track
            var trackElements = doc.Descendants()
                .Where(e => e.Name.LocalName.Equals("Track", StringComparison.OrdinalIgnoreCase));

            foreach (var trackEl in trackElements)
            {
                // Each property tries its listed names in order through GetElementValue, so the
                // first non-blank element or attribute wins.
                var track = new XmlTrack
                {
                    Path = GetElementValue(trackEl, "Path", "Location", "FilePath"),
                    Title = GetElementValue(trackEl, "Title", "Name", "TrackName"),
                    Artist = GetElementValue(trackEl, "Artist", "ArtistName"),
                    Album = GetElementValue(trackEl, "Album", "AlbumName"),
                    AlbumArtist = GetElementValue(trackEl, "AlbumArtist", "Album Artist"),
                    Genre = GetElementValue(trackEl, "Genre", "GenreName"),
                    Year = GetElementValue(trackEl, "Year", "ReleaseYear"),
                };

                // A failed parse leaves 0, which is also what an absent value gives.
                int.TryParse(GetElementValue(trackEl, "TrackNo", "TrackNumber", "Track Number"), out var trackNo);
                track.TrackNo = trackNo;

                int.TryParse(GetElementValue(trackEl, "DiscNo", "DiscNumber", "Disc Number"), out var discNo);
                track.DiscNo = discNo;

                if (long.TryParse(GetElementValue(trackEl, "Duration", "TotalTime", "Time"), out var duration))
                {
                    // Kept as read; MusicBee uses seconds sometimes, which the comparison allows for
                    track.Duration = duration;
                }

                int.TryParse(GetElementValue(trackEl, "PlayCount", "Plays", "Play Count"), out var playCount);
                track.PlayCount = playCount;

                int.TryParse(GetElementValue(trackEl, "Rating", "Stars"), out var rating);
                track.Rating = rating;

                // Tracks without a title are dropped, though a missing artist is kept and keys as
                // "|title".
                if (!string.IsNullOrEmpty(track.Title)) // Only add if we have basic info
                    tracks.Add(track);
            }

            return tracks;
        }

        private List<XmlTrack> ParseITunesXml(XDocument doc)
        {
            var tracks = new List<XmlTrack>();
            
            // iTunes XML has tracks in dict/tracks/dict structure
            var tracksDict = doc.Descendants("dict").FirstOrDefault(d => 
                d.PreviousNode is XElement prev && prev.Name == "key" && prev.Value == "Tracks");

            if (tracksDict == null)
            {
                Log("Could not find Tracks dictionary in iTunes XML");
                return tracks;
            }

            foreach (var trackDict in tracksDict.Elements("dict"))
            {
                var track = new XmlTrack();
                var keys = trackDict.Elements("key").ToList();
                // Keys and values are paired by position, which holds because a plist dict
                // alternates key and value elements; values such as <true/> are counted with an
                // empty value, so the pairing stays aligned.
                var values = trackDict.Elements().Where(e => e.Name != "key").ToList();

                for (int i = 0; i < keys.Count && i < values.Count; i++)
                {
                    var key = keys[i].Value;
                    var value = values[i].Value;

                    switch (key)
                    {
                        case "Location":
                            // Percent escapes are decoded, so "%20" becomes a space; the rest of
                            // the location text is kept as it is.
                            track.Path = Uri.UnescapeDataString(value);
                            break;
                        case "Name":
                            track.Title = value;
                            break;
                        case "Artist":
                            track.Artist = value;
                            break;
                        case "Album":
                            track.Album = value;
                            break;
                        case "Album Artist":
                            track.AlbumArtist = value;
                            break;
                        case "Genre":
                            track.Genre = value;
                            break;
                        case "Year":
                            track.Year = value;
                            break;
                        case "Track Number":
                            int.TryParse(value, out var trackNo);
                            track.TrackNo = trackNo;
                            break;
                        case "Disc Number":
                            int.TryParse(value, out var discNo);
                            track.DiscNo = discNo;
                            break;
                        case "Total Time":
                            long.TryParse(value, out var duration);
                            track.Duration = duration;
                            break;
                        case "Play Count":
                            int.TryParse(value, out var playCount);
                            track.PlayCount = playCount;
                            break;
                        case "Rating":
                            int.TryParse(value, out var rating);
                            // Integer division maps the 0–100 scale down; for example, 100 gives
                            // 5, 80 gives 4 and 50 gives 2.
                            track.Rating = rating / 20; // iTunes uses 0-100
                            break;
                    }
                }

                if (!string.IsNullOrEmpty(track.Title))
                    tracks.Add(track);
            }

            return tracks;
        }

        private List<XmlTrack> ParseGenericXml(XDocument doc)
        {
            var tracks = new List<XmlTrack>();
            
            // Try to find any element that might be a track
            var potentialTracks = doc.Descendants()
                .Where(e => e.Attributes().Any(a => 
                    a.Name.LocalName.Equals("title", StringComparison.OrdinalIgnoreCase) ||
                    a.Name.LocalName.Equals("artist", StringComparison.OrdinalIgnoreCase)));

            foreach (var el in potentialTracks)
            {
                var title = el.Attribute("title")?.Value ?? el.Attribute("Title")?.Value;
                var artist = el.Attribute("artist")?.Value ?? el.Attribute("Artist")?.Value;

                if (!string.IsNullOrEmpty(title))
                {
                    // Only the text fields are read here; numbers and Duration stay 0, and Path
                    // and AlbumArtist stay null.
                    tracks.Add(new XmlTrack
                    {
                        Title = title,
                        Artist = artist,
                        Album = el.Attribute("album")?.Value ?? el.Attribute("Album")?.Value,
                        Genre = el.Attribute("genre")?.Value ?? el.Attribute("Genre")?.Value,
                        Year = el.Attribute("year")?.Value ?? el.Attribute("Year")?.Value
                    });
                }
            }

            return tracks;
        }

        /// <summary>
        /// For each name in order, a matching child element is tried before an attribute of that
        /// name, both compared case-insensitively. Blank values are skipped and the first hit is
        /// returned trimmed; for example, with no Title but a Name child of " X ", the result is
        /// "X". Returns null when nothing matches.
        /// </summary>
        private string? GetElementValue(XElement parent, params string[] elementNames)
        {
            foreach (var name in elementNames)
            {
                var el = parent.Elements().FirstOrDefault(e => 
                    e.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (el != null && !string.IsNullOrWhiteSpace(el.Value))
                    return el.Value.Trim();
                    
                var attr = parent.Attributes().FirstOrDefault(a =>
                    a.Name.LocalName.Equals(name, StringComparison.OrdinalIgnoreCase));
                if (attr != null && !string.IsNullOrWhiteSpace(attr.Value))
                    return attr.Value.Trim();
            }
            return null;
        }

        /// <summary>
        /// Trims and lowercases both parts, so " The Band " and "Song" give "the band|song"; a null
        /// artist or title becomes an empty part.
        /// </summary>
        private static string CreateKey(string? artist, string? title)
        {
            var a = (artist ?? "").Trim().ToLowerInvariant();
            var t = (title ?? "").Trim().ToLowerInvariant();
            return $"{a}|{t}";
        }

        /// <summary>
        /// Both values are trimmed, and null counts as empty. The field is skipped when both are
        /// empty, and otherwise differs only when the values fail a case-insensitive match, so
        /// "Rock" against "rock " is not a difference.
        /// </summary>
        private void CompareField(TrackComparison comparison, string fieldName, string? xmlValue, string? dbValue)
        {
            var xml = (xmlValue ?? "").Trim();
            var db = (dbValue ?? "").Trim();

            if (string.IsNullOrEmpty(xml) && string.IsNullOrEmpty(db))
                return;

            if (!xml.Equals(db, StringComparison.OrdinalIgnoreCase))
            {
                comparison.Differences.Add(new TrackDifference
                {
                    Field = fieldName,
                    XmlValue = xml,
                    DbValue = db
                });
            }
        }

        private void LogComparison(TrackComparison comparison)
        {
            // Matching comparisons produce no output here; the caller already filters them out.
            if (comparison.OnlyInXml)
            {
                Log($"  [XML ONLY] {comparison.Key}");
            }
            else if (comparison.OnlyInDb)
            {
                Log($"  [DB ONLY] {comparison.Key}");
            }
            else if (comparison.HasDifferences)
            {
                Log($"  [DIFF] {comparison.Key}");
                foreach (var diff in comparison.Differences)
                {
                    Log($"         {diff.Field}: XML='{diff.XmlValue}' DB='{diff.DbValue}'");
                }
            }
        }

        private void Log(string message)
        {
            // The prefix goes only to NLog; LogMessage listeners get the bare message.
            Logger.Info($"[XmlDbCompare] {message}");
            LogMessage?.Invoke(this, message);
        }

        /// <summary>
        /// Save comparison report to file
        /// </summary>
        public static void SaveReport(ComparisonResult result, string filePath)
        {
            // Builds the whole report in memory and writes it in one call at the end, replacing
            // any existing file at filePath.
            var sb = new StringBuilder();
            
            sb.AppendLine("=".PadRight(80, '='));
            sb.AppendLine("XML/DATABASE COMPARISON REPORT");
            sb.AppendLine("=".PadRight(80, '='));
            sb.AppendLine();
            sb.AppendLine($"Comparison Time: {result.ComparisonTime:yyyy-MM-dd HH:mm:ss}");
            sb.AppendLine($"XML File:        {result.XmlFilePath}");
            sb.AppendLine($"Duration:        {result.Duration.TotalSeconds:F2}s");
            sb.AppendLine();
            sb.AppendLine("-".PadRight(80, '-'));
            sb.AppendLine("SUMMARY");
            sb.AppendLine("-".PadRight(80, '-'));
            sb.AppendLine($"XML Tracks:        {result.XmlTrackCount}");
            sb.AppendLine($"Database Tracks:   {result.DbTrackCount}");
            sb.AppendLine($"Matching:          {result.MatchingTracks} ({result.MatchPercentage:F1}%)");
            sb.AppendLine($"Only in XML:       {result.OnlyInXml}");
            sb.AppendLine($"Only in Database:  {result.OnlyInDb}");
            sb.AppendLine($"Field Differences: {result.DifferentFields}");
            sb.AppendLine();

            // Tracks only in XML
            if (result.OnlyInXml > 0)
            {
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine("TRACKS ONLY IN XML (not in database cache)");
                sb.AppendLine("-".PadRight(80, '-'));
                
                // Each section lists at most 50 keys in comparison order, and the counter reports
                // the rest; for example, 73 XML-only keys print 50 lines and then "... and 23
                // more".
                foreach (var comp in result.Comparisons.Where(c => c.OnlyInXml).Take(50))
                {
                    sb.AppendLine($"  {comp.Key}");
                }
                if (result.OnlyInXml > 50)
                    sb.AppendLine($"  ... and {result.OnlyInXml - 50} more");
                sb.AppendLine();
            }

            // Tracks only in DB
            if (result.OnlyInDb > 0)
            {
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine("TRACKS ONLY IN DATABASE (not in XML)");
                sb.AppendLine("-".PadRight(80, '-'));
                
                foreach (var comp in result.Comparisons.Where(c => c.OnlyInDb).Take(50))
                {
                    sb.AppendLine($"  {comp.Key}");
                }
                if (result.OnlyInDb > 50)
                    sb.AppendLine($"  ... and {result.OnlyInDb - 50} more");
                sb.AppendLine();
            }

            // Field differences
            if (result.DifferentFields > 0)
            {
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine("TRACKS WITH FIELD DIFFERENCES");
                sb.AppendLine("-".PadRight(80, '-'));
                
                // Uses the same 50-key cap, but every differing field of each listed key is
                // printed beneath it.
                foreach (var comp in result.Comparisons.Where(c => c.HasDifferences).Take(50))
                {
                    sb.AppendLine($"  {comp.Key}");
                    foreach (var diff in comp.Differences)
                    {
                        sb.AppendLine($"    {diff.Field}: XML='{diff.XmlValue}' vs DB='{diff.DbValue}'");
                    }
                }
                if (result.DifferentFields > 50)
                    sb.AppendLine($"  ... and {result.DifferentFields - 50} more");
                sb.AppendLine();
            }

            // The error section comes last, and it appears only when the run recorded an error
            // message.
            if (!string.IsNullOrEmpty(result.ErrorMessage))
            {
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine("ERROR");
                sb.AppendLine("-".PadRight(80, '-'));
                sb.AppendLine(result.ErrorMessage);
            }

            File.WriteAllText(filePath, sb.ToString());
        }
    }
}
