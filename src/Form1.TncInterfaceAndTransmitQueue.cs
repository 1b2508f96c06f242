/*
 * Moves AX.25 traffic between the form and whichever TNC backend the configured mode selects, and
 * draws the terminal's path overlay and answers questions about which station tab is selected.
 * Outgoing frames are normalized and queued by the QueueTransmitFrame* methods, given AX.25
 * sequence numbers at queue time, and sent one per tick of a 150 ms UI timer through
 * SendFrameToTnc. That method opens the interface on demand, builds the KISS frame and hands it to
 * the backend. It writes the frame to the terminal and packet monitor only once the backend
 * reports that transmission has started. Received frames pass through link supervision and a
 * sequence filter before they reach the terminal, message log and packet monitor. Mode changes
 * close any open backend that no longer matches, first clearing queues and releasing PTT.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Status-bar label that this file writes only for an unsupported backend. The null check
        /// below lets the status refresh run before the label exists.
        /// </summary>
        private ToolStripStatusLabel statusComLabel;
        /// <summary>
        /// Chooses which of the two overlay palettes ApplyTerminalPathOverlayTheme uses.
        /// </summary>
        private bool terminalWhiteMode = false;
        /// <summary>
        /// Tab used when a frame names no tab. Output for any other tab is also copied here.
        /// </summary>
        private const string MainTerminalTabName = "Terminal";
        private TabControl terminalTabs;
        private Panel terminalDisplayHost;
        private TerminalPathOverlayControl terminalPathOverlay;

        /// <summary>
        /// Backend names that GetCurrentTncInterfaceBackendName can return. Only Serial KISS and
        /// Sound Card can be opened or transmit. AGWPE and Simulation are recognized, but their
        /// sends report "pending". Unsupported is returned for every mode name that matches no
        /// alias.
        /// </summary>
        private const string TncInterfaceBackendSerialKiss = "Serial KISS";
        private const string TncInterfaceBackendSoundcard = "Sound Card";
        private const string TncInterfaceBackendAgwpe = "AGWPE";
        private const string TncInterfaceBackendSimulation = "Simulation";
        private const string TncInterfaceBackendUnsupported = "Unsupported";

        /// <summary>
        /// Created lazily by EnsureTransmitTimer and started on every enqueue. Each tick sends at
        /// most one frame, and the timer stops once the queue is empty.
        /// </summary>
        private Timer transmitTimer;
        /// <summary>
        /// Total of this form's queue and the soundcard queue, recomputed by
        /// UpdateTransmitQueueCount rather than counted up or down.
        /// </summary>
        private int txQueueCount = 0;

        // ============================================================
        // Main terminal - overlay flow text
        // ============================================================
        private void PositionTerminalPathOverlay()
        {
            // Positioning is skipped while either control is missing or the overlay is hidden. The
            // overlay therefore needs positioning again after it is shown.
            if (terminalDisplayHost == null || terminalPathOverlay == null || !terminalPathOverlay.Visible)
                return;

            Size textSize = TextRenderer.MeasureText(terminalPathOverlay.Caption, terminalPathOverlay.Font);
            // The width is the measured caption plus 24 px, limited to the host width minus 24,
            // with 150 px as the lower bound. For a 600 px host and a 200 px caption, maxWidth is
            // 576 and width is 224. The x position is then 600 - 224 - 8 = 368. On a host narrower
            // than 174 px, the 150 px minimum wins and the overlay overhangs.
            int maxWidth = Math.Max(150, terminalDisplayHost.ClientSize.Width - 24);
            int width = Math.Max(150, Math.Min(maxWidth, textSize.Width + 24));

            terminalPathOverlay.Size = new Size(width, 24);
            terminalPathOverlay.Location = new Point(
                Math.Max(6, terminalDisplayHost.ClientSize.Width - terminalPathOverlay.Width - 8),
                7);
            // Keeps the overlay above the terminal text, which shares the same host.
            terminalPathOverlay.BringToFront();
        }

        private void ApplyTerminalPathOverlayTheme()
        {
            if (terminalPathOverlay == null)
                return;

            // Both palettes are semi-transparent, so terminal text stays faintly visible behind
            // the caption. The light palette uses alpha 205 and the dark one uses alpha 185.
            if (terminalWhiteMode)
            {
                terminalPathOverlay.OverlayBackColor = Color.FromArgb(205, 245, 245, 245);
                terminalPathOverlay.OverlayTextColor = Color.FromArgb(90, 90, 90);
            }
            else
            {
                terminalPathOverlay.OverlayBackColor = Color.FromArgb(185, 35, 35, 35);
                terminalPathOverlay.OverlayTextColor = Color.FromArgb(185, 205, 205, 205);
            }

            // The colors are plain properties, so a repaint is forced to show them at once.
            terminalPathOverlay.Invalidate();
        }

        // ============================================================
        // Connected station tabs
        // ============================================================
        private bool IsConnectedStationOpen(string callsign)
        {
            // An empty normalized callsign is never open. A callsign whose tab is listed but
            // marked inactive also counts as not open.
            string normalized = NormalizeCallsign(callsign);

            if (normalized.Length == 0)
                return false;

            foreach (string tab in connectedStationTabs)
            {
                // Tab names are compared case-insensitively, and the inactive state is looked up
                // by the normalized callsign.
                if (string.Equals(tab, normalized, StringComparison.OrdinalIgnoreCase))
                    return !IsStationTabInactive(normalized);
            }

            return false;
        }

        private bool IsAnyStationTabSelected()
        {
            if (terminalTabs == null || terminalTabs.SelectedTab == null)
                return false;

            // The tab caption is normalized like a callsign. The main tab is excluded by comparing
            // it case-insensitively to "TERMINAL".
            string selected = NormalizeCallsign(terminalTabs.SelectedTab.Text);

            if (selected.Length == 0 || string.Equals(selected, "TERMINAL", StringComparison.OrdinalIgnoreCase))
                return false;

            // Unlike IsConnectedStationTabSelected, this returns true for inactive station tabs as
            // well.
            foreach (string tab in connectedStationTabs)
            {
                if (string.Equals(tab, selected, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        private bool IsInactiveStationTabSelected()
        {
            if (terminalTabs == null || terminalTabs.SelectedTab == null)
                return false;

            string selected = NormalizeCallsign(terminalTabs.SelectedTab.Text);

            if (selected.Length == 0 || string.Equals(selected, "TERMINAL", StringComparison.OrdinalIgnoreCase))
                return false;

            // This does not check connectedStationTabs. Any non-main tab is reported by its
            // inactive state alone.
            return IsStationTabInactive(selected);
        }

        private bool IsConnectedStationTabSelected()
        {
            if (terminalTabs == null || terminalTabs.SelectedTab == null)
                return false;

            string selected = NormalizeCallsign(terminalTabs.SelectedTab.Text);

            if (selected.Length == 0 || string.Equals(selected, "TERMINAL", StringComparison.OrdinalIgnoreCase))
                return false;

            foreach (string tab in connectedStationTabs)
            {
                if (string.Equals(tab, selected, StringComparison.OrdinalIgnoreCase))
                    return !IsStationTabInactive(selected);
            }

            return false;
        }

        /// <summary>
        /// Gives one received frame its full RX handling, in a fixed order. Supervision and tab
        /// lifetime are refreshed first, then the sequence filter runs, then the frame is routed,
        /// and finally the status displays are refreshed.
        /// </summary>
        private void HandleDecodedRxFrameThroughTncInterface(DecodedAx25Frame decodedFrame, string sourceName, string time)
        {
            if (decodedFrame == null)
                return;

            // Blank source names fall back to "TNC", and a missing time falls back to the current
            // UTC time as HH:mm:ss.
            string source = string.IsNullOrWhiteSpace(sourceName) ? "TNC" : sourceName.Trim();
            string displayTime = string.IsNullOrWhiteSpace(time) ? DateTime.UtcNow.ToString("HH:mm:ss") : time;

            // These run before the sequence filter, so a frame the filter rejects still counts as
            // activity for the link and the message-only tab.
            TouchLinkSupervisionFromIncomingFrame(decodedFrame);
            TouchMessageOnlyTabTtlFromIncomingFrame(decodedFrame);
            IncomingInformationFrameSequenceResult sequenceResult = CheckIncomingInformationFrameSequence(decodedFrame);
            // When the filter reports that it handled the frame itself, the terminal, main
            // terminal and message-log steps below are skipped.
            bool handledSequenceAction = HandleIncomingInformationFrameSequenceFilter(decodedFrame, displayTime, sequenceResult);

            if (!handledSequenceAction)
            {
                // The frame goes to its routed tab and to the main terminal. It is added to the
                // message log only if ShouldAddDecodedFrameToMessageLog accepts it.
                RouteDecodedRxFrameToTerminal(decodedFrame, displayTime);
                AddIncomingFrameToMainTerminal(decodedFrame, displayTime);

                if (ShouldAddDecodedFrameToMessageLog(decodedFrame))
                {
                    AddMessageLogRow("RX", decodedFrame.From, decodedFrame.To, decodedFrame.ViaPath, decodedFrame.Type, decodedFrame.Info);
                }
            }

            // The TNC Monitor should still see OOS frames even when they are
            // rejected from the terminal/message path.
            AddPacketMonitorRow(displayTime, decodedFrame.From, decodedFrame.To, decodedFrame.ViaPath, decodedFrame.Type, decodedFrame.Info);

            // Short action text shown in the TNC status labels, for example "TNC RX I" followed by
            // the source callsign.
            lastTncAction = source + " RX " + decodedFrame.Type + " " + decodedFrame.From;

            UpdateStatusForSelectedTab();
            UpdateDisconnectButtonState();
            UpdateTncStatusLabels();
        }

        /// <summary>
        /// Dispatches the open to the backend that matches the configured mode. For every other
        /// backend, the failure is recorded and a warning line is written to the main terminal. The
        /// status displays are refreshed on every path.
        /// </summary>
        private void OpenCurrentTncInterface()
        {
            string backendName = GetCurrentTncInterfaceBackendName();

            if (string.Equals(backendName, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
            {
                OpenTncSerialPort();
                SynchronizeCurrentTncInterfaceStatus();
                return;
            }

            if (string.Equals(backendName, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
            {
                OpenSoundcardTncBackend();
                SynchronizeCurrentTncInterfaceStatus();
                return;
            }

            lastTncAction = "Open failed: unsupported TNC backend " + backendName;
            SynchronizeCurrentTncInterfaceStatus();
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** TNC open failed: unsupported backend " + backendName, TerminalWarningColor());
        }

        /// <summary>
        /// Closes the matching backend. An unsupported backend is only noted in lastTncAction, with
        /// no terminal line.
        /// </summary>
        private void CloseCurrentTncInterface()
        {
            string backendName = GetCurrentTncInterfaceBackendName();

            if (string.Equals(backendName, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
            {
                CloseTncSerialPort();
                SynchronizeCurrentTncInterfaceStatus();
                return;
            }

            if (string.Equals(backendName, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
            {
                // Passes true here, whereas the mode-switch paths below pass false.
                CloseSoundcardTncBackend(true);
                SynchronizeCurrentTncInterfaceStatus();
                return;
            }

            lastTncAction = "Close ignored: unsupported TNC backend " + backendName;
            SynchronizeCurrentTncInterfaceStatus();
        }

        /// <summary>
        /// May be called from any thread. Off the UI thread, it re-posts itself with BeginInvoke
        /// and returns. An exception from BeginInvoke is swallowed and that refresh is dropped. A
        /// disposed form is skipped entirely.
        /// </summary>
        private void SynchronizeCurrentTncInterfaceStatus()
        {
            if (IsDisposed)
                return;

            if (InvokeRequired)
            {
                try
                {
                    BeginInvoke(new Action(SynchronizeCurrentTncInterfaceStatus));
                }
                catch
                {
                }

                return;
            }

            UpdateCurrentTncInterfaceStatusLabels();
            UpdateSettingsStatusLabels();
            UpdateStatusForSelectedTab();
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// Only Serial KISS and Sound Card can report open. Every other backend is always closed,
        /// which makes EnsureCurrentTncInterfaceReadyForTx fail for them.
        /// </summary>
        private bool IsCurrentTncInterfaceOpen()
        {
            string backendName = GetCurrentTncInterfaceBackendName();

            if (string.Equals(backendName, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
                return IsTncSerialPortOpen();

            if (string.Equals(backendName, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
                return IsSoundcardTncBackendOpen();

            return false;
        }

        /// <summary>
        /// Serial KISS and Sound Card use their own label updaters. Any other backend gets an
        /// orange "Unsupported" label.
        /// </summary>
        private void UpdateCurrentTncInterfaceStatusLabels()
        {
            if (IsSerialKissTncInterfaceActive())
            {
                UpdateSerialStatusLabels(IsTncSerialPortOpen());
                return;
            }

            if (IsSoundcardTncInterfaceSelected())
            {
                UpdateSoundcardTncStatusLabels(IsSoundcardTncBackendOpen());
                return;
            }

            if (statusComLabel != null)
            {
                statusComLabel.Text = "●  " + GetCurrentTncInterfaceBackendName() + "  Unsupported";
                statusComLabel.ForeColor = Color.DarkOrange;
            }
        }

        /// <summary>
        /// Sound Card builds its own port text. Every other backend shows the selected COM port,
        /// even when it does not use one.
        /// </summary>
        private string GetCurrentTncPortStatusText()
        {
            if (IsSoundcardTncInterfaceSelected())
                return BuildSoundcardTncPortStatusText();

            return selectedComPort;
        }

        /// <summary>
        /// The baud text is shown for every backend.
        /// </summary>
        private string GetCurrentTncBaudStatusText()
        {
            return selectedBaudRate + " bps";
        }

        /// <summary>
        /// Sound Card supplies its own mode text. Serial KISS reports connected or disconnected
        /// from the port state. Anything else is labelled unsupported.
        /// </summary>
        private string BuildCurrentTncStateStatusText()
        {
            string backendName = GetCurrentTncInterfaceBackendName();

            if (string.Equals(backendName, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
                return BuildSoundcardModeStatusText();

            if (string.Equals(backendName, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
            {
                if (!IsTncSerialPortOpen())
                    return "TNC disconnected";

                return "TNC connected";
            }

            return backendName + " unsupported";
        }

        /// <summary>
        /// Returns true only when a backend accepted the frame. actualTxStarted tells the caller
        /// whether to log the frame as transmitted now. An empty KISS frame fails before any
        /// backend is chosen.
        /// </summary>
        private bool SendKissFrameThroughTncInterface(OutgoingFrame frame, byte[] kissFrame, out bool actualTxStarted)
        {
            actualTxStarted = false;

            if (kissFrame == null || kissFrame.Length == 0)
            {
                lastTncAction = "TX failed: empty TNC frame";
                return false;
            }

            string backendName = GetCurrentTncInterfaceBackendName();

            if (string.Equals(backendName, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
            {
                // For serial KISS, the frame counts as started as soon as the write call returns.
                WriteKissFrameToTnc(kissFrame);
                actualTxStarted = true;
                return true;
            }

            // These strings are used only in status messages. A null frame is allowed and is shown
            // as "frame" with no target.
            string displayType = frame == null || string.IsNullOrWhiteSpace(frame.Type)
                ? "frame"
                : frame.Type.Trim().ToUpperInvariant();

            string target = frame == null || string.IsNullOrWhiteSpace(frame.To)
                ? string.Empty
                : " " + frame.To;

            if (string.Equals(backendName, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
                return SendKissFrameThroughSoundcardTncBackend(frame, kissFrame, displayType, target, out actualTxStarted);

            if (string.Equals(backendName, TncInterfaceBackendAgwpe, StringComparison.OrdinalIgnoreCase))
            {
                lastTncAction = "TX pending: AGWPE backend not implemented for " + displayType + target;
                return false;
            }

            if (string.Equals(backendName, TncInterfaceBackendSimulation, StringComparison.OrdinalIgnoreCase))
            {
                lastTncAction = "TX pending: Simulation backend not implemented for " + displayType + target;
                return false;
            }

            lastTncAction = "TX failed: unsupported TNC backend " + backendName + " for " + displayType + target;
            return false;
        }

        /// <summary>
        /// Maps the normalized configured mode, case-insensitively, to one backend name. "KISS TNC"
        /// and "Serial TNC" map to Serial KISS, and "Soundcard" and "Sound Card modem" map to Sound
        /// Card. The alias table must be kept identical to the one in
        /// GetTncInterfaceBackendNameForMode.
        /// </summary>
        private string GetCurrentTncInterfaceBackendName()
        {
            string mode = GetConfiguredTncModeName();

            if (string.Equals(mode, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "KISS TNC", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "Serial TNC", StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSerialKiss;

            if (string.Equals(mode, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "Soundcard modem", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "Soundcard", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(mode, "Sound Card modem", StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSoundcard;

            if (string.Equals(mode, TncInterfaceBackendAgwpe, StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendAgwpe;

            if (string.Equals(mode, TncInterfaceBackendSimulation, StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSimulation;

            return TncInterfaceBackendUnsupported;
        }

        private string GetConfiguredTncModeName()
        {
            // The mode comes from selectedTncMode, so backend choice follows that field at the
            // moment of each call.
            return NormalizeTncModeName(selectedTncMode);
        }

        private bool IsSerialKissTncInterfaceActive()
        {
            return string.Equals(GetCurrentTncInterfaceBackendName(), TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsSoundcardTncInterfaceSelected()
        {
            return string.Equals(GetCurrentTncInterfaceBackendName(), TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase);
        }

        private string BuildTncInterfaceStatusText()
        {
            // Combines the configured mode name with the backend it resolves to, joined by an
            // arrow.
            return GetConfiguredTncModeName() + " -> " + GetCurrentTncInterfaceBackendName();
        }

        /// <summary>
        /// Runs before a new mode is applied and closes whatever would conflict with it. Backends,
        /// not raw mode names, are compared, so switching between two aliases of the same backend
        /// is not a mode change. Nothing happens while neither backend is open.
        /// </summary>
        private void PrepareTncModeChangeBeforeApply(string newTncMode)
        {
            string oldBackend = GetCurrentTncInterfaceBackendName();
            string newBackend = GetTncInterfaceBackendNameForMode(newTncMode);
            bool modeChanged = !string.Equals(oldBackend, newBackend, StringComparison.OrdinalIgnoreCase);
            bool anyOpen = IsAnyTncInterfaceOpenForModeSwitch();
            bool changedSomething = false;

            if (!anyOpen)
                return;

            if (modeChanged)
            {
                // Mode changes are a hard boundary. Do not leave a hidden
                // serial TNC open while Soundcard mode becomes active, and do
                // not leave Soundcard/SerialPTT active while KISS TNC becomes
                // active.
                CloseBothTncBackendsForModeSwitch();
                changedSomething = true;
            }
            else if (string.Equals(newBackend, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase))
            {
                if (IsTncSerialPortOpen())
                {
                    StopTncActivityBeforeModeBackendClose();
                    CloseTncSerialPort(false);
                    changedSomething = true;
                }
            }
            else if (string.Equals(newBackend, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase))
            {
                if (IsSoundcardTncBackendOpen())
                {
                    StopTncActivityBeforeModeBackendClose();
                    CloseSoundcardTncBackend(false);
                    changedSomething = true;
                }
            }

            // When no backend was closed, neither lastTncAction nor the labels change.
            if (!changedSomething)
                return;

            lastTncAction = modeChanged
                ? "TNC mode changed: " + oldBackend + " -> " + newBackend
                : "TNC backend cleanup: " + newBackend;

            SynchronizeCurrentTncInterfaceStatus();
        }

        /// <summary>
        /// Closes both backends when either is open. When neither is open, only the status is
        /// refreshed and lastTncAction is kept.
        /// </summary>
        private void CloseAllTncInterfacesFromSetup()
        {
            if (!IsAnyTncInterfaceOpenForModeSwitch())
            {
                SynchronizeCurrentTncInterfaceStatus();
                return;
            }

            CloseBothTncBackendsForModeSwitch();
            lastTncAction = "TNC closed";
            SynchronizeCurrentTncInterfaceStatus();
        }

        private void CloseBothTncBackendsForModeSwitch()
        {
            // Queues and PTT are stopped before any port closes, so no queued frame is sent into a
            // backend as it shuts.
            StopTncActivityBeforeModeBackendClose();

            // Each close runs in its own try, so an exception while closing the soundcard backend
            // does not prevent the serial port from closing.
            try
            {
                CloseSoundcardTncBackend(false);
            }
            catch
            {
            }

            try
            {
                CloseTncSerialPort(false);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Stops the test tone, clears both transmit queues and releases soundcard serial PTT, in
        /// that order. Each step is guarded separately, so one failure does not skip the rest.
        /// </summary>
        private void StopTncActivityBeforeModeBackendClose()
        {
            try
            {
                StopSoundcardSetupTestTone();
            }
            catch
            {
            }

            try
            {
                ClearAllTransmitQueuesForInterfaceStop();
            }
            catch
            {
            }

            try
            {
                DeactivateSoundcardSerialPtt();
            }
            catch
            {
            }
        }

        private bool IsAnyTncInterfaceOpenForModeSwitch()
        {
            return IsTncSerialPortOpen() || IsSoundcardTncBackendOpen();
        }

        /// <summary>
        /// Resolves an arbitrary mode name with the same alias table that
        /// GetCurrentTncInterfaceBackendName uses. This lets PrepareTncModeChangeBeforeApply
        /// compare old and new backends before selectedTncMode changes.
        /// </summary>
        private string GetTncInterfaceBackendNameForMode(string modeName)
        {
            string normalized = NormalizeTncModeName(modeName);

            if (string.Equals(normalized, TncInterfaceBackendSerialKiss, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "KISS TNC", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Serial TNC", StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSerialKiss;

            if (string.Equals(normalized, TncInterfaceBackendSoundcard, StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Soundcard modem", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Soundcard", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(normalized, "Sound Card modem", StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSoundcard;

            if (string.Equals(normalized, TncInterfaceBackendAgwpe, StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendAgwpe;

            if (string.Equals(normalized, TncInterfaceBackendSimulation, StringComparison.OrdinalIgnoreCase))
                return TncInterfaceBackendSimulation;

            return TncInterfaceBackendUnsupported;
        }

        /// <summary>
        /// Idempotent. This is a Windows Forms timer, so ticks run on the UI thread alongside the
        /// rest of the form's queue handling.
        /// </summary>
        private void EnsureTransmitTimer()
        {
            if (transmitTimer != null)
                return;

            transmitTimer = new Timer();
            // Default KISS data frame transmit rate: one frame every 150 ms.
            transmitTimer.Interval = 150;
            transmitTimer.Tick += TransmitTimer_Tick;
        }

        private void TransmitTimer_Tick(object sender, EventArgs e)
        {
            ProcessNextTransmitFrame();
        }

        /// <summary>
        /// A sequence argument of -1 means "not given", so numbers are assigned when the frame is
        /// queued.
        /// </summary>
        private void QueueTransmitFrame(string to, string viaPath, string type, string info, string terminalTab, string terminalText, Color terminalColor)
        {
            QueueTransmitFrameFromWithSequence(GetLocalCallsign(), to, viaPath, type, info, terminalTab, terminalText, terminalColor, -1, -1);
        }

        private void QueueTransmitFrameWithSequence(string to, string viaPath, string type, string info, string terminalTab, string terminalText, Color terminalColor, int sendSequence, int receiveSequence)
        {
            QueueTransmitFrameFromWithSequence(GetLocalCallsign(), to, viaPath, type, info, terminalTab, terminalText, terminalColor, sendSequence, receiveSequence);
        }

        private void QueueTransmitFrameFrom(string from, string to, string viaPath, string type, string info, string terminalTab, string terminalText, Color terminalColor)
        {
            QueueTransmitFrameFromWithSequence(from, to, viaPath, type, info, terminalTab, terminalText, terminalColor, -1, -1);
        }

        /// <summary>
        /// The destination is required, and a blank one drops the frame silently. A blank sender
        /// falls back to the local callsign, and the frame is also dropped if that is blank. The
        /// type defaults to "UI" and is upper-cased, and null text becomes empty.
        /// </summary>
        private void QueueTransmitFrameFromWithSequence(string from, string to, string viaPath, string type, string info, string terminalTab, string terminalText, Color terminalColor, int sendSequence, int receiveSequence)
        {
            string normalizedTo = NormalizeCallsign(to);

            if (normalizedTo.Length == 0)
                return;

            string normalizedFrom = NormalizeCallsign(from);

            if (normalizedFrom.Length == 0)
                normalizedFrom = NormalizeCallsign(GetLocalCallsign());

            if (normalizedFrom.Length == 0)
                return;

            string normalizedViaPath = NormalizeViaPath(viaPath);
            string normalizedType = string.IsNullOrWhiteSpace(type) ? "UI" : type.Trim().ToUpperInvariant();
            string normalizedInfo = info == null ? string.Empty : info;
            int normalizedSendSequence = NormalizeAx25SequenceValue(sendSequence);
            int normalizedReceiveSequence = NormalizeAx25SequenceValue(receiveSequence);

            if (normalizedType == "I" && normalizedSendSequence < 0)
                normalizedSendSequence = GetNextAx25SendSequence(normalizedTo);

            // Frame types that IsAx25NumberedFrameType accepts, and that have no explicit N(R),
            // get the station's current receive sequence.
            if (IsAx25NumberedFrameType(normalizedType) && normalizedReceiveSequence < 0)
                normalizedReceiveSequence = GetAx25ReceiveSequence(normalizedTo);

            OutgoingFrame frame = new OutgoingFrame(
                normalizedFrom,
                normalizedTo,
                normalizedViaPath,
                normalizedType,
                normalizedInfo,
                string.IsNullOrWhiteSpace(terminalTab) ? MainTerminalTabName : terminalTab,
                terminalText == null ? string.Empty : terminalText,
                terminalColor,
                normalizedSendSequence,
                normalizedReceiveSequence);

            // The timer starts on every enqueue, so the first frame goes out on the next tick, up
            // to 150 ms later, rather than immediately.
            outgoingTransmitQueue.Enqueue(frame);
            UpdateTransmitQueueCount();

            lastTncAction = "Queued " + normalizedType + " " + normalizedTo;

            UpdateTncStatusLabels();
            EnsureTransmitTimer();
            transmitTimer.Start();
        }

        /// <summary>
        /// Returns the N(S) for the station's next I frame and stores the one after it, modulo 8.
        /// A station without a stored value starts at 0.
        /// </summary>
        private int GetNextAx25SendSequence(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            int sendSequence = GetDiagnosticAx25SendSequence(normalized);
            // The & 7 masks the increment to modulo 8, so 7 + 1 is stored as 0.
            ax25SendSequenceByStation[normalized] = (sendSequence + 1) & 7;
            return sendSequence;
        }

        /// <summary>
        /// The stored value is the next N(S) expected from the station, which is the N(R) sent to
        /// it. A station without a stored value gives 0.
        /// </summary>
        private int GetAx25ReceiveSequence(string callsign)
        {
            return GetDiagnosticAx25ReceiveSequence(callsign);
        }

        private void ResetAx25SequenceStateForStation(string callsign)
        {
            // With both values removed, the next link to the station numbers from 0 again.
            string normalized = NormalizeCallsign(callsign);
            // Removing a station that has no stored values does nothing.
            ax25SendSequenceByStation.Remove(normalized);
            ax25ReceiveSequenceByStation.Remove(normalized);
        }

        /// <summary>
        /// Sends at most one frame per tick, which limits KISS output to about one frame every 150
        /// ms. A tick on an empty queue only refreshes the labels and stops the timer.
        /// </summary>
        private void ProcessNextTransmitFrame()
        {
            if (outgoingTransmitQueue.Count == 0)
            {
                UpdateTransmitQueueCount();
                UpdateTncStatusLabels();

                if (transmitTimer != null)
                    transmitTimer.Stop();

                return;
            }

            // The frame is removed before sending and is not put back if the send fails, so a
            // failed frame is dropped.
            OutgoingFrame frame = outgoingTransmitQueue.Dequeue();
            UpdateTransmitQueueCount();
            SendFrameToTnc(frame);
            // Recounted again after the send, because the total also includes the soundcard queue.
            UpdateTransmitQueueCount();

            UpdateTncStatusLabels();

            // Keep the timer period as the KISS frame transmit rate.
            if (outgoingTransmitQueue.Count == 0 && transmitTimer != null)
                transmitTimer.Stop();
        }


        /// <summary>
        /// Drops every queued frame and stops the timer. Sequence numbers already assigned to those
        /// frames stay consumed.
        /// </summary>
        private void ClearOutgoingTransmitQueue()
        {
            outgoingTransmitQueue.Clear();
            UpdateTransmitQueueCount();

            if (transmitTimer != null)
                transmitTimer.Stop();

            UpdateTncStatusLabels();
        }

        private void ClearAllTransmitQueuesForInterfaceStop()
        {
            ClearOutgoingTransmitQueue();

            try
            {
                // The soundcard queue is cleared separately, and an exception there is swallowed.
                ClearSoundcardTxQueue();
            }
            catch
            {
            }

            UpdateTransmitQueueCount();
        }

        private void UpdateTransmitQueueCount()
        {
            // A soundcard queue that cannot be read counts as 0, so an error never stops the
            // recount.
            txQueueCount = outgoingTransmitQueue.Count + GetSoundcardTxQueueCountSafe();
        }

        private int GetSoundcardTxQueueCountSafe()
        {
            try
            {
                return GetSoundcardTxQueueCount();
            }
            catch
            {
                // Any exception from the soundcard count is treated as an empty queue.
                return 0;
            }
        }
        /// <summary>
        /// Writes one transmitted frame to its tab, and also to the main terminal when its tab is
        /// another one. The line comes from BuildOutgoingFrameTerminalText, and the frame's
        /// TerminalText contributes only a status suffix.
        /// </summary>
        private void AddOutgoingFrameToTerminal(OutgoingFrame frame, string time)
        {
            if (frame == null)
                return;

            string type = string.IsNullOrWhiteSpace(frame.Type)
                ? string.Empty
                : frame.Type.Trim().ToUpperInvariant();

            Color color = GetOutgoingFrameTerminalColor(type, frame.TerminalColor);

            // For any non-null frame, this text starts with the time and is never empty.
            string renderedText = BuildOutgoingFrameTerminalText(frame, time);

            if (!string.IsNullOrWhiteSpace(frame.TerminalText))
            {
                // Connected-session UI is one consistent log.  Protocol runtime
                // frames such as ACK/RR/REJ/RNR/SABM/DISC/UA are still rendered
                // from the frame itself, not from the optional old preformatted
                // text.  The optional text may be appended as compact status.
                string text = !string.IsNullOrWhiteSpace(renderedText)
                    ? renderedText
                    : frame.TerminalText;

                Color textColor = !string.IsNullOrWhiteSpace(renderedText)
                    ? TerminalDarkGreenColor()
                    : frame.TerminalColor;

                AddTerminalToTab(frame.TerminalTab, text, textColor);

                // Copying to the main terminal keeps it a combined log of all sessions. It is
                // skipped when the frame's own tab is the main tab, so lines are not doubled.
                if (!IsMainTerminalTab(frame.TerminalTab))
                    AddTerminalToTab(MainTerminalTabName, text, textColor);

                return;
            }

            if (renderedText.Length == 0)
                return;

            AddTerminalToTab(frame.TerminalTab, renderedText, TerminalDarkGreenColor());

            if (!IsMainTerminalTab(frame.TerminalTab))
                AddTerminalToTab(MainTerminalTabName, renderedText, TerminalDarkGreenColor());
        }

        private bool ShouldMirrorControlTerminalTextToMainTerminal(string type)
        {
            return !IsTerminalUserPayloadFrame(type);
        }

        private bool IsMainTerminalTab(string terminalTab)
        {
            // A blank tab name counts as the main tab, matching the fallback used when frames are
            // queued.
            return string.Equals(string.IsNullOrWhiteSpace(terminalTab) ? MainTerminalTabName : terminalTab, MainTerminalTabName, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsTerminalUserPayloadFrame(string type)
        {
            return string.Equals(type, "I", StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(type, "UI", StringComparison.OrdinalIgnoreCase);
        }

        private string BuildOutgoingFrameTerminalText(OutgoingFrame frame, string time)
        {
            if (frame == null)
                return string.Empty;

            string type = string.IsNullOrWhiteSpace(frame.Type) ? "UI" : frame.Type.Trim().ToUpperInvariant();
            string from = string.IsNullOrWhiteSpace(frame.From) ? GetLocalCallsign() : frame.From;
            string to = string.IsNullOrWhiteSpace(frame.To) ? "CQ" : frame.To;
            string via = FormatViaText(frame.ViaPath);
            string status = BuildOutgoingFrameTerminalStatusSuffix(frame.TerminalText);
            if (IsTerminalUserPayloadFrame(type))
            {
                if (!string.IsNullOrWhiteSpace(frame.Info))
                    return time + "  " + from + "> " + to + " [" + type + "]" + via + ": " + frame.Info + status;

                return time + "  " + from + "> " + to + " [" + type + "]" + via + status;
            }

            return time + "  " + from + "> " + to + " [" + type + "]" + via + status;
        }

        private string BuildOutgoingFrameSequenceText(OutgoingFrame frame)
        {
            if (frame == null)
                return string.Empty;

            string type = string.IsNullOrWhiteSpace(frame.Type) ? string.Empty : frame.Type.Trim().ToUpperInvariant();

            if (type == "I")
                return " " + FormatAx25SequencePair(frame.SendSequence, frame.ReceiveSequence);

            if (type == "RR" || type == "RNR" || type == "REJ" || type == "SREJ")
                return " NR=" + FormatAx25Sequence(frame.ReceiveSequence);

            return string.Empty;
        }

        private string FormatAx25Sequence(int value)
        {
            // A missing sequence number (negative) is shown as "-".
            int normalized = NormalizeAx25SequenceValue(value);
            if (normalized < 0)
                return "-";

            return normalized.ToString();
        }

        private string FormatAx25SequencePair(int sendSequence, int receiveSequence)
        {
            // Either half shows "-" when that number is missing.
            return "NS=" + FormatAx25Sequence(sendSequence) + " NR=" + FormatAx25Sequence(receiveSequence);
        }

        /// <summary>
        /// Picks one status from the preformatted text, in priority order. A bracketed "[waiting RR
        /// …]" comes first, then "waiting UA", then "retry". Only the first match is returned. For
        /// example, "sent  [waiting RR 2/5]" gives " [waiting RR 2/5]".
        /// </summary>
        private string BuildOutgoingFrameTerminalStatusSuffix(string terminalText)
        {
            if (string.IsNullOrWhiteSpace(terminalText))
                return string.Empty;

            string text = NormalizeTerminalStatusText(terminalText);

            string waitRrStatus = ExtractBracketStatus(text, "[waiting RR ");
            if (waitRrStatus.Length > 0)
                return " " + waitRrStatus;

            string waitUaStatus = ExtractWaitingUaStatus(text);
            if (waitUaStatus.Length > 0)
                return " - " + waitUaStatus;

            string legacyRetryStatus = ExtractRetryStatus(text);
            if (legacyRetryStatus.Length > 0)
                return " - " + legacyRetryStatus;

            return string.Empty;
        }

        private string NormalizeTerminalStatusText(string text)
        {
            // Collapses runs of spaces, tabs and line breaks into single spaces, so the
            // single-space markers below still match.
            string[] parts = text.Split(new char[] { ' ', '\t', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
            return string.Join(" ", parts);
        }

        private string ExtractBracketStatus(string text, string marker)
        {
            int start = IndexOfOrdinalIgnoreCase(text, marker);

            if (start < 0)
                return string.Empty;

            // The search starts at the marker. When there is no ']', IndexOf returns -1, which
            // fails the end < start test.
            int end = text.IndexOf(']', start);

            if (end < start)
                return string.Empty;

            // The substring keeps both the marker's '[' and the closing ']'.
            return text.Substring(start, end - start + 1);
        }

        private string ExtractWaitingUaStatus(string text)
        {
            int status = IndexOfOrdinalIgnoreCase(text, "waiting UA ");

            if (status < 0)
                return string.Empty;

            // Keeps only the third word after the marker. For example, "waiting UA 3/10 more"
            // splits into "waiting", "UA", "3/10", "more" and gives "waiting UA 3/10".
            string[] parts = text.Substring(status).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length < 3)
                return string.Empty;

            return "waiting UA " + parts[2];
        }

        private string ExtractRetryStatus(string text)
        {
            int retry = IndexOfOrdinalIgnoreCase(text, "retry ");

            if (retry < 0)
                return string.Empty;

            // Keeps only the second word. For example, "retry 2 of 5" gives "retry 2". A "retry"
            // with nothing after it gives an empty string.
            string[] parts = text.Substring(retry).Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            if (parts.Length < 2)
                return string.Empty;

            return "retry " + parts[1];
        }

        private int IndexOfOrdinalIgnoreCase(string text, string value)
        {
            // Ordinal and case-insensitive, so the markers match whatever casing the status text
            // uses.
            return text.IndexOf(value, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// DISC, REJ and RNR get the warning color and RR gets dark green. Other types use the
        /// frame's own color unless it is Color.Empty, in which case they fall back to blue.
        /// </summary>
        private Color GetOutgoingFrameTerminalColor(string type, Color fallbackColor)
        {
            if (string.Equals(type, "DISC", StringComparison.OrdinalIgnoreCase))
                return TerminalWarningColor();

            if (string.Equals(type, "RR", StringComparison.OrdinalIgnoreCase))
                return TerminalDarkGreenColor();

            if (string.Equals(type, "REJ", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(type, "RNR", StringComparison.OrdinalIgnoreCase))
                return TerminalWarningColor();

            if (fallbackColor != Color.Empty)
                return fallbackColor;

            return TerminalBlueColor();
        }

        /// <summary>
        /// Sends one dequeued frame. The interface is opened if it is closed, then the KISS frame
        /// is built and handed to the backend. The frame is written to the terminal and monitor
        /// only when the backend reports that transmission has started. Every failure returns after
        /// updating the status labels.
        /// </summary>
        private void SendFrameToTnc(OutgoingFrame frame)
        {
            // This time stamp is used only for the "not open" warning. The terminal line for a
            // started frame takes a fresh time in MarkOutgoingFrameTxStarted.
            string time = DateTime.UtcNow.ToString("HH:mm:ss");

            if (!EnsureCurrentTncInterfaceReadyForTx(frame, time))
                return;

            byte[] kissFrame = BuildAndLogKissFrame(frame);

            if (kissFrame == null || kissFrame.Length == 0)
            {
                lastTncAction = "TX failed: empty KISS DATA frame";
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
                return;
            }

            bool actualTxStarted;

            // A rejected send has already set lastTncAction inside
            // SendKissFrameThroughTncInterface, so only the labels are refreshed here.
            if (!SendKissFrameThroughTncInterface(frame, kissFrame, out actualTxStarted))
            {
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
                return;
            }

            if (actualTxStarted)
                MarkOutgoingFrameTxStarted(frame);

            // Reports the KISS frame size and the frame's type and destination as the last TNC
            // action, even when the frame is not yet marked as started.
            string message = "TX DATA " + kissFrame.Length.ToString() + " bytes " + frame.Type + " " + frame.To;
            lastTncAction = message;

            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// Logs a transmitted frame to its terminal tab and the packet monitor, then passes it to
        /// the APRS handler. It is called only once the backend has reported that transmission
        /// started.
        /// </summary>
        private void MarkOutgoingFrameTxStarted(OutgoingFrame frame)
        {
            if (frame == null)
                return;

            string time = DateTime.UtcNow.ToString("HH:mm:ss");

            AddOutgoingFrameToTerminal(frame, time);
            AddPacketMonitorRow(time, frame.From, frame.To, frame.ViaPath, frame.Type, frame.Info);
            OnAprsOutgoingFrameTxStarted(frame);
        }

        private bool EnsureCurrentTncInterfaceReadyForTx(OutgoingFrame frame, string time)
        {
            // A closed interface gets a single open attempt before the frame is given up.
            if (IsCurrentTncInterfaceOpen())
                return true;

            OpenCurrentTncInterface();

            if (IsCurrentTncInterfaceOpen())
                return true;

            string displayType = frame == null || string.IsNullOrWhiteSpace(frame.Type)
                ? "frame"
                : frame.Type.Trim().ToUpperInvariant();

            string target = frame == null || string.IsNullOrWhiteSpace(frame.To)
                ? string.Empty
                : " " + frame.To;

            // The warning goes to the frame's own tab, and is copied to the main terminal when
            // that tab is another one, so the failure is visible wherever the user is looking.
            string terminalTab = frame == null || string.IsNullOrWhiteSpace(frame.TerminalTab)
                ? MainTerminalTabName
                : frame.TerminalTab;

            string message = "TX failed: TNC interface is not open";
            lastTncAction = message;
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
            AddTerminalToTab(terminalTab, time + "  *** " + message + " for " + displayType + target, TerminalWarningColor());

            if (!IsMainTerminalTab(terminalTab))
                AddTerminalToTab(MainTerminalTabName, time + "  *** " + message + " for " + displayType + target, TerminalWarningColor());

            return false;
        }
    }
}
