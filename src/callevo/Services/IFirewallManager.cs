namespace callevo.Services;

/// <summary>
/// Manages Windows Firewall rules for MBX Remote
/// </summary>
public interface IFirewallManager
{
    /// <summary>
    /// Checks if firewall is enabled on the system
    /// </summary>
    bool IsFirewallEnabled();

    /// <summary>
    /// Checks if MBX Remote firewall rules already exist
    /// </summary>
    bool CheckFirewallRules();

    /// <summary>
    /// Adds firewall rules to allow MBX Remote network communication
    /// </summary>
    /// <returns>True if rules were added successfully, false if user cancelled or error occurred</returns>
    bool AddFirewallRules();

    /// <summary>
    /// Adds firewall rules to allow MBX Remote and Party Mode network communication
    /// </summary>
    /// <param name="partyModePort">The Party Mode server port</param>
    /// <returns>True if rules were added successfully, false if user cancelled or error occurred</returns>
    bool AddFirewallRules(int partyModePort);

    /// <summary>
    /// Removes MBX Remote firewall rules
    /// </summary>
    void RemoveFirewallRules();

    /// <summary>
    /// Removes MBX Remote and Party Mode firewall rules
    /// </summary>
    /// <param name="partyModePort">The Party Mode server port</param>
    void RemoveFirewallRules(int partyModePort);

    /// <summary>
    /// Checks if application is running as administrator
    /// </summary>
    bool IsRunningAsAdministrator();

    /// <summary>
    /// Opens Windows Firewall settings
    /// </summary>
    void OpenWindowsFirewallSettings();
}
