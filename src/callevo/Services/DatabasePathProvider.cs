using System;
using System.IO;

namespace callevo.Services
{
    /// <summary>
    /// Provides a shared database path in the user's application data folder.
    /// </summary>
    public static class DatabasePathProvider
    {
        private const string FolderName = "MusicBeeRemote";
        private const string FileName = "musicbee.db";

        /// <summary>
        /// Returns the folder where app data should be stored (AppData\Roaming\MusicBeeRemote)
        /// </summary>
        public static string GetDatabaseDirectory()
        {
            // ApplicationData is the per-user roaming folder.
            var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
            var dir = Path.Combine(appData, FolderName);
            // Creating an existing folder does nothing, so callers can open the database file
            // without checking first.
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Returns the full path to musicbee.db
        /// </summary>
        public static string GetDatabasePath()
        {
            return Path.Combine(GetDatabaseDirectory(), FileName);
        }
    }
}
