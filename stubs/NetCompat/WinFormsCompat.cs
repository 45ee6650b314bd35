// Stand-in for Windows Forms members of .NET Core 3+/7+ that net48 lacks: Application.SetHighDpiMode
// with HighDpiMode, TextBox.PlaceholderText and ToolStripItem.DataBindings.
using System;
using System.ComponentModel;
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace System.Windows.Forms
{
    public enum HighDpiMode
    {
        DpiUnaware,
        SystemAware,
        PerMonitor,
        PerMonitorV2,
        DpiUnawareGdiScaled
    }

    public static class WinFormsCompat
    {
        [DllImport("user32.dll")]
        private static extern bool SetProcessDPIAware();

        private static readonly ConditionalWeakTable<TextBox, Label> Placeholders = new ConditionalWeakTable<TextBox, Label>();
        private static readonly ConditionalWeakTable<ToolStripItem, ToolStripItemBindings> Bindings =
            new ConditionalWeakTable<ToolStripItem, ToolStripItemBindings>();

        extension(Application)
        {
            /// <summary>
            /// Makes the process DPI aware on Windows (net48 has only the system-wide switch); returns
            /// false where the mode can't be set, as under Mono.
            /// </summary>
            public static bool SetHighDpiMode(HighDpiMode highDpiMode)
            {
                if (highDpiMode == HighDpiMode.DpiUnaware || Environment.OSVersion.Platform != PlatformID.Win32NT
                    || Type.GetType("Mono.Runtime") != null)
                {
                    return false;
                }

                return SetProcessDPIAware();
            }
        }

        extension(TextBox textBox)
        {
            /// <summary>
            /// Grey text shown while the box is empty and has no focus. Drawn by a label inside the box
            /// that passes clicks on to it.
            /// </summary>
            public string PlaceholderText
            {
                get => Placeholders.TryGetValue(textBox, out var label) ? label.Text : string.Empty;
                set => Placeholders.GetValue(textBox, AttachPlaceholder).Text = value ?? string.Empty;
            }
        }

        extension(ToolStripItem item)
        {
            /// <summary>Property bindings of a tool strip item to an INotifyPropertyChanged source.</summary>
            public ToolStripItemBindings DataBindings => Bindings.GetValue(item, i => new ToolStripItemBindings(i));
        }

        private static Label AttachPlaceholder(TextBox textBox)
        {
            var label = new Label
            {
                AutoSize = false,
                Dock = DockStyle.Fill,
                ForeColor = SystemColors.GrayText,
                BackColor = Color.Transparent,
                Cursor = Cursors.IBeam,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(1, 0, 0, 0)
            };
            label.Click += (_, _) => textBox.Focus();
            void Update(object? sender, EventArgs e) =>
                label.Visible = textBox.TextLength == 0 && !textBox.Focused && label.Text.Length > 0;
            textBox.TextChanged += Update;
            textBox.GotFocus += Update;
            textBox.LostFocus += Update;
            label.TextChanged += Update;
            label.Font = textBox.Font;
            textBox.FontChanged += (_, _) => label.Font = textBox.Font;
            textBox.Controls.Add(label);
            return label;
        }
    }

    /// <summary>
    /// One-way bindings from data-source properties to a tool strip item's properties: the item is
    /// set when the binding is added and whenever the source raises PropertyChanged for the member,
    /// on the UI thread of the item's owner.
    /// </summary>
    public sealed class ToolStripItemBindings
    {
        private readonly ToolStripItem _item;

        internal ToolStripItemBindings(ToolStripItem item) => _item = item;

        public void Add(string propertyName, object dataSource, string dataMember)
        {
            var target = TypeDescriptor.GetProperties(_item)[propertyName]
                ?? throw new ArgumentException($"{_item.GetType().Name} has no property {propertyName}", nameof(propertyName));
            var source = TypeDescriptor.GetProperties(dataSource)[dataMember]
                ?? throw new ArgumentException($"{dataSource.GetType().Name} has no property {dataMember}", nameof(dataMember));

            void Push()
            {
                var value = source.GetValue(dataSource);
                if (value != null && !target.PropertyType.IsInstanceOfType(value))
                {
                    value = Convert.ChangeType(value, target.PropertyType, System.Globalization.CultureInfo.CurrentCulture);
                }

                var owner = _item.Owner ?? (Control?)_item.GetCurrentParent();
                if (owner != null && owner.IsHandleCreated && owner.InvokeRequired)
                {
                    owner.BeginInvoke(new Action(() => target.SetValue(_item, value)));
                }
                else
                {
                    target.SetValue(_item, value);
                }
            }

            if (dataSource is INotifyPropertyChanged notifier)
            {
                notifier.PropertyChanged += (_, e) =>
                {
                    if (string.IsNullOrEmpty(e.PropertyName) || e.PropertyName == dataMember)
                    {
                        Push();
                    }
                };
            }

            Push();
        }
    }
}
