using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Ports;
using System.Windows.Forms;

namespace PacketConsolePro {
    public partial class Form1 : Form {
        /// <summary>
        /// The tab host and display host take the terminal background so they match it; each is
        /// null-checked because it may not exist when the theme is applied. The overlay is
        /// re-themed last, after the terminal colors it follows have been set.
        /// </summary>
        private void ApplyTerminalTheme(bool whiteMode) {
            if (whiteMode) {
                terminalBox.BackColor = Color.White;
                terminalBox.ForeColor = Color.Black;
                if (terminalTabsHost != null) terminalTabsHost.BackColor = terminalBox.BackColor;
                if (terminalDisplayHost != null) terminalDisplayHost.BackColor = terminalBox.BackColor;
                inputTextBox.BackColor = Color.White;
                inputTextBox.ForeColor = Color.Black;
            }
            else {
                terminalBox.BackColor = Color.Black;
                terminalBox.ForeColor = Color.FromArgb(135, 245, 255);
                if (terminalTabsHost != null) terminalTabsHost.BackColor = terminalBox.BackColor;
                if (terminalDisplayHost != null) terminalDisplayHost.BackColor = terminalBox.BackColor;
                inputTextBox.BackColor = Color.Black;
                inputTextBox.ForeColor = Color.White;
            }
            ApplyTerminalPathOverlayTheme();
        }

        /// <summary>
        /// Each color helper builds its result from terminalWhiteMode at the moment it is called,
        /// so a stored line keeps the color of the theme that was active when it was added.
        /// </summary>
        private Color TerminalTextColor() {
            return terminalWhiteMode
                ? Color.Black
                : Color.FromArgb(135, 245, 255);
        }

        /// <summary>
        /// Blue, green, warning and dark-green lines are stored with their theme color as is;
        /// ResolveTerminalDisplayColor does not remap them after a theme switch.
        /// </summary>
        private Color TerminalBlueColor() {
            return terminalWhiteMode
                ? Color.Navy
                : Color.FromArgb(135, 200, 255);
        }

        private Color TerminalGreenColor() {
            return terminalWhiteMode
                ? Color.Green
                : Color.Lime;
        }

        private Color TerminalWarningColor() {
            return terminalWhiteMode
                ? Color.DarkOliveGreen
                : Color.YellowGreen;
        }

        private Color TerminalDarkGreenColor() {
            return terminalWhiteMode
                ? Color.DarkGreen
                : Color.FromArgb(0, 110, 0);
        }

        /// <summary>
        /// Clears the main tab's buffer and the visible box, then selects the main tab, so the
        /// AddTerminal calls after the first line land in the main buffer through the selected-tab
        /// lookup.
        /// </summary>
        private void LoadTerminalText() {
            GetTerminalLines(MainTerminalTabName).Clear();
            terminalBox.Clear();
            SelectTerminalTabByText(MainTerminalTabName);

            // The first line names the main tab directly, so it does not depend on the tab
            // selection made just above.
            AddTerminalToTab(MainTerminalTabName, "*** connected to HA7NODE via WIDE1-1,WIDE2-1", TerminalGreenColor());
            AddTerminal("--- KISS TNC online @ 9600 bps ---", TerminalGreenColor());
            AddTerminal("18:42:11  *** Connected to HA7NODE", TerminalBlueColor());
            AddTerminal("18:42:12  HA7NODE> Hello N0CALL de HA7NODE", TerminalTextColor());
            AddTerminal("18:42:12  HA7NODE> Welcome to Central Europe Node", TerminalTextColor());
            AddTerminal("18:42:12  HA7NODE> Node sysop: HA7XYZ", TerminalTextColor());
            AddTerminal("18:42:13  HA7NODE> Free text and bulletins available", TerminalTextColor());
            AddTerminal("18:42:13  HA7NODE> Type ? for commands", TerminalTextColor());
            // An empty string is stored and drawn as a blank line; AddTerminalToTab does not skip
            // it.
            AddTerminal("", TerminalTextColor());
            AddTerminal("18:42:25  N0CALL> Hello! Thanks for the connect.", TerminalTextColor());
            AddTerminal("18:42:29  HA7NODE> You are welcome. Good signal.", TerminalTextColor());
            AddTerminal("18:42:36  N0CALL> What's the local weather like?", TerminalTextColor());
            AddTerminal("18:42:42  HA7NODE> Sunny, 18C, light wind.", TerminalTextColor());
            AddTerminal("18:42:48  N0CALL> Any bulletins today?", TerminalTextColor());
            AddTerminal("18:42:55  HA7NODE> Yes, 2 bulletins. Type B to list.", TerminalTextColor());
            AddTerminal("18:43:24  HA7NODE> [1] ARISS school contact on Sunday", TerminalTextColor());
            AddTerminal("18:43:04  HA7NODE> [2] 144 MHz net changes", TerminalTextColor());
            AddTerminal("18:43:10  N0CALL> Tnx, 73!", TerminalTextColor());
            AddTerminal("18:43:12  HA7NODE> 73 de HA7NODE SK", TerminalTextColor());
            AddTerminal("*** Disconnected by remote station ***", TerminalWarningColor());
        }

        /// <summary>
        /// The target is whichever tab is selected when the call runs, so output from a command
        /// follows the tab the user is looking at.
        /// </summary>
        private void AddTerminal(string text, Color color) {
            AddTerminalToTab(GetSelectedTerminalKey(), text, color);
        }

        /// <summary>
        /// Adds a line to one tab's buffer and draws it at once if that tab is visible; otherwise a
        /// station tab is flagged as unread.
        /// </summary>
        private void AddTerminalToTab(string tabText, string text, Color color) {
            string key = NormalizeTerminalKey(tabText);
            // A non-main tab only keeps lines that look like "HH:MM:SS  CALL> text". Any other
            // line, for example one without a '>' marker, is redirected to the main tab.
            if (!IsMainTerminalTabName(key) && !IsPersonalConversationTerminalLine(text)) key = MainTerminalTabName;

            DiagnosticRecordTerminalLine(key, text);
            // The buffer is written before any drawing, so a hidden tab still shows the line once
            // RenderSelectedTerminalBuffer redraws it.
            GetTerminalLines(key).Add(new TerminalLine(text, color));
            // The comparison ignores case to match the case-insensitive tab lookups elsewhere in
            // this code.
            bool isVisibleTab = string.Equals(GetSelectedTerminalKey(), key, StringComparison.OrdinalIgnoreCase);

            // Only the visible tab is appended to directly. Hidden tabs are not drawn here because
            // the box shows one tab at a time.
            if (terminalBox != null && isVisibleTab) {
                AppendTerminalLineToBox(text, color);
            }
            else if (!IsMainTerminalTabName(key)) {
                MarkTerminalTabUnread(key);
                MarkMonitorButtonAttentionRequired();
            }
        }

        /// <summary>
        /// Decides whether a line is a station's own session line: text before the first '&gt;'
        /// must, after dropping an optional leading time, be a non-empty callsign. Example:
        /// "12:00:01  N1TEST-1&gt; hi" gives the prefix "12:00:01  N1TEST-1", the time is cut off,
        /// and "N1TEST-1" is tested. A line that starts with '&gt;' gives markerPos 0 and is
        /// rejected.
        /// </summary>
        private bool IsPersonalConversationTerminalLine(string text) {
            if (string.IsNullOrWhiteSpace(text)) return false;
            int markerPos = text.IndexOf('>');
            if (markerPos <= 0) return false;

            string prefix = text.Substring(0, markerPos).Trim();
            // Only the pattern is checked (two digits, colon, two digits, colon, two digits), not
            // the value ranges. A prefix shorter than 8 characters keeps its time-like text and is
            // tested as a callsign as is.
            if (prefix.Length >= 8
                && char.IsDigit(prefix[0]) && char.IsDigit(prefix[1]) && prefix[2] == ':'
                && char.IsDigit(prefix[3]) && char.IsDigit(prefix[4]) && prefix[5] == ':'
                && char.IsDigit(prefix[6]) && char.IsDigit(prefix[7])) {
                prefix = prefix.Substring(8).Trim();
            }

            // Direct AX.25 session lines are displayed as:
            // 18:42:12  CALLSIGN> ...
            if (prefix.Length == 0 || prefix.IndexOf("***", StringComparison.Ordinal) >= 0) return false;
            // System lines containing "***" before the '>' are excluded above. Any text that
            // normalizes to a non-empty callsign counts.
            return NormalizeCallsign(prefix).Length > 0;
        }

        /// <summary>
        /// Creates an empty buffer the first time a tab key is seen, so callers never get null.
        /// Keys go through the same NormalizeTerminalKey as AddTerminalToTab, so both reach the
        /// same list.
        /// </summary>
        private List<TerminalLine> GetTerminalLines(string tabText) {
            string key = NormalizeTerminalKey(tabText);
            if (!terminalLinesByTab.ContainsKey(key)) {
                terminalLinesByTab[key] = new List<TerminalLine>();
            }
            return terminalLinesByTab[key];
        }

        /// <summary>
        /// With no tab control or no selection, the main tab is treated as selected, so output
        /// still has a buffer to go to.
        /// </summary>
        private string GetSelectedTerminalKey() {
            if (terminalTabs == null || terminalTabs.SelectedTab == null) return MainTerminalTabName;
            return NormalizeTerminalKey(terminalTabs.SelectedTab.Text);
        }

        /// <summary>
        /// Rebuilds the box from the selected tab's buffer. Because each line goes back through
        /// AppendTerminalLineToBox, default-colored lines are redrawn in the current theme.
        /// </summary>
        private void RenderSelectedTerminalBuffer() {
            if (terminalBox == null) return;
            terminalBox.Clear();
            foreach (TerminalLine line in GetTerminalLines(GetSelectedTerminalKey())) {
                AppendTerminalLineToBox(line.Text, line.Color);
            }
        }

        /// <summary>
        /// Only the two default text colors are treated as "theme text" and swapped for the current
        /// theme. Example: a line stored as cyan in dark mode is drawn black after a switch to
        /// white mode, while a Lime line stays Lime.
        /// </summary>
        private Color ResolveTerminalDisplayColor(Color color) {
            int defaultCyan = Color.FromArgb(135, 245, 255).ToArgb();
            int defaultBlackText = Color.Black.ToArgb();
            int value = color.ToArgb();
            if (value == defaultCyan || value == defaultBlackText) {
                return terminalWhiteMode
                    ? Color.Black
                    : Color.FromArgb(135, 245, 255);
            }
            return color;
        }
        /// <summary>
        /// Putting the caret at the end with a zero-length selection makes the SelectionColor below
        /// apply to the appended text only. Resetting it to ForeColor afterwards keeps the next
        /// append from inheriting this line's color.
        /// </summary>
        private void AppendTerminalLineToBox(string text, Color color) {
            terminalBox.SelectionStart = terminalBox.TextLength;
            terminalBox.SelectionLength = 0;
            terminalBox.SelectionColor = ResolveTerminalDisplayColor(color);
            terminalBox.AppendText(text + Environment.NewLine);
            terminalBox.SelectionColor = terminalBox.ForeColor;
            // Scrolling is skipped when auto-scroll is off, so the user can read older lines while
            // new ones arrive.
            if (terminalAutoScrollEnabled) ScrollTerminalToEnd();
        }

        /// <summary>
        /// Moves the caret to the end before ScrollToCaret, because the control scrolls to the
        /// caret, not to the last line.
        /// </summary>
        private void ScrollTerminalToEnd() {
            if (terminalBox == null) return;
            terminalBox.SelectionStart = terminalBox.TextLength;
            terminalBox.ScrollToCaret();
        }

        /// <summary>
        /// Handles /D, /DISC and /DISCONNECT. The main tab, an empty tab name and an inactive tab
        /// each get a warning; any other station tab goes through the same handler as the
        /// Disconnect button.
        /// </summary>
        private void HandleLocalDisconnectCommand() {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            if (terminalTabs == null || terminalTabs.SelectedTab == null) {
                AddTerminal(time + "  *** No station tab selected.", TerminalWarningColor());
                return;
            }

            string tabText = terminalTabs.SelectedTab.Text;
            string callsign = NormalizeCallsign(tabText);
            // The tab text is normalized before the comparison, so the main tab is caught even if
            // NormalizeCallsign changes its case or spacing.
            if (callsign.Length == 0 || string.Equals(callsign, MainTerminalTabName, StringComparison.OrdinalIgnoreCase)) {
                AddTerminal(time + "  *** No station tab selected.", TerminalWarningColor());
                return;
            }

            if (IsStationTabInactive(callsign)) {
                AddTerminalToTab(callsign, time + "  *** STATE Inactive - type /R to reconnect or use Close.", TerminalWarningColor());
                return;
            }

            BtnDisconnect_Click(this, EventArgs.Empty);
        }

        /// <summary>
        /// Returns true for every line that starts with '/', including unknown commands, so slash
        /// lines are never sent as frames. /R is not handled here; SendInputLine checks it earlier
        /// through TryHandleReconnectCommand.
        /// </summary>
        private bool TryHandleLocalTerminalCommand(string text) {
            if (string.IsNullOrWhiteSpace(text)) return false;

            string trimmed = text.Trim();
            if (!trimmed.StartsWith("/", StringComparison.Ordinal)) return false;

            // The split is capped at three pieces, so "/BEACON ON rest of text" gives "/BEACON",
            // "ON" and "rest of text". parts[0] always exists because the trimmed text is
            // non-empty and starts with '/'.
            string[] parts = trimmed.Split(new char[] { ' ' }, 3, StringSplitOptions.RemoveEmptyEntries);
            // Commands are compared in upper case, so "/help" and "/HELP" behave the same.
            string command = parts[0].ToUpperInvariant();

            if (command == "/HELP") {
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Local commands: /C CALL [VIA PATH], /CONNECT CALL [VIA PATH], /UI CALL TEXT, /MSG CALL TEXT, /CQ [TEXT], /ID [TEXT], /INFO [TEXT], /MYCALL, /PORT, /STATE, /R, /D, /DISC, /DISCONNECT, /CLEAR, /BEACON ON|OFF|SEND|STATUS, /HELP", TerminalBlueColor());
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** STATE Connected tab: text sends I, /D disconnects.", TerminalBlueColor());
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** STATE Message only tab: text sends UI, /R reconnects, /D sends one DISC.", TerminalBlueColor());
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** STATE Inactive or Link lost tab: /R reconnects, Close closes the tab.", TerminalBlueColor());
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** UI examples: /UI N1TEST-1 Hello, /MSG N1TEST-1 Hello, /CQ Hello all", TerminalBlueColor());
                return true;
            }

            // Clears only the selected tab's buffer, then redraws it, which leaves the box empty
            // for that tab.
            if (command == "/CLEAR") {
                GetTerminalLines(GetSelectedTerminalKey()).Clear();
                RenderSelectedTerminalBuffer();
                return true;
            }

            if (command == "/D" || command == "/DISC" || command == "/DISCONNECT") {
                HandleLocalDisconnectCommand();
                return true;
            }

            if (command == "/MYCALL") {
                HandleTerminalMyCallCommand();
                return true;
            }

            if (command == "/PORT") {
                HandleTerminalPortCommand();
                return true;
            }

            if (command == "/STATE") {
                HandleTerminalStateCommand();
                return true;
            }

            if (command == "/UI" || command == "/MSG") {
                HandleTerminalUiToCommand(trimmed, command);
                return true;
            }

            // With no text after /CQ, the body falls back to a CQ call that carries the local
            // callsign.
            if (command == "/CQ") {
                string message = GetCommandArgumentText(trimmed);
                HandleTerminalUiCommand("CQ", message, "CQ CQ CQ DE " + GetLocalCallsign());
                return true;
            }

            // /ID and /INFO send UI frames addressed to ID and INFO, each with a fixed fallback
            // body when no text follows.
            if (command == "/ID") {
                HandleTerminalUiCommand("ID", GetCommandArgumentText(trimmed), "WeltaTec ID");
                return true;
            }

            if (command == "/INFO") {
                HandleTerminalUiCommand("INFO", GetCommandArgumentText(trimmed), "WeltaTec info");
                return true;
            }

            if (command == "/BEACON") {
                HandleBeaconCommand(parts);
                return true;
            }

            if (command == "/C" || command == "/CONNECT") {
                HandleTerminalConnectCommand(trimmed);
                return true;
            }

            // Unknown commands still return true, so the typed text is shown as a warning and not
            // transmitted.
            AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Unknown local command. Type /HELP.", TerminalWarningColor());
            return true;
        }

        private void HandleTerminalMyCallCommand() {
            AddTerminal(
                DateTime.UtcNow.ToString("HH:mm:ss") + "  *** MYCALL " + GetLocalCallsign(),
                TerminalBlueColor());
            return;
        }

        /// <summary>
        /// Builds one status line from the selected port settings and whether the TNC serial port
        /// is open at this moment.
        /// </summary>
        private void HandleTerminalPortCommand() {
            AddTerminal(
                DateTime.UtcNow.ToString("HH:mm:ss") + "  *** PORT "
                + selectedComPort + " / "
                + selectedBaudRate.ToString() + " bps / "
                + selectedTncMode + " / "
                + (IsTncSerialPortOpen() ? "open" : "closed"),
                TerminalBlueColor());
        }


        /// <summary>
        /// On the main tab (or a tab whose name does not normalize to a callsign) it reports the
        /// TNC and the TX queue count; on a station tab it reports that station's state and path.
        /// </summary>
        private void HandleTerminalStateCommand() {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            if (terminalTabs == null || terminalTabs.SelectedTab == null) {
                AddTerminal(time + "  *** STATE no terminal tab selected", TerminalWarningColor());
                return;
            }

            string tabText = terminalTabs.SelectedTab.Text;
            string callsign = NormalizeCallsign(tabText);
            if (callsign.Length == 0 || string.Equals(callsign, MainTerminalTabName, StringComparison.OrdinalIgnoreCase)) {
                AddTerminal(time + "  *** STATE Terminal / TNC " + (IsTncSerialPortOpen() ? "open" : "closed") + " / TX queue " + txQueueCount.ToString(), TerminalBlueColor());
                return;
            }

            string state = GetConnectedStationStateForDisplay(callsign);
            string via = FormatViaText(GetConnectedStationViaPath(callsign));
            AddTerminalToTab(callsign, time + "  *** STATE " + callsign + " / " + state + " / " + via, TerminalBlueColor());
        }

        /// <summary>
        /// Parses "/UI CALL TEXT" or "/MSG CALL TEXT". Example: "/MSG N1TEST-1 Hello there" gives
        /// arguments "N1TEST-1 Hello there", tokens "N1TEST-1" and "Hello there", and sends the
        /// second as the UI body.
        /// </summary>
        private void HandleTerminalUiToCommand(string commandLine, string command) {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string arguments = GetCommandArgumentText(commandLine);
            if (string.IsNullOrWhiteSpace(arguments)) {
                AddTerminal(time + "  *** Usage: " + command + " CALL TEXT", TerminalWarningColor());
                return;
            }

            // The split is capped at two, so the message keeps its inner spaces.
            string[] tokens = arguments.Split(new char[] { ' ' }, 2, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) {
                AddTerminal(time + "  *** Usage: " + command + " CALL TEXT", TerminalWarningColor());
                return;
            }

            string callsign = NormalizeCallsign(tokens[0]);
            if (!IsConnectableCallsign(callsign)) {
                AddTerminal(time + "  *** UI blocked - invalid callsign: " + tokens[0], TerminalWarningColor());
                return;
            }

            // A callsign with no text after it is rejected here rather than sent with a fallback
            // body.
            string message = tokens.Length > 1 ? tokens[1].Trim() : string.Empty;
            if (message.Length == 0) {
                AddTerminal(time + "  *** Usage: " + command + " CALL TEXT", TerminalWarningColor());
                return;
            }

            // The message is passed as both text and fallback, so no default body can replace what
            // the user typed.
            HandleTerminalUiCommand(callsign, message, message);
        }


        /// <summary>
        /// Queues one UI frame from the main tab with no digipeater path and no echo text. An empty
        /// destination becomes CQ; the body falls back from the trimmed text to fallbackText and
        /// then to the local callsign.
        /// </summary>
        private void HandleTerminalUiCommand(string destination, string text, string fallbackText) {
            string call = NormalizeCallsign(destination);
            if (call.Length == 0) call = "CQ";

            string body = string.IsNullOrWhiteSpace(text) ? fallbackText : text.Trim();
            if (string.IsNullOrWhiteSpace(body)) body = GetLocalCallsign();

            QueueTransmitFrame(call, string.Empty, "UI", body,
                MainTerminalTabName, string.Empty, Color.Empty);
        }

        /// <summary>
        /// Returns everything after the first space, trimmed. Example: "/CQ  hello " gives "hello";
        /// "/CQ" alone has no space and gives an empty string.
        /// </summary>
        private string GetCommandArgumentText(string commandLine) {
            if (string.IsNullOrWhiteSpace(commandLine)) return string.Empty;
            string trimmed = commandLine.Trim();
            int split = trimmed.IndexOf(' ');
            if (split < 0 || split >= trimmed.Length - 1) return string.Empty;
            return trimmed.Substring(split + 1).Trim();
        }

        /// <summary>
        /// Parses "/C CALL [VIA PATH]". Example: "/C N1TEST-1 VIA WIDE1-1,WIDE2-1" gives the
        /// callsign token "N1TEST-1" and the path "WIDE1-1,WIDE2-1" after normalization. A missing
        /// or invalid callsign, or a bare "VIA" with no path, prints the usage line.
        /// </summary>
        private void HandleTerminalConnectCommand(string text) {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string allArguments = text == null ? string.Empty : text.Trim();
            int split = allArguments.IndexOf(' ');
            if (split < 0) {
                AddTerminal(time + "  *** Usage: /C CALL [VIA DIGI1,DIGI2]", TerminalWarningColor());
                return;
            }

            string arguments = allArguments.Substring(split + 1).Trim();
            if (arguments.Length == 0) {
                AddTerminal(time + "  *** Usage: /C CALL [VIA DIGI1,DIGI2]", TerminalWarningColor());
                return;
            }

            // Tokens are only used to find and check the callsign; the path is cut from the
            // original argument text so commas and spacing survive until NormalizeViaPath.
            string[] tokens = arguments.Split(new char[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0) {
                AddTerminal(time + "  *** Usage: /C CALL [VIA DIGI1,DIGI2]", TerminalWarningColor());
                return;
            }

            string callsign = NormalizeCallsign(tokens[0]);
            if (!IsConnectableCallsign(callsign)) {
                AddTerminal(time + "  *** CONNECT blocked - invalid callsign: " + tokens[0], TerminalWarningColor());
                return;
            }

            string viaPath = ExtractViaPathFromConnectArguments(arguments, tokens[0]);
            // ExtractViaPathFromConnectArguments returns the literal "VIA" only when VIA has no
            // path after it, so it is treated as a usage error rather than as a digipeater called
            // VIA.
            if (string.Equals(viaPath, "VIA", StringComparison.OrdinalIgnoreCase)) {
                AddTerminal(time + "  *** Usage: /C CALL [VIA DIGI1,DIGI2]", TerminalWarningColor());
                return;
            }

            StartConnectFromTerminalCommand(callsign, viaPath, time);
        }


        /// <summary>
        /// Depends on the arguments starting with callsignToken, which holds because the token is
        /// the first word of the trimmed arguments. The tail after it is the path, with an optional
        /// leading "VIA ".
        /// </summary>
        private string ExtractViaPathFromConnectArguments(string arguments, string callsignToken) {
            if (string.IsNullOrWhiteSpace(arguments) || string.IsNullOrWhiteSpace(callsignToken)) return string.Empty;

            int tokenLength = callsignToken.Length;
            if (arguments.Length <= tokenLength) return string.Empty;

            string tail = arguments.Substring(tokenLength).Trim();
            if (tail.Length == 0) return string.Empty;

            // Accept both:
            //   /C HA7NODE WIDE1-1,WIDE2-1
            //   /C HA7NODE VIA WIDE1-1,WIDE2-1
            if (string.Equals(tail, "VIA", StringComparison.OrdinalIgnoreCase)) return "VIA";
            // Only "VIA" followed by a space is stripped, so a digipeater whose name merely begins
            // with those letters is kept.
            if (tail.StartsWith("VIA ", StringComparison.OrdinalIgnoreCase)) {
                tail = tail.Substring(4);
            }
            return NormalizeViaPath(tail);
        }

        /// <summary>
        /// A tab that is present, not inactive and not in the message-only, inactive or link-lost
        /// state is only selected again, with no new connect attempt. Otherwise the tab is added,
        /// marked as waiting for UA with a fresh timer, and a connect retry starts.
        /// </summary>
        private void StartConnectFromTerminalCommand(string callsign, string viaPath, string time) {
            string station = NormalizeCallsign(callsign);
            string via = NormalizeViaPath(viaPath);
            if (!IsConnectableCallsign(station)) {
                AddTerminal(time + "  *** CONNECT blocked - invalid callsign: " + callsign, TerminalWarningColor());
                return;
            }

            string currentState = GetConnectedStationState(station);
            if (IsStationTabPresent(station) && !IsStationTabInactive(station)
                && !string.Equals(currentState, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(currentState, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(currentState, ConnectionStateLinkLost, StringComparison.OrdinalIgnoreCase)) {
                SelectTerminalTabByText(station);
                AddTerminal(time + "  *** CONNECT existing tab selected: " + station + BuildViaSuffix(station), TerminalBlueColor());
                UpdateStatusForSelectedTab();
                UpdateDisconnectButtonState();
                return;
            }

            AddConnectedStationTab(station, via);
            SetConnectedStationWaitingUa(station, true);
            btnConnect.Enabled = true;
            UpdateStatusForSelectedTab();
            UpdateDisconnectButtonState();
            // The retry reads back the path stored for the station rather than the local via
            // value.
            BeginConnectRetry(station, GetConnectedStationViaPath(station), time);
        }

        /// <summary>
        /// Steps run in a fixed order: a BBS-controlled link blocks the input first, with no echo;
        /// then the text is echoed and checked as a reconnect command, then as a local slash
        /// command, and only then is it sent. Moving the echo or the command checks after the send
        /// would transmit command text.
        /// </summary>
        private void SendInputLine() {
            // Only trailing whitespace is removed, so leading spaces in a message are kept.
            string text = inputTextBox.Text.TrimEnd();
            if (text.Length == 0) return;

            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            string selectedCallsign = terminalTabs != null && terminalTabs.SelectedTab != null ? NormalizeCallsign(terminalTabs.SelectedTab.Text) : string.Empty;
            if (IsBbsForwardSessionActive(selectedCallsign)) {
                AddTerminalToTab(selectedCallsign, time + "  *** SEND blocked - this AX.25 link is controlled by BBS forwarding.", TerminalWarningColor());
                inputTextBox.Clear();
                return;
            }
            AddTerminalToTab(GetSelectedTerminalKey(), time + "  > " + text, TerminalGreenColor());

            if (TryHandleReconnectCommand(text, time)) {
                inputTextBox.Clear();
                UpdateStatusForSelectedTab();
                return;
            }

            if (TryHandleLocalTerminalCommand(text)) {
                inputTextBox.Clear();
                return;
            }

            // An inactive station tab blocks plain text, but /R and local commands above still
            // work on it.
            if (IsInactiveStationTabSelected()) {
                string visibleTab = terminalTabs != null && terminalTabs.SelectedTab != null ? NormalizeCallsign(terminalTabs.SelectedTab.Text) : string.Empty;
                AddTerminalToTab(visibleTab.Length == 0 ? MainTerminalTabName : visibleTab,
                    time + "  *** SEND blocked - inactive tab. Type /R to reconnect or use Close.",
                    TerminalWarningColor());
                inputTextBox.Clear();
                UpdateStatusForSelectedTab();
                return;
            }

            string destination;
            string via;
            string frameType;
            string sourceTabText;

            if (IsConnectedStationTabSelected()) {
                destination = NormalizeCallsign(terminalTabs.SelectedTab.Text);
                via = GetConnectedStationViaPath(destination);
                sourceTabText = destination;
                if (IsConnectedStationMessageOnly(destination)) {
                    frameType = "UI";
                    StartMessageOnlyTabTtl(destination);
                }
                else {
                    // States such as waiting UA, disconnecting or link lost block the send, and
                    // the input is cleared so it is not sent later by mistake.
                    if (!IsConnectedStationReadyForData(destination)) {
                        AddTerminalToTab(destination,
                            time + "  *** SEND blocked - state is " + GetConnectedStationStateForDisplay(destination) + ".",
                            TerminalWarningColor());
                        inputTextBox.Clear();
                        UpdateStatusForSelectedTab();
                        return;
                    }
                    frameType = "I";
                }
            }
            else {
                destination = "CQ";
                via = string.Empty;
                frameType = "UI";
                sourceTabText = MainTerminalTabName;
            }

            string displayDestination = destination;
            string prefix;
            // The echo prefix marks the frame type, for example "LOCALCALL> N1TEST-1 [UI]: " for a
            // UI frame.
            if (string.Equals(frameType, "I", StringComparison.OrdinalIgnoreCase)) {
                prefix = time + "  " + GetLocalCallsign() + "> " + displayDestination + " [I connected]: ";
            }
            else {
                prefix = time + "  " + GetLocalCallsign() + "> " + displayDestination + " [UI]: ";
            }

            if (string.Equals(frameType, "I", StringComparison.OrdinalIgnoreCase)) {
                BeginInformationFrameRetry(destination, via, text, time, prefix + text);
            }
            else {
                QueueTransmitFrame(destination, via, frameType, text, sourceTabText, prefix + text, TerminalGreenColor());
            }
            inputTextBox.Clear();
            UpdateStatusForSelectedTab();
        }

        /// <summary>
        /// Splits a path on commas, spaces or semicolons, drops entries that normalize to empty,
        /// and joins the rest with commas. Example: "WIDE1-1; WIDE2-1" is split into two entries
        /// and rejoined as one comma-separated list.
        /// </summary>
        private string NormalizeViaPath(string viaPath) {
            if (string.IsNullOrWhiteSpace(viaPath)) return string.Empty;

            string[] parts = viaPath.Split(new char[] { ',', ' ', ';' }, StringSplitOptions.RemoveEmptyEntries);
            List<string> valid = new List<string>();
            foreach (string raw in parts) {
                string digi = NormalizeCallsign(raw);
                if (digi.Length > 0) valid.Add(digi);
            }
            return string.Join(",", valid.ToArray());
        }

        /// <summary>
        /// Returns an empty string (a direct link) for an empty key or a station with no stored
        /// path.
        /// </summary>
        private string GetConnectedStationViaPath(string callsign) {
            string key = NormalizeCallsign(callsign);
            if (key.Length == 0 || !connectedStationViaPath.ContainsKey(key)) return string.Empty;
            return connectedStationViaPath[key];
        }

        private string BuildViaSuffix(string callsign) {
            return FormatViaText(GetConnectedStationViaPath(callsign));
        }

        /// <summary>
        /// The result starts with a space, so callers add it straight after a callsign.
        /// </summary>
        private string FormatViaText(string viaPath) {
            if (string.IsNullOrWhiteSpace(viaPath)) return " direct";
            return " via " + viaPath;
        }

        /// <summary>
        /// The message-only timer is stopped before the state changes, so it cannot fire after the
        /// tab has moved on to waiting for UA.
        /// </summary>
        private void SetConnectedStationWaitingUa(string callsign, bool resetTimer) {
            StopMessageOnlyTabTtl(callsign);
            SetConnectedStationState(callsign, ConnectionStateWaitingUa, resetTimer);
            AddConnectionStateHelpLine(callsign);
        }

        /// <summary>
        /// Reaching Connected also ends connect retries and resets link supervision, so an old
        /// retry cannot resend a connect on a live link.
        /// </summary>
        private void SetConnectedStationConnected(string callsign, bool resetTimer) {
            StopMessageOnlyTabTtl(callsign);
            StopConnectionRetryForStation(callsign);
            SetConnectedStationState(callsign, ConnectionStateConnected, resetTimer);
            ResetLinkSupervisionForStation(callsign);
            AddConnectionStateHelpLine(callsign);
        }

        private void SetConnectedStationDisconnecting(string callsign) {
            StopMessageOnlyTabTtl(callsign);
            SetConnectedStationState(callsign, ConnectionStateDisconnecting, false);
            AddConnectionStateHelpLine(callsign);
        }

        /// <summary>
        /// Ignores stations without a tab, so no state is kept for closed tabs. Any state other
        /// than Inactive takes the station out of the inactive set. The start time is set only when
        /// resetTimer is true or none is recorded yet, so elapsed time keeps running across state
        /// changes.
        /// </summary>
        private void SetConnectedStationState(string callsign, string state, bool resetTimer) {
            string key = NormalizeCallsign(callsign);
            if (key.Length == 0 || !IsStationTabPresent(key)) return;

            connectedStationState[key] = state;
            if (!string.Equals(state, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase)) inactiveStationTabs.Remove(key);
            if (resetTimer || !connectedStationStartUtc.ContainsKey(key)) connectedStationStartUtc[key] = DateTime.UtcNow;
            UpdateTabToolTip(key);
            RefreshTerminalTabs();
            UpdateDisconnectButtonState();
            UpdateStatusForSelectedTab();
        }

        /// <summary>
        /// With no recorded state, a station counts as Inactive only if its tab is in the inactive
        /// set, and as Connected otherwise; an empty key also gives Connected.
        /// </summary>
        private string GetConnectedStationState(string callsign) {
            string key = NormalizeCallsign(callsign);
            if (key.Length == 0) return ConnectionStateConnected;
            if (connectedStationState.ContainsKey(key)) return connectedStationState[key];
            if (IsStationTabInactive(key)) return ConnectionStateInactive;
            return ConnectionStateConnected;
        }

        private string GetConnectedStationStateForDisplay(string callsign) {
            return GetConnectedStationState(callsign);
        }

        private bool IsConnectedStationReadyForData(string callsign) {
            return string.Equals(GetConnectedStationState(callsign), ConnectionStateConnected, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsConnectedStationMessageOnly(string callsign) {
            return string.Equals(GetConnectedStationState(callsign), ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase);
        }

        private bool IsConnectedStationDisconnecting(string callsign) {
            return string.Equals(GetConnectedStationState(callsign), ConnectionStateDisconnecting, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the status text: a state label, the path and, when a start time exists, the
        /// elapsed time. Example: 75 seconds gives "01:15"; 3725 seconds gives "01:02:05".
        /// </summary>
        private string BuildConnectionStatusText(string callsign) {
            string key = NormalizeCallsign(callsign);
            string state = GetConnectedStationState(key);
            string prefix;
            if (string.Equals(state, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase)) prefix = "Inactive - " + key;
            else if (string.Equals(state, ConnectionStateWaitingUa, StringComparison.OrdinalIgnoreCase)) prefix = "Waiting UA from " + key;
            else if (string.Equals(state, ConnectionStateDisconnecting, StringComparison.OrdinalIgnoreCase)) prefix = "Disconnecting " + key;
            else if (string.Equals(state, ConnectionStateLinkLost, StringComparison.OrdinalIgnoreCase)) prefix = "Link lost - " + key;
            else if (string.Equals(state, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase)) prefix = "Message only - " + key;
            else prefix = "Connected to " + key;

            prefix += FormatViaText(GetConnectedStationViaPath(key));
            if (connectedStationStartUtc.ContainsKey(key)) {
                TimeSpan elapsed = DateTime.UtcNow - connectedStationStartUtc[key];
                return prefix + "  " + FormatElapsedTime(elapsed);
            }
            return prefix;
        }

        private string FormatElapsedTime(TimeSpan elapsed) {
            if (elapsed.TotalHours >= 1.0) return elapsed.ToString(@"hh\:mm\:ss");
            return elapsed.ToString(@"mm\:ss");
        }

        /// <summary>
        /// Uses the same state order as BuildConnectionStatusText with dash-style labels; any
        /// unmatched state reads as Connected.
        /// </summary>
        private string BuildTabToolTip(string callsign) {
            string key = NormalizeCallsign(callsign);
            string state = GetConnectedStationState(key);
            if (string.Equals(state, ConnectionStateInactive, StringComparison.OrdinalIgnoreCase)) return "Inactive - " + key + FormatViaText(GetConnectedStationViaPath(key));
            if (string.Equals(state, ConnectionStateWaitingUa, StringComparison.OrdinalIgnoreCase)) return "Waiting UA - " + key + FormatViaText(GetConnectedStationViaPath(key));
            if (string.Equals(state, ConnectionStateDisconnecting, StringComparison.OrdinalIgnoreCase)) return "Disconnecting - " + key + FormatViaText(GetConnectedStationViaPath(key));
            if (string.Equals(state, ConnectionStateLinkLost, StringComparison.OrdinalIgnoreCase)) return "Link lost - " + key + FormatViaText(GetConnectedStationViaPath(key));
            if (string.Equals(state, ConnectionStateMessageOnly, StringComparison.OrdinalIgnoreCase)) return "Message only - " + key + FormatViaText(GetConnectedStationViaPath(key));
            return "Connected - " + key + FormatViaText(GetConnectedStationViaPath(key));
        }

        /// <summary>
        /// Updates only the first tab whose text matches the callsign, ignoring case; the path
        /// overlay is refreshed only when such a tab is found.
        /// </summary>
        private void UpdateTabToolTip(string callsign) {
            if (terminalTabs == null) return;
            string key = NormalizeCallsign(callsign);
            foreach (TabPage page in terminalTabs.TabPages) {
                if (string.Equals(page.Text, key, StringComparison.OrdinalIgnoreCase)) {
                    page.ToolTipText = BuildTabToolTip(key);
                    UpdateTerminalPathOverlay();
                    return;
                }
            }
        }

        /// <summary>
        /// The overlay is shown only on a station tab and is hidden with an empty caption
        /// otherwise. Its theme and position are refreshed before it is brought to the front and
        /// redrawn.
        /// </summary>
        private void UpdateTerminalPathOverlay() {
            if (terminalBox == null || terminalPathOverlay == null) return;

            string selectedTab = GetSelectedTerminalKey();
            bool stationTab = !IsMainTerminalTabName(selectedTab) && IsStationTabPresent(selectedTab);
            terminalPathOverlay.Visible = stationTab;
            if (!stationTab) {
                terminalPathOverlay.Caption = string.Empty;
                return;
            }

            string via = GetConnectedStationViaPath(selectedTab);
            terminalPathOverlay.Caption = string.IsNullOrWhiteSpace(via)
                ? "Path: direct"
                : "Path: via " + via;
            ApplyTerminalPathOverlayTheme();
            PositionTerminalPathOverlay();
            terminalPathOverlay.BringToFront();
            terminalPathOverlay.Invalidate();
        }
    }
}
