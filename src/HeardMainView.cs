/*
 * Shows the station records returned by HeardDatabase in a read-only, sortable grid, under a
 * status line with a database file name and the row count. ReloadFromDatabase rebuilds every row
 * from HeardDatabase.LoadAll, newest LastHeard first. UpsertRecord updates or inserts a single
 * row, moving onto the control's thread when called from another thread. Both remember the user's
 * column sort before changing rows and re-apply it afterwards. A right-click menu copies the
 * selected calls to the clipboard, deletes selected entries from both HeardDatabase and the grid,
 * or clears everything, each change after a Yes/No confirmation. Grid row and sort events keep the
 * status count in step.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public class HeardMainView : UserControl
    {
        /// <summary>
        /// Used here only to build the status label text; nothing in this class passes it to
        /// HeardDatabase.
        /// </summary>
        private const string HeardDatabaseFileName = "heard.db";

        private Label statusLabel;
        private DataGridView heardDatabaseGrid;
        private ContextMenuStrip heardContextMenu;
        private ToolStripMenuItem copyCallMenuItem;
        private ToolStripMenuItem deleteEntryMenuItem;
        private ToolStripMenuItem clearDatabaseMenuItem;

        /// <summary>
        /// BuildUi must run before ReloadFromDatabase, because ReloadFromDatabase and
        /// UpdateStatusLabel return early while the grid or label is still null.
        /// </summary>
        public HeardMainView()
        {
            BuildUi();
            ReloadFromDatabase();
        }

        /// <summary>
        /// On an empty grid this only gives focus. Otherwise, when no cell is current, it makes the
        /// top row's first cell current and selects that row, so arrow keys and the context menu
        /// have a target.
        /// </summary>
        public void FocusMainGrid()
        {
            if (heardDatabaseGrid == null)
                return;

            heardDatabaseGrid.Focus();

            if (heardDatabaseGrid.Rows.Count > 0 && heardDatabaseGrid.CurrentCell == null)
            {
                heardDatabaseGrid.CurrentCell = heardDatabaseGrid.Rows[0].Cells[0];
                heardDatabaseGrid.Rows[0].Selected = true;
            }
        }

        public void ReloadFromDatabase()
        {
            if (heardDatabaseGrid == null)
                return;

            // The header sort is captured before Rows.Clear wipes it, so the user's chosen column
            // survives a reload. The rows below arrive in LastHeard/Call order and ApplySavedSort
            // re-sorts them only if a sort was active.
            DataGridViewColumn sortedColumn = heardDatabaseGrid.SortedColumn;
            SortOrder sortOrder = sortedColumn == null ? SortOrder.None : heardDatabaseGrid.SortOrder;

            heardDatabaseGrid.Rows.Clear();

            // Newest LastHeard comes first and Call breaks ties ascending; for two records with
            // the same LastHeard and calls "BBB" and "AAA", "AAA" is listed first.
            foreach (HeardDatabaseRecord record in HeardDatabase.LoadAll()
                                                                .OrderByDescending(item => item.LastHeard)
                                                                .ThenBy(item => item.Call)
                                                                .ToList())
            {
                AddRecordRow(record);
            }

            ApplySavedSort(sortedColumn, sortOrder);
            UpdateStatusLabel();
        }

        public void UpsertRecord(HeardDatabaseRecord record)
        {
            if (record == null || heardDatabaseGrid == null)
                return;

            // BeginInvoke queues this same call on the control's thread and returns at once, so
            // the grid is only touched from its own thread and the calling thread does not wait.
            if (InvokeRequired)
            {
                BeginInvoke(new Action<HeardDatabaseRecord>(UpsertRecord), record);
                return;
            }

            DataGridViewColumn sortedColumn = heardDatabaseGrid.SortedColumn;
            SortOrder sortOrder = sortedColumn == null ? SortOrder.None : heardDatabaseGrid.SortOrder;

            // Matching is by trimmed Call, ignoring case, so a record for "abc " updates an
            // existing "ABC" row instead of adding a duplicate.
            DataGridViewRow row = FindRowByCall(record.Call);
            if (row == null)
            {
                // A new row goes to the top, matching the newest-first order of a reload; if a
                // column sort is active, ApplySavedSort moves it to its sorted place.
                heardDatabaseGrid.Rows.Insert(0);
                row = heardDatabaseGrid.Rows[0];
            }

            ApplyRecordToRow(row, record);
            // Re-sorting after the values change is needed because an updated LastHeard or Count
            // may belong elsewhere under the active sort.
            ApplySavedSort(sortedColumn, sortOrder);
            UpdateStatusLabel();
        }

        private void BuildUi()
        {
            BackColor = Color.FromArgb(240, 240, 240);
            Dock = DockStyle.Fill;

            TableLayoutPanel layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(6, 4, 1, 4)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
            // The status row is fixed at 26 pixels and the grid row takes all remaining height.
            layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 26f));
            layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

            statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                Font = new Font("Segoe UI", 9f, FontStyle.Bold),
                ForeColor = Color.FromArgb(20, 45, 90),
                TextAlign = ContentAlignment.MiddleLeft
            };

            heardDatabaseGrid = CreateHeardDatabaseGrid();
            // Right-click selection must happen on mouse down, before the context menu opens and
            // reads the selection.
            heardDatabaseGrid.CellMouseDown += HeardDatabaseGrid_CellMouseDown;
            heardDatabaseGrid.Sorted += HeardDatabaseGrid_Sorted;
            // Adding and removing rows fire these events, so the station count stays current even
            // during a row-by-row reload.
            heardDatabaseGrid.RowsAdded += HeardDatabaseGrid_RowsChanged;
            heardDatabaseGrid.RowsRemoved += HeardDatabaseGrid_RowsChanged;

            heardContextMenu = CreateHeardContextMenu();
            heardDatabaseGrid.ContextMenuStrip = heardContextMenu;

            layout.Controls.Add(statusLabel, 0, 0);
            layout.Controls.Add(heardDatabaseGrid, 0, 1);

            Controls.Add(layout);
        }

        private DataGridView CreateHeardDatabaseGrid()
        {
            // ReadOnly plus disabled user add and delete means rows change only through this
            // class. FullRowSelect with MultiSelect lets copy and delete act on several whole
            // rows. Fill mode shares the width between columns in proportion to their FillWeight.
            DataGridView grid = new DataGridView
            {
                Dock = DockStyle.Fill,
                Margin = new Padding(0),
                BackgroundColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                GridColor = Color.FromArgb(220, 220, 220),
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                ColumnHeadersHeight = 24,
                EnableHeadersVisualStyles = false,
                Font = new Font("Segoe UI", 8.5f),
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
                ScrollBars = ScrollBars.Vertical
            };

            grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 242, 248);
            grid.ColumnHeadersDefaultCellStyle.Font = new Font("Segoe UI", 8.5f);
            // Header selection colours equal the normal header colours, so headers never appear
            // highlighted.
            grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = Color.FromArgb(238, 242, 248);
            grid.ColumnHeadersDefaultCellStyle.SelectionForeColor = Color.Black;
            grid.DefaultCellStyle.SelectionBackColor = SystemColors.Highlight;
            grid.DefaultCellStyle.SelectionForeColor = SystemColors.HighlightText;
            grid.RowTemplate.Height = 20;

            // Column Name is the key used by ApplyRecordToRow, GetRowValue and FindRowByCall, so a
            // rename must change every string lookup. Weights sum to 975, giving Call 95/975,
            // about 9.7% of the width, and Path 220/975, about 22.6%.
            AddTextColumn(grid, "Call", "Call", 95);
            AddTextColumn(grid, "LastHeard", "Last heard", 120);
            AddTextColumn(grid, "FirstHeard", "First heard", 120);
            AddTextColumn(grid, "Count", "Count", 70, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Type", "Type", 70, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Mode", "Mode", 90, DataGridViewContentAlignment.MiddleCenter);
            AddTextColumn(grid, "Via", "Via", 85);
            AddTextColumn(grid, "Destination", "Destination", 105);
            AddFillColumn(grid, "Path", "Path");

            return grid;
        }

        /// <summary>
        /// This overload defaults to left alignment.
        /// </summary>
        private void AddTextColumn(DataGridView grid, string name, string headerText, int fillWeight)
        {
            AddTextColumn(grid, name, headerText, fillWeight, DataGridViewContentAlignment.MiddleLeft);
        }

        private void AddTextColumn(DataGridView grid, string name, string headerText, int fillWeight, DataGridViewContentAlignment alignment)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = headerText,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = fillWeight,
                MinimumWidth = 40,
                SortMode = DataGridViewColumnSortMode.Automatic
            };

            // The header gets the same alignment as the cells, so each title sits over its values.
            column.DefaultCellStyle.Alignment = alignment;
            column.HeaderCell.Style.Alignment = alignment;
            grid.Columns.Add(column);
        }

        /// <summary>
        /// Path keeps the default cell alignment but gets the largest weight and a wider minimum
        /// than the other columns.
        /// </summary>
        private void AddFillColumn(DataGridView grid, string name, string headerText)
        {
            DataGridViewTextBoxColumn column = new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = headerText,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = 220,
                MinimumWidth = 80,
                SortMode = DataGridViewColumnSortMode.Automatic
            };

            grid.Columns.Add(column);
        }

        private ContextMenuStrip CreateHeardContextMenu()
        {
            ContextMenuStrip menu = new ContextMenuStrip();

            copyCallMenuItem = new ToolStripMenuItem("Copy Call");
            deleteEntryMenuItem = new ToolStripMenuItem("Delete Entry");
            clearDatabaseMenuItem = new ToolStripMenuItem("Clear Heard DB");

            copyCallMenuItem.Click += CopyCallMenuItem_Click;
            deleteEntryMenuItem.Click += DeleteEntryMenuItem_Click;
            clearDatabaseMenuItem.Click += ClearDatabaseMenuItem_Click;
            // Menu item states and texts are recomputed each time the menu opens, not when the
            // selection changes.
            menu.Opening += HeardContextMenu_Opening;

            menu.Items.Add(copyCallMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(deleteEntryMenuItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(clearDatabaseMenuItem);

            return menu;
        }

        /// <summary>
        /// Right-clicking an unselected row replaces the selection with that row. Right-clicking a
        /// row already in a multi-selection keeps the selection, so the menu acts on all of them.
        /// Header clicks arrive with RowIndex -1 and are ignored.
        /// </summary>
        private void HeardDatabaseGrid_CellMouseDown(object sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right)
                return;

            if (e.RowIndex < 0 || e.RowIndex >= heardDatabaseGrid.Rows.Count)
                return;

            DataGridViewRow row = heardDatabaseGrid.Rows[e.RowIndex];
            if (!row.Selected)
            {
                heardDatabaseGrid.ClearSelection();
                row.Selected = true;
            }

            if (e.ColumnIndex >= 0)
                heardDatabaseGrid.CurrentCell = row.Cells[e.ColumnIndex];
        }

        private void HeardDatabaseGrid_Sorted(object sender, EventArgs e)
        {
            UpdateStatusLabel();
        }

        private void HeardDatabaseGrid_RowsChanged(object sender, EventArgs e)
        {
            UpdateStatusLabel();
        }

        private void HeardContextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // GetSelectedRows falls back to the current row, so Copy and Delete stay enabled when
            // a row is current but none is selected.
            int selectedCount = GetSelectedRowsCount();
            bool hasSelection = selectedCount > 0;
            bool hasRecords = heardDatabaseGrid != null && heardDatabaseGrid.Rows.Count > 0;

            copyCallMenuItem.Enabled = hasSelection;
            deleteEntryMenuItem.Enabled = hasSelection;
            clearDatabaseMenuItem.Enabled = hasRecords;
            // Texts switch to plural only for two or more rows.
            deleteEntryMenuItem.Text = selectedCount > 1 ? "Delete Entries" : "Delete Entry";
            copyCallMenuItem.Text = selectedCount > 1 ? "Copy Calls" : "Copy Call";
        }

        private void CopyCallMenuItem_Click(object sender, EventArgs e)
        {
            string value = BuildSelectedRowsText("Call");
            // Clipboard.SetText throws on an empty string, so nothing is set when every selected
            // row has a blank Call.
            if (value.Length > 0)
                Clipboard.SetText(value);
        }

        private void DeleteEntryMenuItem_Click(object sender, EventArgs e)
        {
            DataGridViewRow[] rows = GetSelectedRows();
            if (rows.Length == 0)
                return;

            string question = rows.Length == 1 ? "Delete selected heard entry?" : "Delete selected heard entries?";
            // Button2 makes No the default, so pressing Enter does not delete.
            DialogResult result = MessageBox.Show(this, question, "WeltaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes)
                return;

            // The database is updated first with the trimmed, non-empty calls; a row whose Call is
            // blank is still removed from the grid below.
            HeardDatabase.DeleteCalls(rows.Select(row => GetRowValue(row, "Call"))
                                         .Where(value => value.Length > 0)
                                         .ToList());

            // rows is a copied array, so removing grid rows here does not alter the collection
            // being looped over.
            foreach (DataGridViewRow row in rows)
            {
                if (row.IsNewRow)
                    continue;

                // Contains guards against a row that is no longer in the grid.
                if (heardDatabaseGrid.Rows.Contains(row))
                    heardDatabaseGrid.Rows.Remove(row);
            }

            UpdateStatusLabel();
        }

        private void ClearDatabaseMenuItem_Click(object sender, EventArgs e)
        {
            // The menu item is already disabled on an empty grid; this check repeats that rule for
            // any other caller.
            if (heardDatabaseGrid.Rows.Count == 0)
                return;

            DialogResult result = MessageBox.Show(this, "Clear Heard DB?", "WeltaTec", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            if (result != DialogResult.Yes)
                return;

            // The store is cleared before the grid, so the grid is only emptied after the clear
            // call returns.
            HeardDatabase.Clear();
            heardDatabaseGrid.Rows.Clear();
            UpdateStatusLabel();
        }

        private void AddRecordRow(HeardDatabaseRecord record)
        {
            // Rows.Add returns the index of the new empty row, which is filled afterwards.
            int rowIndex = heardDatabaseGrid.Rows.Add();
            ApplyRecordToRow(heardDatabaseGrid.Rows[rowIndex], record);
        }

        private void ApplyRecordToRow(DataGridViewRow row, HeardDatabaseRecord record)
        {
            if (row == null || record == null)
                return;

            // Values are stored as the record's own objects, not as text, so a column sort
            // compares them by their own types.
            row.Cells["Call"].Value = record.Call;
            row.Cells["LastHeard"].Value = record.LastHeard;
            row.Cells["FirstHeard"].Value = record.FirstHeard;
            row.Cells["Count"].Value = record.Count;
            row.Cells["Type"].Value = record.Type;
            row.Cells["Mode"].Value = record.Mode;
            row.Cells["Via"].Value = record.Via;
            row.Cells["Destination"].Value = record.Destination;
            row.Cells["Path"].Value = record.Path;
        }

        private DataGridViewRow FindRowByCall(string callsign)
        {
            // A blank call never matches, so UpsertRecord inserts a new row for each such record.
            if (string.IsNullOrWhiteSpace(callsign))
                return null;

            foreach (DataGridViewRow row in heardDatabaseGrid.Rows)
            {
                if (row.IsNewRow)
                    continue;

                // Returns the first match; GetRowValue trims the cell and callsign.Trim trims the
                // input, so surrounding spaces on either side do not matter.
                if (string.Equals(GetRowValue(row, "Call"), callsign.Trim(), StringComparison.OrdinalIgnoreCase))
                    return row;
            }

            return null;
        }

        private void ApplySavedSort(DataGridViewColumn sortedColumn, SortOrder sortOrder)
        {
            // The column is looked up again by Name on the grid, and nothing happens when no sort
            // was active.
            if (sortedColumn == null || sortOrder == SortOrder.None || !heardDatabaseGrid.Columns.Contains(sortedColumn.Name))
                return;

            // Only Descending maps to descending; any other remaining order sorts ascending.
            ListSortDirection direction = sortOrder == SortOrder.Descending
                ? ListSortDirection.Descending
                : ListSortDirection.Ascending;

            heardDatabaseGrid.Sort(heardDatabaseGrid.Columns[sortedColumn.Name], direction);
        }

        private void UpdateStatusLabel()
        {
            if (statusLabel == null || heardDatabaseGrid == null)
                return;

            // With 12 rows the label reads "Heard database: heard.db | Stations: 12".
            statusLabel.Text = "Heard database: " + HeardDatabaseFileName + " | Stations: " + heardDatabaseGrid.Rows.Count;
        }

        private int GetSelectedRowsCount()
        {
            return GetSelectedRows().Length;
        }

        /// <summary>
        /// Selected rows win. Without them the current row is used unless it is the new-row
        /// placeholder, and otherwise the array is empty. The copy is a snapshot that stays valid
        /// while rows are removed.
        /// </summary>
        private DataGridViewRow[] GetSelectedRows()
        {
            if (heardDatabaseGrid == null)
                return new DataGridViewRow[0];

            if (heardDatabaseGrid.SelectedRows.Count > 0)
            {
                DataGridViewRow[] rows = new DataGridViewRow[heardDatabaseGrid.SelectedRows.Count];
                heardDatabaseGrid.SelectedRows.CopyTo(rows, 0);
                return rows;
            }

            if (heardDatabaseGrid.CurrentRow != null && !heardDatabaseGrid.CurrentRow.IsNewRow)
                return new DataGridViewRow[] { heardDatabaseGrid.CurrentRow };

            return new DataGridViewRow[0];
        }

        private string BuildSelectedRowsText(string columnName)
        {
            DataGridViewRow[] rows = GetSelectedRows();
            if (rows.Length == 0)
                return string.Empty;

            // Blank values are skipped, and a line break goes before each value after the first,
            // so there is no trailing newline. For calls "A", "" and "B" the result is "A", a line
            // break, then "B".
            System.Text.StringBuilder builder = new System.Text.StringBuilder();
            foreach (DataGridViewRow row in rows)
            {
                string value = GetRowValue(row, columnName);
                if (value.Length == 0)
                    continue;

                if (builder.Length > 0)
                    builder.AppendLine();

                builder.Append(value);
            }

            return builder.ToString();
        }

        private string GetRowValue(DataGridViewRow row, string columnName)
        {
            // Returns an empty string for a null row, an unknown column or a null cell, and
            // trimmed text otherwise; callers treat an empty string as "no value".
            if (row == null || heardDatabaseGrid == null || !heardDatabaseGrid.Columns.Contains(columnName))
                return string.Empty;

            object value = row.Cells[columnName].Value;
            return value == null ? string.Empty : value.ToString().Trim();
        }

        private string BuildRowText(DataGridViewRow row)
        {
            if (row == null)
                return string.Empty;

            return GetRowValue(row, "Call") + " | " +
                   GetRowValue(row, "LastHeard") + " | " +
                   GetRowValue(row, "FirstHeard") + " | " +
                   GetRowValue(row, "Count") + " | " +
                   GetRowValue(row, "Type") + " | " +
                   GetRowValue(row, "Mode") + " | " +
                   GetRowValue(row, "Via") + " | " +
                   GetRowValue(row, "Destination") + " | " +
                   GetRowValue(row, "Path");
        }
    }
}
