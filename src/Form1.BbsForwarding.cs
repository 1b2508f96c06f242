/*
 * Runs outbound BBS message forwarding over an AX.25 link, one partner session at a time. A start
 * call snapshots the eligible message IDs into bbsForwardSession, registers a BbsRadioLinkState
 * for the partner in bbsRadioLinks and begins connecting. Each message then moves through a stage
 * machine: prompt, header, subject, body lines and a Ctrl-Z terminator. Link-level
 * acknowledgements (OnBbsForwardInformationAcknowledged) and the partner's text replies
 * (ProcessBbsForwardResponseLine) drive each step. Failure, cancel and disconnect all end in
 * ClearBbsForwardSession, which removes both pieces of state. When automatic forwarding is on, it
 * also schedules the next run, which the timer tick starts once its UTC deadline passes.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Serialization;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Sets the UTC deadline that BbsAutomaticForwardTimer_Tick compares against, using the
        /// retry interval after a failed or blocked run and the normal interval otherwise. When
        /// forwarding or automatic forwarding is off, the deadline becomes DateTime.MaxValue so the
        /// tick never fires a run.
        /// </summary>
        private void ScheduleNextBbsAutomaticForward(bool retryAfterFailure)
        {
            if (!bbsForwardingEnabledSetting || !bbsAutomaticForwardingSetting)
            {
                bbsNextAutomaticForwardUtc = DateTime.MaxValue;
                bbsAutomaticForwardStatusText = string.Empty;
                UpdateBbsForwardScheduleStatus();

                return;
            }

            int minutes = retryAfterFailure
                ? bbsAutomaticForwardRetryMinutesSetting
                : bbsAutomaticForwardIntervalMinutesSetting;

            // Clamps the configured interval to 1..1440 minutes, so 0 becomes 1 and 2000 becomes
            // 1440; a zero or negative setting can never schedule a run in the past.
            minutes = Math.Max(1, Math.Min(1440, minutes));
            bbsNextAutomaticForwardUtc = DateTime.UtcNow.AddMinutes(minutes);
            // UpdateBbsForwardScheduleStatus searches this text for "retry" to pick the label
            // prefix, so the two wordings here decide how the countdown is shown.
            bbsAutomaticForwardStatusText = retryAfterFailure
                ? "Automatic retry scheduled"
                : "Automatic forwarding scheduled";

            if (bbsAutomaticForwardTimer != null)
            {
                bbsAutomaticForwardTimer.Start();
            }

            UpdateBbsForwardScheduleStatus();
        }


        /// <summary>
        /// Polls on each timer tick; it only starts forwarding when no session is active and the
        /// scheduled deadline has passed, and otherwise just refreshes the countdown label.
        /// </summary>
        private void BbsAutomaticForwardTimer_Tick(object sender, EventArgs e)
        {
            if (!bbsForwardingEnabledSetting || !bbsAutomaticForwardingSetting)
            {
                ConfigureBbsAutomaticForwardingTimer(false);
                return;
            }

            UpdateBbsForwardScheduleStatus();

            // An active session keeps the timer idle; StartBbsOutboundForwarding also sets the
            // deadline to MaxValue for automatic runs, so a second run cannot overlap.
            if (bbsForwardSession != null ||
                DateTime.UtcNow < bbsNextAutomaticForwardUtc)
            {
                return;
            }

            EnsureBbsDataLoaded();
            List<BbsMessageRecord> candidates = GetBbsForwardCandidateMessages();

            // An empty queue counts as success: the normal interval is scheduled instead of the
            // retry interval.
            if (candidates.Count == 0)
            {
                ScheduleNextBbsAutomaticForward(false);
                return;
            }

            if (!IsCurrentTncInterfaceOpen())
            {
                bbsAutomaticForwardStatusText = "Automatic forwarding waiting for TNC";
                ScheduleNextBbsAutomaticForward(true);

                return;
            }

            // Automatic mode suppresses message boxes, so a rejected start only shows up as the
            // retry schedule set here.
            if (!StartBbsOutboundForwarding(true))
            {
                ScheduleNextBbsAutomaticForward(true);
            }
        }


        /// <summary>
        /// Renders the label as empty, "forwarding now", "waiting" or a whole-minute countdown, in
        /// that order of precedence.
        /// </summary>
        private void UpdateBbsForwardScheduleStatus()
        {
            if (bbsForwardScheduleLabel == null)
            {
                return;
            }

            if (!bbsForwardingEnabledSetting ||
                !bbsAutomaticForwardingSetting)
            {
                bbsForwardScheduleLabel.Text = string.Empty;
                return;
            }

            if (bbsForwardSession != null && bbsForwardSession.Automatic)
            {
                bbsForwardScheduleLabel.Text = "Auto: forwarding now";
                return;
            }

            if (bbsNextAutomaticForwardUtc == DateTime.MaxValue)
            {
                bbsForwardScheduleLabel.Text = "Auto: waiting";
                return;
            }

            TimeSpan remaining = bbsNextAutomaticForwardUtc - DateTime.UtcNow;

            if (remaining < TimeSpan.Zero)
            {
                remaining = TimeSpan.Zero;
            }

            // Rounds up so a partial minute still shows as one: 90 seconds remaining gives 1.5,
            // displayed as "2 min"; only a passed deadline shows 0.
            int minutes = Math.Max(0, (int)Math.Ceiling(remaining.TotalMinutes));
            string prefix =
                bbsAutomaticForwardStatusText.IndexOf(
                    "retry",
                    StringComparison.OrdinalIgnoreCase) >= 0
                    ? "Auto retry: "
                    : "Auto forward: ";

            bbsForwardScheduleLabel.Text =
                prefix + minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }


        /// <summary>
        /// Collects messages eligible for forwarding and returns them in ascending Id order.
        /// Eligible means everything in Outbox or ForwardQueue, plus Bulletins entries of type "B"
        /// that have no ForwardedUtc yet. Trash and Sent are always excluded. The session sends
        /// messages in this order.
        /// </summary>
        private List<BbsMessageRecord> GetBbsForwardCandidateMessages()
        {
            EnsureBbsDataLoaded();

            List<BbsMessageRecord> candidates = new List<BbsMessageRecord>();

            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message == null ||
                    message.Folder == BbsFolder.Trash ||
                    message.Folder == BbsFolder.Sent)
                {
                    continue;
                }

                // Messages in any other folder, such as received mail, are skipped here unless
                // they are unforwarded bulletins.
                if (message.Folder != BbsFolder.Outbox &&
                    message.Folder != BbsFolder.ForwardQueue)
                {
                    if (message.Folder != BbsFolder.Bulletins ||
                        !string.Equals(
                            message.Type,
                            "B",
                            StringComparison.OrdinalIgnoreCase) ||
                        message.ForwardedUtc.HasValue)
                    {
                        continue;
                    }
                }

                candidates.Add(message);
            }

            candidates.Sort
            (
                delegate (BbsMessageRecord left, BbsMessageRecord right)
                {
                    return left.Id.CompareTo(right.Id);
                }
            );

            return candidates;
        }


        /// <summary>
        /// Returns false when no session exists for this callsign. Otherwise it fails the session
        /// with the fixed text "Canceled by operator", which ClearBbsForwardSession matches to
        /// avoid choosing the retry interval.
        /// </summary>
        private bool TryCancelBbsForwardSession(string callsign)
        {
            if (!IsBbsForwardSessionActive(callsign))
            {
                return false;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(callsign);

            // An established link that is not already closing gets an orderly disconnect, and the
            // session is cleared later by CompleteBbsForwardDisconnect. In every other case the
            // session is cleared at once and the station tab is marked inactive here.
            if (radioState != null &&
                radioState.ConnectionEstablished &&
                !radioState.DisconnectStarted)
            {
                FailBbsForwardSession("Canceled by operator", true);
            }
            else
            {
                FailBbsForwardSession("Canceled by operator", false);

                if (IsStationTabPresent(callsign))
                {
                    SetConnectedStationTabInactive(callsign);
                }
            }

            return true;
        }


        private void StartBbsOutboundForwarding()
        {
            StartBbsOutboundForwarding(false);
        }


        /// <summary>
        /// Validates settings and state, snapshots the candidate messages into a new session,
        /// prepares the partner's station tab and AX.25 state, and starts the connect retry.
        /// Returns true only when a connection attempt was started. Each rejection shows a message
        /// box only for manual starts.
        /// </summary>
        private bool StartBbsOutboundForwarding(bool automatic)
        {
            EnsureBbsDataLoaded();
            EnsureBbsSettingsDefaults();

            if (bbsForwardSession != null)
            {
                return RejectBbsForwardStart(
                    automatic,
                    "BBS forwarding is already active.",
                    MessageBoxIcon.Information);
            }

            if (!bbsForwardingEnabledSetting)
            {
                return RejectBbsForwardStart(
                    automatic,
                    "Enable outbound forwarding in BBS settings first.",
                    MessageBoxIcon.Warning);
            }

            string partner = NormalizeCallsign(bbsForwardPartnerCallsignSetting);
            string local = GetBbsAx25SourceCallsign();
            string path = NormalizeViaPath(bbsForwardViaPathSetting);

            if (partner.Length == 0)
            {
                return RejectBbsForwardStart(
                    automatic,
                    "Set the partner BBS callsign in BBS settings.",
                    MessageBoxIcon.Warning);
            }

            if (!IsValidBbsAx25Callsign(local) ||
                !IsValidBbsAx25Callsign(partner))
            {
                return RejectBbsForwardStart(
                    automatic,
                    "The local or partner BBS callsign is not valid for AX.25.",
                    MessageBoxIcon.Warning);
            }

            if (string.Equals(partner, local, StringComparison.OrdinalIgnoreCase))
            {
                return RejectBbsForwardStart(
                    automatic,
                    "The forwarding partner cannot be the local BBS callsign.",
                    MessageBoxIcon.Warning);
            }

            // Any existing radio link entry for the partner blocks the start, because
            // bbsRadioLinks holds one entry per callsign and is overwritten below.
            if (GetBbsRadioLinkState(partner) != null)
            {
                return RejectBbsForwardStart(
                    automatic,
                    "There is already an active BBS link with " + partner + ".",
                    MessageBoxIcon.Warning);
            }

            List<BbsMessageRecord> candidateMessages = GetBbsForwardCandidateMessages();

            if (candidateMessages.Count == 0)
            {
                if (!automatic)
                {
                    MessageBox.Show(
                        this,
                        "There are no messages waiting for forwarding.",
                        "BBS forwarding",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }

                UpdateBbsForwardNowButtonState();
                return false;
            }

            DateTime now = DateTime.UtcNow;

            // NextMessageIndex and CurrentMessageId start at 0; a CurrentMessageId of 0 means no
            // message is in flight, which GetCurrentBbsForwardMessage and
            // CompleteBbsForwardDisconnect both depend on.
            BbsForwardSessionState session =
                new BbsForwardSessionState
                {
                    PartnerCallsign = partner,
                    ViaPath = path,
                    NextMessageIndex = 0,
                    CurrentMessageId = 0,
                    Stage = BbsForwardStage.Connecting,
                    StartedUtc = now,
                    LastActivityUtc = now,
                    LastError = string.Empty,
                    Automatic = automatic
                };

            // Only IDs are stored, so StartNextBbsForwardMessage looks each message up again and
            // re-checks its folder at send time; messages trashed or forwarded in the meantime are
            // skipped.
            foreach (BbsMessageRecord message in candidateMessages)
            {
                session.MessageIds.Add(message.Id);
            }

            bbsForwardSession = session;
            WriteBbsLog(
                "FORWARD",
                (automatic ? "Automatic" : "Manual") +
                " forwarding started to " +
                partner +
                FormatViaText(path) +
                " with " +
                candidateMessages.Count.ToString(CultureInfo.InvariantCulture) +
                " message(s)");

            // A MaxValue deadline keeps the countdown label off and stops the tick from scheduling
            // another run while this one is active.
            if (automatic)
            {
                bbsNextAutomaticForwardUtc = DateTime.MaxValue;
                bbsAutomaticForwardStatusText = "Automatic forwarding active";
            }

            // Clears leftover retry, supervision and sequence state for the partner before the new
            // link starts, so stale timers or N(S)/N(R) counters from an earlier connection cannot
            // act on this one.
            StopConnectionRetryForStation(partner);
            StopInformationRetryForStation(partner);
            StopLinkSupervisionForStation(partner);
            ResetAx25SequenceStateForStation(partner);

            if (!IsStationTabPresent(partner))
            {
                AddConnectedStationTab(partner, path);
            }
            else
            {
                connectedStationViaPath[partner] = path;
            }

            SetConnectedStationWaitingUa(partner, true);

            // ExpectedRemoteSendSequence starts at 0 for a fresh link;
            // HandleBbsForwardIncomingInformationFrame checks and advances it modulo 8.
            BbsRadioLinkState radioState =
                new BbsRadioLinkState
                {
                    LocalCallsign = local,
                    RemoteCallsign = partner,
                    ViaPath = path,
                    ExpectedRemoteSendSequence = 0,
                    DirectLinkControl = true,
                    Purpose = BbsRadioLinkPurpose.OutboundForward,
                    ConnectionEstablished = false,
                    ConnectedUtc = now,
                    LastActivityUtc = now,
                    CloseRequested = false,
                    DisconnectStarted = false,
                    DisconnectAttemptCount = 0,
                    NextDisconnectRetryUtc = DateTime.MaxValue
                };

            bbsRadioLinks[partner] = radioState;

            string time = now.ToString("HH:mm:ss");

            AddTerminalToTab(
                partner,
                time +
                (automatic
                    ? "  *** Automatic BBS forwarding started - "
                    : "  *** BBS forwarding started - ") +
                candidateMessages.Count.ToString(CultureInfo.InvariantCulture) +
                " message(s) to " +
                partner +
                FormatViaText(path),
                TerminalBlueColor());

            // The connect retry, together with IsBbsForwardConnectionRetryValid, keeps sending
            // SABM until HandleBbsForwardConnectAcknowledged or OnBbsForwardConnectionFailed ends
            // the Connecting stage.
            BeginBbsConnectRetry(local, partner, path, time);
            StartBbsAx25Timer();
            UpdateBbsForwardNowButtonState();

            return true;
        }


        private bool RejectBbsForwardStart(
            bool automatic,
            string message,
            MessageBoxIcon icon)
        {
            if (!automatic)
            {
                MessageBox.Show(
                    this,
                    message,
                    "BBS forwarding",
                    MessageBoxButtons.OK,
                    icon);
            }

            return false;
        }


        /// <summary>
        /// Compares the normalized callsign case-insensitively with the session partner; false
        /// whenever no session exists.
        /// </summary>
        private bool IsBbsForwardSessionActive(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);

            return bbsForwardSession != null &&
                string.Equals(
                    bbsForwardSession.PartnerCallsign,
                    normalized,
                    StringComparison.OrdinalIgnoreCase);
        }


        /// <summary>
        /// Lets the connection retry logic continue only while this session is still Connecting on
        /// an outbound-forward link that has not been established, and only for SABM frames.
        /// </summary>
        private bool IsBbsForwardConnectionRetryValid(string callsign, string frameType)
        {
            if (!IsBbsForwardSessionActive(callsign) ||
                !string.Equals(frameType, "SABM", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(callsign);

            return radioState != null &&
                radioState.Purpose == BbsRadioLinkPurpose.OutboundForward &&
                !radioState.ConnectionEstablished &&
                bbsForwardSession.Stage == BbsForwardStage.Connecting;
        }


        private void OnBbsForwardConnectionFailed(string callsign, string reason)
        {
            if (!IsBbsForwardSessionActive(callsign))
            {
                return;
            }

            FailBbsForwardSession(reason, false);

            if (IsStationTabPresent(callsign))
            {
                SetConnectedStationTabInactive(callsign);
            }
        }


        /// <summary>
        /// Handles the partner's answer to the connect request. It marks the link established and
        /// moves the session to WaitingPrompt, because nothing is sent until the remote BBS shows a
        /// prompt line.
        /// </summary>
        private void HandleBbsForwardConnectAcknowledged(
            BbsRadioLinkState radioState,
            string time)
        {
            if (radioState == null ||
                radioState.Purpose != BbsRadioLinkPurpose.OutboundForward ||
                !IsBbsForwardSessionActive(radioState.RemoteCallsign))
            {
                return;
            }

            StopConnectionRetryForStation(radioState.RemoteCallsign);

            radioState.ConnectionEstablished = true;
            radioState.ConnectedUtc = DateTime.UtcNow;
            radioState.LastActivityUtc = radioState.ConnectedUtc;

            bbsForwardSession.Stage = BbsForwardStage.WaitingPrompt;
            bbsForwardSession.LastActivityUtc = radioState.ConnectedUtc;

            SetConnectedStationConnected(radioState.RemoteCallsign, true);
            ResetLinkSupervisionForStation(radioState.RemoteCallsign);

            AddTerminalToTab(
                radioState.RemoteCallsign,
                time + "  *** BBS forwarding link established - waiting remote BBS prompt",
                TerminalBlueColor());

            WriteBbsLog(
                "FORWARD",
                "AX.25 forwarding link established with " + radioState.RemoteCallsign);
        }


        /// <summary>
        /// Accepts an information frame from the partner on the forwarding link. It first
        /// acknowledges our own frames via the received N(R), then checks the partner's N(S)
        /// against the expected value modulo 8, and only passes in-order data to the text parser.
        /// </summary>
        private void HandleBbsForwardIncomingInformationFrame(
            DecodedAx25Frame decodedFrame,
            BbsRadioLinkState radioState,
            string time)
        {
            if (decodedFrame == null ||
                radioState == null ||
                radioState.Purpose != BbsRadioLinkPurpose.OutboundForward ||
                !IsBbsForwardSessionActive(radioState.RemoteCallsign))
            {
                return;
            }

            string remote = radioState.RemoteCallsign;

            AcknowledgeInformationFrame(
                remote,
                time,
                remote,
                decodedFrame.ViaPath,
                decodedFrame.ReceiveSequence);

            int received = NormalizeAx25SequenceValue(decodedFrame.SendSequence);
            // Worked example with expected 3: received 2 is treated as a duplicate and
            // re-acknowledged with RR 3; received 5 gets REJ 3; received 3 is accepted and
            // expected becomes 4. With expected 0 the duplicate value is 7.
            int expected = radioState.ExpectedRemoteSendSequence & 7;
            int previous = (expected + 7) & 7;

            if (received >= 0 && received == previous)
            {
                QueueBbsAx25SupervisoryFrame(
                    radioState.LocalCallsign,
                    remote,
                    radioState.ViaPath,
                    "RR",
                    expected,
                    time,
                    "duplicate forwarding response");

                return;
            }

            // Out-of-order data is discarded and REJ asks the partner to resend from the expected
            // number; activity timestamps are not updated in this case.
            if (received >= 0 && received != expected)
            {
                QueueBbsAx25SupervisoryFrame(
                    radioState.LocalCallsign,
                    remote,
                    radioState.ViaPath,
                    "REJ",
                    expected,
                    time,
                    "unexpected forwarding response NS");

                return;
            }

            // A negative normalized N(S) skips both checks and the counter update, but the data is
            // still processed.
            if (received >= 0)
            {
                // Advancing wraps 7 to 0; the shared per-station receive counter is kept equal so
                // other AX.25 code acknowledges with the same N(R).
                radioState.ExpectedRemoteSendSequence = (expected + 1) & 7;
                ax25ReceiveSequenceByStation[remote] = radioState.ExpectedRemoteSendSequence;
            }

            bbsForwardSession.LastActivityUtc = DateTime.UtcNow;
            radioState.LastActivityUtc = bbsForwardSession.LastActivityUtc;
            ResetLinkSupervisionForStation(remote);

            ProcessBbsForwardIncomingData(decodedFrame.Info ?? string.Empty);

            QueueBbsAx25SupervisoryFrame(
                radioState.LocalCallsign,
                remote,
                radioState.ViaPath,
                "RR",
                radioState.ExpectedRemoteSendSequence,
                time,
                "forwarding response accepted");
        }


        /// <summary>
        /// Splits incoming text into lines in the session's ReceiveBuffer, which persists across
        /// frames so a line split over several frames is rebuilt. CR ends a line, and LF ends one
        /// only when it does not directly follow a CR, so CRLF yields a single line. Other control
        /// characters except tab are dropped.
        /// </summary>
        private void ProcessBbsForwardIncomingData(string data)
        {
            if (bbsForwardSession == null ||
                string.IsNullOrEmpty(data))
            {
                return;
            }

            bool processedLine = false;

            foreach (char character in data)
            {
                if (character == '\r')
                {
                    ProcessBbsForwardResponseLine(
                        bbsForwardSession.ReceiveBuffer.ToString());

                    bbsForwardSession.ReceiveBuffer.Clear();
                    bbsForwardSession.LastInputWasCarriageReturn = true;
                    processedLine = true;
                }
                else if (character == '\n')
                {
                    if (!bbsForwardSession.LastInputWasCarriageReturn)
                    {
                        ProcessBbsForwardResponseLine(
                            bbsForwardSession.ReceiveBuffer.ToString());

                        bbsForwardSession.ReceiveBuffer.Clear();
                        processedLine = true;
                    }

                    bbsForwardSession.LastInputWasCarriageReturn = false;
                }
                else
                {
                    bbsForwardSession.LastInputWasCarriageReturn = false;

                    if (!char.IsControl(character) || character == '\t')
                    {
                        bbsForwardSession.ReceiveBuffer.Append(character);
                    }
                }
            }

            // Prompts and short replies may arrive without a line ending. If this frame completed
            // no line, an unterminated buffer that looks like a prompt, an OK/NO reply or contains
            // "stored" is handled at once rather than waiting for a CR that may never come.
            if (!processedLine &&
                bbsForwardSession.ReceiveBuffer.Length > 0)
            {
                string partial =
                    bbsForwardSession.ReceiveBuffer.ToString().Trim();

                if (IsBbsForwardPromptLine(partial) ||
                    partial.StartsWith(
                        "OK",
                        StringComparison.OrdinalIgnoreCase) ||
                    partial.StartsWith(
                        "NO",
                        StringComparison.OrdinalIgnoreCase) ||
                    partial.IndexOf(
                        "stored",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    bbsForwardSession.ReceiveBuffer.Clear();
                    ProcessBbsForwardResponseLine(partial);
                }
            }
        }

        /// <summary>
        /// Interprets one trimmed reply line according to the stage that was current before the
        /// line arrived. Every non-empty line is echoed to the partner's tab. Lines that match no
        /// rule for the current stage are only displayed.
        /// </summary>
        private void ProcessBbsForwardResponseLine(string line)
        {
            if (bbsForwardSession == null)
            {
                return;
            }

            string text = (line ?? string.Empty).Trim();

            if (text.Length == 0)
            {
                return;
            }

            BbsForwardStage stageBeforeIncomingLine =
                bbsForwardSession.Stage;

            bool promptLine =
                IsBbsForwardPromptLine(text);

            AddTerminalToTab(
                bbsForwardSession.PartnerCallsign,
                DateTime.UtcNow.ToString("HH:mm:ss") +
                "  " +
                bbsForwardSession.PartnerCallsign +
                "> " +
                text,
                TerminalTextColor());

            // In WaitingPrompt only a prompt line starts the next message; any banner or other
            // text before it is ignored.
            if (stageBeforeIncomingLine == BbsForwardStage.WaitingPrompt)
            {
                if (promptLine)
                {
                    StartNextBbsForwardMessage();
                }

                return;
            }

            if (stageBeforeIncomingLine ==
                    BbsForwardStage.WaitingHeaderResponse)
            {
                if (text.StartsWith(
                        "OK",
                        StringComparison.OrdinalIgnoreCase))
                {
                    SendBbsForwardSubject();
                    return;
                }

                if (text.StartsWith(
                        "NO",
                        StringComparison.OrdinalIgnoreCase))
                {
                    // A "NO" reply naming a duplicate means the partner already holds the message.
                    // It is recorded as forwarded, and the next prompt starts the following
                    // message.
                    if (text.IndexOf(
                            "duplicate",
                            StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        MarkCurrentBbsForwardMessageSuccessful(true);
                        bbsForwardSession.Stage =
                            BbsForwardStage.WaitingPrompt;

                        return;
                    }

                    // Any other "NO" reply to a header ends the whole session and disconnects,
                    // rather than skipping to the next message.
                    FailBbsForwardSession(
                        "Partner rejected message header: " + text,
                        true);

                    return;
                }
            }

            if (stageBeforeIncomingLine ==
                    BbsForwardStage.WaitingStoreResponse)
            {
                if (text.StartsWith(
                        "NO",
                        StringComparison.OrdinalIgnoreCase))
                {
                    FailBbsForwardSession(
                        "Partner rejected message: " + text,
                        true);

                    return;
                }

                if (text.StartsWith(
                        "OK",
                        StringComparison.OrdinalIgnoreCase) ||
                    text.IndexOf(
                        "stored",
                        StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    // Success here waits for the partner's next prompt to continue, while the
                    // prompt-only case below continues at once because that prompt has already
                    // arrived.
                    MarkCurrentBbsForwardMessageSuccessful(false);
                    bbsForwardSession.Stage =
                        BbsForwardStage.WaitingPrompt;

                    return;
                }

                /*
                    Some BBSs respond to an accepted message with another
                    prompt only. When that happens, the previous message has
                    been accepted and the next queued message can be sent.
                */
                if (promptLine)
                {
                    MarkCurrentBbsForwardMessageSuccessful(false);

                    bbsForwardSession.Stage =
                        BbsForwardStage.WaitingPrompt;

                    StartNextBbsForwardMessage();
                    return;
                }
            }
        }
        /// <summary>
        /// Treats a non-empty trimmed line of at most 40 characters ending in '&gt;' as a BBS
        /// prompt, for example "Enter command&gt;"; a longer line ending in '&gt;' does not count.
        /// </summary>
        private bool IsBbsForwardPromptLine(string text)
        {
            string value = (text ?? string.Empty).Trim();

            return value.Length > 0 && value.Length <= 40 && value.EndsWith(">", StringComparison.Ordinal);
        }


        /// <summary>
        /// Sends the header of the next still-eligible message from the session snapshot, or the
        /// "B" sign-off when none remain. NextMessageIndex is advanced before the checks, so a
        /// skipped or failed message is never retried within the same session. Returns early if the
        /// session has already failed.
        /// </summary>
        private void StartNextBbsForwardMessage()
        {
            if (bbsForwardSession == null || bbsForwardSession.Stage == BbsForwardStage.Failed)
            {
                return;
            }

            while (bbsForwardSession.NextMessageIndex < bbsForwardSession.MessageIds.Count)
            {
                int messageId = bbsForwardSession.MessageIds[bbsForwardSession.NextMessageIndex++];
                BbsMessageRecord message = FindBbsMessageById(messageId);

                if (message == null ||
                    message.Folder == BbsFolder.Trash ||
                    message.Folder == BbsFolder.Sent ||
                    (message.Folder == BbsFolder.Bulletins && message.ForwardedUtc.HasValue))
                {
                    continue;
                }

                // Messages without a BID get a generated one, which is registered as known before
                // the header carries it.
                if (NormalizeBbsBid(message.Bid).Length == 0)
                {
                    message.Bid = GenerateBbsBid(message.Id);
                    RegisterKnownBbsBid(message.Bid, DateTime.UtcNow);
                }

                message.LastForwardAttemptUtc = DateTime.UtcNow;
                message.LastForwardError = string.Empty;
                bbsForwardSession.CurrentMessageId = message.Id;
                bbsForwardSession.PendingBodyLines.Clear();

                // The attempt time, BID and cleared error are saved before the header is sent; if
                // saving fails, the session is aborted and nothing reaches the partner.
                if (!SaveBbsDatabase())
                {
                    FailBbsForwardSession("The forwarding state could not be saved.", true);
                    return;
                }

                RefreshBbsView(message.Id);

                string header = BuildBbsForwardHeader(message);

                if (!SendBbsForwardPayload(header, BbsForwardStage.WaitingHeaderAck))
                {
                    FailBbsForwardSession("Unable to queue forwarding header.", true);
                }

                return;
            }

            // CurrentMessageId 0 together with an exhausted index lets
            // CompleteBbsForwardDisconnect report the run as completed after the partner
            // disconnects.
            bbsForwardSession.CurrentMessageId = 0;

            if (!SendBbsForwardPayload("B", BbsForwardStage.WaitingQuitAck))
            {
                FailBbsForwardSession("Unable to send forwarding sign-off.", true);
            }
        }


        /// <summary>
        /// Builds the send command line "S" + type + recipient, optionally " @ " + board, then "
        /// &lt; " + sender and optionally " $" + BID, for example "SB ALL @ board &lt; sender
        /// $bid". Any type other than "B" is sent as "P". An empty recipient becomes ALL for
        /// bulletins and NOCALL otherwise, and an empty sender falls back to the local AX.25
        /// callsign.
        /// </summary>
        private string BuildBbsForwardHeader(BbsMessageRecord message)
        {
            string bbsType =
                string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase)
                    ? "B"
                    : "P";

            string to = NormalizeCallsign(message.To);

            if (to.Length == 0)
            {
                to = bbsType == "B" ? "ALL" : "NOCALL";
            }

            string atBoard = NormalizeCallsign(message.AtBbs);
            string sender = NormalizeCallsign(message.From);

            if (sender.Length == 0)
            {
                sender = GetBbsAx25SourceCallsign();
            }

            string bid = NormalizeBbsBid(message.Bid);

            StringBuilder builder = new StringBuilder();

            builder.Append("S");
            builder.Append(bbsType);
            builder.Append(" ");
            builder.Append(to);

            if (atBoard.Length > 0)
            {
                builder.Append(" @ ");
                builder.Append(atBoard);
            }

            builder.Append(" < ");
            builder.Append(sender);

            if (bid.Length > 0)
            {
                builder.Append(" $");
                builder.Append(bid);
            }

            return builder.ToString();
        }


        /// <summary>
        /// Runs after the partner answers the header with OK. It sends the subject as a single line
        /// of at most 79 characters, or "(no subject)" when empty.
        /// </summary>
        private void SendBbsForwardSubject()
        {
            BbsMessageRecord current = GetCurrentBbsForwardMessage();

            if (current == null)
            {
                FailBbsForwardSession("The current forwarding message is missing.", true);
                return;
            }

            string subject = NormalizeBbsForwardLine(current.Subject, 79);

            if (subject.Length == 0)
            {
                subject = "(no subject)";
            }

            // The body queue is filled before the subject is sent, because the subject's
            // acknowledgement immediately dequeues the first body line.
            PrepareBbsForwardBodyLines(current);

            if (!SendBbsForwardPayload(subject, BbsForwardStage.WaitingSubjectAck))
            {
                FailBbsForwardSession("Unable to queue forwarding subject.", true);
            }
        }

        /// <summary>
        /// Converts CRLF and lone CR to LF, then queues one entry per line. Empty lines are kept as
        /// empty entries. Lines longer than 200 characters are cut into 200-character pieces, so a
        /// 450-character line becomes 200, 200 and 50. A body ending in a line break yields a final
        /// empty entry.
        /// </summary>
        private void PrepareBbsForwardBodyLines(BbsMessageRecord message)
        {
            bbsForwardSession.PendingBodyLines.Clear();

            string body = message.Body ?? string.Empty;
            body = body.Replace("\r\n", "\n").Replace('\r', '\n');

            string[] rawLines = body.Split('\n');

            foreach (string rawLine in rawLines)
            {
                string line = rawLine ?? string.Empty;

                if (line.Length == 0)
                {
                    bbsForwardSession.PendingBodyLines.Enqueue(string.Empty);
                    continue;
                }

                while (line.Length > 200)
                {
                    bbsForwardSession.PendingBodyLines.Enqueue(
                        line.Substring(0, 200));

                    line = line.Substring(200);
                }

                bbsForwardSession.PendingBodyLines.Enqueue(line);
            }
        }


        /// <summary>
        /// Turns CR and LF into spaces, trims, then truncates to maximumLength characters; null
        /// becomes an empty string.
        /// </summary>
        private string NormalizeBbsForwardLine(string text, int maximumLength)
        {
            string line = (text ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();

            if (line.Length > maximumLength)
            {
                line = line.Substring(0, maximumLength);
            }

            return line;
        }


        /// <summary>
        /// Sends one queued body line per information frame, each waiting for its own
        /// acknowledgement. An empty queue sends Ctrl-Z followed by CR, which ends the message and
        /// moves to WaitingEndAck.
        /// </summary>
        private void SendNextBbsForwardBodyLine()
        {
            if (bbsForwardSession == null)
            {
                return;
            }

            if (bbsForwardSession.PendingBodyLines.Count > 0)
            {
                string line = bbsForwardSession.PendingBodyLines.Dequeue();

                if (!SendBbsForwardPayload(
                        line,
                        BbsForwardStage.WaitingBodyAck))
                {
                    FailBbsForwardSession(
                        "Unable to queue forwarding message text.",
                        true);
                }

                return;
            }

            if (!SendBbsForwardPayload(
                    "\x1A\r",
                    BbsForwardStage.WaitingEndAck))
            {
                FailBbsForwardSession(
                    "Unable to terminate forwarding message.",
                    true);
            }
        }


        /// <summary>
        /// Sets the stage that the next acknowledgement will act on, then queues the text as an
        /// information frame with retries. It returns false without changing the stage when the
        /// partner link is missing, not established or already disconnecting.
        /// </summary>
        private bool SendBbsForwardPayload(
            string text,
            BbsForwardStage waitingStage)
        {
            if (bbsForwardSession == null)
            {
                return false;
            }

            string remote = bbsForwardSession.PartnerCallsign;
            BbsRadioLinkState radioState = GetBbsRadioLinkState(remote);

            if (radioState == null ||
                radioState.Purpose != BbsRadioLinkPurpose.OutboundForward ||
                !radioState.ConnectionEstablished ||
                radioState.DisconnectStarted)
            {
                return false;
            }

            string time = DateTime.UtcNow.ToString("HH:mm:ss");

            bbsForwardSession.Stage = waitingStage;
            bbsForwardSession.LastActivityUtc = DateTime.UtcNow;
            radioState.LastActivityUtc = bbsForwardSession.LastActivityUtc;

            // The terminator string is matched exactly so the terminal shows "<CTRL-Z>" instead of
            // raw control characters.
            string display =
                string.Equals(text, "\x1A\r", StringComparison.Ordinal)
                    ? "<CTRL-Z>"
                    : (text ?? string.Empty);

            string terminalText =
                time +
                "  " +
                radioState.LocalCallsign +
                "> " +
                remote +
                " [BBS forward]: " +
                display;

            return BeginBbsInformationFrameRetry(
                radioState.LocalCallsign,
                remote,
                radioState.ViaPath,
                text ?? string.Empty,
                time,
                terminalText);
        }


        /// <summary>
        /// Advances the stage machine when the partner acknowledges our last information frame.
        /// Header and terminator acknowledgements switch to waiting for a text reply. Subject and
        /// body acknowledgements send the next line, and the sign-off acknowledgement waits for the
        /// partner to disconnect. Other stages are left unchanged.
        /// </summary>
        private void OnBbsForwardInformationAcknowledged(string callsign)
        {
            if (!IsBbsForwardSessionActive(callsign))
            {
                return;
            }

            bbsForwardSession.LastActivityUtc = DateTime.UtcNow;

            switch (bbsForwardSession.Stage)
            {
                case BbsForwardStage.WaitingHeaderAck:
                    bbsForwardSession.Stage = BbsForwardStage.WaitingHeaderResponse;
                    break;

                case BbsForwardStage.WaitingSubjectAck:
                    SendNextBbsForwardBodyLine();
                    break;

                case BbsForwardStage.WaitingBodyAck:
                    SendNextBbsForwardBodyLine();
                    break;

                case BbsForwardStage.WaitingEndAck:
                    bbsForwardSession.Stage = BbsForwardStage.WaitingStoreResponse;
                    break;

                case BbsForwardStage.WaitingQuitAck:
                    bbsForwardSession.Stage = BbsForwardStage.WaitingDisconnect;
                    break;
            }
        }


        /// <summary>
        /// Resends the subject or the next body line after the remote side reports ready, but only
        /// when no information retry is still pending for the station. Otherwise the same data
        /// would be queued twice.
        /// </summary>
        private void ResumeBbsForwardAfterRemoteReady(string callsign)
        {
            if (!IsBbsForwardSessionActive(callsign))
            {
                return;
            }

            if (informationRetryStates.ContainsKey(NormalizeCallsign(callsign)))
            {
                return;
            }

            switch (bbsForwardSession.Stage)
            {
                case BbsForwardStage.WaitingSubjectAck:
                    SendBbsForwardSubject();
                    break;

                case BbsForwardStage.WaitingBodyAck:
                    SendNextBbsForwardBodyLine();
                    break;
            }
        }


        /// <summary>
        /// Returns null when no session exists or CurrentMessageId is 0 or negative, which callers
        /// treat as "no message in flight".
        /// </summary>
        private BbsMessageRecord GetCurrentBbsForwardMessage()
        {
            if (bbsForwardSession == null ||
                bbsForwardSession.CurrentMessageId <= 0)
            {
                return null;
            }

            return FindBbsMessageById(bbsForwardSession.CurrentMessageId);
        }


        /// <summary>
        /// Marks the in-flight message as forwarded. Outbox and ForwardQueue messages move to Sent,
        /// and their old folder is kept in PreviousFolder. Bulletins stay where they are, but
        /// ForwardedUtc now keeps them out of future candidate lists.
        /// </summary>
        private void MarkCurrentBbsForwardMessageSuccessful(bool duplicateAtPartner)
        {
            BbsMessageRecord message = GetCurrentBbsForwardMessage();

            if (message == null)
            {
                return;
            }

            DateTime now = DateTime.UtcNow;

            message.ForwardedUtc = now;
            message.LastForwardAttemptUtc = now;
            message.LastForwardError = string.Empty;

            if (message.Folder == BbsFolder.Outbox ||
                message.Folder == BbsFolder.ForwardQueue)
            {
                message.PreviousFolder = message.Folder;
                message.Folder = BbsFolder.Sent;
            }

            AddTerminalToTab(
                bbsForwardSession.PartnerCallsign,
                now.ToString("HH:mm:ss") +
                "  *** Message " +
                message.Id.ToString(CultureInfo.InvariantCulture) +
                (duplicateAtPartner
                    ? " already present at partner - treated as forwarded"
                    : " forwarded successfully"),
                TerminalBlueColor());

            WriteBbsLog(
                "FORWARD",
                "Message ID " +
                message.Id.ToString(CultureInfo.InvariantCulture) +
                (duplicateAtPartner
                    ? " already present at "
                    : " forwarded to ") +
                bbsForwardSession.PartnerCallsign);

            // Clearing the current ID stops a later session failure or disconnect from also
            // marking this already-forwarded message as failed.
            bbsForwardSession.CurrentMessageId = 0;

            SaveBbsDatabase();
            RefreshBbsView(message.Id);
        }


        /// <summary>
        /// Records the error and attempt time without moving the message, so it stays in its folder
        /// and is offered again on the next run.
        /// </summary>
        private void MarkCurrentBbsForwardMessageFailed(string reason)
        {
            BbsMessageRecord message = GetCurrentBbsForwardMessage();

            if (message == null)
            {
                return;
            }

            message.LastForwardAttemptUtc = DateTime.UtcNow;
            message.LastForwardError = reason ?? string.Empty;

            WriteBbsLog(
                "FORWARD",
                "Message ID " +
                message.Id.ToString(CultureInfo.InvariantCulture) +
                " forwarding failed - " +
                message.LastForwardError);

            SaveBbsDatabase();
            RefreshBbsView(message.Id);
        }


        /// <summary>
        /// Ends the session with a reason. The stage is set to Failed first, which blocks
        /// StartNextBbsForwardMessage and makes ClearBbsForwardSession choose the retry interval.
        /// When asked to disconnect an established link, the session is kept until
        /// CompleteBbsForwardDisconnect runs; otherwise it is cleared at once.
        /// </summary>
        private void FailBbsForwardSession(string reason, bool disconnectLink)
        {
            if (bbsForwardSession == null)
            {
                return;
            }

            string normalizedReason = string.IsNullOrWhiteSpace(reason)
                ? "Forwarding failed"
                : reason.Trim();

            string remote = bbsForwardSession.PartnerCallsign;

            bbsForwardSession.LastError = normalizedReason;
            bbsForwardSession.Stage = BbsForwardStage.Failed;

            MarkCurrentBbsForwardMessageFailed(normalizedReason);

            AddTerminalToTab(
                remote,
                DateTime.UtcNow.ToString("HH:mm:ss") +
                "  *** BBS forwarding stopped - " +
                normalizedReason,
                TerminalWarningColor());

            WriteBbsLog(
                "FORWARD",
                "Forwarding to " + remote + " stopped - " + normalizedReason);

            BbsRadioLinkState radioState = GetBbsRadioLinkState(remote);

            if (disconnectLink &&
                radioState != null &&
                radioState.ConnectionEstablished &&
                !radioState.DisconnectStarted)
            {
                BeginBbsRadioDisconnect(remote, normalizedReason);
                return;
            }

            ClearBbsForwardSession(remote, normalizedReason);
        }


        /// <summary>
        /// Called when the partner link has closed. Without a matching session it only drops the
        /// radio state for the callsign. It counts the run as complete only after the sign-off was
        /// acknowledged, no message is in flight and every snapshot entry was processed. An
        /// incomplete, not-yet-failed run marks the current message as failed, while a Failed
        /// session already did so in FailBbsForwardSession.
        /// </summary>
        private void CompleteBbsForwardDisconnect(string callsign, string reason)
        {
            if (!IsBbsForwardSessionActive(callsign))
            {
                DropBbsRadioSessionForStation(callsign, reason);
                return;
            }

            bool completedAll =
                bbsForwardSession.Stage == BbsForwardStage.WaitingDisconnect &&
                bbsForwardSession.CurrentMessageId == 0 &&
                bbsForwardSession.NextMessageIndex >= bbsForwardSession.MessageIds.Count;

            if (!completedAll && bbsForwardSession.Stage != BbsForwardStage.Failed)
            {
                MarkCurrentBbsForwardMessageFailed(reason);
            }

            AddTerminalToTab(
                bbsForwardSession.PartnerCallsign,
                DateTime.UtcNow.ToString("HH:mm:ss") +
                (completedAll
                    ? "  *** BBS forwarding completed"
                    : "  *** BBS forwarding link closed - " + reason),
                completedAll ? TerminalBlueColor() : TerminalWarningColor());

            WriteBbsLog(
                "FORWARD",
                completedAll
                    ? "Forwarding completed with " + bbsForwardSession.PartnerCallsign
                    : "Forwarding link with " +
                        bbsForwardSession.PartnerCallsign +
                        " closed - " + reason);

            ClearBbsForwardSession(callsign, reason);
        }


        /// <summary>
        /// Removes all per-partner link state and the session, then schedules the next automatic
        /// run when enabled. The retry interval is used only when the session ended in the Failed
        /// stage and was not canceled by the operator.
        /// </summary>
        private void ClearBbsForwardSession(string callsign, string reason)
        {
            string normalized = NormalizeCallsign(callsign);
            // Captured before the session is set to null below, because both values are read from
            // it.
            bool automatic =
                bbsForwardSession != null &&
                bbsForwardSession.Stage == BbsForwardStage.Failed;
            bool canceled =
                bbsForwardSession != null &&
                string.Equals(
                    bbsForwardSession.LastError,
                    "Canceled by operator",
                    StringComparison.OrdinalIgnoreCase);

            StopConnectionRetryForStation(normalized);
            StopInformationRetryForStation(normalized);
            StopLinkSupervisionForStation(normalized);
            ResetAx25SequenceStateForStation(normalized);

            bbsRadioLinks.Remove(normalized);
            bbsForwardSession = null;

            if (bbsForwardingEnabledSetting &&
                bbsAutomaticForwardingSetting)
            {
                ScheduleNextBbsAutomaticForward(
                    automatic && !canceled);
            }

            // The AX.25 timer is stopped only if nothing else still needs it, and the button and
            // views are refreshed after the session is gone.
            StopBbsAx25TimerIfIdle();
            UpdateBbsForwardNowButtonState();
            RefreshBbsView();
        }
    }
}
