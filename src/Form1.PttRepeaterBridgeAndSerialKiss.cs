/*
 * Handles five jobs for the main form: expiring message-only station tabs, keying a soundcard
 * radio through a serial RTS or DTR line, bridging the packet monitor grid and GPS into the
 * repeater view, running a serial KISS TNC, and routing decoded AX.25 frames to terminal tabs.
 * Serial bytes arrive on a port or polling thread and are posted with BeginInvoke to the UI
 * thread. There they are split into frames on 0xC0, decoded, and passed to the shared TNC
 * dispatcher. A 400 ms timer polls the grid and feeds new UI rows to RepeaterView, whose repeat
 * requests come back through RfRepeatRequested to be transmitted. The PTT port handle is guarded
 * by soundcardPttLock; the RX reassembly buffer is touched only on the UI thread.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Expired keys are gathered into a separate list first, because
        /// ExpireMessageOnlyStationTab removes entries from messageOnlyTabExpiresUtc, and changing
        /// a dictionary while enumerating it throws. A deadline equal to the current time already
        /// counts as expired.
        /// </summary>
        private void MessageOnlyTabTtlTimer_Tick(object sender, EventArgs e)
        {
            // With no deadlines tracked there is nothing to check, so the timer is given the
            // chance to stop right away.
            if (messageOnlyTabExpiresUtc.Count == 0)
            {
                StopMessageOnlyTabTtlTimerIfIdle();
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;
            List<string> expiredCalls = new List<string>();

            foreach (KeyValuePair<string, DateTime> pair in messageOnlyTabExpiresUtc)
            {
                if (nowUtc >= pair.Value)
                {
                    expiredCalls.Add(pair.Key);
                }
            }

            // Removal happens here, after the enumeration above has finished.
            foreach (string callWithSsid in expiredCalls)
            {
                ExpireMessageOnlyStationTab(callWithSsid);
            }

            // Called again after the removals, because the dictionary may now be empty.
            StopMessageOnlyTabTtlTimerIfIdle();
        }

        /// <summary>
        /// Takes a callsign from the deadline dictionary and normalizes it before use. The deadline
        /// entry is dropped before any check, so it is never revisited. A timeout notice is
        /// written, and the tab made inactive, only while the tab still exists and its state is
        /// still message-only. A station whose tab was closed, or which reached another state
        /// meanwhile, just loses its entry silently.
        /// </summary>
        private void ExpireMessageOnlyStationTab(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            messageOnlyTabExpiresUtc.Remove(normalized);

            if (!IsStationTabPresent(normalized))
            {
                return;
            }

            // The state comparison ignores case.
            if (!string.Equals(GetConnectedStationState(normalized), ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            AddTerminalToTab(normalized, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** MESSAGE ONLY timeout - type /R to reconnect or use Close", TerminalWarningColor());
            SetConnectedStationTabInactive(normalized);
        }

        /// <summary>
        /// Keys a soundcard radio by raising RTS or DTR on a serial port, which stays open and
        /// asserted until DeactivateSoundcardSerialPtt. For a non-serial PTT mode it returns true
        /// with empty errorText, so callers can call it unconditionally. It returns false with
        /// errorText when no port is selected or when opening fails. Only the control lines matter
        /// here; the 9600 8N1 settings just satisfy Open.
        /// </summary>
        private bool ActivateSoundcardSerialPtt(out string errorText)
        {
            errorText = string.Empty;

            string normalizedMode = NormalizePttModeName(pttMode);
            if (!IsPttSerialModeName(normalizedMode))
            {
                return true;
            }

            string normalizedPort = NormalizeComPort(pttSerialPort);
            if (normalizedPort.Length == 0)
            {
                errorText = "PTT serial port is not selected";
                return false;
            }

            lock (soundcardPttLock)
            {
                // Any previously held PTT port is unkeyed and released first. This prevents two
                // ports being held, and avoids a busy error when the same port is reopened.
                DeactivateSoundcardSerialPttLocked();

                try
                {
                    SerialPort port = new SerialPort(normalizedPort, 9600, Parity.None, 8, StopBits.One);
                    port.Handshake = Handshake.None;
                    port.ReadTimeout = 500;
                    port.WriteTimeout = 500;
                    // Both lines are set low before Open, so the port opens unkeyed and only the
                    // chosen line is raised afterwards.
                    port.RtsEnable = false;
                    port.DtrEnable = false;
                    port.Open();

                    // Only the line that matches the mode is raised. Any other serial mode name
                    // leaves both lines low.
                    if (string.Equals(normalizedMode, "Serial RTS", StringComparison.OrdinalIgnoreCase))
                    {
                        port.RtsEnable = true;
                    }
                    else if (string.Equals(normalizedMode, "Serial DTR", StringComparison.OrdinalIgnoreCase))
                    {
                        port.DtrEnable = true;
                    }

                    // The handle and the active flag are stored only after Open succeeded, so the
                    // status shows "active" only for an open port.
                    soundcardPttSerialPortHandle = port;
                    soundcardPttActive = true;
                    UpdatePttStatusFromAnyThread();
                    return true;
                }
                catch (UnauthorizedAccessException)
                {
                    soundcardPttSerialPortHandle = null;
                    soundcardPttActive = false;
                    errorText = "PTT COM port busy: " + normalizedPort;
                    return false;
                }
                catch (IOException ex)
                {
                    soundcardPttSerialPortHandle = null;
                    soundcardPttActive = false;
                    errorText = "PTT COM port error " + normalizedPort + ": " + ex.Message;
                    return false;
                }
                catch (Exception ex)
                {
                    soundcardPttSerialPortHandle = null;
                    soundcardPttActive = false;
                    errorText = "PTT open failed " + normalizedPort + ": " + ex.Message;
                    return false;
                }
            }
        }

        /// <summary>
        /// Takes soundcardPttLock itself; the Locked variant is for code that already holds the
        /// lock, as ActivateSoundcardSerialPtt does.
        /// </summary>
        private void DeactivateSoundcardSerialPtt()
        {
            lock (soundcardPttLock)
            {
                DeactivateSoundcardSerialPttLocked();
            }
        }

        /// <summary>
        /// Requires soundcardPttLock to be held. It detaches the handle and clears the flag before
        /// touching the port, so the status reads inactive even if the teardown below fails.
        /// Lowering the lines, Close and Dispose each sit in their own try, so a failure in one
        /// step does not skip the later ones. With no handle held, it only resets the fields and
        /// the status.
        /// </summary>
        private void DeactivateSoundcardSerialPttLocked()
        {
            SerialPort port = soundcardPttSerialPortHandle;
            soundcardPttSerialPortHandle = null;
            soundcardPttActive = false;
            UpdatePttStatusFromAnyThread();

            if (port == null)
            {
                return;
            }

            try
            {
                if (port.IsOpen)
                {
                    // The lines are dropped explicitly before Close, so the radio unkeys even if
                    // Close throws.
                    port.RtsEnable = false;
                    port.DtrEnable = false;
                }
            }
            catch
            {
            }

            try
            {
                if (port.IsOpen)
                {
                    port.Close();
                }
            }
            catch
            {
            }

            try
            {
                port.Dispose();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Appends " active" to the base PTT text while the serial line is keyed.
        /// </summary>
        private string BuildSoundcardPttRuntimeText()
        {
            string basePttText = BuildPttStatusText();
            if (soundcardPttActive)
            {
                return basePttText + " active";
            }

            return basePttText;
        }

        /// <summary>
        /// Strips a leading "PTT " so the TNC label does not repeat the word. For example, "PTT
        /// Serial RTS active" becomes "Serial RTS active".
        /// </summary>
        private string BuildTncStatusPttText()
        {
            string fullPttText = BuildSoundcardPttRuntimeText();
            if (fullPttText.StartsWith("PTT ", StringComparison.OrdinalIgnoreCase))
            {
                return fullPttText.Substring(4);
            }

            return fullPttText;
        }

        /// <summary>
        /// Can be reached from threads other than the UI thread, such as the PTT paths. When needed
        /// it re-posts itself with BeginInvoke and returns, so the label updates always run on the
        /// UI thread. If BeginInvoke throws, for example because no window handle exists, that one
        /// update is dropped.
        /// </summary>
        private void UpdatePttStatusFromAnyThread()
        {
            if (IsDisposed)
            {
                return;
            }

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(UpdatePttStatusFromAnyThread));
                }
                catch
                {
                }
                return;
            }

            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        private void BtnRepeater_Click(object sender, EventArgs e)
        {
            ShowRepeaterView();
        }

        /// <summary>
        /// RepeaterView is created once and reused. Its event subscription, bridge timer and
        /// toolbar refresh happen only on first creation, so later clicks do not subscribe twice.
        /// Each call then makes the view the host's only child. Controls.Clear removes the previous
        /// views without disposing them.
        /// </summary>
        private void ShowRepeaterView()
        {
            if (mainContentHost == null)
            {
                return;
            }

            if (repeaterViewControl == null)
            {
                repeaterViewControl = new RepeaterView();
                repeaterViewControl.RfRepeatRequested += RepeaterViewControl_RfRepeatRequested;
                EnsureRepeaterPacketMonitorBridgeTimer();
                RefreshToolbarFeatureIndicators();
            }

            EnsureRepeaterLeaveGuard();

            // Suspending layout around Clear and Add avoids a layout pass on the empty host.
            mainContentHost.SuspendLayout();
            mainContentHost.Controls.Clear();
            repeaterViewControl.Dock = DockStyle.Fill;
            mainContentHost.Controls.Add(repeaterViewControl);
            repeaterViewControl.BringToFront();
            mainContentHost.ResumeLayout();

            repeaterViewControl.FocusInitialControl();
            // Pushes the current GPS position right away instead of waiting for the next timer
            // tick.
            SyncGpsPositionToRepeaterView();
        }

        /// <summary>
        /// Creates a single timer for the form's lifetime. It is stopped and disposed in
        /// Form1_RepeaterGuardDisposed.
        /// </summary>
        private void EnsureRepeaterPacketMonitorBridgeTimer()
        {
            if (repeaterPacketMonitorBridgeTimer != null)
            {
                return;
            }

            repeaterPacketMonitorBridgeTimer = new Timer();
            repeaterPacketMonitorBridgeTimer.Interval = 400;
            repeaterPacketMonitorBridgeTimer.Tick += RepeaterPacketMonitorBridgeTimer_Tick;
            repeaterPacketMonitorBridgeTimer.Start();
        }

        /// <summary>
        /// Runs every 400 ms. It uses repeaterPacketMonitorBridgeWasEnabled as an edge detector.
        /// When the repeater turns off, the seen-row set is cleared once. On the first tick after
        /// it turns on, every row already in the grid is marked as seen and nothing is fed, so
        /// traffic heard before enabling is never repeated. On later ticks, only rows with a new
        /// signature reach the repeater.
        /// </summary>
        private void RepeaterPacketMonitorBridgeTimer_Tick(object sender, EventArgs e)
        {
            RefreshToolbarFeatureIndicators();

            if (repeaterViewControl == null)
            {
                return;
            }

            SyncGpsPositionToRepeaterView();

            if (!repeaterViewControl.IsRepeaterEnabled)
            {
                if (repeaterPacketMonitorBridgeWasEnabled)
                {
                    repeaterPacketMonitorBridgeWasEnabled = false;
                    repeaterSeenPacketMonitorRows.Clear();
                }
                return;
            }

            if (!repeaterPacketMonitorBridgeWasEnabled)
            {
                repeaterPacketMonitorBridgeWasEnabled = true;
                SeedRepeaterPacketMonitorBridgeRows();
                return;
            }

            ProcessNewPacketMonitorRowsForRepeater();
        }

        /// <summary>
        /// Pushes a position only when there was no previous fix, when a stored value is NaN, or
        /// when latitude or longitude moved by more than 0.000001 degrees (about 0.1 m of
        /// latitude). When the fix is lost, the view is cleared once and the stored values become
        /// NaN, so the next fix is always pushed.
        /// </summary>
        private void SyncGpsPositionToRepeaterView()
        {
            if (repeaterViewControl == null)
            {
                return;
            }

            double latitude;
            double longitude;

            if (gpsHasFix && TryParseGpsCoordinates(out latitude, out longitude))
            {
                // For example, a last latitude of 52.000000 and a new one of 52.0000005 differ by
                // 5e-7, so nothing is sent. A new latitude of 52.000002 would be sent.
                if (!repeaterGpsBridgeHadFix ||
                    double.IsNaN(repeaterGpsBridgeLastLatitude) ||
                    double.IsNaN(repeaterGpsBridgeLastLongitude) ||
                    Math.Abs(repeaterGpsBridgeLastLatitude - latitude) > 0.000001 ||
                    Math.Abs(repeaterGpsBridgeLastLongitude - longitude) > 0.000001)
                {
                    repeaterViewControl.SetGpsPositionFix(latitude, longitude);
                    repeaterGpsBridgeLastLatitude = latitude;
                    repeaterGpsBridgeLastLongitude = longitude;
                }
                repeaterGpsBridgeHadFix = true;
                return;
            }

            // The view's own flag is checked too, so a fix held by the view is cleared even when
            // this bridge did not record one.
            if (repeaterGpsBridgeHadFix || repeaterViewControl.HasGpsPositionFix)
            {
                repeaterViewControl.ClearGpsPositionFix();
            }
            repeaterGpsBridgeHadFix = false;
            repeaterGpsBridgeLastLatitude = double.NaN;
            repeaterGpsBridgeLastLongitude = double.NaN;
        }

        /// <summary>
        /// Marks every current grid row as already handled. The new-row placeholder and rows
        /// without a signature are skipped.
        /// </summary>
        private void SeedRepeaterPacketMonitorBridgeRows()
        {
            repeaterSeenPacketMonitorRows.Clear();

            if (packetMonitorGrid == null)
            {
                return;
            }

            foreach (DataGridViewRow row in packetMonitorGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string rowSignature = BuildRepeaterPacketMonitorRowSignature(row);
                if (rowSignature.Length > 0)
                {
                    repeaterSeenPacketMonitorRows.Add(rowSignature);
                }
            }
        }

        /// <summary>
        /// Scans the whole grid on every tick. A row is identified by its first six trimmed cells
        /// joined with tabs, so rows with identical text in all six cells count as one, and only
        /// the first is fed.
        /// </summary>
        private void ProcessNewPacketMonitorRowsForRepeater()
        {
            if (packetMonitorGrid == null || repeaterViewControl == null || !repeaterViewControl.IsRepeaterEnabled)
            {
                return;
            }

            foreach (DataGridViewRow row in packetMonitorGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string rowSignature = BuildRepeaterPacketMonitorRowSignature(row);
                if (rowSignature.Length == 0 || repeaterSeenPacketMonitorRows.Contains(rowSignature))
                {
                    continue;
                }

                repeaterSeenPacketMonitorRows.Add(rowSignature);
                FeedPacketMonitorRowToRepeater(row);
            }

            // The new rows of this tick have already been fed before the reseed. Reseeding keeps
            // only the signatures of rows still in the grid, which bounds the set by the grid
            // size.
            if (repeaterSeenPacketMonitorRows.Count > 5000)
            {
                SeedRepeaterPacketMonitorBridgeRows();
            }
        }

        /// <summary>
        /// Expects columns 1 to 5 to hold source, destination, path, type and info; column 0 is
        /// used only in the signature. Rows without a source or destination are skipped. A row
        /// passes only when its type is empty, "UI" or "BEACON" in any case; "I" or "SABM" rows,
        /// for example, are dropped.
        /// </summary>
        private void FeedPacketMonitorRowToRepeater(DataGridViewRow row)
        {
            if (repeaterViewControl == null || row == null || row.Cells.Count < 6)
            {
                return;
            }

            string source = GetRepeaterPacketMonitorCellText(row, 1);
            string destination = GetRepeaterPacketMonitorCellText(row, 2);
            string path = GetRepeaterPacketMonitorCellText(row, 3);
            string type = GetRepeaterPacketMonitorCellText(row, 4);
            string info = GetRepeaterPacketMonitorCellText(row, 5);

            if (source.Length == 0 || destination.Length == 0)
            {
                return;
            }

            string typeUpper = type.Trim().ToUpperInvariant();
            if (typeUpper.Length > 0 &&
                !string.Equals(typeUpper, "UI", StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(typeUpper, "BEACON", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            repeaterViewControl.ProcessReceivedAprsUiFrame(source, destination, path, info);
        }

        /// <summary>
        /// Returns empty for rows with fewer than six cells, and callers treat empty as "skip".
        /// </summary>
        private string BuildRepeaterPacketMonitorRowSignature(DataGridViewRow row)
        {
            if (row == null || row.Cells.Count < 6)
            {
                return string.Empty;
            }

            return
                GetRepeaterPacketMonitorCellText(row, 0) + "\t" +
                GetRepeaterPacketMonitorCellText(row, 1) + "\t" +
                GetRepeaterPacketMonitorCellText(row, 2) + "\t" +
                GetRepeaterPacketMonitorCellText(row, 3) + "\t" +
                GetRepeaterPacketMonitorCellText(row, 4) + "\t" +
                GetRepeaterPacketMonitorCellText(row, 5);
        }

        /// <summary>
        /// Returns empty for a null row, an index out of range or a null value; otherwise it
        /// returns the value's ToString, trimmed.
        /// </summary>
        private static string GetRepeaterPacketMonitorCellText(DataGridViewRow row, int index)
        {
            if (row == null || index < 0 || index >= row.Cells.Count || row.Cells[index].Value == null)
            {
                return string.Empty;
            }

            return row.Cells[index].Value.ToString().Trim();
        }

        /// <summary>
        /// Builds the TNC2 text, transmits it, and reports the result back on the event args
        /// through MarkSent or MarkFailed. A blank error is replaced with "RF TX failed". The TX
        /// counter and the status are updated only on success.
        /// </summary>
        private void RepeaterViewControl_RfRepeatRequested(object sender, RepeaterRfRepeatRequestEventArgs e)
        {
            if (e == null)
            {
                return;
            }

            string tnc2Line = BuildRepeaterTnc2Line(e.Source, e.Destination, e.Path, e.InformationText);
            string errorText;
            if (!TrySendAprsRfFrame(e.Source, e.Destination, e.Path, e.InformationText, tnc2Line, out errorText))
            {
                e.MarkFailed(string.IsNullOrWhiteSpace(errorText) ? "RF TX failed" : errorText);
                return;
            }

            e.MarkSent();
            txFrameCount++;
            lastTncAction = "Repeater RF frame sent";
            MarkTxStatusForStatusBar();
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// Produces SRC&gt;DST,PATH:info with the callsigns and path trimmed and uppercased, and
        /// the info kept as given. Null parts become empty. For example, " n0call ", "apx",
        /// "wide1-1", "hi" gives "N0CALL&gt;APX,WIDE1-1:hi", and with an empty path gives
        /// "N0CALL&gt;APX:hi".
        /// </summary>
        private static string BuildRepeaterTnc2Line(string source, string destination, string path, string informationText)
        {
            string safeSource = source == null ? string.Empty : source.Trim().ToUpperInvariant();
            string safeDestination = destination == null ? string.Empty : destination.Trim().ToUpperInvariant();
            string safePath = path == null ? string.Empty : path.Trim().ToUpperInvariant();
            string safeInfo = informationText ?? string.Empty;

            if (safePath.Length > 0)
            {
                return safeSource + ">" + safeDestination + "," + safePath + ":" + safeInfo;
            }

            return safeSource + ">" + safeDestination + ":" + safeInfo;
        }

        /// <summary>
        /// Installs the message filter once per form and registers its removal on Disposed. It
        /// relies on repeaterViewControl already existing, which ShowRepeaterView ensures. The
        /// guard gets IsRepeaterViewVisible as a delegate, so visibility is evaluated when a
        /// message arrives.
        /// </summary>
        private void EnsureRepeaterLeaveGuard()
        {
            if (repeaterLeaveGuard != null)
            {
                return;
            }

            repeaterLeaveGuard = new RepeaterLeaveGuard(this, repeaterViewControl, IsRepeaterViewVisible);
            Application.AddMessageFilter(repeaterLeaveGuard);
            Disposed += Form1_RepeaterGuardDisposed;
        }

        /// <summary>
        /// The view counts as visible only while it is a child of the host, because switching views
        /// removes it from the host.
        /// </summary>
        private bool IsRepeaterViewVisible()
        {
            return mainContentHost != null &&
                   repeaterViewControl != null &&
                   mainContentHost.Controls.Contains(repeaterViewControl);
        }

        /// <summary>
        /// Application message filters stay registered beyond the form unless removed, so the
        /// filter is removed here along with the bridge timer.
        /// </summary>
        private void Form1_RepeaterGuardDisposed(object sender, EventArgs e)
        {
            if (repeaterLeaveGuard != null)
            {
                Application.RemoveMessageFilter(repeaterLeaveGuard);
                repeaterLeaveGuard = null;
            }

            if (repeaterPacketMonitorBridgeTimer != null)
            {
                repeaterPacketMonitorBridgeTimer.Stop();
                repeaterPacketMonitorBridgeTimer.Dispose();
                repeaterPacketMonitorBridgeTimer = null;
            }
        }

        /// <summary>
        /// The TNC interfaces are shut down before base.OnFormClosing raises FormClosing. This
        /// happens even if a FormClosing handler later cancels the close.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            ShutdownAllTncInterfacesForApplicationExit();
            base.OnFormClosing(e);
        }

        /// <summary>
        /// Opens the selected COM port at the selected baud rate as 8N1 without handshake. If the
        /// same port and baud are already open, it only reports that. A different open port is
        /// closed first, with its closed message. After a successful open, the KISS parameters are
        /// sent. On failure, the open-state fields are reset and the error goes to the main
        /// terminal.
        /// </summary>
        private void OpenTncSerialPort()
        {
            string normalizedPort = NormalizeComPort(selectedComPort);
            int requestedBaudRate = selectedBaudRate;

            if (normalizedPort.Length == 0)
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial open failed: no COM port selected", TerminalWarningColor());
                return;
            }

            if (IsTncSerialPortOpen())
            {
                if (string.Equals(openedTncSerialPortName, normalizedPort, StringComparison.OrdinalIgnoreCase) &&
                    openedTncSerialBaudRate == requestedBaudRate)
                {
                    lastTncAction = "Serial already open";
                    UpdateSerialStatusLabels(true);
                    UpdateTncStatusLabels();
                    AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial port already open: " + openedTncSerialPortName + " / " + openedTncSerialBaudRate.ToString(), TerminalBlueColor());
                    return;
                }

                CloseTncSerialPort(true);
            }

            try
            {
                // The RX reassembly buffer and the decode-error tracking are reset before the port
                // can deliver bytes, so leftovers from an earlier session are not joined to new
                // data.
                serialKissFrameBuffer.Clear();
                serialKissFrameStarted = false;
                lastSerialRxDecodeErrorUtc = DateTime.MinValue;
                suppressedSerialRxDecodeErrorCount = 0;
                serialRxKissLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeltaTec_RX_KISS.log");
                tncSerialPort = new SerialPort(normalizedPort, requestedBaudRate);
                tncSerialPort.DataBits = 8;
                tncSerialPort.Parity = Parity.None;
                tncSerialPort.StopBits = StopBits.One;
                tncSerialPort.Handshake = Handshake.None;
                // A short read timeout keeps the Read inside the handler brief. That handler only
                // asks for BytesToRead bytes, so Read normally returns at once.
                tncSerialPort.ReadTimeout = 50;
                tncSerialPort.WriteTimeout = 500;
                tncSerialPort.DataReceived += TncSerialPort_DataReceived;
                tncSerialPort.Open();
                // The polling thread starts only after Open, because its loop runs only while
                // IsOpen is true.
                StartDataReceivedPollingWhereNotRaised(tncSerialPort, TncSerialPort_DataReceived);

                tncSerialPortOpen = true;
                openedTncSerialPortName = normalizedPort;
                openedTncSerialBaudRate = requestedBaudRate;

                lastTncAction = "Serial open " + openedTncSerialPortName;
                UpdateStatusForSelectedTab();
                UpdateSerialStatusLabels(true);
                UpdateTncStatusLabels();
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial port opened: " + openedTncSerialPortName + " / " + openedTncSerialBaudRate.ToString(), TerminalBlueColor());
                // Sent after the open fields are set, because SendKissCommand returns early unless
                // IsTncSerialPortOpen reports the port open.
                SendKissTncInitialization();
            }
            catch (Exception ex)
            {
                tncSerialPortOpen = false;
                openedTncSerialPortName = string.Empty;
                openedTncSerialBaudRate = 0;
                lastTncAction = "Serial open failed";
                UpdateSerialStatusLabels(false);
                UpdateTncStatusLabels();
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial open failed: " + ex.Message, TerminalWarningColor());
            }
        }

        private void CloseTncSerialPort()
        {
            CloseTncSerialPort(true);
        }

        /// <summary>
        /// Captures the port name, baud rate and open state before clearing them, so the closing
        /// message can still name them. Errors during Close or Dispose are swallowed, and the rest
        /// of the teardown still runs. The partial RX frame and the outgoing transmit queue are
        /// cleared, so nothing queued is sent later on another port.
        /// </summary>
        private void CloseTncSerialPort(bool showTerminalMessage)
        {
            string closingPort = openedTncSerialPortName;
            int closingBaudRate = openedTncSerialBaudRate;
            bool wasOpen = IsTncSerialPortOpen();

            try
            {
                if (tncSerialPort != null)
                {
                    // Detaching the handler before Close stops further RX dispatch. The Mono
                    // polling loop ends once IsOpen turns false.
                    tncSerialPort.DataReceived -= TncSerialPort_DataReceived;

                    if (tncSerialPort.IsOpen)
                    {
                        tncSerialPort.Close();
                    }

                    tncSerialPort.Dispose();
                    tncSerialPort = null;
                }
            }
            catch
            {
            }

            serialKissFrameBuffer.Clear();
            serialKissFrameStarted = false;
            ClearOutgoingTransmitQueue();

            tncSerialPortOpen = false;
            openedTncSerialPortName = string.Empty;
            openedTncSerialBaudRate = 0;
            lastTncAction = "Serial closed";
            UpdateStatusForSelectedTab();
            UpdateSerialStatusLabels(false);
            UpdateTncStatusLabels();

            // Reports only a port that was open. Without a recorded name it falls back to
            // selectedComPort, and the baud is shown only when one was recorded.
            if (showTerminalMessage && wasOpen)
            {
                string label = closingPort.Length == 0 ? selectedComPort : closingPort;
                string baudText = closingBaudRate > 0 ? " / " + closingBaudRate.ToString() : string.Empty;
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial port closed: " + label + baudText, TerminalWarningColor());
            }
        }

        /// <summary>
        /// Sends the standard KISS parameter commands 0x01 TXDELAY and 0x04 TXTAIL, in 10 ms units,
        /// then 0x05 FullDuplex with value 0, which means half duplex. For example, txDelayMs 300
        /// is sent as 30.
        /// </summary>
        private void SendKissTncInitialization()
        {
            if (!IsTncSerialPortOpen())
            {
                return;
            }

            int kissTxDelay = MillisecondsToKissTenMillisecondUnits(txDelayMs);
            int kissTxTail = MillisecondsToKissTenMillisecondUnits(txTailMs);

            SendKissCommand(0x01, kissTxDelay);
            SendKissCommand(0x04, kissTxTail);
            SendKissCommand(0x05, 0x00);

            lastTncAction = "KISS init sent";
            UpdateTncStatusLabels();
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** KISS init sent: TXDELAY=" + txDelayMs.ToString() + " ms, TXTAIL=" + txTailMs.ToString() + " ms, CCA=" + (ccaEnabled ? "on" : "off"), TerminalBlueColor());
        }

        /// <summary>
        /// Negative input is treated as 0, and the result is capped at 255 because a KISS parameter
        /// is one byte. Math.Round rounds halves to even by default: 45 ms gives 4.5 and becomes 4,
        /// 55 ms gives 6, and 2600 ms gives 260, which is capped to 255.
        /// </summary>
        private int MillisecondsToKissTenMillisecondUnits(int milliseconds)
        {
            if (milliseconds < 0)
            {
                milliseconds = 0;
            }

            int kissValue = (int)Math.Round((double)milliseconds / 10.0);
            if (kissValue < 0)
            {
                kissValue = 0;
            }
            if (kissValue > 255)
            {
                kissValue = 255;
            }

            return kissValue;
        }

        /// <summary>
        /// Sends FEND, command, value, FEND as four raw bytes, with the value clamped to 0–255.
        /// </summary>
        private void SendKissCommand(byte command, int value)
        {
            if (!IsTncSerialPortOpen())
            {
                return;
            }

            if (value < 0)
            {
                value = 0;
            }
            if (value > 255)
            {
                value = 255;
            }

            byte[] frame = new byte[4];
            frame[0] = 0xC0;
            frame[1] = command;
            frame[2] = (byte)value;
            frame[3] = 0xC0;

            try
            {
                // A write failure is reported but not rethrown, so the initialization continues
                // with the next command.
                tncSerialPort.Write(frame, 0, frame.Length);
            }
            catch (Exception ex)
            {
                lastTncAction = "KISS command failed";
                UpdateTncStatusLabels();
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** KISS command failed: " + ex.Message, TerminalWarningColor());
            }
        }

        /// <summary>
        /// Writes a frame that is already KISS-encoded; an empty frame or a closed port only
        /// updates the status. The status label reads byte 1: 0x00 is a data frame on port 0, and
        /// any other value is shown as a command. For example, C0 01 1E C0 gives "Serial TX CMD
        /// 0x01 4 bytes".
        /// </summary>
        private void WriteKissFrameToTnc(byte[] kissFrame)
        {
            if (kissFrame == null || kissFrame.Length == 0)
            {
                lastTncAction = "Serial TX skipped: empty frame";
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
                return;
            }

            if (!IsTncSerialPortOpen())
            {
                lastTncAction = "Serial TX skipped: TNC closed";
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
                return;
            }

            try
            {
                tncSerialPort.Write(kissFrame, 0, kissFrame.Length);
                int commandOrData = kissFrame.Length > 1 ? kissFrame[1] : -1;
                string commandText = commandOrData == 0x00 ? "DATA" : "CMD 0x" + commandOrData.ToString("X2");
                lastTncAction = "Serial TX " + commandText + " " + kissFrame.Length.ToString() + " bytes";
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
            }
            catch (Exception ex)
            {
                lastTncAction = "Serial TX failed";
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC serial TX failed: " + ex.Message, TerminalWarningColor());
            }
        }

                /// <summary>
                /// Runs on a serial worker thread, or on the Mono polling thread. It reads what is
                /// waiting into a new array for each call, then posts that array to the UI thread,
                /// so the reassembly state is only ever touched there. Any exception, such as the
                /// port closing mid-read or the form handle being gone, drops those bytes silently.
                /// </summary>
                private void TncSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
                {
                    try
                    {
                        if (tncSerialPort == null || !tncSerialPort.IsOpen)
                        {
                            return;
                        }

                        int count = tncSerialPort.BytesToRead;
                        if (count <= 0)
                        {
                            return;
                        }

                        // The array holds only the bytes counted; Read may return fewer, and the
                        // array is then trimmed to the bytes actually read.
                        byte[] buffer = new byte[count];
                        int bytesRead = tncSerialPort.Read(buffer, 0, buffer.Length);
                        if (bytesRead < buffer.Length)
                        {
                            Array.Resize(ref buffer, bytesRead);
                        }
                        // BeginInvoke does not wait for the UI thread, so this port thread is
                        // never blocked by UI work such as a Close running there.
                        BeginInvoke(new Action(() =>
                        {
                            HandleRawKissRxBytes(buffer);
                        }));
                    }
                    catch
                    {
                    }
                }

                /// <summary>
                /// Mono's SerialPort never raises DataReceived. There a background thread calls the
                /// handler whenever bytes wait, until the port is closed.
                /// </summary>
                private static void StartDataReceivedPollingWhereNotRaised(SerialPort port, SerialDataReceivedEventHandler handler)
                {
                    // Type.GetType("Mono.Runtime") returns non-null only under Mono; on other
                    // runtimes the DataReceived event is used.
                    if (Type.GetType("Mono.Runtime") == null)
                    {
                        return;
                    }

                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            // Loops straight back while bytes are waiting, and sleeps 10 ms when
                            // idle to avoid spinning. The handler receives null event args, which
                            // TncSerialPort_DataReceived never reads.
                            while (port.IsOpen)
                            {
                                if (port.BytesToRead > 0)
                                {
                                    handler(port, null!);
                                }
                                else
                                {
                                    Thread.Sleep(10);
                                }
                            }
                        }
                        catch
                        {
                            // The port was closed or disposed while polling.
                        }
                    });
                    thread.IsBackground = true;
                    thread.Start();
                }

                /// <summary>
                /// Runs on the UI thread and feeds the bytes in order, so one frame can span
                /// several chunks and one chunk can hold several frames.
                /// </summary>
                private void HandleRawKissRxBytes(byte[] buffer)
                {
                    if (buffer == null || buffer.Length == 0)
                    {
                        return;
                    }

                    lastTncAction = "Serial RX raw " + buffer.Length.ToString() + " bytes";
                    UpdateTncStatusLabels();

                    for (int i = 0; i < buffer.Length; i++)
                    {
                        ProcessIncomingKissByte(buffer[i]);
                    }
                }

                /// <summary>
                /// Uses 0xC0 (FEND) as the frame delimiter and keeps the opening FEND in the
                /// buffer. Bytes before the first FEND are ignored. At a closing FEND, a buffer of
                /// at least three bytes is dispatched whole, including both FENDs, and the closing
                /// FEND becomes the next frame's opening FEND. For example, C0 00 41 C0 builds four
                /// bytes and is dispatched, leaving [C0]. Back-to-back C0 C0 gives only two bytes
                /// and just restarts.
                /// </summary>
                private void ProcessIncomingKissByte(byte value)
                {
                    if (value == 0xC0)
                    {
                        if (!serialKissFrameStarted)
                        {
                            serialKissFrameBuffer.Clear();
                            serialKissFrameBuffer.Add(value);
                            serialKissFrameStarted = true;
                            return;
                        }

                        serialKissFrameBuffer.Add(value);

                        if (serialKissFrameBuffer.Count >= 3)
                        {
                            // The buffer is reset before dispatch, so the next frame starts clean
                            // whatever processing does.
                            byte[] completeFrame = serialKissFrameBuffer.ToArray();
                            serialKissFrameBuffer.Clear();
                            serialKissFrameBuffer.Add(value);
                            serialKissFrameStarted = true;
                            ProcessCompleteKissRxFrame(completeFrame);
                        }
                        else
                        {
                            serialKissFrameBuffer.Clear();
                            serialKissFrameBuffer.Add(value);
                            serialKissFrameStarted = true;
                        }

                        return;
                    }

                    if (!serialKissFrameStarted)
                    {
                        return;
                    }

                    serialKissFrameBuffer.Add(value);
                    // The limit is checked after the add, so a buffer may hold 4096 bytes and the
                    // 4097th byte triggers the drop. With the started flag cleared, the rest of
                    // that frame is ignored until the next FEND.
                    if (serialKissFrameBuffer.Count > 4096)
                    {
                        serialKissFrameBuffer.Clear();
                        serialKissFrameStarted = false;
                        MarkDroppedRxPacket();
                        lastTncAction = "Serial RX frame too long";
                        UpdateTncStatusLabels();
                        AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** KISS RX frame dropped: too long", TerminalWarningColor());
                    }
                }

                /// <summary>
                /// Logs the raw frame, strips the KISS framing, decodes AX.25, logs a one-line
                /// summary, and hands the frame to the shared TNC dispatcher labelled "Serial". Any
                /// failure in decoding or dispatch goes to HandleSerialRxDecodeError with the raw
                /// frame, and in that case the decoded log entry is not written.
                /// </summary>
                private void ProcessCompleteKissRxFrame(byte[] kissFrame)
                {
                    try
                    {
                        LogSerialRxKissFrame(kissFrame, "RX RAW", string.Empty);
                        byte[] ax25Frame = DecodeKissFrame(kissFrame);
                        DecodedAx25Frame decoded = DecodeAx25Frame(ax25Frame);
                        String decodedText = decoded.From + ">" + decoded.To + FormatViaText(decoded.ViaPath) + " " + decoded.Type + " " + decoded.Info;
                        LogSerialRxKissFrame(kissFrame, "RX DECODED", decodedText);

                        string time = DateTime.UtcNow.ToString("HH:mm:ss");
                        HandleDecodedRxFrameThroughTncInterface(decoded, "Serial", time);
                        UpdateSerialStatusLabels(true);
                    }
                    catch (Exception ex)
                    {
                        HandleSerialRxDecodeError(kissFrame, ex);
                    }
                }


        /// <summary>
        /// Adds a one-line summary to the main terminal only when the frame is routed to a station
        /// tab, so frames that already land on the main tab are not shown twice.
        /// DetermineIncomingTerminalTab can open and select a tab as a side effect.
        /// </summary>
        private void AddIncomingFrameToMainTerminal(DecodedAx25Frame decodedFrame, string time)
        {
            if (decodedFrame == null)
            {
                return;
            }

            string tabName = DetermineIncomingTerminalTab(decodedFrame);
            if (string.Equals(tabName, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string terminalText = BuildIncomingFrameMainTerminalText(decodedFrame, time);
            if (terminalText.Length == 0)
            {
                return;
            }

            AddTerminalToTab(MainTerminalTabName, terminalText, GetIncomingFrameMainTerminalColor(decodedFrame.Type));
        }

        /// <summary>
        /// Formats "time  FROM&gt; TO [TYPE]" plus the via text, then ": info" when info is not
        /// blank. A blank from, to or type is shown as "?", and the type is trimmed and uppercased.
        /// </summary>
        private string BuildIncomingFrameMainTerminalText(DecodedAx25Frame decodedFrame, string time)
        {
            if (decodedFrame == null)
            {
                return string.Empty;
            }

            string from = string.IsNullOrWhiteSpace(decodedFrame.From) ? "?" : decodedFrame.From;
            string to = string.IsNullOrWhiteSpace(decodedFrame.To) ? "?" : decodedFrame.To;
            string type = string.IsNullOrWhiteSpace(decodedFrame.Type) ? "?" : decodedFrame.Type.Trim().ToUpperInvariant();
            string viaPath = FormatViaText(decodedFrame.ViaPath);

            if (!string.IsNullOrWhiteSpace(decodedFrame.Info))
            {
                return time + "  " + from + "> " + to + " [" + type + "]" + viaPath + ": " + decodedFrame.Info;
            }

            return time + "  " + from + "> " + to + " [" + type + "]" + viaPath;
        }

        private string BuildIncomingFrameSequenceText(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return string.Empty;
            }

            string type = string.IsNullOrWhiteSpace(decodedFrame.Type) ? string.Empty : decodedFrame.Type.Trim().ToUpperInvariant();
            if (type == "I")
            {
                return " " + FormatAx25SequencePair(decodedFrame.SendSequence, decodedFrame.ReceiveSequence);
            }

            if (type == "RR" || type == "RNR" || type == "REJ" || type == "SREJ")
            {
                return " NR=" + FormatAx25Sequence(decodedFrame.ReceiveSequence);
            }

            return string.Empty;
        }

        /// <summary>
        /// DISC, REJ, RNR and DM, in any case, use the warning colour; every other type uses the
        /// normal text colour.
        /// </summary>
        private Color GetIncomingFrameMainTerminalColor(string type)
        {
            string normalized = string.IsNullOrWhiteSpace(type) ? string.Empty : type.Trim().ToUpperInvariant();

            if (normalized == "DISC" || normalized == "REJ" || normalized == "RNR" || normalized == "DM")
            {
                return TerminalWarningColor();
            }

            return TerminalTextColor();
        }

        private void RouteDecodedRxFrameToTerminal(DecodedAx25Frame decodedFrame, string time)
        {
            if (decodedFrame == null)
            {
                return;
            }

            string tabName = DetermineIncomingTerminalTab(decodedFrame);
            bool incomingUaForKnownStation = IsIncomingUaForKnownStation(decodedFrame);
            HandleIncomingConnectionState(decodedFrame, time, tabName);

            // UA during SABM setup is a hidden control acknowledgement. Keep it in
            // the connection-state engine only; do not add it to the station tab.
            if (incomingUaForKnownStation)
            {
                return;
            }

            // The sequence state is reset before the UA reply is sent, so any later link with this
            // station starts from zero.
            if (IsIncomingDiscForOpenStation(decodedFrame))
            {
                string source = NormalizeCallsign(decodedFrame.From);
                ResetAx25SequenceStateForStation(source);
                SetConnectedStationTabInactive(source);
                AddTerminalToTab(source, time + "  *** DISCONNECT requested by remote " + source, TerminalWarningColor());
                SendUaReplyToIncomingDisconnect(decodedFrame, time, source);
                return;
            }

            if (IsIncomingRejForThisStation(decodedFrame))
            {
                string source = NormalizeCallsign(decodedFrame.From);
                if (!RejectInformationFrame(source, time, tabName, decodedFrame.ViaPath, decodedFrame.ReceiveSequence))
                {
                    AddTerminalToTab(tabName, time + "  *** REJ from " + source + FormatViaText(decodedFrame.ViaPath) + " - no pending I frame", TerminalWarningColor());
                }
                return;
            }

            if (IsIncomingRnrForThisStation(decodedFrame))
            {
                string source = NormalizeCallsign(decodedFrame.From);
                MarkRemoteNotReadyForInformationFrame(source, time, tabName, decodedFrame.ViaPath);
                return;
            }

            // A plain RR line is shown only when AcknowledgeInformationFrame returns false.
            if (IsIncomingRrForThisStation(decodedFrame))
            {
                string source = NormalizeCallsign(decodedFrame.From);
                if (!AcknowledgeInformationFrame(source, time, tabName, decodedFrame.ViaPath, decodedFrame.ReceiveSequence))
                {
                    AddTerminalToTab(tabName, time + "  *** RR from " + source + FormatViaText(decodedFrame.ViaPath), TerminalBlueColor());
                }
                return;
            }

            AddTerminalToTab(tabName, BuildIncomingTerminalText(decodedFrame, time), TerminalTextColor());

            // A BBS link under the BBS's direct control is acknowledged by the BBS handler, with
            // the N(R) it counts; this RR would still carry the count from before the frame.
            if (IsIncomingIFrameForThisStation(decodedFrame) && !IsFrameOnBbsControlledLink(decodedFrame))
            {
                // Automatically acknowledge received I frames with RR.
                SendRrReplyToIncomingIFrame(decodedFrame, time, tabName);
            }
        }

        
                /// <summary>
                /// Resolves the tab in order: the sender's open tab, then the destination's open
                /// tab, then possibly a new tab for the sender, and otherwise the main tab. Because
                /// the sender is checked first, a frame between two stations that both have tabs
                /// lands on the sender's tab. A new tab is a full connected tab only for SABM;
                /// other qualifying frames get a message-only tab. A new tab is also selected,
                /// which switches the visible tab.
                /// </summary>
                private string DetermineIncomingTerminalTab(DecodedAx25Frame decodedFrame)
                {
                    string from = NormalizeCallsign(decodedFrame.From);
                    string to = NormalizeCallsign(decodedFrame.To);

                    if (from.Length > 0 && IsConnectedStationOpen(from))
                    {
                        return from;
                    }

                    if (to.Length > 0 && IsConnectedStationOpen(to))
                    {
                        return to;
                    }

                    if (ShouldOpenIncomingStationTab(decodedFrame))
                    {
                        if (IsSabmFrame(decodedFrame.Type))
                        {
                            AddConnectedStationTab(from, decodedFrame.ViaPath);
                        }
                        else
                        {
                            // Non-SABM frames must never create a normal Connected station.
                            OpenMessageOnlyStationTab(from, decodedFrame.ViaPath);
                        }
                        
                        SelectTerminalTabByText(from);
                        return from;
                    }

                    return MainTerminalTabName;
                }
    }
}
