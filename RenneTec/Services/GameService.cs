/*
 * Detects whether the game from a given install folder is running, and starts it. IsRunning takes
 * the executable name from the installed manifest, finds processes with that name and matches
 * their image paths against the folder. Start refuses while a pending marker exists, when nothing
 * is installed or when a copy is already running, then launches the executable resolved inside the
 * root.
 */
using System.Diagnostics;
using System.IO;

using RenneTec.Core.Services;
using RenneTec.Core.Utilities;

namespace RenneTec.Services;

public sealed class GameService
{
    public bool IsRunning(string root)
    {
        string executable;
        // An installation that cannot be read counts as running, so Start refuses rather than
        // launching over it.
        try
        {
            executable = new InstallationService(root).ReadInstalled()?.Executable ?? "Telvavio.exe";
        }
        catch (IOException)
        {
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            return true;
        }

        foreach (Process process in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(executable)))
        {
            using (process)
            {
                try
                {
                    string? path = process.MainModule?.FileName;
                    // The root gets exactly one trailing backslash, so root C:\Games\A matches
                    // C:\Games\A\bin\game.exe but not C:\Games\AB\game.exe.
                    if (path is not null && path.StartsWith(Path.GetFullPath(root).TrimEnd('\\') + '\\', StringComparison.OrdinalIgnoreCase))
                    {
                        return true;
                    }
                }
                catch (System.ComponentModel.Win32Exception)
                {
                    // When the module path cannot be read, the process is assumed to be a match.
                    return true;
                }
                catch (InvalidOperationException)
                {
                }
            }
        }

        return false;
    }

    public void Start(InstallationService installation, string[] arguments)
    {
        if (File.Exists(installation.PendingPath))
        {
            throw new IOException("Die Installation muss zuerst repariert werden.");
        }

        var manifest = installation.ReadInstalled() ?? throw new IOException("Telvavio ist noch nicht installiert.");
        if (IsRunning(installation.Root))
        {
            throw new IOException("Telvavio läuft bereits.");
        }
        var start = new ProcessStartInfo(SafePaths.Resolve(installation.Root, manifest.Executable))
        {
            WorkingDirectory = installation.Root,
            UseShellExecute = false
        };
        // ArgumentList passes each entry as a single argument, so values need no manual quoting.
        foreach (string arg in arguments)
        {
            start.ArgumentList.Add(arg);
        }

        using var process = Process.Start(start) ?? throw new IOException("Telvavio konnte nicht gestartet werden.");
        LauncherLog.Write($"Spiel gestartet: PID {process.Id}");
    }
}
