using System;
using System.IO.Ports;
using System.Net.Sockets;
using System.Collections.Generic;
using System.Media;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Accepts only text that starts with '$'. A sentence with no '*' carries no checksum and
        /// counts as valid. Otherwise it XORs every character between '$' and '*' and compares that
        /// with the two hex digits after '*'. For example, "$AB*03" gives 0x41 ^ 0x42 = 0x03, which
        /// is "03" and passes. The sentence must not be null, because StartsWith would throw.
        /// </summary>
        private bool IsValidNmeaSentence(string sentence)
        {
            if (!sentence.StartsWith("$"))
            {
                return false;
            }

            int starIndex = sentence.IndexOf('*');

            if (starIndex < 0)
            {
                return true;
            }

            // Needs two characters after '*'. For "$GPGGA*4" the star is at index 6 and 6 + 2 >=
            // 8, so the sentence is rejected before Substring can run out of range.
            if (starIndex + 2 >= sentence.Length)
            {
                return false;
            }

            int calculated = 0;

            // Starts at index 1 so the leading '$' stays out of the XOR, and stops before '*' so
            // the checksum itself is excluded.
            for (int i = 1; i < starIndex; i++)
            {
                calculated ^= sentence[i];
            }

            // Formats the checksum as two uppercase hex digits, so a value below 16 keeps its
            // leading zero, as in "0A".
            string expected = calculated.ToString("X2", CultureInfo.InvariantCulture);
            string actual = sentence.Substring(starIndex + 1, 2).ToUpperInvariant();

            // Compares ignoring case, so lowercase checksum digits sent by a receiver still match.
            return string.Equals(expected, actual, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Cuts the text at the first '*', so field splitting never leaves "*hh" attached to the
        /// last field. Text without '*' comes back unchanged.
        /// </summary>
        private string RemoveNmeaChecksum(string sentence)
        {
            int starIndex = sentence.IndexOf('*');

            if (starIndex >= 0)
            {
                return sentence.Substring(0, starIndex);
            }

            return sentence;
        }

        /// <summary>
        /// Expects fields[0] to hold the sentence name and at least ten fields, so indices 1–9
        /// exist. Each value is written only when its field parses, so a blank position or altitude
        /// keeps the previous text on screen. Returns true even when some fields were empty.
        /// </summary>
        private bool ParseGgaSentence(string[] fields)
        {
            if (fields.Length < 10)
            {
                return false;
            }

            // GGA has no date, so an empty date is passed and the time is combined with the last
            // known GPS date or today's UTC date.
            UpdateGpsUtcTimeFromNmea(fields[1], string.Empty);

            double latitude;
            double longitude;

            if (TryParseNmeaPosition(fields[2], fields[3], fields[4], fields[5], out latitude, out longitude))
            {
                gpsLatitudeText = FormatDecimalCoordinate(latitude, true);
                gpsLongitudeText = FormatDecimalCoordinate(longitude, false);
            }

            // An empty or non-numeric quality field parses to 0, which clears the fix flag.
            int quality = ParseIntField(fields[6]);
            gpsFixQualityCode = quality;
            gpsHasFix = quality > 0;

            // Negative counts are clamped to 0. The displayed count is then chosen again, because
            // it depends on both the fix flag and the used and in-view counts.
            gpsSatellitesUsedCount = Math.Max(0, ParseIntField(fields[7]));
            UpdateDisplayedGpsSatelliteCount();

            UpdateGpsHdopValue(fields[8]);
            // Rebuilt after the HDOP update because the quality text is the accuracy estimate
            // derived from HDOP.
            gpsFixQualityText = BuildGpsFixQualityText();

            double altitude;

            if (TryParseDoubleField(fields[9], out altitude))
            {
                // Uses one decimal with the invariant culture, so "545.43" shows as "545.4 m"
                // whatever the system locale.
                gpsAltitudeText = altitude.ToString("0.0", CultureInfo.InvariantCulture) + " m";
            }

            return true;
        }

        /// <summary>
        /// Needs fields 1–9: time, status, latitude, hemisphere, longitude, hemisphere, speed,
        /// course and date. Unlike GGA, RMC supplies a date, so the UTC clock gets a full date
        /// here.
        /// </summary>
        private bool ParseRmcSentence(string[] fields)
        {
            if (fields.Length < 10)
            {
                return false;
            }

            UpdateGpsUtcTimeFromNmea(fields[1], fields[9]);

            // Only status "A" counts as active. Any other status, such as "V", drops the fix and
            // resets the quality code, even if GGA reported one earlier.
            bool active = string.Equals(fields[2], "A", StringComparison.OrdinalIgnoreCase);
            if (!active)
            {
                gpsHasFix = false;
                gpsFixQualityCode = 0;
                gpsFixQualityText = BuildGpsFixQualityText();
            }

            double latitude;
            double longitude;

            if (active && TryParseNmeaPosition(fields[3], fields[4], fields[5], fields[6], out latitude, out longitude))
            {
                gpsHasFix = true;
                // Keeps a higher code already set by GGA, such as 2 for DGPS, and raises the code
                // to 1 only when no quality was known.
                if (gpsFixQualityCode <= 0)
                {
                    gpsFixQualityCode = 1;
                }
                gpsFixQualityText = BuildGpsFixQualityText();
                gpsLatitudeText = FormatDecimalCoordinate(latitude, true);
                gpsLongitudeText = FormatDecimalCoordinate(longitude, false);
            }

            double speedKnots;

            if (TryParseDoubleField(fields[7], out speedKnots))
            {
                gpsSpeedKnotsValue = speedKnots;
                // Converts knots to km/h with 1.852 km per nautical mile. For example, 10 knots
                // becomes 18.52, shown as "18.5 km/h". The raw knots value is also kept in its own
                // field.
                gpsSpeedKmhValue = speedKnots * 1.852;
                gpsSpeedText = gpsSpeedKmhValue.ToString("0.0", CultureInfo.InvariantCulture) + " km/h";
            }

            double course;

            if (TryParseDoubleField(fields[8], out course))
            {
                // Rounds the course to whole degrees, so 84.6 shows as "85°".
                gpsCourseText = course.ToString("0", CultureInfo.InvariantCulture) + "°";
            }

            if (!string.IsNullOrWhiteSpace(fields[9]))
            {
                gpsDateText = FormatNmeaDate(fields[9]);
            }

            UpdateDisplayedGpsSatelliteCount();

            return true;
        }

        /// <summary>
        /// Needs at least 18 fields because PDOP, HDOP and VDOP sit at indices 15, 16 and 17.
        /// Unparsable values show as "--".
        /// </summary>
        private bool ParseGsaSentence(string[] fields)
        {
            if (fields.Length < 18)
            {
                return false;
            }

            gpsPdopText = FormatNumberField(fields[15], string.Empty, 1);
            UpdateGpsHdopValue(fields[16]);
            gpsVdopText = FormatNumberField(fields[17], string.Empty, 1);
            gpsFixQualityText = BuildGpsFixQualityText();

            return true;
        }

        /// <summary>
        /// Only the total in-view count in field 3 is read, so any GSV message of a multi-part set
        /// updates it the same way. Negative values are clamped to 0.
        /// </summary>
        private bool ParseGsvSentence(string[] fields)
        {
            if (fields.Length < 4)
            {
                return false;
            }

            int satellitesInView = ParseIntField(fields[3]);
            if (satellitesInView < 0)
            {
                satellitesInView = 0;
            }

            gpsSatellitesInViewCount = satellitesInView;
            UpdateDisplayedGpsSatelliteCount();

            return true;
        }

        /// <summary>
        /// Prefers satellites used in the solution while there is a fix and that count is positive.
        /// Otherwise it uses satellites in view when positive, and otherwise the used count, which
        /// may be 0. For example, with no fix, 0 used and 12 in view, the display shows 12.
        /// </summary>
        private void UpdateDisplayedGpsSatelliteCount()
        {
            if (gpsHasFix && gpsSatellitesUsedCount > 0)
            {
                gpsSatelliteCount = gpsSatellitesUsedCount;
                return;
            }

            if (gpsSatellitesInViewCount > 0)
            {
                gpsSatelliteCount = gpsSatellitesInViewCount;
                return;
            }

            gpsSatelliteCount = gpsSatellitesUsedCount;
        }

        /// <summary>
        /// Reads hhmmss from the first six characters and ignores any fractional seconds. The time
        /// is placed on the date from a valid ddmmyy field if given, else on the last GPS date,
        /// else on the system's current UTC date. Too-short or non-numeric time text leaves the
        /// stored time unchanged.
        /// </summary>
        private void UpdateGpsUtcTimeFromNmea(string timeField, string dateField)
        {
            if (string.IsNullOrWhiteSpace(timeField) || timeField.Length < 6)
            {
                return;
            }

            int hour;
            int minute;
            int second;

            if (!int.TryParse(timeField.Substring(0, 2), out hour) ||
                !int.TryParse(timeField.Substring(2, 2), out minute) ||
                !int.TryParse(timeField.Substring(4, 2), out second))
            {
                return;
            }

            // Without any GPS date so far, the system UTC date is used, but gpsHasUtcDate stays
            // false, so the date still shows as "--".
            DateTime datePart = gpsHasUtcDate ? gpsUtcTime.Date : DateTime.UtcNow.Date;

            int day;
            int month;
            int year;

            if (!string.IsNullOrWhiteSpace(dateField) && dateField.Length >= 6)
            {
                if (int.TryParse(dateField.Substring(0, 2), out day) &&
                    int.TryParse(dateField.Substring(2, 2), out month) &&
                    int.TryParse(dateField.Substring(4, 2), out year))
                {
                    // Pivots two-digit years at 80: "99" becomes 1999 and "24" becomes 2024. For
                    // example, "150324" gives 15 March 2024.
                    year += year >= 80 ? 1900 : 2000;

                    try
                    {
                        datePart = new DateTime(year, month, day, 0, 0, 0, DateTimeKind.Utc);
                        gpsHasUtcDate = true;
                    }
                    catch
                    {
                        // An impossible date, such as month 13 or 31 February, makes the DateTime
                        // constructor throw. The previous date source is then used instead.
                        datePart = gpsHasUtcDate ? gpsUtcTime.Date : DateTime.UtcNow.Date;
                    }
                }
            }

            try
            {
                // Adds the time of day to the chosen date. Any exception leaves the earlier time
                // and flag as they were.
                gpsUtcTime = datePart.Add(new TimeSpan(hour, minute, second));
                gpsHasUtcTime = true;
            }
            catch
            {
            }
        }

        /// <summary>
        /// Both coordinates must parse, or the method returns false with both outputs left at 0.
        /// Hemisphere "S" or "W" negates the value, and any other hemisphere text, including empty,
        /// keeps it positive. Results outside ±90 latitude or ±180 longitude are rejected.
        /// </summary>
        private bool TryParseNmeaPosition(
            string latitudeField,
            string latitudeHemisphere,
            string longitudeField,
            string longitudeHemisphere,
            out double latitude,
            out double longitude)
        {
            latitude = 0;
            longitude = 0;

            double latitudeValue;

            if (!TryParseNmeaCoordinate(latitudeField, out latitudeValue))
            {
                return false;
            }

            double longitudeValue;

            if (!TryParseNmeaCoordinate(longitudeField, out longitudeValue))
            {
                return false;
            }

            if (string.Equals(latitudeHemisphere, "S", StringComparison.OrdinalIgnoreCase))
            {
                latitudeValue = -latitudeValue;
            }

            if (string.Equals(longitudeHemisphere, "W", StringComparison.OrdinalIgnoreCase))
            {
                longitudeValue = -longitudeValue;
            }

            if (latitudeValue < -90 || latitudeValue > 90 || longitudeValue < -180 || longitudeValue > 180)
            {
                return false;
            }

            latitude = latitudeValue;
            longitude = longitudeValue;

            return true;
        }

        /// <summary>
        /// Converts NMEA ddmm.mmmm or dddmm.mmmm to decimal degrees. The hundreds and above are
        /// whole degrees and the rest are minutes. For example, 4807.038 gives 48 degrees plus
        /// 7.038 / 60, which is 48.1173.
        /// </summary>
        private bool TryParseNmeaCoordinate(string text, out double coordinate)
        {
            coordinate = 0;

            double rawValue;

            if (!TryParseDoubleField(text, out rawValue))
            {
                return false;
            }

            double degrees = Math.Floor(rawValue / 100.0);
            double minutes = rawValue - degrees * 100.0;
            coordinate = degrees + minutes / 60.0;

            return true;
        }

        /// <summary>
        /// Returns 0 for empty, non-numeric or decimal text such as "1.5", so a missing field
        /// cannot be told apart from a real zero.
        /// </summary>
        private int ParseIntField(string text)
        {
            int value;

            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return value;
            }

            return 0;
        }

        /// <summary>
        /// Uses the invariant culture so '.' is always the decimal separator, as NMEA requires,
        /// even on systems whose locale uses a comma.
        /// </summary>
        private bool TryParseDoubleField(string text, out double value)
        {
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value);
        }

        /// <summary>
        /// Builds a fixed-decimal format, such as "0.00" for 2 or "0" for 0 and below. It returns
        /// "--" without the suffix when the text does not parse.
        /// </summary>
        private string FormatNumberField(string text, string suffix, int decimals)
        {
            double value;

            if (!TryParseDoubleField(text, out value))
            {
                return "--";
            }

            string format = decimals <= 0 ? "0" : "0." + new string('0', decimals);

            return value.ToString(format, CultureInfo.InvariantCulture) + suffix;
        }

        /// <summary>
        /// Shows the absolute value to six decimals with a hemisphere letter, so -122.5 as a
        /// longitude becomes "122.500000 W". Exactly zero is labelled N or E.
        /// </summary>
        private string FormatDecimalCoordinate(double value, bool latitude)
        {
            string hemisphere;

            if (latitude)
            {
                hemisphere = value < 0 ? "S" : "N";
            }
            else
            {
                hemisphere = value < 0 ? "W" : "E";
            }

            double absoluteValue = Math.Abs(value);

            return absoluteValue.ToString("0.000000", CultureInfo.InvariantCulture) + " " + hemisphere;
        }

        /// <summary>
        /// Only a positive, parsable HDOP is stored. Anything else sets NaN, which the accuracy
        /// formatter treats as unknown.
        /// </summary>
        private void UpdateGpsHdopValue(string hdopField)
        {
            double value;

            if (TryParseDoubleField(hdopField, out value) && value > 0.0)
            {
                gpsHdopValue = value;
                gpsHdopText = value.ToString("0.0", CultureInfo.InvariantCulture);
            }
            else
            {
                gpsHdopValue = double.NaN;
                gpsHdopText = "--";
            }
        }

        /// <summary>
        /// While there is a fix, the quality text is the estimated accuracy from HDOP. Without a
        /// fix, or without a usable HDOP, it is "--".
        /// </summary>
        private string BuildGpsFixQualityText()
        {
            string accuracy = FormatGpsEstimatedAccuracyText();

            if (gpsHasFix && accuracy.Length > 0)
            {
                return accuracy;
            }

            return "--";
        }

        /// <summary>
        /// Estimates horizontal error as HDOP × 5 metres. Below 10 m it shows one decimal and
        /// otherwise whole metres: HDOP 1.2 gives "±6.0 m" and HDOP 3 gives "±15 m". An unknown
        /// HDOP returns an empty string.
        /// </summary>
        private string FormatGpsEstimatedAccuracyText()
        {
            if (double.IsNaN(gpsHdopValue) || gpsHdopValue <= 0.0)
            {
                return string.Empty;
            }

            double meters = gpsHdopValue * 5.0;
            string format = meters < 10.0 ? "0.0" : "0";

            return "±" + meters.ToString(format, CultureInfo.InvariantCulture) + " m";
        }

        /// <summary>
        /// Maps GGA quality codes to labels. Codes without a case, such as 3 or 6, fall to the
        /// default, so 6 shows as "Fix 6".
        /// </summary>
        private string FormatGpsFixQualityBase(int quality)
        {
            switch (quality)
            {
                case 0:
                    return "No fix";

                case 1:
                    return "GPS fix";

                case 2:
                    return "DGPS fix";

                case 4:
                    return "RTK fixed";

                case 5:
                    return "RTK float";

                default:
                    return "Fix " + quality.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Shows "HH:mm:ss UTC / yyyy-MM-dd" once a time is known. The date part stays "--" until a
        /// real GPS date has arrived.
        /// </summary>
        private string BuildGpsTimeAndDateText()
        {
            if (!gpsHasUtcTime)
            {
                return "--";
            }

            string datePart = gpsHasUtcDate
                ? gpsUtcTime.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)
                : "--";

            return gpsUtcTime.ToString("HH:mm:ss", CultureInfo.InvariantCulture) + " UTC / " + datePart;
        }

        /// <summary>
        /// Turns ddmmyy into dd.mm.20yy, so "150324" becomes "15.03.2024". The year is always put
        /// in the 2000s, and text shorter than six characters gives "--".
        /// </summary>
        private string FormatNmeaDate(string dateField)
        {
            if (string.IsNullOrWhiteSpace(dateField) || dateField.Length < 6)
            {
                return "--";
            }

            return dateField.Substring(0, 2) + "." + dateField.Substring(2, 2) + ".20" + dateField.Substring(4, 2);
        }

        private string BuildGpsTncStatusText()
        {
            // Produces text such as "Fix (sat 8)" or "Search (sat 0)" from the fix flag and the
            // displayed satellite count.
            return (gpsHasFix ? "Fix" : "Search") + " (sat " + gpsSatelliteCount.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Shows GPS UTC time once any NMEA time has been parsed. Before that it falls back to the
        /// computer's local clock, marked with a different symbol.
        /// </summary>
        private string BuildGpsClockStatusText()
        {
            if (gpsHasUtcTime)
            {
                return "🛰 " + gpsUtcTime.ToString("HH:mm:ss") + " UTC";
            }

            return "💻 " + DateTime.Now.ToString("HH:mm:ss");
        }

        /// <summary>
        /// Needs a host control, and does nothing if none is found. The view is created once and
        /// reused, but its data is reloaded from the database on every show. Every other child of
        /// the host is hidden rather than removed, so hiding the view later can make them visible
        /// again.
        /// </summary>
        private void ShowHeardMainView()
        {
            Control host = GetHeardMainViewHost();
            if (host == null)
            {
                return;
            }

            // Subscribes the toolbar auto-hide before showing, so clicking any other toolbar
            // button returns from this view.
            EnsureHeardMainToolbarHideWired();

            if (heardMainView == null)
            {
                heardMainView = new HeardMainView();
            }

            heardMainView.Dock = DockStyle.Fill;
            heardMainView.ReloadFromDatabase();

            // Layout is suspended while children change visibility and the view is added, and one
            // full layout runs at ResumeLayout.
            host.SuspendLayout();

            foreach (Control child in host.Controls)
            {
                if (!object.ReferenceEquals(child, heardMainView))
                {
                    child.Visible = false;
                }
            }

            if (!host.Controls.Contains(heardMainView))
            {
                host.Controls.Add(heardMainView);
            }

            heardMainView.Visible = true;
            heardMainView.BringToFront();
            heardMainView.FocusMainGrid();

            host.ResumeLayout(true);

            // Switches off the monitor view and refreshes the status bar, because the heard view
            // now covers the main area.
            SetMonitorViewActive(false);
            UpdateStatusForSelectedTab();
        }

        /// <summary>
        /// Prefers the left panel of the vertical split, then the parent of the content host, then
        /// the content host itself. The result is null only when none of these exist.
        /// </summary>
        private Control GetHeardMainViewHost()
        {
            if (mainVerticalSplit != null && mainVerticalSplit.Panel1 != null)
            {
                return mainVerticalSplit.Panel1;
            }

            if (mainContentHost != null && mainContentHost.Parent != null)
            {
                return mainContentHost.Parent;
            }

            return mainContentHost;
        }

        /// <summary>
        /// Does nothing if the view was never created or is already hidden. Every sibling in the
        /// host is made visible again, whatever its visibility was before the view was shown.
        /// </summary>
        private void HideHeardMainView()
        {
            if (heardMainView == null || !heardMainView.Visible)
            {
                return;
            }

            // With no parent there are no siblings to restore, so only the view itself is hidden.
            Control host = heardMainView.Parent;
            if (host == null)
            {
                heardMainView.Visible = false;
                return;
            }

            host.SuspendLayout();

            heardMainView.Visible = false;

            foreach (Control child in host.Controls)
            {
                if (!object.ReferenceEquals(child, heardMainView))
                {
                    child.Visible = true;
                }
            }

            host.ResumeLayout(true);
        }


        /// <summary>
        /// The flag keeps the handler from being added again on each show, which would make it run
        /// several times per click. If the toolbar does not exist yet, the flag stays false and a
        /// later call tries again.
        /// </summary>
        private void EnsureHeardMainToolbarHideWired()
        {
            if (heardMainToolbarHideWired || mainToolStrip == null)
            {
                return;
            }

            mainToolStrip.ItemClicked += MainToolStrip_HeardMainViewAutoHide;
            heardMainToolbarHideWired = true;
        }

        // Clicking any other main toolbar button returns from HeardMainView.
        private void MainToolStrip_HeardMainViewAutoHide(object sender, ToolStripItemClickedEventArgs e)
        {
            // Clicks on btnHeard are ignored here, so that button's own handling decides whether
            // the view stays.
            if (e == null || object.ReferenceEquals(e.ClickedItem, btnHeard))
            {
                return;
            }

            HideHeardMainView();
        }

        private void BeginInformationFrameRetry(
            string callsign,
            string viaPath,
            string info,
            string time,
            string firstTerminalText)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return;
            }

            if (informationRetryStates.ContainsKey(normalizedCallsign))
            {
                EnqueueInformationFrame(normalizedCallsign, viaPath, info, time, "waiting RR from " + normalizedCallsign);
                return;
            }

            if (informationRemoteNotReadyStations.Contains(normalizedCallsign))
            {
                EnqueueInformationFrame(normalizedCallsign, viaPath, info, time, normalizedCallsign + " is RNR, remote not ready");
                return;
            }

            StartInformationFrameRetryNow(normalizedCallsign, viaPath, info, time, firstTerminalText);
        }

        private void StartInformationFrameRetryNow(
            string callsign,
            string viaPath,
            string info,
            string time,
            string firstTerminalText)
        {
            // Sends as the local station and marks the frame as not belonging to BBS transport, so
            // acknowledgement leads on to this station's queued frames.
            StartInformationFrameRetryNowWithSource(
                GetLocalCallsign(),
                callsign,
                viaPath,
                info,
                time,
                firstTerminalText,
                false);
        }


        /// <summary>
        /// Unlike the normal path, this never queues. It returns false when a frame is already
        /// pending or the station is RNR, so the caller keeps the data. It returns true once the
        /// frame has been sent and a retry state created.
        /// </summary>
        private bool BeginBbsInformationFrameRetry(
            string fromCallsign,
            string callsign,
            string viaPath,
            string info,
            string time,
            string firstTerminalText)
        {
            string cleanCallsign = NormalizeCallsign(callsign);

            if (cleanCallsign.Length == 0)
            {
                return false;
            }

            if (informationRetryStates.ContainsKey(cleanCallsign) ||
                informationRemoteNotReadyStations.Contains(cleanCallsign))
            {
                return false;
            }

            StartInformationFrameRetryNowWithSource(
                fromCallsign,
                cleanCallsign,
                viaPath,
                info,
                time,
                firstTerminalText,
                true);

            return true;
        }

        private void StartInformationFrameRetryNowWithSource(
            string fromCallsign,
            string callsign,
            string viaPath,
            string info,
            string time,
            string firstTerminalText,
            bool bbsTransportFrame)
        {
            string cleanCallsign = NormalizeCallsign(callsign);

            if (cleanCallsign.Length == 0)
            {
                return;
            }

            string cleanFromCallsign = NormalizeCallsign(fromCallsign);

            // An empty source callsign falls back to the local station callsign.
            if (cleanFromCallsign.Length == 0)
            {
                cleanFromCallsign = NormalizeCallsign(GetLocalCallsign());
            }

            // N(S) and N(R) are taken once here and stored in the state, so every retransmission
            // of this frame carries the same sequence numbers.
            int sendSequence = GetNextAx25SendSequence(cleanCallsign);
            int receiveSequence = GetAx25ReceiveSequence(cleanCallsign);

            InformationRetryState state = new InformationRetryState(
                cleanFromCallsign,
                NormalizeViaPath(viaPath),
                info ?? string.Empty,
                firstTerminalText ?? string.Empty,
                sendSequence,
                receiveSequence,
                bbsTransportFrame);

            // Assigning through the indexer replaces any state already held for this station.
            // Callers check for an existing state before calling this.
            informationRetryStates[cleanCallsign] = state;
            // The first send counts as attempt 1 and schedules the first retry one interval from
            // now. The timer is started afterwards so it can see the new state.
            QueueInformationFrameAttempt(cleanCallsign, state, time, false);
            StartInformationRetryTimer();
        }

        /// <summary>
        /// Queues are created for a station only when needed. Once a station holds
        /// InformationQueueMaxMessages frames, new ones are refused with a warning. Otherwise the
        /// terminal shows the count and limit, for example "2/limit waiting", plus the reason.
        /// </summary>
        private void EnqueueInformationFrame(string callsign, string viaPath, string info, string time, string reason)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return;
            }

            if (!queuedInformationFrames.ContainsKey(normalizedCallsign))
            {
                queuedInformationFrames[normalizedCallsign] = new Queue<QueuedInformationFrame>();
            }

            if (queuedInformationFrames[normalizedCallsign].Count >= InformationQueueMaxMessages)
            {
                AddTerminalToTab(
                    normalizedCallsign,
                    time + "  *** I QUEUE full for " + normalizedCallsign + " - message not queued",
                    TerminalWarningColor());

                return;
            }

            queuedInformationFrames[normalizedCallsign].Enqueue(new QueuedInformationFrame(
                NormalizeViaPath(viaPath),
                info ?? string.Empty));

            AddTerminalToTab(
                normalizedCallsign,
                time + "  *** I QUEUE queued to " + normalizedCallsign + " - " +
                queuedInformationFrames[normalizedCallsign].Count.ToString() + "/" +
                InformationQueueMaxMessages.ToString() + " waiting, " + reason,
                TerminalBlueColor());
        }

        /// <summary>
        /// Returns false, and sends nothing, while a frame is still pending, the station is RNR, or
        /// nothing is queued. Frames leave in first-in, first-out order. A queue that becomes empty
        /// is removed so the dictionary holds only stations that still have work.
        /// </summary>
        private bool TryStartNextQueuedInformationFrame(string callsign, string time, string terminalTab)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return false;
            }

            if (informationRetryStates.ContainsKey(normalizedCallsign))
            {
                return false;
            }

            if (informationRemoteNotReadyStations.Contains(normalizedCallsign))
            {
                return false;
            }

            if (!queuedInformationFrames.ContainsKey(normalizedCallsign) ||
                queuedInformationFrames[normalizedCallsign].Count == 0)
            {
                // Also removes an empty queue entry, so ContainsKey means there is something to
                // send.
                queuedInformationFrames.Remove(normalizedCallsign);
                return false;
            }

            QueuedInformationFrame next = queuedInformationFrames[normalizedCallsign].Dequeue();

            if (queuedInformationFrames[normalizedCallsign].Count == 0)
            {
                queuedInformationFrames.Remove(normalizedCallsign);
            }

            string firstTerminalText =
                time + "  " +
                GetLocalCallsign() + "> " +
                normalizedCallsign + " [I connected]: " + next.Info;

            StartInformationFrameRetryNow(
                normalizedCallsign,
                next.ViaPath,
                next.Info,
                time,
                firstTerminalText);

            return true;
        }

        private bool ClearInformationFramesForDisconnect(string callsign, string time)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return false;
            }

            bool hadPendingInformation = informationRetryStates.ContainsKey(normalizedCallsign);
            bool hadRemoteNotReady = informationRemoteNotReadyStations.Contains(normalizedCallsign);
            int queuedCount = 0;

            if (queuedInformationFrames.ContainsKey(normalizedCallsign))
            {
                queuedCount = queuedInformationFrames[normalizedCallsign].Count;
            }

            if (!hadPendingInformation && !hadRemoteNotReady && queuedCount == 0)
            {
                return false;
            }

            informationRetryStates.Remove(normalizedCallsign);
            informationRemoteNotReadyStations.Remove(normalizedCallsign);
            queuedInformationFrames.Remove(normalizedCallsign);
            StopInformationRetryTimerIfIdle();

            string message =
                time + "  *** DISCONNECT requested - pending I " +
                (hadPendingInformation ? "cleared" : "none") +
                ", queued I " + queuedCount.ToString() + " cleared";

            if (hadRemoteNotReady)
            {
                message += ", RNR cleared";
            }

            AddTerminalToTab(normalizedCallsign, message, TerminalWarningColor());

            return true;
        }

        /// <summary>
        /// Clears the same three structures as a disconnect, but writes nothing to the terminal.
        /// The timer is checked only when a pending frame was actually removed.
        /// </summary>
        private void StopInformationRetryForStation(string callsign)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return;
            }

            informationRemoteNotReadyStations.Remove(normalizedCallsign);
            queuedInformationFrames.Remove(normalizedCallsign);

            if (informationRetryStates.Remove(normalizedCallsign))
            {
                StopInformationRetryTimerIfIdle();
            }
        }

        /// <summary>
        /// Handles an RR. It returns true when the RR was used, even if it was only logged as
        /// ignored, and false when there was nothing for it to do. Any RNR mark is cleared first,
        /// because RR means the remote is ready again.
        /// </summary>
        private bool AcknowledgeInformationFrame(string callsign, string time, string terminalTab, string viaPath, int receiveSequence)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return false;
            }

            bool remoteWasNotReady = informationRemoteNotReadyStations.Remove(normalizedCallsign);

            string tabText = string.IsNullOrWhiteSpace(terminalTab)
                ? normalizedCallsign
                : terminalTab;

            // With no pending frame, an RR still matters when it ends an RNR. It then resumes the
            // BBS radio transport or starts the next queued frame.
            if (!informationRetryStates.ContainsKey(normalizedCallsign))
            {
                if (remoteWasNotReady)
                {
                    AddTerminalToTab(
                        tabText,
                        time + "  *** RNR cleared by RR from " + normalizedCallsign + FormatViaText(viaPath),
                        TerminalBlueColor());

                    if (IsBbsRadioSessionActive(normalizedCallsign))
                    {
                        ResumeBbsRadioTransportAfterRemoteReady(normalizedCallsign);
                    }
                    else
                    {
                        TryStartNextQueuedInformationFrame(normalizedCallsign, time, terminalTab);
                    }

                    return true;
                }

                return false;
            }

            InformationRetryState state = informationRetryStates[normalizedCallsign];

            // An RNR sets the retry time to DateTime.MaxValue. Once the RNR ends, the timer is
            // given a real deadline one interval ahead, or the frame would never be resent.
            if (remoteWasNotReady && state.NextRetryUtc == DateTime.MaxValue)
            {
                state.NextRetryUtc = DateTime.UtcNow.AddMilliseconds(InformationRetryIntervalMilliseconds);
            }

            int normalizedAck = NormalizeAx25SequenceValue(receiveSequence);
            // The acknowledgement must name the next frame the remote expects, which is N(S) + 1
            // modulo 8. For example, a frame with N(S)=7 is acknowledged by NR=0.
            int expectedAck = GetExpectedInformationAckSequence(state);

            // A negative normalized value means the RR had no usable NR. The frame stays pending
            // and the timer keeps resending it.
            if (normalizedAck < 0)
            {
                AddTerminalToTab(
                    tabText,
                    time + "  *** RR ignored from " + normalizedCallsign + FormatViaText(viaPath) + " - missing NR",
                    TerminalWarningColor());

                return true;
            }

            // A wrong NR leaves the frame pending. Retries continue until the right NR arrives or
            // attempts run out.
            if (normalizedAck != expectedAck)
            {
                AddTerminalToTab(
                    tabText,
                    time + "  *** RR ignored from " + normalizedCallsign + FormatViaText(viaPath) + " - expected NR=" + FormatAx25Sequence(expectedAck),
                    TerminalWarningColor());

                return true;
            }

            // The state is removed before any follow-up, so the next queued frame can start. The
            // timer stops if no other station is waiting.
            informationRetryStates.Remove(normalizedCallsign);
            StopInformationRetryTimerIfIdle();

            AddTerminalToTab(
                tabText,
                time + "  *** I acknowledged by " + normalizedCallsign + FormatViaText(viaPath),
                TerminalBlueColor());

            if (state.IsBbsTransportFrame)
            {
                OnBbsInformationFrameAcknowledged(normalizedCallsign, time);
            }
            else
            {
                TryStartNextQueuedInformationFrame(normalizedCallsign, time, terminalTab);

                // If no ordinary queued frame was started, an active BBS radio session on this
                // station gets to resume its own sending.
                if (IsBbsRadioSessionActive(normalizedCallsign) &&
                    !informationRetryStates.ContainsKey(normalizedCallsign))
                {
                    ResumeBbsRadioTransportAfterRemoteReady(normalizedCallsign);
                }
            }

            return true;
        }

        /// <summary>
        /// Handles a REJ. The REJ's NR must equal the pending frame's N(S), which means the remote
        /// wants that very frame again. For example, a pending frame with N(S)=3 is resent only for
        /// REJ NR=3. Any RNR mark is cleared, because a REJ also means the remote can receive.
        /// </summary>
        private bool RejectInformationFrame(string callsign, string time, string terminalTab, string viaPath, int receiveSequence)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return false;
            }

            informationRemoteNotReadyStations.Remove(normalizedCallsign);

            if (!informationRetryStates.ContainsKey(normalizedCallsign))
            {
                return false;
            }

            InformationRetryState state = informationRetryStates[normalizedCallsign];

            // If the station tab is gone or the station is no longer connected, the pending frame
            // is dropped instead of resent.
            if (!IsInformationRetryStateStillValid(normalizedCallsign))
            {
                informationRetryStates.Remove(normalizedCallsign);
                StopInformationRetryTimerIfIdle();
                return false;
            }

            int normalizedReject = NormalizeAx25SequenceValue(receiveSequence);
            int normalizedState = NormalizeAx25SequenceValue(state.SendSequence);

            string tabText = string.IsNullOrWhiteSpace(terminalTab)
                ? normalizedCallsign
                : terminalTab;

            if (normalizedReject < 0)
            {
                AddTerminalToTab(
                    tabText,
                    time + "  *** REJ ignored from " + normalizedCallsign + FormatViaText(viaPath) + " - missing NR",
                    TerminalWarningColor());

                return true;
            }

            if (normalizedReject != normalizedState)
            {
                AddTerminalToTab(
                    tabText,
                    time + "  *** REJ ignored from " + normalizedCallsign + FormatViaText(viaPath) + " - expected NR=" + FormatAx25Sequence(normalizedState),
                    TerminalWarningColor());

                return true;
            }

            // A REJ does not extend the limit: once the maximum attempts are used, the frame fails
            // just as it would on a timeout.
            if (state.AttemptCount >= InformationRetryMaxAttempts)
            {
                FailInformationRetry(normalizedCallsign, state);
                return true;
            }

            AddTerminalToTab(
                tabText,
                time + "  *** REJ from " + normalizedCallsign + FormatViaText(viaPath) + " - retransmitting I",
                TerminalWarningColor());

            // Resends at once as a counted attempt, which also pushes the next timed retry a full
            // interval forward.
            QueueInformationFrameAttempt(normalizedCallsign, state, time, true);
            StartInformationRetryTimer();

            return true;
        }

        /// <summary>
        /// Records that the station sent RNR and pauses its pending frame by setting the retry time
        /// to DateTime.MaxValue. The tick also skips RNR stations, so nothing is resent until an RR
        /// or REJ clears the mark.
        /// </summary>
        private void MarkRemoteNotReadyForInformationFrame(string callsign, string time, string terminalTab, string viaPath)
        {
            string normalizedCallsign = NormalizeCallsign(callsign);

            if (normalizedCallsign.Length == 0)
            {
                return;
            }

            informationRemoteNotReadyStations.Add(normalizedCallsign);

            if (informationRetryStates.ContainsKey(normalizedCallsign))
            {
                informationRetryStates[normalizedCallsign].NextRetryUtc = DateTime.MaxValue;
            }

            AddTerminalToTab(
                string.IsNullOrWhiteSpace(terminalTab) ? normalizedCallsign : terminalTab,
                time + "  *** RNR from " + normalizedCallsign + FormatViaText(viaPath) + " - remote not ready",
                TerminalWarningColor());
        }

        /// <summary>
        /// Creates one Windows Forms timer on first use, with a 500 ms tick, and reuses it. Timed
        /// retries can therefore fire up to about half a second after they are due.
        /// </summary>
        private void StartInformationRetryTimer()
        {
            if (informationRetryTimer == null)
            {
                informationRetryTimer = new Timer();
                informationRetryTimer.Interval = 500;
                informationRetryTimer.Tick += InformationRetryTimer_Tick;
            }

            informationRetryTimer.Start();
        }

        /// <summary>
        /// Only pending frames keep the timer running, because queued frames are started by
        /// acknowledgements, not by ticks.
        /// </summary>
        private void StopInformationRetryTimerIfIdle()
        {
            if (informationRetryStates.Count == 0 && informationRetryTimer != null)
            {
                informationRetryTimer.Stop();
            }
        }

        /// <summary>
        /// For each pending station on each tick, the checks run in this order: still connected,
        /// not RNR, retry due, attempts left. Only then is the frame resent. With a maximum of 3
        /// attempts, the frame is sent three times and fails at the first due tick after the third
        /// send.
        /// </summary>
        private void InformationRetryTimer_Tick(object sender, EventArgs e)
        {
            if (informationRetryStates.Count == 0)
            {
                StopInformationRetryTimerIfIdle();
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;
            // The keys are copied first because entries are removed during the loop, which would
            // break enumeration of the dictionary itself.
            List<string> callsigns = new List<string>(informationRetryStates.Keys);

            foreach (string callsign in callsigns)
            {
                // A key in the copy may have been removed by a step earlier in the same tick, so
                // its presence is checked again before indexing.
                if (!informationRetryStates.ContainsKey(callsign))
                {
                    continue;
                }

                InformationRetryState state = informationRetryStates[callsign];

                if (!IsInformationRetryStateStillValid(callsign))
                {
                    informationRetryStates.Remove(callsign);
                    continue;
                }

                if (informationRemoteNotReadyStations.Contains(callsign))
                {
                    continue;
                }

                if (nowUtc < state.NextRetryUtc)
                {
                    continue;
                }

                if (state.AttemptCount >= InformationRetryMaxAttempts)
                {
                    FailInformationRetry(callsign, state);
                    continue;
                }

                QueueInformationFrameAttempt(
                    callsign,
                    state,
                    nowUtc.ToString("HH:mm:ss"),
                    true);
            }

            StopInformationRetryTimerIfIdle();
        }

        /// <summary>
        /// Masking with 7 wraps the value into 0–7, so (7 + 1) &amp; 7 gives 0. A null state yields
        /// 0.
        /// </summary>
        private int GetExpectedInformationAckSequence(InformationRetryState state)
        {
            if (state == null)
            {
                return 0;
            }

            return (NormalizeAx25SequenceValue(state.SendSequence) + 1) & 7;
        }

        /// <summary>
        /// A pending frame stays meaningful only while the station still has a tab and its state
        /// equals ConnectionStateConnected, ignoring case.
        /// </summary>
        private bool IsInformationRetryStateStillValid(string callsign)
        {
            return IsStationTabPresent(callsign) &&
                   string.Equals(GetConnectedStationState(callsign), ConnectionStateConnected, StringComparison.OrdinalIgnoreCase);
        }

        private void QueueInformationFrameAttempt(
            string callsign,
            InformationRetryState state,
            string time,
            bool retry)
        {
            // Every send, first or retry, counts as an attempt and moves the next retry one
            // interval from now. A REJ-driven resend therefore also delays the next timed one.
            state.AttemptCount++;
            state.NextRetryUtc = DateTime.UtcNow.AddMilliseconds(InformationRetryIntervalMilliseconds);

            string tabText;

            // Retries raise the global retryCount and log an "I RETRY n/max" line in warning
            // colour. The first send reuses the caller's terminal text with a "waiting RR n/max"
            // note, in green.
            if (retry)
            {
                retryCount++;
                tabText =
                    time + "  *** I RETRY " + state.AttemptCount + "/" + InformationRetryMaxAttempts +
                    " to " + callsign + FormatViaText(state.ViaPath) + ": " + state.Info;
            }
            else
            {
                tabText =
                    state.FirstTerminalText +
                    "  [waiting RR " + state.AttemptCount + "/" + InformationRetryMaxAttempts + "]";
            }

            // The stored N(S) and N(R) are reused, so a retransmitted frame is identical to the
            // first. The station's callsign doubles as the terminal tab.
            QueueTransmitFrameFromWithSequence(
                state.FromCallsign,
                callsign,
                state.ViaPath,
                "I",
                state.Info,
                callsign,
                tabText,
                retry ? TerminalWarningColor() : TerminalGreenColor(),
                state.SendSequence,
                state.ReceiveSequence);
        }

        /// <summary>
        /// Removes the pending frame, the RNR mark and every queued frame for the station. A BBS
        /// transport frame is reported to the BBS handler with a reason, and no link loss is
        /// declared. Any other frame marks the link as lost.
        /// </summary>
        private void FailInformationRetry(string callsign, InformationRetryState state)
        {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");

            informationRetryStates.Remove(callsign);
            informationRemoteNotReadyStations.Remove(callsign);
            queuedInformationFrames.Remove(callsign);

            if (state != null && state.IsBbsTransportFrame)
            {
                OnBbsInformationFrameFailed(callsign, "No RR from remote station");
                return;
            }

            MarkStationLinkLost(
                callsign,
                time + "  *** LINK lost - no RR from " + callsign + FormatViaText(state.ViaPath) + " - I not acknowledged");
        }

        private void BtnKiss_Click(object sender, EventArgs e)
        {
            // Opens the KISS debug dialog.
            ShowKissDebugDialog();
        }
    }
}
