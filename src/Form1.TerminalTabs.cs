/*
 * Manages the station terminal tabs of the main form: unread and inactive marks, owner-drawn tab
 * headers, keeping a chosen tab selected while tabs are added, and the option bar, connect dialog
 * and macros dialog that drive the terminal. StartConnect runs the connect dialog and then either
 * selects a station's open tab or adds a new tab and starts connect retries. BtnDisconnect_Click
 * picks one of several disconnect paths from the tab's state. The unreadStationTabs collection and
 * the terminalTabSelectionRestoreGuard, terminalTabSelectionRestoreTarget and
 * terminalTabSelectionInternalChange flags are shared with TerminalTabs_SelectedIndexChanged,
 * which reads them to tell restores and internal selections apart from user clicks. A selection
 * restore should go through RestoreTerminalTabSelection so the guard is raised before the
 * selection event fires.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Media;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Returns true only when a tab is selected and its text, trimmed and upper-cased, equals
        /// the callsign normalized the same way; for example a selected tab " ha5xyz " matches
        /// "HA5XYZ". Returns false when the tab control or its selection is missing.
        /// </summary>
        private bool IsSelectedTerminalTab(string callsign)
        {
            if (terminalTabs == null || terminalTabs.SelectedTab == null)
            {
                return false;
            }

            return string.Equals(NormalizeCallsign(terminalTabs.SelectedTab.Text), NormalizeCallsign(callsign), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Passes the tab text through NormalizeTerminalKey before the case-insensitive comparison
        /// with MainTerminalTabName, so the main tab is recognized whatever casing its text has.
        /// </summary>
        private bool IsMainTerminalTabName(string tabText)
        {
            return string.Equals(NormalizeTerminalKey(tabText), MainTerminalTabName, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Flags a station tab as holding unseen traffic so TerminalTabs_DrawItem paints its header
        /// pink. Empty callsigns, the main tab and the tab currently on screen are skipped, because
        /// the user is already looking at those. The headers are repainted after each mark.
        /// </summary>
        private void MarkTerminalTabUnread(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            if (IsMainTerminalTabName(normalized))
            {
                return;
            }

            if (IsSelectedTerminalTab(normalized))
            {
                return;
            }

            unreadStationTabs.Add(normalized);
            RefreshTerminalTabs();
        }

        /// <summary>
        /// Repaints only when Remove reports that a mark was actually removed, so a tab switch with
        /// nothing unread causes no extra redraw.
        /// </summary>
        private void ClearTerminalTabUnread(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            if (unreadStationTabs.Remove(normalized))
            {
                RefreshTerminalTabs();
            }
        }

        /// <summary>
        /// Records the tab that must stay selected. The guard is raised only if that page still
        /// belongs to the tab control, so a page that has already been removed never becomes a
        /// target the selection handler keeps snapping back to.
        /// </summary>
        private void BeginTerminalTabSelectionRestoreGuard(TabPage selectedBeforeAdd)
        {
            terminalTabSelectionRestoreTarget = selectedBeforeAdd;
            terminalTabSelectionRestoreGuard = terminalTabs != null && selectedBeforeAdd != null && terminalTabs.TabPages.Contains(selectedBeforeAdd);
        }

        /// <summary>
        /// Keeps a previously selected tab selected after an operation that can move the selection,
        /// such as adding a tab. The restore is applied at once and again from a BeginInvoke
        /// callback, so a selection change that runs after this method is undone as well. The guard
        /// and target are cleared only inside that queued callback. If BeginInvoke throws, for
        /// example before the window handle exists, the guard is dropped immediately so it cannot
        /// stay raised and block unread clearing.
        /// </summary>
        private void RestoreTerminalTabSelection(TabPage selectedBeforeAdd)
        {
            // With nothing to restore, any leftover guard is cleared so later user selections are
            // handled normally.
            if (terminalTabs == null || selectedBeforeAdd == null)
            {
                terminalTabSelectionRestoreGuard = false;
                terminalTabSelectionRestoreTarget = null;
                return;
            }

            BeginTerminalTabSelectionRestoreGuard(selectedBeforeAdd);
            ApplyTerminalTabSelectionRestore(selectedBeforeAdd);

            try
            {
                BeginInvoke((MethodInvoker)delegate
                {
                    ApplyTerminalTabSelectionRestore(selectedBeforeAdd);
                    terminalTabSelectionRestoreGuard = false;
                    terminalTabSelectionRestoreTarget = null;
                });
            }
            catch
            {
                terminalTabSelectionRestoreGuard = false;
                terminalTabSelectionRestoreTarget = null;
            }
        }

        /// <summary>
        /// Finds the tab by its text, ignoring case, and restores it. Text that matches no tab does
        /// nothing.
        /// </summary>
        private void RestoreTerminalTabSelectionByText(string tabText)
        {
            if (terminalTabs == null || string.IsNullOrWhiteSpace(tabText))
            {
                return;
            }

            TabPage selectedBeforeAdd = FindTerminalTabPageByText(tabText);
            if (selectedBeforeAdd != null)
            {
                RestoreTerminalTabSelection(selectedBeforeAdd);
            }
        }

        /// <summary>
        /// Searches the pages in order and returns the first whose text matches ignoring case, or
        /// null. The text is compared as given, without the trimming NormalizeCallsign applies.
        /// </summary>
        private TabPage FindTerminalTabPageByText(string tabText)
        {
            if (terminalTabs == null)
            {
                return null;
            }

            foreach (TabPage tabPage in terminalTabs.TabPages)
            {
                if (string.Equals(tabPage.Text, tabText, StringComparison.OrdinalIgnoreCase))
                {
                    return tabPage;
                }
            }

            return null;
        }

        /// <summary>
        /// Selects the page while terminalTabSelectionInternalChange is set, so the
        /// SelectedIndexChanged handler does not treat the change as a user click and clear the
        /// unread mark. Pages no longer in the control and a page that is already selected are
        /// skipped, so no needless selection event is raised.
        /// </summary>
        private void ApplyTerminalTabSelectionRestore(TabPage selectedBeforeAdd)
        {
            if (terminalTabs == null || selectedBeforeAdd == null || !terminalTabs.TabPages.Contains(selectedBeforeAdd))
            {
                return;
            }

            if (object.ReferenceEquals(terminalTabs.SelectedTab, selectedBeforeAdd))
            {
                return;
            }

            terminalTabSelectionInternalChange = true;
            try
            {
                terminalTabs.SelectedTab = selectedBeforeAdd;
            }
            finally
            {
                // Resetting the flag in finally keeps it from staying set if the selection change
                // throws.
                terminalTabSelectionInternalChange = false;
            }
        }

        /// <summary>
        /// Resizes the tab control and invalidates it so the owner-drawn headers are repainted with
        /// the current unread and inactive colors.
        /// </summary>
        private void RefreshTerminalTabs()
        {
            if (terminalTabs != null)
            {
                UpdateTerminalTabsHostLayout();
                terminalTabs.Invalidate();
            }
        }

        private void UpdateTerminalTabsHostLayout()
        {
            if (terminalTabsHost == null || terminalTabs == null || terminalTabsHost.IsDisposed || terminalTabs.IsDisposed)
            {
                return;
            }

            // Width follows the host's client width, never below 1. Height is the host's client
            // height plus 48, never below 80; for example a 300-pixel-high host gives 348 and a
            // 20-pixel host gives 80. The tab control is anchored at the host's top-left, so the
            // extra height runs past the host's client area, where the child control is clipped.
            int hiddenHeaderHeight = Math.Max(80, terminalTabsHost.ClientSize.Height + 48);
            terminalTabs.SetBounds(0, 0, Math.Max(1, terminalTabsHost.ClientSize.Width), hiddenHeaderHeight);
        }

        /// <summary>
        /// Owner-draw handler for the tab headers. A selected tab gets the window color, an
        /// unselected unread tab gets pink (255, 218, 218), and any other tab gets the control
        /// color, so selection wins over unread. Text is grayed whenever the station tab is
        /// inactive, whether or not it is selected. Text is centered and ends in an ellipsis when
        /// it is too long, and only the selected header gets a focus rectangle.
        /// </summary>
        private void TerminalTabs_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Draw requests whose index lies outside the current pages are ignored.
            if (terminalTabs == null || e.Index < 0 || e.Index >= terminalTabs.TabPages.Count)
            {
                return;
            }

            TabPage tabPage = terminalTabs.TabPages[e.Index];
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            Color backColor = selected
                ? SystemColors.Window
                : IsStationTabUnread(tabPage.Text) ? Color.FromArgb(255, 218, 218) : SystemColors.Control;
            Color foreColor = IsStationTabInactive(tabPage.Text) ? SystemColors.GrayText : SystemColors.ControlText;

            using (SolidBrush backBrush = new SolidBrush(backColor))
            {
                e.Graphics.FillRectangle(backBrush, e.Bounds);
            }

            TextRenderer.DrawText(
                e.Graphics,
                tabPage.Text,
                terminalTabs.Font,
                e.Bounds,
                foreColor,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (selected)
            {
                e.DrawFocusRectangle();
            }
        }

        /// <summary>
        /// Selects the first tab whose text matches ignoring case, and falls back to the first tab
        /// (index 0) when none matches. Unlike ApplyTerminalTabSelectionRestore, this does not set
        /// the internal-change flag, so the selection handler clears the chosen tab's unread mark.
        /// </summary>
        private void SelectTerminalTabByText(string tabText)
        {
            if (terminalTabs == null || terminalTabs.TabPages.Count == 0)
            {
                return;
            }

            foreach (TabPage tabPage in terminalTabs.TabPages)
            {
                if (string.Equals(tabPage.Text, tabText, StringComparison.OrdinalIgnoreCase))
                {
                    terminalTabs.SelectedTab = tabPage;
                    return;
                }
            }

            terminalTabs.SelectedTab = terminalTabs.TabPages[0];
        }

        /// <summary>
        /// Canonical form used for callsign comparisons and unread keys. Null, empty or whitespace
        /// input gives an empty string, which callers treat as no callsign. Other input is trimmed
        /// and upper-cased invariantly, so " ha5abc-1 " becomes "HA5ABC-1".
        /// </summary>
        private string NormalizeCallsign(string callsign)
        {
            if (string.IsNullOrWhiteSpace(callsign))
            {
                return string.Empty;
            }

            return callsign.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Builds the option bar as a one-row grid split 45% / 55%. The left column holds a
        /// left-to-right flow and the right column holds a right-to-left flow. The clear button,
        /// auto-scroll box, macros button, zoom track bar and theme box are kept in fields. The
        /// timestamp and sound boxes are local, and no event handlers are attached here.
        /// </summary>
        private Control BuildTerminalOptionsArea()
        {
            TableLayoutPanel optionsGrid = new TableLayoutPanel();
            optionsGrid.Dock = DockStyle.Fill;
            optionsGrid.ColumnCount = 2;
            optionsGrid.RowCount = 1;
            optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45.0F));
            optionsGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55.0F));
            optionsGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 100.0F));

            FlowLayoutPanel leftOptions = new FlowLayoutPanel();
            leftOptions.Dock = DockStyle.Fill;
            leftOptions.FlowDirection = FlowDirection.LeftToRight;
            leftOptions.WrapContents = false;
            leftOptions.Padding = new Padding(0, 2, 0, 0);

            FlowLayoutPanel rightOptions = new FlowLayoutPanel();
            rightOptions.Dock = DockStyle.Fill;
            // In a right-to-left flow the first control added sits rightmost, so the controls read
            // from left to right as White terminal, Zoom:, track bar, Macros....
            rightOptions.FlowDirection = FlowDirection.RightToLeft;
            rightOptions.WrapContents = false;
            rightOptions.Padding = new Padding(0, 2, 0, 0);

            terminalClearButton = new Button();
            terminalClearButton.Size = new Size(72, 25);
            terminalClearButton.Margin = new Padding(0, 0, 12, 0);
            terminalClearButton.Text = "Clear";

            CheckBox timestampCheckBox = new CheckBox();
            timestampCheckBox.Size = new Size(110, 22);
            timestampCheckBox.Margin = new Padding(0, 3, 8, 0);
            timestampCheckBox.Text = "Timestamps";
            timestampCheckBox.Checked = true;

            terminalAutoScrollCheckBox = new CheckBox();
            terminalAutoScrollCheckBox.Size = new Size(105, 22);
            terminalAutoScrollCheckBox.Margin = new Padding(0, 3, 8, 0);
            terminalAutoScrollCheckBox.Text = "Auto Scroll";
            terminalAutoScrollCheckBox.Checked = true;

            CheckBox soundCheckBox = new CheckBox();
            soundCheckBox.Size = new Size(80, 22);
            soundCheckBox.Margin = new Padding(0, 3, 8, 0);
            soundCheckBox.Text = "Sound";

            macrosButton = new Button();
            macrosButton.Size = new Size(88, 25);
            macrosButton.Margin = new Padding(8, 0, 0, 0);
            macrosButton.Text = "Macros...";

            zoomTrackBar = new TrackBar();
            zoomTrackBar.Size = new Size(180, 30);
            // UpdateTerminalZoom uses the track bar value directly as the font size in points, so
            // the terminal font runs from 8 to 18 pt and starts at 13.
            zoomTrackBar.Minimum = 8;
            zoomTrackBar.Maximum = 18;
            zoomTrackBar.Value = 13;
            zoomTrackBar.TickFrequency = 2;
            zoomTrackBar.SmallChange = 1;
            zoomTrackBar.LargeChange = 2;
            zoomTrackBar.Margin = new Padding(0, -6, 4, 0);

            Label zoomLabel = new Label();
            zoomLabel.Size = new Size(45, 22);
            zoomLabel.Margin = new Padding(6, 3, 0, 0);
            zoomLabel.Text = "Zoom:";
            zoomLabel.TextAlign = ContentAlignment.MiddleLeft;

            terminalThemeCheckBox = new CheckBox();
            terminalThemeCheckBox.Size = new Size(120, 22);
            terminalThemeCheckBox.Margin = new Padding(8, 3, 4, 0);
            terminalThemeCheckBox.Text = "White terminal";
            terminalThemeCheckBox.Checked = false;

            leftOptions.Controls.Add(terminalClearButton);
            leftOptions.Controls.Add(timestampCheckBox);
            leftOptions.Controls.Add(terminalAutoScrollCheckBox);
            leftOptions.Controls.Add(soundCheckBox);

            rightOptions.Controls.Add(macrosButton);
            rightOptions.Controls.Add(zoomTrackBar);
            rightOptions.Controls.Add(zoomLabel);
            rightOptions.Controls.Add(terminalThemeCheckBox);

            optionsGrid.Controls.Add(leftOptions, 0, 0);
            optionsGrid.Controls.Add(rightOptions, 1, 0);

            return optionsGrid;
        }

        /// <summary>
        /// Modal dialog that asks for a callsign and an optional via path. It returns null when the
        /// dialog is not closed with OK. Otherwise it returns a ConnectRequest holding the
        /// normalized callsign and via path. Both boxes force upper case, and they are limited to
        /// 16 and 64 characters. The using blocks dispose the form and its controls when the method
        /// returns.
        /// </summary>
        private ConnectRequest ShowConnectDialog(string initialCallsign, string initialViaPath)
        {
            using (Form connectForm = new Form())
            using (Label callsignLabel = new Label())
            using (TextBox callsignTextBox = new TextBox())
            using (Label viaLabel = new Label())
            using (TextBox viaTextBox = new TextBox())
            using (Label viaHintLabel = new Label())
            using (Button connectButton = new Button())
            using (Button cancelButton = new Button())
            {
                connectForm.Text = "Connect to station";
                connectForm.StartPosition = FormStartPosition.CenterParent;
                connectForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                connectForm.MaximizeBox = false;
                connectForm.MinimizeBox = false;
                connectForm.ShowIcon = false;
                connectForm.ShowInTaskbar = false;
                connectForm.ClientSize = new Size(390, 170);
                connectForm.Padding = new Padding(12);

                callsignLabel.Text = "Callsign:";
                callsignLabel.Location = new Point(14, 18);
                callsignLabel.Size = new Size(82, 24);
                callsignLabel.TextAlign = ContentAlignment.MiddleLeft;

                callsignTextBox.Location = new Point(104, 18);
                callsignTextBox.Size = new Size(255, 23);
                callsignTextBox.CharacterCasing = CharacterCasing.Upper;
                callsignTextBox.MaxLength = 16;

                viaLabel.Text = "Via path:";
                viaLabel.Location = new Point(14, 52);
                viaLabel.Size = new Size(82, 24);
                viaLabel.TextAlign = ContentAlignment.MiddleLeft;

                viaTextBox.Location = new Point(104, 52);
                viaTextBox.Size = new Size(255, 23);
                viaTextBox.CharacterCasing = CharacterCasing.Upper;
                viaTextBox.MaxLength = 64;

                viaHintLabel.Text = "Optional, example: HA7NODE,WIDE1-1";
                viaHintLabel.Location = new Point(104, 78);
                viaHintLabel.Size = new Size(255, 20);
                viaHintLabel.ForeColor = Color.DimGray;

                connectButton.Text = "Connect";
                connectButton.Location = new Point(185, 122);
                connectButton.Size = new Size(82, 28);
                connectButton.DialogResult = DialogResult.OK;
                connectButton.Enabled = false;

                cancelButton.Text = "Cancel";
                cancelButton.Location = new Point(277, 122);
                cancelButton.Size = new Size(82, 28);
                cancelButton.DialogResult = DialogResult.Cancel;

                // The handler is attached before the initial text is set, so loading a starting
                // callsign already updates the button. The explicit assignment after it covers the
                // case where the text does not change, such as empty to empty, which raises no
                // TextChanged. Connect stays disabled until the callsign contains a non-whitespace
                // character.
                callsignTextBox.TextChanged += delegate
                {
                    connectButton.Enabled = NormalizeCallsign(callsignTextBox.Text).Length > 0;
                };

                callsignTextBox.Text = NormalizeCallsign(initialCallsign);
                viaTextBox.Text = NormalizeViaPath(initialViaPath);
                connectButton.Enabled = NormalizeCallsign(callsignTextBox.Text).Length > 0;
                callsignTextBox.SelectAll();

                connectForm.Controls.Add(callsignLabel);
                connectForm.Controls.Add(callsignTextBox);
                connectForm.Controls.Add(viaLabel);
                connectForm.Controls.Add(viaTextBox);
                connectForm.Controls.Add(viaHintLabel);
                connectForm.Controls.Add(connectButton);
                connectForm.Controls.Add(cancelButton);

                // Enter and Escape map to Connect and Cancel, and each button's DialogResult
                // closes the dialog with that result.
                connectForm.AcceptButton = connectButton;
                connectForm.CancelButton = cancelButton;

                if (connectForm.ShowDialog(this) != DialogResult.OK)
                {
                    return null;
                }

                return new ConnectRequest(NormalizeCallsign(callsignTextBox.Text), NormalizeViaPath(viaTextBox.Text));
            }
        }

        private void BtnConnect_Click(object sender, EventArgs e)
        {
            // The toolbar Connect button opens the dialog with empty fields.
            StartConnect(string.Empty, string.Empty);
        }

        /// <summary>
        /// Stops when the dialog is canceled or returns an empty callsign. If the station already
        /// has an open tab, that tab is only selected and a note is written with AddTerminal, with
        /// no new connect attempt. Otherwise a tab is added, the station is marked as waiting for
        /// UA, and connect retries begin. Timestamps are UTC in HH:mm:ss.
        /// </summary>
        private void StartConnect(string initialCallsign, string initialViaPath)
        {
            ConnectRequest request = ShowConnectDialog(initialCallsign, initialViaPath);
            if (request == null || request.Callsign.Length == 0)
            {
                return;
            }

            string remoteCallsign = request.Callsign;
            bool tabAlreadyOpen = IsConnectedStationOpen(remoteCallsign);

            if (!tabAlreadyOpen)
            {
                AddConnectedStationTab(remoteCallsign, request.ViaPath);
                SetConnectedStationWaitingUa(remoteCallsign, true);
            }
            else
            {
                SelectTerminalTabByText(remoteCallsign);
            }

            btnConnect.Enabled = true;
            UpdateStatusForSelectedTab();
            UpdateDisconnectButtonState();

            string timeText = DateTime.UtcNow.ToString("HH:mm:ss");
            if (tabAlreadyOpen)
            {
                AddTerminal(timeText + "  *** CONNECT existing tab selected: " + remoteCallsign + BuildViaSuffix(remoteCallsign), TerminalBlueColor());
            }
            else
            {
                // The via path is read back from the station state after the tab was added, rather
                // than taken from the dialog's request.
                string connectViaPath = GetConnectedStationViaPath(remoteCallsign);
                BeginConnectRetry(remoteCallsign, connectViaPath, timeText);
            }
        }

        /// <summary>
        /// Disconnects the selected station tab, trying each case in order. A BBS forward session
        /// that can be canceled ends the work there. An inactive tab is closed and the main tab is
        /// selected. A message-only tab has its timers stopped, gets a single DISC frame with no
        /// retry, and is marked inactive. A tab still waiting for UA has its retries stopped
        /// locally, no frame is sent, and it is marked inactive. Any other state has its pending
        /// information frames cleared, is marked disconnecting, and then starts DISC retries. Every
        /// path re-enables Connect and refreshes the disconnect button and status.
        /// </summary>
        private void BtnDisconnect_Click(object sender, EventArgs e)
        {
            if (!IsAnyStationTabSelected())
            {
                return;
            }

            // The selected tab's text is normalized so it matches the callsign keys used by the
            // station lookups below.
            string remoteCallsign = NormalizeCallsign(terminalTabs.SelectedTab.Text);
            string remoteViaPath = GetConnectedStationViaPath(remoteCallsign);
            string timeText = DateTime.UtcNow.ToString("HH:mm:ss");

            if (TryCancelBbsForwardSession(remoteCallsign))
            {
                btnConnect.Enabled = true;
                UpdateDisconnectButtonState();
                UpdateStatusForSelectedTab();
                return;
            }

            if (IsStationTabInactive(remoteCallsign))
            {
                RemoveConnectedStationTab(remoteCallsign);
                SelectTerminalTabByText(MainTerminalTabName);
                btnConnect.Enabled = true;
                UpdateDisconnectButtonState();
                UpdateStatusForSelectedTab();
                return;
            }

            string tabState = GetConnectedStationState(remoteCallsign);
            if (string.Equals(tabState, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase))
            {
                StopMessageOnlyTabTtl(remoteCallsign);
                StopConnectionRetryForStation(remoteCallsign);
                StopInformationRetryForStation(remoteCallsign);
                StopLinkSupervisionForStation(remoteCallsign);
                QueueTransmitFrame(
                    remoteCallsign,
                    remoteViaPath,
                    "DISC",
                    string.Empty,
                    remoteCallsign,
                    timeText + "  *** DISCONNECT one-shot DISC sent to " + remoteCallsign + FormatViaText(remoteViaPath) + " - no retry, no active connection",
                    TerminalWarningColor());
                SetConnectedStationTabInactive(remoteCallsign);

                btnConnect.Enabled = true;
                UpdateDisconnectButtonState();
                UpdateStatusForSelectedTab();
                return;
            }

            if (string.Equals(tabState, ConnectionStateWaitingUa, StringComparison.OrdinalIgnoreCase))
            {
                StopConnectionRetryForStation(remoteCallsign);
                StopInformationRetryForStation(remoteCallsign);
                StopLinkSupervisionForStation(remoteCallsign);
                StopMessageOnlyTabTtl(remoteCallsign);
                AddTerminalToTab(remoteCallsign, timeText + "  *** CONNECT canceled - no active connection", TerminalWarningColor());
                SetConnectedStationTabInactive(remoteCallsign);

                btnConnect.Enabled = true;
                UpdateDisconnectButtonState();
                UpdateStatusForSelectedTab();
                return;
            }

            ClearInformationFramesForDisconnect(remoteCallsign, timeText);
            SetConnectedStationDisconnecting(remoteCallsign);

            btnConnect.Enabled = true;
            UpdateDisconnectButtonState();
            UpdateStatusForSelectedTab();

            BeginDisconnectRetry(remoteCallsign, remoteViaPath, timeText);
        }

        /// <summary>
        /// Entry point from the grid. The callsign is normalized and dropped unless
        /// IsConnectableCallsign accepts it. The via path is passed on as given, and the dialog
        /// normalizes it.
        /// </summary>
        private void StartConnectFromGrid(string callsign, string viaPath)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);
            if (!IsConnectableCallsign(normalizedCallsign))
            {
                return;
            }

            StartConnect(normalizedCallsign, viaPath);
        }

        private void TerminalTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            // While a restore is pending and the selection has moved off the target, the target is
            // selected again and the handler returns without rendering. That re-selection raises
            // this event again with the target selected, and that second call does the rendering.
            if (terminalTabs != null && terminalTabSelectionRestoreGuard && terminalTabSelectionRestoreTarget != null && !object.ReferenceEquals(terminalTabs.SelectedTab, terminalTabSelectionRestoreTarget))
            {
                ApplyTerminalTabSelectionRestore(terminalTabSelectionRestoreTarget);
                return;
            }

            // Unread marks are cleared only for user-driven changes, meaning neither a restore
            // guard nor an internal selection is in effect.
            if (!terminalTabSelectionRestoreGuard && !terminalTabSelectionInternalChange && terminalTabs != null && terminalTabs.SelectedTab != null)
            {
                ClearTerminalTabUnread(terminalTabs.SelectedTab.Text);
            }

            RenderSelectedTerminalBuffer();
            UpdateTerminalPathOverlay();
            UpdateDisconnectButtonState();
            UpdateStatusForSelectedTab();
        }

        private void InputSendButton_Click(object sender, EventArgs e)
        {
            SendInputLine();
        }

        private void InputTextBox_KeyDown(object sender, KeyEventArgs e)
        {
            // Only Enter sends the line. Other keys pass through unchanged.
            if (e.KeyCode != Keys.Enter)
            {
                return;
            }

            // SuppressKeyPress stops Enter from reaching the text box, so it inserts no newline
            // and makes no beep.
            e.SuppressKeyPress = true;
            SendInputLine();
        }

        private void TerminalClearButton_Click(object sender, EventArgs e)
        {
            // Empties only the selected tab's line buffer and then redraws it. Other tabs keep
            // their history.
            GetTerminalLines(GetSelectedTerminalKey()).Clear();
            RenderSelectedTerminalBuffer();
        }

        private void TerminalAutoScrollCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Turning auto scroll on jumps to the end at once, while turning it off leaves the
            // scroll position where it is.
            terminalAutoScrollEnabled = terminalAutoScrollCheckBox.Checked;
            if (terminalAutoScrollEnabled)
            {
                ScrollTerminalToEnd();
            }
        }

        private void MacrosButton_Click(object sender, EventArgs e)
        {
            ShowMacrosDialog();
        }

        /// <summary>
        /// Modal macro picker. Selecting an item copies its text into an editable box, so the user
        /// can change it before use. Double-click and Insert put the edited text into the input box
        /// and close the dialog. Send does the same and then sends the input line. The first macro
        /// is preselected so the box starts filled.
        /// </summary>
        private void ShowMacrosDialog()
        {
            using (Form macrosForm = new Form())
            using (ListBox macrosListBox = new ListBox())
            using (TextBox macroTextBox = new TextBox())
            using (Button insertButton = new Button())
            using (Button sendButton = new Button())
            using (Button closeButton = new Button())
            {
                macrosForm.Text = "Terminal macros";
                macrosForm.StartPosition = FormStartPosition.CenterParent;
                macrosForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                macrosForm.MaximizeBox = false;
                macrosForm.MinimizeBox = false;
                macrosForm.ShowIcon = false;
                macrosForm.ShowInTaskbar = false;
                macrosForm.ClientSize = new Size(470, 310);
                macrosForm.Padding = new Padding(12);

                macrosListBox.Location = new Point(12, 12);
                macrosListBox.Size = new Size(185, 245);
                macrosListBox.DisplayMember = "Name";

                MacroItem[] macroItems = BuildDefaultMacros();
                foreach (MacroItem macroItem in macroItems)
                {
                    macrosListBox.Items.Add(macroItem);
                }

                macroTextBox.Location = new Point(210, 12);
                macroTextBox.Size = new Size(245, 110);
                macroTextBox.Multiline = true;
                macroTextBox.ScrollBars = ScrollBars.Vertical;
                macroTextBox.Font = new Font("Consolas", 9.0F);

                insertButton.Text = "Insert";
                insertButton.Location = new Point(210, 137);
                insertButton.Size = new Size(75, 28);

                sendButton.Text = "Send";
                sendButton.Location = new Point(295, 137);
                sendButton.Size = new Size(75, 28);

                closeButton.Text = "Close";
                closeButton.Location = new Point(380, 137);
                closeButton.Size = new Size(75, 28);
                closeButton.DialogResult = DialogResult.Cancel;

                macrosListBox.SelectedIndexChanged += delegate
                {
                    MacroItem selectedItem = macrosListBox.SelectedItem as MacroItem;
                    if (selectedItem != null)
                    {
                        macroTextBox.Text = selectedItem.Text;
                        macroTextBox.SelectAll();
                    }
                };

                macrosListBox.DoubleClick += delegate
                {
                    InsertMacroText(macroTextBox.Text);
                    macrosForm.Close();
                };

                insertButton.Click += delegate
                {
                    InsertMacroText(macroTextBox.Text);
                    macrosForm.Close();
                };

                sendButton.Click += delegate
                {
                    InsertMacroText(macroTextBox.Text);
                    macrosForm.Close();
                    SendInputLine();
                };

                macrosForm.Controls.Add(macrosListBox);
                macrosForm.Controls.Add(macroTextBox);
                macrosForm.Controls.Add(insertButton);
                macrosForm.Controls.Add(sendButton);
                macrosForm.Controls.Add(closeButton);
                macrosForm.CancelButton = closeButton;

                if (macrosListBox.Items.Count > 0)
                {
                    macrosListBox.SelectedIndex = 0;
                }

                macrosForm.ShowDialog(this);
            }
        }

        /// <summary>
        /// The list is rebuilt each time the dialog opens, so the CQ and 73 lines carry the local
        /// callsign current at that moment.
        /// </summary>
        private MacroItem[] BuildDefaultMacros()
        {
            string localCallsign = GetLocalCallsign();

            return new[]
            {
                new MacroItem("CQ", "CQ CQ CQ DE " + localCallsign),
                new MacroItem("73", "73 DE " + localCallsign),
                new MacroItem("Info request", "INFO"),
                new MacroItem("Help request", "?"),
                new MacroItem("BBS list", "B"),
                new MacroItem("Node list", "N"),
                new MacroItem("Disconnect text", "73 SK")
            };
        }

        /// <summary>
        /// Replaces, rather than appends to, the input text, and drops trailing whitespace such as
        /// newlines typed in the multiline macro box. Null becomes empty. The caret is placed at
        /// the end and focus moves to the input box.
        /// </summary>
        private void InsertMacroText(string macroText)
        {
            if (inputTextBox == null)
            {
                return;
            }

            inputTextBox.Text = macroText == null ? string.Empty : macroText.TrimEnd();
            inputTextBox.SelectionStart = inputTextBox.TextLength;
            inputTextBox.Focus();
        }

        private void ZoomTrackBar_ValueChanged(object sender, EventArgs e)
        {
            // A track bar change always re-renders the selected buffer in the new font size.
            UpdateTerminalZoom(true);
        }

        private void TerminalThemeCheckBox_CheckedChanged(object sender, EventArgs e)
        {
            // Stores the theme flag, applies the colors and re-renders the selected buffer so its
            // lines are drawn again under the new theme.
            terminalWhiteMode = terminalThemeCheckBox.Checked;
            ApplyTerminalTheme(terminalWhiteMode);
            RenderSelectedTerminalBuffer();
        }

        /// <summary>
        /// The track bar value is used as the font size in points for both the terminal and the
        /// input box, so a value of 13 gives Consolas 13 pt. When reloadText is true, the selected
        /// buffer is rendered again in the new font. Callers passing false skip that step.
        /// </summary>
        private void UpdateTerminalZoom(bool reloadText)
        {
            float terminalFontSize = zoomTrackBar.Value;
            terminalBox.Font = new Font("Consolas", terminalFontSize, FontStyle.Regular);
            inputTextBox.Font = new Font("Consolas", terminalFontSize, FontStyle.Regular);

            if (reloadText)
            {
                RenderSelectedTerminalBuffer();
            }
        }
    }
}
