/*
 * Turns any copy launched from elsewhere into an installer for the per-user LocalAppData path.
 * That copy posts an exit request to a loopback endpoint and kills the remaining processes running
 * the installed file. It then copies itself over that file, registers, launches the installed copy
 * with --installed, and shuts down. The installed copy re-registers and takes a named mutex to
 * stay the only instance; if the mutex is already held, it posts a restore request instead and
 * exits. Otherwise it shows the main window, hidden when started with --background.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using Microsoft.Win32;

namespace LemonLyrics;

public partial class App : System.Windows.Application
{
    /// <summary>
    /// Kept in a field so the named mutex stays owned for the life of this process; a later
    /// instance then gets createdNew false.
    /// </summary>
    private Mutex? _mutex;
    protected override async void OnStartup(System.Windows.StartupEventArgs e)
    {
        base.OnStartup(e);
        var installedPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "LemonLyrics", "LemonLyrics.exe");
        var currentPath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "LemonLyrics.exe");

        // Full paths compared case-insensitively, so a relative or differently cased path to the
        // installed file still counts as the installed copy.
        if (!Path.GetFullPath(currentPath).Equals(Path.GetFullPath(installedPath), StringComparison.OrdinalIgnoreCase))
        {
            Directory.CreateDirectory(Path.GetDirectoryName(installedPath)!);
            try
            {
                // Failures are ignored, so with nothing listening the copy goes straight to
                // killing processes; the 600 ms pause gives a running instance time to exit first.
                await new HttpClient().PostAsync("http://127.0.0.1:17865/exit", null);
                await Task.Delay(600);
            }
            catch { }

            foreach (var process in Process.GetProcessesByName("LemonLyrics"))
            {
                try
                {
                    // This copy may share the process name, so it skips itself; MainModule access
                    // errors are swallowed per process and that process is left alone.
                    if (process.Id == Environment.ProcessId) continue;
                    if (string.Equals(process.MainModule?.FileName, installedPath, StringComparison.OrdinalIgnoreCase))
                    {
                        process.Kill(true);
                        process.WaitForExit(2500);
                    }
                }
                catch { }
            }

            // Runs only after the kills above, since a running installed executable would hold the
            // file open and the overwrite would fail.
            File.Copy(currentPath, installedPath, overwrite: true);
            RegisterProtocol(installedPath);
            Process.Start(new ProcessStartInfo(installedPath, "--installed") { UseShellExecute = true });
            Shutdown();
            return;
        }

        RegisterProtocol(installedPath);

        // Created as initially owned; createdNew is false when another process in this session
        // already holds the name.
        _mutex = new Mutex(true, "Local\\LemonLyricsSingleInstance", out var createdNew);
        if (!createdNew)
        {
            try { await new HttpClient().PostAsync("http://127.0.0.1:17865/restore", null); } catch { }
            Shutdown();
            return;
        }

        // Matching is case-insensitive, so --Background also starts hidden.
        var background = e.Args.Any(arg => arg.Equals("--background", StringComparison.OrdinalIgnoreCase));
        var window = new MainWindow();
        MainWindow = window;
        window.Show();
        if (background) window.Hide();
    }

    private static void RegisterProtocol(string executablePath)
    {
        // Writes under HKCU, so no elevation is needed; the empty "URL Protocol" value marks
        // lemonlyrics as a URL scheme whose open command passes the whole URL as %1, and the Run
        // value starts the installed copy with --background at logon. Every startup rewrites both,
        // so they follow the current executable path.
        using var key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\lemonlyrics");
        key.SetValue(null, "URL:Lemon Lyrics Protocol");
        key.SetValue("URL Protocol", "");
        using var command = key.CreateSubKey(@"shell\open\command");
        command.SetValue(null, $"\"{executablePath}\" \"%1\"");

        using var startup = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        startup.SetValue("LemonLyrics", $"\"{executablePath}\" --background");
    }
}
