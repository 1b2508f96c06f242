/*
 * Sends APRS text messages typed into per-conversation input boxes, and decides whether the radio
 * channel counts as busy. A send starts from a button click, which finds the input box. The
 * addressee is read from the box's Tag and validated, a ":ADDRESSEE:text" info field is built, and
 * a UI frame goes to QueueTransmitFrame. A pending entry is recorded at the same time, and
 * OnAprsOutgoingFrameTxStarted later matches it by destination, path and info to release the box.
 * A second path keeps AprsPendingRfMessage items in a FIFO queue drained by a 500 ms WinForms
 * timer, which sends the head item only when the TNC interface is open and IsAprsRfChannelBusy
 * reports a free channel. That busy check combines reflection over the form's own fields,
 * properties and methods with keyword scans of status text, and keeps a busy result for 900 ms.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Counts the raw box text with each CR and each LF turned into a space, so a CRLF line
        /// break counts as two characters. Leading and trailing whitespace is counted too, although
        /// the send path trims it, so the label can show slightly more than what is finally sent.
        /// </summary>
        private void UpdateAprsMessageLengthLabel(TextBox inputTextBox)
        {
            if (inputTextBox == null || inputTextBox.Parent == null)
            {
                return;
            }

            Label messageLengthLabel = null;
            // Only a direct sibling of the input box whose name is exactly
            // "aprsMessageLengthLabel" (ordinal comparison) is used, and the first one found wins;
            // without such a label nothing is updated.
            foreach (Control sibling in inputTextBox.Parent.Controls)
            {
                Label label = sibling as Label;
                if (label != null && String.Equals(label.Name, "aprsMessageLengthLabel", StringComparison.Ordinal))
                {
                    messageLengthLabel = label;
                    break;
                }
            }

            if (messageLengthLabel == null)
            {
                return;
            }

            string visibleText = inputTextBox.Text == null ? String.Empty : inputTextBox.Text.Replace("\r", " ").Replace("\n", " ");
            int currentLength = visibleText.Length;

            // The label reads current/limit, e.g. 12 typed characters show "12/" followed by
            // AprsMessageTextMaxLength in invariant digits.
            messageLengthLabel.Text = currentLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/" + AprsMessageTextMaxLength.ToString(System.Globalization.CultureInfo.InvariantCulture);

            // Colour bands are checked in order: over the limit gives dark red plus the "too long"
            // suffix, above 57 gives amber, and anything else gives grey.
            if (currentLength > AprsMessageTextMaxLength)
            {
                messageLengthLabel.Text += "  too long";
                messageLengthLabel.ForeColor = Color.FromArgb(180, 30, 30);
            }
            else if (currentLength > 57)
            {
                messageLengthLabel.ForeColor = Color.FromArgb(170, 110, 0);
            }
            else
            {
                messageLengthLabel.ForeColor = Color.FromArgb(95, 95, 95);
            }
        }

        /// <summary>
        /// Takes the input box from the button's Tag when it holds a TextBox; otherwise it searches
        /// the button's ancestors for the named outgoing box. If the sender is not a Button both
        /// lookups yield null, and SendAprsMessageFromInput then returns without doing anything.
        /// </summary>
        private void AprsSendMessageToRfButton_Click(object sender, EventArgs e)
        {
            Button sendButton = sender as Button;
            TextBox inputTextBox = sendButton == null ? null : sendButton.Tag as TextBox;

            if (inputTextBox == null)
            {
                inputTextBox = FindAprsOutgoingMessageTextBox(sendButton);
            }

            SendAprsMessageFromInput(inputTextBox);
        }

        private void SendAprsMessageFromInput(TextBox inputTextBox)
        {
            if (inputTextBox == null)
            {
                return;
            }

            // The addressee is carried in the input box's Tag, not in a separate field, and is
            // read through ToString and then trimmed.
            string addressee = inputTextBox.Tag == null ? String.Empty : inputTextBox.Tag.ToString().Trim();
            string messageText = inputTextBox.Text == null ? String.Empty : inputTextBox.Text.Trim();

            if (String.IsNullOrWhiteSpace(addressee))
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS message send failed: no addressee.", TerminalWarningColor());
                return;
            }

            if (String.IsNullOrWhiteSpace(messageText))
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS message send failed: message is empty.", TerminalWarningColor());
                return;
            }

            // Over-length text only produces a warning and the send continues;
            // SanitizeAprsMessageText later cuts it. The length is measured after the same CR/LF
            // replacement that sanitising uses, so the warning matches the truncation that
            // actually happens.
            if (messageText.Replace("\r", " ").Replace("\n", " ").Length > AprsMessageTextMaxLength)
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS message warning: text will be truncated to " + AprsMessageTextMaxLength.ToString(System.Globalization.CultureInfo.InvariantCulture) + " characters.", TerminalWarningColor());
            }

            string sourceCallsign = GetGpsAprsSourceCallsign();

            // An empty local callsign is rejected, and so is one whose base form from
            // NormalizeBaseCallsign equals NOCALL, compared case-insensitively.
            if (String.IsNullOrWhiteSpace(sourceCallsign) || String.Equals(NormalizeBaseCallsign(sourceCallsign), "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS message send failed: set local callsign first.", TerminalWarningColor());
                return;
            }

            // Destination and path are fixed. aprsLine is only a display string in the
            // SRC>DEST,PATH:INFO form used for the log; the source callsign itself is not handed
            // to QueueTransmitFrame.
            string destinationCallsign = "APREAL";
            string viaPath = AprsRfPathWide2;
            string info = BuildAprsMessageInfoField(addressee, messageText);
            string aprsLine = sourceCallsign + ">" + destinationCallsign + "," + viaPath + ":" + info;

            SendAprsMessageToRf(inputTextBox, sourceCallsign, destinationCallsign, viaPath, info, aprsLine);
        }

        /// <summary>
        /// The pending clear is registered before the frame is queued, so the entry already exists
        /// when that frame's transmission start is reported. The sourceCallsign parameter is not
        /// read in this method.
        /// </summary>
        private void SendAprsMessageToRf(TextBox inputTextBox, string sourceCallsign, string destinationCallsign, string viaPath, string info, string aprsLine)
        {
            RegisterAprsMessageInputClearOnTxStart(inputTextBox, destinationCallsign, viaPath, info);
            QueueTransmitFrame(destinationCallsign, viaPath, "UI", info, MainTerminalTabName, String.Empty, TerminalDarkGreenColor());

            // The box is cleared and re-enabled right after queueing. The pending entry clears
            // the box at transmission start only while it is still disabled, so text typed in the
            // meantime is kept.
            if (inputTextBox != null && !inputTextBox.IsDisposed)
            {
                inputTextBox.Clear();
                SetAprsMessageInputControlsEnabled(inputTextBox, true);
                inputTextBox.Focus();
            }

            // Sets the action text that UpdateRuntimeStatusLabels shows; the queued line is logged
            // in blue as confirmation.
            lastTncAction = "APRS RF message queued";
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF message queued: " + aprsLine, TerminalBlueColor());
            // Re-enables whichever named outgoing box sits first in the tab that holds the input,
            // sets it editable again, and enables every button beside it.
            EnsureAprsMessageInputControlsEnabled(GetAprsMessageTabPageFromInput(inputTextBox));
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// Destination and path are stored in normalised form, so the later comparison with the
        /// frame, normalised the same way, ignores formatting differences. Info is stored verbatim
        /// and compared ordinally. Null or disposed boxes are not registered.
        /// </summary>
        private void RegisterAprsMessageInputClearOnTxStart(TextBox inputTextBox, string destinationCallsign, string viaPath, string info)
        {
            if (inputTextBox == null || inputTextBox.IsDisposed)
            {
                return;
            }

            aprsPendingInputClears.Add(new AprsPendingInputClear
            {
                InputTextBox = inputTextBox,
                DestinationCallsign = NormalizeCallsign(destinationCallsign),
                ViaPath = NormalizeViaPath(viaPath),
                Info = info == null ? String.Empty : info
            });
        }

        /// <summary>
        /// The message tabs are refreshed on every transmission start, including non-UI frames and
        /// starts with nothing pending, before any matching is tried.
        /// </summary>
        private void OnAprsOutgoingFrameTxStarted(OutgoingFrame frame)
        {
            UpdateAprsMessageTabsFromPacketMonitor();

            if (frame == null)
            {
                return;
            }

            if (aprsPendingInputClears.Count == 0)
            {
                return;
            }

            // Only UI frames can match a pending entry, since every entry was registered for a UI
            // send.
            string frameType = String.IsNullOrWhiteSpace(frame.Type) ? String.Empty : frame.Type.Trim().ToUpperInvariant();
            if (!String.Equals(frameType, "UI", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            string frameTo = NormalizeCallsign(frame.To);
            string frameViaPath = NormalizeViaPath(frame.ViaPath);
            string frameInfo = frame.Info == null ? String.Empty : frame.Info;

            // Walks newest-first and consumes only the first entry that matches on all three keys,
            // so one transmission releases at most one box. When two identical messages are queued
            // from the same box, each transmission releases one of them, latest registration
            // first. Null entries met on the way are pruned.
            for (int i = aprsPendingInputClears.Count - 1; i >= 0; i--)
            {
                AprsPendingInputClear pending = aprsPendingInputClears[i];
                if (pending == null)
                {
                    aprsPendingInputClears.RemoveAt(i);
                    continue;
                }

                if (!String.Equals(pending.DestinationCallsign, frameTo, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!String.Equals(pending.ViaPath, frameViaPath, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                if (!String.Equals(pending.Info, frameInfo, StringComparison.Ordinal))
                {
                    continue;
                }

                TextBox pendingInputTextBox = pending.InputTextBox;
                if (pendingInputTextBox != null && !pendingInputTextBox.IsDisposed)
                {
                    // Clears only while the box is still disabled, so text typed after the box was
                    // re-enabled survives; enabling happens either way.
                    if (!pendingInputTextBox.Enabled)
                    {
                        pendingInputTextBox.Clear();
                    }
                    SetAprsMessageInputControlsEnabled(pendingInputTextBox, true);
                }

                aprsPendingInputClears.RemoveAt(i);
                break;
            }
        }

        /// <summary>
        /// Adds a preview row for the sent frame to the packet monitor, then rebuilds the message
        /// tabs from the monitor so the sent message appears in its conversation.
        /// </summary>
        private void RecordAprsRfMessageTransmissionStarted(string sourceCallsign, string destinationCallsign, string viaPath, string info)
        {
            AddGpsAprsPreviewToPacketMonitor(sourceCallsign, destinationCallsign, viaPath, "UI", info);
            UpdateAprsMessageTabsFromPacketMonitor();
        }

        /// <summary>
        /// Queued path: nothing is sent here. Both timestamps start at DateTime.MinValue, so the
        /// first timer tick is not held back by the 600 ms attempt gap and the first status log is
        /// not throttled.
        /// </summary>
        private void QueueAprsRfMessage(TextBox inputTextBox, string sourceCallsign, string destinationCallsign, string viaPath, string info, string aprsLine)
        {
            AprsPendingRfMessage pendingMessage = new AprsPendingRfMessage();
            pendingMessage.SourceCallsign = sourceCallsign;
            pendingMessage.DestinationCallsign = destinationCallsign;
            pendingMessage.ViaPath = viaPath;
            pendingMessage.Info = info;
            pendingMessage.AprsLine = aprsLine;
            pendingMessage.InputTextBox = inputTextBox;
            pendingMessage.QueuedUtc = DateTime.UtcNow;
            pendingMessage.LastAttemptUtc = DateTime.MinValue;
            pendingMessage.LastStatusLogUtc = DateTime.MinValue;

            aprsPendingRfMessageQueue.Enqueue(pendingMessage);
            StartAprsRfMessageQueueTimer();

            lastTncAction = "APRS RF message queued";
            // The state text is only for the log. It says whether the channel is busy at the
            // moment of queueing.
            string state = IsAprsRfChannelBusy() ? "channel busy" : "waiting for clear channel";
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF message queued: " + state, TerminalWarningColor());
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// The timer is created once and its Tick handler is attached only at creation, so repeated
        /// calls never add duplicate handlers. Start is called only when the timer is stopped.
        /// </summary>
        private void StartAprsRfMessageQueueTimer()
        {
            if (aprsPendingRfMessageQueueTimer == null)
            {
                aprsPendingRfMessageQueueTimer = new System.Windows.Forms.Timer();
                aprsPendingRfMessageQueueTimer.Interval = 500;
                aprsPendingRfMessageQueueTimer.Tick += new EventHandler(AprsPendingRfMessageQueueTimer_Tick);
            }

            if (!aprsPendingRfMessageQueueTimer.Enabled)
            {
                aprsPendingRfMessageQueueTimer.Start();
            }
        }

        /// <summary>
        /// A tick checks, in order: a send already running, an empty queue, a busy channel, the
        /// attempt gap, an open interface and the channel again, and only then tries the head
        /// message.
        /// </summary>
        private void AprsPendingRfMessageQueueTimer_Tick(object sender, EventArgs e)
        {
            // The flag is set only around TrySendAprsRfFrame, so a tick arriving during a send is
            // skipped instead of starting a second attempt.
            if (aprsPendingRfMessageQueueSending)
            {
                return;
            }

            // An empty queue stops the timer; QueueAprsRfMessage restarts it when the next item
            // arrives.
            if (aprsPendingRfMessageQueue.Count == 0)
            {
                if (aprsPendingRfMessageQueueTimer != null)
                {
                    aprsPendingRfMessageQueueTimer.Stop();
                }

                return;
            }

            if (IsAprsRfChannelBusy())
            {
                return;
            }

            AprsPendingRfMessage pendingMessage = aprsPendingRfMessageQueue.Peek();
            // Attempts on the head message are at least 600 ms apart. With 500 ms ticks, after an
            // attempt at time t the tick at t+500 is skipped (500 < 600) and the tick at t+1000
            // proceeds, so retries run about once a second.
            if ((DateTime.UtcNow - pendingMessage.LastAttemptUtc).TotalMilliseconds < 600)
            {
                return;
            }

            // At most one open attempt is made per tick. If the interface is still closed, the
            // wait is logged through the per-message throttle.
            if (!IsCurrentTncInterfaceOpen())
            {
                OpenCurrentTncInterface();
            }

            if (!IsCurrentTncInterfaceOpen())
            {
                LogAprsQueuedMessageStatusThrottled(pendingMessage, "APRS RF queued message waiting: TNC interface is not open");
                return;
            }

            // The channel is checked a second time because opening the interface happens between
            // the two checks.
            if (IsAprsRfChannelBusy())
            {
                return;
            }

            // The attempt time is stamped before sending, so a failed attempt also delays the next
            // one by the 600 ms gap.
            pendingMessage.LastAttemptUtc = DateTime.UtcNow;
            aprsPendingRfMessageQueueSending = true;

            try
            {
                string failureReason;
                bool sent = TrySendAprsRfFrame(pendingMessage.SourceCallsign, pendingMessage.DestinationCallsign, pendingMessage.ViaPath, pendingMessage.Info, pendingMessage.AprsLine, out failureReason);

                // The message is dequeued only after a successful send. A message that keeps
                // failing stays at the head, and every item behind it waits.
                if (sent)
                {
                    AprsPendingRfMessage sentMessage = aprsPendingRfMessageQueue.Dequeue();
                    RecordAprsRfMessageTransmissionStarted(sentMessage.SourceCallsign, sentMessage.DestinationCallsign, sentMessage.ViaPath, sentMessage.Info);
                    ClearAndEnableAprsQueuedMessageInput(sentMessage);
                    AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS RF queued message sent: " + sentMessage.AprsLine, Color.DarkGreen);
                    // Counts the frame as transmitted and flags TX for the status bar, separately
                    // from the send call itself.
                    txFrameCount++;
                    lastTncAction = "APRS RF queued message sent";
                    MarkTxStatusForStatusBar();
                }
                else
                {
                    LogAprsQueuedMessageStatusThrottled(pendingMessage, "APRS RF queued message waiting: " + (String.IsNullOrWhiteSpace(failureReason) ? "send path not ready" : failureReason));
                    lastTncAction = "APRS RF queued message waiting";
                }
            }
            finally
            {
                aprsPendingRfMessageQueueSending = false;
                UpdateRuntimeStatusLabels();

                // Runs after every attempt, successful or not, and stops the timer as soon as the
                // queue has emptied.
                if (aprsPendingRfMessageQueue.Count == 0 && aprsPendingRfMessageQueueTimer != null)
                {
                    aprsPendingRfMessageQueueTimer.Stop();
                }
            }
        }

        /// <summary>
        /// Unlike the transmission-start path, this clears the box unconditionally, including any
        /// text typed after the message was queued, and then enables it and its sibling buttons.
        /// </summary>
        private void ClearAndEnableAprsQueuedMessageInput(AprsPendingRfMessage sentMessage)
        {
            if (sentMessage == null || sentMessage.InputTextBox == null)
            {
                return;
            }

            TextBox inputTextBox = sentMessage.InputTextBox;

            if (inputTextBox.IsDisposed)
            {
                return;
            }

            inputTextBox.Clear();
            SetAprsMessageInputControlsEnabled(inputTextBox, true);
        }

        /// <summary>
        /// Throttles per message: a log at 0 s suppresses further status lines for that message
        /// until 8 s have passed. The MinValue start lets the first line through at once.
        /// </summary>
        private void LogAprsQueuedMessageStatusThrottled(AprsPendingRfMessage pendingMessage, string message)
        {
            if (pendingMessage == null || String.IsNullOrWhiteSpace(message))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            if (pendingMessage.LastStatusLogUtc != DateTime.MinValue && (now - pendingMessage.LastStatusLogUtc).TotalSeconds < 8.0)
            {
                return;
            }

            pendingMessage.LastStatusLogUtc = now;
            AddTerminalToTab(MainTerminalTabName, now.ToString("HH:mm:ss") + "  *** " + message, TerminalWarningColor());
        }

        /// <summary>
        /// Tries the sources in order and stops at the first positive: boolean busy-named members,
        /// then DCD-named members, then selected status labels plus the soundcard status text, then
        /// every label on the form. Busy also covers the station's own PTT, through the pttactive
        /// member name and the PTT ON texts.
        /// </summary>
        private bool IsAprsRfChannelBusy()
        {
            bool busy = TryReadAprsBooleanBusyMember();

            if (!busy)
            {
                busy = TryReadAprsDcdBusyMember();
            }

            if (!busy)
            {
                string statusText = String.Empty;
                // The texts of the selected labels are joined with spaces into one string. Because
                // of this, the SIGNAL-and-DCD rule in TextIndicatesAprsChannelBusy can be met by
                // words that come from two different labels.
                statusText += " " + GetLabelTextSafe(tncPttValueLabel);
                statusText += " " + GetLabelTextSafe(tncBufferNameLabel);
                statusText += " " + GetLabelTextSafe(tncBufferValueLabel);
                statusText += " " + GetToolStripStatusLabelTextSafe(statusBufferLabel);
                statusText += " " + GetToolStripStatusLabelTextSafe(statusConnectionLabel);
                statusText += " " + GetToolStripStatusLabelTextSafe(statusComLabel);

                // Fetched by reflection. The result is empty when no parameterless string method
                // of that name exists.
                string soundcardStatusText = InvokeAprsStringMember("BuildSoundcardStatusBarText");
                if (!String.IsNullOrWhiteSpace(soundcardStatusText))
                {
                    statusText += " " + soundcardStatusText;
                }

                busy = TextIndicatesAprsChannelBusy(statusText);
            }

            if (!busy)
            {
                busy = AnyAprsVisibleStatusTextIndicatesChannelBusy(this);
            }

            if (busy)
            {
                aprsLastRfChannelBusyUtc = DateTime.UtcNow;
                return true;
            }

            // A positive result is held for 900 ms. If busy was last seen at t=0, a call at t=0.5
            // s still returns true, and one at t=1.0 s returns false unless a source reports busy
            // again.
            if (aprsLastRfChannelBusyUtc != DateTime.MinValue && (DateTime.UtcNow - aprsLastRfChannelBusyUtc).TotalMilliseconds < 900.0)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// The first call only records the current time and returns false. Later calls return true
        /// once 1600 ms have passed since the stored time. This method sets that time only while it
        /// is still MinValue.
        /// </summary>
        private bool IsAprsRfChannelClearLongEnough()
        {
            if (aprsLastRfChannelIdleUtc == DateTime.MinValue)
            {
                aprsLastRfChannelIdleUtc = DateTime.UtcNow;
                return false;
            }

            return (DateTime.UtcNow - aprsLastRfChannelIdleUtc).TotalMilliseconds >= 1600.0;
        }

        /// <summary>
        /// Applies only when the soundcard interface is selected. It reads the tncAudioLevelBar
        /// field by reflection and reports busy when Level or AverageLevel reaches 25. A missing
        /// property yields -1, and an exception yields false.
        /// </summary>
        private bool IsAprsSoundcardAudioMeterBusy()
        {
            if (!IsSoundcardTncInterfaceSelected())
            {
                return false;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            System.Reflection.FieldInfo field = GetType().GetField("tncAudioLevelBar", flags);

            if (field == null)
            {
                return false;
            }

            try
            {
                object value = field.GetValue(this);

                if (value == null)
                {
                    return false;
                }

                int level = ReadAprsIntegerProperty(value, "Level", -1);
                int averageLevel = ReadAprsIntegerProperty(value, "AverageLevel", -1);

                return level >= 25 || averageLevel >= 25;
            }
            catch
            {
            }

            return false;
        }

        /// <summary>
        /// Returns the value only when the property exists, is readable and holds a boxed int. Any
        /// other type, including long or byte, gives defaultValue, and so does any exception.
        /// </summary>
        private int ReadAprsIntegerProperty(object instance, string propertyName, int defaultValue)
        {
            if (instance == null || String.IsNullOrWhiteSpace(propertyName))
            {
                return defaultValue;
            }

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                System.Reflection.PropertyInfo propertyInfo = instance.GetType().GetProperty(propertyName, flags);

                if (propertyInfo == null || !propertyInfo.CanRead)
                {
                    return defaultValue;
                }

                object value = propertyInfo.GetValue(instance, null);

                if (value is int)
                {
                    return (int)value;
                }
            }
            catch
            {
            }

            return defaultValue;
        }

        /// <summary>
        /// Reports receive activity in two ways: an RX row stamped within 3 seconds of now, or a
        /// rise in the count of RX rows since the previous call. Either one also refreshes
        /// aprsLastRfChannelBusyUtc, which extends the 900 ms hold in IsAprsRfChannelBusy.
        /// </summary>
        private bool HasRecentAprsRfReceiveActivity()
        {
            if (packetMonitorGrid == null)
            {
                return false;
            }

            int currentRxCount = 0;
            DateTime now = DateTime.UtcNow;

            foreach (DataGridViewRow row in packetMonitorGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string summary = BuildAprsPacketMonitorRowText(row);

                if (String.IsNullOrWhiteSpace(summary))
                {
                    continue;
                }

                string upper = summary.ToUpperInvariant();

                // The last test alone matches RX anywhere in the uppercased row text, so the first
                // two tests add nothing, and any row containing those two letters counts.
                if (upper.Contains(" RX ") || upper.StartsWith("RX ", StringComparison.Ordinal) || upper.Contains("RX"))
                {
                    currentRxCount++;

                    string summaryTime = ExtractAprsPacketMonitorReceiveTime(row);
                    DateTime rowTime;

                    if (TryParseAprsTodayTime(summaryTime, out rowTime))
                    {
                        // The time difference is taken as an absolute value, so a row stamped up
                        // to 3 s in the future also counts. Returning here leaves the count
                        // baseline unchanged.
                        if (Math.Abs((now - rowTime).TotalSeconds) <= 3.0)
                        {
                            aprsLastRfChannelBusyUtc = now;
                            return true;
                        }
                    }
                }
            }

            // -1 marks "not seeded yet": the first call only records the count and never reports
            // busy from it.
            if (aprsLastPacketMonitorRxCountForBusyGuard < 0)
            {
                aprsLastPacketMonitorRxCountForBusyGuard = currentRxCount;
                return false;
            }

            // For example, a baseline of 10 and 12 RX rows now means busy, and the baseline
            // becomes 12. A drop in the count, for instance after rows are removed, just lowers
            // the baseline without reporting busy.
            if (currentRxCount > aprsLastPacketMonitorRxCountForBusyGuard)
            {
                aprsLastPacketMonitorRxCountForBusyGuard = currentRxCount;
                aprsLastRfChannelBusyUtc = now;
                return true;
            }

            aprsLastPacketMonitorRxCountForBusyGuard = currentRxCount;
            return false;
        }

        /// <summary>
        /// Parses HH:mm:ss, treats it as a UTC time today, and then shifts it by one day so that it
        /// lies within 12 hours of now. At 00:00:05 UTC, a row at 23:59:58 first lands almost 24 h
        /// ahead, which is more than 12 h, so one day is subtracted and the row ends up 7 s in the
        /// past.
        /// </summary>
        private bool TryParseAprsTodayTime(string timeText, out DateTime value)
        {
            value = DateTime.MinValue;

            string normalized = NormalizeAprsReceiveTimeText(timeText);

            if (String.IsNullOrWhiteSpace(normalized))
            {
                return false;
            }

            DateTime parsed;

            if (!DateTime.TryParseExact(normalized, "HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out parsed))
            {
                return false;
            }

            DateTime today = DateTime.UtcNow.Date;
            value = today.AddHours(parsed.Hour).AddMinutes(parsed.Minute).AddSeconds(parsed.Second);

            if ((DateTime.UtcNow - value).TotalHours < -12.0)
            {
                value = value.AddDays(-1.0);
            }
            else if ((DateTime.UtcNow - value).TotalHours > 12.0)
            {
                value = value.AddDays(1.0);
            }

            return true;
        }

        /// <summary>
        /// Recurses through the whole control tree, testing Label text and the items of each
        /// StatusStrip. Visible is not consulted, so hidden controls are scanned as well.
        /// </summary>
        private bool AnyAprsVisibleStatusTextIndicatesChannelBusy(Control root)
        {
            if (root == null)
            {
                return false;
            }

            Label label = root as Label;
            if (label != null && TextIndicatesAprsChannelBusy(label.Text))
            {
                return true;
            }

            StatusStrip statusStrip = root as StatusStrip;
            if (statusStrip != null)
            {
                foreach (ToolStripItem item in statusStrip.Items)
                {
                    if (item != null && TextIndicatesAprsChannelBusy(item.Text))
                    {
                        return true;
                    }
                }
            }

            foreach (Control child in root.Controls)
            {
                if (AnyAprsVisibleStatusTextIndicatesChannelBusy(child))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Unlike TryReadAprsBooleanBusyMember, this looks at DCD-named members of any type and
        /// interprets each value through AprsObjectValueIndicatesBusy. A member whose read throws
        /// is skipped.
        /// </summary>
        private bool TryReadAprsDcdBusyMember()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            System.Reflection.FieldInfo[] fields = GetType().GetFields(flags);

            foreach (System.Reflection.FieldInfo field in fields)
            {
                if (IsAprsDcdMemberName(field.Name))
                {
                    try
                    {
                        object value = field.GetValue(this);
                        if (AprsObjectValueIndicatesBusy(value))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(flags);

            foreach (System.Reflection.PropertyInfo property in properties)
            {
                // Indexed properties are skipped because GetValue with no index arguments cannot
                // read them.
                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                if (IsAprsDcdMemberName(property.Name))
                {
                    try
                    {
                        object rawValue = property.GetValue(this, null);
                        if (AprsObjectValueIndicatesBusy(rawValue))
                        {
                            return true;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// bool is used as is, and int or long count as busy when non-zero. Any other type,
        /// including short or double, falls back to a keyword scan of its ToString text.
        /// </summary>
        private bool AprsObjectValueIndicatesBusy(object value)
        {
            if (value == null)
            {
                return false;
            }

            if (value is bool)
            {
                return (bool)value;
            }

            if (value is int)
            {
                return (int)value != 0;
            }

            if (value is long)
            {
                return (long)value != 0;
            }

            string text = value.ToString();
            return TextIndicatesAprsChannelBusy(text);
        }

        /// <summary>
        /// The names that qualify are narrower than in IsAprsBusyMemberName: receiv, rxactive and
        /// pttactive do not qualify here. Matching is on lowercase substrings, so dcdState or
        /// carrierDetect both qualify.
        /// </summary>
        private bool IsAprsDcdMemberName(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string lower = name.ToLowerInvariant();

            return lower.Contains("dcd") ||
                   lower.Contains("carrier") ||
                   lower.Contains("channelbusy") ||
                   lower.Contains("rxbusy");
        }

        /// <summary>
        /// Only fields and properties of type bool whose names pass IsAprsBusyMemberName are read.
        /// The first true value returns busy.
        /// </summary>
        private bool TryReadAprsBooleanBusyMember()
        {
            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            System.Reflection.FieldInfo[] fields = GetType().GetFields(flags);

            foreach (System.Reflection.FieldInfo field in fields)
            {
                if (field.FieldType != typeof(bool))
                {
                    continue;
                }

                if (!IsAprsBusyMemberName(field.Name))
                {
                    continue;
                }

                try
                {
                    object value = field.GetValue(this);
                    if (value is bool && (bool)value)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            System.Reflection.PropertyInfo[] properties = GetType().GetProperties(flags);

            foreach (System.Reflection.PropertyInfo property in properties)
            {
                if (property.PropertyType != typeof(bool))
                {
                    continue;
                }

                if (!property.CanRead || property.GetIndexParameters().Length != 0)
                {
                    continue;
                }

                if (!IsAprsBusyMemberName(property.Name))
                {
                    continue;
                }

                try
                {
                    object value = property.GetValue(this, null);
                    if (value is bool && (bool)value)
                    {
                        return true;
                    }
                }
                catch
                {
                }
            }

            return false;
        }

        private bool IsAprsBusyMemberName(string name)
        {
            if (String.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            string lower = name.ToLowerInvariant();

            return lower.Contains("dcd") ||
                   lower.Contains("carrier") ||
                   lower.Contains("receiv") ||
                   lower.Contains("rxactive") ||
                   lower.Contains("rxbusy") ||
                   lower.Contains("channelbusy") ||
                   lower.Contains("pttactive");
        }

        /// <summary>
        /// Invokes only a parameterless method that returns string. When several overloads share
        /// the name, GetMethod throws AmbiguousMatchException, which the catch turns into an empty
        /// string, just like a missing method.
        /// </summary>
        private string InvokeAprsStringMember(string methodName)
        {
            if (String.IsNullOrWhiteSpace(methodName))
            {
                return String.Empty;
            }

            try
            {
                BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
                System.Reflection.MethodInfo method = GetType().GetMethod(methodName, flags);

                if (method == null || method.ReturnType != typeof(string) || method.GetParameters().Length != 0)
                {
                    return String.Empty;
                }

                object result = method.Invoke(this, null);

                return result == null ? String.Empty : result.ToString();
            }
            catch
            {
                return String.Empty;
            }
        }

        /// <summary>
        /// Gives an empty string for a null label or null text, so the callers can join the pieces
        /// without null checks.
        /// </summary>
        private string GetLabelTextSafe(Label label)
        {
            if (label != null && label.Text != null)
            {
                return label.Text;
            }

            return String.Empty;
        }

        private string GetToolStripStatusLabelTextSafe(ToolStripStatusLabel label)
        {
            if (label != null && label.Text != null)
            {
                return label.Text;
            }

            return String.Empty;
        }

        /// <summary>
        /// Matching is on uppercased substrings. Because BUSY anywhere in the text counts, the RX
        /// BUSY and CHANNEL BUSY terms in that test are already covered by it.
        /// </summary>
        private bool TextIndicatesAprsChannelBusy(string text)
        {
            if (String.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string upper = text.ToUpperInvariant();

            if (upper.Contains("DCD ON") || upper.Contains("DCD: ON") || upper.Contains("DCD=ON") || upper.Contains("DCD TRUE") || upper.Contains("DCD=1") || upper.Contains("DCD: 1"))
            {
                return true;
            }

            if (upper.Contains("PTT ON") || upper.Contains("PTT: ON") || upper.Contains("PTT=ON"))
            {
                return true;
            }

            if (upper.Contains("BUSY") || upper.Contains("RECEIVING") || upper.Contains("RX ACTIVE") || upper.Contains("RX BUSY") || upper.Contains("CHANNEL BUSY"))
            {
                return true;
            }

            // SIGNAL and DCD together count as busy unless one of the three DCD-off forms appears.
            // For example, "Signal DCD" returns true and "Signal DCD=OFF" returns false.
            if (upper.Contains("SIGNAL") && upper.Contains("DCD") && !upper.Contains("DCD OFF") && !upper.Contains("DCD: OFF") && !upper.Contains("DCD=OFF"))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Adjusts the form's int field txQueueCount by reflection and clamps the result at zero;
        /// for example, 1 plus -3 becomes 0. A missing field, a non-int field or an exception
        /// leaves everything unchanged.
        /// </summary>
        private void AdjustAprsVisibleTxQueueCount(int delta)
        {
            if (delta == 0)
            {
                return;
            }

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            System.Reflection.FieldInfo field = GetType().GetField("txQueueCount", flags);

            if (field == null || field.FieldType != typeof(int))
            {
                return;
            }

            try
            {
                int current = (int)field.GetValue(this);
                current = Math.Max(0, current + delta);
                field.SetValue(this, current);
            }
            catch
            {
            }
        }
        /// <summary>
        /// Builds the APRS message info field: a colon, the addressee padded with spaces to exactly
        /// 9 characters, another colon, and the sanitised text. For example, addressee ABC and text
        /// hi give ":ABC      :hi", with six padding spaces.
        /// </summary>
        private string BuildAprsMessageInfoField(string addressee, string messageText)
        {
            string normalizedAddressee = NormalizeCallsign(addressee);

            // When NormalizeCallsign yields nothing, the trimmed and uppercased input is used
            // instead, so an addressee that does not parse as a callsign is still sent.
            if (String.IsNullOrWhiteSpace(normalizedAddressee))
            {
                normalizedAddressee = addressee == null ? String.Empty : addressee.Trim().ToUpperInvariant();
            }

            // Addressees longer than 9 characters are cut to 9, so the second colon always lands
            // at the same position.
            if (normalizedAddressee.Length > 9)
            {
                normalizedAddressee = normalizedAddressee.Substring(0, 9);
            }

            string cleanText = SanitizeAprsMessageText(messageText);

            return ":" + normalizedAddressee.PadRight(9, ' ') + ":" + cleanText;
        }

        /// <summary>
        /// Line breaks become spaces before trimming, and the result is cut to
        /// AprsMessageTextMaxLength. Blank input gives an empty string.
        /// </summary>
        private string SanitizeAprsMessageText(string messageText)
        {
            if (String.IsNullOrWhiteSpace(messageText))
            {
                return String.Empty;
            }

            string clean = messageText.Replace("\r", " ").Replace("\n", " ").Trim();

            if (clean.Length > AprsMessageTextMaxLength)
            {
                clean = clean.Substring(0, AprsMessageTextMaxLength);
            }

            return clean;
        }

        /// <summary>
        /// Starts at the control's parent and climbs one level at a time, searching each ancestor's
        /// whole subtree. The nearest ancestor that contains a named box wins, which keeps the
        /// search within the button's own panel or tab before reaching wider containers.
        /// </summary>
        private TextBox FindAprsOutgoingMessageTextBox(Control startControl)
        {
            if (startControl == null)
            {
                return null;
            }

            Control current = startControl.Parent;

            while (current != null)
            {
                TextBox found = FindAprsOutgoingMessageTextBoxRecursive(current);

                if (found != null)
                {
                    return found;
                }

                current = current.Parent;
            }

            return null;
        }

        /// <summary>
        /// Depth-first search by exact ordinal name. The first match in child order is returned.
        /// </summary>
        private TextBox FindAprsOutgoingMessageTextBoxRecursive(Control root)
        {
            if (root == null)
            {
                return null;
            }

            TextBox textBox = root as TextBox;

            if (textBox != null && String.Equals(textBox.Name, "aprsOutgoingMessageTextBox", StringComparison.Ordinal))
            {
                return textBox;
            }

            foreach (Control child in root.Controls)
            {
                TextBox found = FindAprsOutgoingMessageTextBoxRecursive(child);

                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }

        /// <summary>
        /// Includes the control itself and returns the nearest enclosing TabPage, or null when the
        /// control is null or not inside a tab.
        /// </summary>
        private TabPage GetAprsMessageTabPageFromInput(Control inputControl)
        {
            Control current = inputControl;

            while (current != null)
            {
                TabPage tabPage = current as TabPage;

                if (tabPage != null)
                {
                    return tabPage;
                }

                current = current.Parent;
            }

            return null;
        }

        /// <summary>
        /// Sets both Enabled and ReadOnly, which SetAprsMessageInputControlsEnabled does not touch,
        /// and enables every Button that shares the box's parent.
        /// </summary>
        private void EnsureAprsMessageInputControlsEnabled(TabPage page)
        {
            if (page == null)
            {
                return;
            }

            TextBox inputTextBox = FindAprsOutgoingMessageTextBoxRecursive(page);

            if (inputTextBox == null)
            {
                return;
            }

            inputTextBox.Enabled = true;
            inputTextBox.ReadOnly = false;

            Control inputParent = inputTextBox.Parent;

            if (inputParent == null)
            {
                return;
            }

            foreach (Control sibling in inputParent.Controls)
            {
                Button button = sibling as Button;

                if (button != null)
                {
                    button.Enabled = true;
                }
            }
        }

        /// <summary>
        /// A null page gives no box, so nothing happens. Focus is tried only on an enabled box, and
        /// any exception from it is ignored.
        /// </summary>
        private void FocusAprsMessageInput(TabPage page)
        {
            TextBox inputTextBox = FindAprsOutgoingMessageTextBoxRecursive(page);

            if (inputTextBox != null && inputTextBox.Enabled)
            {
                try
                {
                    inputTextBox.Focus();
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Toggles the box and every sibling Button together, so the send button follows the box's
        /// state. ReadOnly is left unchanged.
        /// </summary>
        private void SetAprsMessageInputControlsEnabled(TextBox inputTextBox, bool enabled)
        {
            if (inputTextBox == null)
            {
                return;
            }

            inputTextBox.Enabled = enabled;

            Control inputParent = inputTextBox.Parent;

            if (inputParent == null)
            {
                return;
            }

            foreach (Control sibling in inputParent.Controls)
            {
                Button button = sibling as Button;

                if (button != null)
                {
                    button.Enabled = enabled;
                }
            }
        }

        /// <summary>
        /// Refreshes the message tabs only when the box carries a non-blank addressee in its Tag.
        /// </summary>
        private void RefreshAprsMessageTabAfterSend(TextBox inputTextBox)
        {
            if (inputTextBox == null)
            {
                return;
            }

            if (inputTextBox.Tag == null)
            {
                return;
            }

            if (String.IsNullOrWhiteSpace(inputTextBox.Tag.ToString()))
            {
                return;
            }

            UpdateAprsMessageTabsFromPacketMonitor();
        }
    }
}
