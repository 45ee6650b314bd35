/*
 * Lets the user pick a host and port, either from the saved favorites in the shared settings
 * object or from a network scan, and returns the choice through SelectedHost and SelectedPort.
 * Add, Update and Remove change the settings' favorites list, save it, then rebuild the list box
 * through LoadFavorites. The scan probes addresses .1 to .254 of each three-octet prefix with
 * short TCP connects on background tasks, and sends results and progress back to the UI thread
 * through PostToUi.
 */
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using RemoteViewer.Models;

namespace RemoteViewer;

public class FavoritesDialog : Form
{
    private readonly AppSettings _settings;

    private ListBox lstFavorites;
    private TextBox txtHost;
    private TextBox txtPort;
    private TextBox txtName;
    private Button btnConnect;
    private Button btnAdd;
    private Button btnUpdate;
    private Button btnRemove;
    private Button btnScan;
    private Button btnCancel;
    private ListBox lstDiscovered;
    private ProgressBar scanProgress;

    public string SelectedHost { get; private set; } = "";
    public int SelectedPort { get; private set; } = 3000;

    public FavoritesDialog(AppSettings settings, string currentHost, int currentPort)
    {
        _settings = settings;
        // The current connection is set here first, so it stays selected if Connect is pressed
        // with no favorite selected and no valid host and port typed in.
        SelectedHost = currentHost;
        SelectedPort = currentPort;

        InitializeComponent();
        // Must run after InitializeComponent, because it fills lstFavorites.
        LoadFavorites();
    }

    private void InitializeComponent()
    {
        this.Text = "Favorite Connections";
        this.Size = new Size(520, 750);
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;

        // Favorites list
        var lblFavorites = new Label
        {
            Text = "Saved Favorites:",
            Location = new Point(12, 12),
            AutoSize = true
        };

        lstFavorites = new ListBox
        {
            Location = new Point(10, 35),
            Size = new Size(480, 120),
            Font = new Font("Segoe UI", 9)
        };

        // Add/Edit section
        var grpAdd = new GroupBox
        {
            Text = "Add/Edit Connection",
            Location = new Point(12, 165),
            AutoSize = true
        };

        var lblHost = new Label { Text = "Host:", Location = new Point(10, 30), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        txtHost = new TextBox { Location = new Point(95, 30), Size = new Size(200, 23) };

        var lblPort = new Label { Text = "Port:", Location = new Point(340, 30), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        txtPort = new TextBox { Location = new Point(400, 30), Size = new Size(70, 23), Text = "3000" };

        var lblName = new Label { Text = "Name:", Location = new Point(10, 70), AutoSize = true, TextAlign = ContentAlignment.MiddleLeft };
        txtName = new TextBox { Location = new Point(95, 70), Size = new Size(300, 23), PlaceholderText = "Optional friendly name" };

        var btnSize = new Size(110, 42);
        var btnSpacing = 115;
        var btnStartX = 10;
        var btnY = 115;
        btnAdd = new Button { Text = "Add", Location = new Point(btnStartX + btnSpacing * 0, btnY), Size = btnSize, FlatStyle = FlatStyle.System };
        btnUpdate = new Button { Text = "Update", Location = new Point(btnStartX + btnSpacing * 1, btnY), Size = btnSize, FlatStyle = FlatStyle.System, Enabled = false };
        btnRemove = new Button { Text = "Remove", Location = new Point(btnStartX + btnSpacing * 2, btnY), Size = btnSize, FlatStyle = FlatStyle.System, Enabled = false };

        grpAdd.Controls.AddRange(new Control[] { lblHost, txtHost, lblPort, txtPort, lblName, txtName, btnAdd, btnUpdate, btnRemove });

        // Network Discovery
        var grpDiscovery = new GroupBox
        {
            Text = "Network Discovery",
            Location = new Point(12, 355),
            Size = new Size(480, 220)
        };

        btnScan = new Button { Text = "Scan Network", Location = new Point(10, 25), AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FlatStyle = FlatStyle.System };
        scanProgress = new ProgressBar
        {
            Location = new Point(130, 32),
            Size = new Size(340, 23),
            Visible = false
        };

        lstDiscovered = new ListBox
        {
            Location = new Point(10, 80),
            Size = new Size(460, 130),
            Font = new Font("Segoe UI", 9)
        };

        grpDiscovery.Controls.AddRange(new Control[] { btnScan, scanProgress, lstDiscovered });

        // Buttons - positioned at very bottom
        btnConnect = new Button
        {
            Text = "Connect",
            Location = new Point(275, 690),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.OK
        };

        btnCancel = new Button
        {
            Text = "Cancel",
            Location = new Point(385, 690),
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            FlatStyle = FlatStyle.System,
            DialogResult = DialogResult.Cancel
        };

        // Add controls
        this.Controls.AddRange(new Control[] { lblFavorites, lstFavorites, grpAdd, grpDiscovery, btnConnect, btnCancel });

        // Event handlers
        lstFavorites.SelectedIndexChanged += (s, e) =>
        {
            bool hasSelection = lstFavorites.SelectedItem != null;
            btnRemove.Enabled = hasSelection;
            btnUpdate.Enabled = hasSelection;
            if (lstFavorites.SelectedItem is ConnectionInfo conn)
            {
                txtHost.Text = conn.Host;
                txtPort.Text = conn.Port.ToString();
                txtName.Text = conn.Name;
            }
        };

        lstFavorites.DoubleClick += (s, e) =>
        {
            if (lstFavorites.SelectedItem is ConnectionInfo conn)
            {
                SelectedHost = conn.Host;
                SelectedPort = conn.Port;
                DialogResult = DialogResult.OK;
            }
        };

        lstDiscovered.DoubleClick += (s, e) =>
        {
            if (lstDiscovered.SelectedItem is string item)
            {
                var parts = item.Split(':');
                if (parts.Length == 2 && int.TryParse(parts[1], out int port))
                {
                    SelectedHost = parts[0];
                    SelectedPort = port;
                    DialogResult = DialogResult.OK;
                }
            }
        };

        btnAdd.Click += (s, e) =>
        {
            if (!string.IsNullOrWhiteSpace(txtHost.Text) && int.TryParse(txtPort.Text, out int port))
            {
                var conn = new ConnectionInfo
                {
                    Host = txtHost.Text.Trim(),
                    Port = port,
                    Name = string.IsNullOrWhiteSpace(txtName.Text) 
                        ? $"{txtHost.Text}:{port}" 
                        : txtName.Text.Trim()
                };

                if (!_settings.Favorites.Any(f => f.Host == conn.Host && f.Port == conn.Port))
                {
                    _settings.Favorites.Add(conn);
                    _settings.Save();
                    LoadFavorites();
                }
            }
        };

        btnUpdate.Click += (s, e) =>
        {
            if (lstFavorites.SelectedItem is ConnectionInfo oldConn)
            {
                if (!string.IsNullOrWhiteSpace(txtHost.Text) && int.TryParse(txtPort.Text, out int port))
                {
                    var index = _settings.Favorites.IndexOf(oldConn);
                    if (index >= 0)
                    {
                        _settings.Favorites[index] = new ConnectionInfo
                        {
                            Host = txtHost.Text.Trim(),
                            Port = port,
                            Name = string.IsNullOrWhiteSpace(txtName.Text)
                                ? $"{txtHost.Text}:{port}"
                                : txtName.Text.Trim()
                        };
                        _settings.Save();
                        LoadFavorites();
                        if (lstFavorites.Items.Count > index)
                        {
                            lstFavorites.SelectedIndex = index;
                        }
                    }
                }
            }
        };

        btnRemove.Click += (s, e) =>
        {
            if (lstFavorites.SelectedItem is ConnectionInfo conn)
            {
                _settings.Favorites.Remove(conn);
                _settings.Save();
                LoadFavorites();
            }
        };

        btnScan.Click += async (s, e) => await ScanNetworkAsync();

        btnConnect.Click += (s, e) =>
        {
            if (lstFavorites.SelectedItem is ConnectionInfo conn)
            {
                SelectedHost = conn.Host;
                SelectedPort = conn.Port;
            }
            else if (!string.IsNullOrWhiteSpace(txtHost.Text) && int.TryParse(txtPort.Text, out int port))
            {
                SelectedHost = txtHost.Text.Trim();
                SelectedPort = port;
            }
        };
    }

    private void LoadFavorites()
    {
        // The list is cleared and refilled so it matches _settings.Favorites after each edit, and
        // its items stay ConnectionInfo objects that the handlers cast back.
        lstFavorites.Items.Clear();
        foreach (var fav in _settings.Favorites)
        {
            lstFavorites.Items.Add(fav);
        }
    }

    private async Task ScanNetworkAsync()
    {
        btnScan.Enabled = false;
        scanProgress.Visible = true;
        lstDiscovered.Items.Clear();

        try
        {
            var localIPs = _settings.ScanSubnetPrefix == "" ? GetLocalIPAddresses() : new List<IPAddress> { IPAddress.Parse(_settings.ScanSubnetPrefix + ".0") };

            // Scan local subnet
            foreach (var localIP in localIPs)
            {
                var subnet = GetSubnet(localIP);
                if (subnet != null)
                {
                    scanProgress.Maximum = 254;
                    scanProgress.Value = 0;

                    var tasks = new List<Task>();
                    for (int i = 1; i <= 254; i++)
                    {
                        var ip = $"{subnet}.{i}";
                        // The loop variable is copied, because a C# for loop shares one variable
                        // across all iterations, so each lambda needs its own value.
                        var progress = i;

                        tasks.Add(Task.Run(async () =>
                        {
                            foreach (var port in AppConstants.Network.COMMON_PORTS)
                            {
                                if (await IsPortOpenAsync(ip, port))
                                {
                                    PostToUi(() => lstDiscovered.Items.Add($"{ip}:{port}"));
                                }
                            }
                            
                            PostToUi(() =>
                            {
                                // Tasks finish in any order, so the bar shows the index of the
                                // host that finished most recently, not a count of finished hosts.
                                if (scanProgress.Value < scanProgress.Maximum)
                                    scanProgress.Value = progress;
                            });
                        }));
                    }

                    // All 254 probes for this prefix finish before the next prefix resets the bar.
                    await Task.WhenAll(tasks);
                }
            }
        }
        finally
        {
            btnScan.Enabled = true;
            scanProgress.Visible = false;
        }
    }

    private void PostToUi(Action action)
    {
        try
        {
            // Posting is skipped once the dialog is closed or disposed, which happens when it
            // closes during a scan.
            if (!IsDisposed && IsHandleCreated)
            {
                BeginInvoke(action);
            }
        }
        catch (InvalidOperationException)
        {
            // The dialog was closed while a scan was still running.
        }
    }

    private List<IPAddress> GetLocalIPAddresses()
    {
        var addresses = new List<IPAddress>();
        var interfaces = NetworkInterface.GetAllNetworkInterfaces();
        
        foreach (var ni in interfaces)
        {
            if (ni.OperationalStatus == OperationalStatus.Up && 
                ni.NetworkInterfaceType != NetworkInterfaceType.Loopback)
            {
                var ipProps = ni.GetIPProperties();
                foreach (var unicast in ipProps.UnicastAddresses)
                {
                    if (unicast.Address.AddressFamily == AddressFamily.InterNetwork)
                    {
                        addresses.Add(unicast.Address);
                    }
                }
            }
        }
        
        return addresses;
    }

    private string? GetSubnet(IPAddress address)
    {
        var bytes = address.GetAddressBytes();
        if (bytes.Length == 4)
        {
            // Only IPv4 addresses are handled, keeping the first three octets, so each scan covers
            // one /24 range; IPv6 addresses return null and are skipped.
            return $"{bytes[0]}.{bytes[1]}.{bytes[2]}";
        }
        return null;
    }

    private async Task<bool> IsPortOpenAsync(string host, int port)
    {
        try
        {
            using var client = new TcpClient();
            var connectTask = client.ConnectAsync(host, port);
            var timeoutTask = Task.Delay(100);
            
            // A port counts as open only if the connect finishes within 100 ms without faulting;
            // otherwise the client is disposed when the method returns.
            if (await Task.WhenAny(connectTask, timeoutTask) == connectTask && !connectTask.IsFaulted)
            {
                return true;
            }
        }
        catch { }
        return false;
    }
}
