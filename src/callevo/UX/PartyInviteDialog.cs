/*
 * Builds a fixed-layout WinForms dialog that shows a PartyMode guest invite: an address, a QR code
 * and an eight-digit PIN kept in AppSettings. The constructor lays out the controls and then calls
 * RefreshInvite. RefreshInvite makes sure a PIN exists, works out the host address, derives an
 * HMAC access token from the PIN and encodes the tokenized URL into the QR image held in _qrImage.
 * Regenerate replaces the PIN, renews the nonce, rebuilds all of that and notifies the owner
 * through the callback. The static token methods let other code produce and check the same token
 * from a PIN, and Print and Copy reuse the current image and URL.
 */
using RemoteViewer;
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Printing;
using QRCoder;
using callevo.Services;

namespace callevo.UX;

/// <summary>
/// Combined dialog for PartyMode QR code and PIN management.
/// Shows both QR code and PIN together in one place.
/// QR code URL includes an access token for authorization.
/// </summary>
public class PartyInviteDialog : Form
{
    private readonly AppSettings _settings;
    /// <summary>
    /// Called after a PIN regeneration so the owner can react to the new PIN; it is not called when
    /// RefreshInvite only fills in a missing PIN.
    /// </summary>
    private readonly Action _onPinChanged;
    private PictureBox _qrPictureBox = null!;
    private Label _lblPinValue = null!;
    private Label _lblUrl = null!;
    /// <summary>
    /// Bitmap currently shown in the PictureBox; this form replaces it on each QR rebuild and
    /// disposes it in Dispose.
    /// </summary>
    private Image? _qrImage;
    /// <summary>
    /// Plain address shown in the label and on the printed page, without the token.
    /// </summary>
    private string _currentUrl = "";
    /// <summary>
    /// Address plus the t query parameter; only the QR code carries it.
    /// </summary>
    private string _currentUrlWithToken = "";

    public PartyInviteDialog(AppSettings settings, Action onPinChanged)
    {
        _settings = settings;
        _onPinChanged = onPinChanged;
        // Layout has to exist first, because RefreshInvite writes to the PIN label, the URL label
        // and the PictureBox.
        InitializeComponent();
        RefreshInvite();
    }
    
    private void InitializeComponent()
    {
        this.Text = "Configure Party Invite";
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.BackColor = Color.White;
        
        int y = 20;
        
        var titleLabel = new Label
        {
            Text = "PartyMode Invite",
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(480, 40),
            ForeColor = Color.FromArgb(102, 51, 153)
        };
        y += 60;
        
        _qrPictureBox = new PictureBox
        {
            Size = new Size(260, 260),
            Location = new Point(130, y),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle
        };
        y += 280;
        
        _lblUrl = new Label
        {
            Font = new Font("Consolas", 10),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(480, 24),
            ForeColor = Color.DarkBlue
        };
        y += 34;
        
        var lblTokenNote = new Label
        {
            Text = "QR code includes secure token - guests scan and go!",
            Font = new Font("Segoe UI", 9, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(480, 20),
            ForeColor = Color.Gray
        };
        y += 40;
        
        // PIN section
        var pinPanel = new Panel
        {
            Location = new Point(20, y),
            Size = new Size(480, 50),
            BackColor = Color.FromArgb(245, 245, 245)
        };
        
        var lblPinLabel = new Label
        {
            Text = "Manual PIN:",
            Font = new Font("Segoe UI", 11),
            Location = new Point(20, 14),
            AutoSize = true,
            ForeColor = Color.FromArgb(80, 80, 80)
        };
        pinPanel.Controls.Add(lblPinLabel);
        
        _lblPinValue = new Label
        {
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            Location = new Point(120, 10),
            AutoSize = true,
            ForeColor = Color.FromArgb(102, 51, 153)
        };
        pinPanel.Controls.Add(_lblPinValue);
        
        var regenButton = new Button
        {
            Text = "Regenerate",
            Size = new Size(100, 30),
            Location = new Point(360, 10),
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.FromArgb(102, 51, 153),
            ForeColor = Color.White
        };
        regenButton.FlatAppearance.BorderSize = 0;
        regenButton.Click += BtnRegenerate_Click;
        pinPanel.Controls.Add(regenButton);
        y += 70;
        
        var lblTokenExpiry = new Label
        {
            Text = "Token expires: 24 hours after generation",
            Font = new Font("Segoe UI", 9),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(480, 20),
            ForeColor = Color.Gray
        };
        y += 40;
        
        var btnPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Location = new Point(20, y),
            Size = new Size(480, 45),
            Padding = new Padding(50, 5, 0, 0)
        };
        
        var btnPrint = new Button
        {
            Text = "Print",
            Size = new Size(100, 35),
            Margin = new Padding(10, 0, 10, 0)
        };
        btnPrint.Click += BtnPrint_Click;
        
        var btnCopy = new Button
        {
            Text = "Copy",
            Size = new Size(100, 35),
            Margin = new Padding(10, 0, 10, 0)
        };
        btnCopy.Click += BtnCopy_Click;
        
        var btnClose = new Button
        {
            Text = "Close",
            Size = new Size(100, 35),
            Margin = new Padding(10, 0, 10, 0)
        };
        btnClose.Click += (s, e) => this.Close();
        
        btnPanel.Controls.AddRange(new Control[] { btnPrint, btnCopy, btnClose });
        y += 50;
        
        this.Size = new Size(520, y + 40);
        
        this.Controls.AddRange(new Control[]
        {
            titleLabel, _qrPictureBox, _lblUrl, lblTokenNote, pinPanel, lblTokenExpiry, btnPanel
        });
    }
    
    /// <summary>
    /// Rebuilds all invite state from settings in a fixed order: the PIN first, because the token
    /// depends on it, then the address, the token URL and the QR image. Runs at construction and
    /// again after a regeneration.
    /// </summary>
    private void RefreshInvite()
    {
        // Ensure PIN is set
        if (string.IsNullOrEmpty(_settings.PartyModePin))
        {
            // A missing or empty PIN is replaced and saved at once, so the token built below and
            // any later validation use the same persisted value.
            _settings.PartyModePin = GeneratePin();
            _settings.Save();
        }
        
        _lblPinValue.Text = _settings.PartyModePin;
        
        // A configured hostname wins; otherwise the first non-loopback IPv4 address found is used,
        // or localhost.
        var hostname = string.IsNullOrEmpty(_settings.PartyModeHostname) 
            ? GetLocalIPAddress() 
            : _settings.PartyModeHostname;
        
        _currentUrl = $"http://{hostname}:{_settings.PartyModePort}/";
        _lblUrl.Text = _currentUrl;
        
        // Generate token and full URL with token
        var token = GenerateAccessToken(_settings.PartyModePin);
        _currentUrlWithToken = _currentUrl + "?t=" + token;
        
        // Reads _currentUrlWithToken, so it must follow the assignment above.
        GenerateQRCode();
    }

    /// <summary>
    /// Generate session access token from PIN (HMAC-SHA256)
    /// </summary>
    public static string GenerateAccessToken(string pin)
    {
        // The key mixes salt with install ID and the message mixes PIN with nonce, so the token
        // changes when any of the four changes; equal inputs always give the same token, which
        // lets validation recompute it instead of storing it.
        var key = InstallIdService.GetInstallId();
        var nonce = InstallIdService.GetNonce();
        var salt = InstallIdService.GetSalt();
        
        // Combine salt + install ID as key
        var keyBytes = System.Text.Encoding.UTF8.GetBytes(salt + key);
        // Message = pin + nonce
        var messageBytes = System.Text.Encoding.UTF8.GetBytes(pin + nonce);
        
        // The 32-byte HMAC becomes 44 Base64 characters ending in one '='; after the URL-safe
        // swaps and trimming that is 43 characters, and the slice keeps the first 32.
        using var hmac = new HMACSHA256(keyBytes);
        var hash = hmac.ComputeHash(messageBytes);
        // Base64 encode (URL-safe)
        return Convert.ToBase64String(hash)
            .Replace('+', '-')
            .Replace('/', '_')
            .TrimEnd('=')[..32];
    }
    
    /// <summary>
    /// Validate session access token using PIN.
    /// Token = HMAC(salt + install_id, pin + nonce).
    /// </summary>
    public static bool ValidateAccessToken(string token, string? expectedPin)
    {
        // A null or empty token or PIN is rejected before any hashing.
        if (string.IsNullOrEmpty(token) || string.IsNullOrEmpty(expectedPin))
            return false;

        // The expected token is rebuilt from the given PIN and the current install values, then
        // compared case-sensitively with ordinal rules.
        var expectedToken = GenerateAccessToken(expectedPin);
        return string.Equals(token, expectedToken, StringComparison.Ordinal);
    }
    
    private void GenerateQRCode()
    {
        try
        {
            // The previous bitmap is released before a new one is built, since each refresh
            // replaces it.
            _qrImage?.Dispose();
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(_currentUrlWithToken, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrCodeData);
            // Each QR module is drawn 10 by 10 pixels in the PNG, with error correction level M.
            var qrBytesPng = qrCode.GetGraphic(10);
            using var ms = new MemoryStream(qrBytesPng);
            using var loaded = Image.FromStream(ms);
            // Copying into a new Bitmap detaches the image from the MemoryStream, which GDI+ needs
            // kept open for an image loaded from a stream; the stream and loaded image are then
            // disposed.
            _qrImage = new Bitmap(loaded);
            _qrPictureBox.Image = _qrImage;
        }
        catch (Exception ex)
        {
            // On failure the picture is cleared and the error shown instead of thrown.
            _qrPictureBox.Image = null;
            MessageBox.Show($"Failed to generate QR code: {ex.Message}", "Error", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    private void BtnRegenerate_Click(object? sender, EventArgs e)
    {
        var result = MessageBox.Show(
            "Regenerating the PIN will invalidate all existing QR codes and tokens.\n\n" +
            "Guests will need to scan the new QR code or enter the new PIN.\n\n" +
            "Continue?",
            "Regenerate PIN",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning);
        
        if (result == DialogResult.Yes)
        {
            // Runs only on Yes; the new PIN is saved before the refresh, so RefreshInvite sees a
            // non-empty PIN and does not generate a second one.
            _settings.PartyModePin = GeneratePin();
            _settings.Save();
            
            // Regenerate nonce to invalidate old tokens
            InstallIdService.RegenerateNonce();
            
            RefreshInvite();
            // The owner is notified only after the dialog has rebuilt its own state.
            _onPinChanged?.Invoke();
            
            MessageBox.Show(
                "PIN regenerated. Share the new QR code with guests.",
                "PIN Regenerated",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }
    }
    
    private void BtnCopy_Click(object? sender, EventArgs e)
    {
        try
        {
            // Captures whatever is on screen inside the form's outer bounds, frame included, so
            // any window overlapping the form is captured too.
            var bounds = this.Bounds;
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using var g = Graphics.FromImage(bitmap);
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            Clipboard.SetImage(bitmap);
            
            this.Text = "Configure Party Invite - Copied!";
            
            // The continuation runs off the UI thread, so the title reset is marshalled back with
            // BeginInvoke and skipped once the form is disposed.
            Task.Delay(1500).ContinueWith(_ =>
            {
                if (!this.IsDisposed)
                    this.BeginInvoke(new Action(() => this.Text = "Configure Party Invite"));
            });
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to copy: {ex.Message}", "Error", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    private void BtnPrint_Click(object? sender, EventArgs e)
    {
        // Printing needs the QR bitmap; without it the user is warned and nothing is printed.
        if (_qrImage == null)
        {
            MessageBox.Show("QR code not loaded.", "Print", 
                MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }
        
        var printDoc = new PrintDocument();
        printDoc.PrintPage += PrintDoc_PrintPage;
        
        var printDialog = new PrintDialog
        {
            Document = printDoc,
            UseEXDialog = true
        };
        
        if (printDialog.ShowDialog() == DialogResult.OK)
        {
            printDoc.Print();
        }
    }
    
    /// <summary>
    /// Lays out a one-page poster at fixed vertical positions, centring each line by taking its
    /// measured width from the page width and halving the rest.
    /// </summary>
    private void PrintDoc_PrintPage(object? sender, PrintPageEventArgs e)
    {
        if (e.Graphics == null || _qrImage == null) return;
        
        var g = e.Graphics;
        var pageWidth = e.PageBounds.Width;
        
        using var titleFont = new Font("Segoe UI", 24, FontStyle.Bold);
        var titleText = "PartyMode";
        var titleSize = g.MeasureString(titleText, titleFont);
        g.DrawString(titleText, titleFont, Brushes.Purple, (pageWidth - titleSize.Width) / 2, 50);
        
        using var subtitleFont = new Font("Segoe UI", 14);
        var subtitleText = "Scan to Request Songs";
        var subtitleSize = g.MeasureString(subtitleText, subtitleFont);
        g.DrawString(subtitleText, subtitleFont, Brushes.Black, (pageWidth - subtitleSize.Width) / 2, 90);
        
        // The QR is drawn 400 units square; on a page 850 units wide, qrX is (850 - 400) / 2 =
        // 225.
        var qrSize = 400;
        var qrX = (pageWidth - qrSize) / 2;
        g.DrawImage(_qrImage, qrX, 140, qrSize, qrSize);
        
        using var urlFont = new Font("Consolas", 12);
        // The printed URL has no token, so a guest typing it must enter the PIN.
        var urlSize = g.MeasureString(_currentUrl, urlFont);
        g.DrawString(_currentUrl, urlFont, Brushes.DarkBlue, (pageWidth - urlSize.Width) / 2, 560);
        
        using var pinFont = new Font("Segoe UI", 18, FontStyle.Bold);
        var pinText = "PIN: " + _settings.PartyModePin;
        var pinSize = g.MeasureString(pinText, pinFont);
        g.DrawString(pinText, pinFont, Brushes.Purple, (pageWidth - pinSize.Width) / 2, 600);
        
        using var infoFont = new Font("Segoe UI", 10);
        var infoText = "1. Connect to the same WiFi network\n2. Scan the QR code with your phone camera\n3. You're in! (Token is embedded in the QR code)";
        g.DrawString(infoText, infoFont, Brushes.Gray, 100, 660);
        
        using var noteFont = new Font("Segoe UI", 9, FontStyle.Italic);
        g.DrawString("For manual access, use the URL above with the PIN.", noteFont, Brushes.Gray, 100, 720);
        
        e.HasMorePages = false;
    }
    
    /// <summary>
    /// The upper bound is exclusive, so the PIN is a cryptographically random eight-digit number
    /// from 10000000 to 99999998.
    /// </summary>
    private static string GeneratePin() => RandomNumberGenerator.GetInt32(10000000, 99999999).ToString();
    
    private static string GetLocalIPAddress()
    {
        try
        {
            // Returns the first IPv4 address that is not loopback, in the order DNS lists them; a
            // resolution error, or no such address, falls back to localhost.
            var host = Dns.GetHostEntry(Dns.GetHostName());
            foreach (var ip in host.AddressList)
            {
                if (ip.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(ip))
                    return ip.ToString();
            }
        }
        catch { }
        return "localhost";
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The bitmap is released explicitly along with the form.
            _qrImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
