/*
 * Collects APRS station data for a station grid and a tile map, and supplies the geometry and
 * drawing helpers the map uses. The internet path works in stages. QueueAprsInternetStationsFetch
 * hands work to a thread pool worker, where DownloadAprsInternetStations logs in to an APRS-IS
 * server with a range filter. ExtractAprsInternetStationLines then turns each complete line into a
 * marker, and the batch is merged into aprsInternetMapMarkers back on the UI thread. For traffic
 * the program receives itself, the packet helpers classify it, tag its source and build a comment,
 * and AddOrUpdateAprsStationRow or AddOrUpdateAprsStationOnMap keep one grid row per callsign,
 * with the row's Tag holding its map marker. Tiles come from a disk cache in the temp folder or
 * over HTTP, and pixel conversion uses Web Mercator at tileSize × 2^zoom pixels per world.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Compression;
using System.IO.Ports;
using System.Drawing;
using System.Windows.Forms;
using System.Collections.Generic;

using System.Runtime.InteropServices;
using System.Threading;
using System.Media;
using System.Net.Http;
using System.Net.Sockets;
using System.Text.Json;
using System.Linq;
using System.Drawing.Drawing2D;
using System.Xml.Linq;
using System.Windows.Forms.Design;
using System.Globalization;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Starts a background fetch of internet position reports around the given centre and
        /// merges them into the internet marker list on the UI thread. It returns at once when
        /// RF-only mode is on, a fetch is still running, the centre is invalid, or the last fetch
        /// began less than 45 seconds ago.
        /// Nothing calls it: internet markers reach only the tile map, which is drawn only in
        /// RF-only mode; without RF only the browser map (or its fallback) shows instead.
        /// </summary>
        private void QueueAprsInternetStationsFetch(double centerLatitude, double centerLongitude)
        {
            // The cheap flag and coordinate checks come first, so a call that is turned away never
            // touches the fetch timestamp.
            if (aprsMapRfOnly)
                return;
            if (aprsInternetStationsFetchInProgress)
                return;
            if (!IsValidAprsMapCoordinate(centerLatitude, centerLongitude))
                return;

            DateTime nowUtc = DateTime.UtcNow;
            // Example: after a fetch at 12:00:00, a call at 12:00:30 returns here (30 < 45), and a
            // call at 12:00:46 goes ahead.
            if ((nowUtc - aprsLastInternetStationsFetchUtc).TotalSeconds < 45)
                return;

            // The timestamp is stamped before the worker starts, so a fetch that fails or finds
            // nothing still holds off the next attempt for 45 seconds.
            aprsLastInternetStationsFetchUtc = nowUtc;
            // The flag is cleared only inside the BeginInvoke callback or in the catch below, so a
            // second fetch can't start while one is still running.
            aprsInternetStationsFetchInProgress = true;

            // The settings are read into locals here on the UI thread, so the worker uses copies
            // instead of the form's fields. A blank server falls back to a default host, and a
            // port of zero or less falls back to 14580.
            string server = string.IsNullOrWhiteSpace(aprsIsServer) ? "euro.aprs2.net" : aprsIsServer.Trim();
            int port = aprsIsPort <= 0 ? 14580 : aprsIsPort;
            string sourceCallsign = GetGpsAprsSourceCallsign();

            ThreadPool.QueueUserWorkItem(_ =>
            {
                List<AprsMapStationMarker> downloadedMarkers = new List<AprsMapStationMarker>();

                try
                {
                    // Any exception from the connect, login or read ends up as an empty list, so
                    // the flow still reaches BeginInvoke and clears the in-progress flag.
                    downloadedMarkers = DownloadAprsInternetStations(server, port, sourceCallsign, centerLatitude, centerLongitude);
                }
                catch
                {
                    downloadedMarkers = new List<AprsMapStationMarker>();
                }

                try
                {
                    // If the form is already going away, nothing is scheduled and the in-progress
                    // flag is left set.
                    if (IsDisposed || Disposing)
                        return;

                    // The merge is marshalled to the UI thread, so aprsInternetMapMarkers, the
                    // flag and the map are only touched there and never from the worker.
                    BeginInvoke((MethodInvoker)(() =>
                    {
                        // The flag is cleared before the empty check, so an empty result still
                        // lets the next fetch run.
                        aprsInternetStationsFetchInProgress = false;

                        if (downloadedMarkers.Count == 0)
                            return;

                        int added = 0;

                        foreach (var marker in downloadedMarkers)
                        {
                            if (marker == null)
                                continue;
                            if (string.IsNullOrWhiteSpace(marker.Callsign))
                                continue;
                            // The own-station filter runs again here on the marker's callsign, on
                            // top of the one applied to the packet's sender during parsing.
                            if (IsOwnAprsCallsign(marker.Callsign))
                                continue;

                            // Only markers that are new, or whose position, comment or type really
                            // changed, count toward added.
                            if (AddOrUpdateAprsInternetMapMarker(
                                callsign: marker.Callsign,
                                latitude: marker.Latitude,
                                longitude: marker.Longitude,
                                type: marker.Type,
                                comment: marker.Comment))
                                added++;
                        }

                        // Only a batch that changed at least one marker bumps the revision, resets
                        // aprsLastMapKey and redraws. A batch that changed nothing leaves the map
                        // alone.
                        if (added > 0)
                        {
                            aprsMapMarkerRevision++;
                            aprsLastMapKey = string.Empty;
                            UpdateAprsMapArea(true);
                        }
                    }));
                }
                catch
                {
                    // If BeginInvoke itself throws, for example because the form's window handle
                    // is gone, the flag is reset here from the worker thread.
                    aprsInternetStationsFetchInProgress = false;
                }
            });
        }

        /// <summary>
        /// Blocks for up to about 12 seconds: 5 to connect and 7 to read. It returns whatever
        /// markers were parsed by then, and an empty list when the server or port is unusable or
        /// the connect times out.
        /// </summary>
        private List<AprsMapStationMarker> DownloadAprsInternetStations(string server, int port, string sourceCallsign, double centerLatitude, double centerLongitude)
        {
            List<AprsMapStationMarker> markers = new List<AprsMapStationMarker>();

            if (string.IsNullOrWhiteSpace(server) || port <= 0 || port > 65535)
                return markers;

            // The login callsign falls back to NOCALL when the source callsign is blank, and again
            // when normalizing it leaves nothing.
            string loginCallsign = string.IsNullOrWhiteSpace(sourceCallsign) ? "NOCALL" : NormalizeBaseCallsign(sourceCallsign);
            if (string.IsNullOrWhiteSpace(loginCallsign))
                loginCallsign = "NOCALL";

            // APRS-IS treats passcode -1 as a receive-only login, which is all this fetch needs.
            // For a real callsign the passcode is calculated from the callsign.
            int passcode = string.Equals(loginCallsign, "NOCALL", StringComparison.OrdinalIgnoreCase)
                ? -1
                : CalculateAprsIsPasscode(loginCallsign);

            // Invariant culture keeps '.' as the decimal mark in the filter. The r/lat/lon/250
            // filter asks the server for stations within 250 km of the centre; for example, a
            // centre of 52.5, 13.4 gives "r/52.5000/13.4000/250".
            string loginLine = string.Format(
                CultureInfo.InvariantCulture,
                "user {0} pass {1} vers WeltaTec {2} filter r/{3:0.0000}/{4:0.0000}/250\r\n",
                loginCallsign, passcode, WeltaTecVersion.Number, centerLatitude, centerLongitude);

            using (TcpClient client = new TcpClient())
            {
                // The connect is started asynchronously and waited on for 5 seconds. On timeout
                // the empty list is returned, and disposing the client ends the pending attempt.
                IAsyncResult connectResult = client.BeginConnect(server, port, null, null);
                if (!connectResult.AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(5)))
                    return markers;

                // EndConnect throws when the connect failed. The exception leaves this method and
                // is caught by the caller's catch.
                client.EndConnect(connectResult);
                client.ReceiveTimeout = 7000;
                client.SendTimeout = 5000;

                using (NetworkStream stream = client.GetStream())
                {
                    byte[] loginBytes = Encoding.ASCII.GetBytes(loginLine);
                    stream.Write(loginBytes, 0, loginBytes.Length);

                    // This wall-clock deadline bounds the whole read loop, separately from the
                    // socket timeouts. The loop also stops once 80 markers have been collected.
                    DateTime deadlineUtc = DateTime.UtcNow.AddSeconds(7);
                    byte[] readBuffer = new byte[4096];
                    StringBuilder receiveBuffer = new StringBuilder();

                    while (DateTime.UtcNow < deadlineUtc && markers.Count < 80)
                    {
                        // Polling DataAvailable every 80 ms, instead of blocking in Read, lets the
                        // loop notice the deadline even when the server sends nothing.
                        if (!stream.DataAvailable)
                        {
                            Thread.Sleep(80);
                            continue;
                        }

                        int bytesRead = stream.Read(readBuffer, 0, readBuffer.Length);
                        // A read of zero bytes means the server closed the connection.
                        if (bytesRead <= 0)
                            break;

                        // ASCII decoding turns any byte above 127 into '?', so non-ASCII comment
                        // text arrives altered.
                        receiveBuffer.Append(Encoding.ASCII.GetString(readBuffer, 0, bytesRead));
                        // One chunk can hold several lines, so the marker count can pass 80 before
                        // the loop condition is checked again. Any unfinished last line left in
                        // the buffer when the loop ends is dropped.
                        ExtractAprsInternetStationLines(receiveBuffer, markers);
                    }
                }
            }

            return markers;
        }

        /// <summary>
        /// Consumes every complete line in the buffer and appends a marker for each usable position
        /// report. Text after the last '\n' stays in the buffer and is completed by the next read.
        /// </summary>
        private void ExtractAprsInternetStationLines(StringBuilder receiveBuffer, List<AprsMapStationMarker> markers)
        {
            if (receiveBuffer == null || markers == null)
                return;

            while (true)
            {
                string buffered = receiveBuffer.ToString();
                int newLineIndex = buffered.IndexOf('\n');
                if (newLineIndex < 0)
                    return;

                // Trim strips the '\r' of the server's CRLF line endings. The line and its '\n'
                // are then removed, so each line is handled exactly once.
                string line = buffered.Substring(0, newLineIndex).Trim();
                receiveBuffer.Remove(0, newLineIndex + 1);

                if (line.Length == 0)
                    continue;
                // Lines starting with '#' are server messages on APRS-IS, such as the login
                // banner, and carry no packet.
                if (line.StartsWith("#", StringComparison.Ordinal))
                    continue;

                // Lines that TryParseAprsPacketText can't split into sender, destination, path and
                // info are skipped without error.
                if (!TryParseAprsPacketText(line, out string packetFrom, out string packetInfo, out string packetTo, out string packetVia))
                    continue;
                if (IsOwnAprsCallsign(packetFrom))
                    continue;

                // Only the uncompressed formats that TryParseAprsPositionInfo reads become
                // markers. The same callsign can be added more than once here; the merge keeps the
                // values of the last one.
                if (TryParseAprsPositionInfo(packetInfo, out double latitude, out double longitude, out string comment))
                {
                    markers.Add(new AprsMapStationMarker
                    {
                        Callsign = NormalizeCallsign(packetFrom),
                        Latitude = latitude,
                        Longitude = longitude,
                        Type = "Position",
                        Comment = comment,
                        Source = "Internet"
                    });
                }
            }
        }

        /// <summary>
        /// Returns true when a marker was added or an existing one really changed.
        /// QueueAprsInternetStationsFetch uses that result to decide whether to redraw.
        /// </summary>
        private bool AddOrUpdateAprsInternetMapMarker(string callsign, double latitude, double longitude, string type, string comment)
        {
            if (string.IsNullOrWhiteSpace(callsign) || !IsValidAprsMapCoordinate(latitude, longitude))
                return false;

            string normalizedCallsign = NormalizeCallsign(callsign);
            // When NormalizeCallsign yields nothing, the trimmed, upper-cased input is used, so a
            // valid callsign is never dropped at this step.
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
                normalizedCallsign = callsign.Trim().ToUpperInvariant();

            string markerType = string.IsNullOrWhiteSpace(type) ? "Position" : type;

            // The search is linear, and only the first marker with a matching callsign, compared
            // case-insensitively, is updated.
            foreach (AprsMapStationMarker existing in aprsInternetMapMarkers)
            {
                if (existing == null || !string.Equals(existing.Callsign, normalizedCallsign, StringComparison.OrdinalIgnoreCase))
                    continue;

                // Change is measured before the overwrite. 1e-05 degrees is about 1.1 m of
                // latitude (111,195 m × 0.00001), so smaller jitter alone doesn't count as a
                // change.
                bool changed =
                    Math.Abs(existing.Latitude - latitude) > 1e-05 ||
                    Math.Abs(existing.Longitude - longitude) > 1e-05 ||
                    !string.Equals(existing.Comment ?? string.Empty, comment ?? string.Empty, StringComparison.Ordinal) ||
                    !string.Equals(existing.Type ?? string.Empty, type ?? string.Empty, StringComparison.Ordinal);

                // The values are written even when changed is false, so drift below the threshold
                // is still stored; it just doesn't trigger a redraw.
                existing.Latitude = latitude;
                existing.Longitude = longitude;
                existing.Type = markerType;
                existing.Comment = comment ?? string.Empty;
                existing.Source = "Internet";
                return changed;
            }

            aprsInternetMapMarkers.Add(new AprsMapStationMarker
            {
                Callsign = normalizedCallsign,
                Latitude = latitude,
                Longitude = longitude,
                Type = markerType,
                Comment = comment ?? string.Empty,
                Source = "Internet"
            });
            return true;
        }

        /// <summary>
        /// Runs through cheap checks in order and returns true at the first one that matches.
        /// Parsing the position is the last resort. Blank callsign or info always gives false.
        /// </summary>
        private bool IsAprsLikeTraffic(string callsign, string to, string via, string info, string sourceHint)
        {
            if (string.IsNullOrWhiteSpace(callsign) || string.IsNullOrWhiteSpace(info))
                return false;

            string destination = (to ?? string.Empty).Trim().ToUpperInvariant();
            string path = (via ?? string.Empty).Trim().ToUpperInvariant();
            string infoText = (info ?? string.Empty).Trim();
            string hint = (sourceHint ?? string.Empty).ToUpperInvariant();

            // APRS destination calls begin with "AP"; for example, "APX219" and "APRS" both pass.
            if (destination == "APRS" || destination.StartsWith("AP", StringComparison.OrdinalIgnoreCase))
                return true;

            // WIDE, TRACE and RELAY are digipeater aliases used in APRS paths.
            if (path.Contains("WIDE") || path.Contains("TRACE") || path.Contains("RELAY"))
                return true;

            // TCPIP, TCPXX and the qA constructs mark packets that passed through APRS-IS.
            if (path.Contains("TCPIP") || path.Contains("TCPXX") || path.Contains("QAR") ||
                path.Contains("QAC") || path.Contains("QAO") || path.Contains("QAS"))
                return true;

            // The hint is searched as raw text, so any ">AP" in it, such as a TNC2-style header,
            // is enough.
            if (hint.Contains(">APRS") || hint.Contains(">AP"))
                return true;

            return TryParseAprsPositionInfo(infoText, out _, out _, out _);
        }

        /// <summary>
        /// Maps the APRS data type identifier, which is the first character of the info, to a
        /// label. When no known identifier matches, it falls back to "APRS" or "UI" depending on
        /// the destination.
        /// </summary>
        private string ClassifyAprsTrafficType(string info, string to)
        {
            string infoText = (info ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(infoText))
                return "APRS";

            switch (GetAprsInfoDataType(infoText))
            {
                case '!':
                case '\'':
                case '/':
                case '=':
                case '@':
                case '`':
                    return "Position";
                case ':':
                    return "Message";
                case '>':
                    return "Status";
                case ';':
                    return "Object";
                case ')':
                    return "Item";
                case '_':
                    return "Weather";
                // 'T' means telemetry only in the "T#" form. Other text starting with 'T', such as
                // "Test", breaks out to the destination fallback.
                case 'T':
                    if (infoText.StartsWith("T#", StringComparison.OrdinalIgnoreCase))
                        return "Telemetry";
                    break;
                case '{':
                    return "Ack";
                case '}':
                    return "3rd-party";
            }

            // Example: info "hello" sent to "CQ" ends up as "UI", while the same info sent to
            // "APRS" ends up as "APRS".
            string destination = (to ?? string.Empty).Trim().ToUpperInvariant();
            if (destination == "APRS" || destination.StartsWith("AP", StringComparison.OrdinalIgnoreCase))
                return "APRS";

            return "UI";
        }

        /// <summary>
        /// Returns the first non-whitespace character. For blank input it returns '\0', which
        /// matches no case in the classifier's switch.
        /// </summary>
        private char GetAprsInfoDataType(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
                return '\0';

            string infoText = info.Trim();
            return infoText.Length == 0 ? '\0' : infoText[0];
        }

        /// <summary>
        /// Builds the comment shown for a packet. Messages become a "to X: text" summary, status
        /// reports lose their '&gt;', and objects and items lose their fixed header. Any other info
        /// is kept whole.
        /// </summary>
        private string BuildAprsStationComment(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
                return string.Empty;

            string infoText = info.Trim();
            string comment = infoText;

            if (infoText.Length > 1 && infoText[0] == ':')
            {
                comment = ExtractAprsMessageSummary(infoText);
            }
            else if (infoText.Length > 1 && infoText[0] == '>')
            {
                // Example: ">Net tonight" becomes "Net tonight".
                comment = infoText.Substring(1).Trim();
            }
            else if (infoText.Length > 29 && (infoText[0] == ';' || infoText[0] == ')'))
            {
                // An object's header runs ';' + 9-character name + live/killed flag + 7-character
                // timestamp + 8 latitude + table + 9 longitude + symbol = 37 characters; items
                // skip 29. Math.Min keeps Substring in range, so a 33-character object gives an
                // empty comment.
                comment = infoText.Substring(Math.Min(infoText.Length, infoText[0] == ';' ? 37 : 29)).Trim();
            }

            // Long comments are cut to 90 characters plus "...", so the longest result is 93
            // characters.
            if (comment.Length > 90)
                comment = comment.Substring(0, 90) + "...";

            return comment;
        }

        /// <summary>
        /// An APRS message is ':' + 9-character padded addressee + ':' + text. That is why anything
        /// shorter than 11 characters is returned unchanged.
        /// </summary>
        private string ExtractAprsMessageSummary(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
                return string.Empty;

            string infoText = info.Trim();
            if (infoText.Length < 11 || infoText[0] != ':')
                return infoText;

            // Searching from index 1 skips the leading ':' and finds the one that ends the
            // addressee.
            int separatorIndex = infoText.IndexOf(':', 1);
            if (separatorIndex > 0 && separatorIndex + 1 < infoText.Length)
            {
                string addressee = infoText.Substring(1, separatorIndex - 1).Trim();
                string message = infoText.Substring(separatorIndex + 1).Trim();
                // Example: ":ABC      :hi there" gives "to ABC: hi there". An empty addressee or
                // message returns the whole text.
                if (!string.IsNullOrWhiteSpace(addressee) && !string.IsNullOrWhiteSpace(message))
                    return "to " + addressee + ": " + message;
            }

            return infoText;
        }

        /// <summary>
        /// Joins path, destination and info into one upper-cased string. Any APRS-IS marker in it
        /// makes the source "Internet", so a match can come from the payload as well as from the
        /// path. Otherwise the source is "RF".
        /// </summary>
        private string DetermineAprsStationSource(string via, string to, string info)
        {
            string combined = ((via ?? string.Empty) + " " + (to ?? string.Empty) + " " + (info ?? string.Empty)).ToUpperInvariant();

            if (combined.Contains("TCPIP") || combined.Contains("TCPXX") || combined.Contains("QAR") ||
                combined.Contains("QAC") || combined.Contains("QAO") || combined.Contains("QAS"))
                return "Internet";

            return "RF";
        }

        /// <summary>
        /// Keeps one grid row per callsign and moves it to the top when it changes. It returns
        /// false when the grid is missing, the callsign is blank, or the row already held the same
        /// values at index 0.
        /// </summary>
        private bool AddOrUpdateAprsStationRow(string callsign, double latitude, double longitude, string type, string distance, string bearing, string comment, string source, string receivedTimeText)
        {
            if (aprsStationsGrid == null || string.IsNullOrWhiteSpace(callsign))
                return false;

            string normalizedCallsign = NormalizeCallsign(callsign);
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
                normalizedCallsign = callsign.Trim().ToUpperInvariant();

            DataGridViewRow? row = null;
            // The grid is scanned linearly, and the Call column is compared case-insensitively
            // against the normalized callsign.
            foreach (DataGridViewRow candidate in aprsStationsGrid.Rows)
            {
                if (candidate != null && !candidate.IsNewRow &&
                    string.Equals(GetAprsGridCellText(candidate, "Call"), normalizedCallsign, StringComparison.OrdinalIgnoreCase))
                {
                    row = candidate;
                    break;
                }
            }

            // An invalid position becomes empty latitude and longitude text and a null Tag, so the
            // row is still listed but isn't placed on the map.
            bool hasPosition = IsValidAprsMapCoordinate(latitude, longitude);
            string latitudeText = hasPosition ? latitude.ToString("0.000000", CultureInfo.InvariantCulture) : string.Empty;
            string longitudeText = hasPosition ? longitude.ToString("0.000000", CultureInfo.InvariantCulture) : string.Empty;
            string timeText = NormalizeAprsReceiveTimeText(receivedTimeText);
            string normalizedSource = NormalizeAprsStationSource(source);

            if (row == null)
            {
                // The values follow the grid's column order: Time, Call, Type, Distance, Bearing,
                // Comment, Latitude, Longitude, Source. New rows always go in at index 0.
                aprsStationsGrid.Rows.Insert(0, timeText, normalizedCallsign, type, distance, bearing, comment, latitudeText, longitudeText, normalizedSource);
                row = aprsStationsGrid.Rows[0];
            }
            else
            {
                // Change is judged before the cells are overwritten. A row that isn't at index 0
                // also counts as changed, so it gets moved up.
                bool changed =
                    (!string.IsNullOrWhiteSpace(timeText) && !string.Equals(GetAprsGridCellText(row, "Time"), timeText, StringComparison.Ordinal)) ||
                    !string.Equals(GetAprsGridCellText(row, "Latitude"), latitudeText, StringComparison.Ordinal) ||
                    !string.Equals(GetAprsGridCellText(row, "Longitude"), longitudeText, StringComparison.Ordinal) ||
                    !string.Equals(GetAprsGridCellText(row, "Type"), type, StringComparison.Ordinal) ||
                    !string.Equals(GetAprsGridCellText(row, "Distance"), distance, StringComparison.Ordinal) ||
                    !string.Equals(GetAprsGridCellText(row, "Bearing"), bearing, StringComparison.Ordinal) ||
                    !string.Equals(GetAprsGridCellText(row, "Comment"), comment, StringComparison.Ordinal) ||
                    !string.Equals(NormalizeAprsStationSource(GetAprsGridCellText(row, "Source")), normalizedSource, StringComparison.OrdinalIgnoreCase) ||
                    row.Index != 0;

                // A blank time keeps the old Time cell, so an update without a receive time
                // doesn't erase when the station was last heard.
                if (!string.IsNullOrWhiteSpace(timeText))
                    row.Cells["Time"].Value = timeText;
                row.Cells["Type"].Value = type;
                row.Cells["Distance"].Value = distance;
                row.Cells["Bearing"].Value = bearing;
                row.Cells["Comment"].Value = comment;
                row.Cells["Latitude"].Value = latitudeText;
                row.Cells["Longitude"].Value = longitudeText;
                row.Cells["Source"].Value = normalizedSource;

                // When nothing changed, the method returns here and the row's Tag is left as it
                // was.
                if (!changed)
                    return false;

                // The row returned by the move replaces the local one, so the Tag is written to
                // the row now at the top.
                row = MoveAprsStationRowToTop(row);
            }

            if (hasPosition)
            {
                row.Tag = new AprsMapStationMarker
                {
                    Callsign = normalizedCallsign,
                    Latitude = latitude,
                    Longitude = longitude,
                    Type = type,
                    Comment = comment,
                    Source = normalizedSource
                };
            }
            else
            {
                row.Tag = null;
            }

            return true;
        }

        /// <summary>
        /// Reads only uncompressed positions. '!' and '=' have no timestamp; '/' and '@' carry a
        /// 7-character timestamp before the latitude. Other formats, including compressed and
        /// Mic-E, return false.
        /// </summary>
        private bool TryParseAprsPositionInfo(string info, out double latitude, out double longitude, out string comment)
        {
            latitude = double.NaN;
            longitude = double.NaN;
            comment = string.Empty;

            if (string.IsNullOrWhiteSpace(info))
                return false;

            string infoText = info.Trim();
            int latitudeIndex = -1;
            int longitudeIndex = -1;
            int commentIndex = -1;

            // The layout after '!' or '=' is: 8-character latitude at 1, symbol table at 9,
            // 9-character longitude at 10, symbol code at 19, comment from 20.
            if ((infoText[0] == '!' || infoText[0] == '=') && infoText.Length >= 20)
            {
                latitudeIndex = 1;
                longitudeIndex = 10;
                commentIndex = 20;
            }
            else if ((infoText[0] == '/' || infoText[0] == '@') && infoText.Length >= 27)
            {
                // The 7-character timestamp after '/' or '@' shifts each field by 7: latitude at
                // 8, longitude at 17, comment at 27.
                latitudeIndex = 8;
                longitudeIndex = 17;
                commentIndex = 27;
            }

            if (latitudeIndex < 0 || longitudeIndex < 0)
                return false;

            // The length checks above guarantee that both substrings fit. For example,
            // "!4903.50N/07201.75W-Test" gives "4903.50N" and "07201.75W".
            string latitudeText = infoText.Substring(latitudeIndex, 8);
            string longitudeText = infoText.Substring(longitudeIndex, 9);

            if (!TryParseAprsLatitude(latitudeText, out latitude) || !TryParseAprsLongitude(longitudeText, out longitude))
                return false;

            // The comment starts after the symbol code, and trimming drops surrounding spaces.
            if (commentIndex >= 0 && infoText.Length > commentIndex)
                comment = infoText.Substring(commentIndex).Trim();

            // A final range check rejects parsed values that are outside valid map coordinates.
            return IsValidAprsMapCoordinate(latitude, longitude);
        }

        /// <summary>
        /// Parses ddmm.mmH. For example, "4903.50N" gives 49 + 3.50/60 = 49.058333, and 'S' would
        /// make it negative.
        /// </summary>
        private bool TryParseAprsLatitude(string text, out double latitude)
        {
            latitude = double.NaN;

            if (string.IsNullOrWhiteSpace(text) || text.Length < 8)
                return false;

            if (!double.TryParse(text.Substring(0, 2), NumberStyles.Integer, CultureInfo.InvariantCulture, out double degrees))
                return false;

            if (!double.TryParse(text.Substring(2, 5), NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
                return false;

            // The hemisphere letter is upper-cased first, so lower-case 'n' or 's' is accepted
            // too.
            char hemisphere = char.ToUpperInvariant(text[7]);
            if (hemisphere != 'N' && hemisphere != 'S')
                return false;

            latitude = degrees + minutes / 60.0;
            if (hemisphere == 'S')
                latitude = -latitude;

            return true;
        }

        /// <summary>
        /// Parses dddmm.mmH. For example, "07201.75W" gives 72 + 1.75/60 = 72.029167, and 'W' turns
        /// it into -72.029167.
        /// </summary>
        private bool TryParseAprsLongitude(string text, out double longitude)
        {
            longitude = double.NaN;

            if (string.IsNullOrWhiteSpace(text) || text.Length < 9)
                return false;

            if (!double.TryParse(text.Substring(0, 3), NumberStyles.Integer, CultureInfo.InvariantCulture, out double degrees))
                return false;

            if (!double.TryParse(text.Substring(3, 5), NumberStyles.Float, CultureInfo.InvariantCulture, out double minutes))
                return false;

            char hemisphere = char.ToUpperInvariant(text[8]);
            if (hemisphere != 'E' && hemisphere != 'W')
                return false;

            longitude = degrees + minutes / 60.0;
            if (hemisphere == 'W')
                longitude = -longitude;

            return true;
        }

        private string FormatAprsDistanceKm(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            // Rounds to one decimal, so 111.19 km shows as "111.2 km".
            return CalculateAprsDistanceKm(fromLatitude, fromLongitude, toLatitude, toLongitude)
                .ToString("0.0", CultureInfo.InvariantCulture) + " km";
        }

        private string FormatAprsBearingDegrees(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            // Three-digit zero padding gives, for example, "090°" for a bearing of 90.
            return CalculateAprsBearingDegrees(fromLatitude, fromLongitude, toLatitude, toLongitude)
                .ToString("000", CultureInfo.InvariantCulture) + "°";
        }

        /// <summary>
        /// Haversine great-circle distance on a 6371 km sphere. For example, one degree of latitude
        /// along a meridian gives 0.0174533 rad × 6371 = 111.2 km.
        /// </summary>
        private double CalculateAprsDistanceKm(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            double fromLatRad = fromLatitude * Math.PI / 180.0;
            double toLatRad = toLatitude * Math.PI / 180.0;
            double deltaLatRad = (toLatitude - fromLatitude) * Math.PI / 180.0;
            double deltaLonRad = (toLongitude - fromLongitude) * Math.PI / 180.0;

            double sinHalfLat = Math.Sin(deltaLatRad / 2.0);
            double sinHalfLon = Math.Sin(deltaLonRad / 2.0);
            double a = sinHalfLat * sinHalfLat + Math.Cos(fromLatRad) * Math.Cos(toLatRad) * sinHalfLon * sinHalfLon;
            // The Atan2 form gives the central angle and stays well-behaved for very close points.
            double c = 2.0 * Math.Atan2(Math.Sqrt(a), Math.Sqrt(1.0 - a));

            return 6371.0 * c;
        }

        /// <summary>
        /// Initial great-circle bearing from the first point toward the second, in degrees
        /// clockwise from north, in the range 0 up to 360.
        /// </summary>
        private double CalculateAprsBearingDegrees(double fromLatitude, double fromLongitude, double toLatitude, double toLongitude)
        {
            double fromLatRad = fromLatitude * Math.PI / 180.0;
            double toLatRad = toLatitude * Math.PI / 180.0;
            double deltaLonRad = (toLongitude - fromLongitude) * Math.PI / 180.0;

            double y = Math.Sin(deltaLonRad) * Math.Cos(toLatRad);
            double x = Math.Cos(fromLatRad) * Math.Sin(toLatRad) - Math.Sin(fromLatRad) * Math.Cos(toLatRad) * Math.Cos(deltaLonRad);

            // Atan2 returns -180 to 180 degrees. Adding 360 and taking the remainder maps -90 to
            // 270 and leaves 45 as 45.
            return (Math.Atan2(y, x) * 180.0 / Math.PI + 360.0) % 360.0;
        }

        /// <summary>
        /// Records a station heard over RF in the grid and redraws the map. Unlike
        /// AddOrUpdateAprsStationRow, it always moves the row to the top and always bumps the
        /// marker revision, even when nothing differs.
        /// </summary>
        private void AddOrUpdateAprsStationOnMap(string callsign, double latitude, double longitude, string type, string distance, string bearing, string comment)
        {
            if (aprsStationsGrid == null || string.IsNullOrWhiteSpace(callsign) || !IsValidAprsMapCoordinate(latitude, longitude))
                return;

            // The callsign is only trimmed and upper-cased, not passed through NormalizeCallsign,
            // so matching an existing row depends on that exact text.
            string normalizedCallsign = callsign.Trim().ToUpperInvariant();

            DataGridViewRow? row = null;
            foreach (DataGridViewRow candidate in aprsStationsGrid.Rows)
            {
                if (candidate != null && !candidate.IsNewRow &&
                    string.Equals(GetAprsGridCellText(candidate, "Call"), normalizedCallsign, StringComparison.OrdinalIgnoreCase))
                {
                    row = candidate;
                    break;
                }
            }

            // The time written is UTC, formatted as HH:mm:ss.
            string timeText = DateTime.UtcNow.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            string latitudeText = latitude.ToString("0.000000", CultureInfo.InvariantCulture);
            string longitudeText = longitude.ToString("0.000000", CultureInfo.InvariantCulture);

            if (row == null)
            {
                aprsStationsGrid.Rows.Insert(0, timeText, normalizedCallsign, type, distance, bearing, comment, latitudeText, longitudeText, "RF");
                row = aprsStationsGrid.Rows[0];
            }
            else
            {
                row.Cells["Time"].Value = timeText;
                row.Cells["Type"].Value = type;
                row.Cells["Distance"].Value = distance;
                row.Cells["Bearing"].Value = bearing;
                row.Cells["Comment"].Value = comment;
                row.Cells["Latitude"].Value = latitudeText;
                row.Cells["Longitude"].Value = longitudeText;
                row.Cells["Source"].Value = "RF";
                row = MoveAprsStationRowToTop(row);
            }

            row.Tag = new AprsMapStationMarker
            {
                Callsign = normalizedCallsign,
                Latitude = latitude,
                Longitude = longitude,
                Type = type,
                Comment = comment,
                Source = "RF"
            };

            // The revision increases on every call, so each RF update triggers a full map refresh.
            aprsMapMarkerRevision++;
            UpdateAprsMapArea(true);
        }

        /// <summary>
        /// Draws the own position as a blue dot with a crosshair and a callsign label. Latitude and
        /// longitude are turned into world pixels and offset by the view's top-left corner.
        /// </summary>
        private void DrawAprsOwnStationMarker(Graphics graphics, double centerLatitude, double centerLongitude, double ownLatitude, double ownLongitude, int width, int height, int zoom, int tileSize)
        {
            if (!IsValidAprsMapCoordinate(ownLatitude, ownLongitude))
                return;

            double centerPixelX = LongitudeToAprsMapPixelX(centerLongitude, zoom, tileSize);
            double centerPixelY = LatitudeToAprsMapPixelY(centerLatitude, zoom, tileSize);
            // The origin is the world-pixel position of the view's top-left corner, derived from
            // the centre and half the view size.
            double originX = centerPixelX - width / 2.0;
            double originY = centerPixelY - height / 2.0;

            // Example: in an 800×600 view, a position equal to the centre lands at (400, 300).
            int markerX = (int)Math.Round(LongitudeToAprsMapPixelX(ownLongitude, zoom, tileSize) - originX);
            int markerY = (int)Math.Round(LatitudeToAprsMapPixelY(ownLatitude, zoom, tileSize) - originY);

            string label = GetGpsAprsSourceCallsign();
            // With no usable callsign, or one that normalizes to NOCALL, the label shows "ME"
            // instead.
            if (string.IsNullOrWhiteSpace(label) || string.Equals(NormalizeBaseCallsign(label), "NOCALL", StringComparison.OrdinalIgnoreCase))
                label = "ME";

            using (Brush fillBrush = new SolidBrush(Color.FromArgb(40, 95, 190)))
            using (Pen outlinePen = new Pen(Color.White, 3f))
            using (Pen crossPen = new Pen(Color.FromArgb(20, 65, 150), 2f))
            using (Font labelFont = new Font("Segoe UI", 8f, FontStyle.Bold))
            using (Brush textBrush = new SolidBrush(Color.Black))
            using (Brush labelBackBrush = new SolidBrush(Color.FromArgb(235, Color.White)))
            using (Pen labelBorderPen = new Pen(Color.FromArgb(80, 110, 180)))
            {
                // A 16 px disc with a white outline sits on a 36 px crosshair centred on the
                // position.
                graphics.FillEllipse(fillBrush, markerX - 8, markerY - 8, 16, 16);
                graphics.DrawEllipse(outlinePen, markerX - 8, markerY - 8, 16, 16);
                graphics.DrawLine(crossPen, markerX - 18, markerY, markerX + 18, markerY);
                graphics.DrawLine(crossPen, markerX, markerY - 18, markerX, markerY + 18);

                SizeF labelSize = graphics.MeasureString(label, labelFont);
                // The label box starts 10 px right of the centre, is centred vertically on it, and
                // is padded by 4 px horizontally and 2 px vertically.
                RectangleF labelRect = new RectangleF(markerX + 10, markerY - labelSize.Height / 2f - 2f, labelSize.Width + 8f, labelSize.Height + 4f);

                graphics.FillRectangle(labelBackBrush, labelRect);
                graphics.DrawRectangle(labelBorderPen, labelRect.X, labelRect.Y, labelRect.Width, labelRect.Height);
                graphics.DrawString(label, labelFont, textBrush, labelRect.X + 4f, labelRect.Y + 2f);
            }
        }

        /// <summary>
        /// Draws the provider name, zoom and centre coordinates in a semi-transparent box 8 px from
        /// the top-left corner.
        /// </summary>
        private void DrawAprsMapCaption(Graphics graphics, string provider, double latitude, double longitude, int zoom)
        {
            string caption = string.Format(CultureInfo.InvariantCulture, "{0}  z{1}  {2:0.000000}, {3:0.000000}", provider, zoom, latitude, longitude);

            using (Font captionFont = new Font("Segoe UI", 8f, FontStyle.Regular))
            {
                SizeF captionSize = graphics.MeasureString(caption, captionFont);
                RectangleF captionRect = new RectangleF(8f, 8f, captionSize.Width + 12f, captionSize.Height + 8f);

                using (Brush backBrush = new SolidBrush(Color.FromArgb(230, Color.White)))
                using (Pen borderPen = new Pen(Color.FromArgb(180, 180, 180)))
                using (Brush textBrush = new SolidBrush(Color.FromArgb(30, 30, 30)))
                {
                    graphics.FillRectangle(backBrush, captionRect);
                    graphics.DrawRectangle(borderPen, captionRect.X, captionRect.Y, captionRect.Width, captionRect.Height);
                    graphics.DrawString(caption, captionFont, textBrush, captionRect.X + 6f, captionRect.Y + 4f);
                }
            }
        }

        /// <summary>
        /// Returns a tile image owned by the caller, or null on any failure. Tiles are cached in
        /// the temp folder under provider, zoom and x_y.png, and a cached file is reused while it
        /// is less than 30 days old.
        /// </summary>
        private Image? LoadAprsMapTile(string provider, int zoom, int tileX, int tileY)
        {
            try
            {
                string normalizedProvider = NormalizeAprsMapProvider(provider);
                string cacheDirectory = Path.Combine(
                    Path.GetTempPath(),
                    "WeltaTecAprsTiles",
                    normalizedProvider,
                    zoom.ToString(CultureInfo.InvariantCulture));
                // CreateDirectory does nothing when the folder already exists, so it is safe to
                // call for every tile.
                Directory.CreateDirectory(cacheDirectory);

                string cacheFile = Path.Combine(
                    cacheDirectory,
                    tileX.ToString(CultureInfo.InvariantCulture) + "_" + tileY.ToString(CultureInfo.InvariantCulture) + ".png");

                byte[]? tileBytes = null;

                if (File.Exists(cacheFile))
                {
                    TimeSpan age = DateTime.UtcNow - File.GetLastWriteTimeUtc(cacheFile);
                    // A file 30 days old or older isn't read, so the tile is downloaded again; if
                    // that download fails, the method returns null even though the old file
                    // exists.
                    if (age.TotalDays < 30)
                        tileBytes = File.ReadAllBytes(cacheFile);
                }

                if (tileBytes == null || tileBytes.Length == 0)
                {
                    string url = BuildAprsMapTileUrl(normalizedProvider, zoom, tileX, tileY);
                    tileBytes = DownloadAprsMapTileBytes(url);
                    // Only a non-empty download is written to the cache, which refreshes the
                    // file's write time and restarts its 30-day age.
                    if (tileBytes != null && tileBytes.Length != 0)
                        File.WriteAllBytes(cacheFile, tileBytes);
                }

                if (tileBytes == null || tileBytes.Length == 0)
                    return null;

                using (MemoryStream stream = new MemoryStream(tileBytes))
                using (Image image = Image.FromStream(stream))
                {
                    // Copying into a new Bitmap lets the MemoryStream be disposed; an image from
                    // Image.FromStream needs its stream to stay open.
                    return new Bitmap(image);
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The first template puts x, y and zoom in query parameters. The OpenStreetMap template
        /// uses a zoom/x/y path. Any provider other than AprsMapProviderAprsFi gets the
        /// OpenStreetMap one.
        /// </summary>
        private string BuildAprsMapTileUrl(string provider, int zoom, int tileX, int tileY)
        {
            if (string.Equals(provider, AprsMapProviderAprsFi, StringComparison.OrdinalIgnoreCase))
                return string.Format(CultureInfo.InvariantCulture, "https://mt0.google.com/vt/lyrs=m&x={0}&y={1}&z={2}", tileX, tileY, zoom);

            return string.Format(CultureInfo.InvariantCulture, "https://tile.openstreetmap.org/{0}/{1}/{2}.png", zoom, tileX, tileY);
        }

        private static HttpClient CreateAprsMapHttpClient()
        {
            // A 5-second timeout bounds each tile request. The User-Agent carries the program's
            // version number.
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WeltaTec/" + WeltaTecVersion.Number + " APRS map");
            return client;
        }

        /// <summary>
        /// Blocks the calling thread until the download finishes. A non-success status, a timeout
        /// or any other exception returns null.
        /// </summary>
        private byte[]? DownloadAprsMapTileBytes(string url)
        {
            try
            {
                using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
                using (HttpResponseMessage response = aprsMapHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).GetAwaiter().GetResult())
                {
                    if (!response.IsSuccessStatusCode)
                        return null;

                    return response.Content.ReadAsByteArrayAsync().GetAwaiter().GetResult();
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Example: at zoom 1 with 256 px tiles the world is 512 px wide, so longitude 0 maps to
        /// 256 and -180 maps to 0.
        /// </summary>
        private double LongitudeToAprsMapPixelX(double longitude, int zoom, int tileSize)
        {
            // The shift works only for zoom from 0 to 30; at 31 it gives a negative size.
            double worldSize = (double)tileSize * (1 << zoom);
            return (longitude + 180.0) / 360.0 * worldSize;
        }

        private double LatitudeToAprsMapPixelY(double latitude, int zoom, int tileSize)
        {
            // The APRS map uses the same Web Mercator projection as the GPS map, including its
            // clamp to about 85.05 degrees, which PixelYToAprsMapLatitude below inverts.
            return LatitudeToGpsMapPixelY(latitude, zoom, tileSize);
        }

        /// <summary>
        /// Inverse of LongitudeToAprsMapPixelX. Pixels outside the world wrap around first.
        /// </summary>
        private double PixelXToAprsMapLongitude(double pixelX, int zoom, int tileSize)
        {
            double worldSize = (double)tileSize * (1 << zoom);
            // The C# remainder keeps the sign of pixelX, so negative values are shifted up by one
            // world width. Example at width 512: -10 becomes 502, which is about 172.97 degrees.
            double wrappedX = pixelX % worldSize;
            if (wrappedX < 0)
                wrappedX += worldSize;

            return wrappedX / worldSize * 360.0 - 180.0;
        }

        /// <summary>
        /// Inverse Web Mercator: the world's vertical middle (pixelY = worldSize/2) maps to
        /// latitude 0, and the top edge to about 85.05 degrees.
        /// </summary>
        private double PixelYToAprsMapLatitude(double pixelY, int zoom, int tileSize)
        {
            double worldSize = (double)tileSize * (1 << zoom);
            return Math.Atan(Math.Sinh((0.5 - pixelY / worldSize) * 2.0 * Math.PI)) * 180.0 / Math.PI;
        }

        /// <summary>
        /// Brings a longitude into the range -180 to 180 by whole turns; for example, 190 becomes
        /// -170. NaN is returned unchanged.
        /// </summary>
        private double NormalizeAprsMapLongitude(double longitude)
        {
            if (double.IsNaN(longitude))
                return longitude;

            while (longitude < -180.0)
                longitude += 360.0;
            while (longitude > 180.0)
                longitude -= 360.0;

            return longitude;
        }
    }
}
