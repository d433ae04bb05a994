/*
 * Dialog that edits the manifest URLs, install folder and game server gateway. The gateway is
 * stored inside the game argument array as the value after "--gateway", so it is read from there
 * on open and rewritten there on save. Saving builds and persists a new config first. Only then
 * does it copy the edited fields into the shared config object, so a save that throws leaves that
 * object unchanged.
 */
using RenneTec.Config;
using Microsoft.Win32;
using System;
using System.Linq;
using System.Windows;

namespace RenneTec;

public partial class SettingsWindow : Window
{
    private readonly LauncherConfig config;

    public SettingsWindow(LauncherConfig config)
    {
        InitializeComponent();
        this.config = config;
        GameUrl.Text = config.GameManifestUrl;
        LauncherUrl.Text = config.LauncherManifestUrl;
        InstallPath.Text = config.InstallDirectory;
        var gatewayIndex = Array.IndexOf(config.GameArguments, "--gateway");
        // If the flag is absent or is the last argument, the default gateway is shown.
        Gateway.Text = gatewayIndex >= 0 && gatewayIndex + 1 < config.GameArguments.Length ? config.GameArguments[gatewayIndex + 1] : LauncherConfig.DefaultGateway;
    }

    private void Browse(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Installationsordner für Telvavio" };
        if (dialog.ShowDialog(this) == true) InstallPath.Text = dialog.FolderName;
    }

    private void Save(object sender, RoutedEventArgs e)
    {
        try
        {
            // A blank or malformed host is rejected; the message appears in Error and the dialog
            // stays open.
            if (Uri.CheckHostName(Gateway.Text.Trim()) == UriHostNameType.Unknown)
                throw new System.ArgumentException("Bitte einen gültigen Spielserver angeben.");
            var arguments = config.GameArguments.ToList();
            var index = arguments.IndexOf("--gateway");
            // Removes the flag and, if present, its value at the same index. For example,
            // ["-x","--gateway","h"] becomes ["-x"], and the new pair is then appended at the end.
            if (index >= 0) { arguments.RemoveAt(index); if (index < arguments.Count) arguments.RemoveAt(index); }
            arguments.AddRange(new[] { "--gateway", Gateway.Text.Trim() });
            var updated = new LauncherConfig
            {
                GameManifestUrl = GameUrl.Text.Trim(),
                LauncherManifestUrl = LauncherUrl.Text.Trim(),
                PatchNotesUrl = config.PatchNotesUrl,
                InstallDirectory = InstallPath.Text.Trim(),
                GameArguments = arguments.ToArray(),
                CheckIntervalMinutes = config.CheckIntervalMinutes,
                ConnectionDefaultsVersion = config.ConnectionDefaultsVersion
            };
            updated.Save();
            config.GameManifestUrl = updated.GameManifestUrl;
            config.LauncherManifestUrl = updated.LauncherManifestUrl;
            config.InstallDirectory = updated.InstallDirectory;
            config.GameArguments = updated.GameArguments;
            DialogResult = true;
        }
        catch (Exception exception) { Error.Text = exception.Message; }
    }
}
