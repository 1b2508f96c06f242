/*
 * Handles the APRS-IS side of the repeater: it parses server entries, checks and drains the TCP
 * link, reads and judges the login reply, sends the own-position beacon, and formats gated RF
 * packets as TNC2 lines. Received bytes go from DrainAprsIsIncomingLines into the shared
 * aprsIsIncomingBuffer, which is split into lines and checked for server errors; any read, write
 * or server error runs DisconnectAprsIs and then ScheduleAprsIsRetry. The retry time, the failover
 * counter and the log-throttle timestamps are fields shared by these methods, so DisconnectAprsIs,
 * ScheduleAprsIsRetry and ClearAprsIsRetry each reset a different subset of them. The rest is
 * static helpers for AX.25 paths, callsign rule lists, wildcard matching, duplicate keys and RF
 * airtime estimates.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Windows.Forms;
namespace PacketConsolePro
{
    public partial class RepeaterView : UserControl
    {
        private static bool TryParseAprsIsServerCandidate(string value, int defaultPort, out AprsIsServerCandidate candidate)
        {
            candidate = null;

            string text = value == null ? string.Empty : value.Trim();
            if (text.Length == 0)
                return false;

            if (text.StartsWith("tcp://", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(6);

            if (text.StartsWith("aprs://", StringComparison.OrdinalIgnoreCase))
                text = text.Substring(7);

            int slashIndex = text.IndexOf('/');
            if (slashIndex >= 0)
                text = text.Substring(0, slashIndex);

            string hostText = text.Trim();
            int port = defaultPort;

            if (hostText.StartsWith("[", StringComparison.Ordinal))
            {
                int closeBracketIndex = hostText.IndexOf(']');
                // Covers both a missing ']' (index -1) and empty brackets "[]" (index 1).
                if (closeBracketIndex <= 1)
                    return false;

                string ipv6Host = hostText.Substring(1, closeBracketIndex - 1).Trim();
                string portText = hostText.Substring(closeBracketIndex + 1).Trim();
                // Anything after ']' must be empty or ":port". For example, "[x]abc" is rejected
                // instead of being silently ignored.
                if (portText.StartsWith(":", StringComparison.Ordinal))
                {
                    int parsedPort;
                    // Port range is 1 to 65535; zero, negative, non-numeric or overflowing text
                    // all fail here.
                    if (!int.TryParse(portText.Substring(1), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort) ||
                        parsedPort <= 0 ||
                        parsedPort > 65535)
                    {
                        return false;
                    }

                    port = parsedPort;
                }
                else if (portText.Length > 0)
                {
                    return false;
                }

                hostText = ipv6Host;
            }
            else
            {
                // Counts colons so that only a single colon is read as a port separator; two or
                // more mean an unbracketed IPv6 literal.
                int colonCount = 0;
                for (int index = 0; index < hostText.Length; index++)
                {
                    if (hostText[index] == ':')
                        colonCount++;
                }

                int colonIndex = hostText.LastIndexOf(':');
                // colonIndex > 0 requires some host text before the colon; a leading colon skips
                // port parsing and leaves the text for the host-name check.
                if (colonCount == 1 && colonIndex > 0)
                {
                    int parsedPort;
                    string portText = hostText.Substring(colonIndex + 1).Trim();
                    string host = hostText.Substring(0, colonIndex).Trim();
                    if (!int.TryParse(portText, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedPort) ||
                        parsedPort <= 0 ||
                        parsedPort > 65535)
                    {
                        return false;
                    }

                    port = parsedPort;
                    hostText = host;
                }
            }

            if (!IsValidAprsIsHostName(hostText))
                return false;

            candidate = new AprsIsServerCandidate(hostText, port);
            return true;
        }

        /// <summary>
        /// Allows letters, digits, '-', '.' and ':' (the colon keeps IPv6 literals valid), up to
        /// 253 characters. Whitespace-only input is rejected.
        /// </summary>
        private static bool IsValidAprsIsHostName(string host)
        {
            if (string.IsNullOrWhiteSpace(host))
                return false;

            if (host.Length > 253)
                return false;

            for (int index = 0; index < host.Length; index++)
            {
                char current = host[index];
                if (char.IsLetterOrDigit(current) || current == '-' || current == '.' || current == ':')
                    continue;

                return false;
            }

            return true;
        }

        /// <summary>
        /// Checks liveness without blocking. Both the client and the writer must exist, the socket
        /// must report Connected, and a zero-timeout poll must not show a closed peer. Any
        /// exception from an already-disposed socket counts as dead.
        /// </summary>
        private bool IsAprsIsConnectionAlive()
        {
            if (aprsIsClient == null || aprsIsWriter == null)
                return false;

            try
            {
                Socket socket = aprsIsClient.Client;
                if (socket == null)
                    return false;

                if (!aprsIsClient.Connected)
                    return false;

                // With SelectRead, Poll is true when data is waiting or when the peer has closed;
                // readable with zero bytes available therefore means the connection was closed by
                // the server.
                bool readReady = socket.Poll(0, SelectMode.SelectRead);
                if (readReady && socket.Available == 0)
                    return false;

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Reads at most 4096 bytes that are already waiting, so the Read never blocks. It returns
        /// true while the connection is still usable. A zero-byte read or an exception disconnects
        /// and schedules a retry, and the method then returns false.
        /// </summary>
        private bool DrainAprsIsIncomingLines()
        {
            if (aprsIsClient == null || aprsIsWriter == null)
                return false;

            try
            {
                Socket socket = aprsIsClient.Client;
                if (socket == null || !socket.Connected)
                    return false;

                int available = socket.Available;
                if (available <= 0)
                    return true;

                // Caps one pass at 4096 bytes; any remainder is picked up on the next call.
                int readCount = Math.Min(available, 4096);
                byte[] buffer = new byte[readCount];
                NetworkStream stream = aprsIsClient.GetStream();
                int read = stream.Read(buffer, 0, readCount);
                if (read <= 0)
                {
                    DisconnectAprsIs();
                    ScheduleAprsIsRetry("server closed connection");
                    return false;
                }

                // Bytes are decoded as ASCII, so non-ASCII bytes do not keep their original
                // characters.
                aprsIsIncomingBuffer.Append(Encoding.ASCII.GetString(buffer, 0, read));
                ProcessAprsIsIncomingBuffer();
                // The processed lines can disconnect via HandleAprsIsIncomingLine, which nulls
                // aprsIsClient; checking it here reports that to the caller.
                return aprsIsClient != null;
            }
            catch (Exception ex)
            {
                IncrementAprsIsError("APRS-IS", string.Empty, "read failed: " + ex.Message);
                DisconnectAprsIs();
                ScheduleAprsIsRetry("read failed");
                return false;
            }
        }

        /// <summary>
        /// Splits the shared buffer into complete lines and hands each to HandleAprsIsIncomingLine.
        /// A trailing partial line stays in the buffer until more bytes arrive.
        /// </summary>
        private void ProcessAprsIsIncomingBuffer()
        {
            while (aprsIsIncomingBuffer.Length > 0)
            {
                int lineEndIndex = FindAprsIsLineEnd(aprsIsIncomingBuffer);
                if (lineEndIndex < 0)
                {
                    // Without a line end, only the last MaxTnc2LineLength characters are kept, so
                    // a server that never sends CR/LF cannot grow the buffer without limit.
                    if (aprsIsIncomingBuffer.Length > MaxTnc2LineLength)
                        aprsIsIncomingBuffer.Remove(0, aprsIsIncomingBuffer.Length - MaxTnc2LineLength);

                    return;
                }

                string line = aprsIsIncomingBuffer.ToString(0, lineEndIndex).Trim();
                int removeCount = lineEndIndex + 1;
                // Consumes the whole run of CR/LF characters. For example, "abc\r\n\r\nxyz" yields
                // the line "abc", removes 7 characters and leaves "xyz" buffered.
                while (removeCount < aprsIsIncomingBuffer.Length &&
                    (aprsIsIncomingBuffer[removeCount] == '\r' || aprsIsIncomingBuffer[removeCount] == '\n'))
                {
                    removeCount++;
                }

                aprsIsIncomingBuffer.Remove(0, removeCount);
                HandleAprsIsIncomingLine(line);
                // A handled line may have disconnected and cleared the buffer, so the loop stops
                // instead of reading a reset buffer.
                if (aprsIsClient == null)
                    return;
            }
        }

        /// <summary>
        /// Any line containing unverified, invalid, error, disconnect or shutdown, in any letter
        /// case and even inside a '#' comment, drops the connection and schedules a retry. Other
        /// '#' lines are logged with throttling, and all remaining lines are ignored.
        /// </summary>
        private void HandleAprsIsIncomingLine(string line)
        {
            if (string.IsNullOrWhiteSpace(line))
                return;

            string lower = line.ToLowerInvariant();
            bool isErrorLine =
                lower.IndexOf("unverified", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("invalid", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("error", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("disconnect", StringComparison.Ordinal) >= 0 ||
                lower.IndexOf("shutdown", StringComparison.Ordinal) >= 0;

            if (isErrorLine)
            {
                // The line is cut to 100 characters before it goes to the error counter and log.
                string shortLine = line.Length > 100 ? line.Substring(0, 100) : line;
                IncrementAprsIsError("APRS-IS", string.Empty, shortLine);
                DisconnectAprsIs();
                ScheduleAprsIsRetry("server message");
                return;
            }

            if (line.StartsWith("#", StringComparison.Ordinal))
            {
                LogAprsIsServerMessage(line);
            }
        }

        /// <summary>
        /// Logs at most one server comment per AprsIsServerMessageLogThrottleMinutes. Because
        /// DisconnectAprsIs and ScheduleAprsIsRetry reset the timestamp to MinValue, the first
        /// comment after a reconnect is always logged.
        /// </summary>
        private void LogAprsIsServerMessage(string line)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastAprsIsServerMessageLogUtc).TotalMinutes < AprsIsServerMessageLogThrottleMinutes)
                return;

            lastAprsIsServerMessageLogUtc = now;
            string shortLine = line.Length > 80 ? line.Substring(0, 80) : line;
            AddRepeaterLog("IS MSG", "APRS-IS", string.Empty, shortLine);
        }

        /// <summary>
        /// Returns the index of the first CR or LF, or -1 when the builder is null or has no line
        /// end yet.
        /// </summary>
        private static int FindAprsIsLineEnd(StringBuilder builder)
        {
            if (builder == null)
                return -1;

            for (int index = 0; index < builder.Length; index++)
            {
                if (builder[index] == '\r' || builder[index] == '\n')
                    return index;
            }

            return -1;
        }

        /// <summary>
        /// Status text for the UI. OFF when upload is unchecked, "WAIT Ns" while a retry delay
        /// runs, READY when not connected, and OK when connected. For example, 12.3 s left is
        /// rounded up by Ceiling to "WAIT 13s".
        /// </summary>
        private string GetAprsIsRuntimeStateText()
        {
            if (aprsIsUploadCheckBox == null || !aprsIsUploadCheckBox.Checked)
                return "OFF";

            if (DateTime.UtcNow < aprsIsRetryAfterUtc)
            {
                int remainingSeconds = Math.Max(0, (int)Math.Ceiling((aprsIsRetryAfterUtc - DateTime.UtcNow).TotalSeconds));
                return "WAIT " + remainingSeconds.ToString(CultureInfo.InvariantCulture) + "s";
            }

            if (!IsAprsIsConnectionAlive())
                return "READY";

            return "OK";
        }

        /// <summary>
        /// Logs "connection alive" at most once per AprsIsStatusLogThrottleMinutes; the MinValue
        /// reset on disconnect makes the next successful check log at once.
        /// </summary>
        private void LogAprsIsConnectedStatus()
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastAprsIsStatusLogUtc).TotalMinutes < AprsIsStatusLogThrottleMinutes)
                return;

            lastAprsIsStatusLogUtc = now;
            AddRepeaterLog("IS OK", "APRS-IS", string.Empty, "connection alive");
        }

        /// <summary>
        /// Reads lines until one contains "logresp", and returns that line or else the last line
        /// read. The 5-second deadline is checked only between ReadLine calls. It returns an empty
        /// string for a null reader or on any read exception.
        /// </summary>
        private static string ReadAprsIsLoginResponse(StreamReader reader)
        {
            if (reader == null)
                return string.Empty;

            try
            {
                string lastLine = string.Empty;
                DateTime deadline = DateTime.UtcNow.AddSeconds(5);
                while (DateTime.UtcNow < deadline)
                {
                    string line = reader.ReadLine();
                    if (line == null)
                        break;

                    lastLine = line.Trim();

                    if (lastLine.IndexOf("logresp", StringComparison.OrdinalIgnoreCase) >= 0)
                        return lastLine;
                }

                return lastLine;
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// "unverified" contains "verified", so the extra check is what rejects an unverified
        /// login. For example, "# logresp CALL verified, server X" is accepted, while the same line
        /// with "unverified" is not.
        /// </summary>
        private static bool IsAprsIsLoginAccepted(string loginResponse)
        {
            if (string.IsNullOrWhiteSpace(loginResponse))
                return false;

            string lower = loginResponse.ToLowerInvariant();
            return lower.IndexOf("logresp", StringComparison.Ordinal) >= 0 &&
                   lower.IndexOf("verified", StringComparison.Ordinal) >= 0 &&
                   lower.IndexOf("unverified", StringComparison.Ordinal) < 0;
        }

        /// <summary>
        /// Produces a log text of at most 80 characters, with a fixed message when no response line
        /// arrived.
        /// </summary>
        private static string BuildAprsIsLoginRejectMessage(string loginResponse)
        {
            if (string.IsNullOrWhiteSpace(loginResponse))
                return "login response missing";

            string shortMessage = loginResponse.Trim();
            if (shortMessage.Length <= 80)
                return shortMessage;

            return shortMessage.Substring(0, 80);
        }

        /// <summary>
        /// Sets the earliest reconnect time and clears the partial-line buffer. It also resets all
        /// three log throttles so that the messages about the next attempt are not suppressed. The
        /// delay is logged in whole seconds, for example "2 s".
        /// </summary>
        private void ScheduleAprsIsRetry(string reason)
        {
            TimeSpan delay = GetAprsIsRetryDelay();
            aprsIsRetryAfterUtc = DateTime.UtcNow.Add(delay);
            lastAprsIsDisconnectedLogUtc = DateTime.MinValue;
            lastAprsIsStatusLogUtc = DateTime.MinValue;
            lastAprsIsServerMessageLogUtc = DateTime.MinValue;
            aprsIsIncomingBuffer.Length = 0;
            UpdateRuntimeStatusText();
            AddRepeaterLog("IS WAIT", "APRS-IS", delay.TotalSeconds.ToString("0", CultureInfo.InvariantCulture) + " s", string.IsNullOrWhiteSpace(reason) ? "retry delayed" : "retry delayed: " + reason);
        }

        /// <summary>
        /// Gives fast failover across several configured servers. With 3 candidates, the first two
        /// failures return 2 seconds each and increment the counter. The third returns
        /// AprsIsReconnectDelay and resets the counter, so the cycle starts again.
        /// </summary>
        private TimeSpan GetAprsIsRetryDelay()
        {
            RepeaterSettings settings = GetCurrentSettings();
            int serverCount = GetAprsIsServerCandidates(settings.AprsIsServer, settings.AprsIsPort).Count;
            if (serverCount > 1 && aprsIsImmediateServerFailoverAttempts < (serverCount - 1))
            {
                aprsIsImmediateServerFailoverAttempts++;
                return TimeSpan.FromSeconds(2);
            }

            aprsIsImmediateServerFailoverAttempts = 0;
            return AprsIsReconnectDelay;
        }

        /// <summary>
        /// Called when waiting should end; resetting the failover counter means the next failure
        /// starts a new fast-failover round.
        /// </summary>
        private void ClearAprsIsRetry()
        {
            aprsIsRetryAfterUtc = DateTime.MinValue;
            aprsIsImmediateServerFailoverAttempts = 0;
            lastAprsIsDisconnectedLogUtc = DateTime.MinValue;
            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Limits the "not connected" log to once per AprsIsDisconnectedLogThrottleSeconds,
        /// whatever the source callsign of each packet.
        /// </summary>
        private void LogAprsIsDisconnected(string sourceCallsign, string path)
        {
            DateTime now = DateTime.UtcNow;
            if ((now - lastAprsIsDisconnectedLogUtc).TotalSeconds < AprsIsDisconnectedLogThrottleSeconds)
                return;

            lastAprsIsDisconnectedLogUtc = now;
            AddRepeaterLog("IS WAIT", sourceCallsign, path, "APRS-IS not connected");
        }

        /// <summary>
        /// Disposes reader, writer and client in that order, ignoring dispose errors, and nulls
        /// each field. The other methods use those nulls to detect a dropped link. The retry time
        /// is left unchanged; callers follow with ScheduleAprsIsRetry.
        /// </summary>
        private void DisconnectAprsIs()
        {
            if (aprsIsReader != null)
            {
                try
                {
                    aprsIsReader.Dispose();
                }
                catch
                {
                }

                aprsIsReader = null;
            }

            if (aprsIsWriter != null)
            {
                try
                {
                    aprsIsWriter.Dispose();
                }
                catch
                {
                }

                aprsIsWriter = null;
            }

            if (aprsIsClient != null)
            {
                try
                {
                    aprsIsClient.Close();
                }
                catch
                {
                }

                aprsIsClient = null;
            }

            lastAprsIsStatusLogUtc = DateTime.MinValue;
            lastAprsIsServerMessageLogUtc = DateTime.MinValue;
            aprsIsIncomingBuffer.Length = 0;

            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Uses the same parse and range rules as the beacon path, so a true result means the
        /// beacon will not be skipped for its coordinates.
        /// </summary>
        private bool HasValidOwnPositionCoordinates()
        {
            RepeaterSettings settings = GetCurrentSettings();
            double latitude;
            double longitude;
            if (!TryParseCoordinate(settings.Latitude, out latitude) || !TryParseCoordinate(settings.Longitude, out longitude))
                return false;

            return latitude >= -90 && latitude <= 90 && longitude >= -180 && longitude <= 180;
        }

        /// <summary>
        /// Sends one position line when the repeater is enabled, upload is on and the link is
        /// alive. Unless force is set, it also waits for AprsIsPositionBeaconInterval since the
        /// last send, where MinValue means never sent. A write failure disconnects and schedules a
        /// retry. It returns true only when the line was written and flushed.
        /// </summary>
        private bool TrySendAprsIsOwnPositionBeacon(bool force)
        {
            if (!IsRepeaterEnabled || aprsIsUploadCheckBox == null || !aprsIsUploadCheckBox.Checked)
                return false;

            if (aprsIsWriter == null || !IsAprsIsConnectionAlive())
                return false;

            DateTime now = DateTime.UtcNow;
            if (!force && lastAprsIsPositionBeaconUtc != DateTime.MinValue && now - lastAprsIsPositionBeaconUtc < AprsIsPositionBeaconInterval)
                return false;

            RepeaterSettings settings = GetCurrentSettings();
            double latitude;
            double longitude;
            if (!TryParseCoordinate(settings.Latitude, out latitude) || !TryParseCoordinate(settings.Longitude, out longitude))
                return false;

            if (latitude < -90 || latitude > 90 || longitude < -180 || longitude > 180)
                return false;

            string sourceCallsignWithSsid = BuildOwnCallsignWithSsid();
            if (string.IsNullOrWhiteSpace(sourceCallsignWithSsid))
                return false;

            // The result has the form "CALL-SSID>APREAL:!DDMM.mmN/DDDMM.mmE#comment".
            string line = sourceCallsignWithSsid + ">APREAL:" + BuildAprsPositionInformation(latitude, longitude);
            try
            {
                aprsIsWriter.WriteLine(line);
                aprsIsWriter.Flush();
                // The timestamp is updated only after a successful flush, so a failed send is
                // retried on the next call without waiting a full interval.
                lastAprsIsPositionBeaconUtc = now;
                AddRepeaterLog("IS POS", sourceCallsignWithSsid, string.Empty, "own position sent to APRS-IS");
                return true;
            }
            catch (Exception ex)
            {
                IncrementAprsIsError(sourceCallsignWithSsid, string.Empty, "position beacon failed: " + ex.Message);
                DisconnectAprsIs();
                ScheduleAprsIsRetry("position beacon failed");
                return false;
            }
        }

        /// <summary>
        /// Uncompressed APRS position without timestamp ('!'), with '/' between latitude and
        /// longitude as the symbol table and '#' as the symbol code, followed by
        /// AprsIsOwnPositionComment.
        /// </summary>
        private static string BuildAprsPositionInformation(double latitude, double longitude)
        {
            return "!" + FormatAprsCoordinate(latitude, true) + "/" + FormatAprsCoordinate(longitude, false) + "#" + AprsIsOwnPositionComment;
        }

        /// <summary>
        /// Converts decimal degrees to APRS degrees-and-minutes text. For example, 48.5 gives
        /// "4830.00N" and -122.25 gives "12215.00W". Latitude degrees are padded to two digits and
        /// longitude degrees to three.
        /// </summary>
        private static string FormatAprsCoordinate(double value, bool latitude)
        {
            double absoluteValue = Math.Abs(value);
            int degrees = (int)Math.Floor(absoluteValue);
            double minutes = (absoluteValue - degrees) * 60.0;

            // Minutes that would round to "60.00" are carried into the degrees. For example,
            // 10.99995 gives minutes of about 59.997, which becomes 11 degrees and 00.00 minutes.
            if (minutes >= 59.995)
            {
                degrees++;
                minutes = 0;
            }

            string format = latitude ? "00" : "000";
            char hemisphere;
            if (latitude)
                hemisphere = value >= 0 ? 'N' : 'S';
            else
                hemisphere = value >= 0 ? 'E' : 'W';

            return degrees.ToString(format, CultureInfo.InvariantCulture) +
                   minutes.ToString("00.00", CultureInfo.InvariantCulture) +
                   hemisphere;
        }

        /// <summary>
        /// Builds "SRC&gt;DST[,path],qAO,GATEWAY:info" for upload. It returns an empty string when
        /// source, destination or own callsign is blank, or when the path fails
        /// TryNormalizeAx25Path. For example, path " wide1-1* " becomes
        /// "SRC&gt;DST,WIDE1-1*,qAO,GW:info".
        /// </summary>
        private string BuildAprsIsTnc2Line(string sourceCallsign, string destinationCallsign, string path, string informationText)
        {
            string src = NormalizeCallsignLikeText(sourceCallsign);
            string dst = NormalizeCallsignLikeText(destinationCallsign);
            string info = SanitizeInformationText(informationText);
            string gateway = BuildOwnCallsignWithSsid();

            if (string.IsNullOrWhiteSpace(src) || string.IsNullOrWhiteSpace(dst) || string.IsNullOrWhiteSpace(gateway))
                return string.Empty;

            string normalizedPath;
            string pathError;
            if (!TryNormalizeAx25Path(path, out normalizedPath, out pathError))
                return string.Empty;

            if (normalizedPath.Length > 0)
                return src + ">" + dst + "," + normalizedPath + ",qAO," + gateway + ":" + info;

            return src + ">" + dst + ",qAO," + gateway + ":" + info;
        }

        /// <summary>
        /// SSID 0 is left off, so the value 0 gives "CALL" and 7 gives "CALL-7"; an empty callsign
        /// returns an empty string whatever the SSID.
        /// </summary>
        private string BuildOwnCallsignWithSsid()
        {
            string callsign = NormalizeCallsignLikeText(callsignTextBox.Text);
            int ssid = (int)ssidNumericUpDown.Value;
            if (string.IsNullOrWhiteSpace(callsign))
                return string.Empty;

            if (ssid <= 0)
                return callsign;

            return callsign + "-" + ssid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// The key is built only from source, destination and sanitized information text, so the
        /// same packet heard over different digipeater paths maps to one key.
        /// </summary>
        private static string BuildDuplicateKey(string sourceCallsign, string destinationCallsign, string path, string informationText)
        {
            return NormalizeCallsignLikeText(sourceCallsign) + ">" +
                   NormalizeCallsignLikeText(destinationCallsign) + ":" +
                   SanitizeInformationText(informationText);
        }

        /// <summary>
        /// Blocks gating when any path element, after StripUsedMarker and upper-casing, is RFONLY,
        /// NOGATE, TCPIP or TCPXX, or starts with QA. An empty path is allowed.
        /// </summary>
        private static bool IsAprsIsUploadAllowedByPath(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return true;

            string[] items = path.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < items.Length; index++)
            {
                string current = StripUsedMarker(items[index].Trim()).ToUpperInvariant();
                if (current.Length == 0)
                    continue;

                if (string.Equals(current, "RFONLY", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(current, "NOGATE", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(current, "TCPIP", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(current, "TCPXX", StringComparison.OrdinalIgnoreCase) ||
                    current.StartsWith("QA", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Validates and canonicalizes a comma-separated digipeater path. For example, " wide1-1* ,
        /// wide2-1" becomes "WIDE1-1*,WIDE2-1". Blank input succeeds with an empty path. On
        /// failure, errorMessage names the first problem and normalizedPath stays empty.
        /// </summary>
        private static bool TryNormalizeAx25Path(string path, out string normalizedPath, out string errorMessage)
        {
            normalizedPath = string.Empty;
            errorMessage = string.Empty;

            if (string.IsNullOrWhiteSpace(path))
                return true;

            // '>' and ':' separate the header fields of a TNC2 line, so allowing them in the path
            // would corrupt the line built from it.
            if (path.IndexOf('>') >= 0 || path.IndexOf(':') >= 0)
            {
                errorMessage = "invalid path character";
                return false;
            }

            // Split keeps empty entries on purpose, so "A,,B" or a trailing comma is reported as
            // an empty element.
            string[] items = path.Split(',');
            if (items.Length > MaxAx25PathElements)
            {
                errorMessage = "too many path elements";
                return false;
            }

            List<string> normalizedItems = new List<string>();
            for (int index = 0; index < items.Length; index++)
            {
                string item = items[index] == null ? string.Empty : items[index].Trim();
                if (item.Length == 0)
                {
                    errorMessage = "empty path element";
                    return false;
                }

                int starIndex = item.IndexOf('*');
                bool usedMarker = item.EndsWith("*", StringComparison.Ordinal);
                if (starIndex >= 0)
                {
                    // A '*' is accepted only as the final character. For example, "WIDE*1" and
                    // "WI*DE*" are rejected.
                    if (!usedMarker || starIndex != item.Length - 1)
                    {
                        errorMessage = "invalid used path marker";
                        return false;
                    }
                }

                string core = StripUsedMarker(item);
                core = NormalizeCallsignLikeText(core);
                if (!IsValidAx25Address(core))
                {
                    errorMessage = "invalid path element";
                    return false;
                }

                // The element is validated without its marker, and a trailing '*' is then appended
                // again when one was present.
                normalizedItems.Add(usedMarker ? core + "*" : core);
            }

            normalizedPath = string.Join(",", normalizedItems.ToArray());
            return true;
        }

        /// <summary>
        /// NUL characters are dropped and every other control character, including CR, LF and tab,
        /// becomes a space. The result therefore cannot break a TNC2 line. For example, "a\0b\r\nc"
        /// becomes "ab  c".
        /// </summary>
        private static string SanitizeInformationText(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;

            StringBuilder builder = new StringBuilder(value.Length);
            for (int index = 0; index < value.Length; index++)
            {
                char current = value[index];
                if (current == '\0')
                {
                    continue;
                }
                else if (current == '\r' || current == '\n' || current == '\t')
                {
                    builder.Append(' ');
                }
                else if (char.IsControl(current))
                {
                    builder.Append(' ');
                }
                else
                {
                    builder.Append(current);
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Removes duplicate-cache entries older than the configured number of seconds. The
        /// comparison is strict, so with 30 s an entry aged 30.0 s stays and one aged 30.5 s goes.
        /// </summary>
        private void PruneDuplicateCache(DateTime now)
        {
            int durationSeconds = (int)duplicateCacheNumericUpDown.Value;
            // Keys are gathered first because a Dictionary cannot be modified while it is being
            // enumerated.
            List<string> expiredKeys = new List<string>();

            foreach (KeyValuePair<string, DateTime> item in duplicateCache)
            {
                if ((now - item.Value).TotalSeconds > durationSeconds)
                    expiredKeys.Add(item.Key);
            }

            foreach (string key in expiredKeys)
            {
                duplicateCache.Remove(key);
            }
        }

        private bool HasAnyWideRuleEnabled()
        {
            return wideOneCheckBox.Checked || wideTwoOneCheckBox.Checked || wideTwoTwoCheckBox.Checked;
        }

        /// <summary>
        /// A non-blank alias counts as a repeat rule even when all WIDE options are off.
        /// </summary>
        private bool HasAnyRfRepeatRuleEnabled()
        {
            return HasAnyWideRuleEnabled() || !string.IsNullOrWhiteSpace(NormalizeCallsignLikeText(aliasTextBox.Text));
        }

        /// <summary>
        /// True when the source or any path element equals the own callsign including SSID. The
        /// base callsign alone matches only when the SSID is 0, because that is how
        /// BuildOwnCallsignWithSsid forms it.
        /// </summary>
        private bool IsFrameAlreadyHandledByThisRepeater(string sourceCallsign, string path)
        {
            string own = BuildOwnCallsignWithSsid();
            if (string.IsNullOrWhiteSpace(own))
                return false;

            if (string.Equals(NormalizeCallsignLikeText(sourceCallsign), own, StringComparison.OrdinalIgnoreCase))
                return true;

            return PathContainsCallsign(path, own);
        }

        /// <summary>
        /// Each path item is compared case-insensitively after StripUsedMarker, the same call
        /// TryNormalizeAx25Path uses before it re-adds a trailing '*'.
        /// </summary>
        private static bool PathContainsCallsign(string path, string callsign)
        {
            string key = NormalizeCallsignLikeText(callsign);
            if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(key))
                return false;

            string[] items = path.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < items.Length; index++)
            {
                string item = StripUsedMarker(items[index].Trim());
                if (string.Equals(item, key, StringComparison.OrdinalIgnoreCase))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Counts source, '&gt;', destination, ':' and the sanitized information text, plus a comma
        /// and the trimmed path when present. No q construct or gateway is included. For example,
        /// 6+1+4+1+10 = 22, and a 7-character path adds 8 for 30.
        /// </summary>
        private static int BuildTnc2LineLength(string sourceCallsign, string destinationCallsign, string path, string informationText)
        {
            string source = NormalizeCallsignLikeText(sourceCallsign);
            string destination = NormalizeCallsignLikeText(destinationCallsign);
            string normalizedPath = path == null ? string.Empty : path.Trim();
            string info = SanitizeInformationText(informationText);

            int length = source.Length + 1 + destination.Length + 1 + info.Length;
            if (normalizedPath.Length > 0)
                length += 1 + normalizedPath.Length;

            return length;
        }

        /// <summary>
        /// Rough airtime at 1200 bit/s, with 36 bytes added for AX.25 framing and a 1.15 margin.
        /// For example, a 40-character line gives 76 bytes; 76*8*1.15*1000/1200 is about 582.67,
        /// rounded up to 583 ms, plus a 300 ms txDelay makes 883. A negative txDelayMs counts as
        /// zero.
        /// </summary>
        private static int EstimateRfTransmitDurationMs(string sourceCallsign, string destinationCallsign, string path, string informationText, int txDelayMs)
        {
            int lineLength = BuildTnc2LineLength(
                sourceCallsign,
                destinationCallsign,
                path,
                informationText);

            const double radioBitRate = 1200.0;
            const int bitsPerByte = 8;
            const int ax25FramingBytes = 36;
            const double safetyMultiplier = 1.15;

            double airBytes = Math.Max(0, lineLength) + ax25FramingBytes;
            double airMs = airBytes * bitsPerByte * safetyMultiplier * 1000.0 / radioBitRate;
            return Math.Max(0, txDelayMs) + (int)Math.Ceiling(airMs);
        }

        /// <summary>
        /// Accepts 1 to 6 letters or digits, optionally followed by '-' and a one- or two-digit
        /// SSID from 0 to 15. For example, "WIDE2-2" passes, while "ABCDEFG", "CALL-16" and "-1"
        /// fail.
        /// </summary>
        private static bool IsValidAx25Address(string value)
        {
            string candidate = StripUsedMarker(NormalizeCallsignLikeText(value));
            if (string.IsNullOrWhiteSpace(candidate))
                return false;

            string callPart = candidate;
            string ssidText = string.Empty;
            // Only the first hyphen splits the SSID, so "A-1-2" leaves "1-2", which fails the
            // length check.
            int ssidMarkerIndex = candidate.IndexOf('-');
            if (ssidMarkerIndex >= 0)
            {
                callPart = candidate.Substring(0, ssidMarkerIndex);
                ssidText = candidate.Substring(ssidMarkerIndex + 1);
                if (ssidText.Length == 0 || ssidText.Length > 2)
                    return false;

                int ssid;
                if (!int.TryParse(ssidText, NumberStyles.Integer, CultureInfo.InvariantCulture, out ssid))
                    return false;

                if (ssid < 0 || ssid > 15)
                    return false;
            }

            if (callPart.Length < 1 || callPart.Length > 6)
                return false;

            for (int index = 0; index < callPart.Length; index++)
            {
                char current = callPart[index];
                if (!char.IsLetterOrDigit(current))
                    return false;
            }

            return true;
        }

        /// <summary>
        /// Drops expired packets from the front of the queue only. It stops at the first entry
        /// younger than MaxAprsIsQueuedAge, or at a null entry, so it relies on packets being
        /// queued in creation order. The status text is refreshed only when something was removed.
        /// </summary>
        private void PruneExpiredAprsIsUploadQueue()
        {
            DateTime now = DateTime.UtcNow;
            bool changed = false;

            while (aprsIsUploadQueue.Count > 0)
            {
                PendingAprsIsUpload oldest = aprsIsUploadQueue.Peek();
                if (oldest == null || now - oldest.CreatedUtc <= MaxAprsIsQueuedAge)
                    break;

                aprsIsUploadQueue.Dequeue();
                changed = true;
                AddRepeaterLogThrottled("IS DROP", oldest.Source, oldest.Path, "queued packet expired");
            }

            if (changed)
                UpdateRuntimeStatusText();
        }

        /// <summary>
        /// An alias matches when it equals the own callsign with or without the SSID. For example,
        /// both "CALL" and "CALL-3" match when the SSID is 3.
        /// </summary>
        private bool IsAliasSameAsOwnCallsign(string alias)
        {
            string normalizedAlias = NormalizeCallsignLikeText(alias);
            if (string.IsNullOrWhiteSpace(normalizedAlias))
                return false;

            string ownCallsignWithSsid = BuildOwnCallsignWithSsid();
            string ownCallsignBase = NormalizeCallsignLikeText(callsignTextBox.Text);
            return string.Equals(normalizedAlias, ownCallsignWithSsid, StringComparison.OrdinalIgnoreCase) ||
                   string.Equals(normalizedAlias, ownCallsignBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Compares only the base part, so "NOCALL-5" also counts as a placeholder.
        /// </summary>
        private static bool IsPlaceholderCallsign(string callsign)
        {
            return string.Equals(GetBaseCallsign(callsign), "NOCALL", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Uses the same separators as ParseCallsignList and reports the first invalid normalized
        /// rule, so a message can name the bad entry. Empty input is valid.
        /// </summary>
        private static bool TryValidateCallsignRuleList(string value, out string invalidRule)
        {
            invalidRule = string.Empty;

            if (string.IsNullOrWhiteSpace(value))
                return true;

            string[] items = value.Split(new char[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < items.Length; index++)
            {
                string pattern = NormalizeCallsignLikeText(items[index]);
                if (string.IsNullOrWhiteSpace(pattern))
                    continue;

                if (!IsValidCallsignRule(pattern))
                {
                    invalidRule = pattern;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Rules are 1 to 24 characters of letters, digits, '*', '?' and at most one '-', with at
        /// least one letter or digit. Wildcard rules are accepted without further checks, so "NO*"
        /// passes. Plain rules must also be valid AX.25 addresses, so "***" and "CALL-99" fail.
        /// </summary>
        private static bool IsValidCallsignRule(string value)
        {
            string rule = NormalizeCallsignLikeText(value);
            if (rule.Length < 1 || rule.Length > 24)
                return false;

            bool hasCallsignCharacter = false;
            int hyphenCount = 0;
            for (int index = 0; index < rule.Length; index++)
            {
                char current = rule[index];
                if (char.IsLetterOrDigit(current))
                {
                    hasCallsignCharacter = true;
                    continue;
                }

                if (current == '-')
                {
                    hyphenCount++;
                    if (hyphenCount > 1)
                        return false;

                    continue;
                }

                if (current == '*' || current == '?')
                    continue;

                return false;
            }

            if (!hasCallsignCharacter)
                return false;

            if (rule.IndexOf('*') >= 0 || rule.IndexOf('?') >= 0)
                return true;

            return IsValidAx25Address(rule);
        }

        /// <summary>
        /// A looser check than IsValidAx25Address: 3 to 24 letters, digits or hyphens, with any
        /// number of hyphens and no SSID range check.
        /// </summary>
        private static bool IsValidCallsignLike(string value)
        {
            string callsign = NormalizeCallsignLikeText(value);
            if (callsign.Length < 3 || callsign.Length > 24)
                return false;

            for (int index = 0; index < callsign.Length; index++)
            {
                char current = callsign[index];
                if (!char.IsLetterOrDigit(current) && current != '-')
                    return false;
            }

            return true;
        }

        private static string NormalizeCallsignLikeText(string value)
        {
            return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Returns the de-duplicated entries one per line. Their order follows HashSet enumeration,
        /// which is not specified to match the input order.
        /// </summary>
        private static string NormalizeCallsignList(string value)
        {
            HashSet<string> items = ParseCallsignList(value);
            StringBuilder builder = new StringBuilder();
            foreach (string item in items)
            {
                if (builder.Length > 0)
                    builder.AppendLine();

                builder.Append(item);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Splits on newlines, commas, semicolons, spaces and tabs, then upper-cases each part. The
        /// case-insensitive set drops repeats, and empty input yields an empty set.
        /// </summary>
        private static HashSet<string> ParseCallsignList(string value)
        {
            HashSet<string> items = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            if (string.IsNullOrWhiteSpace(value))
                return items;

            string[] parts = value.Split(new char[] { '\r', '\n', ',', ';', ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            for (int index = 0; index < parts.Length; index++)
            {
                string current = NormalizeCallsignLikeText(parts[index]);
                if (!string.IsNullOrWhiteSpace(current))
                    items.Add(current);
            }

            return items;
        }

        /// <summary>
        /// Returns true if any rule matches the callsign or its base part; a null or empty list
        /// never matches.
        /// </summary>
        private static bool CallsignListMatches(HashSet<string> list, string callsign)
        {
            if (list == null || list.Count == 0 || string.IsNullOrWhiteSpace(callsign))
                return false;

            string normalized = NormalizeCallsignLikeText(callsign);
            string baseCallsign = GetBaseCallsign(normalized);
            foreach (string item in list)
            {
                string rule = NormalizeCallsignLikeText(item);
                if (rule.Length == 0)
                    continue;

                if (CallsignRuleMatches(rule, normalized, baseCallsign))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Wildcard rules are tried against both the full and the base callsign. A plain rule
        /// without '-' matches any SSID of that base, while a rule with an SSID must match exactly.
        /// For example, "NOCALL" matches "NOCALL-9", but "NOCALL-9" does not match "NOCALL-3".
        /// </summary>
        private static bool CallsignRuleMatches(string rule, string callsign, string baseCallsign)
        {
            if (rule.IndexOf('*') >= 0 || rule.IndexOf('?') >= 0)
                return WildcardMatches(rule, callsign) || WildcardMatches(rule, baseCallsign);

            if (string.Equals(rule, callsign, StringComparison.OrdinalIgnoreCase))
                return true;

            if (rule.IndexOf('-') < 0 && string.Equals(rule, baseCallsign, StringComparison.OrdinalIgnoreCase))
                return true;

            return false;
        }

        private static string GetBaseCallsign(string callsign)
        {
            string normalized = NormalizeCallsignLikeText(callsign);
            int ssidIndex = normalized.IndexOf('-');
            return ssidIndex < 0 ? normalized : normalized.Substring(0, ssidIndex);
        }

        /// <summary>
        /// '?' matches exactly one character and '*' matches any run, including an empty one, with
        /// letter case ignored. On a mismatch the last '*' is retried one character further into
        /// the value.
        /// </summary>
        private static bool WildcardMatches(string pattern, string value)
        {
            if (pattern == null || value == null)
                return false;

            int patternIndex = 0;
            int valueIndex = 0;
            int starIndex = -1;
            int matchValueIndex = 0;

            while (valueIndex < value.Length)
            {
                if (patternIndex < pattern.Length &&
                    (pattern[patternIndex] == '?' ||
                    char.ToUpperInvariant(pattern[patternIndex]) == char.ToUpperInvariant(value[valueIndex])))
                {
                    patternIndex++;
                    valueIndex++;
                    continue;
                }

                if (patternIndex < pattern.Length && pattern[patternIndex] == '*')
                {
                    starIndex = patternIndex;
                    matchValueIndex = valueIndex;
                    patternIndex++;
                    continue;
                }

                // For example, "A*C" against "ABC": 'A' matches, then '*' is recorded at value
                // index 1. 'B' fails against 'C', so matching restarts after '*' at value index 2,
                // where 'C' matches.
                if (starIndex >= 0)
                {
                    patternIndex = starIndex + 1;
                    matchValueIndex++;
                    valueIndex = matchValueIndex;
                    continue;
                }

                return false;
            }

            // Leftover '*' characters may match an empty remainder. For example, "AB*" matches
            // "AB", and "*" matches an empty value.
            while (patternIndex < pattern.Length && pattern[patternIndex] == '*')
            {
                patternIndex++;
            }

            return patternIndex == pattern.Length;
        }
    }
}
