/*
 * Reads the payload and any existing install before the window is built, then runs the setup
 * window. Unexpected UI-thread exceptions are shown in that window and marked handled, so setup
 * keeps running.
 */
using System;
using System.Windows;
using Solbevan.Setup.Install;

namespace Solbevan.Setup;

internal static class Program
{
    [STAThread]
    public static void Main()
    {
        SetupLog.Write("setup", "started: " + Environment.CommandLine);
        var payload = Payload.Read(AppDomain.CurrentDomain.BaseDirectory);
        var existing = ExistingInstall.Find();
        var app = new Application();
        var window = new SetupWindow(payload, existing);
        app.DispatcherUnhandledException += (_, e) =>
        {
            window.ShowUnexpected(e.Exception.GetType().Name + ": " + e.Exception.Message);
            e.Handled = true;
        };
        app.Run(window);
    }
}
