/*
 * Builds the main window's controls in code: a toolbar, a status strip, and four nested split
 * containers that hold the main content host, a right column (heard stations, TNC status, packet
 * monitor), the message log and the nodes area. BuildUi creates the split containers and fills
 * them, but leaves splitter distances alone. Once the form has a real size,
 * SetInitialSplitterPositions gives each split a percentage, and KeepSplitterPositionsValid clamps
 * them again after resizes; both go through SafeSetSplitter. Labels, grids and buttons that other
 * code updates are stored in fields as they are built, and the Monitor and APRS toolbar buttons
 * can be flagged through their Tag.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1
    {
        private void BuildUi()
        {
            // Layout is suspended while the whole tree is assembled, so the form does not relayout
            // after each Add.
            SuspendLayout();

            mainToolStrip = BuildMainToolStrip();
            statusStrip1 = BuildStatusStrip();
            mainHorizontalSplit = new SplitContainer();
            mainVerticalSplit = new SplitContainer();
            // rightTopSplit must exist before BuildRightArea runs below, because that method fills
            // its two panels and places it in the right column.
            rightTopSplit = new SplitContainer();
            bottomSplit = new SplitContainer();

            ConfigureSplitContainer(mainHorizontalSplit, Orientation.Horizontal);
            ConfigureSplitContainer(mainVerticalSplit, Orientation.Vertical);
            ConfigureSplitContainer(rightTopSplit, Orientation.Vertical);
            ConfigureSplitContainer(bottomSplit, Orientation.Vertical);
            // Only the horizontal divider between the upper area and the bottom area is narrowed
            // to one pixel; the other splits keep the width set by ConfigureSplitContainer.
            mainHorizontalSplit.SplitterWidth = 1;
            mainHorizontalSplit.Dock = DockStyle.Fill;

            mainVerticalSplit.Dock = DockStyle.Fill;

            rightTopSplit.Dock = DockStyle.Fill;
            rightTopSplit.Margin = new Padding(0);
            // In newer WinForms, direct SplitterDistance assignment may throw
            // when the control has not been laid out/sized yet, so it is not set here.

            bottomSplit.Dock = DockStyle.Fill;

            // The left padding on both halves of the horizontal split indents all content 8 px
            // from the window edge.
            mainHorizontalSplit.Panel1.Padding = new Padding(8, 0, 0, 0);
            mainHorizontalSplit.Panel2.Padding = new Padding(8, 0, 0, 0);
            bottomSplit.Panel2.Padding = new Padding(0, 0, 4, 0);
            // Top half holds the main/right vertical split, and the bottom half holds the
            // message-log/nodes split.
            mainHorizontalSplit.Panel1.Controls.Add(mainVerticalSplit);
            mainHorizontalSplit.Panel2.Controls.Add(bottomSplit);

            mainVerticalSplit.Panel1.Controls.Add(BuildMainContentHost());
            mainVerticalSplit.Panel2.Controls.Add(BuildRightArea());
            bottomSplit.Panel1.Controls.Add(BuildMessageLogArea());
            bottomSplit.Panel2.Controls.Add(BuildNodesArea());

            // WinForms docks controls in reverse z-order, and Add puts each new control at the
            // back. The Fill split is added first so it is docked last and takes only the space
            // that the top toolbar and bottom status strip leave.
            Controls.Add(mainHorizontalSplit);
            Controls.Add(statusStrip1);
            Controls.Add(mainToolStrip);
            // ResumeLayout(false) skips the immediate pass so that the single PerformLayout call
            // does all the layout work at once.
            ResumeLayout(false);
            PerformLayout();
        }

        /// <summary>
        /// Each first panel gets a fixed share of its split's length. For example, a horizontal
        /// split 800 px high is asked for 560 px (70%), and a vertical split 1000 px wide is asked
        /// for 600 px (60%). SafeSetSplitter then clamps each value. splittersInitialized records
        /// that this pass has run.
        /// </summary>
        private void SetInitialSplitterPositions()
        {
            // Runs once the window is shown and has its size. The first panel of each split gets a
            // fixed share of the split's length.
            SafeSetSplitter(mainHorizontalSplit, GetSplitterLength(mainHorizontalSplit) * 70 / 100);
            SafeSetSplitter(mainVerticalSplit, GetSplitterLength(mainVerticalSplit) * 60 / 100);
            SafeSetSplitter(rightTopSplit, GetSplitterLength(rightTopSplit) * 60 / 100);
            SafeSetSplitter(bottomSplit, GetSplitterLength(bottomSplit) * 65 / 100);
            splittersInitialized = true;
        }

        /// <summary>
        /// Called after size changes, because a distance that was valid for a larger window can
        /// exceed the new maximum.
        /// </summary>
        private void KeepSplitterPositionsValid()
        {
            // Setting each current distance again clamps it into the new size.
            SafeSetSplitter(mainHorizontalSplit, mainHorizontalSplit.SplitterDistance);
            SafeSetSplitter(mainVerticalSplit, mainVerticalSplit.SplitterDistance);
            SafeSetSplitter(rightTopSplit, rightTopSplit.SplitterDistance);
            SafeSetSplitter(bottomSplit, bottomSplit.SplitterDistance);
        }

        /// <summary>
        /// Worked example: with Panel1MinSize 25, Panel2MinSize 25, SplitterWidth 4 and a vertical
        /// split 400 px wide, maximum is 400 - 25 - 4 = 371, so a request for 500 becomes 371 and a
        /// request for 10 becomes 25. A null split is ignored.
        /// </summary>
        private void SafeSetSplitter(SplitContainer split, int distance)
        {
            if (split == null)
            {
                return;
            }

            // The distance is clamped so both panels keep their minimum sizes. A split too small
            // for both, as before its first layout, is left as it is.
            int minimum = split.Panel1MinSize;
            int maximum = GetSplitterLength(split) - split.Panel2MinSize - split.SplitterWidth;
            if (maximum < minimum)
            {
                return;
            }

            distance = Math.Max(minimum, Math.Min(maximum, distance));
            // Assigning the same distance again is skipped, which avoids a redundant layout and
            // SplitterMoved event.
            if (distance == split.SplitterDistance)
            {
                return;
            }

            // SplitterDistance can still throw while the control is being laid out.
            try
            {
                split.SplitterDistance = distance;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Vertical splits place panels side by side, so their length is the width.
        /// </summary>
        private int GetSplitterLength(SplitContainer split)
        {
            // A horizontal split stacks its panels, so its length is the height.
            return split.Orientation == Orientation.Horizontal ? split.Height : split.Width;
        }

        /// <summary>
        /// Builds a top menu in which Disconnect starts disabled, and Setup holds the only
        /// drop-down entry, the GPS port item. The other top-level entries are created without
        /// sub-items or handlers here.
        /// </summary>
        private MenuStrip BuildMenuStrip()
        {
            var menu = new MenuStrip
            {
                Dock = DockStyle.Top
            };

            menuConnectItem = new ToolStripMenuItem("Connect");
            menuDisconnectItem = new ToolStripMenuItem("Disconnect")
            {
                Enabled = false
            };

            menuSetupItem = new ToolStripMenuItem("Setup");
            menuGpsPortItem = new ToolStripMenuItem("GPS port...");
            menuSetupItem.DropDownItems.Add(menuGpsPortItem);

            menu.Items.AddRange(new ToolStripItem[]
            {
                new ToolStripMenuItem("File"),
                new ToolStripMenuItem("Edit"),
                new ToolStripMenuItem("View"),
                menuConnectItem,
                menuDisconnectItem,
                new ToolStripMenuItem("Packet"),
                new ToolStripMenuItem("Tools"),
                menuSetupItem,
                new ToolStripMenuItem("Window"),
                new ToolStripMenuItem("Help")
            });

            return menu;
        }

        /// <summary>
        /// The height of 66 fits one row of buttons exactly: a 58 px button, 1 px margin above and
        /// below, and 3 px strip padding top and bottom (58 + 2 + 6 = 66). Items are drawn by a
        /// RaisedToolStripRenderer that receives this form.
        /// </summary>
        private ToolStrip BuildMainToolStrip()
        {
            var toolStrip = new ToolStrip
            {
                Dock = DockStyle.Top,
                AutoSize = false,
                Height = 66,
                ImageScalingSize = new Size(34, 34),
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.ManagerRenderMode,
                Renderer = new RaisedToolStripRenderer(this),
                BackColor = Color.FromArgb(238, 238, 238),
                Padding = new Padding(4, 3, 4, 3),
                ShowItemToolTips = false
            };

            btnConnect = CreateToolButton("Connect");
            btnDisconnect = CreateToolButton("Disconnect");
            btnMonitor = CreateToolButton("Monitor");
            btnSend = CreateToolButton("Send");
            btnBbs = CreateToolButton("BBS");
            btnNodes = CreateToolButton("Nodes");
            btnHeard = CreateToolButton("Heard");
            btnLog = CreateToolButton("Log");
            btnSetup = CreateToolButton("Setup");
            btnHelp = CreateToolButton("Help");

            btnDigipeater = CreateToolButton("Repeater");
            btnBeacon = CreateToolButton("Beacon");
            btnAprs = CreateToolButton("APRS");
            btnKiss = CreateToolButton("KISS");
            btnSdLogs = CreateToolButton("SD Logs");

            btnDiagnostic = CreateToolButton("Diagnostic");
            btnGps = CreateToolButton("GPS");

            // Initial enabled states: the Disconnect button starts enabled, while Nodes, Log and
            // SD Logs start disabled.
            btnDisconnect.Enabled = true;
            btnNodes.Enabled = false;
            btnLog.Enabled = false;
            btnSdLogs.Enabled = false;

            // Display order differs from creation order, and a single separator sets
            // Connect/Disconnect apart from the rest. Separate fields keep references to each
            // button, so reordering here does not affect other code.
            toolStrip.Items.AddRange(new ToolStripItem[]
            {
                btnConnect,
                btnDisconnect,
                new ToolStripSeparator(),
                btnMonitor,
                btnAprs,
                btnDigipeater,
                btnBbs,
                btnSend,
                btnNodes,
                btnHeard,
                btnLog,
                btnSdLogs,
                btnKiss,
                btnGps,
                btnBeacon,
                btnSetup,
                btnDiagnostic,
                btnHelp
            });

            return toolStrip;
        }

        /// <summary>
        /// AutoSize is off so every button is a fixed 82×58 tile, which keeps the toolbar grid
        /// even. ImageScaling None draws images at their own size, not at ImageScalingSize. Magenta
        /// pixels in a bitmap are treated as transparent.
        /// </summary>
        private ToolStripButton CreateToolButton(string text)
        {
            var button = new ToolStripButton
            {
                Text = text,
                DisplayStyle = ToolStripItemDisplayStyle.ImageAndText,
                ImageTransparentColor = Color.Magenta,
                ImageScaling = ToolStripItemImageScaling.None,
                TextImageRelation = TextImageRelation.ImageAboveText,
                AutoSize = false,
                Width = 82,
                Height = 58,
                Margin = new Padding(2, 1, 2, 1),
                Padding = new Padding(2),
                BackColor = Color.FromArgb(248, 248, 248)
            };

            return button;
        }

        /// <summary>
        /// Only flags the Monitor button when its view is not showing, so a view the user is
        /// already looking at is not marked as needing attention.
        /// </summary>
        private void MarkMonitorButtonAttentionRequired()
        {
            if (!IsMonitorViewActive())
            {
                SetToolButtonAttention(btnMonitor, true);
            }
        }

        /// <summary>
        /// Same rule for APRS: the button is flagged only while the APRS view is not in the main
        /// content host.
        /// </summary>
        private void MarkAprsButtonAttentionRequired()
        {
            if (!IsAprsViewActive())
            {
                SetToolButtonAttention(btnAprs, true);
            }
        }

        private void ClearMonitorButtonAttention()
        {
            SetToolButtonAttention(btnMonitor, false);
        }

        private void ClearAprsButtonAttention()
        {
            SetToolButtonAttention(btnAprs, false);
        }

        /// <summary>
        /// The attention state is stored in the button's Tag. Clearing removes the Tag only when it
        /// equals ToolbarAttentionTag (ordinal compare), so any other Tag value is left in place.
        /// </summary>
        private void SetToolButtonAttention(ToolStripButton button, bool attention)
        {
            if (button == null)
            {
                return;
            }

            if (attention)
            {
                button.Tag = ToolbarAttentionTag;
            }
            else if (button.Tag != null && string.Equals(button.Tag.ToString(), ToolbarAttentionTag, StringComparison.Ordinal))
            {
                button.Tag = null;
            }

            // The button and its area on the owning strip are both invalidated so the change
            // repaints immediately instead of waiting for the next unrelated paint.
            button.Invalidate();

            if (button.Owner != null)
            {
                button.Owner.Invalidate(button.Bounds);
            }
        }

        /// <summary>
        /// The APRS view counts as active only while its control is currently a child of
        /// mainContentHost. A null host or view yields false.
        /// </summary>
        private bool IsAprsViewActive()
        {
            return mainContentHost != null
                && aprsViewControl != null
                && mainContentHost.Controls.Contains(aprsViewControl);
        }

        /// <summary>
        /// Every label is created before the strip so each field is set before
        /// SetupStatusStripLabel configures it with starting text, width and colour. The three
        /// spring labels sit between the groups: port/baud/mode, connection state, buffer, and
        /// uptime/clock.
        /// </summary>
        private StatusStrip BuildStatusStrip()
        {
            statusComLabel = new ToolStripStatusLabel();
            statusBaudLabel = new ToolStripStatusLabel();
            statusTncLabel = new ToolStripStatusLabel();
            statusConnectionLabel = new ToolStripStatusLabel();
            statusBufferLabel = new ToolStripStatusLabel();
            statusBufferProgressBar = new ToolStripProgressBar();
            statusUptimeLabel = new ToolStripStatusLabel();
            statusUtcLabel = new ToolStripStatusLabel();
            statusSpring1 = new ToolStripStatusLabel();
            statusSpring2 = new ToolStripStatusLabel();
            statusSpring3 = new ToolStripStatusLabel();

            var strip = new StatusStrip
            {
                Dock = DockStyle.Bottom,
                SizingGrip = false,
                GripStyle = ToolStripGripStyle.Hidden,
                RenderMode = ToolStripRenderMode.System
            };

            SetupStatusStripLabel(statusComLabel, BuildComStatusText(false), 185, Color.DarkOrange);
            // The baud and TNC mode texts use the selected values at build time; later changes
            // must update these labels explicitly.
            SetupStatusStripLabel(statusBaudLabel, selectedBaudRate + " bps", 85, Color.Black);
            SetupStatusStripLabel(statusTncLabel, selectedTncMode, 90, Color.Black);
            SetupStatusStripLabel(statusConnectionLabel, "Disconnected", 390, Color.Black);
            SetupStatusStripLabel(statusBufferLabel, "Buffer: 0%", 145, Color.Black);
            SetupStatusStripLabel(statusUptimeLabel, "Uptime: 00:00:00", 135, Color.Black);
            SetupStatusStripLabel(statusUtcLabel, BuildGpsClockStatusText(), 130, Color.Black);

            SetupSpringLabel(statusSpring1);
            SetupSpringLabel(statusSpring2);
            SetupSpringLabel(statusSpring3);

            // The 0–100 range lets the buffer percentage shown in the label be used directly as
            // the bar value.
            statusBufferProgressBar.Size = new Size(80, 14);
            statusBufferProgressBar.Minimum = 0;
            statusBufferProgressBar.Maximum = 100;
            statusBufferProgressBar.Value = 0;
            statusBufferProgressBar.Margin = new Padding(2, 3, 12, 3);

            strip.Items.AddRange(new ToolStripItem[]
            {
                statusComLabel,
                statusBaudLabel,
                statusTncLabel,
                statusSpring1,
                statusConnectionLabel,
                statusSpring2,
                statusBufferLabel,
                statusBufferProgressBar,
                statusSpring3,
                statusUptimeLabel,
                statusUtcLabel
            });

            return strip;
        }

        /// <summary>
        /// Does nothing without a tab control or when the callsign normalizes to empty. The
        /// normalized via path is stored per callsign, and a repeat connect overwrites the earlier
        /// path.
        /// </summary>
        private void AddConnectedStationTab(string callsign, string viaPath)
        {
            if (terminalTabs == null)
            {
                return;
            }

            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return;
            }

            connectedStationViaPath[normalizedCallsign] = NormalizeViaPath(viaPath);

            // The current tab's text is captured before the new tab is added, and reselected
            // afterwards, so opening a station tab does not pull the user away from the tab they
            // were on.
            string currentTabName = terminalTabs.SelectedTab != null
                ? terminalTabs.SelectedTab.Text
                : MainTerminalTabName;

            AddConnectedStationTabInternal(normalizedCallsign);
            UpdateTabToolTip(normalizedCallsign);
            RestoreTerminalTabSelectionByText(currentTabName);
        }

        /// <summary>
        /// Drops every per-tab terminal buffer except the main one. The main tab name is matched
        /// case-insensitively, so a key differing only in case is also kept.
        /// </summary>
        private void RemoveStationTerminalBuffers()
        {
            // Keys are gathered into a separate list first so the buffer collection is not
            // modified while it is being enumerated.
            var buffersToRemove = new List<string>();

            foreach (var key in terminalLinesByTab.Keys)
            {
                if (!string.Equals(key, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
                {
                    buffersToRemove.Add(key);
                }
            }

            foreach (var key in buffersToRemove)
            {
                terminalLinesByTab.Remove(key);
            }
        }

        // Right column: Heard / TNC / Packet Monitor.
        private Control BuildRightArea()
        {
            var right = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Padding = new Padding(0, 3, 4, 3)
            };

            right.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            right.RowStyles.Add(new RowStyle(SizeType.Absolute, 260F));
            right.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            rightTopSplit.Panel1.Controls.Add(BuildHeardArea());
            rightTopSplit.Panel2.Controls.Add(BuildTncStatusArea());
            right.Controls.Add(rightTopSplit, 0, 0);
            right.Controls.Add(BuildPacketMonitorArea(), 0, 1);

            return right;
        }

        /// <summary>
        /// The two fixed 95 px columns leave the Info column to fill the rest of the grid width.
        /// The mouse-down handler and context menu are attached here, and the other grids reuse the
        /// same mouse-down handler.
        /// </summary>
        private Control BuildHeardArea()
        {
            var group = CreateGroupBox("Heard Stations");
            heardGrid = CreateGrid();

            heardGrid.Columns.Add("Callsign", "Callsign");
            heardGrid.Columns.Add("Last", "Last Heard");
            heardGrid.Columns.Add("Info", "Info / Notes");
            heardGrid.Columns[0].Width = 95;
            heardGrid.Columns[1].Width = 95;
            heardGrid.Columns[2].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            heardGrid.CellMouseDown += StationGrid_CellMouseDown;
            heardGrid.ContextMenuStrip = BuildHeardGridContextMenu();

            group.Controls.Add(heardGrid);

            return group;
        }

        /// <summary>
        /// A top-down flow panel with wrapping off stacks eleven fixed rows: nine text rows at 20
        /// px, the GPS row at 20 px and the buffer row at 22 px, 222 px in all. Each value label is
        /// returned through out into a field so status updates can change its text later.
        /// </summary>
        private Control BuildTncStatusArea()
        {
            var group = CreateGroupBox("TNC Status");

            var grid = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0),
                Margin = new Padding(0)
            };

            grid.Controls.Add(CreateTncTextRow("Port:", selectedComPort, out tncPortValueLabel));
            grid.Controls.Add(CreateTncTextRow("Baud Rate:", selectedBaudRate + " bps", out tncBaudValueLabel));
            grid.Controls.Add(CreateTncTextRow("TNC Type:", selectedTncMode, out tncTypeValueLabel));
            grid.Controls.Add(CreateTncTextRow("PTT:", BuildTncStatusPttText(), out tncPttValueLabel));
            grid.Controls.Add(CreateTncTextRow("Connect Time:", "00:00", out tncConnectTimeValueLabel));
            grid.Controls.Add(CreateTncTextRow("TX Queue:", "0", out tncTxQueueValueLabel));
            grid.Controls.Add(CreateTncTextRow("Frames:", "RX 0 / TX 0", out tncRxTxFramesValueLabel));
            grid.Controls.Add(CreateTncTextRow("Error:", BuildRxErrorTncStatusText(), out tncErrorValueLabel));
            grid.Controls.Add(CreateTncTextRow("Retries:", "0", out tncRetriesValueLabel));
            grid.Controls.Add(CreateTncGpsTextRow());
            grid.Controls.Add(CreateTncBufferRow());

            group.Controls.Add(grid);

            return group;
        }

        /// <summary>
        /// Overload for rows whose value label does not need to be kept; the label is discarded.
        /// </summary>
        private Panel CreateTncTextRow(string name, string value)
        {
            Label unusedValueLabel;
            return CreateTncTextRow(name, value, out unusedValueLabel);
        }

        /// <summary>
        /// Fixed 190 px row: the name occupies x 0–88 and the value x 88–188, so values longer than
        /// about 100 px at 8.5 pt are cut off.
        /// </summary>
        private Panel CreateTncTextRow(string name, string value, out Label valueLabel)
        {
            var row = new Panel
            {
                Width = 190,
                Height = 20,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            var nameLabel = new Label
            {
                Location = new Point(0, 1),
                Size = new Size(88, 18),
                Text = name,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            valueLabel = new Label
            {
                Location = new Point(88, 1),
                Size = new Size(100, 18),
                Text = value,
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            row.Controls.Add(nameLabel);
            row.Controls.Add(valueLabel);
            return row;
        }

        /// <summary>
        /// Same geometry as CreateTncTextRow, but the value label is stored in tncGpsValueLabel and
        /// its text comes from BuildGpsTncStatusText.
        /// </summary>
        private Panel CreateTncGpsTextRow()
        {
            var row = new Panel
            {
                Width = 190,
                Height = 20,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            var nameLabel = new Label
            {
                Location = new Point(0, 1),
                Size = new Size(88, 18),
                Text = "GPS:",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            tncGpsValueLabel = new Label
            {
                Location = new Point(88, 1),
                Size = new Size(100, 18),
                Text = BuildGpsTncStatusText(),
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            row.Controls.Add(nameLabel);
            row.Controls.Add(tncGpsValueLabel);
            return row;
        }

        /// <summary>
        /// The value zone from x 88 to 187 is split between a 34 px percentage label and a 62 px
        /// progress bar starting at x 125. The audio level bar covers that same whole zone, starts
        /// hidden and has both levels set to -1.
        /// </summary>
        private Panel CreateTncBufferRow()
        {
            var row = new Panel
            {
                Width = 190,
                Height = 22,
                Margin = new Padding(0),
                Padding = new Padding(0)
            };

            tncBufferNameLabel = new Label
            {
                Location = new Point(0, 1),
                Size = new Size(88, 18),
                Text = "Buffer:",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            tncBufferValueLabel = new Label
            {
                Location = new Point(88, 1),
                Size = new Size(34, 18),
                Text = "0%",
                Font = new Font("Segoe UI", 8.5F),
                ForeColor = Color.Black,
                TextAlign = ContentAlignment.MiddleLeft
            };

            // The soundcard audio level bar shares the Buffer value zone with the progress bar.
            bufferProgressBar = new ProgressBar
            {
                Location = new Point(125, 3),
                Size = new Size(62, 14),
                Value = 0
            };

            tncAudioLevelBar = new SoundcardAudioLevelBar
            {
                Location = new Point(88, 3),
                Size = new Size(99, 14),
                Level = -1,
                AverageLevel = -1,
                Visible = false
            };

            row.Controls.Add(tncBufferNameLabel);
            row.Controls.Add(tncBufferValueLabel);
            row.Controls.Add(bufferProgressBar);
            row.Controls.Add(tncAudioLevelBar);
            return row;
        }

        // Packet Monitor buttons sit directly below the capture list.
        private Control BuildPacketMonitorArea()
        {
            var area = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 2,
                Margin = new Padding(0, 8, 0, 0),
                Padding = new Padding(0)
            };
            area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            area.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            area.RowStyles.Add(new RowStyle(SizeType.Absolute, 35F));

            // Put the Pause button row fully below the grid, not as its caption.
            packetMonitorGrid = CreateGrid();
            // The grid's margin is removed so it meets the button row with no gap.
            packetMonitorGrid.Margin = new Padding(0);
            packetMonitorGrid.Columns.Add("Time", "Time");
            packetMonitorGrid.Columns.Add("From", "From");
            packetMonitorGrid.Columns.Add("To", "To");
            packetMonitorGrid.Columns.Add("Via", "Via");
            packetMonitorGrid.Columns.Add("Type", "Type");
            packetMonitorGrid.Columns.Add("Info", "Info");

            // Time, From, To, Via and Type have fixed widths (58 + 86 + 86 + 88 + 58 = 376 px),
            // and Info fills whatever is left.
            packetMonitorGrid.Columns[0].Width = 58;
            packetMonitorGrid.Columns[1].Width = 86;
            packetMonitorGrid.Columns[2].Width = 86;
            packetMonitorGrid.Columns[3].Width = 88;
            packetMonitorGrid.Columns[4].Width = 58;
            packetMonitorGrid.Columns[5].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            packetMonitorGrid.CellMouseDown += StationGrid_CellMouseDown;
            packetMonitorGrid.ContextMenuStrip = BuildPacketMonitorContextMenu();

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Margin = new Padding(3, 0, 3, 0),
                Padding = new Padding(0, 8, 0, 0)
            };

            packetMonitorPauseButton = new Button
            {
                Size = new Size(72, 27),
                Margin = new Padding(3, 0, 3, 0),
                Text = "Pause"
            };
            packetMonitorClearButton = new Button
            {
                Size = new Size(72, 27),
                Margin = new Padding(3, 0, 3, 0),
                Text = "Clear"
            };
            // The Decode and Filter check boxes and the Options button are locals, so only this
            // method holds references to them. Pause, Clear and Auto Scroll are kept in fields.
            var packetMonitorDecodeCheckBox = new CheckBox
            {
                Size = new Size(75, 22),
                Margin = new Padding(18, 5, 3, 0),
                Text = "Decode",
                Checked = true
            };
            var packetMonitorFilterCheckBox = new CheckBox
            {
                Size = new Size(65, 22),
                Margin = new Padding(8, 5, 3, 0),
                Text = "Filter"
            };
            packetMonitorAutoScrollCheckBox = new CheckBox
            {
                Size = new Size(95, 22),
                Margin = new Padding(8, 5, 3, 0),
                Text = "Auto Scroll",
                Checked = true
            };
            var packetMonitorOptionsButton = new Button
            {
                Size = new Size(86, 27),
                Margin = new Padding(18, 0, 0, 0),
                Text = "Options..."
            };
            buttonPanel.Controls.Add(packetMonitorPauseButton);
            buttonPanel.Controls.Add(packetMonitorClearButton);
            buttonPanel.Controls.Add(packetMonitorDecodeCheckBox);
            buttonPanel.Controls.Add(packetMonitorFilterCheckBox);
            buttonPanel.Controls.Add(packetMonitorAutoScrollCheckBox);
            buttonPanel.Controls.Add(packetMonitorOptionsButton);

            area.Controls.Add(packetMonitorGrid, 0, 0);
            area.Controls.Add(buttonPanel, 0, 1);

            return area;
        }

        // Message Log: grid on the left, button column on the right.
        private Control BuildMessageLogArea()
        {
            var group = CreateGroupBox("Message Log");

            var area = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };

            area.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            area.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 112F));
            area.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

            messageLogGrid = CreateGrid();
            messageLogGrid.Columns.Add("Time", "Time (UTC)");
            messageLogGrid.Columns.Add("Direction", "Direction");
            messageLogGrid.Columns.Add("From", "From");
            messageLogGrid.Columns.Add("To", "To");
            messageLogGrid.Columns.Add("Via", "Via");
            messageLogGrid.Columns.Add("Type", "Type");
            messageLogGrid.Columns.Add("Message", "Message / Info");

            // Six fixed columns total 645 px, and Message / Info fills the rest, so narrowing the
            // window shrinks only that column.
            messageLogGrid.Columns[0].Width = 110;
            messageLogGrid.Columns[1].Width = 105;
            messageLogGrid.Columns[2].Width = 120;
            messageLogGrid.Columns[3].Width = 120;
            messageLogGrid.Columns[4].Width = 110;
            messageLogGrid.Columns[5].Width = 80;
            messageLogGrid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            messageLogGrid.CellMouseDown += StationGrid_CellMouseDown;
            messageLogGrid.ContextMenuStrip = BuildMessageLogContextMenu();

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(4, 12, 4, 0)
            };

            // The 8 px bottom margin separates this button from anything added below it in the
            // top-down button column.
            messageLogClearButton = new Button
            {
                Size = new Size(100, 27),
                Text = "Clear Log",
                Margin = new Padding(0, 0, 0, 8)
            };

            buttonPanel.Controls.Add(messageLogClearButton);

            area.Controls.Add(messageLogGrid, 0, 0);
            area.Controls.Add(buttonPanel, 1, 0);

            group.Controls.Add(area);

            return group;
        }
    }
}
