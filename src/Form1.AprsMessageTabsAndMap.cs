using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Runtime;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Rebuilds one chat log from the packet monitor grid for a callsign. The grid is read
        /// again on each call, and the RichTextBox is cleared and refilled only when the history
        /// has changed. Outgoing lines are colored green and incoming lines dark gray. The view
        /// jumps to the end when the caller forces it or when the caret was already at the end.
        /// </summary>
        private void ApplyAprsMessageHistoryToLog(RichTextBox messageLog, string callsign, bool forceScrollToEnd)
        {
            // A log that was closed or never created is ignored, so timer ticks that arrive after
            // a tab is removed do nothing.
            if (messageLog == null || messageLog.IsDisposed)
            {
                return;
            }

            List<AprsMessageHistoryEntry> entries = BuildAprsMessageHistoryEntriesForCallsign(callsign);
            string historyText = BuildAprsMessageHistoryText(entries);
            string signature = BuildAprsMessageHistorySignature(entries);
            // The Tag holds the signature of the last content written. If it is unchanged, the log
            // is left alone, which keeps the user's selection and scroll position.
            if (string.Equals(messageLog.Tag as string, signature, StringComparison.Ordinal))
            {
                return;
            }

            // A caret within two characters of the end counts as following the tail. For example,
            // with TextLength 100, SelectionStart 98 follows and 97 does not. Math.Max keeps the
            // threshold at zero for an empty box.
            bool followCurrentScroll = forceScrollToEnd || messageLog.SelectionStart >= Math.Max(0, messageLog.TextLength - 2);
            // Layout is suspended while the text is rebuilt line by line; the finally block
            // resumes it even if an append throws.
            messageLog.SuspendLayout();
            try
            {
                messageLog.Clear();
                foreach (AprsMessageHistoryEntry entry in entries)
                {
                    if (entry == null)
                    {
                        continue;
                    }

                    // The start offset is recorded before appending so the new line alone can be
                    // selected and recolored.
                    int startIndex = messageLog.TextLength;
                    string line = entry.Line == null ? string.Empty : entry.Line;
                    messageLog.AppendText(line);
                    // Only outgoing lines with text are recolored. Incoming lines keep the default
                    // color set after the previous line.
                    if (entry.Outgoing && line.Length > 0)
                    {
                        messageLog.Select(startIndex, line.Length);
                        messageLog.SelectionColor = Color.FromArgb(0, 128, 0);
                    }

                    // The caret is collapsed at the end and the color is reset, so the next
                    // appended text does not inherit the green of an outgoing line.
                    messageLog.Select(messageLog.TextLength, 0);
                    messageLog.SelectionColor = Color.FromArgb(30, 30, 30);
                    // A newline goes between entries but not after the last element of the list,
                    // so the box does not end in a blank line.
                    if (!ReferenceEquals(entry, entries[entries.Count - 1]))
                    {
                        messageLog.AppendText(Environment.NewLine);
                    }
                }

                // The signature is stored only after the whole rebuild, and it is the value
                // compared on the next call.
                messageLog.Tag = signature;
                if (followCurrentScroll)
                {
                    messageLog.SelectionStart = messageLog.TextLength;
                    messageLog.ScrollToCaret();
                }
            }
            finally
            {
                messageLog.ResumeLayout();
            }
        }

        /// <summary>
        /// Joins the display lines of the entries with the platform newline. Null entries are
        /// skipped, null lines become empty, and a null or empty list gives an empty string.
        /// </summary>
        private string BuildAprsMessageHistoryText(List<AprsMessageHistoryEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return string.Empty;
            }

            List<string> lines = new List<string>();
            foreach (AprsMessageHistoryEntry entry in entries)
            {
                if (entry != null)
                {
                    lines.Add(entry.Line == null ? string.Empty : entry.Line);
                }
            }

            return string.Join(Environment.NewLine, lines.ToArray());
        }

        /// <summary>
        /// Builds the change-detection key used by ApplyAprsMessageHistoryToLog. Each entry becomes
        /// a direction marker, "T" for outgoing and "R" otherwise, then "|" and the line, and
        /// entries are joined with "\n". Including the direction means the same text switching
        /// direction still counts as a change, because it must be recolored.
        /// </summary>
        private string BuildAprsMessageHistorySignature(List<AprsMessageHistoryEntry> entries)
        {
            if (entries == null || entries.Count == 0)
            {
                return string.Empty;
            }

            List<string> parts = new List<string>();
            foreach (AprsMessageHistoryEntry entry in entries)
            {
                if (entry != null)
                {
                    string direction = entry.Outgoing ? "T" : "R";
                    string line = entry.Line == null ? string.Empty : entry.Line;
                    parts.Add(direction + "|" + line);
                }
            }

            return string.Join("\n", parts.ToArray());
        }

        /// <summary>
        /// Refreshes every closeable message tab, meaning the per-callsign chats, from the packet
        /// monitor grid. It passes false for forced scrolling, so a user who has scrolled up in a
        /// chat is not pulled to the bottom by periodic refreshes.
        /// </summary>
        private void UpdateAprsMessageTabsFromPacketMonitor()
        {
            if (aprsMessageTabs == null || packetMonitorGrid == null)
            {
                return;
            }

            // Non-closeable pages and pages whose callsign resolves to blank are skipped, so only
            // tabs that identify a station get a history lookup.
            foreach (TabPage page in aprsMessageTabs.TabPages)
            {
                if (!IsAprsMessageTabCloseable(page))
                {
                    continue;
                }

                string callsign = GetAprsMessageTabCallsign(page);
                if (string.IsNullOrWhiteSpace(callsign))
                {
                    continue;
                }

                RichTextBox messageBox = FindAprsMessageLogTextBox(page);
                if (messageBox != null)
                {
                    ApplyAprsMessageHistoryToLog(messageBox, callsign, false);
                }
            }
        }

        /// <summary>
        /// Depth-first search of the control tree for the first RichTextBox named
        /// "aprsMessageLogTextBox", compared case-insensitively. It returns null when none is found
        /// or the root is null.
        /// </summary>
        private RichTextBox FindAprsMessageLogTextBox(Control root)
        {
            if (root == null)
            {
                return null;
            }

            RichTextBox rtb = root as RichTextBox;
            if (rtb != null && string.Equals(rtb.Name, "aprsMessageLogTextBox", StringComparison.OrdinalIgnoreCase))
            {
                return rtb;
            }

            // Children are searched in Controls order, and the first hit is returned at once, so a
            // nested match is never preferred over an earlier sibling branch.
            foreach (Control child in root.Controls)
            {
                RichTextBox found = FindAprsMessageLogTextBox(child);
                if (found != null)
                {
                    return found;
                }
            }
            return null;
        }

        /// <summary>
        /// Convenience wrapper that runs the entry builder and flattens the result into plain text
        /// with the same rules as BuildAprsMessageHistoryText.
        /// </summary>
        private string BuildAprsMessageHistoryForCallsign(string callsign)
        {
            return BuildAprsMessageHistoryText(BuildAprsMessageHistoryEntriesForCallsign(callsign));
        }

        /// <summary>
        /// Scans the packet monitor grid for APRS messages exchanged between this station and the
        /// given callsign. It drops rows that are not packets, not messages or not part of that
        /// conversation, and removes duplicates by a normalized key. At most 120 entries are
        /// returned.
        /// </summary>
        private List<AprsMessageHistoryEntry> BuildAprsMessageHistoryEntriesForCallsign(string callsign)
        {
            string selectedNormalized = NormalizeCallsign(callsign);
            // If NormalizeCallsign rejects the input, the trimmed upper-case text is used instead.
            // For example, " ab1c " becomes "AB1C". A null or blank callsign therefore still ends
            // in an empty list.
            if (string.IsNullOrWhiteSpace(selectedNormalized))
            {
                selectedNormalized = callsign == null ? string.Empty : callsign.Trim().ToUpperInvariant();
            }

            if (string.IsNullOrWhiteSpace(selectedNormalized) || packetMonitorGrid == null)
            {
                return new List<AprsMessageHistoryEntry>();
            }

            List<AprsMessageHistoryEntry> entries = new List<AprsMessageHistoryEntry>();
            // The duplicate set ignores case, so keys that differ only in letter case are treated
            // as one message.
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (DataGridViewRow row in packetMonitorGrid.Rows)
            {
                // The grid's placeholder new row carries no packet data and is skipped.
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string sourceCallsign;
                string kind;
                string transport;
                string to;
                string info;
                string receivedTimeText;
                if (!TryExtractAprsPacketFromMonitorRow(row, out sourceCallsign, out info, out transport, out to, out kind, out receivedTimeText))
                {
                    continue;
                }

                AprsMessageHistoryEntry entry;
                if (!TryBuildAprsMessageHistoryEntry(selectedNormalized, sourceCallsign, to, info, receivedTimeText, out entry))
                {
                    continue;
                }

                // An entry is added only when its key is seen for the first time, so the first
                // occurrence in grid order wins.
                string duplicateKey = BuildAprsMessageHistoryDuplicateKey(sourceCallsign, to, info, receivedTimeText, entry.Line);
                if (!seen.Add(duplicateKey))
                {
                    continue;
                }
                entries.Add(entry);
            }

            if (entries.Count == 0)
            {
                return entries;
            }

            // The list is reversed from grid order. The first RemoveRange call then drops the
            // oldest positions of that reversed list. For example, 150 matches in grid order
            // e0..e149 become e149..e0, the first 30 are removed, and e119..e0 remain. In other
            // words, the first 120 matches from the top of the grid are kept, shown bottom to top.
            entries.Reverse();
            if (entries.Count > 120)
            {
                entries.RemoveRange(0, entries.Count - 120);
            }
            return entries;
        }

        /// <summary>
        /// Builds the key used to drop repeated history entries. When the info field has text, the
        /// key is normalized time, source, destination and trimmed info, for example
        /// "12:00:01|SRC&gt;DST::DST      :hi". Packets differing only in other details therefore
        /// collapse into one. Without info, the trimmed display line is the key.
        /// </summary>
        private string BuildAprsMessageHistoryDuplicateKey(string sourceCallsign, string to, string info, string receivedTimeText, string displayLine)
        {
            string normalizedSource = NormalizeBaseCallsign(sourceCallsign);
            string normalizedTo = NormalizeBaseCallsign(to);
            string normalizedInfo = string.IsNullOrWhiteSpace(info) ? string.Empty : info.Trim();
            string normalizedTime = NormalizeAprsReceiveTimeText(receivedTimeText);

            if (!string.IsNullOrWhiteSpace(normalizedInfo))
            {
                // Use timestamp + source + destination + message text only. This avoids duplicate chat bubbles
                // when the same APRS message appears multiple times with small packet-detail differences.
                return normalizedTime + "|" + normalizedSource + ">" + normalizedTo + ":" + normalizedInfo;
            }

            return displayLine == null ? string.Empty : displayLine.Trim();
        }

        /// <summary>
        /// Turns one monitor packet into a chat entry if it is an APRS message between this station
        /// and the selected callsign. It returns false for anything else, including a blank or
        /// "NOCALL" station callsign. The entry line is the receive time, two spaces, then the
        /// message text.
        /// </summary>
        private bool TryBuildAprsMessageHistoryEntry(string selectedCallsign, string sourceCallsign, string to, string info, string receivedTimeText, out AprsMessageHistoryEntry entry)
        {
            entry = null;
            if (string.IsNullOrWhiteSpace(selectedCallsign) || string.IsNullOrWhiteSpace(info))
            {
                return false;
            }

            string addressee;
            string messageText;
            if (!TryParseAprsMessageInfo(info, out addressee, out messageText))
            {
                return false;
            }

            // The local station identity comes from the GPS/APRS source callsign, and every
            // callsign compared here goes through the same NormalizeBaseCallsign routine.
            string stationCall = GetGpsAprsSourceCallsign();
            string normalizedStation = NormalizeBaseCallsign(stationCall);
            string normalizedSelected = NormalizeBaseCallsign(selectedCallsign);
            string normalizedSource = NormalizeBaseCallsign(sourceCallsign);
            string normalizedAddressee = NormalizeBaseCallsign(addressee);

            if (string.IsNullOrWhiteSpace(normalizedStation) || string.Equals(normalizedStation, "NOCALL", StringComparison.OrdinalIgnoreCase) || string.IsNullOrWhiteSpace(normalizedSelected))
            {
                return false;
            }

            // Incoming means the selected station sent the message to this station. Outgoing is
            // the reverse. A packet between two other stations matches neither test and is
            // rejected.
            bool incoming = string.Equals(normalizedSource, normalizedSelected, StringComparison.OrdinalIgnoreCase)
                && string.Equals(normalizedAddressee, normalizedStation, StringComparison.OrdinalIgnoreCase);
            bool outgoing = string.Equals(normalizedSource, normalizedStation, StringComparison.OrdinalIgnoreCase)
                && string.Equals(normalizedAddressee, normalizedSelected, StringComparison.OrdinalIgnoreCase);

            if (!incoming && !outgoing)
            {
                return false;
            }

            // A missing or unparseable receive time is shown as "--:--:--" so the lines keep a
            // uniform layout.
            string receivedTime = NormalizeAprsReceiveTimeText(receivedTimeText);
            if (string.IsNullOrWhiteSpace(receivedTime))
            {
                receivedTime = "--:--:--";
            }

            string compactMessageText = messageText == null ? string.Empty : messageText.Trim();
            // Long texts are cut to 180 characters and "..." is appended. For example, a
            // 200-character message is shown as 183 characters.
            if (compactMessageText.Length > 180)
            {
                compactMessageText = compactMessageText.Substring(0, 180) + "...";
            }

            entry = new AprsMessageHistoryEntry
            {
                Line = receivedTime + "  " + compactMessageText,
                Outgoing = outgoing
            };
            return true;
        }

        /// <summary>
        /// Parses an APRS message info field. It needs a leading ':', a 9-character addressee
        /// field, then ':' at index 10. For example, ":CALL1    :hello" gives addressee "CALL1" and
        /// text "hello". The addressee padding and the text are trimmed. Input shorter than 11
        /// characters, a blank addressee or a missing second colon gives false with both outputs
        /// empty or partly set.
        /// </summary>
        private bool TryParseAprsMessageInfo(string info, out string addressee, out string messageText)
        {
            addressee = string.Empty;
            messageText = string.Empty;
            if (string.IsNullOrWhiteSpace(info))
            {
                return false;
            }

            string normalized = info.Trim();
            if (normalized.Length < 11 || normalized[0] != ':')
            {
                return false;
            }

            addressee = normalized.Substring(1, 9).Trim();
            if (string.IsNullOrWhiteSpace(addressee) || normalized[10] != ':')
            {
                return false;
            }

            // Exactly 11 characters, such as ":CALL1    :", is a valid message with empty text.
            messageText = normalized.Length > 11 ? normalized.Substring(11).Trim() : string.Empty;
            return true;
        }


        /// <summary>
        /// Selecting a tab clears its unread mark, so only chats the user has not opened stay
        /// highlighted.
        /// </summary>
        private void AprsMessageTabs_SelectedIndexChanged(object sender, EventArgs e)
        {
            ClearSelectedAprsMessageTabUnread();
        }

        private void ClearSelectedAprsMessageTabUnread()
        {
            if (aprsMessageTabs == null || aprsMessageTabs.SelectedTab == null)
            {
                return;
            }

            ClearAprsMessageTabUnread(aprsMessageTabs.SelectedTab);
        }

        /// <summary>
        /// Marks the chat tab for a callsign as unread by setting its Tag to "closeable|unread".
        /// The caption is reset to the bare callsign, and the strip is invalidated so DrawItem
        /// repaints it with the unread background. Non-closeable or unknown tabs are ignored.
        /// </summary>
        private void MarkAprsMessageTabUnread(string callsign)
        {
            TabPage page = FindAprsMessageTabByCallsign(callsign);
            if (page == null || !IsAprsMessageTabCloseable(page))
            {
                return;
            }

            string cleanCallsign = GetAprsMessageTabCallsign(page);
            if (string.IsNullOrWhiteSpace(cleanCallsign))
            {
                return;
            }

            page.Text = cleanCallsign;
            page.Tag = "closeable|unread";
            aprsMessageTabs.Invalidate();
        }

        /// <summary>
        /// Removes the unread state by setting the Tag back to "closeable". Non-closeable tabs,
        /// such as the info tab, are never touched, so their Tag keeps whatever marks them as
        /// fixed.
        /// </summary>
        private void ClearAprsMessageTabUnread(TabPage page)
        {
            if (page == null || !IsAprsMessageTabCloseable(page))
            {
                return;
            }

            string cleanCallsign = GetAprsMessageTabCallsign(page);
            if (!string.IsNullOrWhiteSpace(cleanCallsign))
            {
                page.Text = cleanCallsign;
            }
            page.Tag = "closeable";
            aprsMessageTabs.Invalidate();
        }

        /// <summary>
        /// Message tabs are found by page name, which is "aprsmsg_" plus the normalized callsign.
        /// The same upper-case fallback as the history builder is used, so both resolve a callsign
        /// the same way. The match ignores case, and blank input returns null.
        /// </summary>
        private TabPage FindAprsMessageTabByCallsign(string callsign)
        {
            if (aprsMessageTabs == null)
            {
                return null;
            }

            string normalized = NormalizeCallsign(callsign);
            if (string.IsNullOrWhiteSpace(normalized))
            {
                normalized = callsign == null ? string.Empty : callsign.Trim().ToUpperInvariant();
            }
            if (string.IsNullOrWhiteSpace(normalized))
            {
                return null;
            }

            foreach (TabPage page in aprsMessageTabs.TabPages)
            {
                if (string.Equals(page.Name, "aprsmsg_" + normalized, StringComparison.OrdinalIgnoreCase))
                {
                    return page;
                }
            }
            return null;
        }

        /// <summary>
        /// Recovers the callsign of a tab. It prefers the suffix after "aprsmsg_" in the page name
        /// and falls back to the caption with one trailing "*" removed. For example, a caption of
        /// "AB1C *" gives "AB1C".
        /// </summary>
        private string GetAprsMessageTabCallsign(TabPage page)
        {
            if (page == null)
            {
                return string.Empty;
            }

            if (!string.IsNullOrWhiteSpace(page.Name) && page.Name.StartsWith("aprsmsg_", StringComparison.OrdinalIgnoreCase))
            {
                return page.Name.Substring("aprsmsg_".Length).Trim();
            }

            string text = page.Text == null ? string.Empty : page.Text.Trim();
            if (text.EndsWith("*", StringComparison.Ordinal))
            {
                text = text.Substring(0, text.Length - 1).Trim();
            }
            return text;
        }

        /// <summary>
        /// Owner-draws each tab. The selected tab is white, others are light blue-gray, and unread
        /// unselected tabs are light red. The caption is drawn with an ellipsis, and closeable tabs
        /// get an "x" glyph at the right.
        /// </summary>
        private void AprsMessageTabs_DrawItem(object sender, DrawItemEventArgs e)
        {
            // Draw events can arrive for indexes that are no longer valid while pages are being
            // removed, so those are ignored.
            if (aprsMessageTabs == null || e.Index < 0 || e.Index >= aprsMessageTabs.TabPages.Count)
            {
                return;
            }

            TabPage page = aprsMessageTabs.TabPages[e.Index];
            Rectangle tabRect = e.Bounds;
            bool selected = (e.State & DrawItemState.Selected) == DrawItemState.Selected;
            bool unread = IsAprsMessageTabUnread(page);
            Color backgroundColor = selected ? Color.White : Color.FromArgb(238, 242, 248);
            if (unread && !selected)
            {
                backgroundColor = Color.FromArgb(255, 224, 224);
            }

            using (SolidBrush brush = new SolidBrush(backgroundColor))
            {
                e.Graphics.FillRectangle(brush, tabRect);
            }

            // The text area stops 22 pixels short of the right edge. That space holds the 14-pixel
            // close glyph placed 18 pixels in from the edge, so long captions are clipped before
            // it.
            Rectangle textRect = new Rectangle(tabRect.X + 6, tabRect.Y + 3, tabRect.Width - 22, tabRect.Height - 6);
            TextRenderer.DrawText(e.Graphics, page.Text, aprsMessageTabs.Font, textRect, Color.Black, TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis);

            if (IsAprsMessageTabCloseable(page))
            {
                Rectangle closeRect = GetAprsMessageTabCloseBounds(tabRect);
                TextRenderer.DrawText(e.Graphics, "x", aprsMessageTabs.Font, closeRect, Color.FromArgb(80, 80, 80), TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
            }
        }

        /// <summary>
        /// Closes a message tab when the click lands inside its "x" bounds. The bounds are computed
        /// the same way DrawItem places the glyph, so the hit area and the drawing stay aligned.
        /// </summary>
        private void AprsMessageTabs_MouseDown(object sender, MouseEventArgs e)
        {
            if (aprsMessageTabs == null)
            {
                return;
            }

            for (int i = 0; i < aprsMessageTabs.TabPages.Count; i++)
            {
                TabPage page = aprsMessageTabs.TabPages[i];
                if (!IsAprsMessageTabCloseable(page))
                {
                    continue;
                }

                Rectangle tabRect = aprsMessageTabs.GetTabRect(i);
                Rectangle closeRect = GetAprsMessageTabCloseBounds(tabRect);
                if (!closeRect.Contains(e.Location))
                {
                    continue;
                }

                // The page is removed from the strip before it is disposed. After that, the
                // fallback for an empty strip runs, and the method returns, so only one tab closes
                // per click.
                aprsMessageTabs.TabPages.Remove(page);
                page.Dispose();
                EnsureAprsInfoTabIfNoMessageTabs();
                return;
            }
        }

        /// <summary>
        /// Closeability and unread state are both substring tests on the Tag text.
        /// "closeable|unread" therefore satisfies both, and a Tag without "closeable" makes a tab
        /// permanent.
        /// </summary>
        private bool IsAprsMessageTabCloseable(TabPage page)
        {
            return page != null && page.Tag != null && page.Tag.ToString().IndexOf("closeable", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private bool IsAprsMessageTabUnread(TabPage page)
        {
            return page != null && page.Tag != null && page.Tag.ToString().IndexOf("unread", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// The close box is 14 pixels wide, starts 18 pixels from the right edge and 4 from the
        /// top, and is at least 12 pixels tall. For example, a 24-pixel-high tab gives a 16-pixel
        /// box.
        /// </summary>
        private Rectangle GetAprsMessageTabCloseBounds(Rectangle tabBounds)
        {
            return new Rectangle(tabBounds.Right - 18, tabBounds.Top + 4, 14, Math.Max(12, tabBounds.Height - 8));
        }

        /// <summary>
        /// Creates the refresh timer once and subscribes its Tick handler only at creation, so
        /// repeated calls neither add handlers nor restart a running timer. It fires every 5000 ms
        /// on the UI thread.
        /// </summary>
        private void StartAprsViewRefreshTimer()
        {
            if (aprsViewRefreshTimer == null)
            {
                aprsViewRefreshTimer = new System.Windows.Forms.Timer();
                aprsViewRefreshTimer.Interval = 5000;
                aprsViewRefreshTimer.Tick += AprsViewRefreshTimer_Tick;
            }

            if (!aprsViewRefreshTimer.Enabled)
            {
                aprsViewRefreshTimer.Start();
            }
        }

        /// <summary>
        /// The refresh work is skipped while the APRS view is not attached to a parent or the
        /// stations grid is missing. The timer keeps running and simply does nothing.
        /// </summary>
        private void AprsViewRefreshTimer_Tick(object sender, EventArgs e)
        {
            if (aprsViewControl == null || aprsViewControl.Parent == null || aprsStationsGrid == null)
            {
                return;
            }

            // Stations are refreshed first, then the chat tabs, then the map with forceReload
            // false, so the map redraws only when its key or markers changed.
            RefreshAprsStationsFromPacketMonitor();
            UpdateAprsMessageTabsFromPacketMonitor();
            UpdateAprsMapArea(false);
        }

        /// <summary>
        /// Same sequence as a timer tick, plus syncing the provider radio buttons with the stored
        /// provider.
        /// </summary>
        private void UpdateAprsViewLabels()
        {
            RefreshAprsStationsFromPacketMonitor();
            UpdateAprsMessageTabsFromPacketMonitor();
            UpdateAprsMapRadioButtons();
            UpdateAprsMapArea(false);
        }

        /// <summary>
        /// Checks the radio button that matches the normalized provider. The flag is raised during
        /// the assignments and lowered in finally even on an exception. A call made while the flag
        /// is already raised returns at once, so a nested call during the assignments does nothing.
        /// </summary>
        private void UpdateAprsMapRadioButtons()
        {
            if (aprsFiRadioButton == null || aprsMapInfoRadioButton == null || aprsMapRadioInternalChange)
            {
                return;
            }

            string provider = NormalizeAprsMapProvider(selectedAprsMapProvider);
            aprsMapRadioInternalChange = true;
            try
            {
                aprsFiRadioButton.Checked = string.Equals(provider, AprsMapProviderAprsFi, StringComparison.OrdinalIgnoreCase);
                aprsMapInfoRadioButton.Checked = string.Equals(provider, AprsMapProviderAprsMapInfo, StringComparison.OrdinalIgnoreCase);
            }
            finally
            {
                aprsMapRadioInternalChange = false;
            }
        }

        /// <summary>
        /// Wraps the beacon coordinate lookup with its first argument true and discards the source
        /// description.
        /// </summary>
        private bool TryGetAprsMapReferenceCoordinates(out double latitude, out double longitude)
        {
            string source;
            return TryGetAprsBeaconCoordinates(true, out latitude, out longitude, out source);
        }

        /// <summary>
        /// Shows the map for the current reference position. Without coordinates the no-GPS image
        /// is shown. In browser mode, meaning aprsMapRfOnly is false, a web page is navigated.
        /// Otherwise a static tile image is composed on a worker thread and posted back to the UI
        /// thread, and only the most recent request's image is applied.
        /// </summary>
        private void UpdateAprsMapArea(bool forceReload)
        {
            if (aprsMapPictureBox == null || aprsNoGpsPictureBox == null)
            {
                return;
            }

            double ownLatitude;
            double ownLongitude;
            if (!TryGetAprsMapReferenceCoordinates(out ownLatitude, out ownLongitude))
            {
                StopAprsWebMapUiCleanupTimer();
                ShowAprsNoGpsMap();
                return;
            }

            // Both the own position and the map center are clamped to latitude -85..85 before any
            // key or URL is built.
            ownLatitude = Math.Max(-85d, Math.Min(85d, ownLatitude));
            ownLongitude = Math.Max(-180d, Math.Min(180d, ownLongitude));

            // The center is seeded from the own position only the first time or after it became
            // NaN. Later calls keep the existing center instead of snapping back to the station.
            if (!aprsMapCenterInitialized || double.IsNaN(aprsMapCenterLatitude) || double.IsNaN(aprsMapCenterLongitude))
            {
                aprsMapCenterLatitude = ownLatitude;
                aprsMapCenterLongitude = ownLongitude;
                aprsMapCenterInitialized = true;
            }

            aprsMapCenterLatitude = Math.Max(-85d, Math.Min(85d, aprsMapCenterLatitude));
            aprsMapCenterLongitude = NormalizeAprsMapLongitude(aprsMapCenterLongitude);
            string provider = NormalizeAprsMapProvider(selectedAprsMapProvider);

            if (!aprsMapRfOnly)
            {
                ShowAprsBrowserMap(provider, aprsMapCenterLatitude, aprsMapCenterLongitude, forceReload);
                return;
            }

            StopAprsWebMapUiCleanupTimer();

            // Without a host panel the image is 480x680. Otherwise it follows the panel's client
            // size with a floor of 260x320, so a collapsed panel still produces a usable bitmap.
            int mapWidth = aprsMapHostPanel == null ? 480 : Math.Max(260, aprsMapHostPanel.ClientSize.Width);
            int mapHeight = aprsMapHostPanel == null ? 680 : Math.Max(320, aprsMapHostPanel.ClientSize.Height);
            string mapKey = BuildAprsMapKey(provider, aprsMapCenterLatitude, aprsMapCenterLongitude, ownLatitude, ownLongitude, mapWidth, mapHeight);
            if (!forceReload && !ShouldReloadAprsMap(provider, aprsMapCenterLatitude, aprsMapCenterLongitude, ownLatitude, ownLongitude, mapWidth, mapHeight))
            {
                return;
            }

            // The reload state is recorded before the image exists, so further calls with the same
            // inputs do not queue duplicate builds while one is in flight.
            aprsLastMapKey = mapKey;
            aprsLastMapProvider = provider;
            aprsLastMapLatitudeValue = aprsMapCenterLatitude;
            aprsLastMapLongitudeValue = aprsMapCenterLongitude;
            aprsLastMapMarkerRevision = aprsMapMarkerRevision;
            aprsLastMapMarkerSignature = BuildAprsMapMarkerSignature();

            ShowAprsOnlineMap();

            // Each request takes a new serial, and the UI callback applies its image only if no
            // newer request has been made since. Positions and zoom are copied into locals so the
            // worker uses this snapshot even if the fields change meanwhile.
            int requestSerial = Interlocked.Increment(ref aprsMapRequestSerial);
            double requestedCenterLatitude = aprsMapCenterLatitude;
            double requestedCenterLongitude = aprsMapCenterLongitude;
            double requestedOwnLatitude = ownLatitude;
            double requestedOwnLongitude = ownLongitude;
            int requestedZoom = aprsCurrentMapZoom;

            // Tile loading and drawing run on a thread-pool thread to keep the UI responsive. A
            // failure leaves mapImage null, which the callback shows as the no-GPS view.
            ThreadPool.QueueUserWorkItem(delegate
            {
                Image mapImage = null;
                try
                {
                    mapImage = BuildAprsStaticTileMap(
                        provider,
                        requestedCenterLatitude,
                        requestedCenterLongitude,
                        requestedOwnLatitude,
                        requestedOwnLongitude,
                        mapWidth,
                        mapHeight,
                        requestedZoom);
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
                    // If the form is already disposed or disposing, the image is disposed here and
                    // no UI call is attempted.
                    if (IsDisposed || Disposing)
                    {
                        if (mapImage != null)
                        {
                            mapImage.Dispose();
                        }
                        return;
                    }

                    // BeginInvoke moves the result to the UI thread. If it throws, for example
                    // because the window handle is gone, the outer catch disposes the image.
                    BeginInvoke((System.Windows.Forms.MethodInvoker)delegate
                    {
                        // A stale result is disposed instead of shown, so only the latest request
                        // reaches the picture box.
                        if (requestSerial != aprsMapRequestSerial)
                        {
                            if (mapImage != null)
                            {
                                mapImage.Dispose();
                            }
                            return;
                        }

                        if (mapImage == null)
                        {
                            ShowAprsNoGpsMap();
                            return;
                        }

                        SetAprsMapImage(mapImage);
                        ShowAprsOnlineMap();
                    });
                }
                catch
                {
                    if (mapImage != null)
                    {
                        mapImage.Dispose();
                    }
                }
            });
        }

        /// <summary>
        /// Navigates the embedded browser to the provider's map page for the given center. Invalid
        /// coordinates give an empty URL and show the no-GPS view. The browser control is brought
        /// forward before navigation is attempted.
        /// </summary>
        private void ShowAprsBrowserMap(string provider, double centerLatitude, double centerLongitude, bool forceReload)
        {
            string mapUrl = BuildAprsBrowserMapUrl(provider, centerLatitude, centerLongitude);
            if (string.IsNullOrWhiteSpace(mapUrl))
            {
                ShowAprsNoGpsMap();
                return;
            }

            ShowAprsBrowserMapControl();

            // An unchanged URL without forceReload returns early, so periodic refreshes do not
            // reload the page and discard the user's panning in it.
            if (!forceReload && string.Equals(aprsLastBrowserMapUrl, mapUrl, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            // The URL is remembered before navigation. After a failure, a later call with the same
            // URL returns early unless reload is forced.
            aprsLastBrowserMapUrl = mapUrl;
            if (!NavigateAprsWebView2(mapUrl))
            {
                StopAprsWebMapUiCleanupTimer();
                ShowAprsBrowserUnavailableMap();
                return;
            }

            StopAprsWebMapUiCleanupTimer();
        }

        private void ShowAprsNoGpsMap()
        {
            ShowAprsMapChild(aprsNoGpsPictureBox);
        }

        private void ShowAprsOnlineMap()
        {
            ShowAprsMapChild(aprsMapPictureBox);
        }

        private void ShowAprsBrowserMapControl()
        {
            // Without the WebView2 component there is no browser control, so the fallback label is
            // shown in its place.
            ShowAprsMapChild(aprsMapWebViewControl ?? aprsMapWebViewUnavailableLabel);
        }

        private void ShowAprsBrowserUnavailableMap()
        {
            ShowAprsMapChild(aprsMapWebViewUnavailableLabel);
        }

        /// <summary>
        /// The map host holds four views on top of each other; the given one is shown in front and
        /// the others are hidden.
        /// </summary>
        private void ShowAprsMapChild(Control shown)
        {
            // Null entries are skipped, so a missing WebView2 control does not throw. Passing null
            // hides all four views.
            foreach (Control child in new Control[] { aprsMapPictureBox, aprsMapWebViewControl, aprsMapWebViewUnavailableLabel, aprsNoGpsPictureBox })
            {
                if (child != null)
                {
                    child.Visible = child == shown;
                }
            }

            if (shown != null)
            {
                shown.BringToFront();
            }
        }

        private void SetAprsMapImage(Image image)
        {
            SetMapPictureImage(aprsMapPictureBox, image);
        }

        private void StopAprsWebMapUiCleanupTimer()
        {
        }

        /// <summary>
        /// Creates the WebView2 control through reflection, so the form still runs when that
        /// assembly is not present. In that case, or on any exception during creation, the result
        /// is null and the stored instance is cleared. On success the control fills its parent,
        /// starts hidden, gets a white default background if that property is writable, and is kept
        /// as the target for NavigateAprsWebView2.
        /// </summary>
        private Control CreateAprsWebView2Control()
        {
            try
            {
                Type webViewType = Type.GetType("Microsoft.Web.WebView2.WinForms.WebView2, Microsoft.Web.WebView2.WinForms", false);
                if (webViewType == null)
                {
                    return null;
                }

                object instance = Activator.CreateInstance(webViewType);
                Control control = instance as Control;
                if (control == null)
                {
                    return null;
                }

                control.Dock = DockStyle.Fill;
                control.Visible = false;
                PropertyInfo backgroundProperty = webViewType.GetProperty("DefaultBackgroundColor");
                if (backgroundProperty != null && backgroundProperty.CanWrite)
                {
                    backgroundProperty.SetValue(instance, Color.White, null);
                }

                aprsMapWebViewInstance = instance;
                return control;
            }
            catch
            {
                aprsMapWebViewInstance = null;
                return null;
            }
        }

        /// <summary>
        /// Navigates by setting the control's Source property through reflection. It returns false
        /// when no instance exists, the URL is blank, the property is missing or read-only, or the
        /// Uri constructor or setter throws.
        /// </summary>
        private bool NavigateAprsWebView2(string url)
        {
            if (aprsMapWebViewInstance == null || string.IsNullOrWhiteSpace(url))
            {
                return false;
            }

            try
            {
                PropertyInfo sourceProperty = aprsMapWebViewInstance.GetType().GetProperty("Source");
                if (sourceProperty == null || !sourceProperty.CanWrite)
                {
                    return false;
                }

                sourceProperty.SetValue(aprsMapWebViewInstance, new Uri(url), null);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Returns zoom 7 for aprs-map.info and 8 otherwise, the same levels written into the
        /// browser URLs.
        /// </summary>
        private int GetDefaultAprsZoomForProvider(string provider)
        {
            return string.Equals(NormalizeAprsMapProvider(provider), AprsMapProviderAprsMapInfo, StringComparison.OrdinalIgnoreCase)
                ? 7
                : 8;
        }

        private string NormalizeAprsMapProvider(string provider)
        {
            // Anything other than aprs-map.info, including empty input, maps to aprs.fi.
            if (!string.IsNullOrWhiteSpace(provider) &&
                string.Equals(provider.Trim(), AprsMapProviderAprsMapInfo, StringComparison.OrdinalIgnoreCase))
            {
                return AprsMapProviderAprsMapInfo;
            }

            return AprsMapProviderAprsFi;
        }

        /// <summary>
        /// Formats the provider URL with the invariant culture, so the decimal separator is "." in
        /// every locale, using six decimals. For example, latitude 12.5 and longitude -3.25 give
        /// "lat=12.500000&amp;lng=-3.250000" for aprs.fi.
        /// </summary>
        private string BuildAprsBrowserMapUrl(string provider, double latitude, double longitude)
        {
            if (!IsValidAprsMapCoordinate(latitude, longitude))
            {
                return string.Empty;
            }

            if (string.Equals(NormalizeAprsMapProvider(provider), AprsMapProviderAprsMapInfo, StringComparison.OrdinalIgnoreCase))
            {
                return string.Format(CultureInfo.InvariantCulture,
                    "https://aprs-map.info/?center={0:0.000000},{1:0.000000}&zoom=7",
                    latitude,
                    longitude);
            }

            return string.Format(CultureInfo.InvariantCulture,
                "https://aprs.fi/?lat={0:0.000000}&lng={1:0.000000}&z=8&mt=osm",
                latitude,
                longitude);
        }

        /// <summary>
        /// Builds the identity of a static map. It includes the normalized provider, center and own
        /// position to five decimals, pixel size, and the zoom field rather than a parameter. A
        /// change in any of these forces a rebuild.
        /// </summary>
        private string BuildAprsMapKey(string provider, double centerLatitude, double centerLongitude, double ownLatitude, double ownLongitude, int width, int height)
        {
            return string.Format(CultureInfo.InvariantCulture,
                "{0}|c={1:0.00000},{2:0.00000}|o={3:0.00000},{4:0.00000}|{5}|{6}|z{7}",
                NormalizeAprsMapProvider(provider),
                centerLatitude,
                centerLongitude,
                ownLatitude,
                ownLongitude,
                width,
                height,
                aprsCurrentMapZoom);
        }

        /// <summary>
        /// A reload is needed when the key differs, the provider text differs ignoring case, the
        /// last center is NaN (nothing drawn yet), the marker revision moved on, or the marker
        /// signature changed. Only when all of these match is the cached image kept.
        /// </summary>
        private bool ShouldReloadAprsMap(string provider, double centerLatitude, double centerLongitude, double ownLatitude, double ownLongitude, int width, int height)
        {
            string mapKey = BuildAprsMapKey(provider, centerLatitude, centerLongitude, ownLatitude, ownLongitude, width, height);
            if (!string.Equals(aprsLastMapKey, mapKey, StringComparison.Ordinal))
            {
                return true;
            }

            if (!string.Equals(aprsLastMapProvider, provider, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (double.IsNaN(aprsLastMapLatitudeValue) || double.IsNaN(aprsLastMapLongitudeValue))
            {
                return true;
            }

            if (aprsLastMapMarkerRevision != aprsMapMarkerRevision)
            {
                return true;
            }

            return !string.Equals(aprsLastMapMarkerSignature, BuildAprsMapMarkerSignature(), StringComparison.Ordinal);
        }

        /// <summary>
        /// Composes a static map by drawing 256-pixel tiles around the center, then station markers
        /// and a caption on top. The caller owns the returned Bitmap and must dispose it.
        /// </summary>
        private Image BuildAprsStaticTileMap(string provider, double centerLatitude, double centerLongitude, double ownLatitude, double ownLongitude, int width, int height, int zoom)
        {
            // Zoom is clamped to 2..18. The tile count per axis is 2^zoom, for example 256 at zoom
            // 8.
            int tileZoom = Math.Max(2, Math.Min(18, zoom));
            int tileCount = 1 << tileZoom;
            double centerWorldX = LongitudeToAprsMapPixelX(centerLongitude, tileZoom, 256);
            double centerWorldY = LatitudeToAprsMapPixelY(centerLatitude, tileZoom, 256);
            // The origin is the world pixel at the image's top-left corner. For example, with a
            // center X of 1000 and a width of 480, originX is 760. Tiles then run from
            // floor(760/256)=2 to floor(1240/256)=4, and tile 2 is drawn at X = 512 - 760 = -248.
            double originX = centerWorldX - width / 2.0;
            double originY = centerWorldY - height / 2.0;
            int startTileX = (int)Math.Floor(originX / 256.0);
            int startTileY = (int)Math.Floor(originY / 256.0);
            int endTileX = (int)Math.Floor((originX + width) / 256.0);
            int endTileY = (int)Math.Floor((originY + height) / 256.0);

            Bitmap image = new Bitmap(width, height);
            using (Graphics g = Graphics.FromImage(image))
            {
                g.Clear(Color.FromArgb(238, 238, 238));

                for (int tileX = startTileX; tileX <= endTileX; tileX++)
                {
                    // Columns wrap around horizontally. For example, with 4 tiles, column -1 maps
                    // to ((-1 % 4) + 4) % 4 = 3. Rows outside 0..tileCount-1 are skipped and show
                    // the gray background.
                    int wrappedTileX = ((tileX % tileCount) + tileCount) % tileCount;
                    for (int tileY = startTileY; tileY <= endTileY; tileY++)
                    {
                        if (tileY < 0 || tileY >= tileCount)
                        {
                            continue;
                        }

                        int drawX = (int)Math.Round(tileX * 256 - originX);
                        int drawY = (int)Math.Round(tileY * 256 - originY);
                        // Each tile is disposed after drawing. A null tile, meaning the load
                        // failed, leaves its square gray without stopping the rest of the map.
                        using (Image tile = LoadAprsMapTile(provider, tileZoom, wrappedTileX, tileY))
                        {
                            if (tile != null)
                            {
                                g.DrawImage(tile, drawX, drawY, 256, 256);
                            }
                        }
                    }
                }

                // Markers and caption are drawn last so they sit above every tile, using the same
                // clamped zoom and tile size as the tile layout so positions line up.
                DrawAprsStationMarkers(g, centerLatitude, centerLongitude, width, height, tileZoom, 256);
                DrawAprsMapCaption(g, NormalizeAprsMapProvider(provider), centerLatitude, centerLongitude, tileZoom);
            }

            return image;
        }
    }
}
