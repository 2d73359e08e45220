using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace KhorinisOnlineUpdater;

internal sealed class MainForm : Form
{
    private readonly Uri _manifestUri;
    private readonly string? _argumentPath;
    private readonly UpdaterSettings _settings;
    private readonly TextBox _pathTextBox = new();
    private readonly TextBox _logTextBox = new();
    private readonly Button _browseButton = new();
    private readonly Button _updateButton = new();
    private readonly Button _launchButton = new();
    private readonly ProgressBar _progressBar = new();
    private readonly Label _statusLabel = new();
    private DistributionManifest? _verifiedManifest;

    public MainForm(Uri manifestUri, string? argumentPath)
    {
        _manifestUri = manifestUri;
        _argumentPath = argumentPath;
        _settings = SettingsStore.Load();

        BuildInterface();
    }

    protected override void OnShown(EventArgs e)
    {
        base.OnShown(e);
        _pathTextBox.Text = DetectGothicRoot() ?? _settings.GothicRoot;
        AppendLog("Der Updater akzeptiert ausschließlich kryptografisch signierte Khorinis-Dateien.");
        AppendLog($"Manifest: {_manifestUri}");
    }

    private void BuildInterface()
    {
        Text = "Khorinis Online – Client-Updater";
        StartPosition = FormStartPosition.CenterScreen;
        MinimumSize = new Size(760, 520);
        Size = new Size(800, 560);
        Font = new Font("Segoe UI", 10F);

        var title = new Label
        {
            Text = "Khorinis Online",
            Font = new Font("Segoe UI Semibold", 20F),
            AutoSize = true,
            Location = new Point(24, 20)
        };

        var subtitle = new Label
        {
            Text = "Prüft und installiert alle benötigten projektspezifischen Clientdateien.",
            AutoSize = true,
            Location = new Point(27, 62)
        };

        var pathLabel = new Label
        {
            Text = "Gothic-II-Verzeichnis",
            AutoSize = true,
            Location = new Point(27, 104)
        };

        _pathTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _pathTextBox.Location = new Point(30, 128);
        _pathTextBox.Size = new Size(620, 30);

        _browseButton.Text = "Auswählen …";
        _browseButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
        _browseButton.Location = new Point(660, 126);
        _browseButton.Size = new Size(110, 34);
        _browseButton.Click += BrowseButtonOnClick;

        _updateButton.Text = "Prüfen und aktualisieren";
        _updateButton.Location = new Point(30, 178);
        _updateButton.Size = new Size(220, 42);
        _updateButton.Click += UpdateButtonOnClick;

        _launchButton.Text = "Khorinis Online starten";
        _launchButton.Location = new Point(264, 178);
        _launchButton.Size = new Size(220, 42);
        _launchButton.Enabled = false;
        _launchButton.Click += LaunchButtonOnClick;

        _progressBar.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top;
        _progressBar.Location = new Point(30, 240);
        _progressBar.Size = new Size(740, 22);

        _statusLabel.Text = "Bereit zur Prüfung.";
        _statusLabel.AutoSize = true;
        _statusLabel.Location = new Point(30, 272);

        _logTextBox.Anchor = AnchorStyles.Left | AnchorStyles.Right | AnchorStyles.Top | AnchorStyles.Bottom;
        _logTextBox.Location = new Point(30, 306);
        _logTextBox.Size = new Size(740, 190);
        _logTextBox.Multiline = true;
        _logTextBox.ReadOnly = true;
        _logTextBox.ScrollBars = ScrollBars.Vertical;
        _logTextBox.BackColor = Color.FromArgb(24, 24, 27);
        _logTextBox.ForeColor = Color.Gainsboro;

        Controls.AddRange(
        [
            title, subtitle, pathLabel, _pathTextBox, _browseButton,
            _updateButton, _launchButton, _progressBar, _statusLabel, _logTextBox
        ]);
    }

    private void BrowseButtonOnClick(object? sender, EventArgs e)
    {
        using var dialog = new FolderBrowserDialog
        {
            Description = "Wähle den Gothic-II-Hauptordner aus, der die Ordner System und Multiplayer enthält.",
            UseDescriptionForTitle = true,
            ShowNewFolderButton = false,
            InitialDirectory = Directory.Exists(_pathTextBox.Text)
                ? _pathTextBox.Text
                : string.Empty
        };

        if (dialog.ShowDialog(this) == DialogResult.OK)
            _pathTextBox.Text = dialog.SelectedPath;
    }

    /// <summary>
    /// async void is acceptable only as an event handler; every exception is caught below so none
    /// escapes to the message loop.
    /// </summary>
    private async void UpdateButtonOnClick(object? sender, EventArgs e)
    {
        ToggleControls(false);
        // Launch stays disabled until a fresh run verifies a manifest, so a failed run can never
        // start with a stale one.
        _launchButton.Enabled = false;
        _verifiedManifest = null;

        try
        {
            using var service = new UpdaterService(_manifestUri, null);
            var progress = new Progress<UpdateProgress>(p =>
            {
                // Maximum is raised to at least 1 and Value clamped, because a zero total or
                // out-of-range count would make ProgressBar throw.
                _progressBar.Maximum = Math.Max(p.Total, 1);
                _progressBar.Value = Math.Clamp(p.Completed, 0, _progressBar.Maximum);
                _statusLabel.Text = p.Message;
                AppendLog(p.Message);
            });

            var result = await service.VerifyAndInstallAsync(
                _pathTextBox.Text,
                _settings.HighestAcceptedRelease,
                progress,
                CancellationToken.None);

            _verifiedManifest = result.Manifest;
            // The path is validated again here, so only a normalised root that passed the check is
            // stored.
            _settings.GothicRoot = UpdaterService.ValidateGothicRoot(_pathTextBox.Text);
            // Max keeps the rollback floor monotonic: a release 5 after a stored 7 still leaves 7.
            _settings.HighestAcceptedRelease = Math.Max(
                _settings.HighestAcceptedRelease,
                result.Manifest.ReleaseVersion);
            // Settings are saved only after a successful install, so a failed run never moves the
            // floor or the stored folder.
            SettingsStore.Save(_settings);

            _statusLabel.Text = "Client vollständig und startbereit.";
            AppendLog($"Signatur gültig. {result.InstalledFiles} Datei(en) installiert, {result.CurrentFiles} bereits aktuell.");
            _launchButton.Enabled = true;
        }
        catch (Exception exception)
        {
            _statusLabel.Text = "Aktualisierung fehlgeschlagen.";
            AppendLog("FEHLER: " + exception.Message);
            MessageBox.Show(this, exception.Message, "Khorinis-Updater",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            // Runs on both success and failure so the form never stays locked with a wait cursor.
            ToggleControls(true);
        }
    }

    private void LaunchButtonOnClick(object? sender, EventArgs e)
    {
        // Launch is only possible with a manifest from the last successful verification.
        if (_verifiedManifest is null)
            return;

        try
        {
            // Uses the root stored by the last successful verification, not the text box, which may
            // have been edited since while Launch stayed enabled.
            UpdaterService.LaunchGame(_settings.GothicRoot, _verifiedManifest.Connect);
            Close();
        }
        catch (Exception exception)
        {
            MessageBox.Show(this, exception.Message, "Spielstart fehlgeschlagen",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    private void ToggleControls(bool enabled)
    {
        _pathTextBox.Enabled = enabled;
        _browseButton.Enabled = enabled;
        _updateButton.Enabled = enabled;
        Cursor = enabled ? Cursors.Default : Cursors.WaitCursor;
    }

    private void AppendLog(string text)
    {
        if (_logTextBox.TextLength > 0)
            _logTextBox.AppendText(Environment.NewLine);

        _logTextBox.AppendText($"[{DateTime.Now:HH:mm:ss}] {text}");
    }

    private string? DetectGothicRoot()
    {
        // Order sets priority: the command-line path wins, then the stored folder, the updater's
        // own folder and its parent, the working directory, and Steam libraries last.
        var candidates = new List<string?>
        {
            _argumentPath,
            _settings.GothicRoot,
            AppContext.BaseDirectory,
            Directory.GetParent(AppContext.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar))?.FullName,
            Environment.CurrentDirectory
        };
        candidates.AddRange(DetectSteamCandidates());

        // Blank entries are dropped and case-insensitive duplicates checked once; the first
        // candidate that validates is returned.
        foreach (var candidate in candidates.Where(path => !string.IsNullOrWhiteSpace(path))
                                             .Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                // ValidateGothicRoot signals an invalid folder by throwing, so each candidate is
                // tried inside try/catch.
                return UpdaterService.ValidateGothicRoot(candidate!);
            }
            catch
            {
                // Kandidat ist nicht verwendbar.
            }
        }

        // Null lets OnShown fall back to the stored folder, which may be empty.
        return null;
    }

    private static IEnumerable<string> DetectSteamCandidates()
    {
        // Registry.GetValue returns null when the key or value is missing; a non-string or blank
        // value also yields no candidates.
        if (Microsoft.Win32.Registry.GetValue(
                @"HKEY_CURRENT_USER\Software\Valve\Steam",
                "SteamPath",
                null) is not string steamPath || string.IsNullOrWhiteSpace(steamPath))
        {
            yield break;
        }

        // The Steam install folder itself is a library; the set ignores case so a library listed
        // again is yielded once.
        var libraries = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { steamPath };
        var libraryFile = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");

        if (File.Exists(libraryFile))
        {
            // Only "path" entries of the VDF file are read, via regex rather than a full parser.
            var content = File.ReadAllText(libraryFile);
            foreach (System.Text.RegularExpressions.Match match in System.Text.RegularExpressions.Regex.Matches(
                         content, "\"path\"\\s+\"(?<path>[^\"]+)\""))
            {
                // VDF escapes backslashes, so doubled ones are collapsed to get a usable Windows
                // path.
                libraries.Add(match.Groups["path"].Value.Replace(@"\\", @"\"));
            }
        }

        foreach (var library in libraries)
        {
            // Both folder names are yielded unchecked; validation happens in DetectGothicRoot.
            yield return Path.Combine(library, "steamapps", "common", "Gothic II");
            yield return Path.Combine(library, "steamapps", "common", "Gothic II Gold");
        }
    }
}
