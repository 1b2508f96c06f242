/*
 * Builds and shows a modal beacon setup dialog with a packet beacon section and an APRS beacon
 * section, and writes the user's choices back to the form's settings. Each field starts from the
 * form's current state: stored settings, the APRS symbol, a GPS fix or manual coordinates, and the
 * current interval minutes. The Apply button, the OK result, and every Send button all pass the
 * same controls to ApplyPacketBeaconSetupSelection and ApplyGpsAprsBeaconSetupSelection. The Send
 * buttons do this before sending, so a send uses what the dialog currently shows. A one-second
 * timer keeps the four APRS send buttons in step with UpdateAprsBeaconDialogSendButtonStates while
 * the dialog is open.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Creates every control locally and disposes it with using at the end of the method. After
        /// ShowDialog returns, the controls can still be read, so the final apply step works on
        /// live values. Changes are committed only by Apply, by a Send button, or by closing with
        /// OK. Cancel leaves alone anything that was not already applied.
        /// </summary>
        private void ShowUnifiedBeaconSetupDialog()
        {
            using Form dialog = new()
            {
                Text = "Beacon setup",
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.Manual,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(760, 520)
            };

            using GroupBox packetGroupBox = new()
            {
                Text = "Packet beacon",
                Location = new Point(12, 12),
                Size = new Size(736, 185),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            using Label packetIntervalLabel = new() { Text = "Interval:", AutoSize = true, Location = new Point(14, 62), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using ComboBox packetIntervalComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 58), Width = 130, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            // Unlike the APRS interval lists further down, this fill receives no current value, so
            // any preselection comes from inside FillPacketBeaconIntervalComboBox.
            FillPacketBeaconIntervalComboBox(packetIntervalComboBox);

            using Label packetDestinationLabel = new() { Text = "Destination:", AutoSize = true, Location = new Point(245, 62), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox packetDestinationTextBox = new() { Location = new Point(330, 58), Width = 90, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            // The same list of alternative setting names goes to both the getter and
            // HasPacketBeaconStringSetting. If none of them is present, the box shows the fallback
            // "" and is disabled.
            packetDestinationTextBox.Text = GetPacketBeaconStringSetting(new[] { "beaconDestination", "packetBeaconDestination", "beaconTo", "packetBeaconTo" }, "");
            packetDestinationTextBox.Enabled = HasPacketBeaconStringSetting(new[] { "beaconDestination", "packetBeaconDestination", "beaconTo", "packetBeaconTo" });

            using Label packetViaLabel = new() { Text = "Via:", AutoSize = true, Location = new Point(435, 62), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox packetViaTextBox = new() { Location = new Point(465, 58), Width = 145, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            // The via path uses its own list of alternative names, with the same rule: no matching
            // setting leaves the box empty and disabled.
            packetViaTextBox.Text = GetPacketBeaconStringSetting(new[] { "beaconVia", "beaconViaPath", "packetBeaconVia", "packetBeaconViaPath", "beaconPath", "packetBeaconPath" }, "");
            packetViaTextBox.Enabled = HasPacketBeaconStringSetting(new[] { "beaconVia", "beaconViaPath", "packetBeaconVia", "packetBeaconViaPath", "beaconPath", "packetBeaconPath" });

            using Button packetSendButton = new() { Text = "Send", Location = new Point(636, 57), Size = new Size(74, 23), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };

            using Label packetTextLabel = new() { Text = "Text:", AutoSize = true, Location = new Point(14, 98), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox packetTextTextBox = new()
            {
                Location = new Point(100, 94),
                Width = 610,
                Height = 48,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // The beacon text follows the same pattern. Because Send depends on this box, a
            // disabled, empty text box also keeps Send disabled.
            packetTextTextBox.Text = GetPacketBeaconStringSetting(new[] { "beaconText", "beaconMessage", "packetBeaconText", "packetBeaconMessage", "packetBeaconInfo", "beaconInfo" }, "");
            packetTextTextBox.Enabled = HasPacketBeaconStringSetting(new[] { "beaconText", "beaconMessage", "packetBeaconText", "packetBeaconMessage", "packetBeaconInfo", "beaconInfo" });

            using Label packetApplyInfoLabel = new()
            {
                Text = "The packet section controls the normal packet beacon.",
                AutoSize = true,
                Location = new Point(14, 152),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                ForeColor = Color.DimGray
            };

            // The group box font is bold 9 pt, and child controls inherit a parent's font unless
            // they set their own. Each child here sets regular 8 pt explicitly, which keeps it
            // from showing bold.
            packetGroupBox.Controls.Add(packetIntervalLabel);
            packetGroupBox.Controls.Add(packetIntervalComboBox);
            packetGroupBox.Controls.Add(packetDestinationLabel);
            packetGroupBox.Controls.Add(packetDestinationTextBox);
            packetGroupBox.Controls.Add(packetViaLabel);
            packetGroupBox.Controls.Add(packetViaTextBox);
            packetGroupBox.Controls.Add(packetSendButton);
            packetGroupBox.Controls.Add(packetTextLabel);
            packetGroupBox.Controls.Add(packetTextTextBox);
            packetGroupBox.Controls.Add(packetApplyInfoLabel);

            // Send is enabled only when the normalized destination is non-empty and the text has
            // at least one non-whitespace character. For example, a text of "   " trims to length
            // 0 and disables Send. The via path plays no part in this check.
            EventHandler packetSendButtonHandler = delegate
            {
                packetSendButton.Enabled = NormalizeCallsign(packetDestinationTextBox.Text).Length > 0 && packetTextTextBox.Text.Trim().Length > 0;
            };
            // The handler is attached to both inputs the condition reads, so editing either one
            // re-evaluates the button.
            packetDestinationTextBox.TextChanged += packetSendButtonHandler;
            packetTextTextBox.TextChanged += packetSendButtonHandler;
            // Calling the handler once here makes the initial button state match the loaded
            // values. Without it, Send would stay enabled until the first edit, even when
            // destination or text start out empty.
            packetSendButtonHandler(null, EventArgs.Empty);

            packetSendButton.Click += delegate
            {
                // The dialog's current packet values are applied before TransmitBeacon runs, so
                // the transmission uses the edited destination, via and text rather than the
                // previously stored ones.
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                TransmitBeacon(true);
            };

            using GroupBox aprsGroupBox = new()
            {
                Text = "APRS beacon",
                Location = new Point(12, 207),
                Size = new Size(736, 255),
                Font = new Font("Segoe UI", 9F, FontStyle.Bold)
            };

            using Label aprsSymbolLabel = new() { Text = "APRS symbol:", AutoSize = true, Location = new Point(14, 29), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox symbolTextBox = new() { Location = new Point(115, 25), Width = 34, MaxLength = 2, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            // MaxLength = 2 limits only what the user types. The initial text comes from
            // NormalizeAprsSymbolCode instead of the raw field.
            symbolTextBox.Text = NormalizeAprsSymbolCode(selectedAprsSymbolCode);

            using Label symbolInfoLabel = new()
            {
                Text = "2 characters, for example /> or /-",
                AutoSize = true,
                Location = new Point(190, 29),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                ForeColor = Color.DimGray
            };

            // The coordinates start at zero because, when gpsHasFix is false, && skips
            // TryParseGpsCoordinates and the out arguments are never assigned. C# needs them
            // definitely assigned before they are read below.
            double gpsLatitude = 0D;
            double gpsLongitude = 0D;
            // A GPS position counts only when there is a fix and the coordinates parse. In that
            // case the label reads "GPS position:" and the lat/lon boxes show GPS values;
            // otherwise the boxes show the stored manual text.
            bool hasGpsDialogPosition = gpsHasFix && TryParseGpsCoordinates(out gpsLatitude, out gpsLongitude);

            using Label gpsPositionLabel = new()
            {
                Text = hasGpsDialogPosition ? "GPS position:" : "Manual pos:",
                AutoSize = true,
                Location = new Point(405, 29),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };

            using Label manualLatitudeLabel = new() { Text = "Lat:", AutoSize = true, Location = new Point(505, 29), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox manualLatitudeTextBox = new()
            {
                Location = new Point(526, 25),
                Width = 80,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // GPS latitude is formatted with six decimals and InvariantCulture, so a value of 52.5
            // shows as "52.500000" with a dot even on locales that use a comma.
            manualLatitudeTextBox.Text = hasGpsDialogPosition
                ? gpsLatitude.ToString("0.000000", CultureInfo.InvariantCulture)
                : aprsManualLatitudeText;
            // While GPS supplies the position, the box is both read-only and disabled, and gets
            // the control background colour. Without a GPS position it is editable on a white
            // background.
            manualLatitudeTextBox.ReadOnly = hasGpsDialogPosition;
            manualLatitudeTextBox.Enabled = !hasGpsDialogPosition;
            manualLatitudeTextBox.BackColor = hasGpsDialogPosition ? SystemColors.Control : Color.White;

            using Label manualLongitudeLabel = new() { Text = "Lon:", AutoSize = true, Location = new Point(610, 29), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox manualLongitudeTextBox = new()
            {
                Location = new Point(636, 25),
                Width = 74,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // Longitude uses the same six-decimal invariant format, so -1.25 shows as "-1.250000".
            manualLongitudeTextBox.Text = hasGpsDialogPosition
                ? gpsLongitude.ToString("0.000000", CultureInfo.InvariantCulture)
                : aprsManualLongitudeText;
            // The editability rule is the same as for latitude, so the two coordinate boxes are
            // always either both editable or both locked.
            manualLongitudeTextBox.ReadOnly = hasGpsDialogPosition;
            manualLongitudeTextBox.Enabled = !hasGpsDialogPosition;
            manualLongitudeTextBox.BackColor = hasGpsDialogPosition ? SystemColors.Control : Color.White;

            using Label aprsIsTemplateLabel = new() { Text = "APRS-IS text:", AutoSize = true, Location = new Point(14, 121), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox aprsIsTemplateTextBox = new()
            {
                Location = new Point(115, 117),
                Width = 590,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // Both template boxes hold the same constant and are read-only. Whatever
            // ApplyGpsAprsBeaconSetupSelection reads from them is therefore this constant, not
            // user input.
            aprsIsTemplateTextBox.Text = BetaLockedAprsBeaconText;
            aprsIsTemplateTextBox.ReadOnly = true;
            aprsIsTemplateTextBox.BackColor = SystemColors.Control;

            using Label aprsRfTemplateLabel = new() { Text = "APRS RF text:", AutoSize = true, Location = new Point(14, 65), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using TextBox aprsRfTemplateTextBox = new()
            {
                Location = new Point(115, 61),
                Width = 590,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // The RF template sits at y = 61, above the APRS-IS template at y = 117, so the visual
            // order differs from the order in which the controls are declared.
            aprsRfTemplateTextBox.Text = BetaLockedAprsBeaconText;
            aprsRfTemplateTextBox.ReadOnly = true;
            aprsRfTemplateTextBox.BackColor = SystemColors.Control;

            using Label aprsIsStatusLabel = new() { Text = "APRS-IS status:", AutoSize = true, Location = new Point(14, 149), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };

            using TextBox aprsIsStatusTextBox = new()
            {
                Location = new Point(115, 145),
                Width = 506,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // The status box is read-only and nothing in this method changes it, so the APRS-IS
            // status button always sends DefaultAprsIsStatusText.
            aprsIsStatusTextBox.Text = DefaultAprsIsStatusText;
            aprsIsStatusTextBox.ReadOnly = true;
            aprsIsStatusTextBox.BackColor = SystemColors.Control;

            using Button aprsIsStatusSendButton = new()
            {
                Text = AprsStatusSendButtonReadyText,
                Location = new Point(636, 144),
                Size = new Size(74, 23),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };

            using Label aprsRfStatusLabel = new() { Text = "APRS RF status:", AutoSize = true, Location = new Point(14, 93), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };

            using TextBox aprsRfStatusTextBox = new()
            {
                Location = new Point(115, 89),
                Width = 506,
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };
            // The RF status box follows the same rule: the RF status button sends
            // DefaultAprsRfStatusText.
            aprsRfStatusTextBox.Text = DefaultAprsRfStatusText;
            aprsRfStatusTextBox.ReadOnly = true;
            aprsRfStatusTextBox.BackColor = SystemColors.Control;

            using Button aprsRfStatusSendButton = new()
            {
                Text = AprsStatusSendButtonReadyText,
                Location = new Point(636, 88),
                Size = new Size(74, 23),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular)
            };

            using Label aprsTemplateInfoLabel = new()
            {
                Text = BetaLockedAprsBeaconTextNote,
                AutoSize = true,
                Location = new Point(115, 171),
                Font = new Font("Segoe UI", 8F, FontStyle.Regular),
                ForeColor = Color.DimGray
            };

            using Label aprsIsIntervalLabel = new() { Text = "APRS-IS beacon:", AutoSize = true, Location = new Point(14, 200), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using ComboBox aprsIsBeaconComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(115, 196), Width = 150, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            // Each APRS interval list receives its own current minutes field, so the two lists can
            // show different intervals.
            FillAprsBeaconIntervalComboBox(aprsIsBeaconComboBox, aprsIsBeaconIntervalMinutes);

            using Label aprsRfIntervalLabel = new() { Text = "APRS RF beacon:", AutoSize = true, Location = new Point(320, 200), Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            using ComboBox aprsRfBeaconComboBox = new() { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(430, 196), Width = 150, Font = new Font("Segoe UI", 8F, FontStyle.Regular) };
            FillAprsBeaconIntervalComboBox(aprsRfBeaconComboBox, aprsRfBeaconIntervalMinutes);

            using Button aprsIsSendButton = new()
            {
                Text = AprsIsSendButtonReadyText,
                Location = new Point(115, 224),
                Size = new Size(150, 26),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BackColor = Color.FromArgb(235, 235, 235),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard
            };

            using Button aprsRfSendButton = new()
            {
                Text = AprsRfSendButtonReadyText,
                Location = new Point(430, 224),
                Size = new Size(150, 26),
                Font = new Font("Segoe UI", 8F, FontStyle.Bold),
                BackColor = Color.FromArgb(235, 235, 235),
                ForeColor = Color.Black,
                FlatStyle = FlatStyle.Standard
            };

            // Each APRS send button runs the same sequence. First it applies both sections, so the
            // send uses the dialog's current symbol, position and intervals. Then it sends. Then
            // it refreshes all four APRS button states at once instead of waiting up to a second
            // for the timer.
            aprsIsSendButton.Click += delegate
            {
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                ApplyGpsAprsBeaconSetupSelection(
                    symbolTextBox,
                    manualLatitudeTextBox,
                    manualLongitudeTextBox,
                    aprsIsTemplateTextBox,
                    aprsRfTemplateTextBox,
                    aprsIsBeaconComboBox,
                    aprsRfBeaconComboBox);
                // Sends the position to APRS-IS, using the values applied just above.
                SendGpsPositionToAprsIs(true);
                UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            };

            // This is the RF counterpart of the APRS-IS position button, with the same apply, send
            // and refresh order.
            aprsRfSendButton.Click += delegate
            {
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                ApplyGpsAprsBeaconSetupSelection(
                    symbolTextBox,
                    manualLatitudeTextBox,
                    manualLongitudeTextBox,
                    aprsIsTemplateTextBox,
                    aprsRfTemplateTextBox,
                    aprsIsBeaconComboBox,
                    aprsRfBeaconComboBox);
                SendGpsPositionToAprsRf(true);
                UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            };

            // Before the status text goes out, the packet and APRS sections are applied, the same
            // way the position buttons do.
            aprsIsStatusSendButton.Click += delegate
            {
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                ApplyGpsAprsBeaconSetupSelection(
                    symbolTextBox,
                    manualLatitudeTextBox,
                    manualLongitudeTextBox,
                    aprsIsTemplateTextBox,
                    aprsRfTemplateTextBox,
                    aprsIsBeaconComboBox,
                    aprsRfBeaconComboBox);
                // Passes the status box text, which is fixed to the default status text because
                // the box is read-only.
                SendAprsStatusToAprsIs(aprsIsStatusTextBox.Text);
                UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            };

            // This is the RF status button, ordered the same way as the APRS-IS status button.
            aprsRfStatusSendButton.Click += delegate
            {
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                ApplyGpsAprsBeaconSetupSelection(
                    symbolTextBox,
                    manualLatitudeTextBox,
                    manualLongitudeTextBox,
                    aprsIsTemplateTextBox,
                    aprsRfTemplateTextBox,
                    aprsIsBeaconComboBox,
                    aprsRfBeaconComboBox);
                SendAprsStatusToAprsRf(aprsRfStatusTextBox.Text);
                UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            };

            using System.Windows.Forms.Timer aprsBeaconButtonTimer = new()
            {
                Interval = 1000
            };

            // A Windows Forms timer raises Tick on the UI thread through the message loop, so it
            // may touch the buttons directly. Ticks keep arriving during ShowDialog's modal loop,
            // and the timer is disposed by using when the method returns.
            aprsBeaconButtonTimer.Tick += delegate
            {
                UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            };
            // The first refresh runs before the timer starts, so the buttons show the right state
            // as soon as the dialog appears rather than after one second.
            UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, aprsIsStatusSendButton, aprsRfStatusSendButton);
            aprsBeaconButtonTimer.Start();

            // The APRS children set their own regular 8 pt font for the same reason as the packet
            // children: the group box uses a bold font. Screen positions come from each control's
            // Location.
            aprsGroupBox.Controls.Add(aprsSymbolLabel);
            aprsGroupBox.Controls.Add(symbolTextBox);
            aprsGroupBox.Controls.Add(symbolInfoLabel);
            aprsGroupBox.Controls.Add(gpsPositionLabel);
            aprsGroupBox.Controls.Add(manualLatitudeLabel);
            aprsGroupBox.Controls.Add(manualLatitudeTextBox);
            aprsGroupBox.Controls.Add(manualLongitudeLabel);
            aprsGroupBox.Controls.Add(manualLongitudeTextBox);
            aprsGroupBox.Controls.Add(aprsIsTemplateLabel);
            aprsGroupBox.Controls.Add(aprsIsTemplateTextBox);
            aprsGroupBox.Controls.Add(aprsRfTemplateLabel);
            aprsGroupBox.Controls.Add(aprsRfTemplateTextBox);
            aprsGroupBox.Controls.Add(aprsIsStatusLabel);
            aprsGroupBox.Controls.Add(aprsIsStatusTextBox);
            aprsGroupBox.Controls.Add(aprsIsStatusSendButton);
            aprsGroupBox.Controls.Add(aprsRfStatusLabel);
            aprsGroupBox.Controls.Add(aprsRfStatusTextBox);
            aprsGroupBox.Controls.Add(aprsRfStatusSendButton);
            aprsGroupBox.Controls.Add(aprsTemplateInfoLabel);
            aprsGroupBox.Controls.Add(aprsIsIntervalLabel);
            aprsGroupBox.Controls.Add(aprsIsBeaconComboBox);
            aprsGroupBox.Controls.Add(aprsRfIntervalLabel);
            aprsGroupBox.Controls.Add(aprsRfBeaconComboBox);
            aprsGroupBox.Controls.Add(aprsIsSendButton);
            aprsGroupBox.Controls.Add(aprsRfSendButton);

            using Button okButton = new() { Text = "Apply", Location = new Point(511, 480), Width = 75 };
            // Apply has no DialogResult, so clicking it commits both sections while the dialog
            // stays open.
            okButton.Click += delegate
            {
                ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
                ApplyGpsAprsBeaconSetupSelection(
                    symbolTextBox,
                    manualLatitudeTextBox,
                    manualLongitudeTextBox,
                    aprsIsTemplateTextBox,
                    aprsRfTemplateTextBox,
                    aprsIsBeaconComboBox,
                    aprsRfBeaconComboBox);
            };

            using Button closeButton = new() { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(592, 480), Width = 75 };
            using Button cancelButton = new() { Text = "Cancel", DialogResult = DialogResult.Cancel, Location = new Point(673, 480), Width = 75 };

            // Both group boxes and the three bottom buttons sit directly on the dialog. Only OK
            // and Cancel carry a DialogResult, and either one closes the dialog.
            dialog.Controls.Add(packetGroupBox);
            dialog.Controls.Add(aprsGroupBox);
            dialog.Controls.Add(okButton);
            dialog.Controls.Add(closeButton);
            dialog.Controls.Add(cancelButton);
            // Enter closes with OK and applies the values. Esc closes with Cancel.
            dialog.AcceptButton = closeButton;
            dialog.CancelButton = cancelButton;
            // StartPosition is Manual, so this Location is used as given. dialog.Size already
            // includes the border around the 760 × 520 client area.
            dialog.Location = GetGpsSetupDialogLocation(dialog.Size);

            // Any result other than OK returns here without a final apply. This includes Cancel,
            // Esc and the title bar close button. Values committed earlier by Apply or a Send
            // button stay in effect.
            if (dialog.ShowDialog(this) != DialogResult.OK)
                return;

            // Once the dialog has closed with OK, both sections are applied one last time from the
            // still-undisposed controls, so OK behaves like Apply followed by closing.
            ApplyPacketBeaconSetupSelection(packetIntervalComboBox, packetDestinationTextBox, packetViaTextBox, packetTextTextBox);
            ApplyGpsAprsBeaconSetupSelection(
                symbolTextBox,
                manualLatitudeTextBox,
                manualLongitudeTextBox,
                aprsIsTemplateTextBox,
                aprsRfTemplateTextBox,
                aprsIsBeaconComboBox,
                aprsRfBeaconComboBox);
        }
    }
}
