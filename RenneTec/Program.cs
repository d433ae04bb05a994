/*
 * Entry point that either applies a launcher self-update and exits, or starts the WPF app as a
 * single instance. Any exception from either path is logged and shown with the log directory, and
 * the exit code is 1.
 */
using RenneTec.Services;
using System;
using System.Linq;
using System.Threading;
using System.Windows;

namespace RenneTec;

public static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        try
        {
            if (args.FirstOrDefault() == "--apply-update")
            {
                // Update mode gets the whole argument array, flag included, and blocks
                // synchronously because Main is not async.
                LauncherUpdateService.ApplyReplacementAsync(args).GetAwaiter().GetResult();
                return 0;
            }
            // The using declaration keeps the named mutex alive for the app's lifetime; a second
            // start sees firstInstance false and exits with 0.
            using var mutex = new Mutex(true, @"Local\RenneTec", out var firstInstance);
            if (!firstInstance)
            {
                System.Windows.MessageBox.Show("Der RenneTec ist bereits geöffnet.", "Telvavio");
                return 0;
            }
            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }
        catch (Exception exception)
        {
            LauncherLog.Write("Start/Update fehlgeschlagen", exception);
            System.Windows.MessageBox.Show($"{exception.Message}\n\nProtokoll: {LauncherLog.DirectoryPath}", "RenneTec", MessageBoxButton.OK, MessageBoxImage.Error);
            return 1;
        }
    }
}
