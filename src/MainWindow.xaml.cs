using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SelreZo;

/// <summary>Setup-Fenster für Installation, Update und Deinstallation.</summary>
public partial class MainWindow
{
    private readonly SetupMode _mode;
    private readonly Progress<(double Value, string Text)> _progress;

    /// <summary>Ordner der fertigen Installation; danach startet die Hauptschaltfläche AlsaTro.</summary>
    private string? _installed;

    public MainWindow(SetupMode mode)
    {
        InitializeComponent();
        _mode = mode;
        // Created on the UI thread, so reports from the worker land there.
        _progress = new Progress<(double Value, string Text)>(p =>
        {
            Bar.Value = p.Value;
            Status.Text = p.Text;
        });

        var installedDir = Installer.InstalledDir;
        // The same target and shortcut choice as on the silent path.
        FolderBox.Text = installedDir ?? Installer.DefaultDir;
        DesktopBox.IsChecked = installedDir == null || Installer.DesktopLinkExists;
        switch (mode)
        {
            case SetupMode.Install:
                var installedVersion = Installer.InstalledVersion;
                Heading.Text = installedVersion == null
                    ? $"AlsaTro {Installer.Version} installieren"
                    : $"AlsaTro von {installedVersion} auf {Installer.Version} aktualisieren";
                if (Installer.IsLegacyInstall)
                {
                    AddNote("Die vorhandene Installation stammt von einem älteren Setup; sie wird ersetzt, "
                            + "Instanzen und Einstellungen bleiben erhalten.");
                }
                LicenseBox.Text = Installer.LicenseText;
                LicenseBox.Visibility = LicenseBox.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
                foreach (var launcher in LauncherImport.Detect())
                {
                    LauncherList.Children.Add(new CheckBox
                    {
                        Content = $"{launcher.Name}: {launcher.Count} {launcher.Unit}",
                        ToolTip = launcher.Path,
                        Tag = launcher
                    });
                }
                // The list holds its heading, so a single child means no launcher was found.
                ImportPanel.Visibility = LauncherList.Children.Count > 1 ? Visibility.Visible : Visibility.Collapsed;
                if (Installer.IsRunning(FolderBox.Text))
                {
                    AddNote("AlsaTro läuft gerade und wird für die Installation beendet.");
                }
                InstallPanel.Visibility = Visibility.Visible;
                ActionButton.Content = "Installieren";
                break;
            case SetupMode.Update:
                Heading.Text = $"AlsaTro wird auf {Installer.Version} aktualisiert";
                ActionButton.Visibility = Visibility.Collapsed;
                Loaded += async (_, _) => await RunAsync();
                break;
            default:
                Heading.Text = "AlsaTro deinstallieren";
                RemoveDataBox.Content = "Auch Instanzen, Konten und Einstellungen entfernen "
                                        + $"({Installer.FormatSize(Installer.DataSize())})";
                RemoveDataBox.Visibility = Visibility.Visible;
                var custom = Installer.CustomInstancesDir;
                if (custom != null)
                {
                    AddNote($"Der Instanzenordner „{custom}“ bleibt erhalten.");
                }
                if (installedDir != null && Installer.IsRunning(installedDir))
                {
                    AddNote("AlsaTro läuft gerade und wird beendet.");
                }
                ActionButton.Content = "Deinstallieren";
                break;
        }
    }

    private void AddNote(string text) =>
        Notes.Children.Add(new Border
        {
            Style = (Style)FindResource("Note"),
            Child = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }
        });

    private async void ActionButton_Click(object sender, RoutedEventArgs e)
    {
        if (_installed != null)
        {
            Launch(_installed);
            return;
        }
        await RunAsync();
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => Close();

    private async Task RunAsync()
    {
        var folder = FolderBox.Text.Trim();
        if (_mode == SetupMode.Install && (folder.Length == 0 || folder.Length > Installer.MaxDirLength))
        {
            MessageBox.Show(this, folder.Length == 0
                                ? "Bitte einen Zielordner angeben."
                                : $"Der Zielordner ist zu lang (höchstens {Installer.MaxDirLength} Zeichen).",
                            Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        var desktopLink = DesktopBox.IsChecked == true;
        var removeData = RemoveDataBox.IsChecked == true;
        var selected = LauncherList.Children.OfType<CheckBox>().Where(b => b.IsChecked == true)
                                   .Select(b => (FoundLauncher)b.Tag).ToList();

        SetBusy(true);
        try
        {
            await Task.Run(() =>
            {
                if (_mode == SetupMode.Uninstall)
                {
                    Installer.Uninstall(removeData, _progress);
                    return;
                }
                Installer.Install(folder, desktopLink, _progress, waitForExit: _mode == SetupMode.Update);
                if (_mode == SetupMode.Install)
                {
                    LauncherImport.WritePending(selected);
                }
            });
        }
        catch (Exception ex)
        {
            Status.Text = ex.Message;
            ActionButton.Content = "Erneut versuchen";
            ActionButton.Visibility = Visibility.Visible;
            SetBusy(false);
            return;
        }

        switch (_mode)
        {
            case SetupMode.Install:
                _installed = folder;
                Status.Text = "AlsaTro ist installiert.";
                ActionButton.Content = "AlsaTro starten";
                CloseButton.Content = "Schließen";
                ActionButton.IsEnabled = CloseButton.IsEnabled = true;
                break;
            case SetupMode.Update:
                Launch(folder);
                break;
            default:
                Close();
                break;
        }
    }

    private void SetBusy(bool busy) =>
        ActionButton.IsEnabled = CloseButton.IsEnabled = InstallPanel.IsEnabled = RemoveDataBox.IsEnabled = !busy;

    private void Launch(string folder)
    {
        Process.Start(Path.Combine(folder, Installer.ExeName));
        Close();
    }
}
