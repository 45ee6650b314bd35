using System;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The one thread every form test runs on. Mono's WindowsFormsSynchronizationContext posts all
/// await continuations to the thread that first created a control in the process, so forms on any
/// other thread never see their async handlers finish. This thread runs a message loop between tests.
/// </summary>
internal static class UiThread
{
    private static readonly Lazy<Control> Marshal = new(() =>
    {
        Control? control = null;
        using var ready = new ManualResetEventSlim();
        var thread = new Thread(() =>
        {
            SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
            control = new Control();
            _ = control.Handle;
            ready.Set();
            Application.Run();
        }) { IsBackground = true, Name = "Test UI" };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        return control!;
    });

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
