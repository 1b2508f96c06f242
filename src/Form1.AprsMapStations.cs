/*
 * Shows APRS stations on a tiled map and keeps the station grid in step with the packet monitor.
 * GetAprsMapStationMarkersSnapshot merges station-grid rows with the aprsInternetMapMarkers list,
 * and drawing, hit-testing and the change signature all work from it. The mouse handlers share the
 * map center, zoom and drag fields: MouseDown must start a drag before MouseMove and MouseUp act
 * on it, and MouseUp sets a flag that the following MouseClick consumes.
 * RefreshAprsStationsFromPacketMonitor parses monitor rows into RF station rows or internet
 * markers, and auto-opens message tabs for messages addressed to the own callsign.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Paints every snapshot marker as a dot with a callsign label. It projects the map center
        /// and each station into world pixels for the given zoom and tileSize, then subtracts the
        /// view's top-left corner to get control coordinates.
        /// </summary>
        private void DrawAprsStationMarkers(
            Graphics graphics,
            double centerLatitude,
            double centerLongitude,
            int width,
            int height,
            int zoom,
            int tileSize)
        {
            // The snapshot is rebuilt on each paint, so grid edits and the RF-only switch show up
            // on the next redraw.
            List<AprsMapStationMarker> markers = GetAprsMapStationMarkersSnapshot();

            if (markers.Count == 0)
            {
                return;
            }

            double centerPixelX = LongitudeToAprsMapPixelX(centerLongitude, zoom, tileSize);
            double centerPixelY = LatitudeToAprsMapPixelY(centerLatitude, zoom, tileSize);

            // Top-left of the view in world pixels. Example: width 800 and a center pixel X of
            // 1000 give left 600, so a station at world X 650 is drawn at x 50.
            double left = centerPixelX - (width / 2.0);
            double top = centerPixelY - (height / 2.0);

            // All GDI objects are created once per paint and disposed when the loop ends.
            using (Font labelFont = new Font("Segoe UI", 8, FontStyle.Bold))
            using (Brush labelTextBrush = new SolidBrush(Color.Black))
            using (Brush labelBackgroundBrush = new SolidBrush(Color.FromArgb(225, Color.White)))
            using (Pen labelBorderPen = new Pen(Color.FromArgb(120, 120, 120)))
            using (Brush markerBrush = new SolidBrush(Color.FromArgb(210, 70, 60)))
            using (Pen markerPen = new Pen(Color.White, 2))
            {
                foreach (AprsMapStationMarker marker in markers)
                {
                    // Tagged markers taken from rows are not checked for a callsign when the
                    // snapshot is built, so a blank callsign is skipped here.
                    if (string.IsNullOrWhiteSpace(marker.Callsign))
                    {
                        continue;
                    }

                    double markerPixelX = LongitudeToAprsMapPixelX(marker.Longitude, zoom, tileSize);
                    double markerPixelY = LatitudeToAprsMapPixelY(marker.Latitude, zoom, tileSize);

                    double x = markerPixelX - left;
                    double y = markerPixelY - top;

                    // Culling keeps a margin of 80 px sideways and 40 px vertically. A station
                    // just off the left edge can still have its label, which extends to the right
                    // of the dot, reach into view.
                    if (x < -80 || y < -40 || x > width + 80 || y > height + 40)
                    {
                        continue;
                    }

                    // The dot is a 10 px circle centered on the rounded position, with a 2 px
                    // white outline drawn over the fill.
                    int dotX = (int)Math.Round(x);
                    int dotY = (int)Math.Round(y);

                    graphics.FillEllipse(markerBrush, dotX - 5, dotY - 5, 10, 10);
                    graphics.DrawEllipse(markerPen, dotX - 5, dotY - 5, 10, 10);

                    string labelText = marker.Callsign.Trim().ToUpperInvariant();
                    SizeF labelSize = graphics.MeasureString(labelText, labelFont);

                    // The label box starts 8 px right of the dot center and is vertically centered
                    // on it. It is 8 px wider and 4 px taller than the measured text, which leaves
                    // a 4 px horizontal and 2 px vertical inset for the text drawn below.
                    RectangleF labelRectangle = new RectangleF(
                        dotX + 8,
                        dotY - (labelSize.Height / 2.0f) - 2,
                        labelSize.Width + 8,
                        labelSize.Height + 4);

                    graphics.FillRectangle(labelBackgroundBrush, labelRectangle);
                    graphics.DrawRectangle(
                        labelBorderPen,
                        labelRectangle.X,
                        labelRectangle.Y,
                        labelRectangle.Width,
                        labelRectangle.Height);

                    graphics.DrawString(
                        labelText,
                        labelFont,
                        labelTextBrush,
                        labelRectangle.X + 4,
                        labelRectangle.Y + 2);
                }
            }
        }

        /// <summary>
        /// Builds a fresh list of drawable markers. Station-grid rows come first, then internet
        /// markers when RF-only mode is off. A null grid returns an empty list, and internet
        /// markers are skipped in that case too.
        /// </summary>
        private List<AprsMapStationMarker> GetAprsMapStationMarkersSnapshot()
        {
            List<AprsMapStationMarker> markers = new List<AprsMapStationMarker>();

            if (aprsStationsGrid == null)
            {
                return markers;
            }

            foreach (DataGridViewRow row in aprsStationsGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                AprsMapStationMarker marker;
                if (TryGetAprsMapStationMarker(row, out marker))
                {
                    // In RF-only mode a station whose normalized source is Internet is dropped. An
                    // RF station is dropped once its Time cell shows it is older than
                    // AprsRfMapStationExpireMinutes.
                    if (aprsMapRfOnly && !IsAprsRfStationSource(marker.Source))
                    {
                        continue;
                    }

                    if (aprsMapRfOnly && IsAprsRfStationSource(marker.Source) && IsAprsStationRowExpiredForRfMap(row))
                    {
                        continue;
                    }

                    markers.Add(marker);
                }
            }

            // Internet markers are shown only when RF-only mode is off. Each one needs a callsign
            // and an in-range position.
            if (!aprsMapRfOnly)
            {
                foreach (AprsMapStationMarker internetMarker in aprsInternetMapMarkers)
                {
                    if (internetMarker == null
                        || string.IsNullOrWhiteSpace(internetMarker.Callsign)
                        || !IsValidAprsMapCoordinate(internetMarker.Latitude, internetMarker.Longitude))
                    {
                        continue;
                    }

                    // A new marker is built with Source forced to "Internet", so entries in
                    // aprsInternetMapMarkers are not handed to callers of the snapshot.
                    markers.Add(new AprsMapStationMarker
                    {
                        Callsign = internetMarker.Callsign,
                        Latitude = internetMarker.Latitude,
                        Longitude = internetMarker.Longitude,
                        Type = internetMarker.Type,
                        Comment = internetMarker.Comment,
                        Source = "Internet"
                    });
                }
            }

            return markers;
        }

        /// <summary>
        /// Produces a text fingerprint of the current marker set so callers can tell when the map
        /// content changed. An empty snapshot gives an empty string.
        /// </summary>
        private string BuildAprsMapMarkerSignature()
        {
            List<AprsMapStationMarker> markers = GetAprsMapStationMarkersSnapshot();

            if (markers.Count == 0)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();

            foreach (AprsMapStationMarker marker in markers)
            {
                if (marker == null || string.IsNullOrWhiteSpace(marker.Callsign))
                {
                    continue;
                }

                // Each marker adds "CALL@lat,lon/SOURCE;" with five invariant-culture decimals.
                // Example: latitude 12.3456789 becomes "12.34568". A position change below about
                // 0.000005 degrees therefore leaves the signature unchanged.
                builder.Append(marker.Callsign.Trim().ToUpperInvariant());
                builder.Append('@');
                builder.Append(marker.Latitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture));
                builder.Append(',');
                builder.Append(marker.Longitude.ToString("0.00000", System.Globalization.CultureInfo.InvariantCulture));
                builder.Append('/');
                builder.Append(marker.Source == null ? string.Empty : marker.Source.Trim().ToUpperInvariant());
                builder.Append(';');
            }

            // In RF-only mode the number of whole minutes since the .NET epoch is appended, so the
            // signature changes every minute even when no station moved. This lets minute-based
            // expiry show up.
            if (aprsMapRfOnly)
            {
                builder.Append("agebucket=");
                builder.Append((DateTime.UtcNow.Ticks / TimeSpan.FromMinutes(1).Ticks).ToString(System.Globalization.CultureInfo.InvariantCulture));
                builder.Append(';');
            }

            return builder.ToString();
        }

        /// <summary>
        /// Decides whether an RF station row is too old to map. A null or placeholder row counts as
        /// expired.
        /// </summary>
        private bool IsAprsStationRowExpiredForRfMap(DataGridViewRow row)
        {
            if (row == null || row.IsNewRow)
            {
                return true;
            }

            string timeText = GetAprsGridCellText(row, "Time");
            DateTime receivedUtc;

            // A Time cell that TryParseAprsTodayTime cannot read keeps the row on the map rather
            // than hiding it.
            if (!TryParseAprsTodayTime(timeText, out receivedUtc))
            {
                return false;
            }

            // Example: with AprsRfMapStationExpireMinutes at 30, a row received 31 minutes ago is
            // expired and one received exactly 30 minutes ago is not.
            return (DateTime.UtcNow - receivedUtc).TotalMinutes > AprsRfMapStationExpireMinutes;
        }

        private bool IsAprsRfStationSource(string source)
        {
            return string.Equals(NormalizeAprsStationSource(source), "RF", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only IS, INET, INTERNET and APRS-IS (any case, trimmed) map to "Internet". Blank or any
        /// other text maps to "RF", so an unknown source is treated as RF everywhere.
        /// </summary>
        private string NormalizeAprsStationSource(string source)
        {
            if (string.IsNullOrWhiteSpace(source))
            {
                return "RF";
            }

            string normalized = source.Trim().ToUpperInvariant();

            if (normalized == "IS" || normalized == "INET" || normalized == "INTERNET" || normalized == "APRS-IS")
            {
                return "Internet";
            }

            return "RF";
        }

        /// <summary>
        /// Reads a marker from a station row. A marker stored in row.Tag wins when its coordinates
        /// are valid. Otherwise the marker is built from the Call, coordinate, Type, Comment and
        /// Source cells.
        /// </summary>
        private bool TryGetAprsMapStationMarker(
            DataGridViewRow row,
            out AprsMapStationMarker marker)
        {
            marker = null;

            if (row == null)
            {
                return false;
            }

            if (row.Tag is AprsMapStationMarker)
            {
                AprsMapStationMarker taggedMarker = (AprsMapStationMarker)row.Tag;

                if (IsValidAprsMapCoordinate(taggedMarker.Latitude, taggedMarker.Longitude))
                {
                    // Fills a blank Source on the tagged object itself from the Source cell, so
                    // the row's Tag is changed as a side effect.
                    if (string.IsNullOrWhiteSpace(taggedMarker.Source))
                    {
                        taggedMarker.Source = GetAprsGridCellText(row, "Source");
                    }

                    marker = taggedMarker;
                    return true;
                }
            }

            string callsign = GetAprsGridCellText(row, "Call");

            double latitude;
            // Tries the "Latitude"/"Longitude" columns first and falls back to "Lat"/"Lon". When
            // neither column exists the value stays NaN and the row is rejected below.
            if (!TryGetAprsGridCoordinate(row, "Latitude", out latitude))
            {
                TryGetAprsGridCoordinate(row, "Lat", out latitude);
            }

            double longitude;
            if (!TryGetAprsGridCoordinate(row, "Longitude", out longitude))
            {
                TryGetAprsGridCoordinate(row, "Lon", out longitude);
            }

            if (string.IsNullOrWhiteSpace(callsign) || !IsValidAprsMapCoordinate(latitude, longitude))
            {
                return false;
            }

            // The callsign is trimmed and upper-cased. Type, Comment and Source are copied from
            // the cells as they stand.
            marker = new AprsMapStationMarker
            {
                Callsign = callsign.Trim().ToUpperInvariant(),
                Latitude = latitude,
                Longitude = longitude,
                Type = GetAprsGridCellText(row, "Type"),
                Comment = GetAprsGridCellText(row, "Comment"),
                Source = GetAprsGridCellText(row, "Source")
            };

            return true;
        }

        /// <summary>
        /// Returns the cell's ToString text, or an empty string when the row is detached, the
        /// column is absent or the value is null. Callers can trim the result without null checks.
        /// </summary>
        private string GetAprsGridCellText(DataGridViewRow row, string columnName)
        {
            if (row == null || row.DataGridView == null || !row.DataGridView.Columns.Contains(columnName))
            {
                return string.Empty;
            }

            object value = row.Cells[columnName].Value;

            if (value == null)
            {
                return string.Empty;
            }

            return value.ToString();
        }

        /// <summary>
        /// Reads a numeric coordinate from a named cell. When the column is missing or the cell is
        /// null, the result is NaN and the return is false.
        /// </summary>
        private bool TryGetAprsGridCoordinate(
            DataGridViewRow row,
            string columnName,
            out double value)
        {
            value = double.NaN;

            if (row == null || row.DataGridView == null || !row.DataGridView.Columns.Contains(columnName))
            {
                return false;
            }

            object cellValue = row.Cells[columnName].Value;

            if (cellValue == null)
            {
                return false;
            }

            // A boxed double is used as it is, with no text round-trip.
            if (cellValue is double)
            {
                value = (double)cellValue;
                return true;
            }

            string text = cellValue.ToString().Trim();

            // Invariant culture is tried before the current culture. Example: "52.5" parses on the
            // first attempt. "52,5" fails there because thousands separators are not allowed, then
            // parses as 52.5 under a culture that uses a decimal comma.
            if (double.TryParse(
                text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture,
                out value))
            {
                return true;
            }

            return double.TryParse(
                text,
                System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.CurrentCulture,
                out value);
        }

        /// <summary>
        /// Bounds are inclusive: latitude -90..90 and longitude -180..180. NaN fails, and
        /// infinities fail the range checks.
        /// </summary>
        private bool IsValidAprsMapCoordinate(double latitude, double longitude)
        {
            if (double.IsNaN(latitude) || double.IsNaN(longitude))
            {
                return false;
            }

            if (latitude < -90 || latitude > 90)
            {
                return false;
            }

            if (longitude < -180 || longitude > 180)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// A left click on the map opens a message tab for the nearest station within the hit
        /// radius.
        /// </summary>
        private void AprsMapPictureBox_MouseClick(object sender, MouseEventArgs e)
        {
            // The click that WinForms raises after a drag's MouseUp is swallowed once here, so
            // ending a drag over a station does not open a tab.
            if (aprsMapSuppressNextClick)
            {
                aprsMapSuppressNextClick = false;
                return;
            }

            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (aprsMapPictureBox == null || aprsMapPictureBox.Image == null)
            {
                return;
            }

            // Without an initialized, non-NaN center, no marker positions can be computed, so the
            // click does nothing.
            if (!aprsMapCenterInitialized || double.IsNaN(aprsMapCenterLatitude) || double.IsNaN(aprsMapCenterLongitude))
            {
                return;
            }

            AprsMapStationMarker nearestMarker;
            if (TryFindAprsMapMarkerAtPoint(
                e.Location,
                aprsMapCenterLatitude,
                aprsMapCenterLongitude,
                aprsCurrentMapZoom,
                out nearestMarker))
            {
                OpenAprsMessageTab(nearestMarker.Callsign);
            }
        }

        /// <summary>
        /// Starts a possible drag. It records the pointer position and the center's world-pixel
        /// position at a fixed 256 px tile size, the same size MouseUp uses to turn pixels back
        /// into degrees.
        /// </summary>
        private void AprsMapPictureBox_MouseDown(object sender, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
            {
                return;
            }

            if (aprsMapPictureBox == null || aprsMapPictureBox.Image == null)
            {
                return;
            }

            if (!aprsMapCenterInitialized || double.IsNaN(aprsMapCenterLatitude) || double.IsNaN(aprsMapCenterLongitude))
            {
                return;
            }

            aprsMapDragging = true;
            aprsMapDragMoved = false;
            aprsMapDragStartPoint = e.Location;

            aprsMapDragStartCenterPixelX = LongitudeToAprsMapPixelX(
                aprsMapCenterLongitude,
                aprsCurrentMapZoom,
                256);

            aprsMapDragStartCenterPixelY = LatitudeToAprsMapPixelY(
                aprsMapCenterLatitude,
                aprsCurrentMapZoom,
                256);

            // Capturing the mouse keeps MouseMove and MouseUp coming to this control when the
            // pointer leaves it during a drag.
            aprsMapPictureBox.Capture = true;
            aprsMapPictureBox.Cursor = Cursors.SizeAll;
            aprsMapPictureBox.Focus();
        }

        /// <summary>
        /// Marks the gesture as a real drag once the pointer has moved more than 3 px on either
        /// axis from the press point. The flag stays set until the next MouseDown, even if the
        /// pointer returns.
        /// </summary>
        private void AprsMapPictureBox_MouseMove(object sender, MouseEventArgs e)
        {
            if (!aprsMapDragging || aprsMapPictureBox == null)
            {
                return;
            }

            int deltaX = e.Location.X - aprsMapDragStartPoint.X;
            int deltaY = e.Location.Y - aprsMapDragStartPoint.Y;

            if (Math.Abs(deltaX) > 3 || Math.Abs(deltaY) > 3)
            {
                aprsMapDragMoved = true;
            }
        }

        /// <summary>
        /// Ends a drag and, if it moved far enough, recenters the map by the total pointer offset
        /// from the press point.
        /// </summary>
        private void AprsMapPictureBox_MouseUp(object sender, MouseEventArgs e)
        {
            if (!aprsMapDragging || aprsMapPictureBox == null)
            {
                return;
            }

            aprsMapDragging = false;
            aprsMapPictureBox.Capture = false;
            aprsMapPictureBox.Cursor = Cursors.Hand;

            int deltaX = e.Location.X - aprsMapDragStartPoint.X;
            int deltaY = e.Location.Y - aprsMapDragStartPoint.Y;

            // A press that stayed within 3 px does not pan and leaves the suppress flag unset, so
            // the MouseClick that follows is treated as a station click.
            if (!aprsMapDragMoved)
            {
                return;
            }

            // Dragging moves the map with the pointer, so the center moves the opposite way.
            // Example: a drag 100 px right and 20 px down moves the center pixel 100 px left and
            // 20 px up.
            double newCenterPixelX = aprsMapDragStartCenterPixelX - deltaX;
            double newCenterPixelY = aprsMapDragStartCenterPixelY - deltaY;

            aprsMapCenterLongitude = PixelXToAprsMapLongitude(
                newCenterPixelX,
                aprsCurrentMapZoom,
                256);

            aprsMapCenterLatitude = PixelYToAprsMapLatitude(
                newCenterPixelY,
                aprsCurrentMapZoom,
                256);

            // Latitude is clamped to ±85 degrees and longitude is passed through
            // NormalizeAprsMapLongitude.
            aprsMapCenterLatitude = Math.Max(-85.0, Math.Min(85.0, aprsMapCenterLatitude));
            aprsMapCenterLongitude = NormalizeAprsMapLongitude(aprsMapCenterLongitude);

            aprsMapCenterInitialized = true;
            aprsMapUserMoved = true;
            // Clearing aprsLastMapKey, setting aprsMapUserMoved and then calling
            // UpdateAprsMapArea(true) happen together on every pan, as they do on zoom.
            aprsLastMapKey = string.Empty;

            aprsMapSuppressNextClick = true;

            UpdateAprsMapArea(true);
        }

        /// <summary>
        /// Changes zoom by one step per wheel event in the direction of e.Delta, within levels 2 to
        /// 18.
        /// </summary>
        private void AprsMapPictureBox_MouseWheel(object sender, MouseEventArgs e)
        {
            if (aprsMapPictureBox == null || aprsMapPictureBox.Image == null)
            {
                return;
            }

            double refLat;
            double refLon;
            // When no reference position is available, the wheel is ignored. When one is available
            // but the center was never set, the center is seeded from it first.
            if (!TryGetAprsMapReferenceCoordinates(out refLat, out refLon))
            {
                return;
            }

            if (!aprsMapCenterInitialized || double.IsNaN(aprsMapCenterLatitude) || double.IsNaN(aprsMapCenterLongitude))
            {
                aprsMapCenterLatitude = refLat;
                aprsMapCenterLongitude = refLon;
                aprsMapCenterInitialized = true;
            }

            int oldZoom = aprsCurrentMapZoom;
            int newZoom = e.Delta > 0
                ? aprsCurrentMapZoom + 1
                : aprsCurrentMapZoom - 1;

            newZoom = Math.Max(2, Math.Min(18, newZoom));

            // At a zoom limit the clamp leaves the level unchanged, so nothing is redrawn.
            if (newZoom == oldZoom)
            {
                return;
            }

            aprsCurrentMapZoom = newZoom;
            aprsLastMapKey = string.Empty;

            UpdateAprsMapArea(true);

            // Marking the wheel event handled stops WinForms from passing it on to a parent
            // control.
            HandledMouseEventArgs handledEvent = e as HandledMouseEventArgs;
            if (handledEvent != null)
            {
                handledEvent.Handled = true;
            }
        }

        /// <summary>
        /// Finds the snapshot marker closest to a control point at a fixed 256 px tile size. It
        /// succeeds only when that marker lies within 28 px.
        /// </summary>
        private bool TryFindAprsMapMarkerAtPoint(
            Point clickPoint,
            double centerLatitude,
            double centerLongitude,
            int zoom,
            out AprsMapStationMarker nearestMarker)
        {
            nearestMarker = null;

            int width = aprsMapPictureBox == null ? 0 : aprsMapPictureBox.ClientSize.Width;
            int height = aprsMapPictureBox == null ? 0 : aprsMapPictureBox.ClientSize.Height;

            // A missing picture box or one with no client area yields no hit.
            if (width <= 0 || height <= 0)
            {
                return false;
            }

            double centerPixelX = LongitudeToAprsMapPixelX(
                centerLongitude,
                zoom,
                256);

            double centerPixelY = LatitudeToAprsMapPixelY(
                centerLatitude,
                zoom,
                256);

            double left = centerPixelX - (width / 2.0);
            double top = centerPixelY - (height / 2.0);

            // Starting at 999999 means markers more than about 1000 px away are never candidates.
            // The final 28 px test is stricter anyway.
            double nearestDistanceSquared = 999999.0;

            foreach (AprsMapStationMarker marker in GetAprsMapStationMarkersSnapshot())
            {
                if (!IsValidAprsMapCoordinate(marker.Latitude, marker.Longitude))
                {
                    continue;
                }

                double markerPixelX = LongitudeToAprsMapPixelX(
                    marker.Longitude,
                    zoom,
                    256) - left;

                double markerPixelY = LatitudeToAprsMapPixelY(
                    marker.Latitude,
                    zoom,
                    256) - top;

                double deltaX = markerPixelX - clickPoint.X;
                double deltaY = markerPixelY - clickPoint.Y;
                double distanceSquared = (deltaX * deltaX) + (deltaY * deltaY);

                // The strict comparison keeps the earlier marker when two are equally close.
                if (distanceSquared < nearestDistanceSquared)
                {
                    nearestDistanceSquared = distanceSquared;
                    nearestMarker = marker;
                }
            }

            // 28 squared is 784. Example: a marker 20 px right and 20 px down has a distance
            // squared of 800 and is not hit.
            return nearestMarker != null && nearestDistanceSquared <= 28.0 * 28.0;
        }

        /// <summary>
        /// Rebuilds station data from packet-monitor rows. RF packets become station-grid rows, and
        /// non-RF packets with a position become internet map markers. The grid's selection and
        /// scroll position are restored only when something changed.
        /// </summary>
        private void RefreshAprsStationsFromPacketMonitor()
        {
            if (packetMonitorGrid == null || aprsStationsGrid == null)
            {
                return;
            }

            // Selection and scroll position are read before any rows are removed or added, because
            // those edits shift row indexes.
            string selectedAprsStationCallsign = GetSelectedAprsStationCallsign();
            int firstDisplayedAprsStationRowIndex = GetFirstDisplayedAprsStationRowIndex();

            // Non-RF rows are purged from the station grid on every refresh, and each removal
            // counts as a change.
            int changedRows = RemoveNonRfAprsStationRows();

            // Walks the monitor from its last row to its first, so AddOrUpdateAprsStationRow sees
            // later rows before earlier ones.
            for (int i = packetMonitorGrid.Rows.Count - 1; i >= 0; i--)
            {
                DataGridViewRow row = packetMonitorGrid.Rows[i];

                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string callsign;
                string info;
                string via;
                string to;
                string sourceHint;
                string receivedTimeText;

                if (!TryExtractAprsPacketFromMonitorRow(row, out callsign, out info, out via, out to, out sourceHint, out receivedTimeText))
                {
                    continue;
                }

                if (IsOwnAprsCallsign(callsign))
                {
                    continue;
                }

                // The source is decided from the via path plus the whole row text, together with
                // the destination and info field.
                string source = DetermineAprsStationSource(
                    ((via ?? string.Empty) + " " + (sourceHint ?? string.Empty)),
                    to,
                    info);

                // Non-RF packets never create grid rows and skip the APRS-likeness check and
                // message auto-open. Only a parseable position is kept, as an internet marker.
                if (!IsAprsRfStationSource(source))
                {
                    double internetStationLatitude;
                    double internetStationLongitude;
                    string internetStationComment;

                    if (TryParseAprsPositionInfo(info, out internetStationLatitude, out internetStationLongitude, out internetStationComment)
                        && AddOrUpdateAprsInternetMapMarker(
                            callsign,
                            internetStationLatitude,
                            internetStationLongitude,
                            "Position",
                            internetStationComment))
                    {
                        changedRows++;
                    }

                    continue;
                }

                bool looksAprs = IsAprsLikeTraffic(
                    callsign,
                    to,
                    via,
                    info,
                    sourceHint);

                if (!looksAprs)
                {
                    continue;
                }

                // Runs before position parsing, so a message packet addressed to the own station
                // opens its tab even when it carries no position.
                AutoOpenAprsMessageTabForIncomingMessage(
                    callsign,
                    info,
                    receivedTimeText);

                double latitude = double.NaN;
                double longitude = double.NaN;
                string comment = BuildAprsStationComment(info);
                string type = ClassifyAprsTrafficType(info, to);
                string positionComment;

                // A parsed position overrides the traffic type with "Position". Its comment
                // replaces the built comment only when it is not blank.
                if (TryParseAprsPositionInfo(info, out latitude, out longitude, out positionComment))
                {
                    type = "Position";

                    if (!string.IsNullOrWhiteSpace(positionComment))
                    {
                        comment = positionComment;
                    }
                }

                string distanceText = string.Empty;
                string bearingText = string.Empty;

                double referenceLatitude;
                double referenceLongitude;

                // Distance and bearing are filled only when the packet has a valid position and a
                // reference position exists. Otherwise both stay empty.
                if (IsValidAprsMapCoordinate(latitude, longitude)
                    && TryGetAprsMapReferenceCoordinates(out referenceLatitude, out referenceLongitude))
                {
                    distanceText = FormatAprsDistanceKm(referenceLatitude, referenceLongitude, latitude, longitude);
                    bearingText = FormatAprsBearingDegrees(referenceLatitude, referenceLongitude, latitude, longitude);
                }

                if (AddOrUpdateAprsStationRow(
                    callsign,
                    latitude,
                    longitude,
                    type,
                    distanceText,
                    bearingText,
                    comment,
                    source,
                    receivedTimeText))
                {
                    changedRows++;
                }
            }

            // The marker revision is bumped only when a row or marker changed, and selection and
            // scroll are restored only then.
            if (changedRows > 0)
            {
                aprsMapMarkerRevision++;
                RestoreAprsStationsGridSelection(selectedAprsStationCallsign, firstDisplayedAprsStationRowIndex);
            }
        }

        /// <summary>
        /// Flags the APRS button for attention when a packet is an APRS message to the own station
        /// and the APRS view is not showing. Any exception is swallowed, so a bad packet cannot
        /// break the caller.
        /// </summary>
        private void NotifyAprsIncomingMessageAttentionFromPacketMonitor(
            string receivedTimeText,
            string sourceCallsign,
            string to,
            string via,
            string type,
            string info)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(sourceCallsign) || string.IsNullOrWhiteSpace(info))
                {
                    return;
                }

                if (IsOwnAprsCallsign(sourceCallsign))
                {
                    return;
                }

                string addressee;
                string messageBody;

                if (!TryParseAprsMessageInfo(info, out addressee, out messageBody))
                {
                    return;
                }

                string selfCallsign = GetGpsAprsSourceCallsign();
                string selfBaseCallsign = NormalizeBaseCallsign(selfCallsign);
                string addresseeBaseCallsign = NormalizeBaseCallsign(addressee);

                // With no own callsign configured, or NOCALL, no message can be addressed to this
                // station.
                if (string.IsNullOrWhiteSpace(selfBaseCallsign)
                    || string.Equals(selfBaseCallsign, "NOCALL", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Addressee and own callsign are compared after NormalizeBaseCallsign,
                // case-insensitively.
                if (!string.Equals(selfBaseCallsign, addresseeBaseCallsign, StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                if (!IsAprsViewCurrentlyVisible())
                {
                    MarkAprsButtonAttentionRequired();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Opens and marks unread a message tab for an incoming APRS message addressed to the own
        /// station. A given message is handled once, using a key kept in
        /// aprsAutoOpenedIncomingMessageKeys.
        /// </summary>
        private void AutoOpenAprsMessageTabForIncomingMessage(
            string sourceCallsign,
            string info,
            string receivedTimeText)
        {
            if (string.IsNullOrWhiteSpace(sourceCallsign) || string.IsNullOrWhiteSpace(info))
            {
                return;
            }

            if (IsOwnAprsCallsign(sourceCallsign))
            {
                return;
            }

            string addressee;
            string messageBody;

            if (!TryParseAprsMessageInfo(info, out addressee, out messageBody))
            {
                return;
            }

            string selfCallsign = GetGpsAprsSourceCallsign();
            string selfBaseCallsign = NormalizeBaseCallsign(selfCallsign);
            string addresseeBaseCallsign = NormalizeBaseCallsign(addressee);

            if (string.IsNullOrWhiteSpace(selfBaseCallsign)
                || string.Equals(selfBaseCallsign, "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            if (!string.Equals(selfBaseCallsign, addresseeBaseCallsign, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // Falls back to the trimmed, upper-cased raw callsign when NormalizeCallsign returns
            // blank, so the key and tab name are never empty.
            string normalizedSourceCallsign = NormalizeCallsign(sourceCallsign);
            if (string.IsNullOrWhiteSpace(normalizedSourceCallsign))
            {
                normalizedSourceCallsign = sourceCallsign.Trim().ToUpperInvariant();
            }

            // The key is source|time|info. The time goes through NormalizeAprsReceiveTimeText, so
            // "9:05:00" and "09:05:00" give the same key, and the same text repeated at another
            // time counts as a new message.
            string autoOpenKey =
                normalizedSourceCallsign + "|" +
                NormalizeAprsReceiveTimeText(receivedTimeText) + "|" +
                info.Trim();

            // A message already seen only refreshes the tabs, and only while the APRS view is
            // visible. It is not reopened or marked unread again.
            if (aprsAutoOpenedIncomingMessageKeys.Contains(autoOpenKey))
            {
                if (aprsMessageTabs != null && IsAprsViewCurrentlyVisible())
                {
                    UpdateAprsMessageTabsFromPacketMonitor();
                }

                return;
            }

            // The key is recorded before any UI work, so the message is not processed again on the
            // next refresh even if opening the tab fails.
            aprsAutoOpenedIncomingMessageKeys.Add(autoOpenKey);

            bool aprsViewCurrentlyVisible = IsAprsViewCurrentlyVisible();

            if (!aprsViewCurrentlyVisible)
            {
                MarkAprsButtonAttentionRequired();
            }

            if (aprsMessageTabs == null)
            {
                return;
            }

            OpenAprsMessageTab(normalizedSourceCallsign, false);
            UpdateAprsMessageTabsFromPacketMonitor();

            // A tab is marked unread only if one now exists for the source callsign.
            if (FindAprsMessageTabByCallsign(normalizedSourceCallsign) != null)
            {
                MarkAprsMessageTabUnread(normalizedSourceCallsign);

                if (!aprsViewCurrentlyVisible)
                {
                    MarkAprsButtonAttentionRequired();
                }
            }
        }

        private bool IsAprsViewCurrentlyVisible()
        {
            return IsAprsViewActive();
        }

        /// <summary>
        /// Returns the Call text of the current station row, or an empty string when there is no
        /// grid, no current row or only the placeholder row.
        /// </summary>
        private string GetSelectedAprsStationCallsign()
        {
            if (aprsStationsGrid == null)
            {
                return string.Empty;
            }

            if (aprsStationsGrid.CurrentRow == null || aprsStationsGrid.CurrentRow.IsNewRow)
            {
                return string.Empty;
            }

            return GetAprsGridCellText(aprsStationsGrid.CurrentRow, "Call").Trim();
        }

        /// <summary>
        /// Returns -1 when the grid is empty or reading FirstDisplayedScrollingRowIndex throws.
        /// Restore treats -1 as nothing to restore.
        /// </summary>
        private int GetFirstDisplayedAprsStationRowIndex()
        {
            if (aprsStationsGrid == null || aprsStationsGrid.Rows.Count == 0)
            {
                return -1;
            }

            try
            {
                return aprsStationsGrid.FirstDisplayedScrollingRowIndex;
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Reselects the row whose Call cell matches the saved callsign and puts back the first
        /// visible row.
        /// </summary>
        private void RestoreAprsStationsGridSelection(string selectedCallsign, int firstDisplayedRowIndex)
        {
            if (aprsStationsGrid == null)
            {
                return;
            }

            DataGridViewRow rowToSelect = null;

            if (!string.IsNullOrWhiteSpace(selectedCallsign))
            {
                // The saved callsign is passed through NormalizeCallsign and then compared to each
                // Call cell case-insensitively, and the first match wins.
                string normalizedSelectedCallsign = NormalizeCallsign(selectedCallsign);

                foreach (DataGridViewRow row in aprsStationsGrid.Rows)
                {
                    if (row == null || row.IsNewRow)
                    {
                        continue;
                    }

                    string rowCallsign = GetAprsGridCellText(row, "Call");

                    if (string.Equals(rowCallsign, normalizedSelectedCallsign, StringComparison.OrdinalIgnoreCase))
                    {
                        rowToSelect = row;
                        break;
                    }
                }
            }

            // When a station was selected but is no longer in the grid, the selection is cleared
            // instead of leaving an arbitrary row selected.
            if (rowToSelect != null)
            {
                SelectAprsStationRow(rowToSelect);
            }
            else if (!string.IsNullOrWhiteSpace(selectedCallsign))
            {
                try
                {
                    aprsStationsGrid.ClearSelection();
                }
                catch
                {
                }
            }

            // The saved scroll index is clamped to the current row range. Example: a saved index
            // of 40 with 25 rows scrolls to row 24. Grid exceptions are ignored.
            if (firstDisplayedRowIndex >= 0 && aprsStationsGrid.Rows.Count > 0)
            {
                int safeFirstDisplayedRowIndex = Math.Max(0, Math.Min(firstDisplayedRowIndex, aprsStationsGrid.Rows.Count - 1));

                try
                {
                    aprsStationsGrid.FirstDisplayedScrollingRowIndex = safeFirstDisplayedRowIndex;
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// Deletes station rows whose Source normalizes to Internet and returns how many were
        /// removed. Rows with a blank or unknown source count as RF and stay.
        /// </summary>
        private int RemoveNonRfAprsStationRows()
        {
            if (aprsStationsGrid == null)
            {
                return 0;
            }

            int removedRows = 0;

            // Iterating backwards keeps RemoveAt from shifting the indexes of rows not yet
            // visited.
            for (int i = aprsStationsGrid.Rows.Count - 1; i >= 0; i--)
            {
                DataGridViewRow row = aprsStationsGrid.Rows[i];

                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string source = GetAprsGridCellText(row, "Source");

                if (!IsAprsRfStationSource(source))
                {
                    aprsStationsGrid.Rows.RemoveAt(i);
                    removedRows++;
                }
            }

            return removedRows;
        }

        /// <summary>
        /// Extracts sender, info, via and to from a monitor row. The receive time and the
        /// space-joined row text are always set, and the row text is returned as sourceHint.
        /// </summary>
        private bool TryExtractAprsPacketFromMonitorRow(
            DataGridViewRow row,
            out string callsign,
            out string info,
            out string via,
            out string to,
            out string sourceHint,
            out string receivedTimeText)
        {
            callsign = string.Empty;
            info = string.Empty;
            via = string.Empty;
            to = string.Empty;
            receivedTimeText = ExtractAprsPacketMonitorReceiveTime(row);
            sourceHint = BuildAprsPacketMonitorRowText(row);

            string fromColumnValue = GetAprsGridCellText(row, "From").Trim();
            string infoColumnValue = GetAprsGridCellText(row, "Info").Trim();

            // Structured From and Info columns are used when both are non-blank. Otherwise the
            // joined row text is parsed as a raw packet line.
            if (!string.IsNullOrWhiteSpace(fromColumnValue) && !string.IsNullOrWhiteSpace(infoColumnValue))
            {
                callsign = fromColumnValue;
                info = infoColumnValue;
                via = GetAprsGridCellText(row, "Via").Trim();
                to = GetAprsGridCellText(row, "To").Trim();
                return true;
            }

            return TryParseAprsPacketText(sourceHint, out callsign, out info, out via, out to);
        }

        /// <summary>
        /// Finds a receive time for a monitor row. It tries the named time columns in order, then
        /// every cell. The first value that NormalizeAprsReceiveTimeText accepts is returned, or an
        /// empty string if none is.
        /// </summary>
        private string ExtractAprsPacketMonitorReceiveTime(DataGridViewRow row)
        {
            if (row == null || row.DataGridView == null)
            {
                return string.Empty;
            }

            string[] preferredColumns = new string[]
            {
                "Time",
                "UTC",
                "Timestamp",
                "DateTime",
                "Received",
                "RX Time"
            };

            foreach (string columnName in preferredColumns)
            {
                string value = GetAprsGridCellText(row, columnName).Trim();
                string normalized = NormalizeAprsReceiveTimeText(value);

                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }

            // The fallback scans every cell in column order, so any cell holding parseable time or
            // date text can supply the result.
            foreach (DataGridViewCell cell in row.Cells)
            {
                if (cell == null || cell.Value == null)
                {
                    continue;
                }

                string value = cell.Value.ToString();
                string normalized = NormalizeAprsReceiveTimeText(value);

                if (!string.IsNullOrWhiteSpace(normalized))
                {
                    return normalized;
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Reduces time text to "HH:mm:ss", dropping any date part. An empty string means no time
        /// was found.
        /// </summary>
        private string NormalizeAprsReceiveTimeText(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return string.Empty;
            }

            string trimmed = text.Trim();

            DateTime parsed;

            string[] formats = new string[]
            {
                "HH:mm:ss",
                "H:mm:ss",
                "HH:mm",
                "H:mm",
                "yyyy-MM-dd HH:mm:ss",
                "yyyy.MM.dd HH:mm:ss",
                "yyyy-MM-ddTHH:mm:ss",
                "yyyy-MM-ddTHH:mm:ssZ"
            };

            // The exact formats are tried first, then a general current-culture parse.
            if (DateTime.TryParseExact(
                trimmed,
                formats,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out parsed))
            {
                return parsed.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            if (DateTime.TryParse(
                trimmed,
                System.Globalization.CultureInfo.CurrentCulture,
                System.Globalization.DateTimeStyles.AssumeLocal,
                out parsed))
            {
                return parsed.ToString("HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);
            }

            // Last resort: the first h:mm:ss or hh:mm:ss not touching other digits. Example: "rx
            // 9:05:07 ok" gives "09:05:07".
            Match match = Regex.Match(trimmed, @"(?<!\d)(\d{1,2}:\d{2}:\d{2})(?!\d)");

            if (match.Success)
            {
                return match.Groups[1].Value.PadLeft(8, '0');
            }

            // Then hours and minutes with seconds set to zero. Example: "at 7:30" gives
            // "07:30:00".
            match = Regex.Match(trimmed, @"(?<!\d)(\d{1,2}:\d{2})(?!\d)");

            if (match.Success)
            {
                return match.Groups[1].Value.PadLeft(5, '0') + ":00";
            }

            return string.Empty;
        }

        /// <summary>
        /// Joins the trimmed, non-blank values of all cells with single spaces, in column order.
        /// </summary>
        private string BuildAprsPacketMonitorRowText(DataGridViewRow row)
        {
            if (row == null)
            {
                return string.Empty;
            }

            StringBuilder builder = new StringBuilder();

            foreach (DataGridViewCell cell in row.Cells)
            {
                if (cell == null || cell.Value == null)
                {
                    continue;
                }

                string value = cell.Value.ToString();

                if (!string.IsNullOrWhiteSpace(value))
                {
                    if (builder.Length > 0)
                    {
                        builder.Append(' ');
                    }

                    builder.Append(value.Trim());
                }
            }

            return builder.ToString();
        }

        /// <summary>
        /// Finds a "CALL&gt;TO,VIA:INFO" packet anywhere in free text. It tries each '&gt;' in turn
        /// until one has a plausible callsign before it and a non-empty path and info after it.
        /// </summary>
        private bool TryParseAprsPacketText(
            string text,
            out string callsign,
            out string info,
            out string via,
            out string to)
        {
            callsign = string.Empty;
            info = string.Empty;
            via = string.Empty;
            to = string.Empty;

            if (string.IsNullOrWhiteSpace(text))
            {
                return false;
            }

            string trimmed = text.Trim();

            for (int greaterThanIndex = 0; greaterThanIndex < trimmed.Length; greaterThanIndex++)
            {
                if (trimmed[greaterThanIndex] != '>')
                {
                    continue;
                }

                // Walks left from the '>' over letters, digits and hyphens to find where the
                // callsign starts. A leading timestamp is not included because the space stops the
                // walk.
                int callsignStart = greaterThanIndex - 1;

                while (callsignStart >= 0 && IsAprsCallsignCharacter(trimmed[callsignStart]))
                {
                    callsignStart--;
                }

                callsignStart++;

                if (callsignStart >= greaterThanIndex)
                {
                    continue;
                }

                string candidateCallsign = trimmed.Substring(callsignStart, greaterThanIndex - callsignStart).Trim();

                if (!LooksLikeAprsCallsign(candidateCallsign))
                {
                    continue;
                }

                // The info field starts after the first ':' following the '>'. A colon inside the
                // info text therefore stays part of the info.
                int colonIndex = trimmed.IndexOf(':', greaterThanIndex + 1);

                if (colonIndex < 0)
                {
                    continue;
                }

                string pathPart = trimmed.Substring(greaterThanIndex + 1, colonIndex - greaterThanIndex - 1).Trim();
                string infoPart = trimmed.Substring(colonIndex + 1).Trim();

                if (pathPart.Length == 0 || infoPart.Length == 0)
                {
                    continue;
                }

                // The path is split at its first comma: the part before is the destination, the
                // rest is the via list. Example: "TEST-9>APRS,WIDE1-1:>hi" gives to "APRS", via
                // "WIDE1-1" and info ">hi".
                int commaIndex = pathPart.IndexOf(',');

                if (commaIndex >= 0)
                {
                    to = pathPart.Substring(0, commaIndex).Trim();
                    via = pathPart.Substring(commaIndex + 1).Trim();
                }
                else
                {
                    to = pathPart.Trim();
                    via = string.Empty;
                }

                callsign = candidateCallsign;
                info = infoPart;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Accepts only ASCII letters, digits and '-'.
        /// </summary>
        private bool IsAprsCallsignCharacter(char character)
        {
            return (character >= 'A' && character <= 'Z')
                || (character >= 'a' && character <= 'z')
                || (character >= '0' && character <= '9')
                || character == '-';
        }

        /// <summary>
        /// A plausible callsign is 3 to 10 of those characters after trimming, with at least one
        /// letter. Example: "123" fails and "TEST-9" passes.
        /// </summary>
        private bool LooksLikeAprsCallsign(string callsign)
        {
            if (string.IsNullOrWhiteSpace(callsign))
            {
                return false;
            }

            string upper = callsign.Trim().ToUpperInvariant();

            if (upper.Length < 3 || upper.Length > 10)
            {
                return false;
            }

            bool hasLetter = false;

            foreach (char character in upper)
            {
                if (!IsAprsCallsignCharacter(character))
                {
                    return false;
                }

                if (character >= 'A' && character <= 'Z')
                {
                    hasLetter = true;
                }
            }

            return hasLetter;
        }

        /// <summary>
        /// True when a callsign matches the configured own callsign by NormalizeBaseCallsign,
        /// case-insensitively. It is always false when the own callsign is blank or its base is
        /// NOCALL.
        /// </summary>
        private bool IsOwnAprsCallsign(string callsign)
        {
            string selfCallsign = GetGpsAprsSourceCallsign();

            if (string.IsNullOrWhiteSpace(selfCallsign) || string.IsNullOrWhiteSpace(callsign))
            {
                return false;
            }

            string selfBase = NormalizeBaseCallsign(selfCallsign);
            string sourceBase = NormalizeBaseCallsign(callsign);

            if (string.IsNullOrWhiteSpace(selfBase) || string.Equals(selfBase, "NOCALL", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return string.Equals(selfBase, sourceBase, StringComparison.OrdinalIgnoreCase);
        }
    }
}
