/*
 * Stores three per-user strings (an install id, a party nonce and a party salt) under
 * HKCU\SOFTWARE\MBXRemote and caches each one in a static field after first use. Each public
 * getter takes one shared lock, returns the cached value if it is non-empty, and otherwise calls
 * GetOrCreateValue. That method reads the registry and, on a missing, empty, non-string or
 * unreadable value, generates and stores a new one. The install id is a SHA-256 hash of machine
 * name, the fastest active network adapter's MAC and the Windows product id, formatted in GUID
 * layout. The nonce and salt are 16 random bytes in hex. Registry write failures are only logged,
 * so the generated value then lasts only for the process lifetime.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;
using NLog;

namespace callevo.Services
{
    /// <summary>
    /// Provides a stable, unique identifier for this MBXRemote installation.
    /// Generated once per installation and stored in Windows registry.
    /// Survives application restarts and updates, but unique per installation.
    /// </summary>
    public static class InstallIdService
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();
        /// <summary>
        /// One lock guards all three cached values and the regeneration path. Getters therefore
        /// never generate the same value twice concurrently, and a RegenerateNonce call cannot
        /// interleave with GetNonce.
        /// </summary>
        private static readonly object _lock = new object();
        
        // Registry location
        private const string REGISTRY_KEY_PATH = @"SOFTWARE\MBXRemote";
        /// <summary>
        /// Registry value names under REGISTRY_KEY_PATH in the current user's hive.
        /// </summary>
        private const string INSTALL_ID_VALUE = "InstallId";
        private const string NONCE_VALUE = "PartyNonce";
        private const string SALT_VALUE = "PartySalt";
        
        // Cached values
        private static string? _cachedInstallId;
        /// <summary>
        /// These fields are null until the first getter call. An empty string is treated as not
        /// cached and triggers another registry lookup.
        /// </summary>
        private static string? _cachedNonce;
        private static string? _cachedSalt;
        
        /// <summary>
        /// Gets the persistent installation ID, generating it if necessary.
        /// </summary>
        public static string GetInstallId()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedInstallId))
                    return _cachedInstallId;
                    
                // The generator is passed as a method group and is invoked only when the registry
                // holds no usable value.
                _cachedInstallId = GetOrCreateValue(INSTALL_ID_VALUE, GenerateInstallId);
                return _cachedInstallId;
            }
        }
        
        /// <summary>
        /// Gets the PartyMode nonce, generating it if necessary.
        /// </summary>
        public static string GetNonce()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedNonce))
                    return _cachedNonce;
                    
                _cachedNonce = GetOrCreateValue(NONCE_VALUE, GenerateRandomHex);
                return _cachedNonce;
            }
        }
        
        /// <summary>
        /// Gets the PartyMode salt, generating it if necessary.
        /// </summary>
        public static string GetSalt()
        {
            lock (_lock)
            {
                if (!string.IsNullOrEmpty(_cachedSalt))
                    return _cachedSalt;
                    
                _cachedSalt = GetOrCreateValue(SALT_VALUE, GenerateRandomHex);
                return _cachedSalt;
            }
        }
        
        /// <summary>
        /// Regenerates the nonce, invalidating all existing party tokens.
        /// </summary>
        public static string RegenerateNonce()
        {
            lock (_lock)
            {
                // The old value is not read. If StoreValue fails, the new nonce lives only in
                // memory, and the previously stored nonce returns after the next restart.
                var newNonce = GenerateRandomHex();
                StoreValue(NONCE_VALUE, newNonce);
                _cachedNonce = newNonce;
                Logger.Info("PartyMode nonce regenerated - all existing tokens invalidated");
                return newNonce;
            }
        }
        
        /// <summary>
        /// OpenSubKey opens the key read-only and returns null when it does not exist. A value
        /// stored with a non-string type fails the 'as string' cast and is treated as absent, so it
        /// gets overwritten.
        /// </summary>
        private static string GetOrCreateValue(string valueName, Func<string> generator)
        {
            try
            {
                // Try to read existing value
                using var key = Registry.CurrentUser.OpenSubKey(REGISTRY_KEY_PATH);
                if (key != null)
                {
                    var existingValue = key.GetValue(valueName) as string;
                    if (!string.IsNullOrEmpty(existingValue))
                    {
                        Logger.Debug("Retrieved {ValueName} from registry", valueName);
                        return existingValue;
                    }
                }
            }
            catch (Exception ex)
            {
                // A read failure is not fatal; control falls through to generating a new value and
                // attempting to store it.
                Logger.Warn(ex, "Failed to read {ValueName} from registry", valueName);
            }
            
            // Generate new value
            var newValue = generator();
            // The new value is returned even when storing it failed.
            StoreValue(valueName, newValue);
            Logger.Info("Generated new {ValueName}", valueName);
            return newValue;
        }
        
        private static void StoreValue(string valueName, string value)
        {
            try
            {
                // CreateSubKey opens the key for writing, creating it first if needed.
                using var key = Registry.CurrentUser.CreateSubKey(REGISTRY_KEY_PATH);
                key?.SetValue(valueName, value);
            }
            catch (Exception ex)
            {
                Logger.Warn(ex, "Failed to store {ValueName} in registry", valueName);
            }
        }
        
        /// <summary>
        /// The id is deterministic for a given machine name, adapter and product id. Deleting the
        /// registry value and regenerating yields the same id unless one of those inputs changed.
        /// </summary>
        private static string GenerateInstallId()
        {
            try
            {
                // Try to create a stable ID from hardware info
                var hardwareInfo = new StringBuilder();
                
                // Add machine name
                hardwareInfo.Append(Environment.MachineName);
                // Missing parts are skipped but their separators are not balanced. With no MAC and
                // no product id, the hashed text is "HOST--MBXRemote" for a machine named HOST.
                hardwareInfo.Append('-');
                
                // Add MAC address (first network adapter)
                var macAddress = GetPrimaryMacAddress();
                if (!string.IsNullOrEmpty(macAddress))
                {
                    hardwareInfo.Append(macAddress);
                    hardwareInfo.Append('-');
                }
                
                // Add Windows product ID
                var productId = GetWindowsProductId();
                if (!string.IsNullOrEmpty(productId))
                {
                    hardwareInfo.Append(productId);
                }
                
                hardwareInfo.Append("-MBXRemote");
                
                // Hash the combined info
                using var sha256 = SHA256.Create();
                // The 32-byte digest becomes 64 lowercase hex characters once the dashes are
                // removed, and FormatAsGuid uses only the first 32.
                var hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(hardwareInfo.ToString()));
                
                // Convert to GUID format for better readability
                var hexHash = BitConverter.ToString(hash).Replace("-", "").ToLower();
                
                // Format as GUID: 8-4-4-4-12
                return FormatAsGuid(hexHash);
            }
            catch (Exception ex)
            {
                // The fallback GUID is random, so a machine that reaches this path gets a
                // different id on each generation.
                Logger.Warn(ex, "Failed to generate hardware fingerprint, using random GUID");
                // Fallback to random GUID
                return Guid.NewGuid().ToString();
            }
        }
        
        private static string GenerateRandomHex()
        {
            // Sixteen bytes from the cryptographic random generator become 32 lowercase hex
            // characters.
            var bytes = new byte[16];
            RandomNumberGenerator.Fill(bytes);
            return Convert.ToHexString(bytes).ToLower();
        }
        
        /// <summary>
        /// Only adapters that are up and not loopback qualify, and the highest reported Speed wins.
        /// OrderByDescending is stable, so adapters with equal speed keep enumeration order.
        /// </summary>
        private static string? GetPrimaryMacAddress()
        {
            try
            {
                // Get the first active network interface
                var nic = System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                    .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up 
                               && nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
                    .OrderByDescending(nic => nic.Speed)
                    .FirstOrDefault();
                    
                // PhysicalAddress.ToString gives uppercase hex without separators. An adapter with
                // no address yields an empty string, which GenerateInstallId then skips.
                return nic?.GetPhysicalAddress().ToString();
            }
            catch
            {
                // Any failure enumerating adapters simply leaves the MAC out of the fingerprint.
                return null;
            }
        }
        
        private static string? GetWindowsProductId()
        {
            try
            {
                // Reads from the machine-wide hive, unlike the per-user key used for storage.
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
                return key?.GetValue("ProductId") as string;
            }
            catch
            {
                return null;
            }
        }
        
        /// <summary>
        /// The first 32 characters are split 8-4-4-4-12. Shorter input is right-padded with '0';
        /// for example "abc" becomes "abc00000-0000-0000-0000-000000000000".
        /// </summary>
        private static string FormatAsGuid(string hash)
        {
            if (hash.Length >= 32)
            {
                return $"{hash.Substring(0, 8)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}-{hash.Substring(16, 4)}-{hash.Substring(20, 12)}";
            }
            
            // Pad if needed
            hash = hash.PadRight(32, '0');
            return $"{hash.Substring(0, 8)}-{hash.Substring(8, 4)}-{hash.Substring(12, 4)}-{hash.Substring(16, 4)}-{hash.Substring(20, 12)}";
        }
        
        /// <summary>
        /// Gets diagnostic information about the current installation.
        /// </summary>
        public static string GetDiagnosticInfo()
        {
            // Substring(0, 8) requires nonce and salt of at least eight characters; generated ones
            // have 32. Each getter call may create and store its value if it does not exist yet.
            return $"InstallId: {GetInstallId()}\n" +
                   $"Nonce: {GetNonce().Substring(0, 8)}... (truncated)\n" +
                   $"Salt: {GetSalt().Substring(0, 8)}... (truncated)\n" +
                   $"Machine: {Environment.MachineName}";
        }
    }
}
