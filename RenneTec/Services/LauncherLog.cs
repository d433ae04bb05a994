/*
 * Appends timestamped lines to a log file named by the current UTC date, then keeps only the 14
 * newest files by name, which sort by date. The lock serializes writers within the process, and IO
 * and access errors are swallowed so those errors never reach the caller.
 */
using System.IO;

using RenneTec.Config;

namespace RenneTec.Services;

public static class LauncherLog
{
    private static readonly object Gate = new();

    public static string DirectoryPath => Path.Combine(LauncherConfig.DataDirectory, "Logs");

    public static void Write(string message, Exception? exception = null)
    {
        try
        {
            lock (Gate)
            {
                Directory.CreateDirectory(DirectoryPath);
                string path = Path.Combine(DirectoryPath, $"launcher-{DateTime.UtcNow:yyyy-MM-dd}.log");
                File.AppendAllText(path, $"{DateTimeOffset.Now:O} {message} {exception}\n");
                foreach (FileInfo old in new DirectoryInfo(DirectoryPath).GetFiles("launcher-*.log").OrderByDescending(f => f.Name).Skip(14))
                {
                    old.Delete();
                }
            }
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
