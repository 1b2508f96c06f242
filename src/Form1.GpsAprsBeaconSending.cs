/*
 * Builds the GPS panel's map-options group and its two beacon send buttons, and sends APRS
 * position or status lines either to APRS-IS or over RF. The APRS-IS path runs the network send on
 * a thread-pool worker and applies every result back through BeginInvokeIfAvailable. The RF path
 * runs inline through the current TNC interface, using either the soundcard backend or KISS. Each
 * path has a 300-second repeat wait, based on lastAprsIsBeaconSentUtc or lastAprsRfBeaconSentUtc,
 * and a one-second timer refreshes the button text and enabled state while a wait or an APRS-IS
 * send is active. Reflection helpers find a soundcard transmit hook and a TX delay setting, and
 * AFSK helpers turn an AX.25 frame into a PCM wave.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Lays out a two-by-two table with a fixed 72-pixel label column and a value column that
        /// fills the rest. It assigns the gpsMapProviderComboBox and gpsMapZoomValueLabel fields,
        /// which the provider handler and other code read later.
        /// </summary>
        private Control BuildGpsMapOptionsGroup()
        {
            Control mapGroup = CreateGroupBox("Map");
            TableLayoutPanel mapTable = new TableLayoutPanel();
            mapTable.Dock = DockStyle.Fill;
            mapTable.ColumnCount = 2;
            mapTable.RowCount = 2;
            mapTable.AutoScroll = false;
            mapTable.Padding = new Padding(6, 8, 6, 4);
            mapTable.Margin = new Padding(0);
            mapTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
            mapTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            mapTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
            mapTable.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));

            Label providerLabel = new Label();
            providerLabel.Text = "Provider:";
            providerLabel.Dock = DockStyle.Fill;
            providerLabel.Font = new Font("Segoe UI", 8F);
            providerLabel.ForeColor = Color.Black;
            providerLabel.TextAlign = ContentAlignment.MiddleLeft;

            gpsMapProviderComboBox = new ComboBox();
            gpsMapProviderComboBox.Dock = DockStyle.Fill;
            gpsMapProviderComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            gpsMapProviderComboBox.Font = new Font("Segoe UI", 8F);
            gpsMapProviderComboBox.Margin = new Padding(0, 2, 0, 2);
            gpsMapProviderComboBox.Items.Add("OpenStreetMap");
            gpsMapProviderComboBox.Items.Add("Google");
            // The selection is set before the handler is attached on the next line, so building
            // the panel does not trigger a settings save or a map refresh.
            gpsMapProviderComboBox.SelectedItem = NormalizeGpsMapProvider(selectedGpsMapProvider);
            gpsMapProviderComboBox.SelectedIndexChanged += GpsMapProviderComboBox_SelectedIndexChanged;

            Label zoomLabel = new Label();
            zoomLabel.Text = "Zoom:";
            zoomLabel.Dock = DockStyle.Fill;
            zoomLabel.Font = new Font("Segoe UI", 8F);
            zoomLabel.ForeColor = Color.Black;
            zoomLabel.TextAlign = ContentAlignment.MiddleLeft;

            gpsMapZoomValueLabel = new Label();
            // The label always starts out showing 15, because this method reads no stored zoom
            // value.
            gpsMapZoomValueLabel.Text = 15.ToString(CultureInfo.InvariantCulture);
            gpsMapZoomValueLabel.Dock = DockStyle.Fill;
            gpsMapZoomValueLabel.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            gpsMapZoomValueLabel.ForeColor = Color.FromArgb(50, 50, 50);
            gpsMapZoomValueLabel.TextAlign = ContentAlignment.MiddleLeft;

            mapTable.Controls.Add(providerLabel, 0, 0);
            mapTable.Controls.Add(gpsMapProviderComboBox, 1, 0);
            mapTable.Controls.Add(zoomLabel, 0, 1);
            mapTable.Controls.Add(gpsMapZoomValueLabel, 1, 1);
            mapGroup.Controls.Add(mapTable);
            return mapGroup;
        }

        private void GpsMapProviderComboBox_SelectedIndexChanged(object sender, EventArgs e)
        {
            // Programmatic selection changes set gpsMapProviderComboBoxInternalChange, and this
            // check keeps them from being handled as if the user had picked a provider.
            if (gpsMapProviderComboBoxInternalChange || gpsMapProviderComboBox == null || gpsMapProviderComboBox.SelectedItem == null)
            {
                return;
            }

            string provider = NormalizeGpsMapProvider(gpsMapProviderComboBox.SelectedItem.ToString());
            // Picking the provider that is already active, compared case-insensitively, does
            // nothing. This avoids a pointless save and refresh.
            if (string.Equals(selectedGpsMapProvider, provider, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            selectedGpsMapProvider = provider;
            // Clears the cached last-map URL, provider and coordinates before the forced refresh.
            // NaN compares unequal to every number, including itself, so no earlier coordinate can
            // match the cleared values.
            gpsLastMapUrl = string.Empty;
            gpsLastMapProvider = string.Empty;
            gpsLastMapLatitudeValue = double.NaN;
            gpsLastMapLongitudeValue = double.NaN;
            SaveGpsSettings();
            UpdateGpsMapArea(true);
        }

        /// <summary>
        /// Two equal 50 percent columns hold the APRS-IS button on the left and the RF button on
        /// the right.
        /// </summary>
        private Control BuildGpsSendButtonsPanel()
        {
            TableLayoutPanel buttonsPanel = new TableLayoutPanel();
            buttonsPanel.Dock = DockStyle.Fill;
            buttonsPanel.ColumnCount = 2;
            buttonsPanel.RowCount = 1;
            buttonsPanel.Margin = new Padding(0, 2, 0, 0);
            buttonsPanel.Padding = new Padding(0);
            buttonsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
            buttonsPanel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));

            gpsSendToAprsIsButton = CreateGpsSendButton(AprsIsSendButtonReadyText);
            gpsSendToAprsRfButton = CreateGpsSendButton(AprsRfSendButtonReadyText);
            gpsSendToAprsIsButton.Click += GpsSendToAprsIsButton_Click;
            gpsSendToAprsRfButton.Click += GpsSendToAprsRfButton_Click;

            buttonsPanel.Controls.Add(gpsSendToAprsIsButton, 0, 0);
            buttonsPanel.Controls.Add(gpsSendToAprsRfButton, 1, 0);
            // This call must follow the two field assignments above, because it skips any button
            // field that is still null. The call replaces the ready text with "Wait n min" if a
            // repeat wait is already running.
            UpdateGpsAprsBeaconSendButtonStates();
            return buttonsPanel;
        }

        /// <summary>
        /// Shared styling for both send buttons. The text passed in is only the starting text,
        /// because ApplyAprsBeaconSendButtonState rewrites Text on every refresh.
        /// </summary>
        private Button CreateGpsSendButton(string text)
        {
            Button button = new Button();
            button.Dock = DockStyle.Fill;
            button.Text = text;
            button.Font = new Font("Segoe UI", 8F, FontStyle.Bold);
            button.Margin = new Padding(4, 2, 4, 6);
            button.BackColor = Color.FromArgb(235, 235, 235);
            button.ForeColor = Color.Black;
            button.FlatStyle = FlatStyle.Standard;
            return button;
        }

        private void GpsSendToAprsIsButton_Click(object sender, EventArgs e)
        {
            SendGpsPositionToAprsIs();
        }

        private void GpsSendToAprsRfButton_Click(object sender, EventArgs e)
        {
            SendGpsPositionToAprsRf();
        }

        /// <summary>
        /// Button clicks come through this overload, which passes false so the preview builder is
        /// not allowed to use a manually entered position.
        /// </summary>
        private void SendGpsPositionToAprsIs()
        {
            SendGpsPositionToAprsIs(false);
        }

        /// <summary>
        /// Sends the current position line to APRS-IS without blocking the UI. Three checks run in
        /// order: an already running send, the repeat wait, and building the line. Only after all
        /// three pass is the send marked as in progress and queued to a worker.
        /// </summary>
        private void SendGpsPositionToAprsIs(bool allowManualPosition)
        {
            // aprsIsSendInProgress is set and cleared only on the UI thread, so this check allows
            // just one APRS-IS send at a time.
            if (aprsIsSendInProgress)
            {
                lastTncAction = "APRS-IS send already running";
                UpdateRuntimeStatusLabels();
                return;
            }

            // CanSendAprsBeaconAgain decides from the last successful send time. When it returns
            // false, this method returns without adding any message of its own.
            if (!CanSendAprsBeaconAgain(lastAprsIsBeaconSentUtc, "APRS-IS beacon"))
            {
                return;
            }

            string aprsLine;
            string errorText;
            // The first argument is false for APRS-IS. The RF path passes true for the same
            // builder.
            if (!TryBuildGpsAprsPreviewLine(false, allowManualPosition, out aprsLine, out errorText))
            {
                // The builder's wording is adapted, so any "preview" in its error text reads
                // "send" in the status line and the terminal.
                lastTncAction = errorText.Replace("preview", "send");
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            string sourceCallsign = GetGpsAprsSourceCallsign();
            // A blank server falls back to euro.aprs2.net, and a zero or negative port falls back
            // to 14580. Both are copied into locals so the worker never reads these fields off the
            // UI thread.
            string server = string.IsNullOrWhiteSpace(aprsIsServer) ? "euro.aprs2.net" : aprsIsServer.Trim();
            int port = aprsIsPort <= 0 ? 14580 : aprsIsPort;
            // The flag is set before the button refresh. That refresh then shows "Sending...",
            // disables the button and keeps the cooldown timer running until the flag is cleared.
            aprsIsSendInProgress = true;
            UpdateGpsAprsBeaconSendButtonStates();
            lastTncAction = "APRS-IS sending...";
            UpdateRuntimeStatusLabels();

            // The network send runs on a pool thread. Everything it changes on the form, including
            // clearing the flag, is posted back to the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                string sendError;
                bool sent = TrySendAprsIsLine(server, port, sourceCallsign, aprsLine, out sendError);
                BeginInvokeIfAvailable(delegate
                {
                    // The flag must be cleared before SetGpsAprsButtonsEnabled(true) recomputes
                    // the button state. Otherwise the button would still read "Sending...".
                    aprsIsSendInProgress = false;
                    SetGpsAprsButtonsEnabled(true);
                    if (sent)
                    {
                        // Only a successful send starts the 300-second wait. After a failure the
                        // button becomes ready again at once, so the user can retry.
                        lastAprsIsBeaconSentUtc = DateTime.UtcNow;
                        string info = ExtractAprsInfoField(aprsLine);
                        // The monitor entry is built with destination APREAL and path TCPIP*,
                        // alongside the info part of the sent line.
                        AddGpsAprsPreviewToPacketMonitor(sourceCallsign, "APREAL", "TCPIP*", "UI", info);
                        AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS-IS sent: " + aprsLine, TerminalBlueColor());
                        lastTncAction = "APRS-IS sent";
                    }
                    else
                    {
                        AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS-IS send failed: " + sendError, TerminalWarningColor());
                        lastTncAction = "APRS-IS send failed";
                    }

                    // Refreshes again now that the timestamp has changed. Just after a success
                    // this shows "Wait 5 min", since 300 seconds rounds up to 5 minutes.
                    UpdateGpsAprsBeaconSendButtonStates();
                    UpdateRuntimeStatusLabels();
                });
            });
        }

        /// <summary>
        /// Follows the same steps as the APRS-IS position send, but builds a status line from
        /// statusText. It shares lastAprsIsBeaconSentUtc and aprsIsSendInProgress, so a status and
        /// a position send block each other on APRS-IS.
        /// </summary>
        private void SendAprsStatusToAprsIs(string statusText)
        {
            if (aprsIsSendInProgress)
            {
                lastTncAction = "APRS-IS send already running";
                UpdateRuntimeStatusLabels();
                return;
            }

            if (!CanSendAprsBeaconAgain(lastAprsIsBeaconSentUtc, "APRS-IS status"))
            {
                return;
            }

            string aprsLine;
            string errorText;
            // The builder's error text is used unchanged here. No "preview" wording is replaced,
            // unlike the position send.
            if (!TryBuildAprsStatusLine(false, statusText, out aprsLine, out errorText))
            {
                lastTncAction = errorText;
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            string sourceCallsign = GetGpsAprsSourceCallsign();
            string server = string.IsNullOrWhiteSpace(aprsIsServer) ? "euro.aprs2.net" : aprsIsServer.Trim();
            int port = aprsIsPort <= 0 ? 14580 : aprsIsPort;
            aprsIsSendInProgress = true;
            UpdateGpsAprsBeaconSendButtonStates();
            lastTncAction = "APRS-IS status sending...";
            UpdateRuntimeStatusLabels();

            ThreadPool.QueueUserWorkItem(delegate
            {
                string sendError;
                bool sent = TrySendAprsIsLine(server, port, sourceCallsign, aprsLine, out sendError);
                BeginInvokeIfAvailable(delegate
                {
                    aprsIsSendInProgress = false;
                    SetGpsAprsButtonsEnabled(true);
                    if (sent)
                    {
                        lastAprsIsBeaconSentUtc = DateTime.UtcNow;
                        string info = ExtractAprsInfoField(aprsLine);
                        AddGpsAprsPreviewToPacketMonitor(sourceCallsign, "APREAL", "TCPIP*", "UI", info);
                        AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS-IS status sent: " + aprsLine, TerminalBlueColor());
                        lastTncAction = "APRS-IS status sent";
                    }
                    else
                    {
                        AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS-IS status send failed: " + sendError, TerminalWarningColor());
                        lastTncAction = "APRS-IS status send failed";
                    }

                    UpdateGpsAprsBeaconSendButtonStates();
                    UpdateRuntimeStatusLabels();
                });
            });
        }

        /// <summary>
        /// Passing false disables both buttons outright. Passing true does not force them on: it
        /// recomputes their state, so a button still in its wait stays disabled.
        /// </summary>
        private void SetGpsAprsButtonsEnabled(bool enabled)
        {
            if (!enabled)
            {
                if (gpsSendToAprsIsButton != null)
                {
                    gpsSendToAprsIsButton.Enabled = false;
                }
                if (gpsSendToAprsRfButton != null)
                {
                    gpsSendToAprsRfButton.Enabled = false;
                }
                return;
            }

            UpdateGpsAprsBeaconSendButtonStates();
        }

        /// <summary>
        /// The RF button always passes false for "in progress", because the RF sends in this file
        /// finish inside the calling method. The last step starts or stops the one-second refresh
        /// timer to match the current state.
        /// </summary>
        private void UpdateGpsAprsBeaconSendButtonStates()
        {
            if (gpsSendToAprsIsButton != null)
            {
                ApplyAprsBeaconSendButtonState(gpsSendToAprsIsButton, AprsIsSendButtonReadyText, lastAprsIsBeaconSentUtc, aprsIsSendInProgress);
            }

            if (gpsSendToAprsRfButton != null)
            {
                ApplyAprsBeaconSendButtonState(gpsSendToAprsRfButton, AprsRfSendButtonReadyText, lastAprsRfBeaconSentUtc, false);
            }

            UpdateAprsBeaconButtonCooldownTimerState();
        }

        /// <summary>
        /// The checks run in priority order: an active send shows "Sending...", then a running wait
        /// shows the minutes left, and only then is the ready text restored and the button enabled.
        /// </summary>
        private void ApplyAprsBeaconSendButtonState(Button button, string readyText, DateTime lastSentUtc, bool sendInProgress)
        {
            if (button == null)
            {
                return;
            }

            if (sendInProgress)
            {
                button.Text = "Sending...";
                button.Enabled = false;
                return;
            }

            int remainingSeconds = GetAprsBeaconRepeatWaitRemainingSeconds(lastSentUtc);
            if (remainingSeconds > 0)
            {
                button.Text = FormatAprsBeaconWaitButtonText(remainingSeconds);
                button.Enabled = false;
                return;
            }

            button.Text = readyText;
            button.Enabled = true;
        }

        /// <summary>
        /// DateTime.MinValue means no successful send yet, so there is no wait. For example, a send
        /// 100.4 seconds ago gives Math.Ceiling(199.6) = 200 seconds left, and anything 300 seconds
        /// or older clamps to 0.
        /// </summary>
        private int GetAprsBeaconRepeatWaitRemainingSeconds(DateTime lastSentUtc)
        {
            if (lastSentUtc == DateTime.MinValue)
            {
                return 0;
            }

            double secondsSinceSent = (DateTime.UtcNow - lastSentUtc).TotalSeconds;
            int remainingSeconds = (int)Math.Ceiling(300.0 - secondsSinceSent);
            return Math.Max(0, remainingSeconds);
        }

        /// <summary>
        /// Rounds up to whole minutes with a floor of 1. For example, 200 seconds becomes
        /// Math.Ceiling(3.33) = 4, shown as "Wait 4 min", and 1 second becomes "Wait 1 min".
        /// </summary>
        private string FormatAprsBeaconWaitButtonText(int remainingSeconds)
        {
            int remainingMinutes = Math.Max(1, (int)Math.Ceiling(remainingSeconds / 60.0));
            return "Wait " + remainingMinutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// Creates the one-second WinForms timer on first use. It starts the timer only when it is
        /// stopped, so repeated calls neither restart it nor add a second Tick handler.
        /// </summary>
        private void EnsureAprsBeaconButtonCooldownTimer()
        {
            if (aprsBeaconButtonCooldownTimer == null)
            {
                aprsBeaconButtonCooldownTimer = new System.Windows.Forms.Timer();
                aprsBeaconButtonCooldownTimer.Interval = 1000;
                aprsBeaconButtonCooldownTimer.Tick += AprsBeaconButtonCooldownTimer_Tick;
            }

            if (!aprsBeaconButtonCooldownTimer.Enabled)
            {
                aprsBeaconButtonCooldownTimer.Start();
            }
        }

        /// <summary>
        /// Each tick recomputes both buttons. That path also reaches the timer-state check, so the
        /// timer stops itself once no wait or send remains.
        /// </summary>
        private void AprsBeaconButtonCooldownTimer_Tick(object sender, EventArgs e)
        {
            UpdateGpsAprsBeaconSendButtonStates();
        }

        private void UpdateAprsBeaconButtonCooldownTimerState()
        {
            // The timer keeps running while either path has time left or an APRS-IS send is
            // pending. This lets "Sending..." and "Wait n min" change without user action.
            if (GetAprsBeaconRepeatWaitRemainingSeconds(lastAprsIsBeaconSentUtc) > 0 || GetAprsBeaconRepeatWaitRemainingSeconds(lastAprsRfBeaconSentUtc) > 0 || aprsIsSendInProgress)
            {
                EnsureAprsBeaconButtonCooldownTimer();
                return;
            }

            if (aprsBeaconButtonCooldownTimer != null && aprsBeaconButtonCooldownTimer.Enabled)
            {
                aprsBeaconButtonCooldownTimer.Stop();
            }
        }

        private void SendGpsPositionToAprsRf()
        {
            SendGpsPositionToAprsRf(false);
        }

        /// <summary>
        /// Sends the position line over RF synchronously on the calling thread. There is no
        /// in-progress flag here: only the repeat wait, the line build and an open TNC interface
        /// are checked before transmitting.
        /// </summary>
        private void SendGpsPositionToAprsRf(bool allowManualPosition)
        {
            if (!CanSendAprsBeaconAgain(lastAprsRfBeaconSentUtc, "APRS RF beacon"))
            {
                return;
            }

            string aprsLine;
            string errorText;
            // true asks the builder for the RF variant of the line. Its errors are reworded so
            // "preview" reads "RF send".
            if (!TryBuildGpsAprsPreviewLine(true, allowManualPosition, out aprsLine, out errorText))
            {
                lastTncAction = errorText.Replace("preview", "RF send");
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            // Makes one attempt to open a closed interface. The second check below then reports
            // failure if the interface is still not open.
            if (!IsCurrentTncInterfaceOpen())
            {
                OpenCurrentTncInterface();
            }

            if (!IsCurrentTncInterfaceOpen())
            {
                lastTncAction = "APRS RF send failed: TNC interface is not open";
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            // The destination is fixed at APREAL and the via path comes from the RF path
            // selection. The AX.25 frame carries only the info field taken from the full line.
            string sourceCallsign = GetGpsAprsSourceCallsign();
            string destinationCallsign = "APREAL";
            string viaPath = GetSelectedAprsRfPath();
            string info = ExtractAprsInfoField(aprsLine);
            string sendError;

            if (TrySendAprsRfFrame(sourceCallsign, destinationCallsign, viaPath, info, aprsLine, out sendError))
            {
                // On success the RF wait starts, the frame is logged in the monitor, and
                // txFrameCount goes up by one for the status bar.
                lastAprsRfBeaconSentUtc = DateTime.UtcNow;
                AddGpsAprsPreviewToPacketMonitor(sourceCallsign, destinationCallsign, viaPath, "UI", info);
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF sent: " + aprsLine, TerminalBlueColor());
                txFrameCount++;
                lastTncAction = "APRS RF sent";
                MarkTxStatusForStatusBar();
            }
            else
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF send failed: " + sendError, TerminalWarningColor());
                lastTncAction = "APRS RF send failed";
            }

            // Runs on both outcomes. It switches the RF button to its wait text after a success
            // and refreshes the TNC and runtime labels.
            UpdateGpsAprsBeaconSendButtonStates();
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// The RF counterpart of the APRS-IS status send. It uses the same steps as the RF position
        /// send and shares lastAprsRfBeaconSentUtc with it, so either RF send starts the other's
        /// wait.
        /// </summary>
        private void SendAprsStatusToAprsRf(string statusText)
        {
            if (!CanSendAprsBeaconAgain(lastAprsRfBeaconSentUtc, "APRS RF status"))
            {
                return;
            }

            string aprsLine;
            string errorText;
            if (!TryBuildAprsStatusLine(true, statusText, out aprsLine, out errorText))
            {
                lastTncAction = errorText;
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            if (!IsCurrentTncInterfaceOpen())
            {
                OpenCurrentTncInterface();
            }

            if (!IsCurrentTncInterfaceOpen())
            {
                lastTncAction = "APRS RF status send failed: TNC interface is not open";
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
                UpdateRuntimeStatusLabels();
                return;
            }

            string sourceCallsign = GetGpsAprsSourceCallsign();
            string destinationCallsign = "APREAL";
            string viaPath = GetSelectedAprsRfPath();
            string info = ExtractAprsInfoField(aprsLine);
            string sendError;

            if (TrySendAprsRfFrame(sourceCallsign, destinationCallsign, viaPath, info, aprsLine, out sendError))
            {
                lastAprsRfBeaconSentUtc = DateTime.UtcNow;
                AddGpsAprsPreviewToPacketMonitor(sourceCallsign, destinationCallsign, viaPath, "UI", info);
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF status sent: " + aprsLine, TerminalBlueColor());
                txFrameCount++;
                lastTncAction = "APRS RF status sent";
                MarkTxStatusForStatusBar();
            }
            else
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF status send failed: " + sendError, TerminalWarningColor());
                lastTncAction = "APRS RF status send failed";
            }

            UpdateGpsAprsBeaconSendButtonStates();
            UpdateTncStatusLabels();
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// Routes to the soundcard path when that interface is selected and to KISS otherwise. Only
        /// the soundcard path receives the full aprsLine.
        /// </summary>
        private bool TrySendAprsRfFrame(string sourceCallsign, string destinationCallsign, string viaPath, string info, string aprsLine, out string errorText)
        {
            errorText = string.Empty;

            if (IsSoundcardTncInterfaceSelected())
            {
                return TrySendAprsRfSoundcardFrame(sourceCallsign, destinationCallsign, viaPath, info, aprsLine, out errorText);
            }

            return TrySendAprsRfKissFrame(sourceCallsign, destinationCallsign, viaPath, info, out errorText);
        }

        /// <summary>
        /// Builds an AX.25 UI frame, with destination before source in the builder call, wraps it
        /// as a KISS data frame and hands it to the soundcard backend. A backend refusal reports
        /// soundcardLastStatus when that is not blank, and any exception becomes its message.
        /// </summary>
        private bool TrySendAprsRfSoundcardFrame(string sourceCallsign, string destinationCallsign, string viaPath, string info, string aprsLine, out string errorText)
        {
            errorText = string.Empty;

            try
            {
                byte[] ax25Frame = BuildAx25UiFrame(destinationCallsign, sourceCallsign, viaPath, info);
                byte[] kissFrame = BuildGpsAprsKissDataFrame(ax25Frame);
                bool queued;

                if (!SendKissFrameThroughSoundcardTncBackend(null, kissFrame, "UI", destinationCallsign, out queued))
                {
                    errorText = string.IsNullOrWhiteSpace(soundcardLastStatus) ? "Sound Card TX failed" : soundcardLastStatus;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Looks up instance methods on this form's runtime type by the listed names, tried in list
        /// order. Each match with an acceptable signature is invoked with arguments chosen by
        /// parameter type. A non-bool return counts as success, and a false or a thrown exception
        /// records an error before the next candidate is tried. If nothing matches, the result is
        /// false with an empty errorText.
        /// </summary>
        private bool TryInvokeSoundcardTransmitHook(byte[] ax25Frame, string aprsLine, int txDelayMilliseconds, out string errorText)
        {
            errorText = string.Empty;
            string[] methodNames = new string[]
            {
                "QueueSoundcardAx25Frame",
                "TryQueueSoundcardAx25Frame",
                "SendSoundcardAx25Frame",
                "TrySendSoundcardAx25Frame",
                "TransmitSoundcardAx25Frame",
                "TryTransmitSoundcardAx25Frame",
                "QueueSoundcardPacket",
                "TryQueueSoundcardPacket"
            };

            // The method list is fetched once and scanned for each candidate name. A name with
            // several overloads therefore gets each of them tried in turn.
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            MethodInfo[] methods = GetType().GetMethods(flags);

            foreach (string methodName in methodNames)
            {
                for (int methodIndex = 0; methodIndex < methods.Length; methodIndex++)
                {
                    MethodInfo method = methods[methodIndex];
                    if (!string.Equals(method.Name, methodName, StringComparison.Ordinal))
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = method.GetParameters();
                    if (!CanInvokeSoundcardTransmitHook(parameters))
                    {
                        continue;
                    }

                    object[] arguments = BuildSoundcardTransmitHookArguments(parameters, ax25Frame, aprsLine, txDelayMilliseconds);
                    if (arguments == null)
                    {
                        continue;
                    }

                    try
                    {
                        object result = method.Invoke(this, arguments);
                        if (method.ReturnType == typeof(bool))
                        {
                            // A bool-returning hook counts as accepted only when it actually
                            // returned true. A null result is treated like false.
                            bool accepted = result is bool && (bool)result;
                            if (!accepted)
                            {
                                errorText = methodName + " returned false";
                                continue;
                            }
                        }

                        return true;
                    }
                    catch (Exception ex)
                    {
                        // MethodInfo.Invoke wraps exceptions thrown by the target in a
                        // TargetInvocationException. The inner exception carries the real message.
                        Exception useful = ex.InnerException == null ? ex : ex.InnerException;
                        errorText = useful.Message;
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Accepts one to three parameters, none of them out, each of type byte[], string or int,
        /// with at least one int for the TX delay. For example, (byte[] frame, int delay) passes,
        /// (byte[] frame) fails for lacking an int, and a ref byte[] fails because its type is
        /// byte[]&amp; rather than byte[].
        /// </summary>
        private bool CanInvokeSoundcardTransmitHook(ParameterInfo[] parameters)
        {
            if (parameters == null || parameters.Length == 0 || parameters.Length > 3)
            {
                return false;
            }

            bool hasTxDelay = false;
            for (int i = 0; i < parameters.Length; i++)
            {
                if (parameters[i].IsOut)
                {
                    return false;
                }

                Type parameterType = parameters[i].ParameterType;
                if (parameterType == typeof(byte[]))
                {
                    continue;
                }

                if (parameterType == typeof(string))
                {
                    continue;
                }

                if (parameterType == typeof(int))
                {
                    hasTxDelay = true;
                    continue;
                }

                return false;
            }

            return hasTxDelay;
        }

        /// <summary>
        /// Fills arguments by type alone: each byte[] parameter gets the frame, each string gets
        /// the APRS line and each int gets the delay. Repeating a type repeats the value, and any
        /// other type makes the result null.
        /// </summary>
        private object[] BuildSoundcardTransmitHookArguments(ParameterInfo[] parameters, byte[] ax25Frame, string aprsLine, int txDelayMilliseconds)
        {
            if (parameters == null)
            {
                return null;
            }

            object[] arguments = new object[parameters.Length];
            for (int index = 0; index < parameters.Length; index++)
            {
                Type parameterType = parameters[index].ParameterType;
                if (parameterType == typeof(byte[]))
                {
                    arguments[index] = ax25Frame;
                }
                else if (parameterType == typeof(string))
                {
                    arguments[index] = aprsLine;
                }
                else if (parameterType == typeof(int))
                {
                    arguments[index] = txDelayMilliseconds;
                }
                else
                {
                    return null;
                }
            }

            return arguments;
        }

        /// <summary>
        /// SoundPlayer.PlaySync blocks the calling thread until the whole wave has played. Any
        /// failure, whether building or playing, is returned as the exception message.
        /// </summary>
        private bool TryPlayGpsAprsAfskAudio(byte[] ax25Frame, int txDelayMilliseconds, out string errorText)
        {
            errorText = string.Empty;

            try
            {
                byte[] wave = BuildGpsAprsAfskWave(ax25Frame, txDelayMilliseconds);
                using (MemoryStream waveStream = new MemoryStream(wave))
                using (SoundPlayer player = new SoundPlayer(waveStream))
                {
                    player.PlaySync();
                }

                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The FCS is computed over the frame alone and appended low byte first. The bits then run
        /// as: leading flags sized to the TX delay, the bit-stuffed frame and FCS, and 10 closing
        /// flags. The result is a 44100 Hz PCM wave.
        /// </summary>
        private byte[] BuildGpsAprsAfskWave(byte[] ax25Frame, int txDelayMilliseconds)
        {
            List<byte> frameBytes = new List<byte>();
            frameBytes.AddRange(ax25Frame);

            ushort fcs = CalculateAx25Fcs(ax25Frame);
            frameBytes.Add((byte)(fcs & 0xFF));
            frameBytes.Add((byte)((fcs >> 8) & 0xFF));

            List<int> bits = new List<int>();
            AppendAx25FlagBits(bits, CalculateGpsAprsTxDelayFlagCount(txDelayMilliseconds));
            AppendAx25StuffedDataBits(bits, frameBytes.ToArray());
            AppendAx25FlagBits(bits, 10);

            short[] samples = BuildGpsAprsAfskSamples(bits);
            return BuildPcmWave(samples, 44100);
        }

        private int CalculateGpsAprsTxDelayFlagCount(int txDelayMilliseconds)
        {
            int clampedDelay = Math.Max(0, Math.Min(5000, txDelayMilliseconds));
            // Converts milliseconds to 8-bit flags at 1200 bits per second. For example, 300 ms
            // gives 300 × 1.2 / 8 = 45 flags, the 5000 ms cap gives 750, and 0 ms rounds to 0 but
            // is raised to 1.
            int flags = (int)Math.Round(clampedDelay * 1200.0 / 1000.0 / 8.0);
            return Math.Max(1, flags);
        }

        /// <summary>
        /// Looks for a TX delay in priority order: a member of this form, then the GPS settings
        /// file, then GpsAprsDefaultTxDelayMilliseconds. Values found in the first two sources are
        /// clamped to 0–5000 ms.
        /// </summary>
        private int GetGpsAprsConfiguredTxDelayMilliseconds()
        {
            int txDelayMilliseconds;

            if (TryReadGpsAprsTxDelayFromMembers(out txDelayMilliseconds))
            {
                return Math.Max(0, Math.Min(5000, txDelayMilliseconds));
            }

            if (TryReadGpsAprsTxDelayFromSettingsFile(out txDelayMilliseconds))
            {
                return Math.Max(0, Math.Min(5000, txDelayMilliseconds));
            }

            return GpsAprsDefaultTxDelayMilliseconds;
        }

        /// <summary>
        /// Scans fields first, then readable non-indexed properties, whose names contain both "tx"
        /// and "delay". Reflection returns them in no guaranteed order, and the first one that
        /// yields a usable value wins. A member whose getter throws is skipped.
        /// </summary>
        private bool TryReadGpsAprsTxDelayFromMembers(out int txDelayMilliseconds)
        {
            txDelayMilliseconds = 0;
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            foreach (FieldInfo field in GetType().GetFields(flags))
            {
                if (!IsGpsAprsTxDelayMemberName(field.Name))
                {
                    continue;
                }

                object value;
                try
                {
                    value = field.GetValue(this);
                }
                catch
                {
                    continue;
                }

                if (TryExtractGpsAprsTxDelayMilliseconds(value, field.Name, out txDelayMilliseconds))
                {
                    return true;
                }
            }

            foreach (PropertyInfo property in GetType().GetProperties(flags))
            {
                if (!IsGpsAprsTxDelayMemberName(property.Name) || !property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                object value;
                try
                {
                    value = property.GetValue(this, null);
                }
                catch
                {
                    continue;
                }

                if (TryExtractGpsAprsTxDelayMilliseconds(value, property.Name, out txDelayMilliseconds))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Reads the settings file as key=value lines. Blank lines and lines whose '=' is missing
        /// or comes first are skipped, and the first TX-delay key with a parseable value wins. For
        /// example, "TxDelay = 300ms" yields the text "300ms". Any read error makes the result
        /// false.
        /// </summary>
        private bool TryReadGpsAprsTxDelayFromSettingsFile(out int txDelayMilliseconds)
        {
            txDelayMilliseconds = 0;

            try
            {
                string path = GetGpsSettingsFilePath();
                if (!File.Exists(path))
                {
                    return false;
                }

                string[] lines = File.ReadAllLines(path);
                for (int lineIndex = 0; lineIndex < lines.Length; lineIndex++)
                {
                    string line = lines[lineIndex];
                    if (string.IsNullOrWhiteSpace(line))
                    {
                        continue;
                    }

                    int equalsIndex = line.IndexOf('=');
                    if (equalsIndex <= 0)
                    {
                        continue;
                    }

                    string key = line.Substring(0, equalsIndex).Trim();
                    string text = line.Substring(equalsIndex + 1).Trim();
                    if (!IsGpsAprsTxDelayMemberName(key))
                    {
                        continue;
                    }

                    if (TryParseGpsAprsTxDelayText(text, key, out txDelayMilliseconds))
                    {
                        return true;
                    }
                }
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// The match is case-insensitive and by substring, and the two parts may appear in either
        /// order. For example, "txDelayNumeric" and "DelayTx" both match, while "Delay" alone does
        /// not.
        /// </summary>
        private bool IsGpsAprsTxDelayMemberName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string lower = name.ToLowerInvariant();
            return lower.Contains("tx") && lower.Contains("delay");
        }

        /// <summary>
        /// Numeric values are rounded directly, and a NumericUpDown is read through its Value. A
        /// TextBox, ComboBox or string goes through text parsing, with a ComboBox using its
        /// selected item or else its typed text. Math.Round rounds halves to even, so 2.5 becomes
        /// 2. A negative result from NormalizeGpsAprsTxDelayMilliseconds counts as failure.
        /// </summary>
        private bool TryExtractGpsAprsTxDelayMilliseconds(object value, string sourceName, out int txDelayMilliseconds)
        {
            txDelayMilliseconds = 0;
            if (value == null)
            {
                return false;
            }

            int parsed;

            if (value is int)
            {
                parsed = (int)value;
            }
            else if (value is decimal)
            {
                parsed = (int)Math.Round((decimal)value);
            }
            else if (value is double)
            {
                parsed = (int)Math.Round((double)value);
            }
            else if (value is float)
            {
                parsed = (int)Math.Round((double)(float)value);
            }
            else if (value is NumericUpDown)
            {
                parsed = (int)Math.Round(((NumericUpDown)value).Value);
            }
            else if (value is TextBox)
            {
                return TryParseGpsAprsTxDelayText(((TextBox)value).Text, sourceName, out txDelayMilliseconds);
            }
            else if (value is ComboBox)
            {
                object item = ((ComboBox)value).SelectedItem;
                string text = item == null ? ((ComboBox)value).Text : item.ToString();
                return TryParseGpsAprsTxDelayText(text, sourceName, out txDelayMilliseconds);
            }
            else if (value is string)
            {
                return TryParseGpsAprsTxDelayText((string)value, sourceName, out txDelayMilliseconds);
            }
            else
            {
                return false;
            }

            txDelayMilliseconds = NormalizeGpsAprsTxDelayMilliseconds(parsed, sourceName);
            return txDelayMilliseconds >= 0;
        }

        private bool TryParseGpsAprsTxDelayText(string text, string sourceName, out int txDelayMilliseconds)
        {
            txDelayMilliseconds = 0;
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            // Commas become decimal points before the first signed number is taken. For example,
            // "1,5 s" becomes 1.5 and rounds to 2, and "300ms" becomes 300.
            Match match = Regex.Match(text.Replace(',', '.'), "[-+]?\\d+(?:\\.\\d+)?");
            if (!match.Success)
            {
                return false;
            }

            double value;
            if (!double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return false;
            }

            int parsed = (int)Math.Round(value);
            // The source name goes to the normalizer with the value, and only a non-negative
            // normalized result is reported as success.
            txDelayMilliseconds = NormalizeGpsAprsTxDelayMilliseconds(parsed, sourceName);
            return txDelayMilliseconds >= 0;
        }
    }
}
