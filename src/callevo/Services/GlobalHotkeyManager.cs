/*
 * Binds keyboard shortcuts system-wide through the Win32 RegisterHotKey API and turns each press
 * into a RemoteController call or a HotkeyPressed event. Initialize stores the target window
 * handle and loads two id ranges from AppSettings: standard bindings under 1000, from saved
 * bindings or built-in defaults, and initiator-action bindings from 1000 up, parsed from text such
 * as "Ctrl+Shift+A". _registeredHotkeys maps each id to its binding and is what ProcessHotkey
 * looks up when a hotkey id arrives. ProcessHotkey raises the event synchronously, then runs the
 * matching controller action on the thread pool without waiting for it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;
using RemoteViewer;
using callevo.Models;
using NLog;

namespace callevo.Services
{
    /// <summary>
    /// Serwis globalnych skrótów klawiszowych
    /// </summary>
    public class GlobalHotkeyManager : IGlobalHotkeyManager, IDisposable
    {
        private const int WM_HOTKEY = 0x0312;
        
        /// <summary>
        /// Keyed by the same id passed to RegisterHotKey. Ids below 1000 are standard bindings and
        /// ids from 1000 up are initiator actions, which lets each load clear only its own range.
        /// </summary>
        private readonly Dictionary<int, HotkeyBinding> _registeredHotkeys;
        private readonly RemoteController _controller;
        private readonly AppSettings _appSettings;
        /// <summary>
        /// Stays IntPtr.Zero until Initialize is called. Every register and unregister call uses
        /// it, so the ids are tied to this one window.
        /// </summary>
        private IntPtr _windowHandle;
        private bool _disposed = false;

        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        #region Win32 API

        [DllImport("user32.dll")]
        private static extern bool RegisterHotKey(IntPtr hWnd, int id, uint fsModifiers, uint vk);

        [DllImport("user32.dll")]
        private static extern bool UnregisterHotKey(IntPtr hWnd, int id);

        [DllImport("kernel32.dll")]
        private static extern uint GetCurrentThreadId();

        [DllImport("user32.dll", EntryPoint = "GetActiveWindow")]
        private static extern IntPtr GetActiveWindow();

        #endregion

        /// <summary>
        /// Raised for every enabled binding that ProcessHotkey finds, including ShowHide and
        /// ToggleHeart, which get no controller call.
        /// </summary>
        public event EventHandler<HotkeyEventArgs> HotkeyPressed;

        public GlobalHotkeyManager(RemoteController controller, AppSettings appSettings)
        {
            _controller = controller;
            _appSettings = appSettings;
            _registeredHotkeys = new Dictionary<int, HotkeyBinding>();
        }

        /// <summary>
        /// Inicjalizuje managera hotkeyów z handle okna
        /// </summary>
        public void Initialize(IntPtr windowHandle)
        {
            // The handle must be set before loading, because the load registers each binding
            // against it. Calling Initialize again reloads both ranges, and each load first
            // releases its own earlier ids.
            _windowHandle = windowHandle;
            LoadDefaultHotkeys();
        }

        /// <summary>
        /// Zarejestruj nowy skrót klawiszowy
        /// </summary>
        public bool RegisterHotkey(int hotkeyId, ModifierKeys modifiers, Keys key)
        {
            try
            {
                if (_registeredHotkeys.ContainsKey(hotkeyId))
                {
                    // The loaders store the binding in the dictionary before calling this method,
                    // so this branch runs on every load. For an id the OS does not hold, the
                    // unregister call just returns false, which is ignored.
                    UnregisterHotkey(hotkeyId);
                }

                // The Keys value is passed as the virtual-key code. Plain WinForms Keys values
                // match Win32 virtual-key codes as long as no modifier flags are combined into
                // them.
                bool result = RegisterHotKey(_windowHandle, hotkeyId, (uint)modifiers, (uint)key);
                
                // Only a successful registration of an id that is already tracked updates the
                // stored binding. When the loaders call it, the values written are the same ones
                // they just stored.
                if (result && _registeredHotkeys.ContainsKey(hotkeyId))
                {
                    _registeredHotkeys[hotkeyId].Modifiers = modifiers;
                    _registeredHotkeys[hotkeyId].Key = key;
                }
                
                return result;
            }
            catch (Exception)
            {
                // Any exception from the native call, such as a failed DLL load, is reported as
                // false, the same as a rejected combination.
                return false;
            }
        }

        /// <summary>
        /// Wyrejestruj skrót klawiszowy
        /// </summary>
        public bool UnregisterHotkey(int hotkeyId)
        {
            try
            {
                return UnregisterHotKey(_windowHandle, hotkeyId);
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Wyrejestruj wszystkie skróty
        /// </summary>
        public void UnregisterAllHotkeys()
        {
            // This releases the OS registrations but leaves the entries in _registeredHotkeys, so
            // ProcessHotkey can still find them.
            foreach (var hotkeyId in _registeredHotkeys.Keys.ToList())
            {
                UnregisterHotkey(hotkeyId);
            }
        }

        /// <summary>
        /// Załaduj domyślne skróty
        /// </summary>
        public void LoadDefaultHotkeys()
        {
            // Nothing is registered while global hotkeys are turned off in Settings.
            if (!_appSettings.EnableGlobalHotkeys)
                return;

            // Standard ids start at 1 (one per default or enabled saved binding) and initiator ids
            // at 1000. They cannot collide as long as the standard ones stay below 1000.
            LoadStandardHotkeys();

            // Załaduj skróty dla akcji prowadzącego
            LoadInitiatorActionHotkeys();
        }

        /// <summary>
        /// Załaduj standardowe skróty klawiszowe
        /// </summary>
        private void LoadStandardHotkeys()
        {
            // A reload releases the standard ids of the previous load first.
            foreach (var hotkeyId in _registeredHotkeys.Keys.Where(id => id < 1000).ToList())
            {
                // The ToList snapshot above allows entries to be removed here without invalidating
                // the enumeration.
                UnregisterHotkey(hotkeyId);
                _registeredHotkeys.Remove(hotkeyId);
            }

            // Domyślne skróty
            var defaults = new[]
            {
                new HotkeyBinding
                {
                    // These seven defaults, all with Ctrl+Alt, are used only when
                    // AppSettings.HotkeyBindings is empty.
                    Id = 1,
                    Name = "Play/Pause",
                    Description = "Toggle play/pause",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.Space,
                    Action = HotkeyAction.PlayPause
                },
                new HotkeyBinding
                {
                    Id = 2,
                    Name = "Next Track",
                    Description = "Skip to next track",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.Right,
                    Action = HotkeyAction.Next
                },
                new HotkeyBinding
                {
                    Id = 3,
                    Name = "Previous Track",
                    Description = "Go to previous track",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.Left,
                    Action = HotkeyAction.Previous
                },
                new HotkeyBinding
                {
                    Id = 4,
                    Name = "Volume Up",
                    Description = "Increase volume",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.Up,
                    Action = HotkeyAction.VolumeUp
                },
                new HotkeyBinding
                {
                    Id = 5,
                    Name = "Volume Down",
                    Description = "Decrease volume",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.Down,
                    Action = HotkeyAction.VolumeDown
                },
                new HotkeyBinding
                {
                    Id = 6,
                    Name = "Show/Hide",
                    Description = "Toggle window visibility",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.M,
                    Action = HotkeyAction.ShowHide
                },
                new HotkeyBinding
                {
                    Id = 7,
                    Name = "Mute",
                    Description = "Toggle mute",
                    Modifiers = ModifierKeys.Alt | ModifierKeys.Control,
                    Key = Keys.D0,
                    Action = HotkeyAction.Mute
                }
            };

            // The saved bindings (Settings -> Hotkeys -> Customize) replace the defaults when any
            // are saved; only the enabled ones are registered.
            var hotkeys = _appSettings.HotkeyBindings.Count > 0
                ? _appSettings.HotkeyBindings.Where(h => h.IsEnabled).Select((h, i) => new HotkeyBinding
                {
                    Id = i + 1,
                    Name = h.Name,
                    Description = h.Description,
                    Modifiers = h.GetModifiers(),
                    Key = h.Key,
                    Action = h.Action
                }).ToArray()
                : defaults;

            // Załaduj domyślne skróty klawiszowe
            foreach (var hotkey in hotkeys)
            {
                // The entry is stored even if the OS later rejects the combination, for example
                // when another program already holds it. ProcessHotkey would still find it by id.
                // Saved bindings are numbered by position among the enabled ones, so three saved
                // bindings with the second one disabled get ids 1 and 2.
                _registeredHotkeys[hotkey.Id] = hotkey;
                RegisterHotkey(hotkey.Id, hotkey.Modifiers, hotkey.Key);
            }
        }

        /// <summary>
        /// Załaduj skróty klawiszowe dla akcji prowadzącego
        /// </summary>
        private void LoadInitiatorActionHotkeys()
        {
            // Frees the ids from the previous initiator load, from 1000 up, before they are
            // numbered again. The ToList snapshot allows the removal.
            foreach (var oldId in _registeredHotkeys.Keys.Where(id => id >= 1000).ToList())
            {
                UnregisterHotkey(oldId);
                _registeredHotkeys.Remove(oldId);
            }

            // If InitiatorActions is null, the lifted comparison null > 0 is false, so the block
            // is skipped.
            if (_appSettings.InitiatorActions?.Count > 0)
            {
                // The counter restarts on every load. Entries from an earlier load are released
                // and removed above, so no old id stays in the dictionary.
                int nextId = 1000; // Start ID for initiator actions

                // Only actions that are enabled, marked global and have non-blank hotkey text get
                // a binding.
                foreach (var action in _appSettings.InitiatorActions.Where(a => 
                    a.IsEnabled && a.IsGlobal && !string.IsNullOrWhiteSpace(a.Hotkey)))
                {
                    // A failure on one action is swallowed so the remaining actions still load.
                    try
                    {
                        // Parsuj skrót klawiszowy z formatu "Ctrl+Shift+A"
                        var (modifiers, key) = ParseHotkeyString(action.Hotkey);
                        
                        // Text with no key part, such as "Ctrl+Shift", gives Keys.None. The action
                        // is then skipped without using up an id.
                        if (key != Keys.None)
                        {
                            // CustomData carries the action script that ProcessHotkey later sends
                            // to the controller for this binding.
                            var hotkeyBinding = new HotkeyBinding
                            {
                                Id = nextId++,
                                Name = action.Name,
                                Description = action.Description ?? $"Initiator: {action.ActionScript}",
                                Modifiers = modifiers,
                                Key = key,
                                Action = HotkeyAction.Custom,
                                IsEnabled = true,
                                CustomData = action.ActionScript // Store initiator action script
                            };

                            _registeredHotkeys[hotkeyBinding.Id] = hotkeyBinding;
                            RegisterHotkey(hotkeyBinding.Id, hotkeyBinding.Modifiers, hotkeyBinding.Key);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Parsuj skrót klawiszowy z formatu "Ctrl+Alt+Space"
        /// </summary>
        private (ModifierKeys modifiers, Keys key) ParseHotkeyString(string hotkey)
        {
            var modifiers = ModifierKeys.None;
            var key = Keys.None;

            if (string.IsNullOrWhiteSpace(hotkey))
                return (modifiers, key);

            // "Ctrl+Shift+a" becomes "CTRL SHIFT A" and then the parts CTRL, SHIFT and A, which
            // gives Control|Shift with Keys.A. Repeated or trailing plus signs leave empty
            // entries, which are dropped.
            var parts = hotkey.ToUpper().Replace("+", " ").Split(' ', StringSplitOptions.RemoveEmptyEntries);
            
            foreach (var part in parts)
            {
                switch (part)
                {
                    case "CTRL":
                    case "CONTROL":
                        modifiers |= ModifierKeys.Control;
                        break;
                    case "ALT":
                        modifiers |= ModifierKeys.Alt;
                        break;
                    case "SHIFT":
                        modifiers |= ModifierKeys.Shift;
                        break;
                    case "WIN":
                    case "WINDOWS":
                        modifiers |= ModifierKeys.Win;
                        break;
                    default:
                        // Try to parse as Keys
                        if (part.Length == 1 && part[0] >= '0' && part[0] <= '9')
                        {
                            // Keys.D0 through Keys.D9 are consecutive, so "5" gives D0 + 5, which
                            // is Keys.D5.
                            key = Keys.D0 + (part[0] - '0');
                        }
                        else if (Enum.TryParse<Keys>(part, true, out var parsedKey))
                        {
                            // The last part that parses as a key wins, so "Ctrl+A+B" gives B.
                            // Single digits map to the digit keys. Other numeric parts parse as
                            // raw values, so "65" gives Keys.A.
                            key = parsedKey;
                        }
                        // A part that matches neither a modifier nor a Keys name is ignored, so
                        // "Ctrl+Foo" returns Control with Keys.None.
                        break;
                }
            }

            return (modifiers, key);
        }

        /// <summary>
        /// Zapisz skróty do ustawień
        /// </summary>
        public async void SaveHotkeys()
        {
            // Any failure while saving is swallowed, so the caller gets no sign that the save did
            // not happen.
            try
            {
                // Zapisz do AppSettings jeśli trzeba
                _appSettings.Save();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Pobierz skróty zarejestrowane
        /// </summary>
        public Dictionary<int, HotkeyBinding> GetRegisteredHotkeys()
        {
            // The dictionary is a new copy, but the HotkeyBinding objects in it are shared with
            // the manager, so changes to them affect processing.
            return new Dictionary<int, HotkeyBinding>(_registeredHotkeys);
        }

        /// <summary>
        /// Przetworzenie zdarzenia skrótu klawiszowego
        /// </summary>
        public bool ProcessHotkey(int hotkeyId)
        {
            // hotkeyId is the id sent with the hotkey message. Unknown ids and bindings whose
            // IsEnabled is false are rejected before any event or action.
            if (!_registeredHotkeys.TryGetValue(hotkeyId, out var binding) || !binding.IsEnabled)
            {
                Logger.Debug($"Hotkey {hotkeyId} not found or disabled");
                return false;
            }

            // HotkeyPressed subscribers run synchronously on the calling thread, and they finish
            // before the controller action is queued.
            Logger.Info($"Processing hotkey: {binding.Name} (Action: {binding.Action})");
            
            // Trigger event
            HotkeyPressed?.Invoke(this, new HotkeyEventArgs 
            { 
                HotkeyId = hotkeyId, 
                Binding = binding 
            });

            // Wykonaj akcję
            Task.Run(async () =>
            {
                // The action runs on the thread pool and nothing waits for it. A controller
                // exception is logged here and never reaches the caller.
                try
                {
                    switch (binding.Action)
                    {
                        case HotkeyAction.PlayPause:
                            await _controller.PlayPauseAsync();
                            break;
                        case HotkeyAction.Next:
                            await _controller.NextAsync();
                            break;
                        case HotkeyAction.Previous:
                            await _controller.PreviousAsync();
                            break;
                        case HotkeyAction.Stop:
                            await _controller.StopAsync();
                            break;
                        case HotkeyAction.VolumeUp:
                            // Each press changes the volume by a fixed step of 5, in whatever unit
                            // the controller uses.
                            await _controller.VolumeUpAsync(5);
                            break;
                        case HotkeyAction.VolumeDown:
                            await _controller.VolumeDownAsync(5);
                            break;
                        case HotkeyAction.Mute:
                            await _controller.ToggleMuteAsync();
                            break;
                        case HotkeyAction.ToggleShuffle:
                            await _controller.ToggleShuffleAsync();
                            break;
                        case HotkeyAction.ToggleRepeat:
                            await _controller.ToggleRepeatAsync();
                            break;
                        case HotkeyAction.Custom:
                            // Wykonaj custom akcję prowadzącego
                            if (!string.IsNullOrWhiteSpace(binding.CustomData))
                            {
                                // A binding with blank CustomData does nothing, and no error is
                                // logged.
                                await _controller.SendInitiatorActionAsync(binding.CustomData);
                            }
                            break;
                        // These actions, and any other value not listed, make no controller call.
                        // The HotkeyPressed event is their only effect here.
                        case HotkeyAction.ShowHide:
                        case HotkeyAction.ToggleHeart:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, $"Error executing hotkey action: {binding.Action}, Name: {binding.Name}");
                }
            });

            // True only means that the binding was found and the action was queued. It does not
            // mean that the controller call succeeded.
            return true;
        }

        /// <summary>
        /// Zwolnienie zasobów
        /// </summary>
        public void Dispose()
        {
            // The flag makes a second Dispose a no-op, so the OS registrations are not released
            // twice.
            if (!_disposed)
            {
                UnregisterAllHotkeys();
                _disposed = true;
            }
        }
    }
}
