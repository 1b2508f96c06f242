/*
 * Builds and runs the modal BBS settings dialog. ShowBbsSettingsDialog copies the form's
 * bbs*Setting fields into controls that the four group builders hand back through out parameters.
 * The applySettings closure reads those controls, validates them, and writes the fields back. If a
 * database is loaded and its resolved path changes, the closure saves the database to the new path
 * before saving the settings file. It then rebuilds the forwarding and beacon schedules. Apply and
 * OK share that closure; only OK closes the dialog, and only when applying succeeds.
 */
using System;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.IO.Ports;
using System.Windows.Forms;

namespace PacketConsolePro;

public partial class Form1 : Form
{
    /// <summary>
    /// Each control is created inside this method and captured by the applySettings closure, so
    /// settings reach the form's fields only through Apply or OK, never while the user edits.
    /// </summary>
    private void ShowBbsSettingsDialog()
    {
        // Runs before any setting field is copied into a control below.
        EnsureBbsSettingsDefaults();

        // The using declaration disposes the dialog and its child controls once ShowDialog returns
        // at the end of the method.
        using var dialog = new Form
        {
            Text = "BBS settings",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            ClientSize = new Size(720, 765),
            BackColor = SystemColors.Control
        };

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 5,
            Padding = new Padding(12, 12, 12, 12),
            Margin = new Padding(0)
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Rows hold station, messages, forwarding, beacon and buttons. The client height is 765
        // and the padding takes 24, leaving 741. The fixed rows take 212+150+155+46 = 563, so the
        // percent row gives the beacon group the remaining 178 pixels.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 212F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 150F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 155F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));

        // The builders return the controls through out parameters so this method can fill them and
        // the closure can read them later.
        var stationGroup = BuildBbsStationSettingsGroup(
            out var enabledCheckBox,
            out var callsignTextBox,
            out var bbsNameTextBox,
            out var sysopTextBox,
            out var qthTextBox,
            out var locatorTextBox);

        var messageGroup = BuildBbsMessageSettingsGroup(
            dialog,
            out var allowPersonalCheckBox,
            out var allowBulletinsCheckBox,
            out var maximumSizeNumeric,
            out var retentionNumeric,
            out var databaseFileTextBox);

        var forwardGroup = BuildBbsForwardSettingsGroup(
            out var forwardingEnabledCheckBox,
            out var automaticForwardingCheckBox,
            out var forwardPartnerCallsignTextBox,
            out var forwardViaPathTextBox,
            out var automaticForwardIntervalNumeric,
            out var automaticForwardRetryNumeric);

        var beaconGroup = BuildBbsBeaconSettingsGroup(
            out var beaconEnabledCheckBox,
            out var beaconIntervalNumeric,
            out var beaconTextBox);

        enabledCheckBox.Checked = bbsEnabledSetting;
        callsignTextBox.Text = bbsCallsignSetting;
        bbsNameTextBox.Text = bbsNameSetting;
        sysopTextBox.Text = bbsSysopSetting;
        qthTextBox.Text = bbsQthSetting;
        locatorTextBox.Text = bbsLocatorSetting;
        allowPersonalCheckBox.Checked = bbsAllowPersonalMessagesSetting;
        allowBulletinsCheckBox.Checked = bbsAllowBulletinsSetting;
        // NumericUpDown.Value throws when assigned a value outside Minimum..Maximum. Stored
        // integers therefore pass through ClampBbsNumericValue together with the control whose
        // range applies.
        maximumSizeNumeric.Value = ClampBbsNumericValue(maximumSizeNumeric, bbsMaximumMessageSizeKbSetting);
        retentionNumeric.Value = ClampBbsNumericValue(retentionNumeric, bbsMessageRetentionDaysSetting);
        databaseFileTextBox.Text = bbsDatabaseFileSetting;
        forwardingEnabledCheckBox.Checked = bbsForwardingEnabledSetting;
        automaticForwardingCheckBox.Checked = bbsAutomaticForwardingSetting;
        forwardPartnerCallsignTextBox.Text = bbsForwardPartnerCallsignSetting;
        forwardViaPathTextBox.Text = bbsForwardViaPathSetting;
        automaticForwardIntervalNumeric.Value = ClampBbsNumericValue(automaticForwardIntervalNumeric, bbsAutomaticForwardIntervalMinutesSetting);
        automaticForwardRetryNumeric.Value = ClampBbsNumericValue(automaticForwardRetryNumeric, bbsAutomaticForwardRetryMinutesSetting);
        beaconEnabledCheckBox.Checked = bbsBeaconEnabledSetting;
        beaconIntervalNumeric.Value = ClampBbsNumericValue(beaconIntervalNumeric, bbsBeaconIntervalMinutesSetting);
        beaconTextBox.Text = bbsBeaconTextSetting;

        // With RightToLeft flow, the first button added sits at the right edge.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false,
            Padding = new Padding(0, 10, 0, 0),
            Margin = new Padding(0)
        };

        var cancelButton = new Button { Text = "Cancel", Size = new Size(88, 28), DialogResult = DialogResult.Cancel, Margin = new Padding(8, 0, 0, 0) };
        var applyButton = new Button { Text = "Apply", Size = new Size(88, 28), Margin = new Padding(8, 0, 0, 0) };
        // Only Cancel carries a DialogResult, so it closes the dialog by itself. OK closes the
        // dialog in its handler, and only after applySettings returns true.
        var okButton = new Button { Text = "OK", Size = new Size(88, 28), Margin = new Padding(8, 0, 0, 0) };
        // Returns false when a check fails or a save fails, which keeps the dialog open. A
        // validation failure shows a warning and focuses the offending control before any field is
        // written.
        Func<bool> applySettings = () =>
        {
            // The old path is taken before any field changes: the path the database was loaded
            // from if one is loaded, otherwise the path resolved from the current settings.
            var previousDatabasePath = bbsDatabaseLoaded
                ? bbsLoadedDatabasePath
                : ResolveBbsDatabasePath();
            // Kept so the database file setting can be restored if saving to the new path fails.
            var previousDatabaseSetting = bbsDatabaseFileSetting;
            var normalizedCallsign = NormalizeCallsign(callsignTextBox.Text);
            var bbsName = bbsNameTextBox.Text.Trim();
            var databaseFile = databaseFileTextBox.Text.Trim();
            var newForwardPartnerCallsign = NormalizeCallsign(forwardPartnerCallsignTextBox.Text);
            var newForwardViaPath = NormalizeViaPath(forwardViaPathTextBox.Text);

            // The checks run in order, and the first failure stops the apply. An empty callsign
            // gets its own message before the format check runs.
            if (normalizedCallsign.Length == 0)
            {
                MessageBox.Show(dialog, "Enter the BBS callsign.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                callsignTextBox.Focus();
                return false;
            }

            if (!IsValidBbsAx25Callsign(normalizedCallsign))
            {
                MessageBox.Show(dialog, "Enter a valid AX.25 callsign with a maximum of six base characters and optional SSID 0-15.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                callsignTextBox.Focus();
                return false;
            }

            if (bbsName.Length == 0)
            {
                MessageBox.Show(dialog, "Enter the BBS name.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                bbsNameTextBox.Focus();
                return false;
            }

            if (databaseFile.Length == 0)
            {
                MessageBox.Show(dialog, "Enter the database file name or path.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                databaseFileTextBox.Focus();
                return false;
            }

            // Automatic forwarding is accepted only together with outbound forwarding. Checking
            // automatic alone is rejected, and focus moves to the forwarding box.
            if (automaticForwardingCheckBox.Checked && !forwardingEnabledCheckBox.Checked)
            {
                MessageBox.Show(dialog, "Enable outbound forwarding before automatic forwarding.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                forwardingEnabledCheckBox.Focus();
                return false;
            }

            // The partner checks apply only when forwarding is enabled. With forwarding off, an
            // empty or malformed partner callsign is still stored as entered after normalization.
            if (forwardingEnabledCheckBox.Checked && newForwardPartnerCallsign.Length == 0)
            {
                MessageBox.Show(dialog, "Enter the forwarding partner BBS callsign.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                forwardPartnerCallsignTextBox.Focus();
                return false;
            }

            if (forwardingEnabledCheckBox.Checked && !IsValidBbsAx25Callsign(newForwardPartnerCallsign))
            {
                MessageBox.Show(dialog, "Enter a valid forwarding partner AX.25 callsign.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                forwardPartnerCallsignTextBox.Focus();
                return false;
            }

            // The comparison ignores case, so a partner that normalizes to the same letters as the
            // local callsign in any case is rejected.
            if (forwardingEnabledCheckBox.Checked &&
                string.Equals(newForwardPartnerCallsign, normalizedCallsign, StringComparison.OrdinalIgnoreCase))
            {
                MessageBox.Show(dialog, "The forwarding partner cannot be the local BBS callsign.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                forwardPartnerCallsignTextBox.Focus();
                return false;
            }

            // Beacon text consisting only of whitespace counts as empty. The text is checked only
            // while the beacon is enabled.
            if (beaconEnabledCheckBox.Checked && string.IsNullOrWhiteSpace(beaconTextBox.Text))
            {
                MessageBox.Show(dialog, "Enter the BBS beacon text.", "BBS settings",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                beaconTextBox.Focus();
                return false;
            }

            // Every check has passed at this point, and all fields are now overwritten from the
            // controls before any save is attempted.
            bbsEnabledSetting = enabledCheckBox.Checked;
            bbsCallsignSetting = normalizedCallsign;
            bbsNameSetting = bbsName;
            bbsSysopSetting = sysopTextBox.Text.Trim();
            bbsQthSetting = qthTextBox.Text.Trim();
            // The locator is stored in upper case whatever case was typed.
            bbsLocatorSetting = locatorTextBox.Text.Trim().ToUpperInvariant();
            bbsAllowPersonalMessagesSetting = allowPersonalCheckBox.Checked;
            bbsAllowBulletinsSetting = allowBulletinsCheckBox.Checked;
            // The control ranges set in the builders (1–1024 and 0–3650 here) keep these
            // conversions well inside int range.
            bbsMaximumMessageSizeKbSetting = decimal.ToInt32(maximumSizeNumeric.Value);
            bbsMessageRetentionDaysSetting = decimal.ToInt32(retentionNumeric.Value);
            bbsDatabaseFileSetting = databaseFile;
            bbsForwardingEnabledSetting = forwardingEnabledCheckBox.Checked;
            bbsForwardPartnerCallsignSetting = newForwardPartnerCallsign;
            bbsForwardViaPathSetting = newForwardViaPath;
            bbsAutomaticForwardingSetting = automaticForwardingCheckBox.Checked;
            bbsAutomaticForwardIntervalMinutesSetting = decimal.ToInt32(automaticForwardIntervalNumeric.Value);
            bbsAutomaticForwardRetryMinutesSetting = decimal.ToInt32(automaticForwardRetryNumeric.Value);
            bbsBeaconEnabledSetting = beaconEnabledCheckBox.Checked;
            bbsBeaconIntervalMinutesSetting = decimal.ToInt32(beaconIntervalNumeric.Value);
            bbsBeaconTextSetting = beaconTextBox.Text.Trim();

            // The path is resolved again after the new database file setting is written. The
            // database is saved only when one is loaded and the path differs, comparing without
            // regard to case. A change of letter case alone therefore does not count as a move.
            var newDatabasePath = ResolveBbsDatabasePath();
            if (bbsDatabaseLoaded &&
                !string.Equals(previousDatabasePath, newDatabasePath, StringComparison.OrdinalIgnoreCase))
            {
                // The loaded path is switched first so that SaveBbsDatabase writes to the new
                // location. On failure, both the path and the setting are put back, and the
                // settings file is not saved.
                bbsLoadedDatabasePath = newDatabasePath;
                if (!SaveBbsDatabase())
                {
                    bbsLoadedDatabasePath = previousDatabasePath;
                    bbsDatabaseFileSetting = previousDatabaseSetting;
                    return false;
                }
            }

            // The settings file is written only after any database move has succeeded.
            if (!SaveBbsSettingsFile())
                return false;

            // The schedules are rebuilt only after a successful save, so the new intervals and
            // enable flags take effect. Forwarding uses a reset schedule.
            ConfigureBbsAutomaticForwardingTimer(resetSchedule: true);
            ConfigureBbsBeaconSchedule();
            RefreshBbsView();
            return true;
        };

        // Apply ignores the result: the dialog stays open whether it succeeded or not.
        applyButton.Click += (_, _) => applySettings();
        okButton.Click += (_, _) =>
        {
            if (!applySettings())
                return;

            dialog.DialogResult = DialogResult.OK;
            dialog.Close();
        };

        // Because of RightToLeft flow, Cancel ends up rightmost, then Apply, with OK on the left.
        buttonPanel.Controls.Add(cancelButton);
        buttonPanel.Controls.Add(applyButton);
        buttonPanel.Controls.Add(okButton);

        layout.Controls.Add(stationGroup, 0, 0);
        layout.Controls.Add(messageGroup, 0, 1);
        layout.Controls.Add(forwardGroup, 0, 2);
        layout.Controls.Add(beaconGroup, 0, 3);
        layout.Controls.Add(buttonPanel, 0, 4);
        dialog.Controls.Add(layout);
        // Enter triggers the OK handler, which still validates. Esc triggers Cancel, which
        // discards any unapplied edits.
        dialog.AcceptButton = okButton;
        dialog.CancelButton = cancelButton;
        // Opens modally, owned by the main form, and blocks until the dialog closes.
        dialog.ShowDialog(this);
    }

    /// <summary>
    /// Lays out a four-column grid with two label/field pairs per row under a full-width enable
    /// checkbox, and returns the controls through out parameters.
    /// </summary>
    private GroupBox BuildBbsStationSettingsGroup(
        out CheckBox enabledCheckBox,
        out TextBox callsignTextBox,
        out TextBox bbsNameTextBox,
        out TextBox sysopTextBox,
        out TextBox qthTextBox,
        out TextBox locatorTextBox)
    {
        var group = CreateBbsSettingsGroup("Station");
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 4,
            Padding = new Padding(10, 7, 10, 8),
            Margin = new Padding(0)
        };

        // Columns alternate fixed label widths (92 and 82) with two fields that share the
        // remaining width equally at 50% each.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));

        enabledCheckBox = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = "Enable local BBS",
            Font = new Font("Segoe UI", 9F, FontStyle.Bold),
            Margin = new Padding(0, 2, 0, 0)
        };
        grid.Controls.Add(enabledCheckBox, 0, 0);
        // The enable checkbox spans all four columns of the first row.
        grid.SetColumnSpan(enabledCheckBox, 4);

        callsignTextBox = CreateBbsSettingsTextBox(16, uppercase: true);
        bbsNameTextBox = CreateBbsSettingsTextBox(80, uppercase: false);
        sysopTextBox = CreateBbsSettingsTextBox(80, uppercase: false);
        qthTextBox = CreateBbsSettingsTextBox(80, uppercase: false);
        locatorTextBox = CreateBbsSettingsTextBox(10, uppercase: true);

        AddBbsSettingsField(grid, "BBS callsign:", callsignTextBox, 0, 1);
        AddBbsSettingsField(grid, "BBS name:", bbsNameTextBox, 2, 1);
        AddBbsSettingsField(grid, "Sysop name:", sysopTextBox, 0, 2);
        AddBbsSettingsField(grid, "QTH:", qthTextBox, 2, 2);
        AddBbsSettingsField(grid, "Locator:", locatorTextBox, 0, 3);

        var hint = new Label
        {
            Dock = DockStyle.Fill,
            Text = "Usually the same as the station callsign.",
            ForeColor = Color.DimGray,
            Font = new Font("Segoe UI", 8F),
            TextAlign = ContentAlignment.MiddleLeft,
            Margin = new Padding(5, 0, 0, 0)
        };
        // The hint fills columns 2–3 of the last row, the space left empty beside the locator
        // field.
        grid.Controls.Add(hint, 2, 3);
        grid.SetColumnSpan(hint, 2);

        group.Controls.Add(grid);
        return group;
    }

    /// <summary>
    /// The owner is used only to parent the Browse file dialog, so that dialog opens over the
    /// settings dialog.
    /// </summary>
    private GroupBox BuildBbsMessageSettingsGroup(
        Form owner,
        out CheckBox allowPersonalCheckBox,
        out CheckBox allowBulletinsCheckBox,
        out NumericUpDown maximumSizeNumeric,
        out NumericUpDown retentionNumeric,
        out TextBox databaseFileTextBox)
    {
        var group = CreateBbsSettingsGroup("Messages and storage");
        var grid = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 6,
            RowCount = 3,
            Padding = new Padding(10, 7, 10, 8),
            Margin = new Padding(0)
        };

        // Columns hold label, size box, unit, label, retention box and unit. Only the retention
        // column stretches; the others are fixed.
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 22F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
        grid.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));

        allowPersonalCheckBox = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = "Allow personal messages",
            Margin = new Padding(0, 3, 0, 0)
        };
        allowBulletinsCheckBox = new CheckBox
        {
            Dock = DockStyle.Fill,
            Text = "Allow bulletins",
            Margin = new Padding(0, 3, 0, 0)
        };

        grid.Controls.Add(allowPersonalCheckBox, 0, 0);
        grid.SetColumnSpan(allowPersonalCheckBox, 2);
        // The bulletins checkbox starts at column 3 so it lines up with the Retention label below
        // it.
        grid.Controls.Add(allowBulletinsCheckBox, 3, 0);
        grid.SetColumnSpan(allowBulletinsCheckBox, 2);

        // Message size ranges from 1 to 1024 KB. Retention ranges from 0 to 3650 days, and its
        // unit label marks 0 as keep.
        maximumSizeNumeric = new NumericUpDown
        {
            Dock = DockStyle.Fill,
            Minimum = 1,
            Maximum = 1024,
            Increment = 1,
            Margin = new Padding(0, 5, 0, 4)
        };
        retentionNumeric = new NumericUpDown
        {
            Dock = DockStyle.Fill,
            Minimum = 0,
            Maximum = 3650,
            Increment = 1,
            Margin = new Padding(0, 5, 0, 4)
        };

        grid.Controls.Add(CreateBbsSettingsLabel("Maximum message size:"), 0, 1);
        grid.Controls.Add(maximumSizeNumeric, 1, 1);
        grid.Controls.Add(CreateBbsSettingsUnitLabel("KB"), 2, 1);
        grid.Controls.Add(CreateBbsSettingsLabel("Retention:"), 3, 1);
        grid.Controls.Add(retentionNumeric, 4, 1);
        grid.Controls.Add(CreateBbsSettingsUnitLabel("days (0 = keep)"), 5, 1);

        // C# does not allow an out parameter inside a lambda, so the Browse handler captures this
        // local copy instead of databaseFileTextBox.
        var databaseFileTextBoxControl = CreateBbsSettingsTextBox(260, uppercase: false);
        databaseFileTextBox = databaseFileTextBoxControl;
        var browseButton = new Button
        {
            Dock = DockStyle.Fill,
            Text = "Browse...",
            Margin = new Padding(6, 4, 0, 4),
            UseVisualStyleBackColor = true
        };
        browseButton.Click += (_, _) =>
        {
            // With OverwritePrompt off, choosing an existing file gives no warning. An empty field
            // proposes bbs.db. The chosen name is only copied into the text box; it is checked and
            // used when settings are applied.
            using var dialog = new SaveFileDialog
            {
                Title = "Select BBS database file",
                Filter = "BBS database (*.db)|*.db|All files (*.*)|*.*",
                FileName = string.IsNullOrWhiteSpace(databaseFileTextBoxControl.Text)
                    ? "bbs.db"
                    : databaseFileTextBoxControl.Text.Trim(),
                OverwritePrompt = false
            };

            if (dialog.ShowDialog(owner) == DialogResult.OK)
                databaseFileTextBoxControl.Text = dialog.FileName;
        };

        grid.Controls.Add(CreateBbsSettingsLabel("Database file:"), 0, 2);
        grid.Controls.Add(databaseFileTextBoxControl, 1, 2);
        // The path box spans columns 1–4, leaving column 5 for the Browse button.
        grid.SetColumnSpan(databaseFileTextBoxControl, 4);
        grid.Controls.Add(browseButton, 5, 2);

        group.Controls.Add(grid);
        return group;
    }
}
