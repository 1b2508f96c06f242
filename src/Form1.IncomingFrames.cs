using System;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        private bool ShouldOpenIncomingStationTab(DecodedAx25Frame decodedFrame)
        {
            string from = NormalizeCallsign(decodedFrame.From);
            string to = NormalizeCallsign(decodedFrame.To);

            // Never open a duplicate/current-station tab for frames sent by us.
            if (from.Length == 0 || to.Length == 0)
            {
                // A frame with a missing source or destination cannot be tied to a station, so it
                // never opens a tab.
                return false;
            }

            if (IsLocalCallsign(from))
            {
                return false;
            }

            // Checked before the broadcast test, so a frame for another station is dropped here
            // whatever its destination looks like.
            if (!IsAddressedToThisStation(to))
            {
                return false;
            }

            // A CQ/beacon/network UI broadcast is directed to "CQ" or another
            // bulletin-style destination, not to our SSID. Do not create a new
            // user tab merely because a CQ has been heard.
            if (IsBroadcastDestination(to))
            {
                return false;
            }

            // RR, REJ, UA and similar supervisory frames are left out, so by themselves they never
            // create a tab.
            return IsSabmFrame(decodedFrame.Type) ||
                   IsDirectedUserMessageFrame(decodedFrame.Type);
        }



        /// <summary>
        /// A null or whitespace type becomes an empty string, which matches none of the accepted
        /// types, so the result is false.
        /// </summary>
        private bool IsDirectedUserMessageFrame(string frameType)
        {
            string type = string.IsNullOrWhiteSpace(frameType)
                ? string.Empty
                : frameType.Trim().ToUpperInvariant();

            // I-frames are normally connected-mode user payloads. Plain UI frames
            // are routed here only after ShouldOpenIncomingStationTab has confirmed
            // that their destination callsign is not a broadcast/bulletin address.
            return type == "I" ||
                   type == "UI" ||
                   type.StartsWith("I/", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Accepts a wider set than IsDirectedUserMessageFrame by adding link-control types. The
        /// prefix tests make the exact SABM and UA comparisons redundant and also accept longer
        /// names that begin with those letters, such as SABME.
        /// </summary>
        private bool IsConnectedModeOrDirectedDataFrame(string frameType)
        {
            string type = string.IsNullOrWhiteSpace(frameType)
                ? string.Empty
                : frameType.Trim().ToUpperInvariant();

            // Any incoming connected-mode or directed user-data frame should have
            // an open destination tab.
            return type == "I" ||
                   type == "UI" ||
                   type == "SABM" ||
                   type == "UA" ||
                   type == "RR" ||
                   type == "REJ" ||
                   type == "RNR" ||
                   type.StartsWith("I/", StringComparison.OrdinalIgnoreCase) ||
                   type.StartsWith("SABM", StringComparison.OrdinalIgnoreCase) ||
                   type.StartsWith("UA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares the NormalizeBaseCallsign forms of the local callsign and the given one. An
        /// empty local callsign or NOCALL never matches, so a station that is not yet configured
        /// treats no frame as addressed to it.
        /// </summary>
        private bool IsAddressedToThisStation(string callsign)
        {
            string local = NormalizeBaseCallsign(GetLocalCallsign());
            string target = NormalizeBaseCallsign(callsign);

            if (local.Length == 0 || string.Equals(local, "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(local, target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Reacts to two link events. A SABM for us is answered with a UA and marks the station
        /// connected. A UA for us from a station that already has a tab either completes our own
        /// disconnect or completes our own connect.
        /// </summary>
        private void HandleIncomingConnectionState(DecodedAx25Frame decodedFrame, string time, string terminalTab)
        {
            string from = NormalizeCallsign(decodedFrame.From);

            if (from.Length == 0)
            {
                return;
            }

            // The sequence state is reset before the station is marked connected, so the new link
            // does not inherit sequence numbers from an earlier session with the same station.
            if (IsSabmFrame(decodedFrame.Type) && IsAddressedToThisStation(decodedFrame.To))
            {
                ResetAx25SequenceStateForStation(from);
                SetConnectedStationConnected(from, true);
                AddTerminalToTab(terminalTab, time + "  *** CONNECT request from " + from + FormatViaText(decodedFrame.ViaPath), TerminalBlueColor());
                SendUaReplyToIncomingConnect(decodedFrame, time, terminalTab);
                return;
            }

            if (IsUaFrame(decodedFrame.Type) && IsAddressedToThisStation(decodedFrame.To) && IsStationTabPresent(from))
            {
                // A station that is marked as disconnecting only expects a UA as the reply to our
                // DISC, so this UA closes the link instead of opening it.
                if (IsConnectedStationDisconnecting(from))
                {
                    ResetAx25SequenceStateForStation(from);
                    SetConnectedStationTabInactive(from);
                    // This line goes to the tab named after the sender, not to terminalTab.
                    AddTerminalToTab(from, time + "  *** DISCONNECT acknowledged by " + from, TerminalWarningColor());
                    return;
                }

                ResetAx25SequenceStateForStation(from);
                SetConnectedStationConnected(from, true);
                AddTerminalToTab(terminalTab, time + "  *** CONNECT established with " + from, TerminalBlueColor());
            }
        }

        private bool IsSabmFrame(string frameType)
        {
            string type = string.IsNullOrWhiteSpace(frameType)
                ? string.Empty
                : frameType.Trim().ToUpperInvariant();

            // Null or blank input becomes an empty string, which does not start with SABM, so the
            // result is false.
            return type == "SABM" || type.StartsWith("SABM", StringComparison.OrdinalIgnoreCase);
        }

        private bool IsUaFrame(string frameType)
        {
            string type = string.IsNullOrWhiteSpace(frameType)
                ? string.Empty
                : frameType.Trim().ToUpperInvariant();

            // Any type beginning with UA counts; UI does not match because the second letter
            // differs.
            return type == "UA" || type.StartsWith("UA", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True for a frame on a BBS radio link that the BBS controls itself: the BBS handler
        /// counts and acknowledges its I frames.
        /// </summary>
        private bool IsFrameOnBbsControlledLink(DecodedAx25Frame decodedFrame)
        {
            // The destination is compared with the link's stored LocalCallsign using the full
            // normalized callsign, not the base form that IsAddressedToThisStation uses.
            BbsRadioLinkState radioState = GetBbsRadioLinkState(NormalizeCallsign(decodedFrame.From));
            return radioState != null && radioState.DirectLinkControl &&
                string.Equals(NormalizeCallsign(decodedFrame.To), radioState.LocalCallsign, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks the N(S) of an I frame for this station against the receive sequence stored for
        /// the sender, which is the next N(S) expected. The expected frame advances the stored
        /// value; the frame just before it is a duplicate, and any other number is out of sequence.
        /// </summary>
        private IncomingInformationFrameSequenceResult CheckIncomingInformationFrameSequence(DecodedAx25Frame decodedFrame)
        {
            // This test needs the exact type I, so a frame whose type only begins with I/ is
            // reported as NotInformationFrame and is not sequence checked.
            if (!IsIncomingIFrameForThisStation(decodedFrame))
            {
                return IncomingInformationFrameSequenceResult.NotInformationFrame;
            }

            string from = NormalizeCallsign(decodedFrame.From);

            // An I frame on a BBS radio link under the BBS's direct control is checked by the BBS
            // handler, which runs after this one, keeps its own expected N(S) and copies it into
            // the receive sequence table. The frame is left to it, so that table is not advanced a
            // second time here. Without direct control this check and its RR/REJ own the link.
            if (IsFrameOnBbsControlledLink(decodedFrame))
            {
                return IncomingInformationFrameSequenceResult.NotInformationFrame;
            }

            // As in the BBS handlers, a frame without N(S) is passed on unchecked.
            int received = NormalizeAx25SequenceValue(decodedFrame.SendSequence);
            // A negative value from NormalizeAx25SequenceValue marks a missing or unusable N(S).
            if (received < 0)
            {
                return IncomingInformationFrameSequenceResult.Accepted;
            }

            // The stored value advances before the frame is shown, so the RR that follows carries
            // the new N(R).
            int expected = GetAx25ReceiveSequence(from);
            if (received == expected)
            {
                // Masking with 7 wraps the counter modulo 8. Example: expected 7 and received 7
                // stores 0.
                ax25ReceiveSequenceByStation[from] = (expected + 1) & 7;
                return IncomingInformationFrameSequenceResult.Accepted;
            }

            // Modulo 8, the frame just before the expected one repeats one already accepted.
            // Example: expected 0 gives duplicate 7.
            if (received == ((expected + 7) & 7))
            {
                return IncomingInformationFrameSequenceResult.Duplicate;
            }

            // Any other gap, for example expected 3 and received 5, is rejected. The stored value
            // stays at 3, so a retransmitted frame 3 is accepted later.
            return IncomingInformationFrameSequenceResult.Rejected;
        }

        /// <summary>
        /// Returns true when the frame was fully handled here and must not be shown as normal
        /// received data; NotInformationFrame and Accepted frames fall through to regular processing.
        /// </summary>
        private bool HandleIncomingInformationFrameSequenceFilter(DecodedAx25Frame decodedFrame, string time, IncomingInformationFrameSequenceResult sequenceResult)
        {
            // Returns false for these two results so the caller goes on to show the frame as
            // ordinary data.
            if (sequenceResult == IncomingInformationFrameSequenceResult.NotInformationFrame ||
                sequenceResult == IncomingInformationFrameSequenceResult.Accepted)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            // The warning goes to the same tab that normal processing would pick for this frame.
            string terminalTab = DetermineIncomingTerminalTab(decodedFrame);
            string via = FormatViaText(decodedFrame.ViaPath);

            if (sequenceResult == IncomingInformationFrameSequenceResult.Duplicate)
            {
                AddTerminalToTab(terminalTab, time + "  *** I duplicate from " + from + via + " - RR repeated", TerminalWarningColor());
                // A duplicate means the sender is repeating a frame we already accepted, so the
                // acknowledgement is sent again and the payload is not shown a second time.
                SendRrReplyToIncomingIFrame(decodedFrame, time, terminalTab);
                return true;
            }

            if (sequenceResult == IncomingInformationFrameSequenceResult.Rejected)
            {
                AddTerminalToTab(terminalTab, time + "  *** I out of sequence from " + from + via + " - REJ sent", TerminalWarningColor());
                // The REJ asks the sender to retransmit from the frame we still expect. The
                // out-of-sequence payload is discarded and not shown.
                SendRejReplyToIncomingIFrame(decodedFrame, time, terminalTab);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Replies to the frame's sender over the normalized via path of the received frame. The
        /// line is written to the terminal before the REJ is queued.
        /// </summary>
        private void SendRejReplyToIncomingIFrame(DecodedAx25Frame decodedFrame, string time, string terminalTab)
        {
            string destination = NormalizeCallsign(decodedFrame.From);
            if (destination.Length == 0)
            {
                return;
            }

            string path = NormalizeViaPath(decodedFrame.ViaPath);
            string message = time + "  *** REJ sent to " + destination + FormatViaText(path);
            AddTerminalToTab(terminalTab, message, TerminalWarningColor());
            QueueTransmitFrame(destination, path, "REJ", string.Empty, terminalTab, string.Empty, TerminalWarningColor());
        }

        /// <summary>
        /// Unlike the REJ and UA senders, this writes no terminal line of its own; only the
        /// transmit queue records the RR.
        /// </summary>
        private void SendRrReplyToIncomingIFrame(DecodedAx25Frame decodedFrame, string time, string terminalTab)
        {
            string destination = NormalizeCallsign(decodedFrame.From);
            if (destination.Length == 0)
            {
                return;
            }

            string path = NormalizeViaPath(decodedFrame.ViaPath);
            QueueTransmitFrame(destination, path, "RR", string.Empty, terminalTab, string.Empty, TerminalDarkGreenColor());
        }

        /// <summary>
        /// Queues a UA with the text "Disconnect acknowledged" to the sender over the received via
        /// path, after writing a warning-coloured line to the terminal.
        /// </summary>
        private void SendUaReplyToIncomingDisconnect(DecodedAx25Frame decodedFrame, string time, string terminalTab)
        {
            string destination = NormalizeCallsign(decodedFrame.From);
            if (destination.Length == 0)
            {
                return;
            }

            string path = NormalizeViaPath(decodedFrame.ViaPath);
            string message = time + "  *** UA sent to " + destination + FormatViaText(path) + " - DISCONNECT acknowledged";
            AddTerminalToTab(terminalTab, message, TerminalWarningColor());
            QueueTransmitFrame(destination, path, "UA", "Disconnect acknowledged", terminalTab, string.Empty, TerminalWarningColor());
        }

        /// <summary>
        /// Same pattern as the disconnect reply, but in blue and with "Connect acknowledged" as the
        /// frame text.
        /// </summary>
        private void SendUaReplyToIncomingConnect(DecodedAx25Frame decodedFrame, string time, string terminalTab)
        {
            string destination = NormalizeCallsign(decodedFrame.From);
            if (destination.Length == 0)
            {
                return;
            }

            string path = NormalizeViaPath(decodedFrame.ViaPath);
            string message = time + "  *** UA sent to " + destination + FormatViaText(path) + " - CONNECT acknowledged";
            AddTerminalToTab(terminalTab, message, TerminalBlueColor());
            QueueTransmitFrame(destination, path, "UA", "Connect acknowledged", terminalTab, string.Empty, TerminalBlueColor());
        }


        /// <summary>
        /// Returns false for a null frame. The type is trimmed and upper-cased, so " ui " counts as
        /// UI, while supervisory frames and empty payloads are left out.
        /// </summary>
        private bool ShouldAddDecodedFrameToMessageLog(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string type = string.IsNullOrWhiteSpace(decodedFrame.Type)
                ? string.Empty
                : decodedFrame.Type.Trim().ToUpperInvariant();

            // Only UI/I frames that carry a payload go to the message log.
            return (type == "UI" || type == "I") &&
                !string.IsNullOrWhiteSpace(decodedFrame.Info);
        }

        /// <summary>
        /// True for a UA from a non-empty sender, addressed to this station, from a station that
        /// already has a tab.
        /// </summary>
        private bool IsIncomingUaForKnownStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            // Requiring an existing station tab keeps an unrelated network UA
            // from creating a spurious tab.
            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 && IsUaFrame(decodedFrame.Type) && IsAddressedToThisStation(decodedFrame.To) && IsStationTabPresent(from);
        }

        /// <summary>
        /// Unlike the Is*Frame helpers, this compares the type exactly, ignoring case but without
        /// trimming or prefix matching. Frames that we sent ourselves are excluded.
        /// </summary>
        private bool IsIncomingRejForThisStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 &&
                string.Equals(decodedFrame.Type, "REJ", StringComparison.OrdinalIgnoreCase) &&
                IsAddressedToThisStation(decodedFrame.To) &&
                !IsLocalCallsign(from);
        }

        /// <summary>
        /// Same rule as the REJ check, applied to RNR.
        /// </summary>
        private bool IsIncomingRnrForThisStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 &&
                string.Equals(decodedFrame.Type, "RNR", StringComparison.OrdinalIgnoreCase) &&
                IsAddressedToThisStation(decodedFrame.To) &&
                !IsLocalCallsign(from);
        }

        /// <summary>
        /// Same rule as the REJ check, applied to RR.
        /// </summary>
        private bool IsIncomingRrForThisStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 &&
                string.Equals(decodedFrame.Type, "RR", StringComparison.OrdinalIgnoreCase) &&
                IsAddressedToThisStation(decodedFrame.To) &&
                !IsLocalCallsign(from);
        }

        /// <summary>
        /// Same exact-match rule. The sequence check uses this as its gate, so it decides which
        /// frames take part in N(S) checking.
        /// </summary>
        private bool IsIncomingIFrameForThisStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 &&
                string.Equals(decodedFrame.Type, "I", StringComparison.OrdinalIgnoreCase) &&
                IsAddressedToThisStation(decodedFrame.To) &&
                !IsLocalCallsign(from);
        }

        /// <summary>
        /// A DISC counts only when the sender already has an open connected-station entry; a DISC
        /// from an unknown station returns false. This check does not exclude the local callsign.
        /// </summary>
        private bool IsIncomingDiscForOpenStation(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return false;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            return from.Length > 0 &&
                string.Equals(decodedFrame.Type, "DISC", StringComparison.OrdinalIgnoreCase) &&
                IsConnectedStationOpen(from) &&
                IsAddressedToThisStation(decodedFrame.To);
        }

        /// <summary>
        /// Same comparison as IsAddressedToThisStation, used to recognize frames sent from our own
        /// callsign. An empty local callsign or NOCALL never matches.
        /// </summary>
        private bool IsLocalCallsign(string callsign)
        {
            string local = NormalizeBaseCallsign(GetLocalCallsign());
            string target = NormalizeBaseCallsign(callsign);

            if (local.Length == 0 || string.Equals(local, "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(local, target, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// A connect target must be a valid AX.25 address: a base callsign of 1 to 6 letters or
        /// digits with an optional SSID of 0 to 15, the same rule the BBS applies.
        /// </summary>
        private bool IsConnectableCallsign(string callsign)
        {
            return IsValidBbsAx25Callsign(callsign);
        }

        private string BuildIncomingTerminalText(DecodedAx25Frame decodedFrame, string time)
        {
            string type = string.IsNullOrWhiteSpace(decodedFrame.Type)
                ? string.Empty
                : decodedFrame.Type.Trim().ToUpperInvariant();

            if (type == "I")
            {
                string modeText = "I connected";
                string incomingText = time + "  " + decodedFrame.From + "> " + GetLocalCallsign() + " [RX " + modeText + "]";

                if (!string.IsNullOrWhiteSpace(decodedFrame.Info))
                {
                    incomingText = incomingText + ": " + decodedFrame.Info;
                }

                return incomingText;
            }

            if (type == "UI")
            {
                string incomingText = time + "  " + decodedFrame.From + "> " + decodedFrame.To + FormatViaText(decodedFrame.ViaPath) + "  [RX UI]";

                if (!string.IsNullOrWhiteSpace(decodedFrame.Info))
                {
                    incomingText = incomingText + ": " + decodedFrame.Info;
                }

                return incomingText;
            }

            string text = time + "  " + decodedFrame.From + "> " + decodedFrame.To + FormatViaText(decodedFrame.ViaPath) + "  RX " + decodedFrame.Type;

            if (!string.IsNullOrWhiteSpace(decodedFrame.Info))
            {
                text = text + ": " + decodedFrame.Info;
            }

            return text;
        }

        /// <summary>
        /// Every failed frame is counted as dropped, shown in the TNC status and written to the
        /// KISS log. The terminal message is throttled, however, to at most one per 3 seconds.
        /// </summary>
        private void HandleSerialRxDecodeError(byte[] kissFrame, Exception ex)
        {
            MarkDroppedRxPacket();
            lastTncAction = "Serial RX decode failed";
            UpdateTncStatusLabels();
            LogSerialRxKissFrame(kissFrame, "RX DECODE FAILED", ex.Message);

            DateTime now = DateTime.UtcNow;
            // The window runs from the last message shown, not from the last error. Example:
            // errors at 0 s, 1 s, 2 s and 4 s show the first message, count two, and the message
            // at 4 s reports "2 similar errors suppressed".
            if ((now - lastSerialRxDecodeErrorUtc).TotalSeconds < 3.0)
            {
                suppressedSerialRxDecodeErrorCount++;
                return;
            }

            string suppressedText = suppressedSerialRxDecodeErrorCount > 0
                ? " (" + suppressedSerialRxDecodeErrorCount.ToString() + " similar errors suppressed)"
                : string.Empty;
            suppressedSerialRxDecodeErrorCount = 0;
            lastSerialRxDecodeErrorUtc = now;

            AddTerminalToTab(
                MainTerminalTabName,
                now.ToString("HH:mm:ss") + "  *** KISS RX decode failed" + suppressedText + ": " + ex.Message + " / " + FormatHex(kissFrame),
                TerminalWarningColor());
        }

        /// <summary>
        /// Appends a UTC timestamp, the status, optional details and the frame in hex to a log
        /// file. The path is set once, to a file beside the executable, and the file is written as
        /// UTF-8 without a BOM.
        /// </summary>
        private void LogSerialRxKissFrame(byte[] kissFrame, string status, string details)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(serialRxKissLogPath))
                {
                    serialRxKissLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeltaTec_RX_KISS.log");
                }

                string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") +
                    "  " + status +
                    (string.IsNullOrWhiteSpace(details) ? string.Empty : "  " + details) +
                    Environment.NewLine +
                    FormatHex(kissFrame) +
                    Environment.NewLine;

                File.AppendAllText(serialRxKissLogPath, line, new UTF8Encoding(false));
            }
            catch
            {
                // Diagnostic logging must never block receive decoding.
            }
        }

        /// <summary>
        /// Returns at once while the status label does not exist.
        /// </summary>
        private void UpdateSerialStatusLabels(bool serialOpen)
        {
            if (statusComLabel == null)
            {
                return;
            }

            if (serialOpen)
            {
                // Shows the name of the port that was actually opened when one is known; otherwise
                // it falls back to the port selected in the settings.
                string label = openedTncSerialPortName.Length == 0 ? selectedComPort : openedTncSerialPortName;
                statusComLabel.Text = "●  " + label + "  Serial open";
                statusComLabel.ForeColor = Color.Green;
            }
            else
            {
                statusComLabel.Text = "●  " + selectedComPort + "  Serial closed";
                statusComLabel.ForeColor = Color.DarkOrange;
            }
        }

        private bool IsTncSerialPortOpen()
        {
            // All three conditions must hold: the form's own open flag, an existing port object,
            // and the port reporting itself as open.
            return tncSerialPortOpen && tncSerialPort != null && tncSerialPort.IsOpen;
        }

        /// <summary>
        /// Opens the setup dialog.
        /// </summary>
        private void BtnSetup_Click(object sender, EventArgs e)
        {
            ShowSetupDialog();
        }
    }
}
