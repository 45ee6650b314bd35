/*
 * Runs the client application in-process for form tests and provides a fake player socket for them
 * to talk to. App writes its own settings.json, keeping any earlier file, then calls the app's
 * Program setup by reflection: ConfigureServices fills a collection, the built provider goes into
 * Program's static field, and the database is prepared. Only then does it resolve and show the
 * tabbed window. Dispose closes the window, disposes the provider and restores the settings file.
 * The helpers reach private fields and methods by walking base types and pump the WinForms message
 * loop after each action so handlers run before a test asserts. FakePlayer accepts one loopback
 * connection, keeps every JSON line it receives and writes lines back on request.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using RemoteViewer;
using callevo.UX;

namespace callevo.Tests;

/// <summary>
/// The app as Program starts it, for form tests (run them through UiThread.Run): services from
/// Program.ConfigureServices, the database prepared by Program.InitializeDatabaseAsync, TabbedMainForm shown.
/// </summary>
internal sealed class App : IDisposable
{
    /// <summary>
    /// The file sits in a logs folder next to the test binaries; the constructor overwrites it and
    /// Dispose puts the earlier content back.
    /// </summary>
    private static readonly string SettingsPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "logs", "settings.json");
    /// <summary>
    /// Null when no settings file existed before this App, which makes Dispose delete the file
    /// instead of rewriting it.
    /// </summary>
    private readonly string? _savedSettings;
    private readonly ServiceProvider _services;

    public TabbedMainForm Window { get; }
    public MainForm NowPlaying { get; }
    public IServiceProvider Services => _services;

    /// <param name="settings">further settings.json values, e.g. a saved window position</param>
    public App(int playerPort = 0, JObject? settings = null)
    {
        // Closing exits without the confirmation dialog; the player is connected to only when
        // a test clicks Connect.
        _savedSettings = File.Exists(SettingsPath) ? File.ReadAllText(SettingsPath) : null;
        // The logs folder may not exist in a fresh output directory, and WriteAllText would fail
        // without it.
        Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
        var written = new JObject
        {
            ["RememberedCloseAction"] = 1,
            ["AutoConnect"] = false,
            ["ShowNotifications"] = false,
            ["ShowTrayBalloonOnMinimize"] = false,
            ["LastConnection"] = playerPort == 0 ? null : new JObject { ["Host"] = "127.0.0.1", ["Port"] = playerPort }
        };
        // Merge lays the caller's values over these defaults, adding new keys and replacing
        // matching ones.
        written.Merge(settings);
        File.WriteAllText(SettingsPath, written.ToString());

        // Program's members used here are non-public, so the type is found by name in the
        // application assembly and each member by binding flags.
        var program = typeof(TabbedMainForm).Assembly.GetType("callevo.Program")!;
        var collection = new ServiceCollection();
        program.GetMethod("ConfigureServices", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { collection });
        _services = collection.BuildServiceProvider();
        // The provider is also stored in Program's static field, and this happens before the
        // database step and before any form is resolved.
        program.GetField("_serviceProvider", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, _services);
        ((Task)program.GetMethod("InitializeDatabaseAsync", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, null)!).GetAwaiter().GetResult();

        Window = _services.GetRequiredService<TabbedMainForm>();
        NowPlaying = _services.GetRequiredService<MainForm>();
        // After Show, a 300 ms pump with a condition that never holds acts as a fixed wait that
        // still lets load and shown handlers run.
        Window.Show();
        Pump(() => false, 300);
    }

    /// <summary>
    /// Walks from the runtime type up through its base types, so a private field declared in a base
    /// class is found too; the most-derived declaration wins, and MissingFieldException is thrown
    /// only after every level has been checked.
    /// </summary>
    public T Field<T>(object owner, string name)
    {
        for (var type = owner.GetType(); type != null; type = type.BaseType)
        {
            var field = type.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance);
            if (field != null) return (T)field.GetValue(owner)!;
        }
        throw new MissingFieldException(owner.GetType().Name, name);
    }

    /// <summary>
    /// Checks root's direct children of type T first, then searches each child's subtree in order;
    /// root itself is never tested, and null comes back when nothing in the tree matches.
    /// </summary>
    public T Find<T>(Control root, Func<T, bool> match) where T : Control =>
        root.Controls.OfType<T>().FirstOrDefault(match)
        ?? root.Controls.Cast<Control>().Select(c => Find(c, match)).FirstOrDefault(c => c != null)!;

    /// <summary>
    /// Calls a non-public method the way WinForms would on an event.
    /// </summary>
    public void Raise(object target, string method, params object?[] args)
    {
        for (var type = target.GetType(); type != null; type = type.BaseType)
        {
            // First tries an exact signature built from the arguments' runtime types, with null
            // arguments counted as object; if that fails, any method of that name and argument
            // count declared on this exact level is taken.
            var m = type.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance, null,
                args.Select(a => a?.GetType() ?? typeof(object)).ToArray(), null)
                ?? type.GetMethods(BindingFlags.NonPublic | BindingFlags.Instance).FirstOrDefault(x => x.Name == method && x.GetParameters().Length == args.Length && x.DeclaringType == type);
            if (m != null)
            {
                m.Invoke(target, args);
                // A 50 ms pump after the call lets work the handler posted to the message loop run
                // before the test checks its effects.
                Pump(() => false, 50);
                return;
            }
        }
        throw new MissingMethodException(target.GetType().Name, method);
    }

    public void Click(object owner, string button)
    {
        // The button is taken from the named private field, and PerformClick raises its Click
        // handlers the way a user click would.
        Field<Button>(owner, button).PerformClick();
        Pump(() => false, 50);
    }

    public void Key(Keys keys)
    {
        // The key goes straight to the window's OnKeyDown through Raise, not through real keyboard
        // input.
        Raise(Window, "OnKeyDown", new KeyEventArgs(keys));
    }

    /// <summary>
    /// Runs DoEvents about every 10 ms until done returns true or the time runs out, then returns
    /// done once more, so a condition met just at the deadline still counts; a done of () =&gt;
    /// false turns this into a plain wait that keeps the UI working.
    /// </summary>
    public bool Pump(Func<bool> done, int milliseconds = 5000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        while (DateTime.UtcNow < until)
        {
            Application.DoEvents();
            if (done()) return true;
            Thread.Sleep(10);
        }
        return done();
    }

    public void Dispose()
    {
        // The settings file is restored in finally, so it comes back even when closing the window
        // or disposing the services throws.
        try
        {
            Window.Close();
            Pump(() => false, 100);
            _services.Dispose();
        }
        finally
        {
            if (_savedSettings == null) File.Delete(SettingsPath);
            else File.WriteAllText(SettingsPath, _savedSettings);
        }
    }
}

/// <summary>
/// A player on a loopback port: one connection, every line kept.
/// </summary>
internal sealed class FakePlayer : IDisposable
{
    /// <summary>
    /// Port 0 lets the system choose a free port, which is read back after Start.
    /// </summary>
    private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
    /// <summary>
    /// Concurrent because the reader task enqueues while the test thread enumerates it in Got.
    /// </summary>
    private readonly ConcurrentQueue<JObject> _received = new ConcurrentQueue<JObject>();
    /// <summary>
    /// Volatile because the background task sets it and Send reads it on the test thread; it stays
    /// null until a client connects.
    /// </summary>
    private volatile StreamWriter? _writer;

    public int Port { get; }

    public FakePlayer()
    {
        _listener.Start();
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        // Only one client is ever accepted; once it disconnects, the task ends and later
        // connections are not served.
        Task.Run(() =>
        {
            try
            {
                using var client = _listener.AcceptTcpClient();
                var stream = client.GetStream();
                _writer = new StreamWriter(stream) { AutoFlush = true, NewLine = "\r\n" };
                using var reader = new StreamReader(stream);
                // Each received line is parsed as a JSON object and queued in arrival order;
                // reading stops when the client closes the stream.
                for (var line = reader.ReadLine(); line != null; line = reader.ReadLine())
                    _received.Enqueue(JObject.Parse(line));
            }
            catch (Exception)
            {
                // The listener stopped or the client went away.
            }
        });
    }

    /// <summary>
    /// True if any received message has the given context and, when data is passed, the data
    /// token's text equals it; for example, data "42" matches a message whose data is the number
    /// 42.
    /// </summary>
    public bool Got(string context, string? data = null) =>
        _received.Any(m => (string?)m["context"] == context && (data == null || m["data"]?.ToString() == data));

    public void Send(string line)
    {
        // The lock keeps lines from concurrent Send calls from interleaving; calling Send before
        // the client has connected fails because _writer is still null.
        lock (_listener) _writer!.WriteLine(line);
    }

    /// <summary>
    /// Stopping the listener makes a still-waiting Accept throw, which the reader task catches, so
    /// the task ends.
    /// </summary>
    public void Dispose() => _listener.Stop();
}
