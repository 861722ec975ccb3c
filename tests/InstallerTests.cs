using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace SelreZo.Tests;

public class InstallerTests
{
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\12814222-87ee-5ae1-9e10-8eb2741fedd1";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

    private static readonly Progress<(double Value, string Text)> Quiet = new(_ => { });

    [Fact]
    public void UninstallRemovesTheInstallButLeavesForeignFilesAndValues()
    {
        using var sandbox = new Sandbox();
        var exe = sandbox.Write("AlsaTro/AlsaTro.exe");
        var dir = Path.GetDirectoryName(exe)!;
        var library = sandbox.Write("AlsaTro/launcher.dll");
        var uninstaller = sandbox.Write("AlsaTro/Uninstall AlsaTro.exe");
        var fileList = sandbox.Write("AlsaTro/install-files.txt", "AlsaTro.exe\nlauncher.dll\nresources\n");
        var asar = sandbox.Write("AlsaTro/resources/app.asar");
        var own = sandbox.Write("AlsaTro/my-notes.txt", "mine");
        using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            key.SetValue("InstallLocation", dir);
            key.SetValue("UninstallString", $"\"{uninstaller}\" --uninstall");
        }
        using (var run = Registry.CurrentUser.CreateSubKey(RunKey))
        {
            run.SetValue("AlsaTro", $"\"{exe}\" --hidden");
            run.SetValue("Foreign", "\"/opt/other/other.exe\"");
        }
        try
        {
            Installer.Uninstall(false, Quiet);

            Assert.All(new[] { exe, library, uninstaller, fileList, asar }, f => Assert.False(File.Exists(f), f));
            Assert.True(File.Exists(own));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            using var run = Registry.CurrentUser.OpenSubKey(RunKey)!;
            Assert.Null(run.GetValue("AlsaTro"));
            Assert.NotNull(run.GetValue("Foreign"));
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            using var run = Registry.CurrentUser.CreateSubKey(RunKey);
            run.DeleteValue("AlsaTro", false);
            run.DeleteValue("Foreign", false);
        }
    }

    [Fact]
    public void InstalledDirFallsBackToTheUninstallStringAndNeedsTheExe()
    {
        using var sandbox = new Sandbox();
        var exe = sandbox.Write("Old/AlsaTro.exe");
        try
        {
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                // An older setup wrote no InstallLocation and no --uninstall switch.
                key.SetValue("UninstallString", $"\"{Path.Combine(sandbox.Root, "Old", "Uninstall.exe")}\" /S");
            }
            Assert.Equal(Path.GetDirectoryName(exe), Installer.InstalledDir);
            Assert.True(Installer.IsLegacyInstall);

            File.Delete(exe);
            Assert.Null(Installer.InstalledDir);
            Assert.False(Installer.IsLegacyInstall);
        }
        finally
        {
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
        }
    }

    [Fact]
    public void CustomInstancesDirIsOnlyAFolderOutsideTheDataFolder()
    {
        using var sandbox = new Sandbox();
        var settings = Path.Combine("XDG_CONFIG_HOME", "alsatro", "settings.json");
        var outside = Path.Combine(sandbox.Root, "Instances");
        sandbox.Write(settings, $"{{\"instancesDir\": \"{outside.Replace("\\", "\\\\")}\"}}");
        Assert.Equal(outside, Installer.CustomInstancesDir);

        sandbox.Write(settings, $"{{\"instancesDir\": \"{Installer.DataDir}\"}}");
        Assert.Null(Installer.CustomInstancesDir);
    }
}
