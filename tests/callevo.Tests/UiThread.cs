using System;
using System.Collections.Concurrent;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace callevo.Tests;

/// <summary>
/// The one UI thread every form test runs on: under Mono, forms made on a second UI thread no longer
/// get their posted messages, so no test starts its own.
/// </summary>
internal static class UiThread
{
    /// <summary>
    /// Every test runs on one long-lived UI thread whose await continuations come back to it.
    /// Mono's WindowsFormsSynchronizationContext would post them to whichever thread first made a
    /// control in this process, so it is kept from installing itself while a test runs.
    /// </summary>
    private static readonly BlockingCollection<Action> UiWork = StartUiThread();

    private static BlockingCollection<Action> StartUiThread()
    {
        var work = new BlockingCollection<Action>();
        var thread = new Thread(() =>
        {
            var invoker = new Control();
            invoker.CreateControl();
            var context = new UiContext(invoker);
            foreach (var action in work.GetConsumingEnumerable())
            {
                SynchronizationContext.SetSynchronizationContext(context);
                action();
            }
        }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        return work;
    }

    private sealed class UiContext : SynchronizationContext
    {
        private readonly Control _invoker;
        public UiContext(Control invoker) => _invoker = invoker;
        public override void Post(SendOrPostCallback d, object? state) => _invoker.BeginInvoke(d, state);
        public override void Send(SendOrPostCallback d, object? state) => _invoker.Invoke(d, state);
        public override SynchronizationContext CreateCopy() => this;
    }

    public static void Run(Action test)
    {
        Exception? failure = null;
        using var done = new ManualResetEventSlim();
        UiWork.Add(() =>
        {
            var autoInstall = WindowsFormsSynchronizationContext.AutoInstall;
            WindowsFormsSynchronizationContext.AutoInstall = false;
            try { test(); }
            catch (Exception ex) { failure = ex; }
            finally
            {
                WindowsFormsSynchronizationContext.AutoInstall = autoInstall;
                done.Set();
            }
        });
        Assert.True(done.Wait(TimeSpan.FromMinutes(2)), "test thread hung");
        if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
    }
}
