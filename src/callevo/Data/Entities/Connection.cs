using System;
using System.ComponentModel.DataAnnotations;

namespace callevo.Data.Entities
{
    /// <summary>
    /// Entity for storing Winamp Remote connection information
    /// </summary>
    public class Connection
    {
        /// <summary>
        /// Gets or sets the unique identifier for the connection
        /// </summary>
        public int Id { get; set; }
        
        /// <summary>
        /// Gets or sets the host address
        /// </summary>
        [Required]
        [MaxLength(255)]
        public string Host { get; set; } = string.Empty;
        
        /// <summary>
        /// Gets or sets the port number
        /// </summary>
        public int Port { get; set; }
        
        /// <summary>
        /// Gets or sets a friendly name for the connection
        /// </summary>
        [MaxLength(255)]
        public string? Name { get; set; }
        
        /// <summary>
        /// Gets or sets whether this is the default connection
        /// </summary>
        public bool IsDefault { get; set; }
        
        /// <summary>
        /// Gets or sets the last time this connection was used
        /// </summary>
        public DateTime LastUsed { get; set; }
        
        /// <summary>
        /// Gets or sets the date this connection was created
        /// </summary>
        public DateTime Created { get; set; }
        
        /// <summary>
        /// Gets or sets the date this connection was last modified
        /// </summary>
        public DateTime Modified { get; set; }
        
        /// <summary>
        /// Initializes a new instance of the Connection class
        /// </summary>
        public Connection()
        {
            // One clock read shared by all three fields, so a new connection starts with Created,
            // Modified and LastUsed exactly equal.
            var now = DateTime.UtcNow;
            Created = now;
            Modified = now;
            LastUsed = now;
        }
        
        /// <summary>
        /// Updates the last used timestamp
        /// </summary>
        public void UpdateLastUsed()
        {
            // Using a connection also counts as a modification. The two clock reads are separate,
            // so LastUsed and Modified can differ by a few ticks.
            LastUsed = DateTime.UtcNow;
            Modified = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Marks this connection as the default
        /// </summary>
        public void SetAsDefault()
        {
            // Only this instance changes; IsDefault on other Connection rows is left as it is by
            // this method.
            IsDefault = true;
            Modified = DateTime.UtcNow;
        }
        
        /// <summary>
        /// Returns a string representation of this connection
        /// </summary>
        /// <returns>A string in the format "Name" or "Host:Port" if Name is null</returns>
        public override string ToString()
        {
            // Null or empty Name falls back to the endpoint: Host "media-pc" with Port 3000 gives
            // "media-pc:3000".
            return string.IsNullOrEmpty(Name) ? $"{Host}:{Port}" : Name;
        }
    }
}
