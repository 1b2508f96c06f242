/*
 * Builds the Nodes grid, the right-click menus for the packet monitor, message log, heard-stations
 * and nodes grids, and the dialogs for adding or editing a station. Each menu builder creates its
 * items once and wires their Click handlers to Form1 helpers. An Opening handler then recomputes
 * every item's Enabled state and caption from the current selection each time the menu appears.
 * StationGrid_CellMouseDown selects the right-clicked row first, so those handlers read the row
 * under the pointer. Node adds go through AddOrUpdateNodeStation, while edits write straight into
 * the selected row and then save settings.
 */
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Assigns the nodesGrid field as a side effect and returns the group box that hosts it.
        /// The nodes menu lambdas read nodesGrid from the field when they run, not when they are
        /// created.
        /// </summary>
        private Control BuildNodesArea()
        {
            var groupBox = CreateGroupBox("Nodes")!;

            nodesGrid = CreateGrid();
            nodesGrid.ColumnHeadersVisible = false;
            // Other code finds these cells by column name (Led, Call, Info), so renaming a column
            // breaks those lookups. Header text is empty because the headers are hidden.
            nodesGrid.Columns.Add("Led", "");
            nodesGrid.Columns.Add("Call", "");
            nodesGrid.Columns.Add("Info", "");
            nodesGrid.Columns.Add("LastHeardUtc", "");

            nodesGrid.Columns[0].Width = 25;
            nodesGrid.Columns[1].Width = 75;
            nodesGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            // LastHeardUtc stays in the row as data but is never shown; the edit dialog below
            // leaves it untouched.
            nodesGrid.Columns[3].Visible = false;
            nodesGrid.CellFormatting += NodesGrid_CellFormatting;
            // Right-click row selection has to happen here, on mouse down, because the context
            // menu's Opening handler reads the selected row.
            nodesGrid.CellMouseDown += StationGrid_CellMouseDown;
            nodesGrid.ContextMenuStrip = BuildNodesGridContextMenu();

            groupBox.Controls.Add(nodesGrid);
            return groupBox;
        }

        /// <summary>
        /// Context menu for the packet monitor grid. Connect and Add to Nodes act on the station
        /// from GetPacketMonitorRemoteStation, which is separate from the From and To copy items.
        /// </summary>
        private ContextMenuStrip BuildPacketMonitorContextMenu()
        {
            var menu = new ContextMenuStrip();
            var connectFromItem = new ToolStripMenuItem("Connect");
            var addFromToNodesItem = new ToolStripMenuItem("Add to Nodes");
            var copyFromItem = new ToolStripMenuItem("Copy FROM");
            var copyToItem = new ToolStripMenuItem("Copy TO");
            var copyLineItem = new ToolStripMenuItem("Copy full packet line");
            var clearItem = new ToolStripMenuItem("Clear Packet Monitor");

            connectFromItem.Click += (_, _) => ConnectToPacketMonitorRemoteStation();
            addFromToNodesItem.Click += (_, _) => AddPacketMonitorRemoteStationToNodes();
            copyFromItem.Click += (_, _) => CopyPacketFieldFromGrid(packetMonitorGrid, "From");
            copyToItem.Click += (_, _) => CopyPacketFieldFromGrid(packetMonitorGrid, "To");
            copyLineItem.Click += (_, _) => CopyFullPacketLineFromGrid(packetMonitorGrid);
            clearItem.Click += (_, _) => ClearPacketGridWithConfirmation(packetMonitorGrid, "Packet Monitor");

            // Runs on every open, so captions fall back to their plain defaults whenever a value
            // is missing. For example, a selected row with an empty To field disables Copy TO and
            // resets its text to "Copy TO".
            menu.Opening += (_, _) =>
            {
                // These helpers must return an empty string rather than null when nothing applies,
                // because .Length is read directly below.
                var fromText = GetPacketGridField(packetMonitorGrid, "From");
                var toText = GetPacketGridField(packetMonitorGrid, "To");
                var remoteStation = GetPacketMonitorRemoteStation();
                var hasFrom = fromText.Length > 0;
                var hasTo = toText.Length > 0;
                // The remote station drives both Connect and Add to Nodes, so the two are always
                // enabled or disabled together.
                var hasRemoteStation = remoteStation.Length > 0;
                var hasSelectedRow = GetSelectedGridRow(packetMonitorGrid) != null;

                connectFromItem.Enabled = hasRemoteStation;
                addFromToNodesItem.Enabled = hasRemoteStation;
                copyFromItem.Enabled = hasFrom;
                copyToItem.Enabled = hasTo;
                copyLineItem.Enabled = hasSelectedRow;
                // Clear is offered only for a grid that exists and holds rows; it does not depend
                // on any selection.
                clearItem.Enabled = packetMonitorGrid != null && packetMonitorGrid.Rows.Count > 0;

                connectFromItem.Text = hasRemoteStation ? $"Connect to {remoteStation}..." : "Connect";
                addFromToNodesItem.Text = hasRemoteStation ? $"Add {remoteStation} to Nodes" : "Add to Nodes";
                copyFromItem.Text = hasFrom ? $"Copy {fromText}" : "Copy FROM";
                copyToItem.Text = hasTo ? $"Copy {toText}" : "Copy TO";
            };

            menu.Items.Add(connectFromItem);
            menu.Items.Add(addFromToNodesItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(copyFromItem);
            menu.Items.Add(copyToItem);
            menu.Items.Add(copyLineItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(clearItem);
            return menu;
        }

        /// <summary>
        /// Same layout and enabling rules as the packet monitor menu. It differs only in the grid
        /// it reads (messageLogGrid) and the helpers that give and act on the remote station.
        /// </summary>
        private ContextMenuStrip BuildMessageLogContextMenu()
        {
            var menu = new ContextMenuStrip();
            var connectFromItem = new ToolStripMenuItem("Connect");
            var addFromToNodesItem = new ToolStripMenuItem("Add to Nodes");
            var copyFromItem = new ToolStripMenuItem("Copy FROM");
            var copyToItem = new ToolStripMenuItem("Copy TO");
            var copyLineItem = new ToolStripMenuItem("Copy full log line");
            var clearItem = new ToolStripMenuItem("Clear Message Log");

            connectFromItem.Click += (_, _) => ConnectToMessageLogRemoteStation();
            addFromToNodesItem.Click += (_, _) => AddMessageLogRemoteStationToNodes();
            copyFromItem.Click += (_, _) => CopyPacketFieldFromGrid(messageLogGrid, "From");
            copyToItem.Click += (_, _) => CopyPacketFieldFromGrid(messageLogGrid, "To");
            copyLineItem.Click += (_, _) => CopyFullPacketLineFromGrid(messageLogGrid);
            clearItem.Click += (_, _) => ClearPacketGridWithConfirmation(messageLogGrid, "Message Log");

            menu.Opening += (_, _) =>
            {
                var fromText = GetPacketGridField(messageLogGrid, "From");
                var toText = GetPacketGridField(messageLogGrid, "To");
                var remoteStation = GetMessageLogRemoteStation();
                var hasFrom = fromText.Length > 0;
                var hasTo = toText.Length > 0;
                var hasRemoteStation = remoteStation.Length > 0;
                var hasSelectedRow = GetSelectedGridRow(messageLogGrid) != null;

                connectFromItem.Enabled = hasRemoteStation;
                addFromToNodesItem.Enabled = hasRemoteStation;
                copyFromItem.Enabled = hasFrom;
                copyToItem.Enabled = hasTo;
                copyLineItem.Enabled = hasSelectedRow;
                clearItem.Enabled = messageLogGrid != null && messageLogGrid.Rows.Count > 0;

                connectFromItem.Text = hasRemoteStation ? $"Connect to {remoteStation}..." : "Connect";
                addFromToNodesItem.Text = hasRemoteStation ? $"Add {remoteStation} to Nodes" : "Add to Nodes";
                copyFromItem.Text = hasFrom ? $"Copy {fromText}" : "Copy FROM";
                copyToItem.Text = hasTo ? $"Copy {toText}" : "Copy TO";
            };

            menu.Items.Add(connectFromItem);
            menu.Items.Add(addFromToNodesItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(copyFromItem);
            menu.Items.Add(copyToItem);
            menu.Items.Add(copyLineItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(clearItem);
            return menu;
        }

        /// <summary>
        /// Heard-stations menu. A single selected callsign drives every item except Clear, which
        /// only needs the grid to contain rows.
        /// </summary>
        private ContextMenuStrip BuildHeardGridContextMenu()
        {
            var menu = new ContextMenuStrip();
            var addToNodesItem = new ToolStripMenuItem("Add to Nodes");
            var connectItem = new ToolStripMenuItem("Connect");
            var copyItem = new ToolStripMenuItem("Copy callsign");
            var removeItem = new ToolStripMenuItem("Remove");
            var clearItem = new ToolStripMenuItem("Clear Heard Stations");

            addToNodesItem.Click += (_, _) => AddSelectedHeardStationToNodes();
            connectItem.Click += (_, _) => ConnectToSelectedStationFromGrid(heardGrid);
            copyItem.Click += (_, _) => CopySelectedStationCallsignFromGrid(heardGrid);
            removeItem.Click += (_, _) => RemoveSelectedStationFromGrid(heardGrid);
            clearItem.Click += (_, _) => ClearPacketGridWithConfirmation(heardGrid, "Heard Stations");

            menu.Opening += (_, _) =>
            {
                // An empty string here means no usable selection. That one check disables all four
                // per-station items at once.
                var call = GetSelectedStationCallsignFromGrid(heardGrid);
                var hasSelection = call.Length > 0;
                addToNodesItem.Enabled = hasSelection;
                connectItem.Enabled = hasSelection;
                copyItem.Enabled = hasSelection;
                removeItem.Enabled = hasSelection;
                clearItem.Enabled = heardGrid != null && heardGrid.Rows.Count > 0;

                addToNodesItem.Text = hasSelection ? $"Add {call} to Nodes" : "Add to Nodes";
                connectItem.Text = hasSelection ? $"Connect to {call}..." : "Connect";
                copyItem.Text = hasSelection ? $"Copy {call}" : "Copy callsign";
                removeItem.Text = hasSelection ? $"Remove {call}" : "Remove";
            };

            menu.Items.Add(addToNodesItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(connectItem);
            menu.Items.Add(copyItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(removeItem);
            menu.Items.Add(clearItem);
            return menu;
        }

        /// <summary>
        /// Nodes menu. Add station is never disabled because it opens an input dialog, not the
        /// selected row. Save and Clear need at least one row, and the remaining items need a
        /// selected callsign.
        /// </summary>
        private ContextMenuStrip BuildNodesGridContextMenu()
        {
            var menu = new ContextMenuStrip();
            var addItem = new ToolStripMenuItem("Add station...");
            var editItem = new ToolStripMenuItem("Edit");
            var connectItem = new ToolStripMenuItem("Connect");
            var connectViaItem = new ToolStripMenuItem("Connect via");
            var copyItem = new ToolStripMenuItem("Copy callsign");
            var saveItem = new ToolStripMenuItem("Save Nodes...");
            var removeItem = new ToolStripMenuItem("Remove");
            var clearItem = new ToolStripMenuItem("Clear Nodes");

            addItem.Click += (_, _) => AddManualNodeStation();
            editItem.Click += (_, _) => EditSelectedNodeStation();
            connectItem.Click += (_, _) => ConnectToSelectedStationFromGrid(nodesGrid);
            connectViaItem.Click += (_, _) => OpenConnectDialogViaSelectedNode();
            copyItem.Click += (_, _) => CopySelectedStationCallsignFromGrid(nodesGrid);
            // The two strings passed to SaveGridToCsv are the save dialog title and the suggested
            // file name base.
            saveItem.Click += (_, _) => SaveGridToCsv(nodesGrid, "Save Nodes", "WeltaTec_Nodes");
            removeItem.Click += (_, _) => RemoveSelectedStationFromGrid(nodesGrid);
            clearItem.Click += (_, _) => ClearNodesGridWithConfirmation();

            menu.Opening += (_, _) =>
            {
                var call = GetSelectedStationCallsignFromGrid(nodesGrid);
                var hasSelection = call.Length > 0;
                editItem.Enabled = hasSelection;
                connectItem.Enabled = hasSelection;
                connectViaItem.Enabled = hasSelection;
                copyItem.Enabled = hasSelection;
                saveItem.Enabled = nodesGrid != null && nodesGrid.Rows.Count > 0;
                removeItem.Enabled = hasSelection;
                clearItem.Enabled = nodesGrid != null && nodesGrid.Rows.Count > 0;

                editItem.Text = hasSelection ? $"Edit {call}..." : "Edit";
                connectItem.Text = hasSelection ? $"Connect to {call}..." : "Connect";
                connectViaItem.Text = hasSelection ? $"Connect via {call}..." : "Connect via";
                copyItem.Text = hasSelection ? $"Copy {call}" : "Copy callsign";
                removeItem.Text = hasSelection ? $"Remove {call}" : "Remove";
            };

            menu.Items.Add(addItem);
            menu.Items.Add(editItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(connectItem);
            menu.Items.Add(connectViaItem);
            menu.Items.Add(copyItem);
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(saveItem);
            menu.Items.Add(removeItem);
            menu.Items.Add(clearItem);
            return menu;
        }

        /// <summary>
        /// Makes a right-click select the row under the pointer before the context menu opens. Left
        /// clicks and header clicks (RowIndex -1) are ignored.
        /// </summary>
        private void StationGrid_CellMouseDown(object? sender, DataGridViewCellMouseEventArgs e)
        {
            if (e.Button != MouseButtons.Right || e.RowIndex < 0)
            {
                return;
            }

            if (sender is not DataGridView grid)
            {
                return;
            }

            // Clearing first leaves exactly one selected row, so GetSelectedGridRow returns the
            // clicked row and not an earlier multi-selection.
            grid.ClearSelection();
            grid.Rows[e.RowIndex].Selected = true;
            // A click on the row header gives ColumnIndex -1, so the current cell falls back to
            // column 0. The bounds check guards a grid with no columns.
            var columnIndex = e.ColumnIndex >= 0 ? e.ColumnIndex : 0;
            if (columnIndex < grid.Columns.Count)
            {
                grid.CurrentCell = grid.Rows[e.RowIndex].Cells[columnIndex];
            }
        }

        /// <summary>
        /// Copies the selected heard station into Nodes. Its callsign is normalized, and its info
        /// is prefixed to show where it came from.
        /// </summary>
        private void AddSelectedHeardStationToNodes()
        {
            var row = GetSelectedGridRow(heardGrid);
            if (row == null)
            {
                return;
            }

            // Reads heardGrid cells by the names "Callsign" and "Info". A null cell value becomes
            // an empty string, so the normalize and whitespace checks below always receive a
            // string.
            var callsign = row.Cells["Callsign"].Value?.ToString() ?? string.Empty;
            var info = row.Cells["Info"].Value?.ToString() ?? string.Empty;
            callsign = NormalizeCallsign(callsign);
            // A callsign that normalizes to nothing is dropped without a message.
            if (callsign.Length == 0)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(info))
            {
                info = "Added from Heard Stations";
            }
            else
            {
                // Example: info " 5 frames " becomes "From Heard - 5 frames". Blank info gets the
                // fixed "Added from Heard Stations" text instead.
                info = "From Heard - " + info.Trim();
            }

            AddOrUpdateNodeStation(callsign, info);
        }

        /// <summary>
        /// Adds a heard station from user input. The second argument is the current UTC time
        /// formatted as "HH:mm:ss" (for example 14:03:09), not a full date.
        /// </summary>
        private void AddManualHeardStation()
        {
            if (!ShowStationInputDialog("Add heard station", "Info / Notes:", out var callsign, out var info))
            {
                return;
            }

            // Empty notes are replaced so the Info column never holds a blank value for a manual
            // entry.
            if (info.Length == 0)
            {
                info = "Manual entry";
            }

            AddOrUpdateHeardStation(callsign, DateTime.UtcNow.ToString("HH:mm:ss"), info);
        }

        /// <summary>
        /// Edits the selected node in place. The new callsign and info are written straight into
        /// the same row rather than through AddOrUpdateNodeStation, and other rows are not looked
        /// up.
        /// </summary>
        private void EditSelectedNodeStation()
        {
            var row = GetSelectedGridRow(nodesGrid);
            if (row == null)
            {
                return;
            }

            var existingCallsign = row.Cells["Call"].Value?.ToString() ?? string.Empty;
            var existingInfo = row.Cells["Info"].Value?.ToString() ?? string.Empty;
            // The current cell values seed the dialog. Cancel returns before any cell changes, so
            // the row keeps its old values.
            if (!ShowStationEditDialog("Edit node station", "Info:", existingCallsign, existingInfo, out var callsign, out var info))
            {
                return;
            }

            if (info.Length == 0)
            {
                info = "Manual entry";
            }

            // Sets the Led cell to the filled dot on every saved edit, whatever value it held
            // before.
            row.Cells["Led"].Value = "●";
            row.Cells["Call"].Value = callsign;
            row.Cells["Info"].Value = info;
            // Both settings writers are called after the cells change, so the edited row is
            // persisted right away.
            SaveApplicationSettings();
            SaveGpsSettings();
        }

        /// <summary>
        /// Manual node add. Blank info becomes "Manual entry", and AddOrUpdateNodeStation decides
        /// whether the callsign updates an existing row or adds a new one.
        /// </summary>
        private void AddManualNodeStation()
        {
            if (!ShowStationInputDialog("Add node station", "Info:", out var callsign, out var info))
            {
                return;
            }

            if (info.Length == 0)
            {
                info = "Manual entry";
            }

            AddOrUpdateNodeStation(callsign, info);
        }

        /// <summary>
        /// Modal dialog that edits a callsign and an info text. It returns true only when the user
        /// presses OK and the callsign still normalizes to a non-empty value; the outputs hold the
        /// normalized callsign and trimmed info.
        /// </summary>
        private bool ShowStationEditDialog(
            string title,
            string infoLabelText,
            string initialCallsign,
            string initialInfo,
            out string callsign,
            out string info)
        {
            // Out parameters must be set on every path, including Cancel, so they start empty.
            // Callers only read them after a true result.
            callsign = string.Empty;
            info = string.Empty;

            // The using declaration disposes the dialog, with its controls, when the method
            // returns, after the values have been read.
            using var dialog = new Form
            {
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = false,
                ClientSize = new Size(360, 150)
            };

            var callsignLabel = new Label { Text = "Callsign:", AutoSize = true, Location = new Point(12, 17) };
            // Upper casing only changes what is typed. The initial text is normalized separately
            // so a pre-filled callsign matches what OK would save.
            var callsignTextBox = new TextBox
            {
                Location = new Point(105, 13),
                Width = 235,
                CharacterCasing = CharacterCasing.Upper,
                Text = NormalizeCallsign(initialCallsign)
            };

            var infoLabel = new Label { Text = infoLabelText, AutoSize = true, Location = new Point(12, 52) };
            var infoTextBox = new TextBox
            {
                Location = new Point(105, 48),
                Width = 235,
                Text = initialInfo?.Trim() ?? string.Empty
            };

            var okButton = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(184, 105),
                Width = 75,
                Enabled = NormalizeCallsign(callsignTextBox.Text).Length > 0
            };

            var cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Location = new Point(265, 105),
                Width = 75
            };

            // Re-checks the callsign on every keystroke. Example: typing only spaces leaves OK
            // disabled if NormalizeCallsign strips them to empty.
            callsignTextBox.TextChanged += (_, _) => okButton.Enabled = NormalizeCallsign(callsignTextBox.Text).Length > 0;

            dialog.Controls.Add(callsignLabel);
            dialog.Controls.Add(callsignTextBox);
            dialog.Controls.Add(infoLabel);
            dialog.Controls.Add(infoTextBox);
            dialog.Controls.Add(okButton);
            dialog.Controls.Add(cancelButton);
            // AcceptButton and CancelButton map Enter and Escape to these buttons, and their
            // DialogResult values close the dialog.
            dialog.AcceptButton = okButton;
            dialog.CancelButton = cancelButton;

            // Shown modally with Form1 as owner, so StartPosition.CenterParent centres it over the
            // main window.
            if (dialog.ShowDialog(this) != DialogResult.OK)
            {
                return false;
            }

            callsign = NormalizeCallsign(callsignTextBox.Text);
            info = infoTextBox.Text.Trim();
            // Normalizes again and checks the length, so an empty callsign yields false even
            // though the dialog closed with OK.
            return callsign.Length > 0;
        }
    }
}
