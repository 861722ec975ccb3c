/*
 * Installs, updates and removes the app for the current user from a zip archive opened through
 * Payload. Install closes running copies and deletes the previous version's files. It then
 * extracts the archive and writes the first Payload.StubLength bytes of the running setup as the
 * uninstaller. Finally it records the top-level names in install-files.txt, creates shortcuts and
 * writes the HKCU uninstall key, which InstalledDir, InstalledVersion and IsLegacyInstall read
 * back. Uninstall reverses these steps through the same key and file list. Locked files are
 * renamed to *.old and cleared by CleanupOldFiles on a later run, while Retry turns lasting lock
 * errors into readable IOExceptions.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Microsoft.VisualBasic.FileIO;
using Microsoft.Win32;
using SearchOption = System.IO.SearchOption;

namespace SelreZo;

/// <summary>Installiert, aktualisiert und entfernt AlsaTro im aktuellen Nutzerkonto.</summary>
public static class Installer
{
    public const string AppName = "AlsaTro";
    public const string Publisher = "Example Publisher";
    public const string ExeName = "AlsaTro.exe";
    public const string UninstallerName = "Uninstall AlsaTro.exe";

    /// <summary>AppUserModelID — muss zu <c>com.alsatro.launcher</c> im Launcher passen.</summary>
    public const string AppUserModelId = "com.alsatro.launcher";

    /// <summary>
    /// One key name shared by the uninstall entry and the legacy app key.
    /// </summary>
    private const string KeyId = "12814222-87ee-5ae1-9e10-8eb2741fedd1";

    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\" + KeyId;
    private const string LegacyAppKey = @"Software\" + KeyId;
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string FileListName = "install-files.txt";

    /// <summary>
    /// Cache for MaxDirLength: null until the archive has been measured, 0 if measuring failed.
    /// </summary>
    private static int? _longestEntry;

    public static string Version
    {
        get
        {
            var info = typeof(Installer).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                       ?.InformationalVersion;
            if (!string.IsNullOrEmpty(info))
            {
                // Build metadata after '+' is dropped, so an informational version of 1.4.0+abc123
                // is reported as 1.4.0.
                return info.Split('+')[0];
            }
            var v = typeof(Installer).Assembly.GetName().Version!;
            return $"{v.Major}.{v.Minor}.{v.Build}";
        }
    }

    /// <summary>Pfad des laufenden Programms.</summary>
    public static string SelfPath => Assembly.GetExecutingAssembly().Location;

    public static string DefaultDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", AppName);

    /// <summary>Datenordner der Standard-Installation (Instanzen, Konten, Einstellungen).</summary>
    public static string DataDir =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "alsatro");

    private static string StartMenuLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "AlsaTro.lnk");

    private static string DesktopLink =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "AlsaTro.lnk");

    /// <summary>
    /// A missing key, a missing value or a non-string value all give null.
    /// </summary>
    private static string? RegValue(string name)
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue(name) as string;
    }

    /// <summary>Installationsordner aus der bestehenden Installation (Registry).</summary>
    public static string? InstalledDir
    {
        get
        {
            var dir = RegValue("InstallLocation");
            if (string.IsNullOrWhiteSpace(dir))
            {
                // Fallback: the quoted path at the start of UninstallString, e.g.
                // "\"C:\X\Uninstall AlsaTro.exe\" --uninstall" gives C:\X.
                var m = Regex.Match(RegValue("UninstallString") ?? "", "^\"([^\"]+)\"");
                dir = m.Success ? Path.GetDirectoryName(m.Groups[1].Value) : null;
            }
            // A folder counts as installed only while AlsaTro.exe still exists in it.
            return dir != null && File.Exists(Path.Combine(dir, ExeName)) ? dir : null;
        }
    }

    /// <summary>Stammt die Installation von einem älteren Installer (Deinstallation ohne --uninstall)?</summary>
    public static bool IsLegacyInstall =>
        InstalledDir != null
        && (RegValue("UninstallString") ?? "").IndexOf("--uninstall", StringComparison.OrdinalIgnoreCase) < 0;

    /// <summary>Installierte Version (DisplayVersion) oder null.</summary>
    public static string? InstalledVersion => RegValue("DisplayVersion");

    /// <summary>
    /// Only checks that the file exists, not where the shortcut points.
    /// </summary>
    public static bool DesktopLinkExists => File.Exists(DesktopLink);

    /// <summary>Läuft AlsaTro aus dem Ordner oder der bestehenden Installation (auch im Infobereich versteckt)?</summary>
    public static bool IsRunning(string dir) => AppProcesses(dir, InstalledDir).Any();

    /// <summary>Lizenztext für die Anzeige im Setup.</summary>
    public static string LicenseText
    {
        get
        {
            using var stream = typeof(Installer).Assembly.GetManifestResourceStream("LICENSE.txt");
            // Returns an empty string when no LICENSE.txt resource is embedded.
            return stream == null ? "" : new StreamReader(stream).ReadToEnd().Trim();
        }
    }

    /// <summary>Instanzenordner aus den Einstellungen, falls er nicht im Datenordner liegt.</summary>
    public static string? CustomInstancesDir
    {
        get
        {
            try
            {
                // A missing or unreadable settings file lands in the catch and yields null.
                var json = File.ReadAllText(Path.Combine(DataDir, "settings.json"));
                // Captures the JSON string value of instancesDir, allowing backslash escapes
                // inside the quotes.
                var m = Regex.Match(json, "\"instancesDir\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
                if (!m.Success)
                {
                    return null;
                }
                // Regex.Unescape turns the JSON escapes back into characters: D:\\Games in the
                // file becomes D:\Games.
                var dir = Regex.Unescape(m.Groups[1].Value).Trim();
                // Only folders outside DataDir count; an empty value, DataDir itself or any folder
                // inside it gives null.
                return dir.Length > 0 && !IsUnder(dir, DataDir) && !SamePath(dir, DataDir) ? dir : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <param name="waitForExit">Bis zu 20 s auf den Abschluss des laufenden AlsaTro warten (Update beim Start).</param>
    public static void Install(string dir, bool desktopLink, IProgress<(double Value, string Text)> progress,
                               bool waitForExit = false)
    {
        // 32-bit Windows is refused before anything on disk or in the registry is changed.
        if (!Environment.Is64BitOperatingSystem)
        {
            throw new InvalidOperationException("AlsaTro benötigt ein 64-Bit-Windows (Windows 10 oder 11).");
        }

        // The old folder is read before the registry key is rewritten further down, so a move to a
        // new folder can still be detected.
        var oldDir = InstalledDir;
        progress.Report((0.02, "AlsaTro wird beendet …"));
        // Processes are closed in both the target and the old folder; with waitForExit the app
        // gets up to 20 s to exit on its own before it is killed.
        CloseRunningApp(waitForExit ? 20000 : 0, dir, oldDir);

        using var zip = Payload.OpenArchive();
        // The top-level names of the new archive are removed before extraction and later written
        // to the new file list.
        var payload = TopLevelNames(zip);

        progress.Report((0.05, "Alte Version wird entfernt …"));
        Directory.CreateDirectory(dir);
        // Clears the previous version from the target, including names the new archive brings that
        // the old file list lacked.
        RemoveAppFiles(dir, payload);

        if (oldDir != null && !SamePath(oldDir, dir))
        {
            // Umzug: Verknüpfungen zeigen noch in den alten Ordner — vor der Kopie lösen,
            // sonst verweisen sie nach dem Umzug ins Leere
            var oldExe = Path.Combine(oldDir, ExeName);
            DeleteIfPointsTo(StartMenuLink, oldExe);
            DeleteIfPointsTo(DesktopLink, oldExe);
            RemoveAppFiles(oldDir, payload);
            try
            {
                // The old folder is deleted non-recursively, so it stays if any foreign files
                // remain in it.
                Directory.Delete(oldDir);
            }
            catch
            {
            }
        }

        // Extraction progress p from 0 to 1 maps to 0.08 to 0.88 overall; half extracted reports
        // 0.48.
        Extract(zip, dir, p => progress.Report((0.08 + p * 0.8, "Dateien werden kopiert …")));

        progress.Report((0.9, "Deinstallationsprogramm wird angelegt …"));
        var exe = Path.Combine(dir, ExeName);
        var setup = Path.Combine(dir, UninstallerName);
        // Skipped when this process is itself the uninstaller in the target folder, because a
        // running executable cannot be overwritten.
        if (!SamePath(SelfPath, setup))
        {
            MoveAside(setup); // der .old-Aufräumlauf entfernt das alte Programm wieder
            CopyStub(setup);
        }

        // Dateiliste: wird bei Update/Deinstallation entfernt
        File.WriteAllLines(Path.Combine(dir, FileListName), payload.Concat(new[] { UninstallerName, FileListName }));

        progress.Report((0.94, "Verknüpfungen werden angelegt …"));
        // The start-menu shortcut is always recreated; both shortcuts carry AppUserModelId.
        Shortcut.Create(StartMenuLink, exe, "Minecraft-Launcher", AppUserModelId);
        if (desktopLink)
        {
            Shortcut.Create(DesktopLink, exe, "Minecraft-Launcher", AppUserModelId);
        }
        else
        {
            // Without desktopLink only a desktop shortcut pointing at this exe is removed; one
            // pointing elsewhere is kept.
            DeleteIfPointsTo(DesktopLink, exe);
        }

        progress.Report((0.97, "Windows wird eingerichtet …"));
        // Both the current and the legacy key are deleted without error if absent, so the new key
        // holds only the values set below.
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(LegacyAppKey, false);
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            // EstimatedSize is in KB and clamped to fit a DWORD; 314,572,800 bytes give 307200.
            var sizeKb = DirSize(dir) / 1024;
            key.SetValue("DisplayName", AppName);
            key.SetValue("DisplayVersion", Version);
            key.SetValue("Publisher", Publisher);
            key.SetValue("DisplayIcon", exe + ",0");
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", $"\"{setup}\" --uninstall");
            key.SetValue("QuietUninstallString", $"\"{setup}\" --uninstall /S");
            key.SetValue("URLInfoAbout", "https://publisher.example");
            // InstallDate uses the yyyyMMdd form in local time.
            key.SetValue("InstallDate", DateTime.Now.ToString("yyyyMMdd"));
            key.SetValue("EstimatedSize", (int)Math.Min(int.MaxValue, sizeKb), RegistryValueKind.DWord);
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }

        progress.Report((0.98, "Installation wird abgeschlossen …"));
        // The warm-up runs after registration, and its errors are swallowed, so it cannot undo a
        // finished install.
        Vorwaermen(exe);
        progress.Report((1, "Fertig"));
    }

    /// <summary>Startet den Launcher einmal im Vorwärm-Modus (höchstens 30 s).</summary>
    private static void Vorwaermen(string exe)
    {
        try
        {
            // Starts the installed executable hidden, in its own folder, with the
            // --alsatro-vorwaermen argument.
            var info = new ProcessStartInfo(exe, "--alsatro-vorwaermen")
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(exe)!
            };
            using var process = Process.Start(info);
            // Waits up to 30 s; a process still running is killed, and a start or kill error is
            // ignored.
            if (process != null && !process.WaitForExit(30000))
            {
                try { process.Kill(); } catch { }
            }
        }
        catch
        {
        }
    }

    /// <summary>Namen der Einträge im Stammordner des Archivs — das sind die Dateien des Programms.</summary>
    private static List<string> TopLevelNames(ZipArchive zip) =>
        zip.Entries
            .Select(e => e.FullName.Replace('\\', '/').Split('/')[0])
            .Where(n => n.Length > 0)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>
    /// Writes every archive entry below dir and reports the fraction of uncompressed bytes written,
    /// from 0 to 1.
    /// </summary>
    private static void Extract(ZipArchive zip, string dir, Action<double> report)
    {
        // The trailing backslash makes the prefix check exact: for root C:\App\, a target
        // C:\App2\x does not match.
        var root = Path.GetFullPath(dir).TrimEnd('\\') + "\\";
        // At least 1, so an archive of only empty entries never divides by zero.
        var total = Math.Max(1L, zip.Entries.Sum(e => e.Length));
        long done = 0;
        var buffer = new byte[1 << 20];
        var lastPercent = -1;
        foreach (var entry in zip.Entries)
        {
            // GetFullPath collapses segments such as .. before the prefix check below.
            var target = Path.GetFullPath(Path.Combine(dir, entry.FullName));
            if (!target.StartsWith(root, StringComparison.OrdinalIgnoreCase))
            {
                continue; // Pfad verlässt den Installationsordner
            }
            // Directory entries have an empty Name and only create their folder.
            if (entry.Name.Length == 0)
            {
                Directory.CreateDirectory(target);
                continue;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // Bytes counted before this entry; every retry resets done to this value, so a partly
            // written attempt is not counted twice.
            var before = done;
            Retry(target, () =>
            {
                done = before;
                // An existing file at the target is deleted or, if locked, renamed away before the
                // new one is created.
                MoveAside(target);
                using var input = entry.Open();
                using var output = File.Create(target);
                int read;
                while ((read = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    output.Write(buffer, 0, read);
                    done += read;
                    // Reports only when the whole-number percent changes, which keeps the number
                    // of reports small however many entries there are.
                    var percent = (int)(done * 100 / total);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        report(Math.Min(1.0, done / (double)total));
                    }
                }
            });
        }
        // A final report of 1 is sent even when nothing was written.
        report(1);
    }

    /// <summary>Kopiert den Setup-Teil ohne Nutzlast als Deinstallationsprogramm.</summary>
    private static void CopyStub(string path)
    {
        // Copies only the first Payload.StubLength bytes of the running executable; a shorter file
        // ends the copy early without error.
        var length = Payload.StubLength;
        using var input = File.OpenRead(SelfPath);
        using var output = File.Create(path);
        var buffer = new byte[81920];
        while (length > 0)
        {
            var read = input.Read(buffer, 0, (int)Math.Min(buffer.Length, length));
            if (read <= 0)
            {
                break;
            }
            output.Write(buffer, 0, read);
            length -= read;
        }
    }

    /// <summary>
    /// With no registered folder, exe is empty, so the shortcut and autostart steps do nothing,
    /// while the registry keys and, if asked, the data folder are still removed.
    /// </summary>
    public static void Uninstall(bool removeData, IProgress<(double Value, string Text)> progress)
    {
        var dir = InstalledDir;
        var exe = dir == null ? "" : Path.Combine(dir, ExeName);

        progress.Report((0.1, "AlsaTro wird beendet …"));
        // No waiting here: processes from the installed folder are killed at once.
        CloseRunningApp(0, dir);

        progress.Report((0.3, "Verknüpfungen werden entfernt …"));
        DeleteIfPointsTo(StartMenuLink, exe);
        DeleteIfPointsTo(DesktopLink, exe);

        progress.Report((0.45, "Windows-Einträge werden entfernt …"));
        RemoveAutostart(exe);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        Registry.CurrentUser.DeleteSubKeyTree(LegacyAppKey, false);
        // Also drops the per-user AppUserModelId registration under Software\Classes.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\Classes\AppUserModelId\" + AppUserModelId, false);

        if (removeData && Directory.Exists(DataDir))
        {
            progress.Report((0.6, "Instanzen, Konten und Einstellungen werden in den Papierkorb gelegt …"));
            try
            {
                // Data goes to the recycle bin, not deleted outright; an error there is ignored
                // and uninstall continues.
                FileSystem.DeleteDirectory(DataDir, UIOption.OnlyErrorDialogs, RecycleOption.SendToRecycleBin);
            }
            catch
            {
            }
        }

        progress.Report((0.8, "Dateien werden entfernt …"));
        if (dir == null)
        {
            progress.Report((1, "Fertig"));
            return;
        }

        // Without extra names, only entries of the file list plus the uninstaller and the list
        // itself are removed.
        RemoveAppFiles(dir, null);
        var self = SelfPath;
        // A running uninstaller inside the folder cannot delete itself, so a hidden cmd waits
        // about two seconds via three pings, then deletes it and any *.old files and removes the
        // folder only if empty.
        if (IsUnder(self, dir))
        {
            // Setup liegt noch im Ordner: nach dem Beenden entfernen
            Process.Start(new ProcessStartInfo("cmd.exe",
                $"/c ping 127.0.0.1 -n 3 > nul & del /f /q \"{self}\" & del /f /q \"{Path.Combine(dir, "*.old")}\"" +
                $" & rmdir \"{dir}\"")
            { CreateNoWindow = true, UseShellExecute = false, WindowStyle = ProcessWindowStyle.Hidden });
        }
        else
        {
            // Otherwise the uninstaller copy is deleted directly and the folder is removed
            // non-recursively.
            TryDelete(Path.Combine(dir, UninstallerName));
            try
            {
                Directory.Delete(dir);
            }
            catch
            {
                // Ordner nicht leer oder gesperrt — er bleibt stehen
            }
        }
        progress.Report((1, "Fertig"));
    }

    /// <summary>
    /// Removes each Run value whose command contains the exe path, compared case-insensitively; an
    /// empty exe means no install is known, so nothing is removed.
    /// </summary>
    private static void RemoveAutostart(string exe)
    {
        // Anmeldestart beim aktuellen Nutzer entfernen — fremde Einträge bleiben unangetastet
        if (exe.Length == 0)
        {
            return;
        }
        using var run = Registry.CurrentUser.OpenSubKey(RunKey, true);
        if (run == null)
        {
            return;
        }
        foreach (var value in run.GetValueNames())
        {
            if (run.GetValue(value) is string data && data.IndexOf(exe, StringComparison.OrdinalIgnoreCase) >= 0)
            {
                run.DeleteValue(value, false);
            }
        }
    }

    /// <summary>Entfernt die Programmdateien aus einem Ordner — fremde Dateien bleiben.</summary>
    private static void RemoveAppFiles(string dir, IEnumerable<string>? extraNames)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        // Leftover *.old files from earlier runs are deleted first, in all subfolders.
        CleanupOldFiles(dir);
        var manifest = Path.Combine(dir, FileListName);
        // Blank lines are ignored; without a file list only extraNames and the two fixed names are
        // handled.
        var listed = File.Exists(manifest) ? File.ReadAllLines(manifest).Where(l => l.Trim().Length > 0).ToList()
                                           : new List<string>();
        var names = listed
            .Concat(extraNames ?? Array.Empty<string>())
            .Concat(new[] { UninstallerName, FileListName })
            .Distinct(StringComparer.OrdinalIgnoreCase);
        foreach (var name in names)
        {
            // Rejecting separators, drive colons, . and .. keeps every removed path directly
            // inside dir.
            if (name.IndexOfAny(new[] { '\\', '/', ':' }) >= 0 || name == "." || name == "..")
            {
                continue; // nur einfache Dateinamen zulassen
            }
            var path = Path.Combine(dir, name);
            // The running setup is never removed here, for example when it is the uninstaller
            // inside dir.
            if (SamePath(path, SelfPath))
            {
                continue;
            }
            if (Directory.Exists(path))
            {
                // A folder is deleted only if the file list names it or it holds a marker file
                // (resources with app.asar, locales with en-US.pak); an archive name that matches
                // any other folder leaves that folder alone.
                if (!listed.Contains(name, StringComparer.OrdinalIgnoreCase)
                    && !(name.Equals("resources", StringComparison.OrdinalIgnoreCase)
                         && File.Exists(Path.Combine(path, "app.asar")))
                    && !(name.Equals("locales", StringComparison.OrdinalIgnoreCase)
                         && File.Exists(Path.Combine(path, "en-US.pak"))))
                {
                    continue; // kein Electron-Ordner: eigene Dateien unangetastet lassen
                }
                Retry(path, () => Directory.Delete(path, true));
            }
            else if (File.Exists(path))
            {
                // Files are deleted or, if locked, renamed to *.old, with retries while access
                // keeps failing.
                Retry(path, () => MoveAside(path));
            }
        }
    }

    /// <summary>Höchstlänge des Installationsordners: 258 − längster Eintragspfad im Archiv.</summary>
    public static int MaxDirLength
    {
        get
        {
            // The archive is opened and measured only once per process; later reads use the cached
            // value.
            if (_longestEntry == null)
            {
                try
                {
                    using var zip = Payload.OpenArchive();
                    _longestEntry = zip.Entries.Count == 0 ? 0 : zip.Entries.Max(e => e.FullName.Length);
                }
                catch
                {
                    _longestEntry = 0;
                }
            }
            // A longest entry of 120 characters allows folders of up to 138; a failed measurement
            // allows 258.
            return 258 - _longestEntry.Value;
        }
    }

    /// <summary>Führt die Aktion aus; Windows sperrt manchmal die eben geschriebenen Dateien noch kurz.</summary>
    private static void Retry(string path, Action action)
    {
        // At most 10 attempts with 500 ms pauses, about 4.5 s of waiting in all, before giving up.
        for (var attempt = 1; ; attempt++)
        {
            try
            {
                action();
                return;
            }
            catch (PathTooLongException e)
            {
                // Too-long paths are not retried; they fail at once with a message that names
                // MaxDirLength.
                throw new IOException($"Der Installationsordner ist zu lang. Bitte einen kürzeren Ordner wählen (höchstens {MaxDirLength} Zeichen).", e);
            }
            catch (Exception e) when ((e is IOException || e is UnauthorizedAccessException) && attempt < 10)
            {
                Thread.Sleep(500);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException)
            {
                // After the tenth IO or access failure the error becomes an IOException asking the
                // user to close the app; other exception types propagate unchanged.
                throw new IOException($"„{Path.GetFileName(path)}“ wird noch verwendet. Bitte AlsaTro beenden " +
                                      "(auch das Symbol im Infobereich neben der Uhr) und erneut versuchen.", e);
            }
        }
    }

    /// <summary>Benennt eine gesperrte Datei um, damit der Rest der Installation durchläuft.</summary>
    private static void MoveAside(string path)
    {
        if (!File.Exists(path))
        {
            return;
        }
        // Delete is tried first; on failure the file is renamed to name.<32 hex digits>.old, the
        // unique suffix avoiding clashes with earlier leftovers, and a failed rename propagates to
        // the caller.
        try
        {
            File.Delete(path);
        }
        catch
        {
            // gesperrt: zur Seite legen — der Aufräumer entfernt .old-Reste später
            File.Move(path, $"{path}.{Guid.NewGuid():N}.old");
        }
    }

    private static void CleanupOldFiles(string dir)
    {
        if (!Directory.Exists(dir))
        {
            return;
        }
        // Searches subfolders too; files still locked are skipped and tried again on a later run.
        foreach (var old in Directory.GetFiles(dir, "*.old", SearchOption.AllDirectories))
        {
            try
            {
                File.Delete(old);
            }
            catch
            {
            }
        }
    }

    private static void TryDelete(string path)
    {
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Deletes a shortcut only when it points to target; a missing shortcut or empty target does
    /// nothing, and deletion is tried up to 10 times 300 ms apart, with later failures ignored.
    /// </summary>
    private static void DeleteIfPointsTo(string link, string target)
    {
        if (!File.Exists(link) || target.Length == 0)
        {
            return;
        }
        // A null target compares as an empty path, which SamePath reports as different, so the
        // shortcut is kept.
        var linked = Shortcut.Target(link);
        if (!SamePath(linked ?? "", target))
        {
            return; // fremde Verknüpfung nicht anfassen
        }
        for (var attempt = 0; attempt < 10 && File.Exists(link); attempt++)
        {
            try
            {
                File.Delete(link);
            }
            catch
            {
                Thread.Sleep(300);
            }
        }
    }

    /// <summary>Prozesse von AlsaTro aus einem der genannten Ordner (inkl. ffmpeg).</summary>
    private static IEnumerable<Process> AppProcesses(params string?[] dirs)
    {
        // Null or empty folders are dropped; with none left, nothing is yielded.
        var roots = dirs.Where(d => !string.IsNullOrEmpty(d)).Select(d => d!).ToList();
        if (roots.Count == 0)
        {
            yield break;
        }
        // Candidates are processes named like the app or ffmpeg, each kept only if its main module
        // lies inside one of the folders.
        foreach (var candidate in Process.GetProcessesByName(AppName)
                     .Concat(Process.GetProcessesByName("ffmpeg")))
        {
            string? file = null;
            try
            {
                // Reading MainModule can throw, for example when access is denied; such processes
                // are skipped.
                file = candidate.MainModule?.FileName;
            }
            catch
            {
            }
            if (file != null && roots.Any(r => IsUnder(file, r)))
            {
                yield return candidate;
            }
        }
    }

    /// <summary>
    /// Polls every 300 ms for up to waitMs until the processes exit on their own, then kills
    /// whatever remains and waits up to 10 s for each; waitMs 0 skips the polling.
    /// </summary>
    private static void CloseRunningApp(int waitMs, params string?[] dirs)
    {
        var deadline = DateTime.Now.AddMilliseconds(waitMs);
        while (waitMs > 0 && DateTime.Now < deadline && AppProcesses(dirs).Any())
        {
            Thread.Sleep(300);
        }
        // ToList takes a snapshot, so the lazy query is not re-run while processes are being
        // killed.
        foreach (var process in AppProcesses(dirs).ToList()) // auch versteckte AlsaTro im Infobereich
        {
            try
            {
                process.Kill();
                process.WaitForExit(10000);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Compares full paths ignoring case and a trailing backslash, so C:\X\ equals c:\x; paths that
    /// cannot be resolved never count as equal.
    /// </summary>
    private static bool SamePath(string a, string b)
    {
        try
        {
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                                 StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// True only for paths strictly below dir: for C:\X, C:\X\a.exe matches, but C:\X itself and
    /// C:\XY\a.exe do not.
    /// </summary>
    private static bool IsUnder(string path, string dir) =>
        Path.GetFullPath(path).StartsWith(Path.GetFullPath(dir).TrimEnd('\\') + "\\",
                                          StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Sums the byte sizes of all files below dir, recursively.
    /// </summary>
    private static long DirSize(string dir)
    {
        long total = 0;
        try
        {
            foreach (var file in Directory.EnumerateFiles(dir, "*", SearchOption.AllDirectories))
            {
                try
                {
                    total += new FileInfo(file).Length;
                }
                catch
                {
                }
            }
        }
        catch
        {
        }
        // An unreadable file is skipped and a failed enumeration stops early, so the total may be
        // partial, but no exception escapes.
        return total;
    }

    /// <summary>Größe des Datenordners in Bytes.</summary>
    public static long DataSize() => Directory.Exists(DataDir) ? DirSize(DataDir) : 0;

    /// <summary>Formatiert Bytes als KB/MB/GB für die Anzeige.</summary>
    public static string FormatSize(long bytes) =>
        bytes < 1 << 20 ? $"{Math.Max(1, bytes / 1024)} KB"
            : bytes < 1 << 30 ? $"{bytes / 1024.0 / 1024.0:0.#} MB"
            : $"{bytes / 1024.0 / 1024.0 / 1024.0:0.##} GB";
}
