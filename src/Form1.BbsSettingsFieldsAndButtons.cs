/*
 * Builds the two BBS settings panels, outbound forwarding and beacon, and handles the BBS window's
 * folder, grid and button events. Each panel is a group box holding a TableLayoutPanel with fixed
 * column widths. Its input controls come back through out parameters so the caller can load and
 * read them. Small factory helpers give groups, labels, unit labels and text boxes a shared font,
 * colour and margin. The bbsRefreshingView flag makes the event handlers ignore selection changes
 * that the code makes itself. Deletes save the database before logging and undo the in-memory
 * change when the save fails.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Lays out a six-column, three-row grid. Row 0 holds the two checkboxes, each spanning
        /// three columns. Row 1 holds the partner callsign (columns 1-2) and the via path (columns
        /// 4-5). Row 2 holds the interval and retry numerics, each followed by a "min" unit label.
        /// </summary>
        private GroupBox BuildBbsForwardSettingsGroup(
            out CheckBox forwardingEnabledCheckBox,
            out CheckBox automaticForwardingCheckBox,
            out TextBox partnerCallsignTextBox,
            out TextBox viaPathTextBox,
            out NumericUpDown automaticForwardIntervalNumeric,
            out NumericUpDown automaticForwardRetryNumeric)
        {
            GroupBox group = CreateBbsSettingsGroup("Outbound forwarding");
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 6,
                RowCount = 3,
                Padding = new Padding(10, 7, 10, 8),
                Margin = new Padding(0)
            };
            // Columns 0-3 and 5 have fixed widths (145+88+42+128+58 = 461 px), and column 4, at
            // 100 percent, takes whatever width is left. This lets the via path box and the retry
            // numeric grow with the window.
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 145F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 88F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 42F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 128F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));

            forwardingEnabledCheckBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                Text = "Enable outbound forwarding",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 2, 0, 0)
            };
            automaticForwardingCheckBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                Text = "Automatic forwarding",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 2, 0, 0)
            };
            layout.Controls.Add(forwardingEnabledCheckBox, 0, 0);
            // A span of 3 gives the first checkbox columns 0-2 (275 px), so its bold text is not
            // clipped by the narrow 42 px unit column.
            layout.SetColumnSpan(forwardingEnabledCheckBox, 3);
            layout.Controls.Add(automaticForwardingCheckBox, 3, 0);
            layout.SetColumnSpan(automaticForwardingCheckBox, 3);

            // Callsign is capped at 16 characters and via path at 64, and both are forced to upper
            // case as they are typed.
            partnerCallsignTextBox = CreateBbsSettingsTextBox(16, true);
            viaPathTextBox = CreateBbsSettingsTextBox(64, true);
            layout.Controls.Add(CreateBbsSettingsLabel("Partner BBS callsign:"), 0, 1);
            layout.Controls.Add(partnerCallsignTextBox, 1, 1);
            layout.SetColumnSpan(partnerCallsignTextBox, 2);
            layout.Controls.Add(CreateBbsSettingsLabel("Via path:"), 3, 1);
            layout.Controls.Add(viaPathTextBox, 4, 1);
            layout.SetColumnSpan(viaPathTextBox, 2);

            // Both numerics accept whole minutes from 1 to 1440. Assigning a Value outside that
            // range throws, which is why ClampBbsNumericValue exists for bringing stored values
            // into range.
            automaticForwardIntervalNumeric = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = 1,
                Maximum = 1440,
                Increment = 1,
                Margin = new Padding(0, 5, 0, 4)
            };
            automaticForwardRetryNumeric = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = 1,
                Maximum = 1440,
                Increment = 1,
                Margin = new Padding(0, 5, 0, 4)
            };
            layout.Controls.Add(CreateBbsSettingsLabel("Forward every:"), 0, 2);
            layout.Controls.Add(automaticForwardIntervalNumeric, 1, 2);
            layout.Controls.Add(CreateBbsSettingsUnitLabel("min"), 2, 2);
            layout.Controls.Add(CreateBbsSettingsLabel("Retry after failure:"), 3, 2);
            layout.Controls.Add(automaticForwardRetryNumeric, 4, 2);
            layout.Controls.Add(CreateBbsSettingsUnitLabel("min"), 5, 2);

            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// Lays out a four-column grid. Row 0 holds the enable checkbox, a right-aligned
        /// "Interval:" label, the numeric and its unit. Row 1 holds the beacon text label, with a
        /// multiline box spanning columns 1-3. The second row is sized by percent, so the text box
        /// takes all remaining height.
        /// </summary>
        private GroupBox BuildBbsBeaconSettingsGroup(
            out CheckBox beaconEnabledCheckBox,
            out NumericUpDown beaconIntervalNumeric,
            out TextBox beaconTextBox)
        {
            GroupBox group = CreateBbsSettingsGroup("BBS beacon");
            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 4,
                RowCount = 2,
                Padding = new Padding(10, 7, 10, 8),
                Margin = new Padding(0)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 175F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 85F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 75F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            beaconEnabledCheckBox = new CheckBox
            {
                Dock = DockStyle.Fill,
                Text = "Enable BBS beacon",
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                Margin = new Padding(0, 2, 0, 0)
            };
            layout.Controls.Add(beaconEnabledCheckBox, 0, 0);
            layout.SetColumnSpan(beaconEnabledCheckBox, 1);
            Label beaconIntervalLabel = CreateBbsSettingsLabel("Interval:");
            beaconIntervalLabel.TextAlign = ContentAlignment.MiddleRight;
            layout.Controls.Add(beaconIntervalLabel, 1, 0);
            beaconIntervalNumeric = new NumericUpDown
            {
                Dock = DockStyle.Fill,
                Minimum = 1,
                Maximum = 1440,
                Increment = 1,
                Margin = new Padding(2, 5, 2, 4)
            };
            layout.Controls.Add(beaconIntervalNumeric, 2, 0);
            layout.Controls.Add(CreateBbsSettingsUnitLabel("min"), 3, 0);

            layout.Controls.Add(CreateBbsSettingsLabel("Beacon text:"), 0, 1);
            // The beacon text length is limited to 128. MaxLength
            // counts characters, not encoded bytes.
            beaconTextBox = CreateBbsSettingsTextBox(128, false);
            // CreateBbsSettingsTextBox was called with uppercase false, so the beacon keeps mixed
            // case. AcceptsReturn lets Enter insert a line break inside the box rather than
            // pressing the form's accept button, and those breaks count toward the 128-character
            // limit.
            beaconTextBox.Multiline = true;
            beaconTextBox.ScrollBars = ScrollBars.Vertical;
            beaconTextBox.AcceptsReturn = true;
            beaconTextBox.WordWrap = true;
            beaconTextBox.Font = new Font("Consolas", 9F);
            beaconTextBox.Margin = new Padding(0, 3, 0, 4);
            layout.Controls.Add(beaconTextBox, 1, 1);
            layout.SetColumnSpan(beaconTextBox, 3);

            group.Controls.Add(layout);
            return group;
        }

        /// <summary>
        /// WinForms children inherit the group's bold font unless they set their own Font, which is
        /// why each factory below sets one explicitly. The 8 px bottom margin separates stacked
        /// groups.
        /// </summary>
        private GroupBox CreateBbsSettingsGroup(string text)
        {
            return new GroupBox
            {
                Dock = DockStyle.Fill,
                Text = text,
                Font = new Font("Segoe UI", 9F, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 45, 90),
                Padding = new Padding(3),
                Margin = new Padding(0, 0, 0, 8)
            };
        }

        /// <summary>
        /// MaxLength caps typed and pasted input by character count. CharacterCasing.Upper converts
        /// letters as they are entered rather than rejecting lowercase.
        /// </summary>
        private TextBox CreateBbsSettingsTextBox(int maximumLength, bool uppercase)
        {
            TextBox textBox = new TextBox
            {
                Dock = DockStyle.Fill,
                MaxLength = maximumLength,
                Font = new Font("Segoe UI", 9F),
                Margin = new Padding(0, 5, 8, 4)
            };
            if (uppercase)
            {
                textBox.CharacterCasing = CharacterCasing.Upper;
            }

            return textBox;
        }

        /// <summary>
        /// Puts the label in the given column and the control in the next column of the same row,
        /// with no column span applied.
        /// </summary>
        private void AddBbsSettingsField(TableLayoutPanel layout, string labelText, Control control, int column, int row)
        {
            layout.Controls.Add(CreateBbsSettingsLabel(labelText), column, row);
            layout.Controls.Add(control, column + 1, row);
        }

        private Label CreateBbsSettingsLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(0)
            };
        }

        /// <summary>
        /// Unit labels are smaller and grey, with a 4 px left gap from the field before them.
        /// AutoEllipsis truncates the text with an ellipsis if the column is too narrow.
        /// </summary>
        private Label CreateBbsSettingsUnitLabel(string text)
        {
            return new Label
            {
                Dock = DockStyle.Fill,
                Text = text,
                Font = new Font("Segoe UI", 8F),
                ForeColor = Color.DimGray,
                TextAlign = ContentAlignment.MiddleLeft,
                Margin = new Padding(4, 0, 0, 0),
                AutoEllipsis = true
            };
        }

        /// <summary>
        /// Returns the value limited to the control's Minimum..Maximum and does not touch the
        /// control itself. For a 1..1440 numeric, 0 gives 1, 2000 gives 1440 and 30 stays 30.
        /// </summary>
        private decimal ClampBbsNumericValue(NumericUpDown control, int value)
        {
            decimal decimalValue = value;
            if (decimalValue < control.Minimum)
            {
                return control.Minimum;
            }
            if (decimalValue > control.Maximum)
            {
                return control.Maximum;
            }

            return decimalValue;
        }

        private void BbsFolderList_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Returns early while the view is being changed by code, including the rollback below,
            // and before the folder list exists.
            if (bbsRefreshingView || bbsFolderList == null)
            {
                return;
            }

            int newSelectedIndex = bbsFolderList.SelectedIndex;
            // Leaving folder index 6 for a different index is allowed only when
            // BbsTryLeaveTextEditor returns true. Because the index comparison comes first,
            // reselecting the same folder never calls it. When leaving is refused, the previous
            // selection is put back.
            if (bbsLastSelectedFolderIndex == 6 && newSelectedIndex != bbsLastSelectedFolderIndex && !BbsTryLeaveTextEditor())
            {
                // Setting SelectedIndex raises this handler again. The flag makes that nested call
                // return at once, and finally clears the flag even if the assignment throws.
                bbsRefreshingView = true;
                try
                {
                    bbsFolderList.SelectedIndex = bbsLastSelectedFolderIndex;
                }
                finally
                {
                    bbsRefreshingView = false;
                }
                return;
            }

            // The new index is stored before refreshing so the next change compares against it.
            bbsLastSelectedFolderIndex = newSelectedIndex;
            RefreshBbsFolderContent(0);
        }

        private void BbsMessageGrid_SelectionChanged(object sender, EventArgs e)
        {
            // Grid selection changes caused by a refresh do not redisplay the message.
            if (bbsRefreshingView)
            {
                return;
            }

            ShowSelectedBbsMessage();
        }

        private void BbsNewMessageButton_Click(object sender, EventArgs e)
        {
            // A new message starts with no source record; reply and forward below pass the
            // selected one.
            ShowBbsComposeDialog(BbsComposeMode.New, null);
        }

        private void BbsReplyButton_Click(object sender, EventArgs e)
        {
            // Reply does nothing when no message is selected.
            BbsMessageRecord selected = GetSelectedBbsMessage();
            if (selected == null)
            {
                return;
            }

            ShowBbsComposeDialog(BbsComposeMode.Reply, selected);
        }

        private void BbsForwardButton_Click(object sender, EventArgs e)
        {
            // Forward does nothing when no message is selected.
            BbsMessageRecord selected = GetSelectedBbsMessage();
            if (selected == null)
            {
                return;
            }

            ShowBbsComposeDialog(BbsComposeMode.Forward, selected);
        }

        private void BbsForwardNowButton_Click(object sender, EventArgs e)
        {
            StartBbsOutboundForwarding();
        }

        private void BbsDeleteButton_Click(object sender, EventArgs e)
        {
            // Delete does nothing when no message is selected.
            BbsMessageRecord selected = GetSelectedBbsMessage();
            if (selected == null)
            {
                return;
            }

            // Deleting a message already in Trash removes it for good after confirmation. From any
            // other folder, the message is only moved to Trash.
            if (selected.Folder == BbsFolder.Trash)
            {
                // Button2 (No) is the default, so pressing Enter cancels instead of deleting.
                DialogResult result = MessageBox.Show(
                    this,
                    "Permanently delete message " + selected.Id.ToString(CultureInfo.InvariantCulture) + "?",
                    "BBS",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning,
                    MessageBoxDefaultButton.Button2);
                if (result != DialogResult.Yes)
                {
                    return;
                }

                // The record is removed before saving. If SaveBbsDatabase returns false, it is
                // added back and nothing is logged or refreshed.
                bbsMessages.Remove(selected);
                if (!SaveBbsDatabase())
                {
                    bbsMessages.Add(selected);
                    return;
                }
                WriteBbsLog("MESSAGE", "Permanently deleted message ID " + selected.Id.ToString(CultureInfo.InvariantCulture));
            }
            else
            {
                // Both old values are kept so a failed save restores the record exactly. On
                // success, PreviousFolder holds the folder the message came from and Folder is
                // Trash.
                BbsFolder oldFolder = selected.Folder;
                BbsFolder oldPreviousFolder = selected.PreviousFolder;
                selected.PreviousFolder = oldFolder;
                selected.Folder = BbsFolder.Trash;
                if (!SaveBbsDatabase())
                {
                    selected.Folder = oldFolder;
                    selected.PreviousFolder = oldPreviousFolder;
                    return;
                }
                WriteBbsLog("MESSAGE", "Moved message ID " + selected.Id.ToString(CultureInfo.InvariantCulture) + " from " + oldFolder.ToString() + " to Trash");
            }

            // Reached only after a successful save; every failure path returns before this,
            // leaving the view as it was.
            RefreshBbsView();
        }
    }
}
