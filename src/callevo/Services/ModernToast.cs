using System.Xml;
using RemoteViewer;

namespace callevo.Services;

/// <summary>
/// Event args for toast activation (button click or tap).
/// </summary>
public class ToastActivatedEventArgs : EventArgs {
    /// <summary>
    /// Gets the arguments associated with the toast activation.
    /// </summary>
    public string Arguments { get; }

    /// <summary>
    /// Gets the timestamp of activation.
    /// </summary>
    public DateTime Timestamp { get; }

    public ToastActivatedEventArgs(string arguments) {
        Arguments = arguments;
        Timestamp = DateTime.Now;
    }
}

/// <summary>
/// Event args for toast dismissal.
/// </summary>
public class ToastDismissedEventArgs : EventArgs {
    /// <summary>
    /// Gets the reason for dismissal.
    /// </summary>
    public ToastDismissalReason Reason { get; }
    
    /// <summary>
    /// Gets the timestamp of dismissal.
    /// </summary>
    public DateTime Timestamp { get; }

    public ToastDismissedEventArgs(ToastDismissalReason reason) {
        Reason = reason;
        Timestamp = DateTime.Now;
    }
}

/// <summary>
/// Represents a toast button configuration.
/// </summary>
public class ToastButton {
    /// <summary>
    /// Gets or sets the button text.
    /// </summary>
    public required string Text { get; set; }

    /// <summary>
    /// Gets or sets the button arguments (returned on activation).
    /// </summary>
    public string Arguments { get; set; } = "";
}

/// <summary>
/// Toast notification builder.
/// Builds toast XML and displays notifications as system tray balloon tips.
/// </summary>
public class ModernToast {
    private readonly string _appId;
    private bool _isAvailable;

    private string? _title;
    private string? _message;
    private string? _imagePath;
    private bool _silent;
    private string? _notificationId;
    private ToastDuration _duration;
    private List<ToastButton> _buttons = new();

    /// <summary>
    /// Initializes a new instance of the ModernToast class.
    /// </summary>
    /// <param name="appId">Application ID for identifying notifications (defaults to CALLEVO.AlraTo).</param>
    public ModernToast(string appId = "CALLEVO.AlraTo") {
        _appId = appId;
        _isAvailable = CheckToastSupport();
    }
    
    /// <summary>
    /// Gets whether toast notifications are available on this system.
    /// </summary>
    public bool IsAvailable => _isAvailable;

    /// <summary>
    /// Sets the notification title.
    /// </summary>
    /// <param name="title">The notification title.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Title(string title) {
        _title = title;
        return this;
    }

    /// <summary>
    /// Sets the notification message.
    /// </summary>
    /// <param name="message">The notification message.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Message(string message) {
        _message = message;
        return this;
    }

    /// <summary>
    /// Sets the notification image path if the local file exists.
    /// </summary>
    /// <param name="imagePath">Path to the image file.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Image(string imagePath) {
        if (File.Exists(imagePath)) {
            _imagePath = imagePath;
        }
        return this;
    }

    /// <summary>
    /// Adds a button to the notification.
    /// </summary>
    /// <param name="text">Button text.</param>
    /// <param name="arguments">Arguments returned on button activation.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Button(string text, string arguments = "") {
        _buttons.Add(new ToastButton { Text = text, Arguments = arguments });
        return this;
    }

    /// <summary>
    /// Adds multiple buttons at once, using each lower-cased text as its arguments.
    /// </summary>
    /// <param name="buttonTexts">Array of button texts.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Buttons(params string[] buttonTexts) {
        foreach (var text in buttonTexts) {
            _buttons.Add(new ToastButton { Text = text, Arguments = text.ToLower() });
        }
        return this;
    }

    /// <summary>
    /// Marks the notification as silent.
    /// </summary>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Silent() {
        _silent = true;
        return this;
    }

    /// <summary>
    /// Sets a unique identifier for the notification.
    /// Notifications with the same ID will replace each other.
    /// </summary>
    /// <param name="id">The unique notification identifier.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Id(string id) {
        _notificationId = id;
        return this;
    }

    /// <summary>
    /// Sets the notification display duration.
    /// </summary>
    /// <param name="duration">The desired display duration.</param>
    /// <returns>This ModernToast instance for fluent chaining.</returns>
    public ModernToast Duration(ToastDuration duration) {
        _duration = duration;
        return this;
    }

    /// <summary>
    /// Creates a simple informational notification.
    /// </summary>
    /// <param name="title">Notification title.</param>
    /// <param name="message">Notification message.</param>
    /// <returns>A configured ModernToast instance.</returns>
    public static ModernToast Info(string title, string message) {
        return new ModernToast()
            .Title(title)
            .Message(message);
    }

    /// <summary>
    /// Creates an interactive notification with custom buttons.
    /// </summary>
    /// <param name="title">Notification title.</param>
    /// <param name="message">Notification message.</param>
    /// <param name="buttons">Button texts.</param>
    /// <returns>A configured ModernToast instance.</returns>
    public static ModernToast Interactive(string title, string message, params string[] buttons) {
        return new ModernToast()
            .Title(title)
            .Message(message)
            .Buttons(buttons);
    }

    /// <summary>
    /// Creates the "minimized to tray" notification.
    /// </summary>
    /// <returns>A configured ModernToast instance for minimized notifications.</returns>
    public static ModernToast TrayMinimized() {
        return new ModernToast()
            .Title("🔥🪼 CALLEVO Minimized")
            .Message("CALLEVO is running in the background. Click to restore or change settings.")
            .Buttons("Restore", "Settings", "Don't Show Again")
            .Id("callevo-minimized");
    }

    /// <summary>
    /// Creates a notification for track change events.
    /// </summary>
    /// <param name="artist">Artist name.</param>
    /// <param name="title">Track title.</param>
    /// <param name="albumArtPath">Optional path to album art image.</param>
    /// <returns>A configured ModernToast instance.</returns>
    public static ModernToast TrackChanged(string artist, string title, string? albumArtPath = null) {
        var toast = new ModernToast()
            .Title("🎵 Now Playing")
            .Message($"{artist} - {title}")
            .Buttons("Show CALLEVO", "Previous", "Next")
            .Id("callevo-track-changed");

        if (!string.IsNullOrEmpty(albumArtPath)) {
            toast.Image(albumArtPath);
        }

        return toast;
    }

    /// <summary>
    /// Shows the notification asynchronously.
    /// </summary>
    /// <returns>ToastResult indicating success or failure.</returns>
    public async Task<ToastResult> ShowAsync() {
        if (!_isAvailable) {
            return ShowFallbackBalloon();
        }

        try {
            var xml = BuildToastXml();
            return await ShowToastXmlAsync(xml).ConfigureAwait(false);
        } catch {
            // Fallback to balloon tip on error
            return ShowFallbackBalloon();
        }
    }

    /// <summary>
    /// Shows the notification synchronously.
    /// </summary>
    /// <returns>ToastResult indicating success or failure.</returns>
    public ToastResult Show() {
        return ShowAsync().GetAwaiter().GetResult();
    }

    // Check if toast notifications are available
    private bool CheckToastSupport() {
        // Toast requires Windows 10+
        return Environment.OSVersion.Version.Major >= 10;
    }

    // Build the toast notification XML
    private string BuildToastXml() {
        var doc = new XmlDocument();
        
        // Create toast element
        var toast = doc.CreateElement("toast");
        if (_duration == ToastDuration.Long) {
            toast.SetAttribute("duration", "long");
        }
        doc.AppendChild(toast);

        // Create visual element
        var visual = doc.CreateElement("visual");
        toast.AppendChild(visual);

        // Create binding
        var binding = doc.CreateElement("binding");
        binding.SetAttribute("template", _imagePath != null ? "ToastImageAndText02" : "ToastText02");
        visual.AppendChild(binding);

        // Add image if present
        if (!string.IsNullOrEmpty(_imagePath)) {
            var image = doc.CreateElement("image");
            image.SetAttribute("id", "1");
            image.SetAttribute("src", _imagePath);
            binding.AppendChild(image);
        }

        // Add title
        if (!string.IsNullOrEmpty(_title)) {
            var titleText = doc.CreateElement("text");
            titleText.SetAttribute("id", "1");
            titleText.InnerText = _title;
            binding.AppendChild(titleText);
        }

        // Add message
        if (!string.IsNullOrEmpty(_message)) {
            var messageText = doc.CreateElement("text");
            messageText.SetAttribute("id", "2");
            messageText.InnerText = _message;
            binding.AppendChild(messageText);
        }
        
        // Add actions (buttons)
        if (_buttons.Count > 0) {
            var actionsElement = doc.CreateElement("actions");
            toast.AppendChild(actionsElement);
            
            foreach (var button in _buttons.Take(5)) { // Max 5 actions
                var action = doc.CreateElement("action");
                action.SetAttribute("content", button.Text);
                action.SetAttribute("arguments", button.Arguments);
                action.SetAttribute("activationType", "foreground");
                actionsElement.AppendChild(action);
            }
        }

        // Add audio element (required for toasts)
        var audio = doc.CreateElement("audio");
        if (_silent) {
            audio.SetAttribute("silent", "true");
        }
        toast.AppendChild(audio);

        return doc.OuterXml;
    }

    // Show the toast; displayed through the balloon tip fallback
    private async Task<ToastResult> ShowToastXmlAsync(string xml) {
        return await Task.Run(() => {
            return ShowFallbackBalloon();
        }).ConfigureAwait(false);
    }

    // Fallback to NotifyIcon balloon tip
    private ToastResult ShowFallbackBalloon() {
        try {
            // Use the MainForm's SystemTrayIcon if available
            var mainForm = Application.OpenForms
                .OfType<MainForm>()
                .FirstOrDefault();

            if (mainForm?.SystemTrayIcon != null && mainForm.SystemTrayIcon.Visible) {
                var title = _title ?? "CALLEVO";
                var message = _message ?? "";
                
                var tipIcon = ToolTipIcon.Info;
                if (_notificationId == "callevo-minimized") {
                    tipIcon = ToolTipIcon.None;
                } else if (_title?.Contains("Error") == true) {
                    tipIcon = ToolTipIcon.Error;
                } else if (_title?.Contains("Warning") == true) {
                    tipIcon = ToolTipIcon.Warning;
                }
                
                mainForm.SystemTrayIcon.ShowBalloonTip(5000, title, message, tipIcon);
                return ToastResult.Success;
            }

            // Fallback: Create a temporary notify icon just for this notification
            using var notificationIcon = new NotifyIcon {
                Icon = SystemIcons.Application,
                Visible = true,
                Text = "CALLEVO"
            };

            var remindTitle = _title ?? "CALLEVO";
            var remindMessage = _message ?? "";
            notificationIcon.ShowBalloonTip(5000, remindTitle, remindMessage, ToolTipIcon.Info);
            
            // Give the notification time to show before disposing
            System.Threading.Thread.Sleep(100);
            notificationIcon.Visible = false; // Hide immediately after showing
            
            return ToastResult.Success;
        } catch {
            return ToastResult.Failed;
        }
    }
}
