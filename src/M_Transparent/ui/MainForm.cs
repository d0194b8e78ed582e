/*
 * Builds the settings window and tray icon, and keeps the transparency service in step with the
 * stored settings and the licence. The constructor fills the controls from the settings before it
 * wires their events, so loading saves nothing. After that, every edit goes through
 * OnSettingChanged, which saves, repaints the theme and reconfigures transparency. ShowLicense
 * records the licence state that ConfigureTransparency reads, so folder, taskbar and per-program
 * transparency stay off in the free version. Service events and the activation signal reach the
 * form's thread through BeginInvoke.
 */
using System.ComponentModel;
using Microsoft.Win32;

namespace M_Transparent;

internal sealed class MainForm : Form
{
    private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";

    /// <summary>
    /// Field initialisers run before the constructor body, so the settings are read when the form
    /// is created.
    /// </summary>
    private readonly AppSettings _settings = AppSettings.Load();
    private readonly WindowTransparencyService _transparency = new();
    private readonly LicenseService _license = new();
    private readonly UpdateService _updates = new();
    private readonly NotifyIcon _trayIcon;
    private readonly RegisteredWaitHandle _activationWait;
    /// <summary>
    /// Last licence state shown; ConfigureTransparency reads its IsFullVersion.
    /// </summary>
    private LicenseState _licenseState;
    /// <summary>
    /// Gate read by SetVisibleCore: false after a tray start until ShowMainWindow sets it.
    /// </summary>
    private bool _allowVisible;

    private readonly RadioButton _allWindowsRadio = new() { Text = "Alle Fenster", AutoSize = true };
    private readonly RadioButton _activeWindowRadio = new() { Text = "Nur das aktive Fenster", AutoSize = true };
    private readonly RadioButton _selectedProgramsRadio = new() { Text = "Ausgewählte Programme", AutoSize = true };
    private readonly NumericUpDown _opacity = new() { Width = 60 };
    private readonly DataGridView _programsGrid = new() { Width = 460, Height = 120, AutoGenerateColumns = false };
    private readonly CheckBox _folderCheck = new() { Text = "Explorer-Ordner transparent, Deckkraft %:", AutoSize = true };
    private readonly NumericUpDown _folderOpacity = new() { Width = 60 };
    private readonly CheckBox _taskbarCheck = new() { Text = "Taskleiste transparent, Deckkraft %:", AutoSize = true };
    private readonly NumericUpDown _taskbarOpacity = new() { Width = 60 };
    private readonly CheckBox _startWithWindows = new() { Text = "Mit Windows starten", AutoSize = true };
    private readonly CheckBox _automaticUpdates = new() { Text = "Automatisch nach Updates suchen", AutoSize = true };
    private readonly CheckBox _darkMode = new() { Text = "Dunkler Modus", AutoSize = true };
    private readonly TextBox _licenseKey = new() { Width = 250 };
    private readonly Label _licenseLabel = new() { AutoSize = true };

    public MainForm(bool trayStart, bool allowExitMenu, EventWaitHandle activationSignal)
    {
        // A tray start keeps the form hidden, because SetVisibleCore refuses to show it while this
        // is false.
        _allowVisible = !trayStart;
        Text = $"{AppMetadata.AppName} {AppMetadata.Version}";
        ClientSize = new Size(500, 560);

        _programsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(SelectedProgramSetting.ProcessName),
            HeaderText = "Programm (z. B. notepad)",
            Width = 300
        });
        _programsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            DataPropertyName = nameof(SelectedProgramSetting.OpacityPercent),
            HeaderText = "Deckkraft %"
        });
        // BindingList wraps the settings list rather than copying it. Rows added, edited or
        // deleted in the grid therefore change _settings.SelectedPrograms itself, which Save
        // writes and ConfigureTransparency passes on.
        _programsGrid.DataSource = new BindingList<SelectedProgramSetting>(_settings.SelectedPrograms);

        // A stored WindowMode wins; otherwise the AllWindows flag picks one of the two modes it
        // can express. Example: "AllWindows": false with no WindowMode gives ActiveWindow, never
        // SelectedPrograms.
        var mode = _settings.WindowMode is { } storedMode ? (WindowTransparencyMode)storedMode
            : _settings.AllWindows ? WindowTransparencyMode.AllWindows : WindowTransparencyMode.ActiveWindow;
        _allWindowsRadio.Checked = mode == WindowTransparencyMode.AllWindows;
        _activeWindowRadio.Checked = mode == WindowTransparencyMode.ActiveWindow;
        _selectedProgramsRadio.Checked = mode == WindowTransparencyMode.SelectedPrograms;
        _opacity.Value = _settings.OpacityPercent;
        _folderCheck.Checked = _settings.FolderTransparencyEnabled;
        _folderOpacity.Value = _settings.FolderOpacityPercent;
        _taskbarCheck.Checked = _settings.TaskbarTransparencyEnabled;
        _taskbarOpacity.Value = _settings.TaskbarOpacityPercent;
        _startWithWindows.Checked = _settings.StartWithWindows;
        _automaticUpdates.Checked = _settings.AutomaticUpdateChecks;
        _darkMode.Checked = _settings.DarkMode;

        var activateButton = new Button { Text = "Aktivieren", AutoSize = true };
        var deactivateButton = new Button { Text = "Deaktivieren", AutoSize = true };
        var updateButton = new Button { Text = "Nach Updates suchen", AutoSize = true };
        var layout = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            AutoScroll = true,
            Padding = new Padding(8)
        };
        layout.Controls.AddRange(
        [
            Row(_allWindowsRadio, _activeWindowRadio, _selectedProgramsRadio),
            Row(new Label { Text = "Deckkraft %:", AutoSize = true }, _opacity),
            new Label { Text = "Ausgewählte Programme und ihre Deckkraft:", AutoSize = true },
            _programsGrid,
            Row(_folderCheck, _folderOpacity),
            Row(_taskbarCheck, _taskbarOpacity),
            _startWithWindows,
            _automaticUpdates,
            _darkMode,
            Row(new Label { Text = "Lizenzschlüssel:", AutoSize = true }, _licenseKey),
            Row(activateButton, deactivateButton),
            _licenseLabel,
            updateButton
        ]);
        Controls.Add(layout);

        // Handlers are attached only after the controls are filled from the settings, so loading
        // triggers no saves.
        foreach (var radio in new[] { _allWindowsRadio, _activeWindowRadio, _selectedProgramsRadio })
        {
            radio.CheckedChanged += (_, _) =>
            {
                // A switch fires CheckedChanged on both the radio losing the check and the one
                // gaining it; reacting only to the checked one saves once per switch.
                if (radio.Checked)
                {
                    OnSettingChanged();
                }
            };
        }

        foreach (var box in new[] { _opacity, _folderOpacity, _taskbarOpacity })
        {
            box.ValueChanged += (_, _) => OnSettingChanged();
        }

        foreach (var check in new[] { _folderCheck, _taskbarCheck, _startWithWindows, _automaticUpdates, _darkMode })
        {
            check.CheckedChanged += (_, _) => OnSettingChanged();
        }

        // Handlers run in the order they were added. OnSettingChanged was subscribed in the loop
        // above, so it has already copied the box into _settings.StartWithWindows when
        // UpdateRunEntry reads it.
        _startWithWindows.CheckedChanged += (_, _) => UpdateRunEntry();
        _programsGrid.CellValueChanged += (_, _) => OnSettingChanged();
        _programsGrid.UserDeletedRow += (_, _) => OnSettingChanged();
        // ActivateAsync gets the raw text box contents; the result replaces the shown licence
        // state and reconfigures transparency.
        activateButton.Click += async (_, _) => ShowLicense(await _license.ActivateAsync(_licenseKey.Text));
        deactivateButton.Click += async (_, _) =>
        {
            var response = await _license.DeactivateAsync();
            // The cached licence is shown whatever the outcome, and a failed deactivation is also
            // reported with its reason.
            ShowLicense(_license.ReadCachedLicense());
            if (!response.Valid)
            {
                MessageBox.Show("Die Deaktivierung ist fehlgeschlagen: " + response.Reason, AppMetadata.AppName);
            }
        };
        updateButton.Click += async (_, _) => await CheckForUpdatesAsync(manual: true);

        var menu = new ContextMenuStrip();
        menu.Items.Add("Öffnen", null, (_, _) => ShowMainWindow());
        // The exit item exists only when the caller allows it; otherwise the tray menu can only
        // open the window.
        if (allowExitMenu)
        {
            menu.Items.Add("Beenden", null, (_, _) => Close());
        }

        _trayIcon = new NotifyIcon
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application,
            Text = AppMetadata.AppName,
            ContextMenuStrip = menu,
            Visible = true
        };
        _trayIcon.DoubleClick += (_, _) => ShowMainWindow();

        // Reading Handle creates the window handle now, even though the form may stay hidden.
        // BeginInvoke below needs a handle and throws without one.
        _ = Handle;
        // BeginInvoke queues the work on the form's thread, so the service's Apply methods run
        // there whichever thread raises these events.
        _transparency.WindowShown += window => BeginInvoke(new Action(() => _transparency.ApplyShownWindow(window)));
        _transparency.ForegroundWindowChanged += () => BeginInvoke(new Action(_transparency.ApplyForegroundWindow));
        // Waits on the thread pool with no timeout and re-arms after each signal, so every signal
        // brings the window up; Dispose unregisters the wait.
        _activationWait = ThreadPool.RegisterWaitForSingleObject(
            activationSignal,
            (_, _) => BeginInvoke(new Action(ShowMainWindow)),
            null,
            Timeout.Infinite,
            executeOnlyOnce: false);

        // ShowLicense configures the service from the cached licence before Enable turns it on.
        // ValidateAsync then runs without being awaited and replaces that state when it completes.
        ApplyTheme();
        _licenseState = _license.ReadCachedLicense();
        ShowLicense(_licenseState);
        _transparency.Enable();
        _ = ValidateLicenseAsync();
        // With manual false, failures and an up-to-date result show no message.
        if (_settings.AutomaticUpdateChecks)
        {
            _ = CheckForUpdatesAsync(manual: false);
        }
    }

    /// <summary>
    /// Falls back to AllWindows when neither of the other two radios is checked.
    /// </summary>
    private WindowTransparencyMode SelectedMode =>
        _activeWindowRadio.Checked ? WindowTransparencyMode.ActiveWindow
        : _selectedProgramsRadio.Checked ? WindowTransparencyMode.SelectedPrograms
        : WindowTransparencyMode.AllWindows;

    /// <summary>
    /// Wraps controls in one non-wrapping row inside the top-down layout.
    /// </summary>
    private static FlowLayoutPanel Row(params Control[] controls)
    {
        var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        row.Controls.AddRange(controls);
        return row;
    }

    /// <summary>
    /// While _allowVisible is false, every request to show the form becomes a hide, which keeps a
    /// tray start hidden.
    /// </summary>
    protected override void SetVisibleCore(bool value) => base.SetVisibleCore(value && _allowVisible);

    // Closing the window and Application.Exit both dispose the form; Mono raises no FormClosed on Exit.
    protected override void Dispose(bool disposing)
    {
        // The IsDisposed check stops a second dispose from unregistering the wait and disposing
        // the services again.
        if (disposing && !IsDisposed)
        {
            _activationWait.Unregister(null);
            // Disposing the transparency service restores window opacity, as the tests check after
            // closing the form.
            _transparency.Dispose();
            _trayIcon.Dispose();
        }

        base.Dispose(disposing);
    }

    /// <summary>
    /// Sets the flag before Show so SetVisibleCore lets the form appear, then restores a minimised
    /// window and brings it to the front.
    /// </summary>
    private void ShowMainWindow()
    {
        _allowVisible = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    /// <summary>
    /// Reads every control back into the settings, not only the one that changed, then saves and
    /// reapplies the theme and transparency.
    /// </summary>
    private void OnSettingChanged()
    {
        _settings.WindowMode = (int)SelectedMode;
        // The AllWindows flag is kept matching the mode.
        _settings.AllWindows = SelectedMode == WindowTransparencyMode.AllWindows;
        _settings.OpacityPercent = (int)_opacity.Value;
        _settings.FolderTransparencyEnabled = _folderCheck.Checked;
        _settings.FolderOpacityPercent = (int)_folderOpacity.Value;
        _settings.TaskbarTransparencyEnabled = _taskbarCheck.Checked;
        _settings.TaskbarOpacityPercent = (int)_taskbarOpacity.Value;
        _settings.StartWithWindows = _startWithWindows.Checked;
        _settings.AutomaticUpdateChecks = _automaticUpdates.Checked;
        _settings.DarkMode = _darkMode.Checked;
        _settings.Save();
        ApplyTheme();
        ConfigureTransparency();
    }

    /// <summary>
    /// Writes the per-user Run value as the quoted executable path plus --tray, or removes it; a
    /// missing value is not an error when removing.
    /// </summary>
    private void UpdateRunEntry()
    {
        using var runKey = Registry.CurrentUser.CreateSubKey(RunKeyPath);
        if (_settings.StartWithWindows)
        {
            runKey.SetValue(AppMetadata.AppName, $"\"{Application.ExecutablePath}\" --tray");
        }
        else
        {
            runKey.DeleteValue(AppMetadata.AppName, throwOnMissingValue: false);
        }
    }

    private void ConfigureTransparency()
    {
        // Without the full version, the folder and taskbar switches are forced off and the program
        // list is replaced by an empty one. The stored settings themselves are left unchanged.
        var fullVersion = _licenseState.IsFullVersion;
        _transparency.Configure(
            _settings.OpacityPercent,
            SelectedMode,
            fullVersion && _settings.FolderTransparencyEnabled,
            _settings.FolderOpacityPercent,
            fullVersion && _settings.TaskbarTransparencyEnabled,
            _settings.TaskbarOpacityPercent,
            fullVersion ? _settings.SelectedPrograms : []);
        // Runs after every settings or licence change, so the windows follow the values just
        // passed to Configure.
        _transparency.ApplyCurrentMode();
    }

    private void ApplyTheme()
    {
        // Dark mode uses a fixed dark grey with light text; light mode uses the system control
        // colours.
        var back = _settings.DarkMode ? Color.FromArgb(32, 32, 32) : SystemColors.Control;
        var fore = _settings.DarkMode ? Color.Gainsboro : SystemColors.ControlText;
        // Recursively paints a control and all its children, so controls nested in rows get the
        // colours too.
        void Paint(Control control)
        {
            control.BackColor = back;
            control.ForeColor = fore;
            foreach (Control child in control.Controls)
            {
                Paint(child);
            }
        }

        Paint(this);
        // BackColor does not cover the grid's background and cell colours, so they are set here.
        _programsGrid.BackgroundColor = back;
        _programsGrid.DefaultCellStyle.BackColor = back;
        _programsGrid.DefaultCellStyle.ForeColor = fore;
    }

    /// <summary>
    /// Single entry point for licence changes: it stores the state, updates the label, enables the
    /// full-version controls and reconfigures transparency under the new state.
    /// </summary>
    private void ShowLicense(LicenseState state)
    {
        _licenseState = state;
        // A missing expiry is shown as unlimited ("unbegrenzt").
        _licenseLabel.Text = state.IsFullVersion
            ? $"Vollversion ({state.Plan}), gültig bis {state.ExpiresAt ?? "unbegrenzt"}"
            : $"Kostenlose Version ({state.Reason})";
        _selectedProgramsRadio.Enabled = _programsGrid.Enabled = _folderCheck.Enabled =
            _folderOpacity.Enabled = _taskbarCheck.Enabled = _taskbarOpacity.Enabled = state.IsFullVersion;
        ConfigureTransparency();
    }

    /// <summary>
    /// The constructor does not await this; its result replaces the cached state when the check
    /// finishes.
    /// </summary>
    private async Task ValidateLicenseAsync() => ShowLicense(await _license.ValidateAsync());

    /// <summary>
    /// A thrown check or a null result ends the method, with a message only for manual checks. A
    /// mandatory update only informs and then installs; an optional one installs only on Yes.
    /// </summary>
    private async Task CheckForUpdatesAsync(bool manual)
    {
        UpdateInfo? info;
        try
        {
            info = await _updates.CheckAsync();
        }
        catch (Exception exception)
        {
            if (manual)
            {
                MessageBox.Show("Die Update-Prüfung ist fehlgeschlagen:\n\n" + exception.Message, AppMetadata.AppName);
            }

            return;
        }

        if (info is null)
        {
            if (manual)
            {
                MessageBox.Show("M_Transparent ist aktuell.", AppMetadata.AppName);
            }

            return;
        }

        var text = $"Version {info.Version} ist verfügbar.\n\n{info.Notes}";
        if (info.Mandatory)
        {
            MessageBox.Show(text + "\n\nDieses Update ist erforderlich und wird jetzt installiert.", AppMetadata.AppName);
        }
        else if (MessageBox.Show(text + "\n\nJetzt installieren?", AppMetadata.AppName, MessageBoxButtons.YesNo) != DialogResult.Yes)
        {
            return;
        }

        try
        {
            // Once the installer has started, the app exits; a failed download or launch is
            // reported and the app keeps running.
            await _updates.DownloadAndLaunchInstallerAsync(info);
            Application.Exit();
        }
        catch (Exception exception)
        {
            MessageBox.Show("Das Update ist fehlgeschlagen:\n\n" + exception.Message, AppMetadata.AppName);
        }
    }
}
