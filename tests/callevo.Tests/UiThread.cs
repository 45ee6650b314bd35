using System;
using System.Runtime.CompilerServices;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The one thread every form test runs on. Mono's WindowsFormsSynchronizationContext posts all
/// await continuations to one control made by the first thread that creates a control in the
/// process, so forms on any other thread never see their async handlers finish. This thread is
/// started when the test assembly loads, before any test can create a control, and runs a message
/// loop between tests.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<Control> Marshal = new(() =>
    {
        Control? control = null;
        Exception? failure = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            try
            {
                SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
                control = new Control();
                _ = control.Handle;
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            ready.Set();
            if (failure == null) Application.Run();
        }) { IsBackground = true, Name = "Test UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        return control!;
    });

    [ModuleInitializer]
    internal static void StartOnLoad()
    {
        // Without a display this fails; UiThread.Run then reports it in the form tests.
        try { _ = Marshal.Value; } catch { }
    }

    public static void Run(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        Marshal.Value.BeginInvoke(new Action(() =>
        {
            try { test(); }
            catch (Exception ex) { failure = ex; }
            finally { done.Set(); }
        }));
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "test thread hung");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
