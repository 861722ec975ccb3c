using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using Xunit;

namespace SelreZo.Tests;

public class LauncherImportTests
{
    [Fact]
    public void DetectCountsRealInstancesAndWritePendingKeepsTheChoice()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("XDG_CONFIG_HOME/.minecraft/launcher_profiles.json",
                      "\uFEFF{\"profiles\": {\"a\": {\"type\": \"latest-release\", \"lastVersionId\": \"latest-release\"},"
                      + " \"b\": {\"type\": \"custom\", \"name\": \"Modded\", \"lastVersionId\": \"1.20.1\"}}}");
        sandbox.Write("XDG_CONFIG_HOME/PrismLauncher/instances/Survival/instance.cfg");
        Directory.CreateDirectory(Path.Combine(sandbox.AppData, "PrismLauncher", "instances", "leftover"));
        Directory.CreateDirectory(Path.Combine(sandbox.AppData, "PolyMC", "instances", "leftover"));
        // A link the shell cannot read is skipped, not fatal to the scan.
        sandbox.Write("XDG_DESKTOP_DIR/Broken.lnk", "not a shell link");

        var found = LauncherImport.Detect();

        Assert.Equal(new[] { "mc Minecraft Launcher 1 Profil", "mmc Prism Launcher 1 Instanz" },
                     found.Select(f => $"{f.Kind} {f.Name} {f.Count} {f.Unit}"));
        Assert.Equal(Path.Combine(sandbox.AppData, "PrismLauncher"), found[1].Path);

        var pending = Path.Combine(sandbox.AppData, "alsatro", "pending-import.json");
        LauncherImport.WritePending(found.Skip(1).ToList());
        var written = new JavaScriptSerializer()
            .Deserialize<Dictionary<string, List<Dictionary<string, string>>>>(File.ReadAllText(pending));
        var source = Assert.Single(written["sources"]);
        Assert.Equal("mmc", source["kind"]);
        Assert.Equal(found[1].Path, source["path"]);

        LauncherImport.WritePending(new List<FoundLauncher>());
        Assert.False(File.Exists(pending));
    }

    [Fact]
    public void AnUnreadableProfileFileDropsOnlyThatLauncher()
    {
        using var sandbox = new Sandbox();
        sandbox.Write("XDG_CONFIG_HOME/.minecraft/launcher_profiles.json", "{ broken");
        sandbox.Write("XDG_CONFIG_HOME/.technic/modpacks/pack/mods/a.jar");

        Assert.Equal(new[] { "Technic Launcher" }, LauncherImport.Detect().Select(f => f.Name));
    }
}
