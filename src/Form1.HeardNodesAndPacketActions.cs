/*
 * Manages the main form's station lists and packet tables. It provides a modal callsign prompt,
 * adds or updates rows in the heard and nodes grids, and handles the menu and double-click actions
 * that connect to, copy, or add a station taken from the packet monitor or message log. Every
 * packet action reads the current row through GetSelectedGridRow and GetPacketGridField. The
 * remote-station pickers then compare From and To with the local callsign and drop broadcast-like
 * destinations. Changes to the nodes grid are saved at once through SaveApplicationSettings and
 * then SaveGpsSettings; heard-grid changes are not saved. It also builds the shared grid and group
 * box styling and attaches the form's control events.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;
using SystemColor = System.Drawing.Color;
using Size = System.Drawing.Size;
using Point = System.Drawing.Point;
using Orientation = System.Windows.Forms.Orientation;
using Cursor = System.Windows.Forms.Cursor;
using Cursors = System.Windows.Forms.Cursors;
using MouseEventArgs = System.Windows.Forms.MouseEventArgs;
using Button = System.Windows.Forms.Button;
using ComboBox = System.Windows.Forms.ComboBox;
using TextBox = System.Windows.Forms.TextBox;
using ProgressBar = System.Windows.Forms.ProgressBar;
using ToolTip = System.Windows.Forms.ToolTip;
using Application = System.Windows.Forms.Application;
using Form = System.Windows.Forms.Form;
using System.ComponentModel;
using System.Globalization;

namespace PacketConsolePro;

public partial class Form1 : Form
{
    /// <summary>
    /// Builds a fresh modal dialog on each call. It returns true only when OK closes it and the
    /// callsign normalizes to non-empty text. Both out values are set to empty first, so a
    /// cancelled dialog still leaves them defined.
    /// </summary>
    private bool ShowStationInputDialog(string title, string infoLabelText, out string callsign, out string info)
    {
        callsign = string.Empty;
        info = string.Empty;

        // The using declarations dispose the dialog and its controls only when the method returns,
        // so the text boxes can still be read after ShowDialog.
        using var form = new Form();
        using var callsignLabel = new Label();
        using var callsignTextBox = new TextBox();
        using var infoLabel = new Label();
        using var infoTextBox = new TextBox();
        using var okButton = new Button();
        using var cancelButton = new Button();

        form.Text = title;
        form.FormBorderStyle = FormBorderStyle.FixedDialog;
        form.StartPosition = FormStartPosition.CenterParent;
        form.MinimizeBox = false;
        form.MaximizeBox = false;
        form.ShowInTaskbar = false;
        form.ClientSize = new Size(360, 150);

        callsignLabel.Text = "Callsign:";
        callsignLabel.AutoSize = true;
        callsignLabel.Location = new Point(12, 17);

        callsignTextBox.Location = new Point(105, 13);
        callsignTextBox.Width = 235;
        // Typed letters appear in uppercase, but the text still goes through NormalizeCallsign
        // before it is used.
        callsignTextBox.CharacterCasing = CharacterCasing.Upper;

        infoLabel.Text = infoLabelText;
        infoLabel.AutoSize = true;
        infoLabel.Location = new Point(12, 52);

        infoTextBox.Location = new Point(105, 48);
        infoTextBox.Width = 235;

        okButton.Text = "OK";
        okButton.DialogResult = DialogResult.OK;
        okButton.Location = new Point(184, 105);
        okButton.Width = 75;
        // OK starts disabled and is enabled by the TextChanged handler below once the callsign
        // normalizes to something non-empty.
        okButton.Enabled = false;

        cancelButton.Text = "Cancel";
        cancelButton.DialogResult = DialogResult.Cancel;
        cancelButton.Location = new Point(265, 105);
        cancelButton.Width = 75;

        callsignTextBox.TextChanged += (_, _) =>
        {
            okButton.Enabled = NormalizeCallsign(callsignTextBox.Text).Length > 0;
        };

        form.Controls.Add(callsignLabel);
        form.Controls.Add(callsignTextBox);
        form.Controls.Add(infoLabel);
        form.Controls.Add(infoTextBox);
        form.Controls.Add(okButton);
        form.Controls.Add(cancelButton);
        form.AcceptButton = okButton;
        form.CancelButton = cancelButton;

        // Passing this form as owner lets CenterParent place the dialog over the main window.
        if (form.ShowDialog(this) != DialogResult.OK)
            return false;

        callsign = NormalizeCallsign(callsignTextBox.Text);
        info = infoTextBox.Text.Trim();
        // Checked again after the dialog closes, so the method never reports success with an empty
        // callsign.
        return callsign.Length > 0;
    }

    /// <summary>
    /// Adds or updates a heard-grid row keyed by normalized callsign, ignoring case. A match has
    /// Last and Info overwritten and moves to the top. An unknown call is inserted at index 0, so
    /// the newest stations sit at the top and the oldest at the bottom when the 200-row limit is
    /// applied. Nothing here is persisted.
    /// </summary>
    private void AddOrUpdateHeardStation(string callsign, string last, string info)
    {
        if (heardGrid == null) return;

        callsign = NormalizeCallsign(callsign);
        if (callsign.Length == 0) return;

        foreach (DataGridViewRow row in heardGrid.Rows)
        {
            if (row.IsNewRow) continue;

            // The raw cell text is compared. Rows written by this method already hold the
            // normalized callsign, so they match.
            string existing = row.Cells["Callsign"].Value?.ToString() ?? string.Empty;
            if (!string.Equals(existing, callsign, StringComparison.OrdinalIgnoreCase))
                continue;

            row.Cells["Last"].Value = last;
            row.Cells["Info"].Value = info;
            MoveHeardRowToTop(row);
            return;
        }

        heardGrid.Rows.Insert(0, new object[] { callsign, last, info });
        TrimGridRows(heardGrid, 200);
    }

    private void AddOrUpdateNodeStation(string callsign, string info)
    {
        // Passing MinValue with markHeard false leaves an existing row's last-heard time and
        // position unchanged. A new row gets an empty time and is appended at the bottom rather
        // than inserted at the top.
        AddOrUpdateNodeStation(callsign, info, DateTime.MinValue, false);
    }

    /// <summary>
    /// Adds or updates a row in the nodes grid. An existing row gets its LED glyph and Info
    /// refreshed; only when markHeard is true does it also get a new last-heard time and move to
    /// the top. Every path that changes the grid saves both settings stores right away, so the
    /// saved node list follows each edit.
    /// </summary>
    private void AddOrUpdateNodeStation(string callsign, string info, DateTime lastHeardUtc, bool markHeard)
    {
        if (nodesGrid == null) return;

        callsign = NormalizeCallsign(callsign);
        if (callsign.Length == 0) return;

        DataGridViewRow? row = FindNodeRow(callsign);
        if (row != null)
        {
            row.Cells["Led"].Value = "●";
            row.Cells["Info"].Value = info;
            if (markHeard)
            {
                SetNodeLastHeardUtc(row, lastHeardUtc);
                MoveNodeRowToTop(row);
            }
            SaveApplicationSettings();
            SaveGpsSettings();
            return;
        }

        // The array is positional, so it must follow the nodes column order Led, Call, Info,
        // LastHeardUtc that other methods read by name.
        string lastHeard = markHeard ? FormatNodeLastHeardUtc(lastHeardUtc) : string.Empty;
        if (markHeard)
            nodesGrid.Rows.Insert(0, new object[] { "●", callsign, info, lastHeard });
        else
            nodesGrid.Rows.Add(new object[] { "●", callsign, info, lastHeard });

        TrimGridRows(nodesGrid, 200);
        SaveApplicationSettings();
        SaveGpsSettings();
    }

    /// <summary>
    /// Scans the rows in order and returns the first row whose Call cell matches. Both the target
    /// and each cell go through NormalizeCallsign before a case-insensitive compare, so stored
    /// values that were never normalized still match. Returns null when the grid is missing or
    /// nothing matches.
    /// </summary>
    private DataGridViewRow? FindNodeRow(string callsign)
    {
        if (nodesGrid == null) return null;

        string target = NormalizeCallsign(callsign);
        foreach (DataGridViewRow row in nodesGrid.Rows)
        {
            if (row == null || row.IsNewRow) continue;

            string rowCall = row.Cells["Call"].Value?.ToString() ?? string.Empty;
            if (string.Equals(NormalizeCallsign(rowCall), target, StringComparison.OrdinalIgnoreCase))
                return row;
        }

        return null;
    }

    private void SetNodeLastHeardUtc(DataGridViewRow? row, DateTime lastHeardUtc)
    {
        // Does nothing when the grid has no LastHeardUtc column, so a nodes grid without that
        // column still works with every caller.
        if (row == null || nodesGrid == null || !nodesGrid.Columns.Contains("LastHeardUtc")) return;
        row.Cells["LastHeardUtc"].Value = FormatNodeLastHeardUtc(lastHeardUtc);
    }

    private string GetNodeLastHeardUtcText(DataGridViewRow? row)
    {
        if (row == null || nodesGrid == null || !nodesGrid.Columns.Contains("LastHeardUtc")) return string.Empty;
        object? value = row.Cells["LastHeardUtc"].Value;
        return value == null ? string.Empty : value.ToString()?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Parses with RoundtripKind so that text written by FormatNodeLastHeardUtc, which ends in Z,
    /// comes back with Kind Utc unchanged. Text without an offset has its Kind converted by
    /// ToUniversalTime. Empty or unparseable text yields MinValue, which callers treat as never
    /// heard.
    /// </summary>
    private DateTime GetNodeLastHeardUtc(DataGridViewRow? row)
    {
        string text = GetNodeLastHeardUtcText(row);
        if (DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out DateTime value))
        {
            return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
        }

        return DateTime.MinValue;
    }

    private string FormatNodeLastHeardUtc(DateTime lastHeardUtc)
    {
        // MinValue is the never-heard sentinel. It becomes an empty cell, and GetNodeLastHeardUtc
        // turns empty text back into MinValue.
        if (lastHeardUtc == DateTime.MinValue) return string.Empty;
        // ToUniversalTime leaves a Utc value unchanged and shifts Local or Unspecified values by
        // the local offset. The "o" round-trip format keeps the text parseable by
        // GetNodeLastHeardUtc.
        return lastHeardUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
    }

    private bool WasNodeHeardWithinLastHour(DataGridViewRow? row)
    {
        DateTime lastHeardUtc = GetNodeLastHeardUtc(row);
        if (lastHeardUtc == DateTime.MinValue) return false;
        // The boundary is inclusive: a node heard exactly NodeRecentActivityDuration ago still
        // counts as recent.
        return (DateTime.UtcNow - lastHeardUtc) <= NodeRecentActivityDuration;
    }

    private void RefreshNodeActivityMarkers()
    {
        if (nodesGrid == null || !nodesGrid.Columns.Contains("Led")) return;
        // Repaints only the Led column, without changing any cell values, so the markers can be
        // recomputed as time passes.
        nodesGrid.InvalidateColumn(nodesGrid.Columns["Led"].Index);
    }

    /// <summary>
    /// The station goes into StartConnect's first argument. OpenConnectDialogViaSelectedNode
    /// instead passes its callsign as the second argument with an empty first one.
    /// </summary>
    private void ConnectToPacketMonitorRemoteStation()
    {
        string remote = GetPacketMonitorRemoteStation();
        if (remote.Length == 0) return;
        StartConnect(remote, string.Empty);
    }

    private void AddPacketMonitorRemoteStationToNodes()
    {
        string remote = GetPacketMonitorRemoteStation();
        if (remote.Length == 0) return;
        string info = BuildNodeInfoFromPacketGrid(packetMonitorGrid);
        if (info.Length == 0) info = "Added from packet monitor";
        AddOrUpdateNodeStation(remote, info);
    }

    /// <summary>
    /// Picks the other party of the selected monitor row. If From is the local station, the answer
    /// is To unless it is broadcast-like. Otherwise a non-empty From wins. For example, with the
    /// local base call N0CALL, a row from N0CALL to CQ yields empty, while a row from any other
    /// station yields that station.
    /// </summary>
    private string GetPacketMonitorRemoteStation()
    {
        DataGridViewRow? row = GetSelectedGridRow(packetMonitorGrid);
        if (row == null) return string.Empty;

        // GetPacketGridField reads the selected row on its own; the row fetched above only serves
        // to stop early when nothing is selected.
        string from = GetPacketGridField(packetMonitorGrid, "From");
        string to = GetPacketGridField(packetMonitorGrid, "To");
        string mycall = NormalizeBaseCallsign(GetLocalCallsign());

        if (from.Length > 0 && string.Equals(NormalizeBaseCallsign(from), mycall, StringComparison.OrdinalIgnoreCase))
        {
            return IsBroadcastDestination(to) ? string.Empty : to;
        }

        if (from.Length > 0) return from;
        return IsBroadcastDestination(to) ? string.Empty : to;
    }

    private void ConnectToMessageLogRemoteStation()
    {
        string remote = GetMessageLogRemoteStation();
        if (remote.Length == 0) return;
        StartConnect(remote, string.Empty);
    }

    private void AddMessageLogRemoteStationToNodes()
    {
        string remote = GetMessageLogRemoteStation();
        if (remote.Length == 0) return;
        string info = BuildNodeInfoFromPacketGrid(messageLogGrid);
        if (info.Length == 0) info = "Added from message log";
        AddOrUpdateNodeStation(remote, info);
    }

    /// <summary>
    /// Picks the other party of the selected log row, using its Direction column, compared in
    /// uppercase. TX rows are own transmissions, so they give To unless it is broadcast-like. RX
    /// rows and rows with any other direction give From unless it is the local base callsign, and
    /// otherwise fall back to To with the same broadcast check.
    /// </summary>
    private string GetMessageLogRemoteStation()
    {
        DataGridViewRow? row = GetSelectedGridRow(messageLogGrid);
        if (row == null) return string.Empty;

        string direction = GetPacketGridField(messageLogGrid, "Direction").ToUpperInvariant();
        string from = GetPacketGridField(messageLogGrid, "From");
        string to = GetPacketGridField(messageLogGrid, "To");
        string mycall = NormalizeBaseCallsign(GetLocalCallsign());

        if (direction == "TX")
        {
            return IsBroadcastDestination(to) ? string.Empty : to;
        }

        if (direction == "RX")
        {
            if (from.Length > 0 && !string.Equals(NormalizeBaseCallsign(from), mycall, StringComparison.OrdinalIgnoreCase))
                return from;
            return IsBroadcastDestination(to) ? string.Empty : to;
        }

        if (from.Length > 0 && !string.Equals(NormalizeBaseCallsign(from), mycall, StringComparison.OrdinalIgnoreCase))
            return from;

        return IsBroadcastDestination(to) ? string.Empty : to;
    }

    /// <summary>
    /// Empty text counts as broadcast, so callers return empty instead of a blank target. Matching
    /// uses the base callsign, so CQ, APRS, anything beginning with AP such as APX200, and anything
    /// beginning with BEACON all count as destinations not to connect to.
    /// </summary>
    private bool IsBroadcastDestination(string callsign)
    {
        string normalized = NormalizeCallsign(callsign);
        if (normalized.Length == 0) return true;

        string baseCall = NormalizeBaseCallsign(normalized);
        return string.Equals(baseCall, "CQ", StringComparison.OrdinalIgnoreCase)
            || string.Equals(baseCall, "APRS", StringComparison.OrdinalIgnoreCase)
            || baseCall.StartsWith("AP", StringComparison.OrdinalIgnoreCase)
            || baseCall.StartsWith("BEACON", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Unlike the monitor and log pickers, this takes From directly, with no check against the
    /// local call or for broadcast.
    /// </summary>
    private void ConnectToPacketFromGrid(DataGridView grid)
    {
        string from = GetPacketGridField(grid, "From");
        if (from.Length == 0) return;
        StartConnect(from, string.Empty);
    }

    private void AddPacketFromToNodes(DataGridView grid)
    {
        string from = GetPacketGridField(grid, "From");
        if (from.Length == 0) return;
        string info = BuildNodeInfoFromPacketGrid(grid);
        if (info.Length == 0) info = "Added from packet row";
        AddOrUpdateNodeStation(from, info);
    }

    /// <summary>
    /// Any exception from the clipboard is swallowed. The terminal confirmation, stamped with UTC
    /// time, is written only after SetText succeeds.
    /// </summary>
    private void CopyPacketFieldFromGrid(DataGridView grid, string columnName)
    {
        string value = GetPacketGridField(grid, columnName);
        if (value.Length == 0) return;
        try
        {
            Clipboard.SetText(value);
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Copied: " + value, TerminalBlueColor());
        }
        catch
        {
        }
    }

    private void CopyFullPacketLineFromGrid(DataGridView grid)
    {
        string line = BuildFullPacketLineFromGrid(grid);
        if (line.Length == 0) return;
        try
        {
            Clipboard.SetText(line);
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Packet line copied", TerminalBlueColor());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Returns empty when there is no grid or selection, the column name is blank, or the grid
    /// lacks that column. From and To come back as normalized callsigns; every other field is only
    /// trimmed.
    /// </summary>
    private string GetPacketGridField(DataGridView grid, string columnName)
    {
        DataGridViewRow? row = GetSelectedGridRow(grid);
        if (grid == null || row == null || string.IsNullOrWhiteSpace(columnName) || !grid.Columns.Contains(columnName))
            return string.Empty;

        string value = row.Cells[columnName].Value == null ? string.Empty : row.Cells[columnName].Value.ToString() ?? string.Empty;
        if (string.Equals(columnName, "From", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(columnName, "To", StringComparison.OrdinalIgnoreCase))
        {
            value = NormalizeCallsign(value);
        }
        else
        {
            value = value.Trim();
        }

        return value;
    }

    /// <summary>
    /// Joins the trimmed values of the visible columns with " | ", in the order of the Columns
    /// collection. For example, visible cells 12:00:01, N0CALL and CQ give "12:00:01 | N0CALL |
    /// CQ".
    /// </summary>
    private string BuildFullPacketLineFromGrid(DataGridView grid)
    {
        DataGridViewRow? row = GetSelectedGridRow(grid);
        if (grid == null || row == null) return string.Empty;

        List<string> parts = new List<string>();
        foreach (DataGridViewColumn column in grid.Columns)
        {
            if (!column.Visible) continue;
            string value = row.Cells[column.Name].Value == null ? string.Empty : row.Cells[column.Name].Value.ToString() ?? string.Empty;
            parts.Add(value.Trim());
        }

        return string.Join(" | ", parts);
    }

    /// <summary>
    /// Builds a one-line node description from the selected packet row. For example, Type UI, To
    /// CQ, Via WIDE1-1 and Info hello give "UI to CQ via WIDE1-1 - hello". An empty Type becomes
    /// "Packet row". Grids that name the text column Message instead of Info are covered by the
    /// fallback. Missing columns simply drop their part.
    /// </summary>
    private string BuildNodeInfoFromPacketGrid(DataGridView grid)
    {
        string to = GetPacketGridField(grid, "To");
        string via = GetPacketGridField(grid, "Via");
        string type = GetPacketGridField(grid, "Type");
        string message = GetPacketGridField(grid, "Info");
        if (message.Length == 0) message = GetPacketGridField(grid, "Message");

        string info = type.Length == 0 ? "Packet row" : type;
        if (to.Length > 0) info += " to " + to;
        if (via.Length > 0) info += " via " + via;
        if (message.Length > 0) info += " - " + message;
        return info;
    }

    private void ClearPacketGridWithConfirmation(DataGridView grid, string title)
    {
        // An empty grid returns before asking, so the user is never asked to confirm a no-op.
        if (grid == null || grid.Rows.Count == 0) return;
        if (!ConfirmClearTable(title)) return;
        ClearPacketGrid(grid);
    }

    private void ClearNodesGridWithConfirmation()
    {
        if (nodesGrid == null || nodesGrid.Rows.Count == 0) return;
        if (!ConfirmClearTable("Nodes")) return;
        ClearNodesGrid();
    }

    private bool ConfirmClearTable(string tableName)
    {
        string name = string.IsNullOrWhiteSpace(tableName) ? "this table" : tableName.Trim();
        // Button2 (No) is the default, so pressing Enter dismisses the prompt without clearing.
        return MessageBox.Show(
            this,
            "Clear " + name + "?",
            "Confirm clear",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question,
            MessageBoxDefaultButton.Button2) == DialogResult.Yes;
    }

    private void ClearPacketGrid(DataGridView grid)
    {
        if (grid == null) return;
        grid.Rows.Clear();
        if (grid == packetMonitorGrid)
        {
            // The monitor's buffer of held-back rows is emptied as well, so resuming after a clear
            // has nothing carried over from before it.
            pausedPacketMonitorRows.Clear();
        }
    }

    /// <summary>
    /// Passes the node callsign as StartConnect's second argument, with an empty first one.
    /// </summary>
    private void OpenConnectDialogViaSelectedNode()
    {
        string callsign = GetSelectedStationCallsignFromGrid(nodesGrid);
        if (callsign.Length == 0) return;
        StartConnect(string.Empty, callsign);
    }

    private void ConnectToSelectedStationFromGrid(DataGridView grid)
    {
        string callsign = GetSelectedStationCallsignFromGrid(grid);
        if (callsign.Length == 0) return;
        StartConnect(callsign, string.Empty);
    }

    private void CopySelectedStationCallsignFromGrid(DataGridView grid)
    {
        string callsign = GetSelectedStationCallsignFromGrid(grid);
        if (callsign.Length == 0) return;

        try
        {
            Clipboard.SetText(callsign);
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Callsign copied: " + callsign, TerminalBlueColor());
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only the heard grid (Callsign column) and the nodes grid (Call column) map to a callsign;
    /// any other grid returns empty.
    /// </summary>
    private string GetSelectedStationCallsignFromGrid(DataGridView grid)
    {
        DataGridViewRow? row = GetSelectedGridRow(grid);
        if (row == null) return string.Empty;

        string columnName = string.Empty;
        if (grid == heardGrid) columnName = "Callsign";
        else if (grid == nodesGrid) columnName = "Call";

        if (columnName.Length == 0 || !grid.Columns.Contains(columnName))
            return string.Empty;

        string value = row.Cells[columnName].Value == null ? string.Empty : row.Cells[columnName].Value.ToString() ?? string.Empty;
        return NormalizeCallsign(value);
    }

    private void ClearNodesGrid()
    {
        if (nodesGrid == null) return;
        // The cleared list is saved right away, so the nodes stay empty on the next start.
        nodesGrid.Rows.Clear();
        SaveApplicationSettings();
        SaveGpsSettings();
    }

    /// <summary>
    /// Removes the selected row from any grid, but only removals from the nodes grid are persisted.
    /// </summary>
    private void RemoveSelectedStationFromGrid(DataGridView grid)
    {
        DataGridViewRow? row = GetSelectedGridRow(grid);
        if (grid == null || row == null) return;

        bool isNodesGrid = grid == nodesGrid;
        grid.Rows.Remove(row);

        if (isNodesGrid)
        {
            SaveApplicationSettings();
            SaveGpsSettings();
        }
    }

    /// <summary>
    /// Prefers the first selected row, then the current row unless it is the new-row placeholder.
    /// Returns null when neither exists, which stops every action above early.
    /// </summary>
    private DataGridViewRow? GetSelectedGridRow(DataGridView grid)
    {
        if (grid == null) return null;
        if (grid.SelectedRows.Count > 0) return grid.SelectedRows[0];
        if (grid.CurrentRow != null && !grid.CurrentRow.IsNewRow) return grid.CurrentRow;
        return null;
    }

    private GroupBox CreateGroupBox(string text)
    {
        return new GroupBox
        {
            Dock = DockStyle.Fill,
            Text = text,
            ForeColor = SystemColor.FromArgb(20, 45, 90),
            Font = new Font("Segoe UI", 9.0F, FontStyle.Bold),
            Padding = new Padding(6, 2, 6, 6)
        };
    }

    /// <summary>
    /// Builds a read-only, single-row, full-row-select grid that rows cannot be added to or deleted
    /// from by the user, so rows appear only through code. Each grid gets its own Font instances
    /// and the three shared handlers.
    /// </summary>
    private DataGridView CreateGrid()
    {
        DataGridView grid = new DataGridView();
        grid.Dock = DockStyle.Fill;
        grid.BackgroundColor = SystemColor.White;
        grid.BorderStyle = BorderStyle.FixedSingle;
        grid.GridColor = SystemColor.FromArgb(220, 220, 220);
        grid.AllowUserToAddRows = false;
        grid.AllowUserToDeleteRows = false;
        grid.AllowUserToResizeRows = false;
        grid.ReadOnly = true;
        grid.RowHeadersVisible = false;
        grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        grid.MultiSelect = false;
        grid.ColumnHeadersHeight = 24;
        grid.EnableHeadersVisualStyles = false;
        grid.Font = new Font("Segoe UI", 8.5F);
        grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None;
        grid.ScrollBars = System.Windows.Forms.ScrollBars.Both;
        grid.ColumnHeadersDefaultCellStyle.BackColor = SystemColor.FromArgb(238, 242, 248);
        grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5F);
        grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
        grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = SystemColor.FromArgb(238, 242, 248);
        grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = SystemColor.Black;
        grid.RowTemplate.Height = 20;
        grid.Sorted += Grid_Sorted;
        grid.Click += Grid_Click;
        grid.CellPainting += Grid_CellPainting;
        return grid;
    }

    // Every grid gets these three handlers from CreateGrid. Sorting, clicking and painting need
    // nothing beyond the grid's own behaviour; the node LEDs are colored in
    // NodesGrid_CellFormatting.
    private void Grid_Sorted(object? sender, EventArgs e)
    {
    }

    private void Grid_Click(object? sender, EventArgs e)
    {
    }

    private void Grid_CellPainting(object? sender, DataGridViewCellPaintingEventArgs e)
    {
    }

    private void ConfigureSplitContainer(SplitContainer split, Orientation orientation)
    {
        split.Orientation = orientation;
        // Each panel keeps at least 25 pixels, and the splitter bar is 6 pixels wide.
        split.SplitterWidth = 6;
        split.Panel1MinSize = 25;
        split.Panel2MinSize = 25;
    }

    /// <summary>
    /// Each call adds every handler again, so this runs once. A repeat call would make each event
    /// fire its handler twice. Only the two menu items are null-checked; every other control must
    /// already exist.
    /// </summary>
    private void WireUiEvents()
    {
        zoomTrackBar.ValueChanged += ZoomTrackBar_ValueChanged;
        terminalThemeCheckBox.CheckedChanged += TerminalThemeCheckBox_CheckedChanged;
        terminalTabs.SelectedIndexChanged += TerminalTabs_SelectedIndexChanged;
        inputSendButton.Click += InputSendButton_Click;
        inputTextBox.KeyDown += InputTextBox_KeyDown;
        terminalClearButton.Click += TerminalClearButton_Click;
        terminalAutoScrollCheckBox.CheckedChanged += TerminalAutoScrollCheckBox_CheckedChanged;
        macrosButton.Click += MacrosButton_Click;
        packetMonitorPauseButton.Click += PacketMonitorPauseButton_Click;
        packetMonitorClearButton.Click += PacketMonitorClearButton_Click;
        packetMonitorAutoScrollCheckBox.CheckedChanged += PacketMonitorAutoScrollCheckBox_CheckedChanged;
        messageLogClearButton.Click += MessageLogClearButton_Click;

        heardGrid.CellDoubleClick += HeardGrid_CellDoubleClick;
        nodesGrid.CellDoubleClick += NodesGrid_CellDoubleClick;
        packetMonitorGrid.CellDoubleClick += PacketMonitorGrid_CellDoubleClick;
        messageLogGrid.CellDoubleClick += MessageLogGrid_CellDoubleClick;

        btnConnect.Click += BtnConnect_Click;
        btnDisconnect.Click += BtnDisconnect_Click;
        btnMonitor.Click += BtnMonitor_Click;
        btnSend.Click += BtnSend_Click;
        btnNodes.Click += BtnNodes_Click;
        btnHeard.Click += BtnHeard_Click;
        btnLog.Click += BtnLog_Click;
        btnSetup.Click += BtnSetupWithGps_Click;
        btnBeacon.Click += BtnBeaconCombinedSetup_Click;
        btnKiss.Click += BtnKiss_Click;
        btnDiagnostic.Click += BtnDiagnostic_Click;
        btnGps.Click += BtnGps_Click;
        btnAprs.Click += BtnAprs_Click;
        btnDigipeater.Click += BtnRepeater_Click;
        btnBbs.Click += BtnBbs_Click;
        if (menuConnectItem != null)
            menuConnectItem.Click += BtnConnect_Click;
        if (menuDisconnectItem != null)
            menuDisconnectItem.Click += BtnDisconnect_Click;
        btnHelp.Click += BtnHelp_Click;
    }

    private void BtnMonitor_Click(object? sender, EventArgs e)
    {
        // The attention mark is dropped once the user is looking at the terminal again.
        ShowTerminalView();
        ClearMonitorButtonAttention();
    }

    private void BtnSend_Click(object? sender, EventArgs e)
    {
        SendInputLine();
    }

    // Nodes and Log start disabled and nothing enables them yet; when enabled they only move the
    // focus to their grid.
    private void BtnNodes_Click(object? sender, EventArgs e)
    {
        nodesGrid.Focus();
    }

    private void BtnLog_Click(object? sender, EventArgs e)
    {
        messageLogGrid.Focus();
    }

    private void BtnHeard_Click(object? sender, EventArgs e)
    {
        ShowHeardMainView();
    }

    /// <summary>
    /// Shows the same command list as typing /HELP. The terminal view is brought up first so the
    /// text is on screen.
    /// </summary>
    private void BtnHelp_Click(object? sender, EventArgs e)
    {
        ShowTerminalView();
        TryHandleLocalTerminalCommand("/HELP");
    }

    private void PacketMonitorPauseButton_Click(object? sender, EventArgs e)
    {
        // The button text shows the action the next click takes. On resume, rows held during the
        // pause are flushed.
        packetMonitorPaused = !packetMonitorPaused;
        packetMonitorPauseButton.Text = packetMonitorPaused ? "Resume" : "Pause";
        if (!packetMonitorPaused)
        {
            FlushPausedPacketMonitorRows();
        }
    }

    private void PacketMonitorClearButton_Click(object? sender, EventArgs e)
    {
        // Clears at once with no confirmation, unlike ClearPacketGridWithConfirmation, and also
        // drops rows held while paused.
        packetMonitorGrid.Rows.Clear();
        pausedPacketMonitorRows.Clear();
    }

    private void PacketMonitorAutoScrollCheckBox_CheckedChanged(object? sender, EventArgs e)
    {
        packetMonitorAutoScrollEnabled = packetMonitorAutoScrollCheckBox.Checked;
        if (packetMonitorAutoScrollEnabled)
        {
            // Turning auto-scroll back on jumps to the first row right away.
            SetFirstDisplayedRow(packetMonitorGrid, 0);
        }
    }

    private void MessageLogClearButton_Click(object? sender, EventArgs e)
    {
        if (messageLogGrid.Rows.Count == 0) return;
        // No default button is given, so Yes, the first button, is the default here.
        if (MessageBox.Show(this, "Clear the visible message log?", "WeltaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
        {
            messageLogGrid.Rows.Clear();
        }
    }

    /// <summary>
    /// Does nothing for a missing or empty grid. The suggested name is the prefix plus the local
    /// time as yyyyMMdd_HHmmss with a .csv extension. UTF8Encoding(true) writes a byte order mark.
    /// Exceptions from writing the file are not caught here.
    /// </summary>
    private void SaveGridToCsv(DataGridView grid, string dialogTitle, string fileNamePrefix)
    {
        if (grid == null || grid.Rows.Count == 0) return;

        string safePrefix = string.IsNullOrWhiteSpace(fileNamePrefix) ? "WeltaTec_Table" : fileNamePrefix.Trim();
        using (SaveFileDialog dialog = new SaveFileDialog())
        {
            dialog.Title = string.IsNullOrWhiteSpace(dialogTitle) ? "Save Table" : dialogTitle;
            dialog.Filter = "CSV files (*.csv)|*.csv|Text files (*.txt)|*.txt|All files (*.*)|*.*";
            dialog.FileName = safePrefix + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv";
            dialog.OverwritePrompt = true;
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            File.WriteAllText(dialog.FileName, BuildGridCsv(grid), new UTF8Encoding(true));
        }
    }

    private void HeardGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        // A negative row index means the header was double-clicked, which is ignored.
        if (e.RowIndex < 0) return;
        // Reads the clicked row by index, not the selection, so the call comes from the row under
        // the mouse.
        string callsign = GetGridCellValue(heardGrid, e.RowIndex, "Callsign");
        StartConnectFromGrid(callsign, string.Empty);
    }

    private void NodesGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        string callsign = GetGridCellValue(nodesGrid, e.RowIndex, "Call");
        StartConnectFromGrid(callsign, string.Empty);
    }

    /// <summary>
    /// The row's remote station is the one the Connect item of the context menu would use.
    /// </summary>
    private void PacketMonitorGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        StartConnectFromGrid(GetPacketMonitorRemoteStation(), string.Empty);
    }

    /// <summary>
    /// Uses the selected row through GetMessageLogRemoteStation; e.RowIndex is only used to skip
    /// header clicks.
    /// </summary>
    private void MessageLogGrid_CellDoubleClick(object? sender, DataGridViewCellEventArgs e)
    {
        if (e.RowIndex < 0) return;
        StartConnectFromGrid(GetMessageLogRemoteStation(), string.Empty);
    }
}
