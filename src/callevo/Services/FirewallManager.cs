using System.ComponentModel;
using System.Diagnostics;
using System.Security.Principal;
using NLog;

namespace callevo.Services;

/// <summary>
/// Windows Firewall rules for the player connection (UDP 5900 discovery, TCP 3000-3010) and the
/// PartyMode port, managed through "netsh advfirewall". Queries run unelevated; changes are written
/// to a netsh script that runs elevated through UAC when the app itself is not elevated, as
/// PartyModeHost does with its firewall helper.
/// </summary>
public class FirewallManager : IFirewallManager
{
    private static readonly Logger _logger = LogManager.GetCurrentClassLogger();

    private const string DiscoveryRule = "CALLEVO Discovery (UDP 5900)";
    private const string ConnectionRule = "CALLEVO Remote (TCP 3000-3010)";

    /// <summary>
    /// True when any profile (domain, private, public) reports "State ON".
    /// </summary>
    public bool IsFirewallEnabled()
    {
        var (exitCode, output) = RunNetsh("advfirewall show allprofiles state");
        return exitCode == 0 && output.Split('\n')
            .Select(line => line.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries))
            .Any(parts => parts.Length == 2 && parts[0] == "State" && parts[1].Equals("ON", StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// True when both connection rules exist; the PartyMode rule depends on a port not known here.
    /// </summary>
    public bool CheckFirewallRules()
    {
        return RuleExists(DiscoveryRule) && RuleExists(ConnectionRule);
    }

    public bool AddFirewallRules() => AddRules(GetRules(null));

    public bool AddFirewallRules(int partyModePort) => AddRules(GetRules(partyModePort));

    public void RemoveFirewallRules() => RemoveRules(GetRules(null));

    public void RemoveFirewallRules(int partyModePort) => RemoveRules(GetRules(partyModePort));

    public bool IsRunningAsAdministrator()
    {
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception ex)
        {
            _logger.Warn(ex, "Could not determine administrator status");
            return false;
        }
    }

    /// <summary>
    /// Opens the Windows Defender Firewall control panel. Exceptions reach the caller.
    /// </summary>
    public void OpenWindowsFirewallSettings()
    {
        Process.Start(new ProcessStartInfo("control.exe", "firewall.cpl") { UseShellExecute = true });
    }

    /// <summary>
    /// Rule name and netsh "add rule" options; a PartyMode port inside 3000-3010 needs no rule of its own.
    /// </summary>
    private static List<(string Name, string Options)> GetRules(int? partyModePort)
    {
        var rules = new List<(string Name, string Options)>
        {
            (DiscoveryRule, "dir=in action=allow protocol=UDP localport=5900"),
            (ConnectionRule, "dir=in action=allow protocol=TCP localport=3000-3010")
        };
        if (partyModePort is int port && port > 0 && (port < 3000 || port > 3010))
        {
            rules.Add(($"CALLEVO PartyMode (TCP {port})", $"dir=in action=allow protocol=TCP localport={port}"));
        }
        return rules;
    }

    private bool AddRules(List<(string Name, string Options)> rules)
    {
        // Rules that already exist are skipped, so repeated adds leave no duplicates.
        var commands = rules.Where(r => !RuleExists(r.Name))
            .Select(r => $"advfirewall firewall add rule name=\"{r.Name}\" {r.Options}")
            .ToList();
        return commands.Count == 0 || RunScript(commands);
    }

    private void RemoveRules(List<(string Name, string Options)> rules)
    {
        var commands = rules.Where(r => RuleExists(r.Name))
            .Select(r => $"advfirewall firewall delete rule name=\"{r.Name}\"")
            .ToList();
        if (commands.Count > 0 && !RunScript(commands))
        {
            _logger.Warn("Removing firewall rules did not complete");
        }
    }

    private static bool RuleExists(string name)
    {
        return RunNetsh($"advfirewall firewall show rule name=\"{name}\"").ExitCode == 0;
    }

    private static (int ExitCode, string Output) RunNetsh(string arguments)
    {
        var startInfo = new ProcessStartInfo("netsh", arguments)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            CreateNoWindow = true
        };
        using var process = Process.Start(startInfo)!;
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output);
    }

    /// <summary>
    /// Runs the commands as one "netsh -f" script, so a non-elevated app asks for elevation once.
    /// Returns false when UAC is declined or netsh reports a failure.
    /// </summary>
    private bool RunScript(List<string> commands)
    {
        var scriptPath = Path.Combine(Path.GetTempPath(), $"callevo-firewall-{Guid.NewGuid():N}.txt");
        try
        {
            File.WriteAllLines(scriptPath, commands);
            var elevate = !IsRunningAsAdministrator();
            // An elevated start needs the shell, which cannot redirect output.
            var startInfo = new ProcessStartInfo("netsh", $"-f \"{scriptPath}\"")
            {
                UseShellExecute = elevate,
                RedirectStandardOutput = !elevate,
                CreateNoWindow = true
            };
            if (elevate)
            {
                startInfo.Verb = "runas";
            }

            using var process = Process.Start(startInfo);
            if (process == null)
            {
                return false;
            }
            var output = elevate ? "" : process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            _logger.Info($"netsh script ({commands.Count} commands, elevated={elevate}) exited with {process.ExitCode}: {output.Trim()}");
            return process.ExitCode == 0;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            _logger.Warn("User cancelled firewall change (UAC prompt declined)");
            return false;
        }
        catch (Exception ex)
        {
            _logger.Error(ex, "Failed to change firewall rules");
            return false;
        }
        finally
        {
            try { File.Delete(scriptPath); } catch { }
        }
    }
}
