/*
 * Entry point of the setup program. It parses the command-line switches and lets only one setup
 * run at a time through a named mutex. It then either runs a silent install or uninstall through
 * Installer, or opens MainWindow in uninstall, update or install mode. Silent runs exit with code
 * 0 on success, or with code 1 after writing the exception to a temp log. Before the window opens,
 * the color dictionary is chosen from the Windows light/dark app setting.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows;
using Microsoft.Win32;

namespace SelreZo;

public partial class App
{
    /// <summary>
    /// Named mutex created with initial ownership; only the first running setup actually obtains
    /// it.
    /// </summary>
    private static Mutex? _single;

    protected override void OnStartup(StartupEventArgs e)
    {
        // Switches match whole arguments case-insensitively, so /s also selects silent mode.
        bool has(string arg) => e.Args.Any(b => b.Equals(arg, StringComparison.OrdinalIgnoreCase));
        base.OnStartup(e);

        // Uninstall mode is also chosen whenever Payload.Exists is false, whatever the other
        // switches say.
        var uninstall = has("--uninstall") || !Payload.Exists;
        var silent = has("/S");
        var autoUpdate = has("--update");
        var launch = has("/launch");
        // Only the first /D= argument counts, taken verbatim after its three-character prefix:
        // /D=C:\Apps\X gives C:\Apps\X.
        var dir = e.Args.FirstOrDefault(a => a.StartsWith("/D=", StringComparison.OrdinalIgnoreCase))?.Substring(3);

        // If another process already owns the mutex, first is false and this instance quits with
        // code 0 before showing anything.
        _single = new Mutex(true, "AlsaTro-Setup", out var first);
        if (!first)
        {
            Shutdown(0);
            return;
        }

        if (silent)
        {
            // Silent runs discard every progress report because no window exists to show them.
            var quiet = new Progress<(double Value, string Text)>(_ => { });
            try
            {
                if (uninstall)
                {
                    Installer.Uninstall(false, quiet);
                }
                else
                {
                    // The target falls back from the /D= value to the registered install folder,
                    // then to the per-user default; a desktop shortcut is made on first installs
                    // and otherwise only if one already exists.
                    var target = dir ?? Installer.InstalledDir ?? Installer.DefaultDir;
                    // Automatisch (Update beim Start): vorhandene Verknüpfungen erhalten
                    Installer.Install(target, Installer.InstalledDir == null || Installer.DesktopLinkExists, quiet,
                        waitForExit: true);
                    if (launch)
                    {
                        // With /launch the freshly installed executable is started after a
                        // successful silent install.
                        Process.Start(Path.Combine(target, Installer.ExeName));
                    }
                }
                Shutdown(0);
            }
            catch (Exception ex)
            {
                try
                {
                    // The log in the temp folder is overwritten on each failure; an error while
                    // writing it is swallowed so exit code 1 still reaches the caller.
                    File.WriteAllText(Path.Combine(Path.GetTempPath(), "AlsaTro-Setup.log"), $"[{DateTime.Now}] {ex}");
                }
                catch { }
                Shutdown(1);
            }
            return;
        }

        ApplyTheme();
        new MainWindow(uninstall ? SetupMode.Uninstall
                                 : autoUpdate ? SetupMode.Update
                                              : SetupMode.Install).Show();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // ReleaseMutex throws when this thread does not own the mutex, as in a second instance
        // that is shutting down; that exception is ignored.
        try { _single?.ReleaseMutex(); } catch { }
        base.OnExit(e);
    }

    /// <summary>Liegt der Setup-Assistent im Windows-Design oder in AlsaTro-Blau?</summary>
    private void ApplyTheme()
    {
        // A missing key or a non-integer value gives -1, which counts as light, so only an
        // explicit 0 selects the dark colors.
        var light = ReadDword(@"Software\Microsoft\Windows\CurrentVersion\Themes\Personalize",
                              "AppsUseLightTheme") != 0;
        // Replaces slot 0 of the merged dictionaries, so the application resources must already
        // hold at least one merged dictionary.
        Resources.MergedDictionaries[0] = new ResourceDictionary
        {
            Source = new Uri($"pack://application:,,,/Themes/Colors.{(light ? "Light" : "Dark")}.xaml")
        };

        if (!light)
        {
            // In dark mode the accent brushes are overridden with a brighter blue; the two subtle
            // variants reuse its RGB at alpha 48 and 96 of 255.
            var accent = System.Windows.Media.Color.FromRgb(74, 134, 234);
            Resources["AccentBrush"] = new System.Windows.Media.SolidColorBrush(accent);
            Resources["AccentHoverBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(94, 148, 238));
            Resources["AccentSubtleBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(48, accent.R, accent.G, accent.B));
            Resources["AccentSubtleStrokeBrush"] = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(96, accent.R, accent.G, accent.B));
        }
    }

    private static int ReadDword(string key, string name)
    {
        try
        {
            using var k = Registry.CurrentUser.OpenSubKey(key);
            return k?.GetValue(name) is int value ? value : -1;
        }
        catch
        {
            return -1;
        }
    }
}
