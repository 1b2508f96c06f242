/*
 * Builds and drives the form's APRS view: a stations grid, a tabbed per-callsign message area and
 * a map area with a provider choice. BtnAprs_Click leads to ShowAprsView, which builds the view
 * once, swaps it into mainContentHost and starts the refresh timer. A double-click on a station
 * row, or the Direct RF message dialog, leads to OpenAprsMessageTab, which reuses or creates a tab
 * named "aprsmsg_" plus the callsign. The placeholder Info tab is added at build time and again
 * when the tab control empties, and it is removed whenever a message tab is opened. Map option
 * changes clear the cached map fields so that UpdateAprsMapArea reloads.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;

using static System.Net.Mime.MediaTypeNames;


namespace PacketConsolePro
{
	public partial class Form1 : Form
	{

/// <summary>
/// Adds the placeholder page at most once, because ContainsKey matches the page Name
/// "aprsmsg_info". Its Tag "info" sets it apart from message pages, which are tagged "closeable".
/// </summary>
void AddAprsInfoTab()
		{
			if (aprsMessageTabs == null || aprsMessageTabs.TabPages.ContainsKey("aprsmsg_info")) return;
			var pg = new TabPage("Info") { Name = "aprsmsg_info", BackColor = Color.White, Tag = "info" };
			TextBox infoText = CreateAprsMessageTextBox();
			infoText.Text = "Select an RF APRS station to open a message tab.";
			pg.Controls.Add(infoText);
			aprsMessageTabs.TabPages.Add(pg);
		}
		/// <summary>
		/// Looks the page up by the same Name and disposes it after removing it, so a later
		/// AddAprsInfoTab always builds a fresh page.
		/// </summary>
		void RemoveAprsInfoTab() { if (aprsMessageTabs == null) return; var tp = aprsMessageTabs.TabPages["aprsmsg_info"]; if (tp == null) return; aprsMessageTabs.TabPages.Remove(tp); tp.Dispose(); }
		/// <summary>
		/// Any page at all, the info page included, stops this from adding another, so it only
		/// refills a completely empty tab control.
		/// </summary>
		void EnsureAprsInfoTabIfNoMessageTabs() { if (aprsMessageTabs == null || aprsMessageTabs.TabPages.Count > 0) return; AddAprsInfoTab(); }
		TextBox CreateAprsMessageTextBox()
		{
			return new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, BorderStyle = BorderStyle.None, BackColor = Color.White };
		}
		/// <summary>
		/// Used for each message tab's history log, while the plain TextBox variant serves only the
		/// Info page text.
		/// </summary>
		RichTextBox CreateAprsMessageLogRichTextBox()
		{
			return new RichTextBox { Dock = DockStyle.Fill, ReadOnly = true, BackColor = Color.White, ForeColor = Color.FromArgb(30, 30, 30) };
		}
		void BtnAprs_Click(object? sender, EventArgs e)
		{
			ShowAprsView();
		}
		void ShowAprsView()
		{
			// Without a host panel there is nowhere to place the view, so nothing is built and no
			// timer is started.
			if (mainContentHost == null) return;
			// Built once on first show and reused, as the GPS view.
			if (aprsViewControl == null) aprsViewControl = BuildAprsView();
			// Layout is suspended so the host does not lay out twice, once when emptied and once
			// when refilled.
			mainContentHost.SuspendLayout();
			// Clearing detaches the previous view without disposing it, which is why the cached
			// aprsViewControl can be added back on a later show.
			mainContentHost.Controls.Clear();
			aprsViewControl.Dock = DockStyle.Fill;
			mainContentHost.Controls.Add(aprsViewControl);
			mainContentHost.ResumeLayout();
			// These steps run after the view is attached, so the timer and the label refresh act
			// on controls that are already on screen.
			SetMonitorViewActive(false);
			ClearAprsButtonAttention();
			StartAprsViewRefreshTimer();
			UpdateAprsViewLabels();
		}
		/// <summary>
		/// Makes a 2x2 grid: stations top-left (45% wide, 55% high), messages bottom-left, and the
		/// map in the right column spanning both rows.
		/// </summary>
		Control BuildAprsView()
		{
			var root = CreateGroupBox("APRS");
			var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, RowCount = 2, Padding = new Padding(8) };
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 45));
			layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 55));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 55));
			layout.RowStyles.Add(new RowStyle(SizeType.Percent, 45));
			layout.Controls.Add(BuildAprsStationsArea(), 0, 0);
			layout.Controls.Add(BuildAprsMessagesArea(), 0, 1);
			Control map = BuildAprsMapArea();
			layout.Controls.Add(map, 1, 0);
			layout.SetRowSpan(map, 2);
			root.Controls.Add(layout);
			return root;
		}
		Control BuildAprsMessagesArea()
		{
			// This sets the aprsMessageTabs field that OpenAprsMessageTab and the info-tab helpers
			// depend on; until this runs they return without doing anything.
			var g = CreateGroupBox("APRS messages");
			// Owner-drawn so AprsMessageTabs_DrawItem can paint the unread tint and the close "x";
			// the wider padding leaves room for the "x".
			aprsMessageTabs = new TabControl { Dock = DockStyle.Fill, DrawMode = TabDrawMode.OwnerDrawFixed, Padding = new Point(18, 4), Font = new Font("Segoe UI", 8.5f) };
			aprsMessageTabs.DrawItem += AprsMessageTabs_DrawItem;
			aprsMessageTabs.MouseDown += AprsMessageTabs_MouseDown;
			aprsMessageTabs.SelectedIndexChanged += AprsMessageTabs_SelectedIndexChanged;
			AddAprsInfoTab();
			g.Controls.Add(aprsMessageTabs);
			return g;
		}
		Control BuildAprsStationsArea()
		{
			// One column with two rows: the grid fills the remaining height and the button row
			// gets a fixed 34 pixels.
			var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0), Padding = new Padding(0) };
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
			var g = CreateGroupBox("APRS stations"); g.Margin = new Padding(0); aprsStationsGrid = CreateGrid();
			aprsStationsGrid.Columns.Add("Time", "Time"); aprsStationsGrid.Columns.Add("Call", "Call"); aprsStationsGrid.Columns.Add("Type", "Type"); aprsStationsGrid.Columns.Add("Distance", "Distance"); aprsStationsGrid.Columns.Add("Bearing", "Bearing"); aprsStationsGrid.Columns.Add("Comment", "Comment"); aprsStationsGrid.Columns.Add("Latitude", "Latitude"); aprsStationsGrid.Columns.Add("Longitude", "Longitude"); aprsStationsGrid.Columns.Add("Source", "Source");
			// Latitude, Longitude and Source stay as hidden columns, so each row keeps position
			// and origin data that the user does not see.
			aprsStationsGrid.Columns["Latitude"].Visible = false; aprsStationsGrid.Columns["Longitude"].Visible = false; aprsStationsGrid.Columns["Source"].Visible = false;
			// Widths are set by index, so they depend on the order of the Add calls above: Time,
			// Call, Type, Distance, Bearing, and then Comment fills what is left.
			aprsStationsGrid.Columns[0].Width = 68; aprsStationsGrid.Columns[1].Width = 92; aprsStationsGrid.Columns[2].Width = 82; aprsStationsGrid.Columns[3].Width = 82; aprsStationsGrid.Columns[4].Width = 70; aprsStationsGrid.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
			ConfigureAprsStationsGridBehavior();
			aprsStationsGrid.CellClick += AprsStationsGrid_CellClick; aprsStationsGrid.CellDoubleClick += AprsStationsGrid_CellDoubleClick; aprsStationsGrid.CellMouseDown += AprsStationsGrid_CellMouseDown;
			g.Controls.Add(aprsStationsGrid);
			var buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, WrapContents = false, Margin = new Padding(0), Padding = new Padding(0, 2, 0, 0) };
			aprsDirectMessageButton = CreateAprsStandardButton("Direct RF message...");
			aprsDirectMessageButton.Click += AprsDirectMessageButton_Click;
			buttonPanel.Controls.Add(aprsDirectMessageButton);
			root.Controls.Add(g, 0, 0);
			root.Controls.Add(buttonPanel, 0, 1);
			return root;
		}
		Button CreateAprsStandardButton(string text)
		{
			return new Button { Text = text, Size = new Size(142, 28), Margin = new Padding(4, 3, 0, 0), UseVisualStyleBackColor = true };
		}

		/// <summary>
		/// The map area has a 30-pixel option row above a host panel. That panel stacks the map
		/// picture box, the WebView2 control if one was created, a "not available" label and the
		/// no-GPS image. Only the no-GPS image starts out visible.
		/// </summary>
		Control BuildAprsMapArea()
		{
			var g = CreateGroupBox("APRS map");
			var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 30));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			var menu = new FlowLayoutPanel { Dock = DockStyle.Fill, Margin = new Padding(0, 0, 0, 4), Padding = new Padding(4, 2, 4, 2), FlowDirection = FlowDirection.LeftToRight, WrapContents = false };
			var providerLabel = new Label { Text = "Map:", AutoSize = true, Margin = new Padding(0, 4, 6, 0), TextAlign = ContentAlignment.MiddleLeft, Font = new Font("Segoe UI", 8.0f), ForeColor = Color.Black };
			// Each radio button's initial state compares the normalized saved provider with its
			// own text, so a saved value that differs only in case still checks the right button.
			aprsFiRadioButton = new RadioButton { Text = AprsMapProviderAprsFi, AutoSize = true, Margin = new Padding(0, 3, 8, 0), Font = new Font("Segoe UI", 8.0f), Checked = string.Equals(NormalizeAprsMapProvider(selectedAprsMapProvider), AprsMapProviderAprsFi, StringComparison.OrdinalIgnoreCase) };
			aprsMapInfoRadioButton = new RadioButton { Text = AprsMapProviderAprsMapInfo, AutoSize = true, Margin = new Padding(0, 3, 12, 0), Font = new Font("Segoe UI", 8.0f), Checked = string.Equals(NormalizeAprsMapProvider(selectedAprsMapProvider), AprsMapProviderAprsMapInfo, StringComparison.OrdinalIgnoreCase) };
			aprsRfOnlyCheckBox = new CheckBox { Text = "RF only", AutoSize = true, Margin = new Padding(0, 3, 0, 0), Font = new Font("Segoe UI", 8.0f), Checked = aprsMapRfOnly };
			aprsFiRadioButton.CheckedChanged += AprsMapRadioButton_CheckedChanged;
			aprsMapInfoRadioButton.CheckedChanged += AprsMapRadioButton_CheckedChanged;
			aprsRfOnlyCheckBox.CheckedChanged += AprsRfOnlyCheckBox_CheckedChanged;
			menu.Controls.Add(providerLabel);
			menu.Controls.Add(aprsFiRadioButton);
			menu.Controls.Add(aprsMapInfoRadioButton);
			menu.Controls.Add(aprsRfOnlyCheckBox);
			aprsMapHostPanel = new Panel { Dock = DockStyle.Fill, BackColor = Color.White, Margin = new Padding(0) };
			aprsMapPictureBox = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.White, SizeMode = PictureBoxSizeMode.Normal, Visible = false, Cursor = Cursors.Hand, TabStop = true };
			aprsMapPictureBox.MouseClick += AprsMapPictureBox_MouseClick;
			aprsMapPictureBox.MouseDown += AprsMapPictureBox_MouseDown;
			aprsMapPictureBox.MouseMove += AprsMapPictureBox_MouseMove;
			aprsMapPictureBox.MouseUp += AprsMapPictureBox_MouseUp;
			aprsMapPictureBox.MouseWheel += AprsMapPictureBox_MouseWheel;
			// Mouse wheel events go to the focused control, so the picture box takes focus on
			// hover to receive wheel zoom without a click first.
			aprsMapPictureBox.MouseEnter += (s, e) => aprsMapPictureBox.Focus();
			aprsMapWebViewControl = CreateAprsWebView2Control();
			aprsMapWebViewUnavailableLabel = new Label { Dock = DockStyle.Fill, Visible = false, TextAlign = ContentAlignment.MiddleCenter, BackColor = Color.White, ForeColor = Color.FromArgb(80, 80, 80), Font = new Font("Segoe UI", 9.0f), Text = "WebView2 browser view is not available." + Environment.NewLine + "Install the Microsoft.Web.WebView2 package for browser APRS maps." };
			aprsNoGpsPictureBox = new PictureBox { Dock = DockStyle.Fill, BackColor = Color.White, SizeMode = PictureBoxSizeMode.CenterImage, Image = LoadImageFromFile(@"nogps.png", new Size(128, 128)), Visible = true };
			// Clearing aprsLastMapKey makes the next map update miss its cache, so the map is
			// redrawn at the new panel size.
			aprsMapHostPanel.Resize += (s, e) => { aprsLastMapKey = string.Empty; UpdateAprsMapArea(true); };
			aprsMapHostPanel.Controls.Add(aprsMapPictureBox);
			if (aprsMapWebViewControl != null) aprsMapHostPanel.Controls.Add(aprsMapWebViewControl);
			aprsMapHostPanel.Controls.Add(aprsMapWebViewUnavailableLabel);
			aprsMapHostPanel.Controls.Add(aprsNoGpsPictureBox);
			root.Controls.Add(menu, 0, 0);
			root.Controls.Add(aprsMapHostPanel, 0, 1);
			g.Controls.Add(root);
			return g;
		}

		/// <summary>
		/// Both radio buttons share this handler, and a single click raises two CheckedChanged
		/// events. The handler reads both buttons instead of the sender, and the equality check
		/// below makes whichever event finds no change return. Programmatic changes flagged by
		/// aprsMapRadioInternalChange are ignored.
		/// </summary>
		void AprsMapRadioButton_CheckedChanged(object? sender, EventArgs? e)
		{
			if (aprsMapRadioInternalChange) return;
			string provider = selectedAprsMapProvider;
			if (aprsMapInfoRadioButton != null && aprsMapInfoRadioButton.Checked) provider = AprsMapProviderAprsMapInfo;
			else if (aprsFiRadioButton != null && aprsFiRadioButton.Checked) provider = AprsMapProviderAprsFi;
			provider = NormalizeAprsMapProvider(provider);
			if (string.Equals(selectedAprsMapProvider, provider, StringComparison.OrdinalIgnoreCase)) return;
			selectedAprsMapProvider = provider;
			// The zoom resets to the new provider's default. The cached key, provider and URL are
			// cleared, and the coordinates are set to NaN, which compares unequal to every value,
			// so the forced reload cannot match any earlier map state.
			aprsCurrentMapZoom = GetDefaultAprsZoomForProvider(provider);
			aprsLastMapKey = string.Empty;
			aprsLastMapProvider = string.Empty;
			aprsLastBrowserMapUrl = string.Empty;
			aprsLastMapLatitudeValue = double.NaN;
			aprsLastMapLongitudeValue = double.NaN;
			UpdateAprsMapArea(forceReload: true);
		}
		void AprsRfOnlyCheckBox_CheckedChanged(object? sender, EventArgs? e)
		{
			if (aprsRfOnlyCheckBox == null) return;
			bool newValue = aprsRfOnlyCheckBox.Checked;
			if (aprsMapRfOnly == newValue) return;
			aprsMapRfOnly = newValue;
			// Bumping the marker revision and clearing the marker signature makes the station
			// markers rebuild under the new RF-only filter.
			aprsMapMarkerRevision++;
			aprsLastMapMarkerSignature = string.Empty;
			aprsLastMapKey = string.Empty;
			aprsLastBrowserMapUrl = string.Empty;
			UpdateAprsMapArea(forceReload: true);
		}
		void ConfigureAprsStationsGridBehavior()
		{
			if (aprsStationsGrid == null) return;

			// One whole row at a time, which is what SelectAprsStationRow assumes when it selects
			// a single row.
			aprsStationsGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
			aprsStationsGrid.MultiSelect = false;
			aprsStationsGrid.ScrollBars = ScrollBars.Both;
			aprsStationsGrid.RowHeadersVisible = false;
		}

		void AprsStationsGrid_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
		{
			// Negative row indexes come from header clicks, so those are ignored, as are indexes
			// past the last row.
			if (e.RowIndex < 0 || aprsStationsGrid == null || e.RowIndex >= aprsStationsGrid.Rows.Count) return;
			SelectAprsStationRow(aprsStationsGrid.Rows[e.RowIndex]);
		}

		void SelectAprsStationRow(DataGridViewRow? row)
		{
			// Only acts on a real row that belongs to this grid, so a stale row reference from
			// before a move or removal is ignored.
			if (aprsStationsGrid == null || row == null || row.IsNewRow || row.DataGridView != aprsStationsGrid) return;
			int visibleColumnIndex = -1;
			// CurrentCell cannot be a hidden cell, so the first visible column by collection index
			// is used; that is normally Time, since the hidden columns come last.
			foreach (DataGridViewColumn col in aprsStationsGrid.Columns)
			{
				if (col.Visible)
				{
					visibleColumnIndex = col.Index;
					break;
				}
			}
			if (visibleColumnIndex < 0) return;

			// Any exception raised while changing the selection or the current cell is swallowed,
			// so a click never throws out of the handler.
			try
			{
				aprsStationsGrid.ClearSelection();
				row.Selected = true;
				aprsStationsGrid.CurrentCell = row.Cells[visibleColumnIndex];
			}
			catch
			{
			}
		}

		/// <summary>
		/// Moves a row to the top by copying it: all cell values and the Tag are read, the row is
		/// removed, and a new row with those values is inserted at index 0. The caller must use the
		/// returned row, because the one passed in is no longer in the grid. For example, a row at
		/// index 3 tagged T comes back as Rows[0] with Tag T. Rows already at index 0, foreign
		/// rows, new rows and null are returned unchanged.
		/// </summary>
		DataGridViewRow? MoveAprsStationRowToTop(DataGridViewRow? row)
		{
			if (aprsStationsGrid == null || row == null || row.IsNewRow || row.DataGridView != aprsStationsGrid || row.Index <= 0) return row;
			object?[] values = new object?[aprsStationsGrid.Columns.Count];
			for (int i = 0; i < aprsStationsGrid.Columns.Count; i++) values[i] = row.Cells[i].Value;
			object? tag = row.Tag;
			aprsStationsGrid.Rows.Remove(row);
			aprsStationsGrid.Rows.Insert(0, values);
			DataGridViewRow moved = aprsStationsGrid.Rows[0];
			moved.Tag = tag;
			return moved;
		}
		void AprsStationsGrid_CellClick(object? sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || aprsStationsGrid == null || e.RowIndex >= aprsStationsGrid.Rows.Count) return;
			SelectAprsStationRow(aprsStationsGrid.Rows[e.RowIndex]);
		}
		void AprsStationsGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
		{
			if (e.RowIndex < 0 || aprsStationsGrid == null || e.RowIndex >= aprsStationsGrid.Rows.Count) return;
			// The callsign is read from the Call column by name, so the column order does not
			// matter; a null or blank value opens nothing.
			object? callValue = aprsStationsGrid.Rows[e.RowIndex].Cells["Call"].Value;
			string call = callValue == null ? string.Empty : callValue.ToString().Trim();
			if (call.Length == 0) return;
			OpenAprsMessageTab(call);
		}

		void AprsDirectMessageButton_Click(object? sender, EventArgs e)
		{
			// The dialog returns an empty string on Cancel, which the whitespace check turns into
			// a no-op.
			string callsign = PromptAprsDirectRfMessageCallsign();
			if (string.IsNullOrWhiteSpace(callsign)) return;
			OpenAprsMessageTab(callsign);
		}

		/// <summary>
		/// Shows a modal dialog that asks for an addressee and returns it normalized, or an empty
		/// string if the dialog is not confirmed. Every control is in a using declaration, so all
		/// of them are disposed when the method returns.
		/// </summary>
		string PromptAprsDirectRfMessageCallsign()
		{
			using Form dialog = new Form();
			using Label prompt = new Label();
			using TextBox callsignTextBox = new TextBox();
			using Label rfOnlyHint = new Label();
			using Button okButton = new Button();
			using Button cancelButton = new Button();

			dialog.Text = "Direct RF APRS message";
			dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
			dialog.StartPosition = FormStartPosition.CenterParent;
			dialog.ClientSize = new Size(330, 128);
			dialog.MaximizeBox = false;
			dialog.MinimizeBox = false;
			dialog.ShowInTaskbar = false;

			prompt.Text = "Addressee callsign:";
			prompt.AutoSize = true;
			prompt.Location = new Point(12, 14);
			prompt.Font = new Font("Segoe UI", 8.5f);

			callsignTextBox.Location = new Point(15, 38);
			callsignTextBox.Width = 300;
			// Upper-casing as the user types makes the text match what
			// NormalizeDirectAprsMessageCallsign returns.
			callsignTextBox.CharacterCasing = CharacterCasing.Upper;
			callsignTextBox.Font = new Font("Segoe UI", 9.0f);

			rfOnlyHint.Text = "RF only. Example: HA5ABC-7";
			rfOnlyHint.AutoSize = true;
			rfOnlyHint.Location = new Point(15, 66);
			rfOnlyHint.Font = new Font("Segoe UI", 8.0f);
			rfOnlyHint.ForeColor = Color.FromArgb(95, 95, 95);

			okButton.Text = "Open";
			okButton.Width = 82;
			okButton.Height = 25;
			okButton.Location = new Point(145, 94);
			okButton.DialogResult = DialogResult.OK;
			okButton.Enabled = false;

			cancelButton.Text = "Cancel";
			cancelButton.Width = 82;
			cancelButton.Height = 25;
			cancelButton.Location = new Point(233, 94);
			cancelButton.DialogResult = DialogResult.Cancel;

			// Open stays disabled until the text normalizes to something non-empty, so an OK
			// result always carries a usable callsign.
			callsignTextBox.TextChanged += (s, e) =>
			{
				string normalized = NormalizeDirectAprsMessageCallsign(callsignTextBox.Text);
				okButton.Enabled = normalized.Length > 0;
			};

			dialog.Controls.Add(prompt);
			dialog.Controls.Add(callsignTextBox);
			dialog.Controls.Add(rfOnlyHint);
			dialog.Controls.Add(okButton);
			dialog.Controls.Add(cancelButton);
			// Enter confirms and Esc cancels, through AcceptButton and CancelButton.
			dialog.AcceptButton = okButton;
			dialog.CancelButton = cancelButton;

			if (dialog.ShowDialog(this) != DialogResult.OK) return string.Empty;
			// The text is normalized again instead of trusting the typed value, so trimming and
			// the length limit always apply.
			return NormalizeDirectAprsMessageCallsign(callsignTextBox.Text);
		}

		/// <summary>
		/// Prefers NormalizeCallsign and falls back to the trimmed, upper-cased raw input when that
		/// yields nothing. The result is then trimmed and upper-cased again and cut to at most nine
		/// characters, so a 12-character result keeps only its first 9. Null input gives an empty
		/// string.
		/// </summary>
		string NormalizeDirectAprsMessageCallsign(string? callsign)
		{
			string normalized = NormalizeCallsign(callsign);
			if (string.IsNullOrWhiteSpace(normalized)) normalized = (callsign == null) ? string.Empty : callsign.Trim().ToUpperInvariant();
			normalized = normalized.Trim().ToUpperInvariant();
			if (normalized.Length > 9) normalized = normalized.Substring(0, 9);
			return normalized;
		}

		void OpenAprsMessageTab(string callsign)
		{
			// Opening from a click or the dialog always brings the tab to the front; the
			// two-argument overload can open one in the background.
			OpenAprsMessageTab(callsign, true);
		}

		/// <summary>
		/// The tab Name "aprsmsg_" plus the normalized call is the lookup key. The comparison
		/// ignores case, so each station gets one tab that is reused on later opens.
		/// </summary>
		void OpenAprsMessageTab(string callsign, bool activateTab)
		{
			if (aprsMessageTabs == null) return;
			string call = NormalizeCallsign(callsign);
			if (string.IsNullOrWhiteSpace(call)) call = callsign.Trim().ToUpperInvariant();
			foreach (TabPage tab in aprsMessageTabs.TabPages)
			{
				if (string.Equals(tab.Name, "aprsmsg_" + call, StringComparison.OrdinalIgnoreCase))
				{
					// Reusing a tab still removes the info page and re-enables the input, so a tab
					// left disabled is made usable again even when it is not activated.
					RemoveAprsInfoTab();
					EnsureAprsMessageInputControlsEnabled(tab);
					if (activateTab)
					{
						aprsMessageTabs.SelectedTab = tab;
						ClearAprsMessageTabUnread(tab);
						FocusAprsMessageInput(tab);
					}
					return;
				}
			}

			// The current selection is saved first, because removing the info page and adding a
			// new page can both change which tab is selected.
			TabPage? previouslySelected = aprsMessageTabs.SelectedTab;
			bool previousWasInfo = previouslySelected != null && string.Equals(previouslySelected.Name, "aprsmsg_info", StringComparison.OrdinalIgnoreCase);
			RemoveAprsInfoTab();
			// The "closeable" Tag marks real message tabs, as opposed to the "info" placeholder.
			var pg = new TabPage(call) { Name = "aprsmsg_" + call, BackColor = Color.White, Tag = "closeable" };
			var root = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 2, Margin = new Padding(0) };
			root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
			root.RowStyles.Add(new RowStyle(SizeType.Absolute, 28));
// The log is named so it can be found later by name; the stored history for this call is loaded
// and scrolled to the end before the tab is shown.
RichTextBox log = CreateAprsMessageLogRichTextBox();
log.Name = "aprsMessageLogTextBox";
ApplyAprsMessageHistoryToLog(log, call, forceScrollToEnd: true);
			var input = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 3, RowCount = 1, Padding = new Padding(0), Margin = new Padding(0) };
			input.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
			input.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 54));
			input.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92));
			input.RowStyles.Add(new RowStyle(SizeType.Absolute, 24));
			// The input box's Tag holds the addressee call, and the send button's Tag holds the
			// input box, so the send path can go from button to text to addressee without a
			// lookup.
			var tb = new TextBox { Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Height = 23, Name = "aprsOutgoingMessageTextBox", Font = new Font("Segoe UI", 8.5f), Margin = new Padding(0, 0, 6, 0), Tag = call };
			var lenLabel = new Label { Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, Height = 23, Name = "aprsMessageLengthLabel", TextAlign = ContentAlignment.MiddleCenter, Font = new Font("Segoe UI", 7.5f), ForeColor = Color.FromArgb(95, 95, 95), Margin = new Padding(0, 0, 6, 0), Text = "0/" + AprsMessageTextMaxLength.ToString(System.Globalization.CultureInfo.InvariantCulture) };
			var send = new Button { Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right, Height = 23, Name = "aprsSendMessageToRfButton", Text = "RF Send", Font = new Font("Segoe UI", 8.0f, FontStyle.Bold), Margin = new Padding(0), Padding = new Padding(0), Tag = tb };
			tb.KeyDown += AprsOutgoingMessageTextBox_KeyDown;
			tb.TextChanged += AprsOutgoingMessageTextBox_TextChanged;
			send.Click += AprsSendMessageToRfButton_Click;
			// Fills the length label from the still-empty box, so it shows the same count format
			// that later edits produce.
			UpdateAprsMessageLengthLabel(tb);
			input.Controls.Add(tb, 0, 0);
			input.Controls.Add(lenLabel, 1, 0);
			input.Controls.Add(send, 2, 0);
			root.Controls.Add(log, 0, 0);
			root.Controls.Add(input, 0, 1);
			pg.Controls.Add(root);
			aprsMessageTabs.TabPages.Add(pg);
			EnsureAprsMessageInputControlsEnabled(pg);
			// A background open restores the earlier selection only when that was a message tab
			// that still exists; an earlier info page has already been removed, so in that case
			// the control's own selection stands.
			if (activateTab)
			{
				aprsMessageTabs.SelectedTab = pg;
				ClearAprsMessageTabUnread(pg);
				FocusAprsMessageInput(pg);
			}
			else if (previouslySelected != null && !previousWasInfo && aprsMessageTabs.TabPages.Contains(previouslySelected))
			{
				aprsMessageTabs.SelectedTab = previouslySelected;
			}
		}
		void AprsOutgoingMessageTextBox_KeyDown(object? sender, KeyEventArgs e)
		{
			// Plain Enter sends, and Shift+Enter is let through to the text box unchanged.
			if (e.KeyCode != Keys.Enter || e.Shift) return;
			// Suppressing the key press stops the Enter from also reaching the text box after the
			// message is sent.
			e.SuppressKeyPress = true;
			TextBox? tb = sender as TextBox;
			SendAprsMessageFromInput(tb);
		}

		void AprsOutgoingMessageTextBox_TextChanged(object? sender, EventArgs e)
		{
			// Refreshes the length counter on each edit, typed or pasted.
			UpdateAprsMessageLengthLabel(sender as TextBox);
		}

	}

}
