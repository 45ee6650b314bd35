using callevo.Data.Entities;
using callevo.Services;

namespace callevo.Services;

/// <summary>
/// Service for managing automatic connection to MusicBee Remote
/// </summary>
public interface IAutoConnectionService : IDisposable
{
    /// <summary>
    /// Event raised when connection status changes
    /// </summary>
    event EventHandler<AutoConnectionEventArgs> AutoConnectionStatusChanged;
    
    /// <summary>
    /// Whether auto-connect is enabled
    /// </summary>
    bool IsAutoConnectEnabled { get; set; }
    
    /// <summary>
    /// Whether the service is currently active
    /// </summary>
    bool IsEnabled { get; }
    
    /// <summary>
    /// Delay in seconds before attempting auto-connect on startup
    /// </summary>
    int AutoConnectDelaySeconds { get; set; }
    
    /// <summary>
    /// Maximum number of connection attempts before giving up
    /// </summary>
    int MaxRetryAttempts { get; set; }
    
    /// <summary>
    /// Initialize the auto-connection service
    /// </summary>
    Task InitializeAsync();
    
    /// <summary>
    /// Start automatic connection attempts
    /// </summary>
    Task StartAutoConnectAsync();
    
    /// <summary>
    /// Stop automatic connection attempts
    /// </summary>
    Task StopAutoConnectAsync();
    
    /// <summary>
    /// Enable auto-connect functionality
    /// </summary>
    void Enable();
    
    /// <summary>
    /// Disable auto-connect functionality
    /// </summary>
    void Disable();
    
    /// <summary>
    /// Save current auto-connect settings
    /// </summary>
    void SaveSettings();
}
