/*
 * Builds and drives the BBS text-template editor and the beacon settings dialog for the main form.
 * The editor area pairs a read-only grid of template definitions with a rich-text box, and its
 * dirty state is decided by comparing the box text with bbsTextEditorBaseline, the text last
 * loaded or saved. Grid selection changes, folder switches, form closing, reload and reset all go
 * through that dirty check, so unsaved edits are offered for saving before anything replaces them.
 * The beacon half keeps its settings in form fields that ApplyBeaconSettings normalizes and saves,
 * and a due time in nextBeaconUtc that MaybeTransmitBeacon checks before queueing a UI frame
 * through TransmitBeacon.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        private Control BuildBbsTextEditorArea()
        {
            SplitContainer split = new SplitContainer();
            split.Dock = DockStyle.Fill;
            split.Orientation = Orientation.Horizontal;
            split.SplitterWidth = 5;
            split.Panel1MinSize = 100;
            split.Panel2MinSize = 100;
            split.BackColor = SystemColors.Control;
            split.Margin = new Padding(0);
            split.SizeChanged += delegate
            {
                // The grid pane takes 42% of the height but never less than 145 pixels: a
                // 500-pixel split puts the splitter at 210, while a 300-pixel split would give 126
                // and is raised to 145.
                SafeSetSplitter(split, Math.Max(145, split.Height * 42 / 100));
            };

            bbsTextTemplateGrid = new DataGridView();
            bbsTextTemplateGrid.Dock = DockStyle.Fill;
            bbsTextTemplateGrid.ReadOnly = true;
            bbsTextTemplateGrid.AllowUserToAddRows = false;
            bbsTextTemplateGrid.AllowUserToDeleteRows = false;
            bbsTextTemplateGrid.AllowUserToResizeRows = false;
            bbsTextTemplateGrid.RowHeadersVisible = false;
            bbsTextTemplateGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            bbsTextTemplateGrid.MultiSelect = false;
            bbsTextTemplateGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            bbsTextTemplateGrid.BackgroundColor = Color.White;
            bbsTextTemplateGrid.BorderStyle = BorderStyle.FixedSingle;
            bbsTextTemplateGrid.Font = new Font("Segoe UI", 9F);
            bbsTextTemplateGrid.Columns.Add("Type", "Type");
            bbsTextTemplateGrid.Columns.Add("Description", "Description");
            bbsTextTemplateGrid.Columns.Add("File", "TXT file");
            bbsTextTemplateGrid.Columns["Type"].FillWeight = 85;
            bbsTextTemplateGrid.Columns["Description"].FillWeight = 240;
            bbsTextTemplateGrid.Columns["File"].FillWeight = 90;
            // Each row's Tag holds the definition key, which the selection handler reads back; the
            // third column shows the key with ".TXT" appended.
            foreach (BbsTextDefinition definition in BbsTextDefinitions)
            {
                int rowIndex = bbsTextTemplateGrid.Rows.Add(definition.Key, definition.Description, definition.Key + ".TXT");
                bbsTextTemplateGrid.Rows[rowIndex].Tag = definition.Key;
            }
            // CurrentCellChanged rather than SelectionChanged drives switching, so clicks in
            // another cell of the same row also arrive but are filtered out by the key comparison
            // in the handler.
            bbsTextTemplateGrid.CurrentCellChanged += BbsTextTemplateGrid_SelectionChanged;
            split.Panel1.Controls.Add(bbsTextTemplateGrid);

            TableLayoutPanel editorPanel = new TableLayoutPanel();
            editorPanel.Dock = DockStyle.Fill;
            editorPanel.ColumnCount = 1;
            editorPanel.RowCount = 3;
            editorPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            editorPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 27F));
            editorPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            editorPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
            editorPanel.BackColor = Color.White;
            editorPanel.BorderStyle = BorderStyle.FixedSingle;
            editorPanel.Padding = new Padding(8);
            editorPanel.Margin = new Padding(0);

            bbsTextEditorTitle = new Label();
            bbsTextEditorTitle.Dock = DockStyle.Fill;
            bbsTextEditorTitle.Text = "Select a message type above to edit its text. Variables: {CALLSIGN}, {BBS_NAME}, {REMOTE}, {VERSION}";
            bbsTextEditorTitle.ForeColor = Color.FromArgb(20, 45, 90);
            bbsTextEditorTitle.Font = new Font("Segoe UI", 9F);
            bbsTextEditorTitle.TextAlign = ContentAlignment.MiddleLeft;
            bbsTextEditorTitle.AutoEllipsis = true;

            bbsTextEditorBox = new RichTextBox();
            bbsTextEditorBox.Dock = DockStyle.Fill;
            bbsTextEditorBox.Font = new Font("Consolas", 10F);
            bbsTextEditorBox.BorderStyle = BorderStyle.FixedSingle;
            bbsTextEditorBox.BackColor = Color.White;
            bbsTextEditorBox.WordWrap = true;
            bbsTextEditorBox.ScrollBars = RichTextBoxScrollBars.Vertical;
            bbsTextEditorBox.AcceptsTab = false;
            // Every keystroke re-evaluates the dirty state so the Save button and status label
            // follow the text.
            bbsTextEditorBox.TextChanged += delegate
            {
                RefreshBbsTextEditorButtons();
            };
            // Mono gives the window no keyboard focus back when a dialog closes, and a click only
            // selects a RichTextBox (a TextBox takes the focus), so the editor takes it itself.
            bbsTextEditorBox.MouseDown += delegate
            {
                bbsTextEditorBox.Focus();
            };

            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Fill;
            buttons.FlowDirection = FlowDirection.RightToLeft;
            buttons.WrapContents = false;
            buttons.Margin = new Padding(0);
            buttons.Padding = new Padding(0, 5, 0, 0);
            bbsTextSaveButton = CreateBbsActionButton("Save", 90);
            bbsTextDefaultButton = CreateBbsActionButton("Defaults", 90);
            bbsTextReloadButton = CreateBbsActionButton("Reload TXT", 96);
            bbsTextSaveButton.Click += delegate
            {
                SaveSelectedBbsTextTemplate();
            };
            bbsTextDefaultButton.Click += delegate
            {
                ResetSelectedBbsTextTemplate();
            };
            bbsTextReloadButton.Click += delegate
            {
                ReloadSelectedBbsTextTemplate();
            };
            bbsTextEditorStatus = new Label();
            bbsTextEditorStatus.AutoSize = false;
            bbsTextEditorStatus.Size = new Size(320, 29);
            bbsTextEditorStatus.TextAlign = ContentAlignment.MiddleLeft;
            bbsTextEditorStatus.ForeColor = Color.DimGray;
            bbsTextEditorStatus.Font = new Font("Segoe UI", 8.5F);
            bbsTextEditorStatus.AutoEllipsis = true;
            buttons.Controls.Add(bbsTextSaveButton);
            buttons.Controls.Add(bbsTextDefaultButton);
            buttons.Controls.Add(bbsTextReloadButton);
            buttons.Controls.Add(bbsTextEditorStatus);

            editorPanel.Controls.Add(bbsTextEditorTitle, 0, 0);
            editorPanel.Controls.Add(bbsTextEditorBox, 0, 1);
            editorPanel.Controls.Add(buttons, 0, 2);
            split.Panel2.Controls.Add(editorPanel);

            // The flag keeps the closing handler from being attached more than once if this area
            // is built again; closing is cancelled when the user picks Cancel or a save fails.
            if (!bbsTextFormClosingAttached)
            {
                bbsTextFormClosingAttached = true;
                this.FormClosing += delegate(object sender, FormClosingEventArgs e)
                {
                    if (!BbsTryLeaveTextEditor())
                    {
                        e.Cancel = true;
                    }
                };
            }

            // Selects the first row and loads the "WELCOME" template as row 0 so the editor is
            // never empty on first display.
            if (bbsTextTemplateGrid.Rows.Count > 0)
            {
                bbsTextTemplateGrid.ClearSelection();
                bbsTextTemplateGrid.Rows[0].Selected = true;
                bbsTextTemplateGrid.CurrentCell = bbsTextTemplateGrid.Rows[0].Cells[0];
                PopulateBbsTextEditor("WELCOME", 0);
            }
            return split;
        }

        private Button CreateBbsActionButton(string text, int width)
        {
            Button button = new Button();
            button.Text = text;
            button.Size = new Size(width, 28);
            button.Font = new Font("Segoe UI", 9F);
            button.Margin = new Padding(4, 0, 0, 0);
            button.UseVisualStyleBackColor = true;
            return button;
        }

        private bool IsBbsTextsFolderSelected()
        {
            // True only when the folder list exists and its item at index 6 is the selected one.
            return bbsFolderList != null && bbsFolderList.SelectedIndex == 6;
        }

        /// <summary>
        /// Swaps between the normal message view and the text editor; in the texts view the message
        /// actions are disabled and the message grid is not refreshed at all.
        /// </summary>
        private void RefreshBbsFolderContent(int preferredMessageId)
        {
            bool textsSelected = IsBbsTextsFolderSelected();
            if (bbsNormalContent != null)
            {
                bbsNormalContent.Visible = !textsSelected;
            }

            if (bbsTextsContent != null)
            {
                bbsTextsContent.Visible = textsSelected;
                if (textsSelected)
                {
                    bbsTextsContent.BringToFront();

                    // On the first display the handle read forces the native control to exist, and
                    // the baseline and Modified flag are taken afterwards, so any change reported
                    // while the handle was created cannot count as an edit.
                    if (bbsTextEditorInitialDisplayPending && bbsTextEditorBox != null)
                    {
                        IntPtr ensurePaintHandle = bbsTextEditorBox.Handle;
                        bbsTextEditorBaseline = bbsTextEditorBox.Text;
                        bbsTextEditorBox.Modified = false;
                        bbsTextEditorInitialDisplayPending = false;
                        RefreshBbsTextEditorButtons();
                    }
                }
            }

            if (bbsNewMessageButton != null)
            {
                bbsNewMessageButton.Enabled = !textsSelected;
            }

            if (textsSelected)
            {
                if (bbsReplyButton != null)
                {
                    bbsReplyButton.Enabled = false;
                }

                if (bbsForwardButton != null)
                {
                    bbsForwardButton.Enabled = false;
                }

                if (bbsDeleteButton != null)
                {
                    bbsDeleteButton.Enabled = false;
                }

                return;
            }

            RefreshBbsMessageGrid(preferredMessageId);
        }

        /// <summary>
        /// Returns true when the caller may replace the editor content. Cancel keeps the user in
        /// place; Yes succeeds only if the save succeeds, so a rejected PROMPT also keeps them
        /// there; No reloads the stored template, discarding the edits.
        /// </summary>
        private bool BbsTryLeaveTextEditor()
        {
            if (bbsTextEditorBox == null || bbsCurrentTextTemplateKey.Length == 0 || !IsBbsTextEditorDirty())
            {
                return true;
            }

            DialogResult answer = MessageBox.Show(this, "Save changes to " + bbsCurrentTextTemplateKey + ".TXT?", "BBS texts", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Question);
            if (answer == DialogResult.Cancel)
            {
                return false;
            }

            if (answer == DialogResult.Yes)
            {
                return SaveSelectedBbsTextTemplate();
            }

            PopulateBbsTextEditor(bbsCurrentTextTemplateKey, bbsLastTextTemplateRow);
            return true;
        }

        private bool IsBbsTextEditorDirty()
        {
            // Modified is checked first as a cheap filter; the text comparison below runs only
            // when the control claims a change.
            if (bbsTextEditorBox == null || bbsCurrentTextTemplateKey.Length == 0 || !bbsTextEditorBox.Modified)
            {
                return false;
            }

            // RichTextBox can report Modified merely because control creation or style
            // assignment required a native pass. Those events are not user edits. Compare
            // the actual text with the last loaded/saved text so defensive rebuilds are
            // idempotent and cannot mark an unchanged file dirty.
            return !string.Equals(NormalizeBbsTextForComparison(bbsTextEditorBox.Text), NormalizeBbsTextForComparison(bbsTextEditorBaseline), StringComparison.Ordinal);
        }

        /// <summary>
        /// Folds every line-ending style to "\n", so "a\r\nb\rc" becomes "a\nb\nc" and a box that
        /// rewrites line endings still equals its baseline.
        /// </summary>
        private static string NormalizeBbsTextForComparison(string text)
        {
            return (text ?? string.Empty).Replace("\r\n", "\n").Replace("\r", "\n");
        }

        private void BbsTextTemplateGrid_SelectionChanged(object sender, EventArgs e)
        {
            // bbsTextEditorSwitching is set while a refused change is rolled back, so that
            // programmatic move is not treated as a new request.
            if (bbsTextEditorSwitching || bbsTextTemplateGrid == null || bbsTextTemplateGrid.CurrentRow == null)
            {
                return;
            }

            int newRow = bbsTextTemplateGrid.CurrentRow.Index;
            string key = bbsTextTemplateGrid.CurrentRow.Tag as string;
            // A row without a key, or a row holding the template already open, leaves the editor
            // untouched.
            if (string.IsNullOrWhiteSpace(key) || string.Equals(key, bbsCurrentTextTemplateKey, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!BbsTryLeaveTextEditor())
            {
                // The previous row is captured now because the deferred restore runs later, after
                // the grid has finished the current cell change.
                int previousRow = bbsLastTextTemplateRow;
                if (previousRow >= 0 && bbsTextTemplateGrid.IsHandleCreated && !IsDisposed)
                {
                    // BeginInvoke postpones moving the current cell back until the grid is out of
                    // its own cell-change processing, and the checks inside skip the restore if
                    // the form or grid was disposed meanwhile or the row no longer exists.
                    bbsTextTemplateGrid.BeginInvoke(new MethodInvoker(delegate
                    {
                        if (IsDisposed || bbsTextTemplateGrid == null || bbsTextTemplateGrid.IsDisposed || previousRow >= bbsTextTemplateGrid.Rows.Count)
                        {
                            return;
                        }

                        bbsTextEditorSwitching = true;
                        try
                        {
                            bbsTextTemplateGrid.CurrentCell = bbsTextTemplateGrid.Rows[previousRow].Cells[0];
                            bbsTextTemplateGrid.ClearSelection();
                            bbsTextTemplateGrid.Rows[previousRow].Selected = true;
                        }
                        finally
                        {
                            bbsTextEditorSwitching = false;
                        }
                    }));
                }
                return;
            }

            PopulateBbsTextEditor(key, newRow);
        }

        private void PopulateBbsTextEditor(string key, int row)
        {
            EnsureBbsTextTemplatesLoaded();
            // While filling, TextChanged calls to RefreshBbsTextEditorButtons return at once,
            // because the baseline is not yet updated; a single refresh runs after the finally
            // block.
            bbsTextEditorFilling = true;
            try
            {
                bbsCurrentTextTemplateKey = key;
                bbsLastTextTemplateRow = row;
                string value;
                // A key missing from bbsTextTemplates loads as an empty editor rather than
                // failing.
                bbsTextEditorBox.Text = bbsTextTemplates.TryGetValue(key, out value) ? value : string.Empty;
                // The baseline is read back from the box instead of the stored value, so any
                // conversion the control applies while taking the text is already part of the
                // baseline.
                bbsTextEditorBaseline = bbsTextEditorBox.Text;
                bbsTextEditorBox.Modified = false;
                bbsTextEditorTitle.Text = key + ".TXT  —  " + GetBbsTextFilePath(key);
            }
            finally
            {
                bbsTextEditorFilling = false;
            }

            RefreshBbsTextEditorButtons();
        }

        private void RefreshBbsTextEditorButtons()
        {
            if (bbsTextEditorFilling)
            {
                return;
            }

            // Save is enabled only while the text differs from the baseline.
            bool dirty = IsBbsTextEditorDirty();
            if (bbsTextSaveButton != null)
            {
                bbsTextSaveButton.Enabled = dirty;
            }
            if (bbsTextEditorStatus != null)
            {
                bbsTextEditorStatus.Text = dirty ? "Unsaved changes" : "Saved";
            }
        }

        private bool SaveSelectedBbsTextTemplate()
        {
            if (bbsTextEditorBox == null || bbsCurrentTextTemplateKey.Length == 0)
            {
                return false;
            }

            string text = bbsTextEditorBox.Text;
            // The PROMPT key is matched case-sensitively, and its text must end with '>' once
            // trailing whitespace is dropped: "N0CALL> " passes, "N0CALL" is refused and nothing
            // is saved.
            if (string.Equals(bbsCurrentTextTemplateKey, "PROMPT", StringComparison.Ordinal)
                && !text.TrimEnd().EndsWith(">", StringComparison.Ordinal))
            {
                MessageBox.Show(this, "The BBS prompt must end with '>' for KISS/BBS compatibility.", "BBS texts", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return false;
            }

            bool saved;
            saved = SaveBbsTextTemplate(bbsCurrentTextTemplateKey, text);
            // On a failed save the baseline and Modified flag are left as they were, so the editor
            // stays dirty.
            if (!saved)
            {
                return false;
            }

            bbsTextEditorBaseline = bbsTextEditorBox.Text;
            bbsTextEditorBox.Modified = false;
            RefreshBbsTextEditorButtons();
            // Replaces the plain "Saved" that the refresh just wrote with the file name.
            bbsTextEditorStatus.Text = "Saved to " + bbsCurrentTextTemplateKey + ".TXT";
            return true;
        }

        private void ResetSelectedBbsTextTemplate()
        {
            BbsTextDefinition definition = FindBbsTextDefinition(bbsCurrentTextTemplateKey);
            if (definition == null)
            {
                return;
            }

            DialogResult answer = MessageBox.Show(this, "Restore the default text for " + definition.Key + "?", "BBS texts", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
            if (answer != DialogResult.Yes)
            {
                return;
            }

            // The default text is only placed in the editor, not saved; Modified is forced so the
            // dirty check compares it with the baseline, and if the default equals the saved text
            // the editor still reads as clean.
            bbsTextEditorBox.Text = definition.DefaultText;
            bbsTextEditorBox.Modified = true;
            RefreshBbsTextEditorButtons();
        }

        private void ReloadSelectedBbsTextTemplate()
        {
            if (bbsCurrentTextTemplateKey.Length == 0)
            {
                return;
            }

            // A clean editor reloads without asking; a dirty one is reloaded only after the user
            // confirms.
            if (IsBbsTextEditorDirty())
            {
                DialogResult answer = MessageBox.Show(this, "Discard unsaved changes and reload the TXT file?", "BBS texts", MessageBoxButtons.YesNo, MessageBoxIcon.Warning);
                if (answer != DialogResult.Yes)
                {
                    return;
                }
            }

            string path = GetBbsTextFilePath(bbsCurrentTextTemplateKey);
            try
            {
                // The file is read as UTF-8 into the template cache first, then the editor is
                // refilled from that cache, which also resets the baseline.
                string loadedText = File.ReadAllText(path, Encoding.UTF8);
                bbsTextTemplates[bbsCurrentTextTemplateKey] = loadedText;
                PopulateBbsTextEditor(bbsCurrentTextTemplateKey, bbsLastTextTemplateRow);
                bbsTextEditorStatus.Text = "Reloaded from TXT";
            }
            catch (Exception ex)
            {
                // File-system and permission errors, including a missing file, are shown to the
                // user; any other exception is rethrown.
                if (ex is IOException || ex is UnauthorizedAccessException)
                {
                    MessageBox.Show(this, ex.Message, "BBS texts", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                throw;
            }
        }

        private void BtnBeacon_Click(object sender, EventArgs e)
        {
            ShowBeaconDialog();
        }

        private void ShowBeaconDialog()
        {
            // Every control is in a using block, so all of them are disposed when the dialog
            // returns, whatever the result.
            using (Form dlg = new Form())
            using (CheckBox enabledCheckBox = new CheckBox())
            using (Label destinationLabel = new Label())
            using (TextBox destinationTextBox = new TextBox())
            using (Label viaLabel = new Label())
            using (TextBox viaTextBox = new TextBox())
            using (Label intervalLabel = new Label())
            using (NumericUpDown intervalNumeric = new NumericUpDown())
            using (Label intervalUnitLabel = new Label())
            using (Label textLabel = new Label())
            using (TextBox beaconTextBox = new TextBox())
            using (Button sendNowButton = new Button())
            using (Button okButton = new Button())
            using (Button cancelButton = new Button())
            {
                dlg.Text = "Beacon";
                dlg.StartPosition = FormStartPosition.CenterParent;
                dlg.FormBorderStyle = FormBorderStyle.FixedDialog;
                dlg.MaximizeBox = false;
                dlg.MinimizeBox = false;
                dlg.ShowIcon = false;
                dlg.ShowInTaskbar = false;
                dlg.ClientSize = new Size(520, 330);
                dlg.Padding = new Padding(12);

                enabledCheckBox.Text = "Enable periodic beacon";
                enabledCheckBox.Location = new Point(16, 16);
                enabledCheckBox.Size = new Size(220, 24);
                enabledCheckBox.Checked = beaconEnabled;

                destinationLabel.Text = "Destination:";
                destinationLabel.Location = new Point(16, 55);
                destinationLabel.Size = new Size(100, 22);
                destinationTextBox.Location = new Point(130, 52);
                destinationTextBox.Size = new Size(150, 23);
                destinationTextBox.Text = NormalizeCallsign(beaconDestination);
                viaLabel.Text = "Via path:";
                viaLabel.Location = new Point(16, 88);
                viaLabel.Size = new Size(100, 22);
                viaTextBox.Location = new Point(130, 85);
                viaTextBox.Size = new Size(350, 23);
                viaTextBox.Text = NormalizeViaPath(beaconViaPath);

                intervalLabel.Text = "Interval:";
                intervalLabel.Location = new Point(16, 121);
                intervalLabel.Size = new Size(100, 22);
                intervalNumeric.Location = new Point(130, 118);
                intervalNumeric.Size = new Size(110, 23);
                intervalNumeric.Minimum = 10;
                intervalNumeric.Maximum = 86400;
                // The saved interval is clamped into the control's 10 to 86400 second range before
                // assignment, so an out-of-range stored value cannot be put into the
                // NumericUpDown.
                intervalNumeric.Value = ClampDecimal(beaconIntervalSeconds, 10, 86400);
                intervalUnitLabel.Text = "seconds";
                intervalUnitLabel.Location = new Point(248, 121);
                intervalUnitLabel.Size = new Size(80, 22);

                textLabel.Text = "Beacon text:";
                textLabel.Location = new Point(16, 154);
                textLabel.Size = new Size(100, 22);
                beaconTextBox.Location = new Point(130, 151);
                beaconTextBox.Size = new Size(350, 95);
                beaconTextBox.Multiline = true;
                beaconTextBox.ScrollBars = ScrollBars.Vertical;
                beaconTextBox.Font = new Font("Consolas", 9F);
                beaconTextBox.Text = beaconText;
                sendNowButton.Text = "Send now";
                sendNowButton.Location = new Point(130, 270);
                sendNowButton.Size = new Size(90, 30);
                okButton.Text = "OK";
                okButton.Location = new Point(300, 270);
                okButton.Size = new Size(85, 30);
                okButton.DialogResult = DialogResult.OK;
                cancelButton.Text = "Cancel";
                cancelButton.Location = new Point(395, 270);
                cancelButton.Size = new Size(85, 30);
                cancelButton.DialogResult = DialogResult.Cancel;

                // OK and Send now are enabled only while the normalized destination is non-empty
                // and the beacon text has non-whitespace content; both text boxes run the same
                // check.
                destinationTextBox.TextChanged += delegate(object sender, EventArgs e)
                {
                    okButton.Enabled = NormalizeCallsign(destinationTextBox.Text).Length > 0 && beaconTextBox.Text.Trim().Length > 0;
                    sendNowButton.Enabled = okButton.Enabled;
                };
                beaconTextBox.TextChanged += delegate(object sender, EventArgs e)
                {
                    okButton.Enabled = NormalizeCallsign(destinationTextBox.Text).Length > 0 && beaconTextBox.Text.Trim().Length > 0;
                    sendNowButton.Enabled = okButton.Enabled;
                };
                // Send now applies and saves the current entries without an announcement, then
                // queues a manual beacon; the dialog stays open, and these settings remain applied
                // even if the user then presses Cancel.
                sendNowButton.Click += delegate(object sender, EventArgs e)
                {
                    ApplyBeaconSettings(enabledCheckBox.Checked, destinationTextBox.Text, viaTextBox.Text, beaconTextBox.Text, (int)intervalNumeric.Value, false);
                    TransmitBeacon(true);
                };
                okButton.Enabled = NormalizeCallsign(destinationTextBox.Text).Length > 0 && beaconTextBox.Text.Trim().Length > 0;
                sendNowButton.Enabled = okButton.Enabled;

                dlg.Controls.Add(enabledCheckBox);
                dlg.Controls.Add(destinationLabel);
                dlg.Controls.Add(destinationTextBox);
                dlg.Controls.Add(viaLabel);
                dlg.Controls.Add(viaTextBox);
                dlg.Controls.Add(intervalLabel);
                dlg.Controls.Add(intervalNumeric);
                dlg.Controls.Add(intervalUnitLabel);
                dlg.Controls.Add(textLabel);
                dlg.Controls.Add(beaconTextBox);
                dlg.Controls.Add(sendNowButton);
                dlg.Controls.Add(okButton);
                dlg.Controls.Add(cancelButton);
                dlg.AcceptButton = okButton;
                dlg.CancelButton = cancelButton;

                if (dlg.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // Only OK applies with an announcement in the main terminal tab; Cancel returns
                // without further changes.
                ApplyBeaconSettings(enabledCheckBox.Checked, destinationTextBox.Text, viaTextBox.Text, beaconTextBox.Text, (int)intervalNumeric.Value, true);
            }
        }

        /// <summary>
        /// Normalizes and stores every beacon setting, then persists them. An empty destination
        /// after normalization becomes "BEACON", blank text falls back to a fixed default, and the
        /// interval is clamped, so 5 becomes 10 and 100000 becomes 86400.
        /// </summary>
        private void ApplyBeaconSettings(bool enabled, string destination, string viaPath, string text, int intervalSeconds, bool announce)
        {
            string normalizedDestination = NormalizeCallsign(destination);
            if (normalizedDestination.Length == 0)
            {
                normalizedDestination = "BEACON";
            }

            beaconEnabled = enabled;
            beaconDestination = normalizedDestination;
            beaconViaPath = NormalizeViaPath(viaPath);
            beaconText = string.IsNullOrWhiteSpace(text) ? "WeltaTec beacon" : text.Trim();
            beaconIntervalSeconds = Math.Max(10, Math.Min(86400, intervalSeconds));
            // Enabling starts the schedule one full interval from now, so with 600 seconds the
            // first automatic beacon is due ten minutes later; disabling stores DateTime.MinValue.
            if (beaconEnabled)
            {
                nextBeaconUtc = DateTime.UtcNow.AddSeconds(beaconIntervalSeconds);
            }
            else
            {
                nextBeaconUtc = DateTime.MinValue;
            }

            SaveApplicationSettings();
            RefreshToolbarFeatureIndicators();

            if (announce)
            {
                string stateText = beaconEnabled ? "enabled" : "disabled";
                // Writes a line such as "12:00:00  *** Beacon enabled: DEST / 600 s" with the via
                // text formatted between the destination and the interval.
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Beacon " + stateText + ": " + beaconDestination + FormatViaText(beaconViaPath) + " / " + beaconIntervalSeconds + " s", TerminalBlueColor());
            }
        }

        /// <summary>
        /// Sends an automatic beacon once the due time has passed; a disabled beacon is never sent,
        /// however old nextBeaconUtc is.
        /// </summary>
        private void MaybeTransmitBeacon()
        {
            if (!beaconEnabled)
            {
                return;
            }
            if (DateTime.UtcNow < nextBeaconUtc)
            {
                return;
            }

            TransmitBeacon(false);
            // The next due time is counted from when this check ran, not from the previous due
            // time, so any delay in calling this method pushes later beacons back by the same
            // amount.
            nextBeaconUtc = DateTime.UtcNow.AddSeconds(beaconIntervalSeconds);
        }

        /// <summary>
        /// The stored settings are normalized again with the same fallbacks as ApplyBeaconSettings,
        /// so fields set elsewhere still yield a usable destination and text.
        /// </summary>
        private void TransmitBeacon(bool manual)
        {
            string stamp = DateTime.UtcNow.ToString("HH:mm:ss");
            string destination = NormalizeCallsign(beaconDestination);
            if (destination.Length == 0)
            {
                destination = "BEACON";
            }
            string viaPath = NormalizeViaPath(beaconViaPath);
            string text = string.IsNullOrWhiteSpace(beaconText) ? "WeltaTec beacon" : beaconText.Trim();
            // Queues an unproto UI frame to the destination over the via path and logs it in the
            // main tab, marking manual sends; nextBeaconUtc is not changed here.
            QueueTransmitFrame(destination, viaPath, "UI", text, MainTerminalTabName, stamp + "  *** Beacon " + (manual ? "queued manually" : "queued") + " to " + destination + FormatViaText(viaPath) + ": " + text, TerminalGreenColor());
            UpdateStatusForSelectedTab();
        }
    }
}
