/*
 * Finds the Minecraft launchers installed for the current user and counts their instances, then
 * records the user's choice for a later import step. Detect runs one probe per launcher, and each
 * probe returns a FoundLauncher with a kind, display name, path and count. Safe drops results that
 * are null or have zero entries and swallows any exception, so one failing probe never stops the
 * others. The fixed MultiMC-family probes run before the shortcut scan, so portable copies found
 * through shortcuts can be skipped when their folder is already listed. WritePending stores the
 * selected kinds and paths as JSON under Installer.DataDir, or deletes that file when nothing is
 * selected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace SelreZo
{
    // Findet installierte Launcher/Instanzen und speichert, was importiert werden soll. Verschiebt sie
    // nicht selbst.
    public static class LauncherImport
    {
        /// <summary>
        /// Resolved again on every access rather than cached; this is the roaming AppData folder.
        /// </summary>
        static string AppData { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData); } }
        static string Home { get { return System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile); } }
        /// <summary>
        /// The file shared with the later import step, which does the actual moving.
        /// </summary>
        static string PendingFile { get { return Path.Combine(Installer.DataDir, "pending-import.json"); } }

        /// <summary>
        /// The order matters: DetectMinecraftLauncher reads only the first of these that exists.
        /// </summary>
        static readonly string[] ProfileFiles = { "launcher_profiles.json", "launcher_profiles_microsoft_store.json", "launcher_profiles_microsoft_store_2.json" };

        public static List<FoundLauncher> Detect()
        {
            // Jede Suche einzeln abfangen: ein Fehler darf nicht die ganze Erkennung lahmlegen.
            var found = new List<FoundLauncher>();
            // Offizieller Minecraft Launcher zuerst, dann die weiteren Launcher.
            Safe(DetectMinecraftLauncher, found);
            Safe(DetectCurseForge, found);
            Safe(DetectModrinthApp, found);
            // Die MultiMC-Familie gibt es in mehreren Ablegern. Ihre Instanzen liegen standardmäßig unter
            // %APPDATA%, bei einem Portable-Download aber neben der Anwendung selbst, die man nur über
            // Desktop- und Startmenüverknüpfungen findet.
            Safe(() => DetectMultiMc("Prism Launcher", Path.Combine(AppData, "PrismLauncher")), found);
            Safe(() => DetectMultiMc("PolyMC", Path.Combine(AppData, "PolyMC")), found);
            // A shortcut to an installed copy, such as %APPDATA%\PrismLauncher\prismlauncher.exe,
            // gives the same root as the fixed probe above. It is skipped here so the launcher is
            // not listed twice.
            foreach (var (name, root) in PortableMultiMcFromShortcuts())
            {
                // Only compares against entries already found. A root whose fixed probe counted
                // zero instances was never added, so it is probed again here and dropped again.
                if (found.Exists(f => f.Kind == "mmc" && SamePath(f.Path, root))) continue;
                Safe(() => DetectMultiMc(name, root), found);
            }
            Safe(DetectTechnic, found);
            return found;
        }

        /// <summary>
        /// Adds only results with at least one entry, so a launcher folder without instances never
        /// shows up.
        /// </summary>
        static void Safe(Func<FoundLauncher> probe, List<FoundLauncher> found)
        {
            try
            {
                FoundLauncher result = probe();
                if (result != null && result.Count > 0) found.Add(result);
            }
            catch { }
        }

        static FoundLauncher DetectMinecraftLauncher()
        {
            string root = Path.Combine(AppData, ".minecraft");
            // Takes the first profile file that exists in ProfileFiles order; if none exists, no
            // result is produced.
            string cfg = ProfileFiles.Select(f => Path.Combine(root, f)).FirstOrDefault(File.Exists);
            if (cfg == null) return null;
            // The serializer's default length limit is raised so that large profile files still
            // deserialize.
            var ser = new System.Web.Script.Serialization.JavaScriptSerializer { MaxJsonLength = int.MaxValue };
            object o = null;
            // Returns null when the root has no "profiles" entry or that entry is not an object.
            // Malformed JSON throws, and Safe catches it.
            if (ser.Deserialize<Dictionary<string, object>>(File.ReadAllText(cfg, System.Text.Encoding.UTF8).TrimStart('\uFEFF'))?.TryGetValue("profiles", out o) != true || !(o is Dictionary<string, object> profiles)) return null;
            // Die automatisch angelegten Profile "latest-release" und "latest-snapshot" sind keine echten
            // Instanzen; gezählt wird nur, was einen Namen oder eine Version trägt.
            int c = profiles.Values.OfType<Dictionary<string, object>>().Count(profile =>
            {
                // A missing or non-string type becomes "", so such a profile is judged only by its
                // name or version.
                var type = (Get(profile, "type") ?? "").Trim().ToLowerInvariant();
                if (type == "latest-release" || type == "latest-snapshot") return false;
                return !string.IsNullOrWhiteSpace(Get(profile, "name")) ||
                       !string.IsNullOrWhiteSpace(Get(profile, "lastVersionId"));
            });
            // For example, a count of 1 gives "Profil" and 3 gives "Profile"; a count of 0 is
            // dropped by Safe.
            return new FoundLauncher("mc", "Minecraft Launcher", root, c, c == 1 ? "Profil" : "Profile");
        }

        static string Get(Dictionary<string, object> d, string key)
        {
            object o;
            // A value that is not a string, such as a number under "name", yields null just like a
            // missing key.
            return d.TryGetValue(key, out o) ? o as string : null;
        }

        static FoundLauncher DetectCurseForge()
        {
            // Both spellings are tried and the first existing folder wins; on a case-insensitive
            // file system they point to the same folder.
            string[] roots = { Path.Combine(Home, "curseforge", "minecraft", "Instances"), Path.Combine(Home, "CurseForge", "minecraft", "Instances") };
            string instances = roots.FirstOrDefault(Directory.Exists);
            if (instances == null) return null;
            string[] markers = { "minecraftinstance.json", "instance.json", "mods", "config", "resourcepacks", "shaderpacks", "saves", "options.txt" };
            // A subfolder counts as soon as any one marker exists, for example a folder that holds
            // only "saves".
            int c = Directory.GetDirectories(instances).Count(d => markers.Any(m => Exists(d, m)));
            return new FoundLauncher("cf", "CurseForge", instances, c, c == 1 ? "Instanz" : "Instanzen");
        }

        static FoundLauncher DetectModrinthApp()
        {
            string[] roots = { Path.Combine(AppData, "ModrinthApp"), Path.Combine(AppData, "com.modrinth.theseus") };
            // A root counts only if it has a profiles subfolder. The reported path is the root
            // itself, while CurseForge reports its Instances folder.
            string root = roots.FirstOrDefault(d => Directory.Exists(Path.Combine(d, "profiles")));
            if (root == null) return null;
            string[] markers = { "profile.json", "mods", "config", "resourcepacks", "shaderpacks", "saves", "options.txt" };
            int c = Directory.GetDirectories(Path.Combine(root, "profiles")).Count(d => markers.Any(m => Exists(d, m)));
            return new FoundLauncher("mr", "Modrinth App", root, c, c == 1 ? "Instanz" : "Instanzen");
        }

        static FoundLauncher DetectMultiMc(string name, string root)
        {
            // The reported path is the launcher root, not the instances folder, because Detect
            // compares roots from the shortcut scan against it.
            string instances = Path.Combine(root, "instances");
            if (!Directory.Exists(instances)) return null;
            // Ein Instanzordner ohne instance.cfg ist nur ein zurückgebliebener Ordner, keine Instanz.
            var dirs = Directory.GetDirectories(instances).Where(d => File.Exists(Path.Combine(d, "instance.cfg"))).ToList();
            // All family members share the kind "mmc", and the duplicate check in Detect depends
            // on that.
            return new FoundLauncher("mmc", name, root, dirs.Count, dirs.Count == 1 ? "Instanz" : "Instanzen");
        }

        // Programmdateien der MultiMC-Familie und ihr Anzeigename.
        static readonly Dictionary<string, string> MultiMcExes = new Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase)
        {
            { "MultiMC.exe", "MultiMC" }, { "prismlauncher.exe", "Prism Launcher" }, { "polymc.exe", "PolyMC" },
        };

        // Die portablen Fassungen laufen aus dem Ordner, der ihre Programmdatei enthält. Den Ordner liefern
        // die Verknüpfungen auf dem Desktop und im Startmenü (des Benutzers und aller Benutzer).
        static IEnumerable<(string Name, string Root)> PortableMultiMcFromShortcuts()
        {
            // The desktops are searched only at the top level, while the Start menu folders are
            // searched with all their subfolders.
            var searchRoots = new (string Path, SearchOption Option)[]
            {
                (System.Environment.GetFolderPath(System.Environment.SpecialFolder.DesktopDirectory), SearchOption.TopDirectoryOnly),
                (System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonDesktopDirectory), SearchOption.TopDirectoryOnly),
                (System.Environment.GetFolderPath(System.Environment.SpecialFolder.Programs), SearchOption.AllDirectories),
                (System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonPrograms), SearchOption.AllDirectories),
            };
            var seen = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            foreach (var (searchRoot, option) in searchRoots)
            {
                string[] links;
                // A missing or empty folder gives no links. An error while listing, such as denied
                // access, skips just that folder.
                try { links = string.IsNullOrEmpty(searchRoot) || !Directory.Exists(searchRoot) ? Array.Empty<string>() : Directory.GetFiles(searchRoot, "*.lnk", option); }
                catch { continue; }
                foreach (string link in links)
                {
                    string target = Shortcut.Target(link);
                    // The executable name is matched without regard to case, so
                    // "PrismLauncher.exe" also maps to "Prism Launcher".
                    if (string.IsNullOrEmpty(target) || !MultiMcExes.TryGetValue(Path.GetFileName(target), out string name)) continue;
                    string root = Path.GetDirectoryName(target);
                    // A target folder without an instances folder is skipped, so shortcuts to
                    // copies that have never been used give nothing.
                    if (root == null || !Directory.Exists(Path.Combine(root, "instances"))) continue;
                    // The same root reached from both the desktop and the Start menu is returned
                    // once; the comparison ignores case.
                    if (!seen.Add(root)) continue;
                    yield return (name, root);
                }
            }
        }

        static bool SamePath(string a, string b)
        {
            // Trimming the trailing backslash makes "C:\X\" and "C:\X" equal, and GetFullPath
            // resolves relative segments first.
            return string.Equals(Path.GetFullPath(a).TrimEnd('\\'), Path.GetFullPath(b).TrimEnd('\\'),
                System.StringComparison.OrdinalIgnoreCase);
        }

        static FoundLauncher DetectTechnic()
        {
            // Here the reported path is the modpacks folder itself.
            string root = Path.Combine(AppData, ".technic", "modpacks");
            if (!Directory.Exists(root)) return null;
            string[] markers = { "bin", "mods", "config", "saves", "resourcepacks", "options.txt" };
            int c = Directory.GetDirectories(root).Count(d => markers.Any(m => Exists(d, m)));
            return new FoundLauncher("technic", "Technic Launcher", root, c, c == 1 ? "Modpack" : "Modpacks");
        }

        static bool Exists(string dir, string name)
        {
            string p = Path.Combine(dir, name);
            // A marker can be either a file or a folder.
            return File.Exists(p) || Directory.Exists(p);
        }

        // Speichert, was importiert werden soll; das Verschieben selbst passiert später.
        public static void WritePending(IReadOnlyCollection<FoundLauncher> selected)
        {
            if (selected.Count == 0)
            {
                // Eine alte Anweisung darf nicht weiter gelten.
                try { if (File.Exists(PendingFile)) File.Delete(PendingFile); } catch { }
                return;
            }
            // The result looks like {"sources":[{"kind":"mc","path":"..."}]}, in the order of the
            // selection.
            var data = new Dictionary<string, object>
            {
                { "sources", selected.Select(s => new Dictionary<string, string> { { "kind", s.Kind }, { "path", s.Path } }).ToList() },
            };
            // Creates the data folder if needed, since the write below would fail without it.
            Directory.CreateDirectory(Installer.DataDir);
            // Written as UTF-8 without a byte order mark.
            File.WriteAllText(PendingFile, new System.Web.Script.Serialization.JavaScriptSerializer().Serialize(data), new System.Text.UTF8Encoding(false));
        }
    }
}
