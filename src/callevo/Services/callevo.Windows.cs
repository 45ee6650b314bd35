/*
 * Reads and edits the player's settings file to detect, describe, add and remove the fixed set of
 * global hotkeys listed in AriaHotkeys. FindSettingsFile walks candidate paths in order and
 * returns the first that exists; callers then pass that path to the check, read, add and remove
 * methods, which treat the file as plain text and use Contains checks and regular expressions
 * rather than an XML parser. Key codes carry modifier flags above the low 16 bits, which
 * DecodeKeyCode and GetHotkeyDescription turn into text such as Ctrl+Alt+A. Add and Remove can
 * save a timestamped copy before writing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;

namespace callevo.Services
{
    public static class MusicBeeSettingsHelper
    {
        /// <summary>
        /// Equals 0x60000, the Ctrl flag 0x20000 plus the Alt flag 0x40000 that DecodeKeyCode
        /// tests.
        /// </summary>
        private const int CtrlAltModifier = 393216;

        /// <summary>
        /// Each key code is the modifier plus the character's code, so Tab1 is 393216 + 65 =
        /// 393281; the command string is also what every search and regex below matches on.
        /// </summary>
        public static readonly Dictionary<string, (int keyCode, string command)> AriaHotkeys = new Dictionary<string, (int, string)>
        {
            { "Tab1", (CtrlAltModifier + 'A', "GeneralGotoTab1") },
            { "Tab2", (CtrlAltModifier + 'S', "GeneralGotoTab2") },
            { "Tab3", (CtrlAltModifier + 'D', "GeneralGotoTab3") },
            { "Tab4", (CtrlAltModifier + 'F', "GeneralGotoTab4") },
            { "Tab5", (CtrlAltModifier + 'G', "GeneralGotoTab5") },
            { "Tab6", (CtrlAltModifier + 'H', "GeneralGotoTab6") },
            { "Tab7", (CtrlAltModifier + 'J', "GeneralGotoTab7") },
            { "Tab8", (CtrlAltModifier + 'K', "GeneralGotoTab8") },
            { "Tab9", (CtrlAltModifier + 'L', "GeneralGotoTab9") },
            { "VisualiserToggle", (CtrlAltModifier + 'V', "ViewToggleVisualiser") }
        };

        /// <summary>
        /// The order sets priority, since FindSettingsFile takes the first path that exists; paths
        /// are built lazily as the caller iterates.
        /// </summary>
        public static IEnumerable<string> GetPossibleSettingsPaths()
        {
            // OneDrive path (user-specific)
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "OneDrive", "Apps", "MB", "AppData", "MusicBee3Settings.ini");

            // Standard Windows paths
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "MusicBee", "MusicBee3Settings.ini");

            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "MusicBee", "MusicBee3Settings.ini");

            // Program files path
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "MusicBee", "AppData", "MusicBee3Settings.ini");

            // Alternative program files path
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), "MusicBee", "AppData", "MusicBee3Settings.ini");
        }

        /// <summary>
        /// Returns null when no candidate exists.
        /// </summary>
        public static string? FindSettingsFile()
        {
            foreach (var path in GetPossibleSettingsPaths())
            {
                if (File.Exists(path))
                {
                    return path;
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an entry for every AriaHotkeys name, false unless both the command tag and the
        /// expected key tag appear somewhere in the file; they need not sit in the same pair, and a
        /// read failure leaves everything false.
        /// </summary>
        public static Dictionary<string, bool> CheckAriaHotkeys(string settingsPath)
        {
            var result = new Dictionary<string, bool>();

            // Initialize all to false
            foreach (var key in AriaHotkeys.Keys)
            {
                result[key] = false;
            }

            if (!File.Exists(settingsPath))
            {
                return result;
            }

            try
            {
                var content = File.ReadAllText(settingsPath);

                // Check each aria hotkey
                foreach (var (name, (keyCode, command)) in AriaHotkeys)
                {
                    // Look for the command in any hotkey
                    if (content.Contains($"<Command>{command}</Command>"))
                    {
                        // Check if it has the right key combination (approximate check)
                        if (content.Contains($"<Key>{keyCode}</Key>"))
                        {
                            result[name] = true;
                        }
                    }
                }
            }
            catch
            {
                // If we can't read the file, assume no hotkeys
            }

            return result;
        }

        // Extract actual hotkey combinations from settings file
        public static Dictionary<string, (bool configured, string value)> GetActualHotkeys(string settingsPath)
        {
            // Each name starts as unconfigured with its default Ctrl+Alt description, so a missing
            // file or a command that is not found still yields text to show.
            var result = new Dictionary<string, (bool, string)>();

            // Initialize all to false with default descriptions
            foreach (var name in AriaHotkeys.Keys)
            {
                result[name] = (false, GetHotkeyDescription(name));
            }

            if (!File.Exists(settingsPath))
            {
                return result;
            }

            try
            {
                var content = File.ReadAllText(settingsPath);

                // Check each aria hotkey and extract actual key
                foreach (var (name, (expectedKeyCode, command)) in AriaHotkeys)
                {
                    // Look for the command to find which KeyCommandPair it belongs to
                    var pattern = $@"<KeyCommandPair>\s*<Key>(\d+)</Key>\s*<Command>{command}</Command>";
                    // Requires Key directly before Command inside the pair, separated only by
                    // whitespace; Singleline lets that whitespace span line breaks. The first
                    // match wins, and the key it reports may differ from the expected one.
                    var match = System.Text.RegularExpressions.Regex.Match(content, pattern, System.Text.RegularExpressions.RegexOptions.Singleline);

                    if (match.Success && int.TryParse(match.Groups[1].Value, out var actualKeyCode))
                    {
                        // Decode the actual key combination
                        var actualKeyDesc = DecodeKeyCode(actualKeyCode);
                        result[name] = (true, actualKeyDesc);
                    }
                }
            }
            catch
            {
                // If we can't read the file, assume no hotkeys
            }

            return result;
        }

        /// <summary>
        /// Throws if the file is missing or has no closing HotKeys tag, and otherwise returns the
        /// number of pairs added. A command that already appears anywhere in the file is skipped
        /// whatever key it uses, so a second run adds nothing. The backup is made before the
        /// content is checked, even when nothing ends up added.
        /// </summary>
        public static int AddAriaHotkeys(string settingsPath, bool createBackup = true)
        {
            if (!File.Exists(settingsPath))
            {
                throw new FileNotFoundException("MusicBee settings file not found", settingsPath);
            }

            // Create backup
            if (createBackup)
            {
                var backupPath = settingsPath + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                File.Copy(settingsPath, backupPath);
            }

            var content = File.ReadAllText(settingsPath);
            var addedCount = 0;

            // Find the HotKeys section
            var hotkeysEndIndex = content.IndexOf("</HotKeys>");
            if (hotkeysEndIndex < 0)
            {
                throw new InvalidOperationException("Could not find <HotKeys> section in settings file");
            }

            // Build new hotkey entries
            var newEntries = new System.Text.StringBuilder();
            foreach (var (name, (keyCode, command)) in AriaHotkeys)
            {
                // Check if this command already exists
                if (!content.Contains($"<Command>{command}</Command>"))
                {
                    newEntries.AppendLine(" <KeyCommandPair>");
                    newEntries.AppendLine($"  <Key>{keyCode}</Key>");
                    newEntries.AppendLine($"  <Command>{command}</Command>");
                    newEntries.AppendLine("  <IsGlobal>true</IsGlobal>");
                    newEntries.AppendLine(" </KeyCommandPair>");
                    addedCount++;
                }
            }

            if (addedCount > 0)
            {
                // Insert new entries before </HotKeys>
                var updatedContent = content.Insert(hotkeysEndIndex, newEntries.ToString());
                // The file is rewritten only when at least one pair was added, with the new pairs
                // placed before the first closing HotKeys tag.
                File.WriteAllText(settingsPath, updatedContent);
            }

            return addedCount;
        }

        /// <summary>
        /// Unlike AddAriaHotkeys, a missing file returns 0 instead of throwing.
        /// </summary>
        public static int RemoveAriaHotkeys(string settingsPath, bool createBackup = true)
        {
            if (!File.Exists(settingsPath))
            {
                return 0;
            }

            // Create backup
            if (createBackup)
            {
                var backupPath = settingsPath + $".backup_{DateTime.Now:yyyyMMdd_HHmmss}";
                File.Copy(settingsPath, backupPath);
            }

            var content = File.ReadAllText(settingsPath);
            var removedCount = 0;

            foreach (var (name, (keyCode, command)) in AriaHotkeys)
            {
                // Pattern to match the entire KeyCommandPair element
                var pattern = @"\s*<KeyCommandPair>\s*<Key>\d+</Key>\s*<Command>" + command + @"</Command>\s*<IsGlobal>\w+</IsGlobal>\s*</KeyCommandPair>";
                // The leading \s* also removes the indentation and line break before each pair, so
                // no blank lines are left behind. A pair matches only when an IsGlobal element
                // follows its Command.
                var regex = new System.Text.RegularExpressions.Regex(pattern, System.Text.RegularExpressions.RegexOptions.Singleline);

                if (regex.IsMatch(content))
                {
                    content = regex.Replace(content, "");
                    // Replace removes every matching pair for this command, but the count rises
                    // once per command, so duplicate pairs still count as one.
                    removedCount++;
                }
            }

            if (removedCount > 0)
            {
                File.WriteAllText(settingsPath, content);
            }

            return removedCount;
        }

        /// <summary>
        /// Returns the name unchanged when it is not in AriaHotkeys; otherwise subtracts the
        /// Ctrl+Alt modifier and shows the key that remains.
        /// </summary>
        public static string GetHotkeyDescription(string name)
        {
            if (!AriaHotkeys.TryGetValue(name, out var hotkey))
                return name;

            // Decode the key code
            var keyCode = hotkey.keyCode - CtrlAltModifier; // Remove modifiers
            // Only 186 gets special text; other codes are cast to a character, which works for the
            // letter keys in AriaHotkeys, so 'V' gives Ctrl+Alt+V.
            var keyName = keyCode == 186 ? ";" : ((char)keyCode).ToString();

            return $"Ctrl+Alt+{keyName}";
        }

        /// <summary>
        /// Lists modifiers in the fixed order Ctrl, Alt, Shift and joins them with the key name by
        /// '+'. For example, 393281 has bits 0x20000 and 0x40000 set and low bits 65, giving
        /// Ctrl+Alt+A; low bits 0x70 give F1, and an unlisted code such as 0x20 appears as 0x20.
        /// </summary>
        public static string DecodeKeyCode(int keyCode)
        {
            var modifiers = new List<string>();

            // Check modifiers
            if ((keyCode & (0x20000)) != 0) modifiers.Add("Ctrl");
            if ((keyCode & (0x40000)) != 0) modifiers.Add("Alt");
            if ((keyCode & (0x10000)) != 0) modifiers.Add("Shift");

            // Extract key code (remove modifier bits)
            var key = keyCode & 0xFFFF;

            // Convert to readable format
            var keyName = key switch
            {
                >= 65 and <= 90 => ((char)key).ToString(), // A-Z
                >= 48 and <= 57 => ((char)key).ToString(), // 0-9
                >= 0x70 and <= 0x7B => $"F{key - 0x6F}",   // F1-F12
                186 => ";",
                187 => "=",
                188 => ",",
                189 => "-",
                190 => ".",
                191 => "/",
                192 => "`",
                219 => "[",
                220 => "\\",
                221 => "]",
                222 => "'",
                _ => $"0x{key:X2}"
            };

            modifiers.Add(keyName);
            return string.Join("+", modifiers);
        }
    }
}
