/*
 * Turns outgoing frames into AX.25 bytes wrapped in KISS framing, decodes pasted KISS hex back
 * into AX.25 fields, and watches connected station links with a one-second timer. On the transmit
 * side BuildAx25Frame encodes the address chain and control byte, BuildKissDataFrame adds FEND
 * delimiters and byte stuffing, and BuildAndLogKissFrame keeps the result as hex for the debug
 * dialog and appends it to a log file. On the receive side the debug dialog feeds hex through
 * ParseHexBytes, DecodeKissFrame and DecodeAx25Frame, and the decoded frame is written to a
 * terminal tab, the message log and the packet monitor. Link supervision keeps three dictionaries
 * keyed by normalized callsign (last receive time, next check time, attempt count); each tick
 * sends an RR or a BBS forwarding check to idle connected stations and marks the link lost once
 * the maximum number of checks goes unanswered, after which /R starts a new connection. A second
 * timer tracks expiry times for message-only station tabs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Builds a modal dialog in code that shows the last transmitted KISS frame and lets the
        /// user paste any KISS hex to run through the receive decoder. Every control is created in
        /// a using block, so all of them are disposed when ShowDialog returns.
        /// </summary>
        private void ShowKissDebugDialog()
        {
            using (Form dialog = new Form())
            using (TextBox outputTextBox = new TextBox())
            using (Label inputLabel = new Label())
            using (TextBox inputTextBox = new TextBox())
            using (Button decodeButton = new Button())
            using (Button closeButton = new Button())
            {
                dialog.Text = "KISS debug";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(760, 520);
                dialog.Padding = new Padding(12);

                outputTextBox.Multiline = true;
                outputTextBox.ReadOnly = true;
                outputTextBox.ScrollBars = ScrollBars.Both;
                outputTextBox.WordWrap = false;
                outputTextBox.Font = new Font("Consolas", 9F);
                outputTextBox.Location = new Point(12, 12);
                outputTextBox.Size = new Size(736, 170);
                // lastKissFrameHex is tested by length, so it must be non-null here; an empty
                // value is taken to mean no frame has been built yet.
                if (lastKissFrameHex.Length == 0)
                {
                    outputTextBox.Text = "No KISS TX frame has been generated yet.";
                }
                else
                {
                    outputTextBox.Text = "Last KISS TX frame:" + Environment.NewLine +
                                         lastKissFrameHex + Environment.NewLine + Environment.NewLine +
                                         "Log file:" + Environment.NewLine +
                                         lastKissLogPath;
                }

                inputLabel.Text = "Paste KISS HEX frame for RX decode:";
                inputLabel.Location = new Point(12, 198);
                inputLabel.Size = new Size(260, 22);

                inputTextBox.Multiline = true;
                inputTextBox.ScrollBars = ScrollBars.Both;
                inputTextBox.WordWrap = false;
                inputTextBox.Font = new Font("Consolas", 9F);
                inputTextBox.Location = new Point(12, 223);
                inputTextBox.Size = new Size(736, 210);
                // Prefilling with the last TX frame lets that same frame be decoded as if it had
                // been received, which checks the encoder and decoder against each other.
                inputTextBox.Text = lastKissFrameHex;

                decodeButton.Text = "Decode as RX";
                decodeButton.Location = new Point(548, 458);
                decodeButton.Size = new Size(100, 30);
                // The decode button sets no DialogResult, so the dialog stays open and several
                // frames can be decoded in a row; errors are reported inside DecodeKissHexAsRx.
                decodeButton.Click += delegate
                {
                    DecodeKissHexAsRx(inputTextBox.Text);
                };

                closeButton.Text = "Close";
                closeButton.Location = new Point(663, 458);
                closeButton.Size = new Size(85, 30);
                closeButton.DialogResult = DialogResult.OK;

                dialog.Controls.Add(outputTextBox);
                dialog.Controls.Add(inputLabel);
                dialog.Controls.Add(inputTextBox);
                dialog.Controls.Add(decodeButton);
                dialog.Controls.Add(closeButton);
                // Close is both the accept and the cancel button, so Enter and Escape close the
                // dialog; because the input box leaves AcceptsReturn false, Enter typed there also
                // closes it instead of starting a new line.
                dialog.AcceptButton = closeButton;
                dialog.CancelButton = closeButton;

                dialog.ShowDialog(this);
            }
        }

        /// <summary>
        /// Builds the KISS bytes for one outgoing frame, remembers them as hex for the debug dialog
        /// and appends a record to a log file. Any failure while building is written as a warning
        /// to the main terminal tab and turned into an empty array, so callers must treat a
        /// zero-length result as nothing to send.
        /// </summary>
        private byte[] BuildAndLogKissFrame(OutgoingFrame frame)
        {
            try
            {
                List<byte> ax25Frame = BuildAx25Frame(frame);
                byte[] kissFrame = BuildKissDataFrame(ax25Frame.ToArray());
                // Set before logging, so the debug dialog shows this frame even when the log write
                // fails.
                lastKissFrameHex = FormatHex(kissFrame);

                // The log sits in the application's base directory, and the path is kept so the
                // debug dialog can display it.
                lastKissLogPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "WeltaTec_TX_KISS.log");
                // Each record has three lines: a UTC timestamp with type, addresses, AX.25 and
                // KISS sizes and the command byte; then the info text, empty when null; then the
                // spaced hex of the KISS frame.
                string logText = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss") + "  " +
                                 "KISS DATA  " + frame.Type + "  " + frame.From + ">" + frame.To +
                                 FormatViaText(frame.ViaPath) + "  AX25=" + ax25Frame.Count.ToString() +
                                 " bytes  KISS=" + kissFrame.Length.ToString() + " bytes  CMD=00" + Environment.NewLine +
                                 (frame.Info ?? string.Empty) + Environment.NewLine +
                                 lastKissFrameHex + Environment.NewLine;
                try
                {
                    // Appended as UTF-8 with no byte order mark.
                    File.AppendAllText(lastKissLogPath, logText, new UTF8Encoding(false));
                }
                catch (Exception logEx) when (logEx is IOException || logEx is UnauthorizedAccessException)
                {
                    // The log is diagnostic only; a failed write never stops the frame.
                }

                return kissFrame;
            }
            catch (Exception ex)
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** KISS DATA frame build failed: " + ex.Message, TerminalWarningColor());
                return new byte[0];
            }
        }

        /// <summary>
        /// Wraps AX.25 bytes in a KISS data frame: FEND (192), command byte 0 for data on port 0,
        /// the stuffed payload and a closing FEND. Example: payload C0 41 becomes C0 00 DB DC 41
        /// C0.
        /// </summary>
        private byte[] BuildKissDataFrame(byte[] ax25Frame)
        {
            // An empty payload is rejected because the frame would carry no AX.25 data after the
            // command byte.
            if (ax25Frame == null || ax25Frame.Length == 0)
            {
                throw new InvalidOperationException("AX.25 frame is empty.");
            }

            List<byte> kissBytes = new List<byte>();
            kissBytes.Add(192);
            kissBytes.Add(0);

            foreach (byte b in ax25Frame)
            {
                // A payload byte equal to FEND would end the frame early, so it is sent as FESC
                // TFEND (219 220).
                if (b == 192)
                {
                    kissBytes.Add(219);
                    kissBytes.Add(220);
                    continue;
                }

                // FESC itself must also be escaped, as 219 221, or the receiver would treat the
                // following byte as an escape code; DecodeKissFrame reverses both substitutions.
                if (b == 219)
                {
                    kissBytes.Add(219);
                    kissBytes.Add(221);
                    continue;
                }

                kissBytes.Add(b);
            }

            kissBytes.Add(192);
            return kissBytes.ToArray();
        }

        /// <summary>
        /// Same encoding as BuildAndLogKissFrame without the hex record, log or error handling, so
        /// build errors reach the caller as exceptions.
        /// </summary>
        private byte[] BuildKissFrame(OutgoingFrame frame)
        {
            return BuildKissDataFrame(BuildAx25Frame(frame).ToArray());
        }

        private List<byte> BuildAx25Frame(OutgoingFrame frame)
        {
            if (frame == null)
            {
                throw new InvalidOperationException("Outgoing frame is missing.");
            }

            List<byte> ax25Bytes = new List<byte>();
            List<string> pathEntries = new List<string>();

            // NormalizeCallsign and NormalizeViaPath shape the text before encoding; an empty
            // destination or source after that aborts the build.
            string destinationCallsign = NormalizeCallsign(frame.To);
            string sourceCallsign = NormalizeCallsign(frame.From);
            string viaPath = NormalizeViaPath(frame.ViaPath);

            if (destinationCallsign.Length == 0)
            {
                throw new InvalidOperationException("AX.25 destination address is missing.");
            }

            if (sourceCallsign.Length == 0)
            {
                throw new InvalidOperationException("AX.25 source address is missing.");
            }

            // Order matters: destination comes first, source second, then the digipeaters in the
            // order given.
            pathEntries.Add(destinationCallsign);
            pathEntries.Add(sourceCallsign);

            if (viaPath.Length > 0)
            {
                // Via entries are comma separated; empty entries are dropped by the split and
                // entries that normalize to an empty string are skipped as well.
                string[] viaParts = viaPath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string viaPart in viaParts)
                {
                    string viaCallsign = NormalizeCallsign(viaPart);
                    if (viaCallsign.Length > 0)
                    {
                        pathEntries.Add(viaCallsign);
                    }
                }
            }

            for (int i = 0; i < pathEntries.Count; i++)
            {
                // Only the final address gets the extension bit, which marks where the address
                // field ends; DecodeAx25Frame stops reading addresses at that bit.
                bool lastAddress = (i == pathEntries.Count - 1);
                ax25Bytes.AddRange(EncodeAx25Address(pathEntries[i], lastAddress));
            }

            // A blank type defaults to UI, and any type not matched below falls through to the UI
            // encoding at the end.
            string type = string.IsNullOrWhiteSpace(frame.Type) ? "UI" : frame.Type.Trim().ToUpperInvariant();
            // Unnumbered link-control frames are a single control byte with no PID or info, and
            // the poll/final bit is left clear. SABM is 0x2F (47), the value
            // DecodeAx25UnnumberedControlType maps back to SABM.
            if (type == "SABM")
            {
                ax25Bytes.Add(47);
                return ax25Bytes;
            }

            if (type == "DISC")
            {
                ax25Bytes.Add(0x43);
                return ax25Bytes;
            }

            // UA is 0x63 (99) and DM below is 0x0F (15); both decode back to the same names.
            if (type == "UA")
            {
                ax25Bytes.Add(99);
                return ax25Bytes;
            }

            if (type == "DM")
            {
                ax25Bytes.Add(15);
                return ax25Bytes;
            }

            // Supervisory frames carry only N(R); codes 0, 4 and 8 select RR, RNR and REJ, and
            // BuildAx25SupervisoryControl adds the low bit 1.
            if (type == "RR")
            {
                ax25Bytes.Add(BuildAx25SupervisoryControl(0, frame.ReceiveSequence));
                return ax25Bytes;
            }

            if (type == "RNR")
            {
                ax25Bytes.Add(BuildAx25SupervisoryControl(4, frame.ReceiveSequence));
                return ax25Bytes;
            }

            if (type == "REJ")
            {
                ax25Bytes.Add(BuildAx25SupervisoryControl(8, frame.ReceiveSequence));
                return ax25Bytes;
            }

            if (type == "I")
            {
                ax25Bytes.Add(BuildAx25InformationControl(frame.SendSequence, frame.ReceiveSequence));
                ax25Bytes.Add(0xF0);
                ax25Bytes.AddRange(Encoding.ASCII.GetBytes(frame.Info ?? string.Empty));
                return ax25Bytes;
            }

            // UI frame: control 0x03, PID 0xF0, then the ASCII info text; unrecognized types are
            // also encoded this way.
            ax25Bytes.Add(0x03);
            ax25Bytes.Add(0xF0);
            ax25Bytes.AddRange(Encoding.ASCII.GetBytes(frame.Info ?? string.Empty));
            return ax25Bytes;
        }

        /// <summary>
        /// Shared by both control-byte builders, which turn the -1 result into 0, so a missing
        /// sequence number is sent as 0.
        /// </summary>
        private int NormalizeAx25SequenceValue(int value)
        {
            // Negative values stand for a missing sequence number and all become -1. Other values
            // are reduced modulo 8, so 9 gives 1.
            if (value < 0)
            {
                return -1;
            }

            return value & 0x07;
        }

        /// <summary>
        /// Packs an I-frame control byte with N(R) in bits 5–7, N(S) in bits 1–3 and bit 0 clear.
        /// Example: send 3 and receive 5 give (5&lt;&lt;5)|(3&lt;&lt;1) = 0xA6; a send value of 11
        /// is first reduced to 3.
        /// </summary>
        private byte BuildAx25InformationControl(int sendSequence, int receiveSequence)
        {
            int safeSendSequence = NormalizeAx25SequenceValue(sendSequence);
            int safeReceiveSequence = NormalizeAx25SequenceValue(receiveSequence);
            // A negative input comes back as -1, which is sent as 0 instead of being masked to 7.
            if (safeSendSequence < 0)
            {
                safeSendSequence = 0;
            }
            if (safeReceiveSequence < 0)
            {
                safeReceiveSequence = 0;
            }

            return (byte)(((safeReceiveSequence & 0x07) << 5) | ((safeSendSequence & 0x07) << 1));
        }

        /// <summary>
        /// Packs a supervisory control byte with N(R) in bits 5–7, the type code in bits 2–3 and
        /// bits 0–1 set to 01. Example: RR with receive 2 gives (2&lt;&lt;5)|0|1 = 0x41; REJ with
        /// the same count gives 0x49.
        /// </summary>
        private byte BuildAx25SupervisoryControl(byte supervisoryBits, int receiveSequence)
        {
            int safeReceiveSequence = NormalizeAx25SequenceValue(receiveSequence);
            if (safeReceiveSequence < 0)
            {
                safeReceiveSequence = 0;
            }

            return (byte)(((safeReceiveSequence & 0x07) << 5) | supervisoryBits | 0x01);
        }

        /// <summary>
        /// Produces the seven bytes of one address: six callsign characters each shifted left one
        /// bit and padded with spaces, then the SSID byte. Example: "ABC-3" gives 82 84 86 40 40 40
        /// and, as the last address, 0x67. This is an iterator, so nothing is computed until
        /// AddRange enumerates it.
        /// </summary>
        private IEnumerable<byte> EncodeAx25Address(string callsignWithSsid, bool lastAddress)
        {
            string callsign;
            int ssid;
            SplitCallsignAndSsid(callsignWithSsid, out callsign, out ssid);

            // SplitCallsignAndSsid already upper-cases and limits the callsign to six letters or
            // digits, so the loop below never sees longer text.
            callsign = callsign.ToUpperInvariant();

            for (int i = 0; i < 6; i++)
            {
                byte character = (byte)' ';
                if (i < callsign.Length)
                {
                    character = (byte)callsign[i];
                }

                yield return (byte)(character << 1);
            }

            // Bits 5 and 6 are always set, bits 1–4 hold the SSID and bit 0 marks the last
            // address.
            byte addressByte = (byte)(0x60 | ((ssid & 0x0F) << 1));
            if (lastAddress)
            {
                addressByte |= 0x01;
            }

            yield return addressByte;
        }

        /// <summary>
        /// Splits "CALL-SSID" at the first hyphen. Blank input yields NOCALL with SSID 0, a
        /// callsign part with no letters or digits also becomes NOCALL, and longer callsigns are
        /// cut to six characters.
        /// </summary>
        private void SplitCallsignAndSsid(string callsignWithSsid, out string callsign, out int ssid)
        {
            callsign = "NOCALL";
            ssid = 0;

            if (string.IsNullOrWhiteSpace(callsignWithSsid))
            {
                return;
            }

            // A split limit of 2 keeps everything after the first hyphen together, so "ABC-1-2"
            // has SSID text "1-2", which fails to parse and leaves SSID 0.
            string[] parts = callsignWithSsid.Trim().ToUpperInvariant().Split(new char[] { '-' }, 2);
            if (parts.Length > 0 && parts[0].Length > 0)
            {
                callsign = KeepAx25CallsignCharacters(parts[0]);
                if (callsign.Length == 0)
                {
                    callsign = "NOCALL";
                }

                if (callsign.Length > 6)
                {
                    callsign = callsign.Substring(0, 6);
                }
            }

            int parsedSsid;
            if (parts.Length > 1 && int.TryParse(parts[1], out parsedSsid))
            {
                // Parsed SSIDs are clamped to the 4-bit range 0–15, so 20 becomes 15 and -1
                // becomes 0.
                ssid = Math.Max(0, Math.Min(15, parsedSsid));
            }
        }

        /// <summary>
        /// Keeps only ASCII A–Z and 0–9 after upper-casing, so "ab/1" becomes "AB1"; blank input
        /// returns an empty string.
        /// </summary>
        private string KeepAx25CallsignCharacters(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            StringBuilder result = new StringBuilder();
            string upper = text.ToUpperInvariant();
            for (int index = 0; index < upper.Length; index++)
            {
                char character = upper[index];
                if ((character >= 'A' && character <= 'Z') || (character >= '0' && character <= '9'))
                {
                    result.Append(character);
                }
            }

            return result.ToString();
        }

        /// <summary>
        /// Renders bytes as uppercase two-digit hex separated by single spaces, for example C0 00
        /// 82 C0; null or empty input gives an empty string. ParseHexBytes reads this format back.
        /// </summary>
        private string FormatHex(byte[] data)
        {
            if (data == null || data.Length == 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < data.Length; i++)
            {
                if (i > 0)
                {
                    builder.Append(' ');
                }

                builder.Append(data[i].ToString("X2"));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs pasted hex through the receive path: parse, strip KISS framing, decode AX.25, then
        /// show the result in a terminal tab, the message log, the packet monitor and a message
        /// box. Any exception from these steps is shown as a warning instead of escaping into the
        /// dialog's click handler.
        /// </summary>
        private void DecodeKissHexAsRx(string hexText)
        {
            try
            {
                byte[] kissBytes = ParseHexBytes(hexText);
                if (kissBytes.Length == 0)
                {
                    MessageBox.Show(this, "No HEX data found.", "WeltaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    return;
                }

                // DecodeAx25Frame also passes the frame to QueueBbsDecodedAx25Frame, so a decode
                // started here reaches that handling as well.
                byte[] ax25Bytes = DecodeKissFrame(kissBytes);
                DecodedAx25Frame decoded = DecodeAx25Frame(ax25Bytes);

                string timeText = DateTime.UtcNow.ToString("HH:mm:ss");
                string decodedFrom = decoded.From;
                string decodedViaPath = decoded.ViaPath;
                string decodedType = decoded.Type;
                string decodedInfo = decoded.Info;

                // Show each KISS RX frame in the tab of the station currently
                // using it. If the decoded station-to-station tab is already open, deliver
                // there; otherwise leave controls/protocol frames in the shared Terminal tab.
                string tabName = IsConnectedStationOpen(decodedFrom) ? decodedFrom : MainTerminalTabName;

                // Kept in a field as well as shown in the message box below: source, destination,
                // via text, type and info on one line.
                lastDecodedRxFrameText = decodedFrom + ">" + decoded.To + FormatViaText(decodedViaPath) + "  " + decodedType + "  " + decodedInfo;

                AddTerminalToTab(tabName, timeText + "  " + decodedFrom + "> " + decodedInfo, TerminalTextColor());
                AddMessageLogRow("RX", decodedFrom, decoded.To, decodedViaPath, decodedType, decodedInfo);
                AddPacketMonitorRow(timeText, decodedFrom, decoded.To, decodedViaPath, decodedType, decodedInfo);
                UpdateStatusForSelectedTab();

                MessageBox.Show(this, "Decoded RX frame:\n\n" + lastDecodedRxFrameText, "WeltaTec", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "KISS decode failed:\n\n" + ex.Message, "WeltaTec", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Collects hex digits in pairs into bytes. Any non-hex character clears a half-collected
        /// digit, so separators are optional but a lone digit is dropped: "C0 0 DB" gives C0 DB,
        /// and "C00" gives only C0.
        /// </summary>
        private byte[] ParseHexBytes(string hexText)
        {
            if (string.IsNullOrWhiteSpace(hexText))
            {
                return new byte[0];
            }

            List<byte> result = new List<byte>();
            string hexBuffer = string.Empty;

            foreach (char character in hexText)
            {
                bool isHexChar = (character >= '0' && character <= '9') ||
                                 (character >= 'A' && character <= 'F') ||
                                 (character >= 'a' && character <= 'f');

                if (!isHexChar)
                {
                    hexBuffer = string.Empty;
                    continue;
                }

                hexBuffer += character;
                if (hexBuffer.Length == 2)
                {
                    // The buffer holds exactly two hex digits here, so the conversion cannot fail.
                    result.Add(Convert.ToByte(hexBuffer, 16));
                    hexBuffer = string.Empty;
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Extracts the AX.25 payload between the first two FEND bytes, checks the command byte and
        /// undoes byte stuffing. Bytes before the first FEND and after the second are ignored, so
        /// leading noise or a second frame in the paste has no effect.
        /// </summary>
        private byte[] DecodeKissFrame(byte[] kissBytes)
        {
            // Three bytes is the smallest input that can pass: FEND, command byte, FEND.
            if (kissBytes == null || kissBytes.Length < 3)
            {
                throw new InvalidOperationException("KISS frame is too short.");
            }

            int firstFend = -1;
            int secondFend = -1;

            for (int i = 0; i < kissBytes.Length; i++)
            {
                if (kissBytes[i] != 192)
                {
                    continue;
                }

                if (firstFend < 0)
                {
                    firstFend = i;
                }
                else
                {
                    secondFend = i;
                    break;
                }
            }

            // The second FEND must come at least two positions after the first to leave room for
            // the command byte, so C0 C0 is rejected here.
            if (firstFend < 0 || secondFend < 0 || secondFend <= firstFend + 1)
            {
                throw new InvalidOperationException("KISS FEND delimiters were not found.");
            }

            // Only command 0 is accepted: low nibble 0 means data and the high nibble is the port
            // number.
            byte commandByte = kissBytes[firstFend + 1];
            if (commandByte != 0x00)
            {
                throw new InvalidOperationException("Only KISS data frames on port 0 are supported here.");
            }

            List<byte> ax25Bytes = new List<byte>();
            for (int i = firstFend + 2; i < secondFend; i++)
            {
                byte value = kissBytes[i];
                if (value != 219)
                {
                    ax25Bytes.Add(value);
                    continue;
                }

                // A FESC right before the closing FEND has nothing to escape and is rejected.
                if (i + 1 >= secondFend)
                {
                    throw new InvalidOperationException("Invalid KISS escape sequence.");
                }

                i = i + 1;
                byte escapedValue = kissBytes[i];
                // Reverses the stuffing from BuildKissDataFrame: DB DC becomes C0 and DB DD
                // becomes DB; any other byte after DB throws.
                if (escapedValue == 220)
                {
                    ax25Bytes.Add(192);
                }
                else if (escapedValue == 221)
                {
                    ax25Bytes.Add(219);
                }
                else
                {
                    throw new InvalidOperationException("Unknown KISS escape sequence.");
                }
            }

            return ax25Bytes.ToArray();
        }

        /// <summary>
        /// Parses the address chain, control byte and optional PID and info text into a
        /// DecodedAx25Frame, then hands the result to QueueBbsDecodedAx25Frame before returning it.
        /// Addresses after the first two are joined with commas into the via text.
        /// </summary>
        private DecodedAx25Frame DecodeAx25Frame(byte[] ax25Bytes)
        {
            // 15 bytes is the minimum: two 7-byte addresses plus the control byte.
            if (ax25Bytes == null || ax25Bytes.Length < 15)
            {
                throw new InvalidOperationException("AX.25 frame is too short.");
            }

            List<string> addresses = new List<string>();
            int offset = 0;
            bool isLastAddress = false;

            // Addresses are read seven bytes at a time until one has bit 0 of its SSID byte set.
            while (!isLastAddress)
            {
                if (offset + 7 > ax25Bytes.Length)
                {
                    throw new InvalidOperationException("AX.25 address field is incomplete.");
                }

                addresses.Add(DecodeAx25Address(ax25Bytes, offset));
                isLastAddress = (ax25Bytes[offset + 6] & 0x01) != 0;
                offset = offset + 7;

                // The check follows the add, so up to 10 addresses pass (destination, source and
                // eight digipeaters) and an eleventh throws; this also bounds a chain whose end
                // bit is never set.
                if (addresses.Count > 10)
                {
                    throw new InvalidOperationException("Too many AX.25 address fields.");
                }
            }

            if (addresses.Count < 2)
            {
                throw new InvalidOperationException("AX.25 destination/source address is missing.");
            }

            if (offset >= ax25Bytes.Length)
            {
                throw new InvalidOperationException("AX.25 control field is missing.");
            }

            byte control = ax25Bytes[offset];
            offset = offset + 1;
            string type = DecodeAx25ControlType(control);
            // Both sequence numbers are -1 for frame types that do not carry them.
            int sendSequence = DecodeAx25SendSequence(control, type);
            int receiveSequence = DecodeAx25ReceiveSequence(control, type);

            string info = string.Empty;
            if (offset < ax25Bytes.Length)
            {
                // A PID of 0xF0 is skipped; any other byte after the control field is kept as the
                // first character of the info text. Example: a UI frame ending 03 F0 48 49 yields
                // info "HI".
                if (ax25Bytes[offset] == 0xF0)
                {
                    offset = offset + 1;
                }

                if (offset < ax25Bytes.Length)
                {
                    // Decoded as ASCII, so bytes above 0x7F appear as '?'.
                    info = Encoding.ASCII.GetString(ax25Bytes, offset, ax25Bytes.Length - offset);
                }
            }

            string via = string.Empty;
            if (addresses.Count > 2)
            {
                via = string.Join(",", addresses.GetRange(2, addresses.Count - 2).ToArray());
            }

            DecodedAx25Frame decoded = new DecodedAx25Frame(addresses[0], addresses[1], via, type, info, sendSequence, receiveSequence, control);
            QueueBbsDecodedAx25Frame(decoded);
            return decoded;
        }

        /// <summary>
        /// Reverses EncodeAx25Address: each of the six bytes is shifted right one bit and spaces
        /// are trimmed, and the SSID comes from bits 1–4 of the seventh byte. SSID 0 is omitted, so
        /// "ABC-0" comes back as "ABC".
        /// </summary>
        private string DecodeAx25Address(byte[] ax25Bytes, int offset)
        {
            char[] callsignChars = new char[6];
            for (int i = 0; i < 6; i++)
            {
                byte value = ax25Bytes[offset + i];
                callsignChars[i] = (char)(value >> 1);
            }

            string callsign = new string(callsignChars).Trim();
            int ssid = (ax25Bytes[offset + 6] >> 1) & 0x0F;

            if (ssid > 0)
            {
                callsign = callsign + "-" + ssid.ToString();
            }

            return callsign;
        }

        /// <summary>
        /// N(S) sits in bits 1–3 of an I-frame control byte, so 0xA6 gives 3; other types return
        /// -1.
        /// </summary>
        private int DecodeAx25SendSequence(byte control, string type)
        {
            if (string.Equals(type, "I", StringComparison.OrdinalIgnoreCase))
            {
                return (control >> 1) & 0x07;
            }

            return -1;
        }

        private int DecodeAx25ReceiveSequence(byte control, string type)
        {
            if (IsAx25NumberedFrameType(type))
            {
                return (control >> 5) & 0x07;
            }

            return -1;
        }

        private bool IsAx25NumberedFrameType(string type)
        {
            // These are the frame types that carry N(R).
            string normalized = string.IsNullOrWhiteSpace(type) ? string.Empty : type.Trim().ToUpperInvariant();
            return normalized == "I" || normalized == "RR" || normalized == "RNR" || normalized == "REJ" || normalized == "SREJ";
        }

        private string DecodeAx25ControlType(byte control)
        {
            if ((control & 0x01) == 0)
            {
                return "I";
            }

            if ((control & 0x03) == 0x01)
            {
                return DecodeAx25SupervisoryControlType(control);
            }

            return DecodeAx25UnnumberedControlType(control);
        }

        /// <summary>
        /// The low nibble identifies the supervisory type without the N(R) bits, so 0x41 masks to
        /// 0x01 and decodes as RR. Unknown codes return "S".
        /// </summary>
        private string DecodeAx25SupervisoryControlType(byte control)
        {
            byte code = (byte)(control & 0x0F);
            if (code == 0x01)
            {
                return "RR";
            }

            if (code == 0x05)
            {
                return "RNR";
            }

            if (code == 0x09)
            {
                return "REJ";
            }

            if (code == 0x0D)
            {
                return "SREJ";
            }

            return "S";
        }

        /// <summary>
        /// Masking with 0xEF clears the poll/final bit (bit 4), so 0x3F decodes as SABM just like
        /// 0x2F. Unknown codes return "U".
        /// </summary>
        private string DecodeAx25UnnumberedControlType(byte control)
        {
            byte code = (byte)(control & 0xEF);
            if (code == 0x03)
            {
                return "UI";
            }

            if (code == 0x0F)
            {
                return "DM";
            }

            if (code == 0x2F)
            {
                return "SABM";
            }

            if (code == 0x43)
            {
                return "DISC";
            }

            if (code == 0x63)
            {
                return "UA";
            }

            if (code == 0x6F)
            {
                return "SABME";
            }

            if (code == 0x87)
            {
                return "FRMR";
            }

            return "U";
        }

        /// <summary>
        /// Starts or restarts the idle window for one station: records now as the last receive
        /// time, schedules the first check one idle interval away, clears the attempt count and
        /// makes sure the timer runs. The main terminal tab name is never supervised.
        /// </summary>
        private void ResetLinkSupervisionForStation(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0 || string.Equals(normalized, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            DateTime now = DateTime.UtcNow;
            linkSupervisionLastRxUtc[normalized] = now;
            linkSupervisionNextCheckUtc[normalized] = now.AddMilliseconds(LinkSupervisionIdleMilliseconds);
            linkSupervisionAttemptByStation[normalized] = 0;
            StartLinkSupervisionTimer();
        }

        /// <summary>
        /// Only a frame from a remote station whose tab exists and whose state is connected
        /// restarts its supervision; frames from the local callsign or from stations in other
        /// states leave the timers unchanged.
        /// </summary>
        private void TouchLinkSupervisionFromIncomingFrame(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            if (from.Length == 0 || IsLocalCallsign(from))
            {
                return;
            }

            if (!IsStationTabPresent(from))
            {
                return;
            }

            if (!string.Equals(GetConnectedStationState(from), ConnectionStateConnected, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            ResetLinkSupervisionForStation(from);
        }

        /// <summary>
        /// Removes all three supervision entries for the station; the timer stops only once no
        /// station has any entry left.
        /// </summary>
        private void StopLinkSupervisionForStation(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            linkSupervisionLastRxUtc.Remove(normalized);
            linkSupervisionNextCheckUtc.Remove(normalized);
            linkSupervisionAttemptByStation.Remove(normalized);
            StopLinkSupervisionTimerIfIdle();
        }

        /// <summary>
        /// Creates the one-second timer on first use and reuses it afterwards; starting a timer
        /// that is already running changes nothing, so this can be called on every reset.
        /// </summary>
        private void StartLinkSupervisionTimer()
        {
            if (linkSupervisionTimer == null)
            {
                linkSupervisionTimer = new System.Windows.Forms.Timer();
                linkSupervisionTimer.Interval = 1000;
                linkSupervisionTimer.Tick += LinkSupervisionTimer_Tick;
            }

            linkSupervisionTimer.Start();
        }

        /// <summary>
        /// All three dictionaries must be empty; an entry left in any of them keeps the timer
        /// running.
        /// </summary>
        private void StopLinkSupervisionTimerIfIdle()
        {
            if (linkSupervisionTimer == null)
            {
                return;
            }

            if (linkSupervisionLastRxUtc.Count == 0 && linkSupervisionNextCheckUtc.Count == 0 && linkSupervisionAttemptByStation.Count == 0)
            {
                linkSupervisionTimer.Stop();
            }
        }

        /// <summary>
        /// Runs on the UI thread every second and walks a copy of connectedStationTabs, so the
        /// per-station work may change that collection without breaking the loop.
        /// </summary>
        private void LinkSupervisionTimer_Tick(object sender, EventArgs e)
        {
            DateTime now = DateTime.UtcNow;

            foreach (string callsign in new List<string>(connectedStationTabs))
            {
                ProcessLinkSupervisionForStation(callsign, now);
            }

            StopLinkSupervisionTimerIfIdle();
        }

        /// <summary>
        /// Decides per station what supervision does this tick. A missing tab or a state other than
        /// connected ends supervision, no last receive time starts a fresh window, and before the
        /// due time nothing happens; after it, another check is sent or, with all attempts used,
        /// the link is marked lost. With a maximum of 3: the idle interval passes, check 1; a retry
        /// interval with no reset, check 2; then check 3; at the next due time attempt 3 reaches
        /// the maximum and the link is lost.
        /// </summary>
        private void ProcessLinkSupervisionForStation(string callsign, DateTime now)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0 || !IsStationTabPresent(normalized))
            {
                StopLinkSupervisionForStation(normalized);
                return;
            }

            if (!string.Equals(GetConnectedStationState(normalized), ConnectionStateConnected, StringComparison.OrdinalIgnoreCase))
            {
                StopLinkSupervisionForStation(normalized);
                return;
            }

            // A connected station with no last receive time gets a fresh idle window now and is
            // checked no earlier than one idle interval later.
            if (!linkSupervisionLastRxUtc.ContainsKey(normalized))
            {
                ResetLinkSupervisionForStation(normalized);
                return;
            }

            // A missing due time is rebuilt from the last receive time rather than from now.
            if (!linkSupervisionNextCheckUtc.ContainsKey(normalized))
            {
                linkSupervisionNextCheckUtc[normalized] = linkSupervisionLastRxUtc[normalized].AddMilliseconds(LinkSupervisionIdleMilliseconds);
            }

            if (now < linkSupervisionNextCheckUtc[normalized])
            {
                return;
            }

            int attempt = 0;
            if (linkSupervisionAttemptByStation.ContainsKey(normalized))
            {
                attempt = linkSupervisionAttemptByStation[normalized];
            }

            // ResetLinkSupervisionForStation sets attempts back to 0, so reaching the maximum
            // means no reset came between the checks.
            if (attempt >= LinkSupervisionMaxAttempts)
            {
                MarkStationLinkLost(normalized, now.ToString("HH:mm:ss") + "  *** LINK lost - no response from " + normalized + BuildViaSuffix(normalized));
                return;
            }

            SendLinkSupervisionCheck(normalized, now, attempt + 1);
        }

        /// <summary>
        /// Records the attempt number and moves the due time one retry interval ahead before
        /// anything is queued, so the next check waits a full retry interval after this one.
        /// </summary>
        private void SendLinkSupervisionCheck(string callsign, DateTime now, int attempt)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            string via = GetConnectedStationViaPath(normalized);
            string time = now.ToString("HH:mm:ss");

            linkSupervisionAttemptByStation[normalized] = attempt;
            linkSupervisionNextCheckUtc[normalized] = now.AddMilliseconds(LinkSupervisionRetryMilliseconds);

            // The progress line, such as check 2 of 3, goes to both the station's tab and the main
            // terminal tab.
            string line = time + "  *** LINK check " + attempt.ToString() + "/" + LinkSupervisionMaxAttempts.ToString() + " to " + normalized + FormatViaText(via);
            AddTerminalToTab(normalized, line, TerminalBlueColor());
            AddTerminalToTab(MainTerminalTabName, line, TerminalBlueColor());

            // A station in an active BBS forwarding session gets that session's own check instead
            // of the plain RR.
            if (IsBbsForwardSessionActive(normalized))
            {
                SendBbsForwardLinkSupervisionCheck(normalized, via, time);
                return;
            }

            // Otherwise an RR with empty text is queued to the station over its stored via path.
            QueueTransmitFrame(normalized, via, "RR", string.Empty, normalized, string.Empty, TerminalBlueColor());
        }

        /// <summary>
        /// Handles the reconnect command typed in a station tab. Returns false when the text is not
        /// /R or R, or the selected tab is missing or is the main terminal tab; returns true
        /// whenever it acts, including when it refuses because the station's state does not allow
        /// reconnecting.
        /// </summary>
        private bool TryHandleReconnectCommand(string text, string time)
        {
            if (!IsReconnectCommand(text))
            {
                return false;
            }

            if (terminalTabs == null || terminalTabs.SelectedTab == null)
            {
                return false;
            }

            string callsign = NormalizeCallsign(terminalTabs.SelectedTab.Text);
            if (callsign.Length == 0 || string.Equals(callsign, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            string state = GetConnectedStationState(callsign);
            // Reconnect is allowed only from link lost, inactive or message-only; any other state,
            // such as connected, is refused with a note in the tab.
            if (!string.Equals(state, ConnectionStateLinkLost, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(state, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase) &&
                !string.Equals(state, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase))
            {
                AddTerminalToTab(callsign, time + "  *** RECONNECT not available - state is " + GetConnectedStationStateForDisplay(callsign) + ".", TerminalWarningColor());
                return true;
            }

            string via = GetConnectedStationViaPath(callsign);
            // Every timer and retry for the station is stopped and its AX.25 sequence state reset
            // before the new connect begins, so no leftover check, retry or expiry acts on the new
            // link.
            StopLinkSupervisionForStation(callsign);
            StopConnectionRetryForStation(callsign);
            StopInformationRetryForStation(callsign);
            StopMessageOnlyTabTtl(callsign);
            ResetAx25SequenceStateForStation(callsign);

            inactiveStationTabs.Remove(callsign);
            // The station leaves the inactive set and is marked as waiting for UA before
            // BeginConnectRetry runs, so the tab and button updates below already see the pending
            // connect.
            SetConnectedStationWaitingUa(callsign, true);

            AddTerminalToTab(callsign, time + "  *** RECONNECT requested for " + callsign + FormatViaText(via), TerminalBlueColor());
            SelectTerminalTabByText(callsign);
            UpdateDisconnectButtonState();
            UpdateStatusForSelectedTab();
            BeginConnectRetry(callsign, via, time);
            return true;
        }

        /// <summary>
        /// Accepts "/R" or a bare "R", ignoring case and surrounding spaces.
        /// </summary>
        private bool IsReconnectCommand(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string normalized = text.Trim();
            return string.Equals(normalized, "/R", StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, "R", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Moves a station into the link-lost state while keeping its tab. A station in an active
        /// BBS forwarding session is handed to OnBbsForwardLinkLost instead, and nothing else here
        /// runs for it. Otherwise retries, supervision and sequence state are cleared, the tab
        /// joins the inactive set, and a hint about /R is written.
        /// </summary>
        private void MarkStationLinkLost(string callsign, string terminalText)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0 || string.Equals(normalized, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!IsStationTabPresent(normalized))
            {
                return;
            }

            if (IsBbsForwardSessionActive(normalized))
            {
                // A blank text is replaced with a generic reason before it is handed on.
                OnBbsForwardLinkLost(normalized, string.IsNullOrWhiteSpace(terminalText) ? "Forwarding link lost" : terminalText);
                return;
            }

            StopConnectionRetryForStation(normalized);
            StopInformationRetryForStation(normalized);
            StopLinkSupervisionForStation(normalized);
            ResetAx25SequenceStateForStation(normalized);

            // Keep the tab visible and mark it inactive. Do not send DISC automatically.
            inactiveStationTabs.Add(normalized);
            // Link lost is one of the three states TryHandleReconnectCommand accepts, which is
            // what lets /R work afterwards.
            connectedStationState[normalized] = ConnectionStateLinkLost;

            if (!string.IsNullOrWhiteSpace(terminalText))
            {
                AddTerminalToTab(normalized, terminalText, TerminalWarningColor());
            }

            AddTerminalToTab(normalized, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** RECONNECT available - type /R to reconnect", TerminalBlueColor());

            UpdateTabToolTip(normalized);
            RefreshTerminalTabs();
            UpdateDisconnectButtonState();
            UpdateStatusForSelectedTab();
        }

        /// <summary>
        /// Sets or extends the expiry of a message-only tab to one TTL from now and starts the
        /// shared one-second timer, creating it on first use. A later call for the same station
        /// replaces the expiry, so each call restarts the countdown.
        /// </summary>
        private void StartMessageOnlyTabTtl(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            messageOnlyTabExpiresUtc[normalized] = DateTime.UtcNow.AddMilliseconds(MessageOnlyTabTtlMilliseconds);
            if (messageOnlyTabTtlTimer == null)
            {
                messageOnlyTabTtlTimer = new System.Windows.Forms.Timer();
                messageOnlyTabTtlTimer.Interval = 1000;
                messageOnlyTabTtlTimer.Tick += MessageOnlyTabTtlTimer_Tick;
            }

            messageOnlyTabTtlTimer.Start();
        }

        /// <summary>
        /// A frame from a remote station whose tab exists in the message-only state restarts that
        /// tab's countdown; frames from the local callsign or from stations in other states are
        /// ignored.
        /// </summary>
        private void TouchMessageOnlyTabTtlFromIncomingFrame(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
            {
                return;
            }

            string from = NormalizeCallsign(decodedFrame.From);
            if (from.Length == 0 || IsLocalCallsign(from))
            {
                return;
            }

            if (!IsStationTabPresent(from))
            {
                return;
            }

            if (!string.Equals(GetConnectedStationState(from), ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            StartMessageOnlyTabTtl(from);
        }

        /// <summary>
        /// Removes the station's expiry and stops the timer once no message-only tab has one left.
        /// </summary>
        private void StopMessageOnlyTabTtl(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return;
            }

            messageOnlyTabExpiresUtc.Remove(normalized);
            StopMessageOnlyTabTtlTimerIfIdle();
        }

        /// <summary>
        /// Stopping keeps the timer object, so StartMessageOnlyTabTtl can restart it without
        /// creating another.
        /// </summary>
        private void StopMessageOnlyTabTtlTimerIfIdle()
        {
            if (messageOnlyTabTtlTimer != null && messageOnlyTabExpiresUtc.Count == 0)
            {
                messageOnlyTabTtlTimer.Stop();
            }
        }
    }
}
