/*
 * Builds APRS position beacons and sends them either as AX.25 UI frames wrapped in KISS to an open
 * serial TNC, or as a text line over TCP to an APRS-IS server after a login line with a computed
 * passcode. Bit-level helpers (flags, bit stuffing, FCS, NRZI AFSK tones, WAV wrapping) turn
 * frames into audio samples. The GPS view half builds the label table and raw NMEA box, then
 * refreshes them from the gps* fields. Map refreshes run on a thread-pool worker that stitches
 * cached or downloaded tiles and hands the bitmap back through BeginInvoke. The gpsLastMap* fields
 * and the gpsMapRequestSerial counter are shared between calls to skip redundant reloads and drop
 * stale results.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.NetworkInformation;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Text;
using System.Text.RegularExpressions;
using System.Text.Json;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Reflection;
using System.Xml.Linq;
using System.ComponentModel;
namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// A value of -1 means no delay. Sources whose name lacks "ms" are treated as counts in 10
        /// ms units when they fall in 1..50, so 30 becomes 300 ms. Zero and
        /// larger values pass through unchanged.
        /// </summary>
        private int NormalizeGpsAprsTxDelayMilliseconds(int rawValue, string sourceName)
        {
            // Negative input means "no delay" for every source, and the name check is skipped, so
            // -5 returns -1.
            if (rawValue < 0) return -1;

            string sourceLower = (string.IsNullOrWhiteSpace(sourceName) ? string.Empty : sourceName.ToLowerInvariant());

            // Case-insensitive substring test on the source name. Value 30 from a source without
            // "ms" gives 300, while the same 30 from a name containing "ms" stays 30. Value 60
            // stays 60 because it is above 50, and 0 stays 0.
            if (!sourceLower.Contains("ms"))
            {
                if (rawValue > 0 && rawValue <= 50)
                {
                    return rawValue * 10;
                }
            }

            return rawValue;
        }

        /// <summary>
        /// CRC-16 processed least significant bit first with the reflected polynomial 0x8408,
        /// starting from 0xFFFF and inverted at the end, which is the AX.25 frame check sequence.
        /// </summary>
        private ushort CalculateAx25Fcs(byte[] data)
        {
            ushort fcs = 0xFFFF;

            foreach (byte b in data)
            {
                // Each byte is XORed into the low end of the register and then shifted out one bit
                // at a time, eight times.
                fcs ^= b;

                for (int i = 0; i < 8; i++)
                {
                    if ((fcs & 0x0001) != 0)
                    {
                        fcs = (ushort)((fcs >> 1) ^ 0x8408);
                    }
                    else
                    {
                        fcs = (ushort)(fcs >> 1);
                    }
                }
            }

            // Final inversion. An empty array leaves the register at 0xFFFF, so the result is
            // 0x0000.
            return (ushort)(fcs ^ 0xFFFF);
        }

        /// <summary>
        /// Flags are added as plain bits, LSB first, and never pass through the stuffing routine.
        /// If they were stuffed, the six ones of 0x7E (0,1,1,1,1,1,1,0) would be broken up.
        /// </summary>
        private void AppendAx25FlagBits(List<int> bits, int count)
        {
            for (int i = 0; i < count; i++)
            {
                AppendByteBitsLsbFirst(bits, 0x7E);
            }
        }

        /// <summary>
        /// Emits data bits LSB first and inserts a 0 after every run of five 1s, so the data can
        /// never look like a flag. Byte 0xFF becomes 1,1,1,1,1,0,1,1,1, which is nine bits.
        /// </summary>
        private void AppendAx25StuffedDataBits(List<int> bits, byte[] data)
        {
            // The run counter spans the whole array, not one byte. After the 0xFF above leaves it
            // at 3, a following 0xFF is stuffed after its second bit.
            int ones = 0;

            foreach (byte b in data)
            {
                for (int bit = 0; bit < 8; bit++)
                {
                    int value = (b >> bit) & 0x01;

                    bits.Add(value);

                    if (value == 1)
                    {
                        ones++;

                        if (ones == 5)
                        {
                            bits.Add(0);
                            // The inserted 0 ends the run, so counting restarts for the next data
                            // bit.
                            ones = 0;
                        }
                    }
                    else
                    {
                        ones = 0;
                    }
                }
            }
        }

        private void AppendByteBitsLsbFirst(List<int> bits, byte value)
        {
            for (int bit = 0; bit < 8; bit++)
            {
                bits.Add((value >> bit) & 0x01);
            }
        }

        /// <summary>
        /// NRZI plus AFSK at 1200 baud and 44100 Hz. A 0 bit switches between the 1200 Hz and 2200
        /// Hz tones, while a 1 bit keeps the current tone. Phase carries across bits, so tone
        /// changes have no jumps.
        /// </summary>
        private short[] BuildGpsAprsAfskSamples(List<int> bits)
        {
            List<short> samples = new List<short>();
            double phase = 0.0;
            // The first bit is judged against the 1200 Hz tone, so a leading 0 starts on 2200 Hz.
            bool useMarkTone = true;

            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i] == 0)
                {
                    useMarkTone = !useMarkTone;
                }

                double frequency = useMarkTone ? 1200.0 : 2200.0;

                // Bit boundaries are rounded from the exact 36.75 samples per bit, so the error
                // never accumulates. Bits 0, 1 and 2 get 37 (0 to 37), 37 (37 to 74, since 73.5
                // rounds to even) and 36 (74 to 110) samples.
                int startSample = (int)Math.Round(i * 44100.0 / 1200.0);
                int endSample = (int)Math.Round((i + 1) * 44100.0 / 1200.0);
                // Guard so that no bit ever produces zero samples.
                int sampleCount = Math.Max(1, endSample - startSample);

                double delta = 2.0 * Math.PI * frequency / 44100.0;

                for (int n = 0; n < sampleCount; n++)
                {
                    // Amplitude is 65% of full scale, so the peak sample is 21298, leaving
                    // headroom below 32767.
                    short sample = (short)(Math.Sin(phase) * 32767.0 * 0.65);
                    samples.Add(sample);

                    phase += delta;

                    // Wrapping keeps the phase small so the sine argument does not lose precision
                    // over long frames.
                    if (phase > 2.0 * Math.PI)
                    {
                        phase -= 2.0 * Math.PI;
                    }
                }
            }

            return samples.ToArray();
        }

        /// <summary>
        /// Writes a canonical 44-byte RIFF/WAVE header, then the samples as 16-bit little-endian
        /// mono PCM. For 1000 samples the data size is 2000, the RIFF size 2036 and the array 2044
        /// bytes.
        /// </summary>
        private byte[] BuildPcmWave(short[] samples, int sampleRate)
        {
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                int dataSize = samples.Length * 2;

                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after this field: the 36 header bytes that
                // follow plus the data.
                writer.Write(36 + dataSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));

                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // fmt chunk: a 16-byte body, format 1 (PCM), one channel, the sample rate, a byte
                // rate of rate×2, block align 2 and 16 bits per sample. These fixed values match
                // only mono 16-bit input.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write((short)1);
                writer.Write(sampleRate);
                writer.Write(sampleRate * 2);
                writer.Write((short)2);
                writer.Write((short)16);

                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);

                foreach (short sample in samples)
                {
                    writer.Write(sample);
                }

                writer.Flush();

                // Flush pushes the writer's output into the stream before ToArray copies it.
                return stream.ToArray();
            }
        }

        /// <summary>
        /// Any exception becomes errorText with a false result rather than propagating. This
        /// includes an invalid or over-long callsign thrown during frame building, or a serial
        /// write failure.
        /// </summary>
        private bool TrySendAprsRfKissFrame(string sourceCallsign, string destinationCallsign, string viaPath, string info, out string errorText)
        {
            errorText = string.Empty;

            try
            {
                SerialPort serialPort = FindOpenTncSerialPort();

                if (serialPort == null)
                {
                    errorText = "no open serial KISS port found";
                    return false;
                }

                // Destination goes before source because AX.25 puts the destination address first.
                byte[] ax25Frame = BuildAx25UiFrame(destinationCallsign, sourceCallsign, viaPath, info);
                byte[] kissFrame = BuildGpsAprsKissDataFrame(ax25Frame);

                // The whole KISS frame goes out in one write, and nothing is read back from the
                // port.
                serialPort.Write(kissFrame, 0, kissFrame.Length);

                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Finds a serial port by reflecting over this form's instance fields. A field of exact
        /// type SerialPort that is open and not the GPS port qualifies. A port matching
        /// selectedComPort by name wins at once; otherwise the first qualifying one is returned, or
        /// null.
        /// </summary>
        private SerialPort FindOpenTncSerialPort()
        {
            SerialPort fallbackPort = null;
            string selectedPort = selectedComPort == null ? string.Empty : selectedComPort.Trim();

            BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

            // GetFields does not promise an order, so when several ports are open and none matches
            // the selection, which one becomes the fallback is not fixed.
            FieldInfo[] fields = this.GetType().GetFields(flags);

            foreach (FieldInfo field in fields)
            {
                // An exact type comparison, so fields declared as a subclass of SerialPort are
                // ignored.
                if (field.FieldType != typeof(SerialPort))
                {
                    continue;
                }

                SerialPort candidate = field.GetValue(this) as SerialPort;

                if (candidate == null) continue;
                // The GPS receiver's port is excluded so beacons are never written to it.
                if (ReferenceEquals(candidate, gpsSerialPort)) continue;

                bool isOpen;

                try
                {
                    // Reading IsOpen is wrapped because a port in a bad state can throw; such a
                    // port is skipped.
                    isOpen = candidate.IsOpen;
                }
                catch
                {
                    continue;
                }

                if (!isOpen) continue;

                if (!string.IsNullOrWhiteSpace(selectedPort) &&
                    string.Equals(candidate.PortName, selectedPort, StringComparison.OrdinalIgnoreCase))
                {
                    return candidate;
                }

                if (fallbackPort == null)
                {
                    fallbackPort = candidate;
                }
            }

            return fallbackPort;
        }

        /// <summary>
        /// Builds an AX.25 UI frame with no flags and no FCS: address fields, control 0x03, PID
        /// 0xF0, then the info text. The end-of-address bit goes only on the final address, whether
        /// that is the source or the last via.
        /// </summary>
        private byte[] BuildAx25UiFrame(string destinationCallsign, string sourceCallsign, string viaPath, string info)
        {
            List<string> addresses = new List<string>();

            addresses.Add(destinationCallsign);
            addresses.Add(sourceCallsign);

            // Via entries follow the source in path order, each already normalized by
            // SplitAprsViaPath.
            foreach (string viaCallsign in SplitAprsViaPath(viaPath))
            {
                addresses.Add(viaCallsign);
            }

            List<byte> frame = new List<byte>();

            for (int i = 0; i < addresses.Count; i++)
            {
                bool lastAddress = (i == addresses.Count - 1);

                frame.AddRange(EncodeGpsAprsAx25Address(addresses[i], lastAddress));
            }

            frame.Add(0x03);
            frame.Add(0xF0);

            string safeInfo = (info == null ? string.Empty : info);

            // ASCII encoding turns any non-ASCII character into '?'. A null info gives an empty
            // info field rather than an exception.
            byte[] infoBytes = Encoding.ASCII.GetBytes(safeInfo);
            frame.AddRange(infoBytes);

            return frame.ToArray();
        }

        /// <summary>
        /// Returns an empty list for a null or blank path, so the frame then has only destination
        /// and source.
        /// </summary>
        private List<string> SplitAprsViaPath(string viaPath)
        {
            List<string> result = new List<string>();

            if (string.IsNullOrWhiteSpace(viaPath))
            {
                return result;
            }

            // Empty pieces from doubled or trailing commas are kept by the split and dropped below
            // only when NormalizeCallsign returns empty text for them.
            string[] parts = viaPath.Split(new[] { ',' }, StringSplitOptions.None);

            foreach (string part in parts)
            {
                string normalized = NormalizeCallsign(part);

                if (normalized.Length == 0) continue;

                result.Add(normalized);
            }

            return result;
        }

        /// <summary>
        /// Produces the 7-byte AX.25 address field: six shifted characters followed by one SSID
        /// byte.
        /// </summary>
        private byte[] EncodeGpsAprsAx25Address(string callsign, bool lastAddress)
        {
            string baseCallsign;
            int ssid;

            ParseAx25Callsign(callsign, out baseCallsign, out ssid);

            List<byte> result = new List<byte>();

            for (int i = 0; i < 6; i++)
            {
                // Short calls are padded with spaces to six characters; a space shifted left
                // becomes 0x40.
                char c = (i < baseCallsign.Length ? baseCallsign[i] : ' ');
                // Each character is shifted left one bit so that bit 0 stays free for the
                // end-of-address flag. For example, 'A' (0x41) becomes 0x82.
                result.Add((byte)(char.ToUpperInvariant(c) << 1));
            }

            // 0x60 sets the two reserved bits. The SSID sits in bits 1-4. For example, SSID 9
            // gives 0x60 | 0x12 = 0x72, or 0x73 when this is the last address. A call marked '*'
            // (already repeated) also gets the has-been-repeated bit 0x80.
            byte ssidByte = (byte)(0x60 | ((ssid & 0x0F) << 1) | (callsign.EndsWith("*") ? 0x80 : 0));

            if (lastAddress)
            {
                ssidByte = (byte)(ssidByte | 0x01);
            }

            result.Add(ssidByte);

            return result.ToArray();
        }

        private void ParseAx25Callsign(string callsign, out string baseCallsign, out int ssid)
        {
            string normalized = NormalizeCallsign(callsign).ToUpperInvariant();

            baseCallsign = normalized;
            ssid = 0;

            // For normalized "NOCALL-9" this gives base NOCALL and SSID 9. "NOCALL-20" clamps to
            // 15, and "NOCALL-X" fails to parse and keeps SSID 0.
            int dashIndex = normalized.IndexOf('-');

            if (dashIndex >= 0)
            {
                baseCallsign = normalized.Substring(0, dashIndex);

                int parsedSsid;

                if (int.TryParse(normalized.Substring(dashIndex + 1).TrimEnd('*'), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedSsid))
                {
                    ssid = Math.Max(0, Math.Min(15, parsedSsid));
                }
            }

            // The has-been-repeated '*' is cut from the SSID before it is read (the caller sets the
            // H bit for it). Stripping happens after the split, so a '*' or other marks after a call
            // without SSID are dropped from the base.
            baseCallsign = Regex.Replace(baseCallsign, "[^A-Z0-9]", string.Empty);

            // Both checks throw rather than return false. The sender's catch turns the message
            // into errorText.
            if (baseCallsign.Length == 0)
            {
                throw new InvalidOperationException("invalid AX.25 callsign");
            }

            if (baseCallsign.Length > 6)
            {
                throw new InvalidOperationException("AX.25 callsign is longer than 6 characters: " + callsign);
            }
        }

        /// <summary>
        /// KISS framing: FEND (0xC0), a command byte, the escaped AX.25 bytes, then a closing FEND.
        /// </summary>
        private byte[] BuildGpsAprsKissDataFrame(byte[] ax25Frame)
        {
            List<byte> frame = new List<byte>();

            frame.Add(0xC0);
            // Command 0x00 is a data frame for port 0.
            frame.Add(0x00);

            foreach (byte b in ax25Frame)
            {
                AppendKissEscapedByte(frame, b);
            }

            frame.Add(0xC0);

            return frame.ToArray();
        }

        /// <summary>
        /// Escaping keeps the frame delimiter out of the payload. 0xC0 becomes DB DC, 0xDB becomes
        /// DB DD, and every other byte passes through unchanged.
        /// </summary>
        private void AppendKissEscapedByte(List<byte> target, byte value)
        {
            if (value == 0xC0)
            {
                target.Add(0xDB);
                target.Add(0xDC);
            }
            else if (value == 0xDB)
            {
                target.Add(0xDB);
                target.Add(0xDD);
            }
            else
            {
                target.Add(value);
            }
        }

        /// <summary>
        /// Opens a TCP connection, sends the login line and one APRS line in a single write, then
        /// closes. No server reply is read, so true means only that the bytes were written without
        /// an exception.
        /// </summary>
        private bool TrySendAprsIsLine(string server, int port, string sourceCallsign, string aprsLine, out string errorText)
        {
            errorText = string.Empty;

            try
            {
                using (TcpClient tcpClient = new TcpClient())
                {
                    IAsyncResult result = tcpClient.BeginConnect(server, port, null, null);
                    // Waits up to 7 seconds for the connect. On timeout the using block disposes
                    // the client.
                    bool connected = result.AsyncWaitHandle.WaitOne(7000);

                    if (!connected)
                    {
                        errorText = "connection timeout";
                        return false;
                    }

                    // EndConnect rethrows a refused or failed connect, which the catch turns into
                    // errorText.
                    tcpClient.EndConnect(result);

                    tcpClient.ReceiveTimeout = 5000;
                    tcpClient.SendTimeout = 5000;

                    using (NetworkStream stream = tcpClient.GetStream())
                    {
                        string login = BuildAprsIsLoginLine(sourceCallsign);
                        // The login line already ends in CRLF, so the packet line follows it
                        // directly and gets its own CRLF.
                        string sendText = login + aprsLine + "\r\n";
                        byte[] sendBytes = Encoding.ASCII.GetBytes(sendText);

                        stream.Write(sendBytes, 0, sendBytes.Length);
                        stream.Flush();
                    }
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
        /// The user field comes from NormalizeCallsign. The passcode is computed by
        /// CalculateAprsIsPasscode, which reduces the call through NormalizeBaseCallsign first.
        /// </summary>
        private string BuildAprsIsLoginLine(string sourceCallsign)
        {
            string baseCallsign = NormalizeCallsign(sourceCallsign);
            int passcode = CalculateAprsIsPasscode(baseCallsign);

            return "user " + baseCallsign + " pass " +
                   passcode.ToString(CultureInfo.InvariantCulture) +
                   " vers WeltaTec " + WeltaTecVersion.Number + "\r\n";
        }

        private int CalculateAprsIsPasscode(string callsign)
        {
            string baseCallsign = NormalizeBaseCallsign(callsign).ToUpperInvariant();
            int hash = 0x73E2;

            // Characters are taken in pairs: the first goes into the high byte and the second into
            // the low byte. With an odd length the last character only touches the high byte, so
            // "ABC" XORs 'A'<<8, then 'B', then 'C'<<8.
            for (int i = 0; i < baseCallsign.Length; i += 2)
            {
                hash = hash ^ (((int)baseCallsign[i]) << 8);

                if (i + 1 < baseCallsign.Length)
                {
                    hash = hash ^ ((int)baseCallsign[i + 1]);
                }
            }

            // The mask keeps 15 bits, so the passcode is always between 0 and 32767.
            return hash & 0x7FFF;
        }

        private string BuildAprsIsPasscodeDisplayText()
        {
            string sourceCallsign = GetGpsAprsSourceCallsign();

            if (string.IsNullOrWhiteSpace(sourceCallsign) ||
                string.Equals(NormalizeBaseCallsign(sourceCallsign), "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                // A blank source or the placeholder NOCALL shows "--" instead of a passcode.
                return "--";
            }

            return CalculateAprsIsPasscode(sourceCallsign).ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Only builds and displays a beacon: no send method is called. On failure the error goes
        /// to lastTncAction, to the terminal as a UTC-stamped warning and to the status labels.
        /// </summary>
        private void PreviewGpsAprsPosition(bool radioPacket)
        {
            string aprsLine;
            string errorText;

            if (!TryBuildGpsAprsPreviewLine(radioPacket, out aprsLine, out errorText))
            {
                lastTncAction = errorText;

                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + errorText, TerminalWarningColor());
                UpdateRuntimeStatusLabels();

                return;
            }

            string sourceStation = GetGpsAprsSourceCallsign();
            // An RF preview shows the configured digipeater path, while an APRS-IS preview shows
            // TCPIP*.
            string path = radioPacket ? GetSelectedAprsRfPath() : "TCPIP*";
            string info = ExtractAprsInfoField(aprsLine);

            // The packet monitor entry uses the fixed destination APREAL and frame type UI,
            // alongside the info field taken from the built line.
            AddGpsAprsPreviewToPacketMonitor(sourceStation, "APREAL", path, "UI", info);

            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** APRS preview: " + aprsLine, TerminalBlueColor());

            lastTncAction = radioPacket ? "APRS RF preview ready" : "APRS-IS preview ready";

            UpdateRuntimeStatusLabels();
        }

        private Control BuildGpsRawNmeaPanel()
        {
            TableLayoutPanel panel = new TableLayoutPanel();
            panel.Dock = DockStyle.Fill;
            panel.ColumnCount = 2;
            panel.RowCount = 1;
            panel.Padding = new Padding(6, 1, 6, 3);
            panel.Margin = new Padding(0, 2, 0, 0);
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            Label label = new Label();
            label.Text = "Last NMEA:";
            label.Dock = DockStyle.Fill;
            label.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            label.ForeColor = Color.Black;
            label.TextAlign = ContentAlignment.TopLeft;

            gpsRawTextBox = new TextBox();
            gpsRawTextBox.Dock = DockStyle.Fill;
            gpsRawTextBox.Multiline = true;
            gpsRawTextBox.ReadOnly = true;
            // No scroll bars and no wrapping: the box shows at most the last GGA and RMC lines
            // that UpdateGpsViewLabels writes into it.
            gpsRawTextBox.ScrollBars = ScrollBars.None;
            gpsRawTextBox.WordWrap = false;
            gpsRawTextBox.Font = new Font("Consolas", 8f, FontStyle.Regular);
            gpsRawTextBox.BackColor = Color.White;
            gpsRawTextBox.Text = "";

            panel.Controls.Add(label, 0, 0);
            panel.Controls.Add(gpsRawTextBox, 1, 0);

            return panel;
        }

        /// <summary>
        /// The table starts with no rows; each AddGpsInfoRow call appends one 21-pixel row.
        /// </summary>
        private TableLayoutPanel CreateGpsInfoTable()
        {
            TableLayoutPanel table = new TableLayoutPanel();
            table.Dock = DockStyle.Fill;
            table.ColumnCount = 2;
            table.AutoScroll = false;
            table.Padding = new Padding(6, 8, 6, 4);
            table.Margin = new Padding(0);
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 92f));
            table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));

            return table;
        }

        private void AddGpsInfoRow(TableLayoutPanel table, string name, out Label valueLabel)
        {
            // The current RowCount is used as the new row's index, so on a fresh table the first
            // row added is row 0.
            int rowIndex = table.RowCount;

            table.RowCount = rowIndex + 1;
            table.RowStyles.Add(new RowStyle(SizeType.Absolute, 21f));

            Label nameLabel = new Label();
            nameLabel.Text = name;
            nameLabel.Dock = DockStyle.Fill;
            nameLabel.Font = new Font("Segoe UI", 8f, FontStyle.Regular);
            nameLabel.ForeColor = Color.Black;
            nameLabel.TextAlign = ContentAlignment.MiddleLeft;

            valueLabel = new Label();
            valueLabel.Text = "--";
            valueLabel.Dock = DockStyle.Fill;
            valueLabel.Font = new Font("Segoe UI", 8f, FontStyle.Bold);
            valueLabel.ForeColor = Color.FromArgb(50, 50, 50);
            valueLabel.TextAlign = ContentAlignment.MiddleLeft;

            table.Controls.Add(nameLabel, 0, rowIndex);
            table.Controls.Add(valueLabel, 1, rowIndex);
        }

        /// <summary>
        /// Pushes the gps* text fields into the labels and NMEA box, then refreshes beacon buttons,
        /// the map and the APRS labels. It sets gpsRawTextBox.Text directly, so it must run on the
        /// UI thread.
        /// </summary>
        private void UpdateGpsViewLabels()
        {
            SetLabelText(gpsFixValueLabel, gpsHasFix ? "Fix" : "Search");
            SetLabelText(gpsLatitudeValueLabel, gpsLatitudeText);
            SetLabelText(gpsLongitudeValueLabel, gpsLongitudeText);
            SetLabelText(gpsAltitudeValueLabel, gpsAltitudeText);
            SetLabelText(gpsSpeedValueLabel, gpsSpeedText);
            SetLabelText(gpsCourseValueLabel, gpsCourseText);
            SetLabelText(gpsHdopValueLabel, gpsHdopText);
            SetLabelText(gpsVdopValueLabel, gpsVdopText);
            SetLabelText(gpsPdopValueLabel, gpsPdopText);
            SetLabelText(gpsFixQualityValueLabel, gpsFixQualityText);
            SetLabelText(gpsReceiverValueLabel, gpsReceiverText);

            SetLabelText(gpsLastUpdateValueLabel, BuildGpsTimeAndDateText());
            // The zoom shown is the same constant 15 used by BuildGpsStaticTileMap and
            // BuildGpsMapKey.
            SetLabelText(gpsMapZoomValueLabel, 15.ToString(CultureInfo.InvariantCulture));

            // The combo is not resynced while its list is open or while a programmatic change is
            // already under way, so a user's open selection is not overwritten.
            if (gpsMapProviderComboBox != null &&
                !gpsMapProviderComboBox.DroppedDown &&
                !gpsMapProviderComboBoxInternalChange)
            {
                string wantedProvider = NormalizeGpsMapProvider(selectedGpsMapProvider);

                if (gpsMapProviderComboBox.SelectedItem == null ||
                    !string.Equals(gpsMapProviderComboBox.SelectedItem.ToString(), wantedProvider, StringComparison.OrdinalIgnoreCase))
                {
                    // The flag marks the following selection as made by code, and finally clears
                    // it even if the assignment throws.
                    gpsMapProviderComboBoxInternalChange = true;

                    try
                    {
                        gpsMapProviderComboBox.SelectedItem = wantedProvider;
                    }
                    finally
                    {
                        gpsMapProviderComboBoxInternalChange = false;
                    }
                }
            }

            if (gpsRawTextBox != null)
            {
                List<string> lines = new List<string>();

                // GGA is listed before RMC, and blank sentences are left out. With neither
                // present, a placeholder message is shown.
                if (!string.IsNullOrWhiteSpace(gpsRawGgaText))
                {
                    lines.Add(gpsRawGgaText);
                }

                if (!string.IsNullOrWhiteSpace(gpsRawRmcText))
                {
                    lines.Add(gpsRawRmcText);
                }

                gpsRawTextBox.Text = (lines.Count == 0 ? "No NMEA data yet." : string.Join(Environment.NewLine, lines.ToArray()));
            }

            UpdateGpsAprsBeaconSendButtonStates();
            UpdateGpsMapArea();
            UpdateAprsViewLabels();
        }

        private void UpdateGpsMapArea()
        {
            UpdateGpsMapArea(false);
        }

        /// <summary>
        /// Loads the map in the background for the current beacon position. It shows the offline
        /// image when there is no network or position. It returns early while the provider list is
        /// open, or when nothing changed, unless forceReload is set.
        /// </summary>
        private void UpdateGpsMapArea(bool forceReload)
        {
            if (gpsMapPictureBox == null || gpsOfflinePictureBox == null)
            {
                return;
            }

            if (gpsMapProviderComboBox != null && gpsMapProviderComboBox.DroppedDown && !forceReload)
            {
                return;
            }

            if (!NetworkInterface.GetIsNetworkAvailable())
            {
                ShowGpsOfflineMap();
                return;
            }

            double latitude;
            double longitude;
            string gpsMapStatus;

            if (!TryGetAprsBeaconCoordinates(true, out latitude, out longitude, out gpsMapStatus))
            {
                ShowGpsOfflineMap();
                return;
            }

            // Latitude is clamped to ±85 so the Mercator projection stays finite.
            latitude = Math.Max(-85.0, Math.Min(85.0, latitude));
            longitude = Math.Max(-180.0, Math.Min(180.0, longitude));

            string provider = NormalizeGpsMapProvider(selectedGpsMapProvider);

            // A forced reload bypasses the change test, which otherwise blocks repeated requests
            // for the same place and provider.
            if (!forceReload && !ShouldReloadGpsMap(provider, latitude, longitude))
            {
                return;
            }

            // Without a host panel the map is 800×360. Otherwise it takes the panel size, but
            // never less than 320×220.
            int mapWidth = (gpsMapHostPanel == null ? 800 : Math.Max(320, gpsMapHostPanel.ClientSize.Width));
            int mapHeight = (gpsMapHostPanel == null ? 360 : Math.Max(220, gpsMapHostPanel.ClientSize.Height));

            string mapKey = BuildGpsMapKey(provider, latitude, longitude, mapWidth, mapHeight);

            // State is recorded before the download starts, so calls made while tiles are loading
            // see no change and do not queue duplicate work.
            gpsLastMapUrl = mapKey;
            gpsLastMapProvider = provider;
            gpsLastMapLatitudeValue = latitude;
            gpsLastMapLongitudeValue = longitude;

            ShowGpsOnlineMap();

            // Each request takes a new serial number. Only the newest one may put its image on
            // screen.
            int requestSerial = Interlocked.Increment(ref gpsMapRequestSerial);

            ThreadPool.QueueUserWorkItem(delegate (object state)
            {
                Image mapImage = null;

                try
                {
                    // Tile loading blocks on disk and HTTP, which is why it runs on a thread-pool
                    // worker and not the UI thread.
                    mapImage = BuildGpsStaticTileMap(provider, latitude, longitude, mapWidth, mapHeight);
                }
                catch
                {
                    if (mapImage != null)
                    {
                        mapImage.Dispose();
                        mapImage = null;
                    }
                }

                try
                {
                    // If the form is going away, the image is disposed here because nothing else
                    // will take ownership of it.
                    if (IsDisposed || Disposing)
                    {
                        if (mapImage != null)
                        {
                            mapImage.Dispose();
                        }

                        return;
                    }

                    // Control updates must happen on the UI thread, so the result is marshalled
                    // with BeginInvoke.
                    BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        // A newer request has started since this one, so this image is dropped and
                        // disposed instead of replacing a fresher map.
                        if (requestSerial != gpsMapRequestSerial)
                        {
                            if (mapImage != null)
                            {
                                mapImage.Dispose();
                            }

                            return;
                        }

                        // A failed build, where the tile map threw, falls back to the offline
                        // image.
                        if (mapImage == null)
                        {
                            ShowGpsOfflineMap();
                            return;
                        }

                        // Ownership of the bitmap passes to SetGpsMapImage here.
                        SetGpsMapImage(mapImage);
                        ShowGpsOnlineMap();
                    });
                }
                catch
                {
                    // BeginInvoke throws when the form has no window handle; the image is then
                    // disposed so it does not leak.
                    if (mapImage != null)
                    {
                        mapImage.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// The key joins provider, position to five decimals, size and zoom. For a provider P at
        /// 48.1, 11.5 and 800×360 it reads "P|48.10000|11.50000|800|360|15".
        /// </summary>
        private string BuildGpsMapKey(string provider, double latitude, double longitude, int width, int height)
        {
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0}|{1:0.00000}|{2:0.00000}|{3}|{4}|{5}",
                NormalizeGpsMapProvider(provider),
                latitude,
                longitude,
                width,
                height,
                15);
        }

        /// <summary>
        /// The decision rests on the stored provider and position, not on the size, so resizing
        /// alone does not trigger a reload. NaN stored coordinates force a reload.
        /// </summary>
        private bool ShouldReloadGpsMap(string provider, double latitude, double longitude)
        {
            if (string.IsNullOrWhiteSpace(gpsLastMapUrl))
            {
                return true;
            }

            if (!string.Equals(gpsLastMapProvider, provider, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (double.IsNaN(gpsLastMapLatitudeValue) || double.IsNaN(gpsLastMapLongitudeValue))
            {
                return true;
            }

            double latitudeDelta = Math.Abs(latitude - gpsLastMapLatitudeValue);
            double longitudeDelta = Math.Abs(longitude - gpsLastMapLongitudeValue);

            // 0.0001 degrees is about 11 m of latitude; smaller moves keep the current map.
            return latitudeDelta > 0.0001 || longitudeDelta > 0.0001;
        }

        /// <summary>
        /// Renders a width×height image centred on the position using 256-pixel Web Mercator tiles
        /// at zoom 15. Missing tiles leave the grey background, and the marker and caption are
        /// drawn on top.
        /// </summary>
        private Image BuildGpsStaticTileMap(string provider, double latitude, double longitude, int width, int height)
        {
            int zoom = 15;
            // At zoom 15 there are 32768 tiles per axis, so the whole world is 8,388,608 pixels
            // wide.
            int tilesPerAxis = 1 << zoom;

            double centerX = LongitudeToGpsMapPixelX(longitude, zoom, 256);
            double centerY = LatitudeToGpsMapPixelY(latitude, zoom, 256);

            double left = centerX - ((double)width / 2.0);
            double top = centerY - ((double)height / 2.0);

            // The tile range is inclusive and covers every tile that touches the view. At 0,0 with
            // width 800, left is 4,193,904 and the columns run from 16382 to 16385, four tiles.
            int firstTileX = (int)Math.Floor(left / 256.0);
            int firstTileY = (int)Math.Floor(top / 256.0);
            int lastTileX = (int)Math.Floor((left + (double)width) / 256.0);
            int lastTileY = (int)Math.Floor((top + (double)height) / 256.0);

            Bitmap bitmap = new Bitmap(width, height);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.FromArgb(238, 238, 238));

                for (int tileX = firstTileX; tileX <= lastTileX; tileX++)
                {
                    // Column indexes wrap around the antimeridian, so tile −1 loads as 32767; the
                    // column is still drawn at its unwrapped position.
                    int wrappedTileX = ((tileX % tilesPerAxis) + tilesPerAxis) % tilesPerAxis;

                    for (int tileY = firstTileY; tileY <= lastTileY; tileY++)
                    {
                        // Rows beyond the poles do not exist, so they are skipped.
                        if (tileY < 0 || tileY >= tilesPerAxis)
                        {
                            continue;
                        }

                        // The offset from the view's top-left corner can be negative. In the
                        // example above, column 16382 is drawn at x = 4,193,792 − 4,193,904 =
                        // −112.
                        int drawX = (int)Math.Round((tileX * 256) - left);
                        int drawY = (int)Math.Round((tileY * 256) - top);

                        // Each tile is disposed right after drawing, so at most one tile image is
                        // held at a time.
                        using (Image tile = LoadGpsMapTile(provider, zoom, wrappedTileX, tileY))
                        {
                            if (tile != null)
                            {
                                graphics.DrawImage(tile, drawX, drawY, 256, 256);
                            }
                        }
                    }
                }

                DrawGpsMapMarker(graphics, width / 2, height / 2);
                DrawGpsMapCaption(graphics, NormalizeGpsMapProvider(provider), latitude, longitude, zoom);
            }

            // The caller owns the returned bitmap and must dispose it.
            return bitmap;
        }

        /// <summary>
        /// A red dot with a white ring and an 18-pixel cross marks the position at the given
        /// centre.
        /// </summary>
        private void DrawGpsMapMarker(Graphics graphics, int centerX, int centerY)
        {
            using (Brush markerBrush = new SolidBrush(Color.FromArgb(220, 30, 30)))
            using (Pen markerPen = new Pen(Color.White, 3f))
            using (Pen crossPen = new Pen(Color.FromArgb(180, 0, 0), 2f))
            {
                graphics.FillEllipse(markerBrush, centerX - 8, centerY - 8, 16, 16);
                graphics.DrawEllipse(markerPen, centerX - 8, centerY - 8, 16, 16);
                graphics.DrawLine(crossPen, centerX - 18, centerY, centerX + 18, centerY);
                graphics.DrawLine(crossPen, centerX, centerY - 18, centerX, centerY + 18);
            }
        }

        /// <summary>
        /// The caption box is sized from the measured text and drawn at the top-left corner over a
        /// mostly opaque white background.
        /// </summary>
        private void DrawGpsMapCaption(Graphics graphics, string provider, double latitude, double longitude, int zoom)
        {
            string text = string.Format(
                CultureInfo.InvariantCulture,
                "{0}  z{1}  {2:0.000000}, {3:0.000000}",
                provider,
                zoom,
                latitude,
                longitude);

            using (Font font = new Font("Segoe UI", 8f, FontStyle.Regular))
            {
                SizeF size = graphics.MeasureString(text, font);
                RectangleF rect = new RectangleF(8f, 8f, size.Width + 12f, size.Height + 8f);

                using (Brush background = new SolidBrush(Color.FromArgb(230, Color.White)))
                using (Pen border = new Pen(Color.FromArgb(180, 180, 180)))
                using (Brush textBrush = new SolidBrush(Color.FromArgb(30, 30, 30)))
                {
                    graphics.FillRectangle(background, rect);
                    graphics.DrawRectangle(border, rect.X, rect.Y, rect.Width, rect.Height);
                    graphics.DrawString(text, font, textBrush, rect.X + 6f, rect.Y + 4f);
                }
            }
        }

        /// <summary>
        /// Returns a tile from the disk cache when it is younger than 30 days, otherwise downloads
        /// it and writes it to the cache. Any failure along the way returns null, so the tile is
        /// simply left undrawn.
        /// </summary>
        private Image LoadGpsMapTile(string provider, int zoom, int tileX, int tileY)
        {
            try
            {
                string normalizedProvider = NormalizeGpsMapProvider(provider);
                // The cache lives in the temp folder, split by provider and zoom, with files named
                // x_y.png.
                string cacheFolder = Path.Combine(
                    Path.GetTempPath(),
                    "WeltaTecGpsTiles",
                    normalizedProvider,
                    zoom.ToString(CultureInfo.InvariantCulture));

                Directory.CreateDirectory(cacheFolder);

                string cachePath = Path.Combine(
                    cacheFolder,
                    tileX.ToString(CultureInfo.InvariantCulture) + "_" + tileY.ToString(CultureInfo.InvariantCulture) + ".png");

                byte[] tileBytes = null;

                if (File.Exists(cachePath))
                {
                    DateTime lastWriteUtc = File.GetLastWriteTimeUtc(cachePath);
                    TimeSpan cacheAge = DateTime.UtcNow - lastWriteUtc;

                    // Age is measured from the file's last write time, so a re-downloaded tile
                    // starts a fresh 30 days.
                    if (cacheAge.TotalDays < 30.0)
                    {
                        tileBytes = File.ReadAllBytes(cachePath);
                    }
                }

                // An empty cached file counts as missing and is downloaded again.
                if (tileBytes == null || tileBytes.Length == 0)
                {
                    string tileUrl = BuildGpsMapTileUrl(normalizedProvider, zoom, tileX, tileY);
                    tileBytes = DownloadGpsMapTileBytes(tileUrl);

                    if (tileBytes != null && tileBytes.Length > 0)
                    {
                        // Only non-empty downloads are cached, so a failed download never poisons
                        // the cache.
                        File.WriteAllBytes(cachePath, tileBytes);
                    }
                }

                if (tileBytes == null || tileBytes.Length == 0)
                {
                    return null;
                }

                using (MemoryStream stream = new MemoryStream(tileBytes))
                using (Image loaded = Image.FromStream(stream))
                {
                    // The decoded image is copied to a new Bitmap because an Image created from a
                    // stream needs that stream to stay open; the copy survives disposal of both.
                    return new Bitmap(loaded);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Only the provider "Google" (compared case-insensitively) uses its template; every other
        /// provider goes to the OpenStreetMap tile server.
        /// </summary>
        private string BuildGpsMapTileUrl(string provider, int zoom, int tileX, int tileY)
        {
            if (string.Equals(provider, "Google", StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(
                    CultureInfo.InvariantCulture,
                    "https://mt0.google.com/vt/lyrs=m&x={0}&y={1}&z={2}",
                    tileX,
                    tileY,
                    zoom);
            }

            // This template orders its parts as zoom/x/y, unlike the query-string order above.
            return string.Format(
                CultureInfo.InvariantCulture,
                "https://tile.openstreetmap.org/{0}/{1}/{2}.png",
                zoom,
                tileX,
                tileY);
        }

        /// <summary>
        /// The client has a 5-second timeout and a User-Agent naming the app and its version for
        /// the tile servers.
        /// </summary>
        private static HttpClient CreateGpsMapHttpClient()
        {
            HttpClient client = new HttpClient();
            client.Timeout = TimeSpan.FromSeconds(5.0);
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WeltaTec/" + WeltaTecVersion.Number + " GPS map");
            return client;
        }

        /// <summary>
        /// Blocks on the async calls with GetResult; here it runs on the map worker thread. A
        /// non-success status, a timeout or any other exception gives null.
        /// </summary>
        private byte[] DownloadGpsMapTileBytes(string url)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                using (HttpResponseMessage response = gpsMapHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        return null;
                    }

                    // Headers-first completion means the body is read only after the status check
                    // passes.
                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Linear in longitude: −180 maps to 0, +180 to the full map width. At zoom 15, longitude 0
        /// gives 4,194,304.
        /// </summary>
        private double LongitudeToGpsMapPixelX(double longitude, int zoom, int tileSize)
        {
            double mapSize = (double)tileSize * (double)(1 << zoom);
            return ((longitude + 180.0) / 360.0) * mapSize;
        }

        private double LatitudeToGpsMapPixelY(double latitude, int zoom, int tileSize)
        {
            // ±85.05112878 is the latitude at which the Web Mercator world becomes square;
            // clamping keeps the tangent finite.
            double clampedLatitude = Math.Max(-85.05112878, Math.Min(85.05112878, latitude));
            double radians = clampedLatitude * Math.PI / 180.0;
            double mapSize = (double)tileSize * (double)(1 << zoom);
            double mercator = Math.Log(Math.Tan((Math.PI / 4.0) + (radians / 2.0)));

            // The Mercator value is scaled to 0 at the top and the map size at the bottom.
            // Latitude 0 gives a mercator value of 0, so y is half the map, 4,194,304 at zoom 15.
            return ((1.0 - (mercator / Math.PI)) / 2.0) * mapSize;
        }
    }
}
