/*
 * Keeps the packet monitor, message log, heard list and known-nodes grids up to date with new
 * traffic, and drives the status bar, TNC status panel and toolbar icons. Each decoded frame
 * enters through AddPacketMonitorRow, which passes it to diagnostics, the heard list and database,
 * the nodes grid and the frame counters. Only the monitor grid insert waits while the monitor is
 * paused. New rows go in at index 0 and the oldest rows are trimmed from the bottom. A grid
 * follows the newest row only when it was already scrolled to the top. A one-second WinForms timer
 * refreshes the labels and runs the periodic beacon checks.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Net.NetworkInformation;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using WinFormsTimer = System.Windows.Forms.Timer;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Replaces the contents of all four grids with fixed sample rows and then selects the
        /// first row of each. Each inner array is passed to Rows.Add by position, so its values
        /// must stay in the grid's column order.
        /// </summary>
        private void FillDemoData()
        {
            heardGrid.Rows.Clear();
            packetMonitorGrid.Rows.Clear();
            messageLogGrid.Rows.Clear();
            nodesGrid.Rows.Clear();

            string[,] heard =
            {
                { "HA7NODE", "18:42:55", "Central Europe Node" },
                { "HA8ABC", "18:42:13", "Budapest" },
                { "OE1KBC", "18:42:01", "Vienna" },
                { "SP9YFF", "18:42:05", "Krakow" },
                { "DL3YAP-7", "18:42:03", "APRS iGate" },
                { "N6TOW-10", "18:43:30", "California" },
                { "G4POP", "18:43:32", "IO91ns" },
                { "OK0EU", "18:44:01", "OK0EU Node" },
                { "DL0BBS", "18:44:18", "Munich BBS" },
                { "SP9PWR", "18:44:33", "Polish Power Node" },
                { "HA5KDR", "18:44:49", "Dunaújváros" },
                { "HG8LXL", "18:45:03", "Szeged relay" },
                { "S57PKT", "18:45:16", "Slovenia node" },
                { "9A1ZAG", "18:45:28", "Zagreb packet" },
                { "OM3KII", "18:45:42", "Bratislava" },
                { "YO5PBG", "18:45:57", "Cluj BBS" },
                { "I3XTY", "18:46:09", "North Italy" },
                { "HA3BBS", "18:46:22", "Pannon BBS" },
                { "OE3XSR", "18:46:41", "Lower Austria" },
                { "DL1PKT-7", "18:46:58", "Mailbox gateway" }
            };

            // GetLength(0) is the number of rows in the two-dimensional array, and each row is
            // added with its three columns in order.
            for (int i = 0; i < heard.GetLength(0); i++)
                heardGrid.Rows.Add(heard[i, 0], heard[i, 1], heard[i, 2]);

            string[,] frames =
            {
                { "18:41:58", "HA8ABC", "CQ", "", "BEACON", "144.800" },
                { "18:41:59", "HA7NODE", "CQ", "", "BEACON", "144.390" },
                { "18:42:01", "OE1KBC", "APZ100", "", "UI", "PID: F0" },
                { "18:42:03", "DL3YAP-7", "CQ", "", "BEACON", "144.575" },
                { "18:42:05", "SP9YFF", "CQ", "", "BEACON", "144.775" },
                { "18:42:07", "HA8ABC", "KN4CRD", "WIDE1-1", "UI", "> Connect" },
                { "18:42:07", "HA8ABC", "KN4CRD", "WIDE1-1", "UI", "Connect" },
                { "18:42:08", "HA7NODE", "HA8ABC", "WIDE1-1", "UA", "RR" },
                { "18:42:11", "HA8ABC", "HA7NODE", "WIDE1-1", "SABM", "I" },
                { "18:42:11", "HA7NODE", "HA8ABC", "WIDE1-1", "UA", "I" },
                { "18:42:13", "HA8ABC", "HA7NODE", "WIDE1-1", "UI", "PID: F0" },
                { "18:42:25", "KN4CRD", "HA7NODE", "WIDE2-1", "UI", "Hello!" },
                { "18:42:55", "HA7NODE", "KN4CRD", "WIDE2-1", "UI", "2 bulletins" },
                { "18:43:12", "HA7NODE", "KN4CRD", "WIDE2-1", "DISC", "Disconnected" },
                { "18:43:30", "N6TOW-10", "CQ", "", "BEACON", "144.670" },
                { "18:43:32", "G4POP", "CQ", "", "BEACON", "144.825" },
                { "18:43:44", "HA5KDR", "CQ", "", "BEACON", "Node active" },
                { "18:43:59", "HG8LXL", "APRS", "WIDE1-1", "UI", "Position report" },
                { "18:44:12", "S57PKT", "HA7NODE", "WIDE2-1", "SABM", "Connect request" },
                { "18:44:13", "HA7NODE", "S57PKT", "WIDE2-1", "UA", "Connected" },
                { "18:44:18", "S57PKT", "HA7NODE", "WIDE2-1", "I", "L" },
                { "18:44:21", "HA7NODE", "S57PKT", "WIDE2-1", "I", "Node list follows" },
                { "18:44:33", "9A1ZAG", "CQ", "", "BEACON", "Zagreb gateway" },
                { "18:44:40", "OM3KII", "CQ", "", "BEACON", "JN88" },
                { "18:44:51", "YO5PBG", "HA3BBS", "WIDE1-1", "UI", "Mailbox check" },
                { "18:45:02", "I3XTY", "CQ", "", "BEACON", "North Italy packet" },
                { "18:45:16", "HA3BBS", "KN4CRD", "WIDE2-1", "UI", "Bulletin update" },
                { "18:45:29", "OE3XSR", "CQ", "", "BEACON", "Link test" },
                { "18:45:41", "DL1PKT-7", "HA7NODE", "WIDE2-1", "I", "Forwarding start" },
                { "18:45:56", "HA7NODE", "DL1PKT-7", "WIDE2-1", "RR", "Receive ready" },
                { "18:46:10", "HA8ABC", "HA7NODE", "WIDE1-1", "DISC", "Link closed" },
                { "18:46:22", "HA7NODE", "HA8ABC", "WIDE1-1", "UA", "Disconnect ack" }
            };

            // The six values of a frame row map by position to the monitor columns: time, from,
            // to, via, type and info.
            for (int i = 0; i < frames.GetLength(0); i++)
                packetMonitorGrid.Rows.Add(frames[i, 0], frames[i, 1], frames[i, 2], frames[i, 3], frames[i, 4], frames[i, 5]);

            string[,] messages =
            {
                { "18:41:58", "RX", "HA8ABC", "CQ", "BEACON", "", "144.800 MHz" },
                { "18:42:07", "RX", "HA8ABC", "KN4CRD", "WIDE1-1", "UI", "Connect" },
                { "18:42:25", "TX", "KN4CRD", "HA7NODE", "WIDE2-1", "UI", "Hello!" },
                { "18:42:29", "RX", "HA7NODE", "KN4CRD", "WIDE2-1", "UI", "You are welcome. Good signal." },
                { "18:42:55", "TX", "KN4CRD", "HA7NODE", "WIDE2-1", "UI", "B" },
                { "18:43:12", "RX", "HA7NODE", "KN4CRD", "WIDE2-1", "DISC", "Disconnected" },
                { "18:43:44", "RX", "HA5KDR", "CQ", "BEACON", "", "Dunaújváros node active" },
                { "18:44:13", "RX", "S57PKT", "HA7NODE", "WIDE2-1", "SABM", "Connect request" },
                { "18:44:21", "RX", "HA7NODE", "S57PKT", "WIDE2-1", "I", "Node list follows" },
                { "18:45:16", "RX", "HA3BBS", "KN4CRD", "WIDE2-1", "UI", "Bulletin update" },
                { "18:45:41", "RX", "DL1PKT-7", "HA7NODE", "WIDE2-1", "I", "Forwarding start" },
                { "18:46:10", "TX", "HA8ABC", "HA7NODE", "WIDE1-1", "DISC", "Link closed" }
            };

            // The seven values of a message row map by position to the log columns: time,
            // direction, from, to, via, type and message.
            for (int i = 0; i < messages.GetLength(0); i++)
                messageLogGrid.Rows.Add(messages[i, 0], messages[i, 1], messages[i, 2], messages[i, 3], messages[i, 4], messages[i, 5], messages[i, 6]);

            string[,] nodes =
            {
                { "●", "HA7NODE", "Central Europe Node" },
                { "●", "HA1BBS", "Budapest BBS" },
                { "●", "OE1XPK", "Vienna Packet BBS" },
                { "●", "OK0EU", "OK0EU Node" },
                { "●", "DL0BBS", "Munich BBS" },
                { "●", "HA3BBS", "Pannon BBS" },
                { "●", "S57PKT", "Slovenia node" },
                { "●", "9A1ZAG", "Zagreb packet" },
                { "●", "OE3XSR", "Lower Austria" },
                { "●", "DL1PKT", "German link node" }
            };

            for (int i = 0; i < nodes.GetLength(0); i++)
                nodesGrid.Rows.Add(nodes[i, 0], nodes[i, 1], nodes[i, 2]);

            // Selection is set only after every grid has been filled, because selecting the first
            // row of an empty grid does nothing.
            SelectFirstRows();
        }

        /// <summary>
        /// Turns a tab caption into a terminal lookup key. The main terminal tab always maps to its
        /// canonical name whatever its case, so " main " and "MAIN" give the same key as the
        /// constant. Any other caption is trimmed and upper-cased, so " x1abc " becomes "X1ABC".
        /// </summary>
        private string NormalizeTerminalKey(string tabText)
        {
            // A null, empty or blank caption falls back to the main terminal key rather than to an
            // empty key.
            if (string.IsNullOrWhiteSpace(tabText)) return MainTerminalTabName;
            string trimmed = tabText.Trim();
            if (string.Equals(trimmed, MainTerminalTabName, StringComparison.OrdinalIgnoreCase)) return MainTerminalTabName;
            return trimmed.ToUpperInvariant();
        }

        /// <summary>
        /// Adds one row to the top of the message log, but only if ShouldShowInMessageLog accepts
        /// it. Filtered rows are not recorded in diagnostics either. The timestamp is the current
        /// UTC time, not the time of the frame.
        /// </summary>
        private void AddMessageLogRow(string direction, string from, string to, string via, string type, string message)
        {
            if (messageLogGrid == null) return;
            if (!ShouldShowInMessageLog(direction, from, to, type)) return;
            DiagnosticRecordMessageLog(direction, from, to, via, type, message);
            // This has to be read before the insert, because inserting at index 0 moves the rows
            // under the view. An empty grid gives -1, which also counts as being at the top.
            bool followLatest = GetFirstDisplayedRowIndex(messageLogGrid) <= 0;
            messageLogGrid.Rows.Insert(0, DateTime.UtcNow.ToString("HH:mm:ss"), direction, from, to, via, type, message);
            // The oldest rows sit at the bottom, so trimming there keeps the newest
            // MaximumMessageLogRows entries.
            TrimGridRows(messageLogGrid, MaximumMessageLogRows);
            if (followLatest) SetFirstDisplayedRow(messageLogGrid, 0);
        }


        /// <summary>
        /// Decides whether a frame belongs in the message log. Callsigns are compared without their
        /// SSID, so a frame to "X1ABC-7" matches a local call of "X1ABC".
        /// </summary>
        private bool ShouldShowInMessageLog(string direction, string from, string to, string type)
        {
            string localCall = NormalizeBaseCallsign(GetLocalCallsign());
            string fromCall = NormalizeBaseCallsign(from);
            string toCall = NormalizeBaseCallsign(to);
            // Direction is trimmed and upper-cased, so " tx " counts as transmitted.
            string normalizedDirection = string.IsNullOrWhiteSpace(direction) ? string.Empty : direction.Trim().ToUpperInvariant();

            // With no usable local callsign nothing can be matched to this station, so only our
            // own transmissions are shown.
            if (localCall.Length == 0 || localCall == "NOCALL") return normalizedDirection == "TX";

            if (normalizedDirection == "TX") return true;
            if (toCall == localCall) return true;
            if (fromCall == localCall) return true;

            return false;
        }

        /// <summary>
        /// Returns the callsign without its SSID suffix. For example "X1ABC-7" gives "X1ABC" and
        /// "X1ABC" is returned unchanged.
        /// </summary>
        private string NormalizeBaseCallsign(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0) return string.Empty;
            int dash = normalized.IndexOf('-');
            // The test is dash > 0 rather than >= 0, so a value that begins with a dash is kept
            // whole instead of becoming empty.
            if (dash > 0) normalized = normalized.Substring(0, dash);
            return normalized;
        }

        /// <summary>
        /// Single entry point for a decoded frame. The heard, nodes, APRS-attention and diagnostic
        /// updates happen before the pause check, so these views stay current while the monitor is
        /// paused. Only the monitor row itself is held back.
        /// </summary>
        private void AddPacketMonitorRow(string time, string from, string to, string via, string type, string info)
        {
            if (packetMonitorGrid == null) return;
            string[] row = { time, from, to, via, type, info };
            DiagnosticRecordPacket(time, from, to, via, type, info);
            NotifyAprsIncomingMessageAttentionFromPacketMonitor(time, from, to, via, type, info);
            UpdateHeardFromPacket(time, from, to, via, type, info);
            UpdateNodesFromPacket(from, to, via, type, info);
            if (packetMonitorPaused)
            {
                // Held rows are replayed in arrival order by FlushPausedPacketMonitorRows. This
                // list has no size limit, and the grid trim is applied only when the rows are
                // flushed.
                pausedPacketMonitorRows.Add(row);
                // Frame counters are updated in both branches, so RX and TX totals keep counting
                // during a pause.
                UpdateFrameCounters(from, to, type);
                return;
            }

            AddPacketMonitorRowToGrid(row);
            UpdateFrameCounters(from, to, type);
        }

        /// <summary>
        /// Records the sending station in the heard grid and the heard database. Frames from our
        /// own callsign, with any SSID, are skipped.
        /// </summary>
        private void UpdateHeardFromPacket(string time, string from, string to, string via, string type, string info)
        {
            string station = NormalizeCallsign(from);
            if (station.Length == 0) return;
            if (string.Equals(NormalizeBaseCallsign(station), NormalizeBaseCallsign(GetLocalCallsign()), StringComparison.OrdinalIgnoreCase)) return;

            string note = BuildHeardNote(to, via, type, info);

            // The grid may not exist yet, but the database is still updated, so the history is
            // kept in either case.
            if (heardGrid != null)
            {
                AddOrUpdateHeardStation(station, time, note);
            }

            HeardDatabaseRecord heardRecord = HeardDatabase.UpsertFromPacket(station, to, via, type, info);
            // The record returned by the upsert is pushed to the main heard view, which ignores it
            // when it is hidden.
            UpdateHeardMainViewFromDatabaseRecord(heardRecord);
        }

        /// <summary>
        /// A hidden main view is skipped. It is expected to load its records from the database when
        /// it is shown again.
        /// </summary>
        private void UpdateHeardMainViewFromDatabaseRecord(HeardDatabaseRecord heardRecord)
        {
            if (heardRecord == null) return;
            if (heardMainView == null || !heardMainView.Visible) return;
            heardMainView.UpsertRecord(heardRecord);
        }


        /// <summary>
        /// Keeps the known-nodes grid current. A station that is already listed gets its last-heard
        /// time refreshed by any frame. A new station is added only when the frame looks like node
        /// traffic.
        /// </summary>
        private void UpdateNodesFromPacket(string from, string to, string via, string type, string info)
        {
            if (nodesGrid == null) return;

            string station = NormalizeCallsign(from);
            if (station.Length == 0) return;
            if (string.Equals(NormalizeBaseCallsign(station), NormalizeBaseCallsign(GetLocalCallsign()), StringComparison.OrdinalIgnoreCase)) return;

            DataGridViewRow existing = FindNodeRow(station);
            bool nodeLikeTraffic = LooksLikeNodeTraffic(station, to, via, type, info);

            if (existing != null)
            {
                string existingInfo = existing.Cells["Info"].Value == null ? string.Empty : existing.Cells["Info"].Value.ToString();
                // Plain traffic from a known node keeps the existing note, and node-like traffic
                // replaces the note with a fresh one.
                string mergedInfo = nodeLikeTraffic
                    ? BuildNodeNote(to, via, type, info)
                    : existingInfo;

                AddOrUpdateNodeStation(station, mergedInfo, DateTime.UtcNow, true);
                return;
            }

            // A station that is not listed and sends no node-like traffic is ignored, so ordinary
            // stations stay out of the nodes grid.
            if (!nodeLikeTraffic) return;

            string note = BuildNodeNote(to, via, type, info);
            AddOrUpdateNodeStation(station, note, DateTime.UtcNow, true);
        }

        /// <summary>
        /// Keyword heuristic. All fields are joined and upper-cased, then searched for substrings,
        /// so a match can come from any field. For example, info "Link closed" contains LINK and
        /// returns true, and a callsign containing "NODE" matches too. Null fields count as empty.
        /// </summary>
        private bool LooksLikeNodeTraffic(string from, string to, string via, string type, string info)
        {
            string haystack = ((from ?? string.Empty) + " " + (to ?? string.Empty) + " " + (via ?? string.Empty) + " " + (type ?? string.Empty) + " " + (info ?? string.Empty)).ToUpperInvariant();
            return haystack.Contains("NODE") ||
                   haystack.Contains("BBS") ||
                   haystack.Contains("DIGI") ||
                   haystack.Contains("GATE") ||
                   haystack.Contains("RELAY") ||
                   haystack.Contains("MAILBOX") ||
                   haystack.Contains("FORWARD") ||
                   haystack.Contains("BULLETIN") ||
                   haystack.Contains("LINK");
        }

        /// <summary>
        /// Builds a note such as "UI to X1ABC via WIDE1-1 - Hello" from a type "ui", to "X1ABC",
        /// via "WIDE1-1" and info " Hello ". A blank type becomes "?", and each empty part is left
        /// out together with its joining word.
        /// </summary>
        private string BuildNodeNote(string to, string via, string type, string info)
        {
            string headerType = string.IsNullOrWhiteSpace(type) ? "?" : type.Trim().ToUpperInvariant();
            string normalizedTo = NormalizeCallsign(to);
            string normalizedVia = NormalizeViaPath(via);

            string note = headerType;
            if (normalizedTo.Length > 0) note += " to " + normalizedTo;
            if (normalizedVia.Length > 0) note += " via " + normalizedVia;
            if (!string.IsNullOrWhiteSpace(info)) note += " - " + info.Trim();
            return note;
        }

        /// <summary>
        /// Moves a node row to the top by removing it and inserting a copy of its values. An Index
        /// of 0 means the row is already first, and -1 means it is not in the grid, so both return
        /// early.
        /// </summary>
        private void MoveNodeRowToTop(DataGridViewRow row)
        {
            if (nodesGrid == null || row == null || row.Index <= 0) return;

            // Moving a Known Nodes row to the top must preserve its Last Heard value.
            object led = row.Cells["Led"].Value;
            object call = row.Cells["Call"].Value;
            object info = row.Cells["Info"].Value;
            // When the grid has no LastHeardUtc column this is null. The insert below still passes
            // four values, in the order Led, Call, Info, LastHeardUtc.
            object last = nodesGrid.Columns.Contains("LastHeardUtc") ? row.Cells["LastHeardUtc"].Value : null;

            // The cell values are read before the remove, because a removed row no longer belongs
            // to the grid.
            nodesGrid.Rows.Remove(row);
            nodesGrid.Rows.Insert(0, led, call, info, last);
        }

        /// <summary>
        /// Gives the same note text as BuildNodeNote, for example "SABM to X1ABC - Connect request"
        /// when via is empty.
        /// </summary>
        private string BuildHeardNote(string to, string via, string type, string info)
        {
            string headerType = string.IsNullOrWhiteSpace(type) ? "?" : type.Trim().ToUpperInvariant();
            string normalizedTo = NormalizeCallsign(to);
            string normalizedVia = NormalizeViaPath(via);

            string note = headerType;
            if (normalizedTo.Length > 0) note += " to " + normalizedTo;
            if (normalizedVia.Length > 0) note += " via " + normalizedVia;
            if (!string.IsNullOrWhiteSpace(info)) note += " - " + info.Trim();
            return note;
        }

        /// <summary>
        /// Same remove-and-reinsert move as MoveNodeRowToTop for the heard grid. The values are
        /// inserted by position as Callsign, Last, Info.
        /// </summary>
        private void MoveHeardRowToTop(DataGridViewRow row)
        {
            if (heardGrid == null || row == null || row.Index <= 0) return;

            object call = row.Cells["Callsign"].Value;
            object last = row.Cells["Last"].Value;
            object info = row.Cells["Info"].Value;

            heardGrid.Rows.Remove(row);
            heardGrid.Rows.Insert(0, call, last, info);
        }

        /// <summary>
        /// Removes rows from the bottom until at most maximumRows remain. Since new rows go in at
        /// index 0, the bottom rows are the oldest. A limit of 0 or less disables trimming.
        /// </summary>
        private void TrimGridRows(DataGridView grid, int maximumRows)
        {
            if (grid == null || maximumRows <= 0) return;

            while (grid.Rows.Count > maximumRows)
                grid.Rows.RemoveAt(grid.Rows.Count - 1);
        }

        /// <summary>
        /// Inserts one monitor row at the top. The view follows the new row only when auto-scroll
        /// is on and the grid was already at the top, so a user who has scrolled down keeps their
        /// place.
        /// </summary>
        private void AddPacketMonitorRowToGrid(string[] rowValues)
        {
            if (packetMonitorGrid == null || rowValues == null) return;

            int firstDisplayedBefore = GetFirstDisplayedRowIndex(packetMonitorGrid);
            bool shouldFollowLatestPacket = packetMonitorAutoScrollEnabled && firstDisplayedBefore <= 0;

            // This Insert overload takes the array as the cell values in column order.
            packetMonitorGrid.Rows.Insert(0, rowValues);
            TrimGridRows(packetMonitorGrid, MaximumPacketMonitorRows);

            if (shouldFollowLatestPacket) SetFirstDisplayedRow(packetMonitorGrid, 0);
        }

        /// <summary>
        /// Replays rows held during a pause. Each one is inserted at index 0 in arrival order, so
        /// the newest ends up on top, exactly as if it had arrived live. The row limit is applied
        /// after each insert.
        /// </summary>
        private void FlushPausedPacketMonitorRows()
        {
            if (pausedPacketMonitorRows.Count == 0) return;

            foreach (string[] rowValues in pausedPacketMonitorRows)
                AddPacketMonitorRowToGrid(rowValues);

            // The list is cleared only after every held row has been inserted.
            pausedPacketMonitorRows.Clear();
            if (packetMonitorAutoScrollEnabled) SelectFirstGridRow(packetMonitorGrid);
        }

        /// <summary>
        /// Exports every column of a grid, hidden ones included, as semicolon-separated text. The
        /// header texts form the first line, and each value is escaped with EscapeCsvValue. A null
        /// grid gives an empty string.
        /// </summary>
        private string BuildGridCsv(DataGridView grid)
        {
            if (grid == null) return string.Empty;

            StringBuilder sb = new StringBuilder();
            for (int i = 0; i < grid.Columns.Count; i++)
            {
                if (i > 0) sb.Append(';');
                sb.Append(EscapeCsvValue(grid.Columns[i].HeaderText));
            }
            sb.AppendLine();

            foreach (DataGridViewRow row in grid.Rows)
            {
                // Skips the blank placeholder row that a grid shows when users are allowed to add
                // rows.
                if (row.IsNewRow) continue;
                for (int i = 0; i < grid.Columns.Count; i++)
                {
                    if (i > 0) sb.Append(';');
                    object value = row.Cells[i].Value;
                    sb.Append(EscapeCsvValue(value == null ? string.Empty : value.ToString()));
                }
                sb.AppendLine();
            }

            return sb.ToString();
        }

        /// <summary>
        /// Quotes a value only when it contains the separator, a quote or a line break, and doubles
        /// any quotes inside. For example a"b becomes "a""b". Commas are left alone because the
        /// separator is a semicolon.
        /// </summary>
        private string EscapeCsvValue(string value)
        {
            if (value == null) return string.Empty;
            if (value.Contains(";") || value.Contains("\"") || value.Contains("\r") || value.Contains("\n"))
                return "\"" + value.Replace("\"", "\"\"") + "\"";
            return value;
        }

        /// <summary>
        /// Counts a frame as TX when its sender matches the local callsign and as RX otherwise. The
        /// comparison uses the full callsign, so a frame from our own call with a different SSID
        /// counts as RX.
        /// </summary>
        private void UpdateFrameCounters(string from, string to, string type)
        {
            if (string.Equals(NormalizeCallsign(from), GetLocalCallsign(), StringComparison.OrdinalIgnoreCase))
                txFrameCount++;
            else
                rxFrameCount++;

            // Remembers the last frame as "TYPE DEST". UpdateStatusForSelectedTab shows it for a
            // short time after a transmission.
            lastTncAction = NormalizeCallsign(type) + " " + NormalizeCallsign(to);
            UpdateTncStatusLabels();
        }

        /// <summary>
        /// Selects one row and makes the given column its current cell. An out-of-range column
        /// falls back to 0. Rows that are null, are the new-row placeholder or belong to another
        /// grid are ignored.
        /// </summary>
        private void RestoreGridSelection(DataGridView grid, DataGridViewRow row, int columnIndex)
        {
            if (grid == null || row == null || row.IsNewRow || row.DataGridView != grid) return;
            if (columnIndex < 0 || columnIndex >= grid.Columns.Count) columnIndex = 0;

            grid.ClearSelection();
            row.Selected = true;
            // Setting CurrentCell makes the grid scroll that cell into view.
            grid.CurrentCell = row.Cells[columnIndex];
        }

        /// <summary>
        /// Highlights a row without moving the view. Setting CurrentCell would scroll the grid, so
        /// the current cell is cleared and only the Selected flag is set.
        /// </summary>
        private void RestoreGridSelectionWithoutScrolling(DataGridView grid, DataGridViewRow row)
        {
            if (grid == null || row == null || row.IsNewRow || row.DataGridView != grid) return;

            try
            {
                // Clearing the current cell can throw, for example while a cell is being edited.
                // The error is ignored and the selection is still applied.
                grid.CurrentCell = null;
            }
            catch
            {
            }

            grid.ClearSelection();
            row.Selected = true;
        }

        /// <summary>
        /// Scrolls so that rowIndex is the top visible row, clamping it into 0..Count-1. The setter
        /// can throw, for example when the grid has no room to show rows, and such a failure leaves
        /// the view unchanged.
        /// </summary>
        private void SetFirstDisplayedRow(DataGridView grid, int rowIndex)
        {
            if (grid == null || grid.Rows.Count == 0) return;
            if (rowIndex < 0) rowIndex = 0;
            if (rowIndex >= grid.Rows.Count) rowIndex = grid.Rows.Count - 1;

            try
            {
                grid.FirstDisplayedScrollingRowIndex = rowIndex;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Returns the top visible row index, or -1 for a null or empty grid or when the getter
        /// throws. Callers treat any value of 0 or less as the view being at the top.
        /// </summary>
        private int GetFirstDisplayedRowIndex(DataGridView grid)
        {
            if (grid == null || grid.Rows.Count == 0) return -1;

            try
            {
                return grid.FirstDisplayedScrollingRowIndex;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Restores a grid's view after one row has been inserted at the top. The old top index is
        /// shifted down by one so the same rows stay in view. For example an old top of 5 becomes
        /// 6, an unknown old top (-1) becomes 0, and the result is capped at the last row.
        /// </summary>
        private void RestoreGridViewPosition(DataGridView grid, DataGridViewRow selectedRow, int selectedColumnIndex, int previousFirstDisplayedRowIndex)
        {
            if (grid == null || grid.Rows.Count == 0) return;

            int targetFirstDisplayedRowIndex = previousFirstDisplayedRowIndex < 0
                ? 0
                : previousFirstDisplayedRowIndex + 1;

            if (targetFirstDisplayedRowIndex >= grid.Rows.Count)
                targetFirstDisplayedRowIndex = grid.Rows.Count - 1;

            try
            {
                grid.FirstDisplayedScrollingRowIndex = targetFirstDisplayedRowIndex;
            }
            catch
            {
            }

            // The saved row is selected again only if it is still in this grid. Otherwise the
            // selection and current cell are cleared.
            if (selectedRow != null && !selectedRow.IsNewRow && selectedRow.DataGridView == grid)
                RestoreGridSelection(grid, selectedRow, selectedColumnIndex);
            else
            {
                grid.ClearSelection();
                grid.CurrentCell = null;
            }
        }

        /// <summary>
        /// Selects row 0 and makes its first cell current. A null or empty grid does nothing.
        /// </summary>
        private void SelectFirstGridRow(DataGridView grid)
        {
            if (grid == null || grid.Rows.Count == 0) return;
            grid.ClearSelection();
            grid.Rows[0].Selected = true;
            grid.CurrentCell = grid.Rows[0].Cells[0];
        }

        /// <summary>
        /// Selects the bottom row and makes its first cell current. An empty grid is left as it is.
        /// </summary>
        private void SelectLastGridRow(DataGridView grid)
        {
            if (grid.Rows.Count == 0) return;
            int index = grid.Rows.Count - 1;
            grid.ClearSelection();
            grid.Rows[index].Selected = true;
            grid.CurrentCell = grid.Rows[index].Cells[0];
        }

        /// <summary>
        /// Gives each of the four grids a selected first row. Grids that are empty are left without
        /// a selection.
        /// </summary>
        private void SelectFirstRows()
        {
            SelectFirstGridRow(heardGrid);
            SelectFirstGridRow(packetMonitorGrid);
            SelectFirstGridRow(messageLogGrid);
            SelectFirstGridRow(nodesGrid);
        }

        private void ClearRuntimeViewsOnStartup()
        {
            // The nodes grid is left alone, because saved nodes are put into it later by
            // ApplyLoadedNodeRowsToGridOnce.
            ClearPacketGrid(heardGrid);
            ClearPacketGrid(packetMonitorGrid);
            ClearPacketGrid(messageLogGrid);
        }

        /// <summary>
        /// Reads one cell as trimmed text by row index and column name.
        /// </summary>
        private string GetGridCellValue(DataGridView grid, int rowIndex, string columnName)
        {
            // A missing grid, row, column or value gives an empty string.
            if (grid == null || rowIndex < 0 || rowIndex >= grid.Rows.Count || string.IsNullOrWhiteSpace(columnName) || !grid.Columns.Contains(columnName))
                return string.Empty;

            object value = grid.Rows[rowIndex].Cells[columnName].Value;
            return value == null ? string.Empty : value.ToString().Trim();
        }

        /// <summary>
        /// Stamps the time of the transmission, which opens the 10-second window in which
        /// lastTncAction is shown, and then refreshes the status bar at once.
        /// </summary>
        private void MarkTxStatusForStatusBar() { lastTxStatusUtc = DateTime.UtcNow; UpdateStatusForSelectedTab(); }

        /// <summary>
        /// Fills the two status bar labels. The order of the checks decides what is shown: a
        /// selected connected-station tab first, then a selected inactive station tab, then a list
        /// of all connected stations. Only when none of these apply is the sound card or TNC state
        /// shown.
        /// </summary>
        private void UpdateStatusForSelectedTab()
        {
            if (statusConnectionLabel == null || statusComLabel == null) return;

            // The COM label is green when the TNC interface is open and dark orange otherwise, in
            // every branch except sound card mode.
            bool comConnected = IsCurrentTncInterfaceOpen();

            if (IsConnectedStationTabSelected())
            {
                string active = NormalizeCallsign(terminalTabs.SelectedTab.Text);
                UpdateSettingsStatusLabels();
                statusConnectionLabel.Text = BuildConnectionStatusText(active);
                statusComLabel.Text = BuildComStatusText(comConnected);
                statusComLabel.ForeColor = comConnected ? Color.Green : Color.DarkOrange;
            }
            else if (IsInactiveStationTabSelected() && terminalTabs != null && terminalTabs.SelectedTab != null)
            {
                string inactive = NormalizeCallsign(terminalTabs.SelectedTab.Text);
                UpdateSettingsStatusLabels();
                statusConnectionLabel.Text = "Inactive - " + inactive;
                statusComLabel.Text = BuildComStatusText(comConnected);
                statusComLabel.ForeColor = comConnected ? Color.Green : Color.DarkOrange;
            }
            else if (connectedStationTabs.Count > 0)
            {
                UpdateSettingsStatusLabels();
                // Lists every connected station, for example "Connected stations: X1ABC, X2DEF".
                statusConnectionLabel.Text = "Connected stations: " + string.Join(", ", connectedStationTabs.ToArray());
                statusComLabel.Text = BuildComStatusText(comConnected);
                statusComLabel.ForeColor = comConnected ? Color.Green : Color.DarkOrange;
            }
            else
            {
                UpdateSettingsStatusLabels();

                // In sound card mode both labels share the colour returned by
                // GetSoundcardModeStatusColor.
                if (IsSoundcardTncInterfaceSelected())
                {
                    statusConnectionLabel.Text = BuildSoundcardModeStatusText();
                    statusConnectionLabel.ForeColor = GetSoundcardModeStatusColor();
                    statusComLabel.Text = BuildComStatusText(comConnected);
                    statusComLabel.ForeColor = GetSoundcardModeStatusColor();
                }
                else
                {
                    if (comConnected)
                    {
                        // The last TNC action replaces "TNC connected" only for 10 seconds after
                        // MarkTxStatusForStatusBar. DateTime.MinValue means no transmission has
                        // been marked yet.
                        if (lastTxStatusUtc != DateTime.MinValue && (DateTime.UtcNow - lastTxStatusUtc).TotalSeconds < 10 && !string.IsNullOrWhiteSpace(lastTncAction))
                            statusConnectionLabel.Text = lastTncAction;
                        else
                            statusConnectionLabel.Text = "TNC connected";

                        statusComLabel.Text = BuildComStatusText(true);
                        statusComLabel.ForeColor = Color.Green;
                    }
                    else
                    {
                        statusConnectionLabel.Text = "TNC disconnected";
                        statusComLabel.Text = BuildComStatusText(false);
                        statusComLabel.ForeColor = Color.DarkOrange;
                    }
                }
            }
        }

        private void UpdateTncStatusLabels()
        {
            // The TNC Status panel does not exist until BuildUi has run.
            if (tncPortValueLabel == null) return;

            // Each value goes through SetLabelText, so this can run every second without
            // repainting labels whose text has not changed.
            SetLabelText(tncPortValueLabel, GetCurrentTncPortStatusText());
            SetLabelText(tncBaudValueLabel, GetCurrentTncBaudStatusText());
            SetLabelText(tncTypeValueLabel, selectedTncMode);
            SetLabelText(tncPttValueLabel, BuildTncStatusPttText());

            // Connect time belongs to the station whose tab is selected; any other tab shows
            // 00:00.
            string connectTime = "00:00";
            if (IsConnectedStationTabSelected())
            {
                string station = NormalizeCallsign(terminalTabs.SelectedTab.Text);
                // A selected station with no recorded start time keeps the 00:00 default.
                if (connectedStationStartUtc.ContainsKey(station))
                    connectTime = FormatElapsedTime(DateTime.UtcNow - connectedStationStartUtc[station]);
            }

            SetLabelText(tncConnectTimeValueLabel, connectTime);
            SetLabelText(tncTxQueueValueLabel, txQueueCount.ToString());
            SetLabelText(tncRxTxFramesValueLabel, "RX " + rxFrameCount + " / TX " + txFrameCount);
            SetLabelText(tncErrorValueLabel, BuildRxErrorTncStatusText());
            SetLabelText(tncRetriesValueLabel, retryCount.ToString());
            SetLabelText(tncGpsValueLabel, BuildGpsTncStatusText());

            // With the sound card selected, the audio level bar takes the place of the buffer
            // value and progress bar in the same row.
            bool soundcardSelected = IsSoundcardTncInterfaceSelected();
            SetLabelText(tncBufferNameLabel, soundcardSelected ? "Audio:" : "Buffer:");
            tncBufferValueLabel.Visible = !soundcardSelected;
            bufferProgressBar.Visible = !soundcardSelected;
            tncAudioLevelBar.Visible = soundcardSelected;
            if (soundcardSelected)
            {
                // The level and average level are passed through the same RX input-level
                // adjustment as the status bar.
                tncAudioLevelBar.Level = ApplySoundcardRxInputLevelToLevel(GetSoundcardStatusBarLevel());
                tncAudioLevelBar.AverageLevel = ApplySoundcardRxInputLevelToLevel(GetSoundcardLastRxAverageLevel());
            }
        }

        private void UpdateRuntimeStatusLabels()
        {
            if (statusUptimeLabel == null || statusConnectionLabel == null) return;

            // Hours are not wrapped at 24, so a 30-hour run shows 30:00:00.
            TimeSpan uptime = DateTime.UtcNow - applicationStartUtc;
            // The total hours are formatted separately, and only minutes and seconds come from the
            // TimeSpan format. The backslashes make the colons literal.
            statusUptimeLabel.Text = "Uptime: " + ((int)uptime.TotalHours).ToString("00") + uptime.ToString(@"\:mm\:ss");
            statusUtcLabel.Text = BuildGpsClockStatusText();

            // Outside sound card mode the text is plain "Buffer" and the bar stays at 0.
            statusBufferLabel.Text = BuildSoundcardStatusBarText();
            // Math.Max keeps a negative adjusted level from reaching the progress bar, whose Value
            // cannot go below its minimum.
            statusBufferProgressBar.Value = IsSoundcardTncInterfaceSelected()
                ? Math.Max(0, ApplySoundcardRxInputLevelToLevel(GetSoundcardStatusBarLevel()))
                : 0;

            // A live sound card TX hold keeps its text on the connection label. Once the hold has
            // expired, the normal connection text is put back.
            if (DateTime.UtcNow <= soundcardTxRuntimeStatusHoldUntilUtc)
                ApplySoundcardTxRuntimeStatusText(soundcardTxActive);
            else
                UpdateStatusForSelectedTab();
        }

        /// <summary>
        /// Reads the dropped-frame count under the same lock that MarkDroppedRxPacket uses to
        /// increment it.
        /// </summary>
        private string BuildRxErrorTncStatusText()
        {
            lock (rxDroppedFrameCounterLock)
            {
                return "RX drop " + rxDroppedFrameCount;
            }
        }

        private void MarkDroppedRxPacket()
        {
            // Receive paths can call this off the UI thread, so the count is changed under the
            // lock.
            lock (rxDroppedFrameCounterLock)
            {
                rxDroppedFrameCount++;
            }
        }

        private void SetLabelText(Label label, string text)
        {
            // The text is assigned only when it changes, so unchanged labels are not repainted.
            if (label == null || label.Text == text) return;
            label.Text = text;
        }

        /// <summary>
        /// Created on first use by StartStatusTimer, which is why it is nullable.
        /// </summary>
        private WinFormsTimer? statusTimer;

        private void StartStatusTimer()
        {
            if (statusTimer == null)
            {
                // Passing components lets the form's component container own the timer and dispose
                // it together with the form.
                statusTimer = new WinFormsTimer(components);
                // The status labels and the periodic beacon checks run once a second. The timer is
                // created once and only started if it is not already running.
                statusTimer.Interval = 1000;
                statusTimer.Tick += StatusTimer_Tick;
            }

            if (!statusTimer.Enabled)
            {
                statusTimer.Start();
            }
        }

        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so every step here can update controls
        /// directly. The beacon checks and the node activity markers run after the labels on each
        /// tick.
        /// </summary>
        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            // The runtime labels come last, so a live sound card TX hold is shown again after the
            // connection text has been refreshed.
            UpdateStatusForSelectedTab();
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
            MaybeTransmitBeacon();
            MaybeTransmitBbsBeacon();
            MaybeTransmitGpsAprsPositionBeacons();
            RefreshNodeActivityMarkers();
        }

        /// <summary>
        /// Loads all toolbar icons at 34x34. The nodes, log and SD logs buttons get greyed copies.
        /// The connect and disconnect images depend on the monitor state and the selected tab.
        /// </summary>
        private void LoadToolbarIcons()
        {
            Size iconSize = new Size(34, 34);
            btnConnect.Image = LoadImageFromFile(GetConnectIconFileName(), iconSize);
            btnMonitor.Image = LoadImageFromFile("monitor.png", iconSize);
            btnSend.Image = LoadImageFromFile("send.png", iconSize);
            btnBbs.Image = LoadImageFromFile("bbs.png", iconSize);
            btnNodes.Image = LoadInactiveToolbarImage("nodes.png", iconSize);
            btnHeard.Image = LoadImageFromFile("heard.png", iconSize);
            btnLog.Image = LoadInactiveToolbarImage("log.png", iconSize);
            btnSetup.Image = LoadImageFromFile("setup.png", iconSize);
            btnHelp.Image = LoadImageFromFile("help.png", iconSize);
            btnDigipeater.Image = LoadImageFromFile("digipeater.png", iconSize);
            btnBeacon.Image = LoadImageFromFile("beacon.png", iconSize);
            btnAprs.Image = LoadImageFromFile("aprs.png", iconSize);
            btnKiss.Image = LoadImageFromFile("kiss.png", iconSize);
            btnSdLogs.Image = LoadInactiveToolbarImage("sdlogs.png", iconSize);
            btnDiagnostic.Image = LoadImageFromFile("diagnostic.png", iconSize);
            btnGps.Image = LoadImageFromFile("gps.png", iconSize);
            UpdateDisconnectButtonState();
        }

        private bool IsMonitorViewActive()
        {
            return monitorViewActive;
        }

        /// <summary>
        /// Stores the monitor state and immediately refreshes the connect and disconnect buttons
        /// that depend on it.
        /// </summary>
        private void SetMonitorViewActive(bool active)
        {
            monitorViewActive = active;
            UpdateToolbarConnectionIcons();
        }

        private string GetConnectIconFileName()
        {
            return IsMonitorViewActive() ? "connect.png" : "connect_inactive.png";
        }

        /// <summary>
        /// Reloads the connect image for the current monitor state and enables connect only while
        /// the monitor view is active, then refreshes the disconnect controls.
        /// </summary>
        private void UpdateToolbarConnectionIcons()
        {
            Size iconSize = new Size(34, 34);
            bool monitorActive = IsMonitorViewActive();

            if (btnConnect != null)
            {
                btnConnect.Image = LoadImageFromFile(GetConnectIconFileName(), iconSize);
                btnConnect.Enabled = monitorActive;
            }

            UpdateDisconnectButtonState();
        }

        /// <summary>
        /// The disconnect image is chosen like this: monitor off or no station tab selected gives
        /// the inactive image, an inactive station tab gives the close image, and any other station
        /// tab gives the active disconnect image. The button is enabled by the monitor state alone,
        /// while the menu item also needs a station tab.
        /// </summary>
        private void UpdateDisconnectButtonState()
        {
            bool monitorActive = IsMonitorViewActive();
            bool stationTabSelected = IsAnyStationTabSelected();
            bool inactiveStationSelected = IsInactiveStationTabSelected();

            btnDisconnect.Enabled = monitorActive;
            // A selected inactive station tab turns Disconnect into Close on both the button and
            // the menu item.
            btnDisconnect.Text = inactiveStationSelected ? "Close" : "Disconnect";
            btnDisconnect.ToolTipText = string.Empty;
            btnDisconnect.Image = LoadImageFromFile(
                !monitorActive ? "disconnect_inactive.png" : (!stationTabSelected ? "disconnect_inactive.png" : (inactiveStationSelected ? "close.png" : "disconnect_active.png")),
                new Size(34, 34));

            if (menuConnectItem != null)
                menuConnectItem.Enabled = monitorActive;

            if (menuDisconnectItem != null)
            {
                menuDisconnectItem.Enabled = monitorActive && stationTabSelected;
                menuDisconnectItem.Text = inactiveStationSelected ? "Close" : "Disconnect";
            }
        }

        /// <summary>
        /// Returns a greyed, semi-transparent copy of an icon. The returned bitmap belongs to the
        /// caller, while the loaded original is disposed when drawing is finished.
        /// </summary>
        private Image LoadInactiveToolbarImage(string fileName, Size targetSize)
        {
            using (Image original = LoadImageFromFile(fileName, targetSize))
            {
                Bitmap bmp = new Bitmap(targetSize.Width, targetSize.Height);
                using (Graphics g = Graphics.FromImage(bmp))
                using (ImageAttributes attr = new ImageAttributes())
                {
                    g.Clear(Color.Transparent);
                    g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    g.SmoothingMode = SmoothingMode.AntiAlias;
                    g.PixelOffsetMode = PixelOffsetMode.HighQuality;

                    // GDI+ multiplies each pixel as a row vector, so every output colour channel
                    // becomes 0.30R + 0.59G + 0.11B, the usual luminance weights, and alpha is
                    // scaled by 0.45. For example an opaque pure red pixel becomes grey of about
                    // 77 with alpha of about 115.
                    System.Drawing.Imaging.ColorMatrix cm = new System.Drawing.Imaging.ColorMatrix(
                        new float[][]
                        {
                            new float[] { 0.30f, 0.30f, 0.30f, 0, 0 },
                            new float[] { 0.59f, 0.59f, 0.59f, 0, 0 },
                            new float[] { 0.11f, 0.11f, 0.11f, 0, 0 },
                            new float[] { 0, 0, 0, 0.45f, 0 },
                            new float[] { 0, 0, 0, 0, 1 }
                        });

                    attr.SetColorMatrix(cm);
                    // The whole source image is drawn scaled into the target rectangle, and the
                    // colour matrix is applied while it is drawn.
                    g.DrawImage(original,
                        new Rectangle(0, 0, bmp.Width, bmp.Height),
                        0, 0, original.Width, original.Height,
                        GraphicsUnit.Pixel,
                        attr);
                }
                return bmp;
            }
        }

        /// <summary>
        /// Loads an image with Size.Empty as its target size.
        /// </summary>
        private Image LoadImageFromFile(string fileName)
        {
            return LoadImageFromFile(fileName, Size.Empty);
        }
    }
}
