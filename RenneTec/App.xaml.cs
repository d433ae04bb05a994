/*
 * Starts the app in one of two modes. Normal mode loads the saved config and runs the view model's
 * async initialization once the window has loaded. Render-preview mode uses a default config and
 * skips initialization. It renders the shown window to a PNG at idle priority, after layout has
 * settled, and then shuts down.
 */
using RenneTec.Config;
using RenneTec.Services;
using RenneTec.ViewModels;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace RenneTec;

public partial class App : Application
{
    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Preview needs exactly two arguments: the flag and the output file path.
        var preview = e.Args.Length == 2 && e.Args[0] == "--render-preview";
        var viewModel = new MainViewModel(preview ? new LauncherConfig() : LauncherConfig.Load());
        var window = new MainWindow { DataContext = viewModel };
        MainWindow = window;
        window.Closed += (_, _) => viewModel.Dispose();
        if (!preview) window.Loaded += async (_, _) => await viewModel.InitializeAsync();
        window.Show();
        if (preview)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.ApplicationIdle, () =>
            {
                window.UpdateLayout();
                // The bitmap size comes from the window's laid-out size, rendered at 96 DPI.
                var target = new RenderTargetBitmap((int)window.ActualWidth, (int)window.ActualHeight, 96, 96, PixelFormats.Pbgra32);
                target.Render(window);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(target));
                using (var stream = File.Create(e.Args[1]))
                {
                    encoder.Save(stream);
                }
                Shutdown();
            });
        }
    }
}
