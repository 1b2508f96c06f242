using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Collections.Concurrent;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows.Forms.VisualStyles;
using System.Xml.Linq;
using Microsoft.Win32;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        private void SendBbsForwardLinkSupervisionCheck(string callsign, string viaPath, string time)
        {
            BbsRadioLinkState radioState = GetBbsRadioLinkState(callsign);

            if (radioState == null || radioState.Purpose != BbsRadioLinkPurpose.OutboundForward)
            {
                return;
            }

            // The send sequence argument is -1, as for the other supervisory frames here. The
            // receive sequence is read per remote callsign through GetAx25ReceiveSequence.
            QueueTransmitFrameFromWithSequence(
                radioState.LocalCallsign,
                radioState.RemoteCallsign,
                viaPath,
                "RR",
                string.Empty,
                radioState.RemoteCallsign,
                string.Empty,
                TerminalBlueColor(),
                -1,
                GetAx25ReceiveSequence(radioState.RemoteCallsign));
        }

        /// <summary>
        /// Acts only while a forward session is active for this callsign. The session is failed
        /// with the given reason, and then the station tab, if one exists, is shown as inactive.
        /// </summary>
        private void OnBbsForwardLinkLost(string callsign, string reason)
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
        /// Hands a decoded frame to TryHandleBbsIncomingAx25Frame on the form's UI thread without
        /// blocking the caller. The outer BeginInvoke re-checks that the form still exists and then
        /// posts the real handler, so handling runs one further message-loop turn later. Any
        /// exception from BeginInvoke, for example when the handle goes away between the check and
        /// the call, is swallowed and the frame is dropped.
        /// </summary>
        private void QueueBbsDecodedAx25Frame(DecodedAx25Frame decodedFrame)
        {
            // BeginInvoke needs a live window handle, so a null frame, or a form that is closing
            // or has no handle, drops the frame here.
            if (decodedFrame == null || IsDisposed || Disposing || !IsHandleCreated)
            {
                return;
            }

            try
            {
                BeginInvoke((Action)(delegate ()
                {
                    // Checked again on the UI thread because the form may have been disposed
                    // between posting and running.
                    if (IsDisposed || Disposing || !IsHandleCreated)
                    {
                        return;
                    }

                    try
                    {
                        BeginInvoke((Action)delegate ()
                        {
                            TryHandleBbsIncomingAx25Frame(decodedFrame);
                        });
                    }
                    catch
                    {
                    }
                }));
            }
            catch
            {
            }
        }

        /// <summary>
        /// Routes one decoded frame and returns true when it was consumed as BBS traffic. SABME and
        /// SABM frames are taken from any sender addressed to the BBS callsign. Every other type
        /// needs a link record for the sender whose local callsign matches the destination;
        /// otherwise the method returns false. For matched frames the link's activity time is
        /// refreshed before dispatch, and the timer's 15 minute idle check on server links reads
        /// that time.
        /// </summary>
        private bool TryHandleBbsIncomingAx25Frame(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string fromCallsign = NormalizeCallsign(decodedFrame.From);
            string toCallsign = NormalizeCallsign(decodedFrame.To);
            // The type is compared after trimming and upper-casing. A missing type becomes empty,
            // matches no branch and ends at the final return false.
            string frameType = string.IsNullOrWhiteSpace(decodedFrame.Type) ? string.Empty : decodedFrame.Type.Trim().ToUpperInvariant();

            // Both addresses are needed: the sender keys the link table, and the destination
            // decides whether the frame is for the BBS or for a link.
            if (fromCallsign.Length == 0 || toCallsign.Length == 0)
            {
                return false;
            }

            // The BBS callsign falls back to the station callsign when no BBS callsign is set. In
            // that case a frame to the station's own call counts as a BBS destination.
            bool isDestinedToBbs = IsBbsAx25Destination(toCallsign);
            BbsRadioLinkState radioState = GetBbsRadioLinkState(fromCallsign);

            // The callsign stored on the link is compared, not the current setting, so a link
            // keeps matching under the callsign it was opened with.
            bool isDestinedToRadioLocal =
                radioState != null &&
                string.Equals(toCallsign, radioState.LocalCallsign, StringComparison.OrdinalIgnoreCase);

            // Extended modulo 128 connects are refused with DM from the BBS callsign. The method
            // returns true because a reply has already been queued.
            if (frameType == "SABME" && isDestinedToBbs)
            {
                QueueBbsAx25ControlFrame(
                    GetBbsAx25SourceCallsign(),
                    fromCallsign,
                    decodedFrame.ViaPath,
                    "DM",
                    DateTime.UtcNow.ToString("HH:mm:ss") + "  *** BBS rejected SABME from " + fromCallsign + " - modulo 128 is not supported");

                return true;
            }

            // A SABM to the BBS callsign goes to HandleBbsAx25ConnectRequest. That method either
            // refuses it with DM when the BBS is disabled or replaces any existing record for this
            // sender with a fresh server link.
            if (frameType == "SABM" && isDestinedToBbs)
            {
                HandleBbsAx25ConnectRequest(decodedFrame);
                return true;
            }

            // Apart from connect requests, a frame is handled only when the sender has a link
            // record and the frame is sent to that link's local callsign.
            if (radioState == null || !isDestinedToRadioLocal)
            {
                return false;
            }

            DateTime now = DateTime.UtcNow;
            radioState.LastActivityUtc = now;
            string time = now.ToString("HH:mm:ss");

            if (frameType == "I")
            {
                if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                {
                    HandleBbsForwardIncomingInformationFrame(decodedFrame, radioState, time);
                }
                else
                {
                    HandleBbsAx25InformationFrame(decodedFrame, radioState, time);
                }

                return true;
            }

            if (frameType == "RR")
            {
                AcknowledgeInformationFrame(
                    fromCallsign,
                    time,
                    fromCallsign,
                    decodedFrame.ViaPath,
                    decodedFrame.ReceiveSequence);

                return true;
            }

            // RNR, REJ and SREJ are acted on only for links under direct control; otherwise they
            // are consumed with no effect. SREJ is treated exactly like REJ.
            if (frameType == "RNR")
            {
                if (radioState.DirectLinkControl)
                {
                    MarkRemoteNotReadyForInformationFrame(fromCallsign, time, fromCallsign, decodedFrame.ViaPath);
                }

                return true;
            }

            if (frameType == "REJ" || frameType == "SREJ")
            {
                if (radioState.DirectLinkControl)
                {
                    RejectInformationFrame(
                        fromCallsign,
                        time,
                        fromCallsign,
                        decodedFrame.ViaPath,
                        decodedFrame.ReceiveSequence);
                }

                return true;
            }

            // DISC is answered with UA only under direct control, but the link is torn down in
            // every case. Forward links finish through CompleteBbsForwardDisconnect, and server
            // links are dropped together with their queued transport and command session.
            if (frameType == "DISC")
            {
                if (radioState.DirectLinkControl)
                {
                    QueueBbsAx25ControlFrame(
                        radioState.LocalCallsign,
                        fromCallsign,
                        radioState.ViaPath,
                        "UA",
                        time + "  *** BBS UA to " + fromCallsign);
                }

                if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                {
                    CompleteBbsForwardDisconnect(fromCallsign, "Remote disconnect");
                }
                else
                {
                    DropBbsRadioSessionForStation(fromCallsign, "Remote disconnect");
                }

                if (IsStationTabPresent(fromCallsign))
                {
                    SetConnectedStationTabInactive(fromCallsign);
                }

                return true;
            }

            // UA has two meanings here. On a forwarding link that is not yet connected and not
            // disconnecting, it confirms the outgoing connect. On any link with DisconnectStarted
            // set, it confirms the DISC. A UA in any other state is consumed without effect.
            if (frameType == "UA")
            {
                if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward &&
                    !radioState.ConnectionEstablished &&
                    !radioState.DisconnectStarted)
                {
                    HandleBbsForwardConnectAcknowledged(radioState, time);
                    return true;
                }

                if (radioState.DisconnectStarted)
                {
                    if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                    {
                        CompleteBbsForwardDisconnect(fromCallsign, "Disconnect acknowledged");
                    }
                    else
                    {
                        DropBbsRadioSessionForStation(fromCallsign, "Disconnect acknowledged");
                    }

                    if (IsStationTabPresent(fromCallsign))
                    {
                        SetConnectedStationTabInactive(fromCallsign);
                    }
                }

                return true;
            }

            // DM or FRMR ends the link at once, and the reason text includes the frame type, for
            // example "FRMR received".
            if (frameType == "DM" || frameType == "FRMR")
            {
                if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                {
                    FailBbsForwardSession(frameType + " received", false);
                }
                else
                {
                    DropBbsRadioSessionForStation(fromCallsign, frameType + " received");
                }

                if (IsStationTabPresent(fromCallsign))
                {
                    SetConnectedStationTabInactive(fromCallsign);
                }

                return true;
            }

            // Other types, such as UI or an empty type, are not consumed here.
            return false;
        }

        /// <summary>
        /// Accepts or refuses an incoming SABM. When the BBS is disabled, a DM is queued and
        /// logged. Otherwise the station's previous retry, queued transport, command session and
        /// sequence counters are cleared before the new link record is stored. The station then
        /// gets a UA when under direct control, a terminal note, a fresh queued transport whose
        /// opening output is sent straight away, and a running timer.
        /// </summary>
        private void HandleBbsAx25ConnectRequest(DecodedAx25Frame decodedFrame)
        {
            string fromCallsign = NormalizeCallsign(decodedFrame.From);

            if (fromCallsign.Length == 0)
            {
                return;
            }

            EnsureBbsDataLoaded();

            string viaPath = NormalizeViaPath(decodedFrame.ViaPath);
            string bbsCallsign = GetBbsAx25SourceCallsign();

            if (!bbsEnabledSetting)
            {
                QueueBbsAx25ControlFrame(
                    bbsCallsign,
                    fromCallsign,
                    viaPath,
                    "DM",
                    DateTime.UtcNow.ToString("HH:mm:ss") + "  *** BBS rejected AX.25 connection from " + fromCallsign + " - BBS disabled");

                WriteBbsLog("SESSION", "Rejected AX.25 connection from " + fromCallsign + " - BBS disabled");
                return;
            }

            // A reverse link counts as present when the station already has a tab whose state is
            // Connected.
            bool alreadyHasConnectedReverseLink =
                IsStationTabPresent(fromCallsign) &&
                string.Equals(GetConnectedStationState(fromCallsign), Form1.ConnectionStateConnected, StringComparison.OrdinalIgnoreCase);

            // Direct control is off only when the BBS uses the station's own callsign and that
            // callsign already has a connected tab for the sender. A different BBS callsign gives
            // true. The same callsign with no connected tab also gives true. The same callsign
            // with a connected tab gives false, and then this code sends no UA, RR or REJ for the
            // link.
            bool requestedDirectControl =
                !string.Equals(
                    bbsCallsign,
                    NormalizeCallsign(GetLocalCallsign()),
                    StringComparison.OrdinalIgnoreCase) ||
                !alreadyHasConnectedReverseLink;

            // The order of these steps matters. The pending I-frame retry is stopped first so it
            // cannot resend old data. Next, the old transport and command session are closed
            // without sign-off output. Last, the sequence numbers restart from zero, as a new SABM
            // link requires.
            StopInformationRetryForStation(fromCallsign);
            DropBbsRemoteQueuedTransportSession(fromCallsign, true, "New AX.25 connection");
            ResetAx25SequenceStateForStation(fromCallsign);

            // An existing tab is kept and only its via path is updated, rather than a second tab
            // being added.
            if (!IsStationTabPresent(fromCallsign))
            {
                AddConnectedStationTab(fromCallsign, viaPath);
            }
            else
            {
                connectedStationViaPath[fromCallsign] = viaPath;
            }

            SetConnectedStationConnected(fromCallsign, true);

            DateTime now = DateTime.UtcNow;
            // ExpectedRemoteSendSequence 0 matches a link that has just been set up.
            // NextDisconnectRetryUtc at MaxValue stays in place until BeginBbsRadioDisconnect
            // schedules a real retry time.
            BbsRadioLinkState radioState = new BbsRadioLinkState
            {
                LocalCallsign = bbsCallsign,
                RemoteCallsign = fromCallsign,
                ViaPath = viaPath,
                ExpectedRemoteSendSequence = 0,
                DirectLinkControl = requestedDirectControl,
                Purpose = BbsRadioLinkPurpose.IncomingServer,
                ConnectionEstablished = true,
                ConnectedUtc = now,
                LastActivityUtc = now,
                CloseRequested = false,
                DisconnectStarted = false,
                DisconnectAttemptCount = 0,
                NextDisconnectRetryUtc = DateTime.MaxValue
            };

            // Replaces any earlier record for this sender, including one for a link still being
            // disconnected.
            bbsRadioLinks[fromCallsign] = radioState;

            string time = DateTime.UtcNow.ToString("HH:mm:ss");

            // Without direct control, no UA is sent from here.
            if (requestedDirectControl)
            {
                QueueBbsAx25ControlFrame(
                    radioState.LocalCallsign,
                    fromCallsign,
                    viaPath,
                    "UA",
                    time + "  *** BBS accepted AX.25 connection from " + fromCallsign + FormatViaText(viaPath));
            }

            AddTerminalToTab(
                fromCallsign,
                time + "  *** BBS session opened for " + fromCallsign + FormatViaText(viaPath),
                TerminalBlueColor());

            WriteBbsLog("SESSION", "Accepted AX.25 connection from " + fromCallsign + FormatViaText(viaPath));

            // Opening the queued transport opens the BBS command session and queues its first
            // output. StartBbsAx25Timer then makes sure the timeouts run, and
            // TryStartNextBbsRadioTransportFrame puts the first queued frame in flight and starts
            // sending it.
            OpenBbsRemoteQueuedTransportSession(fromCallsign, Form1.BbsDefaultTransportPayloadBytes);
            StartBbsAx25Timer();
            TryStartNextBbsRadioTransportFrame(fromCallsign);
        }

        private void HandleBbsAx25InformationFrame(DecodedAx25Frame decodedFrame, BbsRadioLinkState radioState, string time)
        {
            if (decodedFrame == null || radioState == null)
            {
                return;
            }

            string remoteCallsign = radioState.RemoteCallsign;

            // The piggybacked N(R) is applied before the N(S) check. This way, acknowledgements of
            // this side's frames still count even when the frame's data is rejected as a duplicate
            // or as out of order.
            AcknowledgeInformationFrame(
                remoteCallsign,
                time,
                remoteCallsign,
                decodedFrame.ViaPath,
                decodedFrame.ReceiveSequence);

            // Sequence numbers wrap at 8. A negative value means the frame carried no usable N(S),
            // and such a frame is accepted without advancing the counter.
            int sendSequence = NormalizeAx25SequenceValue(decodedFrame.SendSequence);
            int expectedSequence = radioState.ExpectedRemoteSendSequence & 7;
            // The duplicate value is the number just before the expected one. For example,
            // expected 0 gives duplicate 7, and expected 3 gives duplicate 2.
            int duplicateSequence = (expectedSequence + 7) & 7;

            // This check must come before the mismatch check, because otherwise a repeat would be
            // answered with REJ. The data is not processed a second time. When under direct
            // control, an RR with the current expected number is sent again.
            if (sendSequence >= 0 && sendSequence == duplicateSequence)
            {
                if (radioState.DirectLinkControl)
                {
                    QueueBbsAx25SupervisoryFrame(
                        radioState.LocalCallsign,
                        remoteCallsign,
                        radioState.ViaPath,
                        "RR",
                        expectedSequence,
                        time,
                        "duplicate I");
                }

                return;
            }

            // Any other mismatch is answered with a REJ naming the expected number, and the data
            // is dropped. For example, expected 3 with N(S) 5 gives REJ 3.
            if (sendSequence >= 0 && sendSequence != expectedSequence)
            {
                if (radioState.DirectLinkControl)
                {
                    QueueBbsAx25SupervisoryFrame(
                        radioState.LocalCallsign,
                        remoteCallsign,
                        radioState.ViaPath,
                        "REJ",
                        expectedSequence,
                        time,
                        "unexpected NS");
                }

                return;
            }

            // For an in-order frame, expected 3 with N(S) 3 becomes 4, and expected 7 wraps to 0.
            // The per-station receive counter is set to the same value.
            if (sendSequence >= 0)
            {
                radioState.ExpectedRemoteSendSequence = (expectedSequence + 1) & 7;
                ax25ReceiveSequenceByStation[remoteCallsign] = radioState.ExpectedRemoteSendSequence;
            }

            string infoText = decodedFrame.Info ?? string.Empty;

            // Text containing CR or LF goes through the data path. Text with neither is handled as
            // one whole line. The returned status is not used here; the next frame is picked up
            // below.
            if (infoText.IndexOf('\r') >= 0 || infoText.IndexOf('\n') >= 0)
            {
                ProcessBbsRemoteQueuedTransportData(remoteCallsign, infoText);
            }
            else
            {
                ProcessBbsRemoteQueuedTransportLine(remoteCallsign, infoText);
            }

            // The RR confirms acceptance with the new expected number, for example 4 after
            // accepting N(S) 3.
            if (radioState.DirectLinkControl)
            {
                QueueBbsAx25SupervisoryFrame(
                    radioState.LocalCallsign,
                    remoteCallsign,
                    radioState.ViaPath,
                    "RR",
                    radioState.ExpectedRemoteSendSequence,
                    time,
                    "I accepted");
            }

            // Processing the input may have queued reply frames. This call starts sending the next
            // one unless a frame is already in flight.
            TryStartNextBbsRadioTransportFrame(remoteCallsign);
        }

        /// <summary>
        /// Returns true only for a non-empty callsign that equals the current BBS callsign,
        /// ignoring case.
        /// </summary>
        private bool IsBbsAx25Destination(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);

            return normalized.Length > 0 &&
                string.Equals(
                    normalized,
                    GetBbsAx25SourceCallsign(),
                    StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the configured BBS callsign, or the station callsign when the setting normalizes to
        /// empty. Defaults are ensured before the setting is read.
        /// </summary>
        private string GetBbsAx25SourceCallsign()
        {
            EnsureBbsSettingsDefaults();

            string normalized = NormalizeCallsign(bbsCallsignSetting);

            if (normalized.Length == 0)
            {
                normalized = NormalizeCallsign(GetLocalCallsign());
            }

            return normalized;
        }

        /// <summary>
        /// Normalizes the callsign before the lookup, so callers may pass raw text. Returns null
        /// for an empty callsign or when there is no record.
        /// </summary>
        private BbsRadioLinkState GetBbsRadioLinkState(string callsign)
        {
            string normalizedCall = NormalizeCallsign(callsign);

            if (normalizedCall.Length == 0)
            {
                return null;
            }

            return bbsRadioLinks.TryGetValue(normalizedCall, out BbsRadioLinkState radioState)
                ? radioState
                : null;
        }

        private bool IsBbsRadioSessionActive(string callsign)
        {
            return GetBbsRadioLinkState(callsign) != null;
        }

        /// <summary>
        /// Moves a server link's transport forward by one step. Only incoming server links that are
        /// not disconnecting take part. The peek either reports the frame already in flight or
        /// promotes the next pending frame to in flight. A closed transport marks the link
        /// close-requested, and once nothing is outstanding the DISC sequence starts.
        /// </summary>
        private void TryStartNextBbsRadioTransportFrame(string callsign)
        {
            string normalizedCall = NormalizeCallsign(callsign);
            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState == null || radioState.Purpose != BbsRadioLinkPurpose.IncomingServer || radioState.DisconnectStarted)
            {
                return;
            }

            BbsQueuedTransportStatus transportStatus = PeekBbsRemoteQueuedTransportFrame(normalizedCall);

            // CloseRequested is set here too, so the timer's idle check does not try to close this
            // link again.
            if (transportStatus.IsSessionClosed)
            {
                radioState.CloseRequested = true;
            }

            // A closed transport with 2 frames still outstanding keeps sending. A closed transport
            // with 0 outstanding starts the disconnect now, using the transport's close reason.
            if (transportStatus.IsSessionClosed && transportStatus.OutstandingFrameCount == 0)
            {
                BeginBbsRadioDisconnect(normalizedCall, transportStatus.CloseReason);
                return;
            }

            // Nothing in flight means the queue is empty and there is nothing to send.
            if (!transportStatus.AwaitingAcknowledgement || string.IsNullOrEmpty(transportStatus.Frame))
            {
                return;
            }

            if (informationRetryStates.ContainsKey(normalizedCall))
            {
                return;
            }

            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string terminalText = time + "  " + radioState.LocalCallsign + "> " + normalizedCall + " [BBS I]: " + transportStatus.Frame;

            BeginBbsInformationFrameRetry(
                radioState.LocalCallsign,
                normalizedCall,
                radioState.ViaPath,
                transportStatus.Frame,
                time,
                terminalText);
        }

        private void OnBbsInformationFrameAcknowledged(string callsign, string time)
        {
            string normalizedCall = NormalizeCallsign(callsign);

            if (!IsBbsRadioSessionActive(normalizedCall))
            {
                return;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState != null && radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
            {
                OnBbsForwardInformationAcknowledged(normalizedCall);
                return;
            }

            BbsQueuedTransportStatus transportStatus = AcknowledgeBbsRemoteQueuedTransportFrame(normalizedCall);

            AddTerminalToTab(
                normalizedCall,
                time + "  *** BBS transport frame acknowledged by " + normalizedCall,
                TerminalBlueColor());

            // When this was the final frame of a closed transport,
            // AcknowledgeBbsRemoteQueuedTransportFrame has already removed the transport entry,
            // and the DISC sequence starts here.
            if (transportStatus.IsSessionClosed && transportStatus.OutstandingFrameCount == 0)
            {
                BeginBbsRadioDisconnect(normalizedCall, transportStatus.CloseReason);
                return;
            }

            TryStartNextBbsRadioTransportFrame(normalizedCall);
        }

        private void OnBbsInformationFrameFailed(string callsign, string reason)
        {
            string normalizedCall = NormalizeCallsign(callsign);

            if (!IsBbsRadioSessionActive(normalizedCall))
            {
                return;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState != null && radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
            {
                FailBbsForwardSession(reason, true);
                return;
            }

            AddTerminalToTab(
                normalizedCall,
                DateTime.UtcNow.ToString("HH:mm:ss") + "  *** BBS transport stopped - " + reason,
                TerminalWarningColor());

            DropBbsRadioSessionForStation(normalizedCall, reason);
        }

        /// <summary>
        /// Restarts sending on a link. Forward links resume through the forward session, and server
        /// links try the next queued frame.
        /// </summary>
        private void ResumeBbsRadioTransportAfterRemoteReady(string callsign)
        {
            if (!IsBbsRadioSessionActive(callsign))
            {
                return;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(callsign);

            if (radioState != null && radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
            {
                ResumeBbsForwardAfterRemoteReady(callsign);
                return;
            }

            TryStartNextBbsRadioTransportFrame(callsign);
        }

        /// <summary>
        /// Starts an orderly close of a link and runs only once per link, so a link already closing
        /// or disconnecting is left alone. The command session is closed through the queued
        /// transport with includeSignOff passed on, and its closing output is queued as frames. The
        /// DISC follows at once when nothing is outstanding; otherwise it follows after the last
        /// frame is acknowledged.
        /// </summary>
        private void RequestBbsRadioSessionClose(string callsign, string reason, bool includeSignOff)
        {
            string normalizedCall = NormalizeCallsign(callsign);
            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState == null || radioState.CloseRequested || radioState.DisconnectStarted)
            {
                return;
            }

            radioState.CloseRequested = true;

            BbsQueuedTransportStatus transportStatus =
                CloseBbsRemoteQueuedTransportSession(
                    normalizedCall,
                    includeSignOff,
                    reason);

            AddTerminalToTab(
                normalizedCall,
                DateTime.UtcNow.ToString("HH:mm:ss") +
                "  *** BBS session close requested" +
                (string.IsNullOrWhiteSpace(reason) ? string.Empty : " - " + reason),
                TerminalWarningColor());

            // With no queued transport for the callsign, the close returns a closed status with
            // zero outstanding frames, so the disconnect starts straight away.
            if (transportStatus.IsSessionClosed && transportStatus.OutstandingFrameCount == 0)
            {
                BeginBbsRadioDisconnect(normalizedCall, transportStatus.CloseReason);
                return;
            }

            TryStartNextBbsRadioTransportFrame(normalizedCall);
        }

        /// <summary>
        /// Starts the DISC sequence for any kind of link, once per link. It marks the link closing
        /// and disconnecting, shows the tab as disconnecting, and sends the first DISC. It also
        /// makes sure the timer runs, because the timer sends the repeats and performs the final
        /// forced drop.
        /// </summary>
        private void BeginBbsRadioDisconnect(string callsign, string reason)
        {
            string normalizedCall = NormalizeCallsign(callsign);
            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState == null || radioState.DisconnectStarted)
            {
                return;
            }

            radioState.CloseRequested = true;
            radioState.DisconnectStarted = true;
            radioState.DisconnectAttemptCount = 0;
            // QueueBbsDisconnectAttempt, called just below, replaces this value with the current
            // time plus the retry delay.
            radioState.NextDisconnectRetryUtc = DateTime.UtcNow;

            if (IsStationTabPresent(normalizedCall))
            {
                SetConnectedStationDisconnecting(normalizedCall);
            }

            AddTerminalToTab(
                normalizedCall,
                DateTime.UtcNow.ToString("HH:mm:ss") + "  *** BBS closing AX.25 link" + (string.IsNullOrWhiteSpace(reason) ? string.Empty : " - " + reason),
                TerminalWarningColor());

            QueueBbsDisconnectAttempt(radioState, false);
            StartBbsAx25Timer();
        }

        /// <summary>
        /// Sends one DISC and schedules the next check BbsAx25DisconnectRetryMilliseconds later.
        /// The attempt counter includes the first DISC: the first call makes it 1, and the timer's
        /// retries make it 2 and then 3. At 3 the timer stops retrying and forces the link
        /// inactive, so the terminal shows retry 2/3 and then 3/3.
        /// </summary>
        private void QueueBbsDisconnectAttempt(BbsRadioLinkState radioState, bool retry)
        {
            if (radioState == null)
            {
                return;
            }

            radioState.DisconnectAttemptCount++;
            radioState.NextDisconnectRetryUtc = DateTime.UtcNow.AddMilliseconds(BbsAx25DisconnectRetryMilliseconds);
            if (retry)
            {
                retryCount++;
            }

            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string terminalText = retry
                ? time + "  *** BBS DISC retry " + radioState.DisconnectAttemptCount + "/3 to " + radioState.RemoteCallsign
                : time + "  *** BBS DISC to " + radioState.RemoteCallsign;

            QueueBbsAx25ControlFrame(
                radioState.LocalCallsign,
                radioState.RemoteCallsign,
                radioState.ViaPath,
                "DISC",
                terminalText);
        }

        /// <summary>
        /// Creates the timer on first use and starts it. Calling Start on a running Windows Forms
        /// timer has no further effect, so callers may call this whenever a link needs timing.
        /// </summary>
        private void StartBbsAx25Timer()
        {
            if (bbsAx25Timer == null)
            {
                bbsAx25Timer = new Timer();
                // The tick interval is 500 milliseconds. All timeouts here are compared against
                // the clock, so they do not depend on the exact interval.
                bbsAx25Timer.Interval = 500;
                bbsAx25Timer.Tick += BbsAx25Timer_Tick;
            }

            bbsAx25Timer.Start();
        }

        /// <summary>
        /// The timer keeps running while any link record exists, including links that are only
        /// waiting for DISC retries.
        /// </summary>
        private void StopBbsAx25TimerIfIdle()
        {
            if (bbsRadioLinks.Count > 0)
            {
                return;
            }

            if (bbsAx25Timer != null)
            {
                bbsAx25Timer.Stop();
            }
        }

        /// <summary>
        /// Checks every link once per tick. The keys are copied first because the handlers called
        /// here remove entries from bbsRadioLinks, and that would break enumeration of the live
        /// dictionary. The lookup then skips any key removed earlier in the same tick.
        /// </summary>
        private void BbsAx25Timer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;
            List<string> callsigns = new List<string>(bbsRadioLinks.Keys);

            foreach (string callsign in callsigns)
            {
                BbsRadioLinkState radioState = GetBbsRadioLinkState(callsign);

                if (radioState == null)
                {
                    continue;
                }

                // Forwarding links time out on the forward session's own activity time, not the
                // link's, and only once connected and not disconnecting. After the timeout, a
                // session that has no current message, has passed its last message index and is
                // waiting for disconnect is closed normally with DISC. Any other session is
                // failed.
                if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                {
                    if (!radioState.DisconnectStarted &&
                        radioState.ConnectionEstablished &&
                        IsBbsForwardSessionActive(callsign) &&
                        now - bbsForwardSession.LastActivityUtc >= TimeSpan.FromMilliseconds(BbsForwardResponseTimeoutMilliseconds))
                    {
                        if (bbsForwardSession.Stage == BbsForwardStage.WaitingDisconnect &&
                            bbsForwardSession.CurrentMessageId == 0 &&
                            bbsForwardSession.NextMessageIndex >= bbsForwardSession.MessageIds.Count)
                        {
                            BeginBbsRadioDisconnect(callsign, "Remote sign-off timeout");
                            continue;
                        }

                        FailBbsForwardSession("Forwarding response timeout", true);
                        continue;
                    }
                }
                else if (!radioState.CloseRequested && now - radioState.LastActivityUtc >= TimeSpan.FromMinutes(15))
                {
                    // A server link that is not already closing is closed with sign-off once 15
                    // minutes have passed without a matched frame. For example, last activity 15
                    // minutes and 0.4 seconds ago closes it on that tick. The continue skips the
                    // retry check until the next tick.
                    RequestBbsRadioSessionClose(callsign, "Idle timeout", true);
                    continue;
                }

                // Disconnect retries apply to both kinds of link once DisconnectStarted is set and
                // the scheduled time has passed.
                if (radioState.DisconnectStarted && now >= radioState.NextDisconnectRetryUtc)
                {
                    // Three DISC frames have been sent without a UA, so the code stops retrying
                    // and drops the link locally.
                    if (radioState.DisconnectAttemptCount >= 3)
                    {
                        AddTerminalToTab(
                            callsign,
                            now.ToString("HH:mm:ss") + "  *** BBS disconnect timeout - forced inactive",
                            TerminalWarningColor());

                        if (radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
                        {
                            CompleteBbsForwardDisconnect(callsign, "Disconnect timeout");
                        }
                        else
                        {
                            DropBbsRadioSessionForStation(callsign, "Disconnect timeout");
                        }

                        if (IsStationTabPresent(callsign))
                        {
                            SetConnectedStationTabInactive(callsign);
                        }
                    }
                    else
                    {
                        QueueBbsDisconnectAttempt(radioState, true);
                    }
                }
            }

            // The timer is stopped only after the full pass, and only if no link records remain.
            StopBbsAx25TimerIfIdle();
        }

        /// <summary>
        /// Sends an unnumbered frame such as UA, DM or DISC, with -1 for both sequence numbers. UA
        /// lines show in blue, and every other type shows in the warning color.
        /// </summary>
        private void QueueBbsAx25ControlFrame(string from, string to, string viaPath, string type, string terminalText)
        {
            QueueTransmitFrameFromWithSequence(
                from,
                to,
                viaPath,
                type,
                string.Empty,
                to,
                terminalText,
                string.Equals(type, "UA", StringComparison.OrdinalIgnoreCase)
                    ? TerminalBlueColor()
                    : TerminalWarningColor(),
                -1,
                -1);
        }

        /// <summary>
        /// Sends an RR or REJ that carries the given receive number and no send number. The
        /// terminal line names the type, target and reason, with RR in dark green and other types
        /// in the warning color.
        /// </summary>
        private void QueueBbsAx25SupervisoryFrame(
            string from,
            string to,
            string viaPath,
            string type,
            int receiveSequence,
            string time,
            string reason)
        {
            QueueTransmitFrameFromWithSequence(
                from,
                to,
                viaPath,
                type,
                string.Empty,
                to,
                time + "  *** BBS " + type + " to " + to + " - " + reason,
                string.Equals(type, "RR", StringComparison.OrdinalIgnoreCase)
                    ? TerminalDarkGreenColor()
                    : TerminalWarningColor(),
                -1,
                receiveSequence);
        }

        /// <summary>
        /// Removes a link that has ended. For a forwarding link with an active forward session, a
        /// message still being sent (not in the final disconnect wait) is marked failed, the
        /// forward session is cleared with the reason, and the method returns. A forwarding link
        /// with no active session is simply removed. A server link is removed, its queued transport
        /// and command session are closed, the close is logged, and the timer is stopped if no
        /// links remain.
        /// </summary>
        private void DropBbsRadioSessionForStation(string callsign, string closeReason)
        {
            string normalizedCall = NormalizeCallsign(callsign);

            if (normalizedCall.Length == 0)
            {
                return;
            }

            BbsRadioLinkState radioState = GetBbsRadioLinkState(normalizedCall);

            if (radioState != null && radioState.Purpose == BbsRadioLinkPurpose.OutboundForward)
            {
                if (IsBbsForwardSessionActive(normalizedCall))
                {
                    if (bbsForwardSession.CurrentMessageId > 0 &&
                        bbsForwardSession.Stage != BbsForwardStage.WaitingDisconnect)
                    {
                        MarkCurrentBbsForwardMessageFailed(closeReason);
                    }

                    ClearBbsForwardSession(normalizedCall, closeReason);
                    return;
                }

                bbsRadioLinks.Remove(normalizedCall);
                StopBbsAx25TimerIfIdle();
                return;
            }

            bbsRadioLinks.Remove(normalizedCall);
            DropBbsRemoteQueuedTransportSession(normalizedCall, true, closeReason);
            WriteBbsLog(
                "SESSION",
                "AX.25 BBS session closed for " +
                normalizedCall +
                (string.IsNullOrWhiteSpace(closeReason) ? string.Empty : " - " + closeReason));
            StopBbsAx25TimerIfIdle();
        }

  /// <summary>
        /// Opens a transport-backed BBS session for a remote callsign, using the
        /// supplied maximum payload size for later backend chunking.
        /// </summary>
        private BbsTransportResult OpenBbsRemoteTransportSession(string remoteCallsign, int maximumPayloadBytes)
        {
            // The session output is split into payload-sized frames and returned at once. Nothing
            // is queued or held for acknowledgement, unlike the queued transport methods below.
            return ConvertBbsSessionResultToTransport(OpenBbsRemoteSession(remoteCallsign), maximumPayloadBytes);
        }

        /// <summary>
        /// Processes a remote one line command and chunks the BBS response for transport.
        /// </summary>
        private BbsTransportResult ProcessBbsRemoteTransportLine(
            string remoteCallsign,
            string inputLine,
            int maximumPayloadBytes)
        {
            return ConvertBbsSessionResultToTransport(
                ProcessBbsRemoteSessionLine(remoteCallsign, inputLine),
                maximumPayloadBytes);
        }

        /// <summary>
        /// Processes raw data received from the remote transport backend and chunks
        /// the resulting BBS response using the supplied payload size.
        /// </summary>
        private BbsTransportResult ProcessBbsRemoteTransportData(
            string remoteCallsign,
            string inputData,
            int maximumPayloadBytes)
        {
            return ConvertBbsSessionResultToTransport(
                ProcessBbsRemoteSessionData(remoteCallsign, inputData),
                maximumPayloadBytes);
        }

        /// <summary>
        /// Opens a queued transport session and returns the first transmit frame.
        /// </summary>
        private BbsQueuedTransportStatus OpenBbsRemoteQueuedTransportSession(
            string remoteCallsign,
            int maximumPayloadBytes)
        {
            // An empty callsign returns a closed status with no frame and changes no session.
            string normalizedCall = NormalizeCallsign(remoteCallsign);

            if (normalizedCall.Length == 0)
            {
                return new BbsQueuedTransportStatus(
                    string.Empty,
                    0,
                    false,
                    true,
                    "Invalid callsign");
            }

            // Any earlier transport and its command session are closed first, so the new transport
            // starts with an empty queue.
            DropBbsRemoteQueuedTransportSession(
                normalizedCall,
                true,
                "Replaced by a new queued transport");

            // The payload size is clamped before use. InFlightFrame starts empty, so the status
            // returned below reports no frame awaiting acknowledgement. The first frame goes in
            // flight at the next PeekBbsRemoteQueuedTransportFrame.
            BbsQueuedTransportState transportState = new BbsQueuedTransportState
            {
                RemoteCallsign = normalizedCall,
                MaximumPayloadBytes = ClampBbsTransportPayloadBytes(maximumPayloadBytes),
                InFlightFrame = string.Empty,
                SessionClosed = false,
                CloseReason = string.Empty,
                LastActivityUtc = DateTime.UtcNow
            };

            // The shared lock guards the dictionary as well as each state's pending queue and
            // in-flight frame.
            lock (bbsQueuedTransportSync)
            {
                bbsQueuedTransports[normalizedCall] = transportState;
            }

            BbsSessionResult sessionResult = OpenBbsRemoteSession(normalizedCall);
            QueueBbsSessionResultForTransport(transportState, sessionResult);

            return BuildBbsQueuedTransportStatus(transportState);
        }

        /// <summary>
        /// Processes a complete received BBS line and updates the queued transport.
        /// </summary>
        private BbsQueuedTransportStatus ProcessBbsRemoteQueuedTransportLine(
            string remoteCallsign,
            string inputLine)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);
            BbsQueuedTransportState transportState = GetBbsQueuedTransportState(normalizedCall);

            if (transportState == null)
            {
                return new BbsQueuedTransportStatus(
                    string.Empty,
                    0,
                    false,
                    true,
                    "No active queued transport");
            }

            // A closed transport ignores further input but still reports how much is left to send.
            if (transportState.SessionClosed)
            {
                return BuildBbsQueuedTransportStatus(transportState);
            }

            BbsSessionResult sessionResult = ProcessBbsRemoteSessionLine(normalizedCall, inputLine);
            QueueBbsSessionResultForTransport(transportState, sessionResult);

            return BuildBbsQueuedTransportStatus(transportState);
        }

        /// <summary>
        /// Processes received data and updates the queued transport.
        /// </summary>
        private BbsQueuedTransportStatus ProcessBbsRemoteQueuedTransportData(
            string remoteCallsign,
            string inputData)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);
            BbsQueuedTransportState transportState = GetBbsQueuedTransportState(normalizedCall);

            if (transportState == null)
            {
                return new BbsQueuedTransportStatus(
                    string.Empty,
                    0,
                    false,
                    true,
                    "No active queued transport");
            }

            // Same rule as the line path: once the transport is closed, received data is not
            // passed to the command session.
            if (transportState.SessionClosed)
            {
                return BuildBbsQueuedTransportStatus(transportState);
            }

            BbsSessionResult sessionResult = ProcessBbsRemoteSessionData(normalizedCall, inputData);
            QueueBbsSessionResultForTransport(transportState, sessionResult);

            return BuildBbsQueuedTransportStatus(transportState);
        }

        /// <summary>
        /// Returns the next transmit frame, keeping that frame eligible for retry until
        /// AcknowledgeBbsRemoteQueuedTransportFrame is called.
        /// </summary>
        private BbsQueuedTransportStatus PeekBbsRemoteQueuedTransportFrame(string remoteCallsign)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);

            lock (bbsQueuedTransportSync)
            {
                if (!bbsQueuedTransports.TryGetValue(normalizedCall, out BbsQueuedTransportState transportState))
                {
                    return new BbsQueuedTransportStatus(
                        string.Empty,
                        0,
                        false,
                        true,
                        "No active queued transport");
                }

                // The next pending frame is promoted only when nothing is in flight, so repeated
                // peeks return the same frame until it is acknowledged. For example, with an empty
                // in-flight slot and pending [A, B], A moves in flight, B stays pending, and 2
                // frames are outstanding.
                if (string.IsNullOrEmpty(transportState.InFlightFrame) &&
                    transportState.PendingFrames.Count > 0)
                {
                    transportState.InFlightFrame = transportState.PendingFrames.Dequeue();
                    transportState.LastActivityUtc = DateTime.UtcNow;
                }

                return BuildBbsQueuedTransportStatusUnsafe(transportState);
            }
        }

        /// <summary>
        /// Confirms that the current in flight BBS frame was successfully delivered
        /// to the remote side and may be removed from retransmission consideration.
        /// </summary>
        private BbsQueuedTransportStatus AcknowledgeBbsRemoteQueuedTransportFrame(string remoteCallsign)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);

            lock (bbsQueuedTransportSync)
            {
                if (!bbsQueuedTransports.TryGetValue(normalizedCall, out BbsQueuedTransportState transportState))
                {
                    return new BbsQueuedTransportStatus(
                        string.Empty,
                        0,
                        false,
                        true,
                        "No active queued transport");
                }

                // Clearing the in-flight slot lets the next peek promote the following pending
                // frame.
                transportState.InFlightFrame = string.Empty;
                transportState.LastActivityUtc = DateTime.UtcNow;

                // A closed transport with no pending frames is finished. The status is built
                // before removal, so the caller still sees closed, zero outstanding and the close
                // reason.
                if (transportState.SessionClosed && transportState.PendingFrames.Count == 0)
                {
                    BbsQueuedTransportStatus closedStatus =
                        BuildBbsQueuedTransportStatusUnsafe(transportState);

                    bbsQueuedTransports.Remove(normalizedCall);
                    return closedStatus;
                }

                return BuildBbsQueuedTransportStatusUnsafe(transportState);
            }
        }

        /// <summary>
        /// Closes a queued transport session and queues any closing frames.
        /// </summary>
        private BbsQueuedTransportStatus CloseBbsRemoteQueuedTransportSession(
            string remoteCallsign,
            bool includeSignOff,
            string closeReason)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);
            BbsQueuedTransportState transportState = GetBbsQueuedTransportState(normalizedCall);

            if (transportState == null)
            {
                return new BbsQueuedTransportStatus(
                    string.Empty,
                    0,
                    false,
                    true,
                    "No active queued transport");
            }

            // The command session's closing output is queued like any other output. The transport
            // is then marked closed with the session's reason, even when the close result itself
            // is not flagged closed.
            BbsSessionResult sessionResult =
                CloseBbsRemoteSession(
                    normalizedCall,
                    includeSignOff,
                    closeReason);

            QueueBbsSessionResultForTransport(transportState, sessionResult);

            transportState.SessionClosed = true;
            transportState.CloseReason = sessionResult.CloseReason;

            return BuildBbsQueuedTransportStatus(transportState);
        }

        /// <summary>
        /// Removes the queued transport for a station, optionally closing the
        /// underlying command session without generating transport frames.
        /// </summary>
        private void DropBbsRemoteQueuedTransportSession(
            string remoteCallsign,
            bool closeCommandSession,
            string closeReason)
        {
            string normalizedCall = NormalizeCallsign(remoteCallsign);

            if (normalizedCall.Length == 0)
            {
                return;
            }

            lock (bbsQueuedTransportSync)
            {
                bbsQueuedTransports.Remove(normalizedCall);
            }

            // With closeCommandSession false, the BBS command session stays open and only the
            // queued frames are discarded.
            if (closeCommandSession && IsBbsRemoteSessionOpen(normalizedCall))
            {
                CloseBbsRemoteSession(normalizedCall, false, closeReason);
            }
        }

        /// <summary>
        /// Returns the queued transport state for a remote station.
        /// Must be called with the normalized callsign.
        /// </summary>
        private BbsQueuedTransportState GetBbsQueuedTransportState(string normalizedCallsign)
        {
            // An empty or whitespace key returns null without taking the lock.
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
            {
                return null;
            }

            lock (bbsQueuedTransportSync)
            {
                return bbsQueuedTransports.TryGetValue(normalizedCallsign, out BbsQueuedTransportState transportState)
                    ? transportState
                    : null;
            }
        }

        /// <summary>
        /// Chunks a session result and appends the generated transport frames to the
        /// transport queue. If the session closed, the close reason is retained.
        /// </summary>
        private void QueueBbsSessionResultForTransport(
            BbsQueuedTransportState transportState,
            BbsSessionResult sessionResult)
        {
            if (transportState == null || sessionResult == null)
            {
                return;
            }

            // Splitting happens outside the lock; only the queue update is guarded.
            List<string> frames = SplitBbsTransportOutput(
                sessionResult.OutputText,
                transportState.MaximumPayloadBytes);

            bool overflow = false;

            lock (bbsQueuedTransportSync)
            {
                foreach (string frame in frames)
                {
                    // The cap counts pending frames plus the in-flight frame. With one frame in
                    // flight and a cap of N, at most N−1 frames can be pending. The frame that
                    // would exceed the cap, and the rest of this output, are discarded, and the
                    // transport is marked closed with TX queue overflow.
                    if (transportState.PendingFrames.Count +
                        (string.IsNullOrEmpty(transportState.InFlightFrame) ? 0 : 1) >=
                        BbsMaximumQueuedTransportFrames)
                    {
                        transportState.SessionClosed = true;
                        transportState.CloseReason = "TX queue overflow";
                        overflow = true;
                        break;
                    }

                    transportState.PendingFrames.Enqueue(frame);
                }

                // A closed session result sets the close reason, replacing the overflow reason if
                // both apply.
                if (sessionResult.IsClosed)
                {
                    transportState.SessionClosed = true;
                    transportState.CloseReason = sessionResult.CloseReason;
                }

                transportState.LastActivityUtc = DateTime.UtcNow;
            }

            // After an overflow, the command session is closed outside the lock, without sign-off
            // output.
            if (overflow && IsBbsRemoteSessionOpen(transportState.RemoteCallsign))
            {
                CloseBbsRemoteSession(transportState.RemoteCallsign, false, "TX queue overflow");
            }
        }

        /// <summary>
        /// Builds a status snapshot for a queued transport state.
        /// </summary>
        private BbsQueuedTransportStatus BuildBbsQueuedTransportStatus(
            BbsQueuedTransportState transportState)
        {
            lock (bbsQueuedTransportSync)
            {
                return BuildBbsQueuedTransportStatusUnsafe(transportState);
            }
        }

        /// <summary>
        /// Builds a status snapshot while the queued transport lock is already held.
        /// </summary>
        private BbsQueuedTransportStatus BuildBbsQueuedTransportStatusUnsafe(
            BbsQueuedTransportState transportState)
        {
            if (transportState == null)
            {
                return new BbsQueuedTransportStatus(
                    string.Empty,
                    0,
                    false,
                    true,
                    "No active queued transport");
            }

            // Outstanding counts the in-flight frame plus every pending frame. For example, one
            // frame in flight and two pending gives 3, with awaitingAcknowledgement true.
            bool awaitingAcknowledgement =
                !string.IsNullOrEmpty(transportState.InFlightFrame);

            int outstandingFrameCount =
                transportState.PendingFrames.Count +
                (awaitingAcknowledgement ? 1 : 0);

            return new BbsQueuedTransportStatus(
                transportState.InFlightFrame,
                outstandingFrameCount,
                awaitingAcknowledgement,
                transportState.SessionClosed,
                transportState.CloseReason);
        }

        /// <summary>
        /// Wraps a core session result with the transport frame list.
        /// </summary>
        private BbsTransportResult ConvertBbsSessionResultToTransport(
            BbsSessionResult sessionResult,
            int maximumPayloadBytes)
        {
            // A null session result is reported as closed, with no frames and the reason Session
            // error.
            if (sessionResult == null)
            {
                return new BbsTransportResult(
                    new List<string>(),
                    true,
                    "Session error");
            }

            return new BbsTransportResult(
                SplitBbsTransportOutput(sessionResult.OutputText, maximumPayloadBytes),
                sessionResult.IsClosed,
                sessionResult.CloseReason);
        }
    }
}
