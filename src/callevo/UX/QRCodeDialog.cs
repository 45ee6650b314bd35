/*
 * Shows a fixed-layout WinForms dialog with a QR code, a clickable address and a PIN supplied by
 * the caller. The constructor builds the QR payload: it appends the PIN as the k query parameter,
 * XOR-ed with one key byte and encoded as URL-safe Base64. It then lays out the controls and
 * renders the QR into _qrImage. The static encode and decode pair lets other code turn a k value
 * back into the PIN, and Copy and Print work from the stored image, address and PIN.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Drawing.Printing;
using QRCoder;

namespace callevo.UX;

/// <summary>
/// Dialog for displaying QR code - used from Settings -> PartyMode -> Generate QR Code
/// </summary>
public class QRCodeDialog : Form
{
    private readonly string _url;
    /// <summary>
    /// Address with the k parameter; only the QR code uses it, while the link and the printout use
    /// _url.
    /// </summary>
    private readonly string _urlWithKey;
    private readonly string _pin;
    private PictureBox _qrPictureBox = null!;
    private Image? _qrImage;
    
    // Obfuscation key (signifies sharing, NOT security)
    private const byte ObfuscationKey = 0x5A;
    
    public QRCodeDialog(string url, string pin)
    {
        _url = url;
        _pin = pin;
        var obfuscatedKey = ObfuscatePin(pin);
        _urlWithKey = url.Contains("?") ? $"{url}&k={obfuscatedKey}" : $"{url}?k={obfuscatedKey}";
        InitializeComponent();
        LoadQRCode();
    }
    
    /// <summary>
    /// Obfuscate PIN with XOR + Base64 for sharing (NOT security)
    /// </summary>
    public static string ObfuscatePin(string pin)
    {
        // Each UTF-8 byte is XOR-ed with the same key byte; XOR with one byte is its own inverse,
        // which the reverse method relies on.
        var bytes = Encoding.UTF8.GetBytes(pin);
        for (int i = 0; i < bytes.Length; i++)
        {
            bytes[i] ^= ObfuscationKey;
        }
        // Padding is dropped and + and / become - and _ so the value fits a query string; an
        // eight-digit PIN gives 8 bytes, 12 Base64 characters, then 11 after trimming.
        return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }
    
    /// <summary>
    /// Deobfuscate PIN from URL-safe Base64
    /// </summary>
    public static string DeobfuscatePin(string key)
    {
        // Undoes the character swaps and restores padding from the length: 11 characters leave
        // remainder 3 and get one '=', remainder 2 gets two, remainder 0 gets none.
        var base64 = key.Replace('-', '+').Replace('_', '/');
        switch (base64.Length % 4)
        {
            case 2: base64 += "=="; break;
            case 3: base64 += "="; break;
        }
        // A remainder of 1 or a character outside the alphabet makes FromBase64String throw
        // FormatException, which reaches the caller.
        var bytes = Convert.FromBase64String(base64);
        for (int i = 0; i < bytes.Length; i++)
        {
            // Same key byte as the encoder, so the original bytes come back.
            bytes[i] ^= ObfuscationKey;
        }
        return Encoding.UTF8.GetString(bytes);
    }
    
    /// <summary>
    /// Positions each control by a running y offset and sizes the form from the final offset; the
    /// link opens the plain address with the shell and ignores any launch error.
    /// </summary>
    private void InitializeComponent()
    {
        this.Text = "PartyMode QR Code";
        this.StartPosition = FormStartPosition.CenterParent;
        this.FormBorderStyle = FormBorderStyle.FixedDialog;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.BackColor = Color.White;
        
        int y = 25;
        
        var titleLabel = new Label
        {
            Text = "Scan to Join PartyMode",
            Font = new Font("Segoe UI", 18, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(460, 45),
            ForeColor = Color.FromArgb(102, 51, 153)
        };
        y += 75;
        
        _qrPictureBox = new PictureBox
        {
            Size = new Size(280, 280),
            Location = new Point(110, y),
            SizeMode = PictureBoxSizeMode.Zoom,
            BorderStyle = BorderStyle.FixedSingle
        };
        y += 310;
        
        var urlLabel = new LinkLabel
        {
            Text = _url,
            Font = new Font("Consolas", 11),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            AutoSize = false,
            Size = new Size(460, 28),
            LinkColor = Color.DarkBlue,
            ActiveLinkColor = Color.Blue,
            VisitedLinkColor = Color.DarkBlue
        };
        urlLabel.Click += (s, e) => 
        {
            try 
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo 
                { 
                    FileName = _url, 
                    UseShellExecute = true 
                });
            }
            catch { }
        };
        y += 58;
        
        var infoLabel = new Label
        {
            Text = $"QR code includes PIN - guests scan and go!",
            Font = new Font("Segoe UI", 9, FontStyle.Italic),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(460, 35),
            ForeColor = Color.Gray
        };
        y += 52;
        
        var pinLabel = new Label
        {
            Text = $"Manual PIN: {_pin}",
            Font = new Font("Segoe UI", 16, FontStyle.Bold),
            TextAlign = ContentAlignment.MiddleCenter,
            Location = new Point(20, y),
            Size = new Size(460, 40),
            ForeColor = Color.FromArgb(102, 51, 153)
        };
        y += 65;
        
        var btnPanel = new FlowLayoutPanel
        {
            FlowDirection = FlowDirection.LeftToRight,
            Location = new Point(20, y),
            Size = new Size(460, 50),
            Padding = new Padding(60, 5, 0, 0)
        };
        y += 60;
        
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
        this.Size = new Size(500, y + 40);
        
        this.Controls.AddRange(new Control[] 
        { 
            titleLabel, _qrPictureBox, urlLabel, infoLabel, pinLabel, btnPanel 
        });
    }
    
    /// <summary>
    /// Runs once from the constructor, so no earlier image needs releasing; if building fails,
    /// _qrImage stays null, and Print checks for that.
    /// </summary>
    private void LoadQRCode()
    {
        try
        {
            using var qrGenerator = new QRCodeGenerator();
            using var qrCodeData = qrGenerator.CreateQrCode(_urlWithKey, QRCodeGenerator.ECCLevel.M);
            using var qrCode = new PngByteQRCode(qrCodeData);
            var qrBytesPng = qrCode.GetGraphic(10);
            using var ms = new MemoryStream(qrBytesPng);
            using var loadedImage = Image.FromStream(ms);
            // The copy lets the stream and the loaded image be disposed while the bitmap stays
            // valid.
            _qrImage = new Bitmap(loadedImage);
            _qrPictureBox.Image = _qrImage;
        }
        catch (Exception ex)
        {
            _qrPictureBox.Image = null;
            MessageBox.Show($"Failed to generate QR code: {ex.Message}", "Error", 
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
    
    private void BtnCopy_Click(object? sender, EventArgs e)
    {
        try
        {
            // Screen capture of the form's outer bounds, frame included, placed on the clipboard
            // as an image.
            var bounds = this.Bounds;
            using var bitmap = new Bitmap(bounds.Width, bounds.Height);
            using var g = Graphics.FromImage(bitmap);
            g.CopyFromScreen(bounds.Location, Point.Empty, bounds.Size);
            Clipboard.SetImage(bitmap);
            
            this.Text = "PartyMode QR Code - Copied!";
            
            // The title reset is marshalled back to the UI thread after 1.5 seconds and skipped if
            // the form has been disposed.
            Task.Delay(1500).ContinueWith(_ =>
            {
                if (!this.IsDisposed)
                    this.BeginInvoke(new Action(() => this.Text = "PartyMode QR Code"));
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
        if (_qrImage == null)
        {
            MessageBox.Show("QR code not loaded yet. Please wait.", "Print", 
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
    /// Draws one page at fixed vertical positions, centring lines at (page width minus measured
    /// width) / 2; it prints the address without k next to the plain PIN.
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
        
        var qrSize = 400;
        var qrX = (pageWidth - qrSize) / 2;
        g.DrawImage(_qrImage, qrX, 140, qrSize, qrSize);
        
        using var urlFont = new Font("Consolas", 12);
        var urlSize = g.MeasureString(_url, urlFont);
        g.DrawString(_url, urlFont, Brushes.DarkBlue, (pageWidth - urlSize.Width) / 2, 560);
        
        using var pinFont = new Font("Segoe UI", 18, FontStyle.Bold);
        var pinText = $"PIN: {_pin}";
        var pinSize = g.MeasureString(pinText, pinFont);
        g.DrawString(pinText, pinFont, Brushes.Purple, (pageWidth - pinSize.Width) / 2, 600);
        
        using var infoFont = new Font("Segoe UI", 10);
        var infoText = "1. Connect to the same WiFi network\n2. Scan the QR code with your phone camera\n3. You're in! (PIN is embedded in the QR code)";
        g.DrawString(infoText, infoFont, Brushes.Gray, 100, 660);
        
        using var noteFont = new Font("Segoe UI", 9, FontStyle.Italic);
        g.DrawString("For manual access, use the URL above with the PIN.", noteFont, Brushes.Gray, 100, 720);
        
        e.HasMorePages = false;
    }
    
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            // The dialog frees its QR bitmap together with the form.
            _qrImage?.Dispose();
        }
        base.Dispose(disposing);
    }
}
