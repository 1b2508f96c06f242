/*
 * Builds APRS position and status packet lines from the GPS fix or a manually entered position,
 * and renders latitude, longitude, course/speed, altitude and a macro-expanded beacon text into
 * APRS text form. For a position line, the source callsign is checked, coordinates come from
 * TryGetAprsBeaconCoordinates, and the info field comes from BuildAprsPositionInfo. That info is
 * then joined to either an RF header with the selected path or a plain "TCPIP*" path for APRS-IS.
 * The GPS fields read here (gpsHasFix, gpsCourseText, gpsSpeedKnotsValue and the others) are
 * shared form state set elsewhere. Also holds recursive WinForms control-tree helpers and a
 * GPS/APRS settings dialog whose values are applied only when it closes with OK.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.IO.Ports;
using System.Collections.Concurrent;
using System.Linq;
using System.IO;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Net.NetworkInformation;
using System.ComponentModel;
using System.Media;
using System.Net.Http;
using System.Text.Json;
using PacketConsolePro;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Depth-first search that checks the parent itself before its descendants, comparing names
        /// case-insensitively; a null parent or a blank name gives false.
        /// </summary>
        private bool ContainsControlNamed(Control parent, string controlName)
        {
            if (parent == null || string.IsNullOrWhiteSpace(controlName))
                return false;

            if (string.Equals(parent.Name, controlName, StringComparison.OrdinalIgnoreCase))
                return true;

            foreach (Control child in parent.Controls)
            {
                if (ContainsControlNamed(child, controlName))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Pre-order depth-first search: returns the parent when it is itself a TabControl,
        /// otherwise the first match found while walking Controls in collection order, or null if
        /// the tree has none.
        /// </summary>
        private TabControl FindFirstTabControl(Control parent)
        {
            if (parent == null)
                return null;

            TabControl tabControl = parent as TabControl;
            if (tabControl != null)
                return tabControl;

            foreach (Control child in parent.Controls)
            {
                TabControl found = FindFirstTabControl(child);
                if (found != null)
                    return found;
            }

            return null;
        }

        /// <summary>
        /// Returns the smallest Top of any dialog button among the descendants of parent, in
        /// parent's client coordinates, or -1 when there is none; the parent itself is not tested.
        /// Nested results are shifted by the container's Top, so an OK button at Top 10 inside a
        /// panel at Top 150 reports 160.
        /// </summary>
        private int FindDialogButtonTop(Control parent)
        {
            int found = -1;

            foreach (Control child in parent.Controls)
            {
                Button button = child as Button;
                if (button != null && IsDialogButton(button))
                {
                    if (found < 0 || button.Top < found)
                        found = button.Top;
                }

                int inChild = FindDialogButtonTop(child);
                if (inChild >= 0)
                {
                    int absolute = child.Top + inChild;
                    if (found < 0 || absolute < found)
                        found = absolute;
                }
            }

            return found;
        }

        /// <summary>
        /// Shifts every control at or below thresholdTop, with 4 pixels of tolerance, down by
        /// offset. A moved container carries its contents along, so only unmoved containers are
        /// recursed into, with the threshold translated into their coordinates. With threshold 160,
        /// a panel at Top 150 stays put (150 &lt; 156) and is searched with threshold 10, so a
        /// button at Top 10 inside it moves.
        /// </summary>
        private void MoveBottomDialogControlsDown(Control parent, int thresholdTop, int offset)
        {
            foreach (Control child in parent.Controls)
            {
                if (child.Top >= thresholdTop - 4)
                    child.Top += offset;
                else
                    MoveBottomDialogControlsDown(child, thresholdTop - child.Top, offset);
            }
        }

        /// <summary>
        /// A button counts when its DialogResult is OK, Cancel, Yes or No, or when its trimmed,
        /// lower-cased caption is in a fixed set of OK/save/cancel captions; a null caption is
        /// treated as empty.
        /// </summary>
        private bool IsDialogButton(Button button)
        {
            if (button == null)
                return false;

            if (button.DialogResult == DialogResult.OK ||
                button.DialogResult == DialogResult.Cancel ||
                button.DialogResult == DialogResult.Yes ||
                button.DialogResult == DialogResult.No)
                return true;

            string text = button.Text == null ? string.Empty : button.Text.Trim().ToLowerInvariant();
            return text == "ok" || text == "save" || text == "cancel" || text == "mentés" || text == "mégse";
        }

        /// <summary>
        /// Forwards with allowManualPosition false, so only a GPS fix can supply the position here.
        /// </summary>
        private bool TryBuildGpsAprsPreviewLine(bool radioPacket, out string previewLine, out string errorText)
        {
            return TryBuildGpsAprsPreviewLine(radioPacket, false, out previewLine, out errorText);
        }

        /// <summary>
        /// Returns false with a prefixed errorText when the callsign or the position is unusable;
        /// otherwise previewLine holds a complete packet line and errorText stays empty.
        /// </summary>
        private bool TryBuildGpsAprsPreviewLine(bool radioPacket, bool allowManualPosition, out string previewLine, out string errorText)
        {
            previewLine = string.Empty;
            errorText = string.Empty;

            string source = GetGpsAprsSourceCallsign();
            // GetGpsAprsSourceCallsign returns "NOCALL" for an empty local callsign, so this check
            // rejects both a missing callsign and that fallback.
            if (string.IsNullOrWhiteSpace(source) || string.Equals(NormalizeBaseCallsign(source), "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                errorText = "APRS preview failed: set local callsign first.";
                return false;
            }

            double latitude;
            double longitude;
            string positionError;
            if (!TryGetAprsBeaconCoordinates(allowManualPosition, out latitude, out longitude, out positionError))
            {
                errorText = "APRS preview failed: " + positionError;
                return false;
            }

            // For latitude 47.5 and longitude 19.25 the info begins "!4730.00N", then the symbol
            // table character, then "01915.00E" and the symbol code, followed by any expanded
            // beacon text.
            string info = BuildAprsPositionInfo(latitude, longitude, radioPacket);
            string path = radioPacket ? GetSelectedAprsRfPath() : "TCPIP*";
            // RF lines use the header built by BuildAprsHeader; APRS-IS lines are plain text in
            // the form SOURCE>APREAL,TCPIP*:info.
            previewLine = radioPacket
                ? BuildAprsHeader(source, "APREAL", path) + ":" + info
                : source + ">APREAL," + path + ":" + info;
            return true;
        }

        /// <summary>
        /// Builds a status report: the '&gt;' placed before the text is the APRS status data type
        /// identifier. The status text is sanitized first, so text that is only whitespace or line
        /// breaks is rejected as empty.
        /// </summary>
        private bool TryBuildAprsStatusLine(bool radioPacket, string statusText, out string aprsLine, out string errorText)
        {
            aprsLine = string.Empty;
            errorText = string.Empty;

            string source = GetGpsAprsSourceCallsign();
            if (string.IsNullOrWhiteSpace(source) || string.Equals(NormalizeBaseCallsign(source), "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                errorText = "APRS status send failed: set local callsign first.";
                return false;
            }

            string info = SanitizeAprsInfoField(statusText);
            if (string.IsNullOrWhiteSpace(info))
            {
                errorText = "APRS status send failed: empty status text.";
                return false;
            }

            string path = radioPacket ? GetSelectedAprsRfPath() : "TCPIP*";
            aprsLine = radioPacket
                ? BuildAprsHeader(source, "APREAL", path) + ":>" + info
                : source + ">APREAL," + path + ":>" + info;
            return true;
        }

        /// <summary>
        /// A GPS fix takes precedence: when a fix is flagged but its coordinates fail to parse,
        /// this fails without falling back to the manual position. The manual position is consulted
        /// only when there is no fix and allowManualPosition is true.
        /// </summary>
        private bool TryGetAprsBeaconCoordinates(bool allowManualPosition, out double latitude, out double longitude, out string errorText)
        {
            latitude = 0;
            longitude = 0;
            errorText = string.Empty;

            if (gpsHasFix)
            {
                if (TryParseGpsCoordinates(out latitude, out longitude))
                    return true;

                errorText = "valid GPS position is required.";
                return false;
            }

            if (!allowManualPosition)
            {
                errorText = "GPS fix is required.";
                return false;
            }

            if (TryParseManualAprsBeaconCoordinates(out latitude, out longitude))
                return true;

            errorText = "valid manual position is required.";
            return false;
        }

        /// <summary>
        /// Both texts must parse and fall inside -90..90 for latitude and -180..180 for longitude,
        /// bounds included. An out-of-range value returns false, although the out parameters still
        /// hold the parsed numbers.
        /// </summary>
        private bool TryParseManualAprsBeaconCoordinates(out double latitude, out double longitude)
        {
            latitude = 0;
            longitude = 0;

            if (!TryParseCoordinateText(aprsManualLatitudeText, out latitude))
                return false;

            if (!TryParseCoordinateText(aprsManualLongitudeText, out longitude))
                return false;

            return latitude >= -90.0 && latitude <= 90.0 && longitude >= -180.0 && longitude <= 180.0;
        }

        /// <summary>
        /// Allows the manual position, so this is true with no GPS fix as long as valid manual
        /// coordinates exist; the coordinates and error text are discarded.
        /// </summary>
        private bool HasAprsBeaconPosition()
        {
            double latitude;
            double longitude;
            string errorText;

            return TryGetAprsBeaconCoordinates(true, out latitude, out longitude, out errorText);
        }

        /// <summary>
        /// Falls back to the literal "NOCALL" when the normalized local callsign is empty, so
        /// callers never get an empty source.
        /// </summary>
        private string GetGpsAprsSourceCallsign()
        {
            string source = GetLocalCallsign();
            source = NormalizeCallsign(source);

            if (source.Length == 0)
                return "NOCALL";

            return source;
        }

        /// <summary>
        /// The extra text is appended directly with no separator, and it is at most 120 characters
        /// after sanitizing; blank extra text leaves only the mandatory position part.
        /// </summary>
        private string BuildAprsPositionInfo(double latitude, double longitude, bool radioPacket)
        {
            string mandatory = BuildAprsMandatoryPositionInfo(latitude, longitude);
            string template = radioPacket ? aprsRfMessageTemplate : aprsIsMessageTemplate;
            string expanded = ExpandAprsMessageTemplate(template);
            string extra = SanitizeAprsInfoField(expanded);

            if (string.IsNullOrWhiteSpace(extra))
                return mandatory;

            return mandatory + extra;
        }

        /// <summary>
        /// The '!' identifier marks a position report without timestamp; the layout is latitude,
        /// symbol table character, longitude, symbol code. NormalizeAprsSymbolCode must return at
        /// least two characters, because indexes 0 and 1 are read directly.
        /// </summary>
        private string BuildAprsMandatoryPositionInfo(double latitude, double longitude)
        {
            string aprsLatitude = FormatAprsLatitude(latitude);
            string aprsLongitude = FormatAprsLongitude(longitude);
            string symbol = NormalizeAprsSymbolCode(selectedAprsSymbolCode);
            char symbolTable = symbol[0];
            char symbolCode = symbol[1];

            return "!" + aprsLatitude + symbolTable + aprsLongitude + symbolCode;
        }

        /// <summary>
        /// Returns BetaLockedAprsBeaconText whatever template is passed in, so expansion always
        /// starts from that text.
        /// </summary>
        private string NormalizeAprsMessageTemplate(string template)
        {
            return BetaLockedAprsBeaconText;
        }

        /// <summary>
        /// Each position macro is removed wherever it appears, in any letter case; Regex.Escape
        /// makes the braces match literally. Null or empty input gives an empty string.
        /// </summary>
        private string RemoveAprsPositionMacrosFromTemplate(string template)
        {
            if (string.IsNullOrEmpty(template))
                return string.Empty;

            string text = template;
            text = Regex.Replace(text, Regex.Escape("{POSITION}"), string.Empty, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, Regex.Escape("{LAT}"), string.Empty, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, Regex.Escape("{LON}"), string.Empty, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, Regex.Escape("{LAT_DEC}"), string.Empty, RegexOptions.IgnoreCase);
            text = Regex.Replace(text, Regex.Escape("{LON_DEC}"), string.Empty, RegexOptions.IgnoreCase);
            return text;
        }

        /// <summary>
        /// All GPS-derived values are computed first and then substituted macro by macro. Values
        /// that cannot be parsed become "--", except {ALTITUDE}, which becomes an empty string.
        /// {GPS_DATE} is taken from the same gpsUtcTime value as {GPS_TIME}, gated by its own flag.
        /// </summary>
        private string ExpandAprsMessageTemplate(string template)
        {
            string normalizedTemplate = NormalizeAprsMessageTemplate(template);
            string courseSpeed = FormatAprsCourseAndSpeed();
            string altitudeExtension = FormatAprsAltitudeExtension();
            string gpsTimeText = gpsHasUtcTime
                ? gpsUtcTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC"
                : "--";
            string gpsDateText = gpsHasUtcDate
                ? gpsUtcTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "--";
            string accuracyText = FormatGpsEstimatedAccuracyText();

            string text = normalizedTemplate;
            text = ReplaceAprsTemplateMacro(text, "{CALLSIGN}", GetGpsAprsSourceCallsign());
            text = ReplaceAprsTemplateMacro(text, "{COURSE_SPEED}", courseSpeed);
            text = ReplaceAprsTemplateMacro(text, "{COURSE}", ExtractGpsNumberText(gpsCourseText));
            text = ReplaceAprsTemplateMacro(text, "{SPEED}", ExtractGpsNumberText(gpsSpeedText));
            text = ReplaceAprsTemplateMacro(text, "{ALTITUDE}", altitudeExtension);
            text = ReplaceAprsTemplateMacro(text, "{ALT_M}", ExtractGpsNumberText(gpsAltitudeText));
            text = ReplaceAprsTemplateMacro(text, "{HDOP}", ExtractGpsNumberText(gpsHdopText));
            text = ReplaceAprsTemplateMacro(text, "{VDOP}", ExtractGpsNumberText(gpsVdopText));
            text = ReplaceAprsTemplateMacro(text, "{PDOP}", ExtractGpsNumberText(gpsPdopText));
            text = ReplaceAprsTemplateMacro(text, "{ACCURACY}", accuracyText);
            text = ReplaceAprsTemplateMacro(text, "{SAT}", gpsSatelliteCount.ToString(CultureInfo.InvariantCulture));
            text = ReplaceAprsTemplateMacro(text, "{GPS_TIME}", gpsTimeText);
            text = ReplaceAprsTemplateMacro(text, "{GPS_DATE}", gpsDateText);
            text = ReplaceAprsTemplateMacro(text, "{RECEIVER}", gpsReceiverText);
            return text;
        }

        /// <summary>
        /// A MatchEvaluator makes the replacement literal: passing the string directly would let
        /// "$" sequences in GPS or receiver text act as regex substitutions. A null replacement
        /// removes the macro.
        /// </summary>
        private string ReplaceAprsTemplateMacro(string text, string macroName, string replacement)
        {
            string safeReplacement = replacement == null ? string.Empty : replacement;
            return Regex.Replace(
                text,
                Regex.Escape(macroName),
                new MatchEvaluator(delegate(Match match) { return safeReplacement; }),
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Reduces a GPS display text to its leading number with at most two decimals and invariant
        /// formatting; "12,5 km/h" becomes "12.5". Unparsable or "--" text gives "--".
        /// </summary>
        private string ExtractGpsNumberText(string text)
        {
            double value;
            if (!TryParseGpsNumberPrefix(text, out value))
                return "--";

            return value.ToString("0.##", CultureInfo.InvariantCulture);
        }

        private string SanitizeAprsInfoField(string info)
        {
            if (string.IsNullOrWhiteSpace(info))
                return string.Empty;

            // Line breaks become spaces so the info field cannot split the packet into several
            // lines.
            string clean = info.Replace("\r", " ").Replace("\n", " ").Trim();

            // Caps the cleaned text at 120 characters; any longer text is cut, not rejected.
            if (clean.Length > 120)
                clean = clean.Substring(0, 120);

            return clean;
        }

        /// <summary>
        /// Produces DDMM.mm plus N or S using two-digit degrees. For 47.5 this gives degrees 47 and
        /// minutes 30.00, so "4730.00N". Rounding to two decimals can reach 60, which is carried
        /// into degrees: 47.99999 gives minutes 59.9994, rounded to 60.00, so the output is
        /// "4800.00N".
        /// </summary>
        private string FormatAprsLatitude(double latitude)
        {
            char hemisphere = latitude < 0 ? 'S' : 'N';
            double value = Math.Abs(latitude);
            int degrees = (int)Math.Floor(value);
            double minutes = Math.Round((value - degrees) * 60.0, 2);

            if (minutes >= 60.0)
            {
                degrees++;
                minutes = 0.0;
            }

            return degrees.ToString("00", CultureInfo.InvariantCulture) + minutes.ToString("00.00", CultureInfo.InvariantCulture) + hemisphere;
        }

        /// <summary>
        /// Same as the latitude form but with three-digit degrees and E or W: 19.25 gives
        /// "01915.00E", and -0.5 gives "00030.00W".
        /// </summary>
        private string FormatAprsLongitude(double longitude)
        {
            char hemisphere = longitude < 0 ? 'W' : 'E';
            double value = Math.Abs(longitude);
            int degrees = (int)Math.Floor(value);
            double minutes = Math.Round((value - degrees) * 60.0, 2);

            if (minutes >= 60.0)
            {
                degrees++;
                minutes = 0.0;
            }

            return degrees.ToString("000", CultureInfo.InvariantCulture) + minutes.ToString("00.00", CultureInfo.InvariantCulture) + hemisphere;
        }

        /// <summary>
        /// Produces the APRS course/speed extension "CCC/SSS". Speed comes from gpsSpeedKnotsValue
        /// unless it is NaN; otherwise the speed text is read as km/h and divided by 1.852 km per
        /// nautical mile, so 22.2 km/h becomes 11.99, rounded to 12.
        /// </summary>
        private string FormatAprsCourseAndSpeed()
        {
            int course = 0;
            int speedKnots = 0;

            double courseValue;
            if (TryParseGpsNumberPrefix(gpsCourseText, out courseValue))
                course = (int)Math.Round(courseValue);

            if (!double.IsNaN(gpsSpeedKnotsValue))
            {
                speedKnots = (int)Math.Round(gpsSpeedKnotsValue);
            }
            else
            {
                double speedKmh;
                if (TryParseGpsNumberPrefix(gpsSpeedText, out speedKmh))
                    speedKnots = (int)Math.Round(speedKmh / 1.852);
            }

            // A negative course is clamped to 0 rather than wrapped, while values of 360 and above
            // wrap: 365.4 rounds to 365 and ends as "005". Speed is clamped to 0..999 to fit three
            // digits.
            if (course < 0)
                course = 0;

            while (course >= 360)
                course -= 360;

            if (speedKnots < 0)
                speedKnots = 0;

            if (speedKnots > 999)
                speedKnots = 999;

            return course.ToString("000", CultureInfo.InvariantCulture) + "/" + speedKnots.ToString("000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Produces the "/A=" altitude comment in whole feet, six digits wide: 100 m becomes 328.08
        /// ft, rounded to "/A=000328". Negative altitudes clamp to 0 and the value is capped at
        /// 999999. An unparsable altitude gives an empty string, so no extension is added.
        /// </summary>
        private string FormatAprsAltitudeExtension()
        {
            double altitudeMeters;
            if (!TryParseGpsNumberPrefix(gpsAltitudeText, out altitudeMeters))
                return string.Empty;

            int altitudeFeet = (int)Math.Round(altitudeMeters * 3.280839895);
            if (altitudeFeet < 0)
                altitudeFeet = 0;
            if (altitudeFeet > 999999)
                altitudeFeet = 999999;

            return "/A=" + altitudeFeet.ToString("000000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Commas become dots before matching, then the first signed decimal number in the text is
        /// parsed with the invariant culture, so "Alt: 123,4 m" yields 123.4. Blank, "--" or
        /// digit-free text returns false with value 0.
        /// </summary>
        private bool TryParseGpsNumberPrefix(string text, out double value)
        {
            value = 0.0;

            if (string.IsNullOrWhiteSpace(text) || text.Trim() == "--")
                return false;

            Match match = Regex.Match(text.Replace(',', '.'), @"[-+]?\d+(?:\.\d+)?");
            if (!match.Success)
                return false;

            return double.TryParse(match.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Returns everything after the first colon. When there is no colon, or the colon is the
        /// last character, the whole line comes back unchanged.
        /// </summary>
        private string ExtractAprsInfoField(string previewLine)
        {
            if (string.IsNullOrWhiteSpace(previewLine))
                return string.Empty;

            int separator = previewLine.IndexOf(':');
            if (separator < 0 || separator + 1 >= previewLine.Length)
                return previewLine;

            return previewLine.Substring(separator + 1);
        }

        /// <summary>
        /// Rows are time-stamped in UTC as HH:mm:ss. While the monitor is paused they are queued in
        /// pausedPacketMonitorRows instead of the grid, and nothing happens when the grid does not
        /// exist.
        /// </summary>
        private void AddGpsAprsPreviewToPacketMonitor(string from, string to, string via, string type, string info)
        {
            if (packetMonitorGrid == null)
                return;

            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string[] row = new string[] { time, from, to, via, type, info };

            if (packetMonitorPaused)
            {
                pausedPacketMonitorRows.Add(row);
                return;
            }

            AddPacketMonitorRowToGrid(row);
        }

        private void MenuGpsPortItem_Click(object sender, EventArgs e)
        {
            ShowGpsPortSetupDialog();
        }

        /// <summary>
        /// Starts horizontally centred over the form and 72 pixels below its top, then clamps into
        /// the screen's working area with a 10-pixel margin. The left and top clamps run last, so a
        /// dialog larger than the area is pinned to the left and top margins.
        /// </summary>
        private Point GetGpsSetupDialogLocation(Size dialogSize)
        {
            Rectangle workingArea = Screen.FromControl(this).WorkingArea;
            int left = Left + Math.Max(0, (Width - dialogSize.Width) / 2);
            int top = Top + 72;

            if (left + dialogSize.Width > workingArea.Right - 10)
                left = workingArea.Right - dialogSize.Width - 10;

            if (left < workingArea.Left + 10)
                left = workingArea.Left + 10;

            if (top + dialogSize.Height > workingArea.Bottom - 10)
                top = workingArea.Bottom - dialogSize.Height - 10;

            if (top < workingArea.Top + 10)
                top = workingArea.Top + 10;

            return new Point(left, top);
        }

        /// <summary>
        /// The dialog is built in code, and the using blocks dispose it and every control on every
        /// exit path. Each label sits at x 12 with its field at x 120, rows 35 pixels apart, except
        /// the passcode pair, which shares the path row.
        /// </summary>
        private void ShowGpsPortSetupDialog()
        {
            using (Form dialog = new Form())
            using (Label portLabel = new Label())
            using (ComboBox portBox = new ComboBox())
            using (Label baudLabel = new Label())
            using (ComboBox baudBox = new ComboBox())
            using (Label aprsIsLabel = new Label())
            using (TextBox aprsIsBox = new TextBox())
            using (Label aprsPortLabel = new Label())
            using (TextBox aprsPortBox = new TextBox())
            using (Label pathLabel = new Label())
            using (ComboBox pathBox = new ComboBox())
            using (Label passcodeLabel = new Label())
            using (TextBox passcodeBox = new TextBox())
            using (Button okButton = new Button())
            using (Button cancelButton = new Button())
            {
                dialog.Text = "GPS/APRS settings";
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.StartPosition = FormStartPosition.Manual;
                dialog.MinimizeBox = false;
                dialog.MaximizeBox = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(520, 235);

                portLabel.Text = "GPS port:";
                portLabel.AutoSize = true;
                portLabel.Location = new Point(12, 18);

                portBox.DropDownStyle = ComboBoxStyle.DropDownList;
                portBox.Location = new Point(120, 14);
                portBox.Width = 380;
                foreach (string portName in GetAvailableGpsPortNames())
                    portBox.Items.Add(portName);
                string normalizedGpsPort = NormalizeGpsPortSelection(selectedGpsPort);
                // A saved port that is not among the currently available names falls back to the
                // "Disabled" entry.
                portBox.SelectedItem = portBox.Items.Contains(normalizedGpsPort) ? normalizedGpsPort : "Disabled";

                baudLabel.Text = "Baud rate:";
                baudLabel.AutoSize = true;
                baudLabel.Location = new Point(12, 53);

                baudBox.DropDownStyle = ComboBoxStyle.DropDownList;
                baudBox.Location = new Point(120, 49);
                baudBox.Width = 380;
                foreach (int baudRate in new int[] { 4800, 9600, 19200, 38400, 57600, 115200 })
                    baudBox.Items.Add(baudRate.ToString(CultureInfo.InvariantCulture));
                string selectedBaud = selectedGpsBaudRate.ToString(CultureInfo.InvariantCulture);
                // A saved baud rate outside the standard list is appended so the current setting
                // stays selectable instead of being lost.
                if (!baudBox.Items.Contains(selectedBaud))
                    baudBox.Items.Add(selectedBaud);
                baudBox.SelectedItem = selectedBaud;

                aprsIsLabel.Text = "APRS-IS:";
                aprsIsLabel.AutoSize = true;
                aprsIsLabel.Location = new Point(12, 88);

                aprsIsBox.Location = new Point(120, 84);
                aprsIsBox.Width = 380;
                aprsIsBox.Text = aprsIsServer;

                aprsPortLabel.Text = "APRS-IS port:";
                aprsPortLabel.AutoSize = true;
                aprsPortLabel.Location = new Point(12, 123);

                aprsPortBox.Location = new Point(120, 119);
                aprsPortBox.Width = 380;
                aprsPortBox.Text = aprsIsPort.ToString(CultureInfo.InvariantCulture);

                pathLabel.Text = "Path:";
                pathLabel.AutoSize = true;
                pathLabel.Location = new Point(12, 158);

                pathBox.DropDownStyle = ComboBoxStyle.DropDownList;
                pathBox.Location = new Point(120, 154);
                pathBox.Width = 180;
                pathBox.BackColor = Color.White;
                pathBox.ForeColor = Color.Black;
                pathBox.Enabled = true;
                ApplyActiveDropDownListStyle(pathBox);
                FillAprsRfPathComboBox(pathBox);

                passcodeLabel.Text = "Passcode:";
                passcodeLabel.AutoSize = true;
                passcodeLabel.Location = new Point(315, 158);

                passcodeBox.Location = new Point(385, 154);
                passcodeBox.Width = 115;
                // The passcode is display-only: read-only and disabled, so the user cannot edit it
                // here.
                passcodeBox.Text = BuildAprsIsPasscodeDisplayText();
                passcodeBox.ReadOnly = true;
                passcodeBox.Enabled = false;

                okButton.Text = "OK";
                okButton.DialogResult = DialogResult.OK;
                okButton.Location = new Point(344, 198);
                okButton.Width = 75;

                cancelButton.Text = "Cancel";
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Location = new Point(425, 198);
                cancelButton.Width = 75;

                dialog.Controls.Add(portLabel);
                dialog.Controls.Add(portBox);
                dialog.Controls.Add(baudLabel);
                dialog.Controls.Add(baudBox);
                dialog.Controls.Add(aprsIsLabel);
                dialog.Controls.Add(aprsIsBox);
                dialog.Controls.Add(aprsPortLabel);
                dialog.Controls.Add(aprsPortBox);
                dialog.Controls.Add(pathLabel);
                dialog.Controls.Add(pathBox);
                dialog.Controls.Add(passcodeLabel);
                dialog.Controls.Add(passcodeBox);
                dialog.Controls.Add(okButton);
                dialog.Controls.Add(cancelButton);
                dialog.AcceptButton = okButton;
                dialog.CancelButton = cancelButton;
                // Placement uses dialog.Size, which includes borders and caption, and must come
                // after ClientSize is set so the clamping sees the real outer size.
                dialog.Location = GetGpsSetupDialogLocation(dialog.Size);

                // Any result other than OK, such as Cancel or closing the window, leaves all
                // settings unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                // The chosen values are read from the controls before the using blocks dispose
                // them.
                ApplyGpsSetupSelection(portBox, baudBox, aprsIsBox, aprsPortBox, null, null, null, pathBox);
            }

        }

        private void BtnBeaconCombinedSetup_Click(object sender, EventArgs e)
        {
            ShowUnifiedBeaconSetupDialog();
        }
    }
}
