/*
 * Code-behind for the borderless main window: title-bar dragging, minimize and close buttons, and
 * a guard that refuses to close while the view model is busy.
 */
using RenneTec.ViewModels;
using System.Windows;
using System.Windows.Input;

namespace RenneTec;

public partial class MainWindow : Window
{
    public MainWindow() => InitializeComponent();
    private void DragTitle(object sender, MouseButtonEventArgs e) { if (e.ChangedButton == MouseButton.Left) DragMove(); }
    private void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;
    private void CloseWindow(object sender, RoutedEventArgs e) => Close();
    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The close is cancelled after requesting cancellation, so a later close attempt is needed
        // once IsBusy is false.
        if (DataContext is MainViewModel viewModel && viewModel.IsBusy) {
            viewModel.CancelCommand.Execute(null);
            e.Cancel = true;
        }
        base.OnClosing(e);
    }
}
