/*
 * Composes and stores local BBS messages through a modal dialog, runs remote BBS command sessions
 * keyed by normalized callsign, and schedules beacons and automatic forwarding. A remote session
 * starts in OpenBbsRemoteSession, which registers it in bbsActiveSessions under bbsSessionSync and
 * replaces any earlier session for the same callsign. Raw incoming characters go to
 * ProcessBbsRemoteSessionData, which assembles them into lines in the session's InputBuffer and
 * hands each finished line to ProcessBbsRemoteSessionLine. That method checks the idle timeout,
 * refreshes LastActivityUtc, passes the line to ProcessBbsSessionLine and removes the session once
 * it is closed. Beacons rely on ConfigureBbsBeaconSchedule setting bbsNextBeaconUtc, which
 * MaybeTransmitBbsBeacon then compares against the current time.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Compression;
using System.IO.Ports;
using System.Media;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
    /// <summary>
    /// Builds and shows the compose dialog for a new message, a reply or a forward, and returns
    /// true only when the Store handler saved a message and closed the dialog with OK. Cancel,
    /// closing the window or any failed check returns false.
    /// </summary>
    private bool ShowBbsComposeDialog(
            BbsComposeMode mode,
            BbsMessageRecord sourceMessage)
        {
            // Runs before any of the bbs...Setting fields is read by the controls and handlers
            // below.
            EnsureBbsSettingsDefaults();

            using (Form dialog = new Form())
            {
                // Reply and New get their own titles, and every other mode value gets the forward
                // title.
                dialog.Text = mode == BbsComposeMode.Reply
                    ? "Reply to BBS message"
                    : mode == BbsComposeMode.New
                        ? "New BBS message"
                        : "Forward BBS message";
                dialog.StartPosition = FormStartPosition.CenterParent;
                dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
                dialog.MaximizeBox = false;
                dialog.MinimizeBox = false;
                dialog.ShowIcon = false;
                dialog.ShowInTaskbar = false;
                dialog.ClientSize = new Size(680, 560);
                dialog.BackColor = SystemColors.Control;

                // The grid has label and field columns twice across: Type/To, then @BBS/From, then
                // Subject, then Body, then the size label and the buttons. Only the body row is
                // percent-sized, so it takes all the height left over by the fixed rows.
                TableLayoutPanel layout = new TableLayoutPanel();
                layout.Dock = DockStyle.Fill;
                layout.ColumnCount = 4;
                layout.RowCount = 6;
                layout.Padding = new Padding(12);
                layout.Margin = new Padding(0);
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 74F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 68F));
                layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 36F));
                layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

                ComboBox typeComboBox = new ComboBox();
                typeComboBox.Dock = DockStyle.Fill;
                typeComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
                typeComboBox.Margin = new Padding(0, 4, 8, 4);
                typeComboBox.Items.Add("Personal");
                typeComboBox.Items.Add("Bulletin");
                // Index 0 means personal and index 1 means bulletin. Every later check tests
                // SelectedIndex == 1 to detect a bulletin.
                typeComboBox.SelectedIndex = 0;

                TextBox toTextBox = new TextBox();
                toTextBox.Dock = DockStyle.Fill;
                // Upper-casing happens as the user types. The Store handler still passes the value
                // through NormalizeCallsign.
                toTextBox.CharacterCasing = CharacterCasing.Upper;
                toTextBox.MaxLength = 16;
                toTextBox.Margin = new Padding(0, 4, 8, 4);

                TextBox atBbsTextBox = new TextBox();
                atBbsTextBox.Dock = DockStyle.Fill;
                atBbsTextBox.CharacterCasing = CharacterCasing.Upper;
                atBbsTextBox.MaxLength = 16;
                atBbsTextBox.Margin = new Padding(0, 4, 0, 4);

                TextBox subjectTextBox = new TextBox();
                subjectTextBox.Dock = DockStyle.Fill;
                subjectTextBox.MaxLength = 120;
                subjectTextBox.Margin = new Padding(0, 4, 0, 4);

                TextBox bodyTextBox = new TextBox();
                bodyTextBox.Dock = DockStyle.Fill;
                bodyTextBox.Multiline = true;
                bodyTextBox.AcceptsReturn = true;
                bodyTextBox.ScrollBars = ScrollBars.Vertical;
                bodyTextBox.Font = new Font("Consolas", 9.5F);
                bodyTextBox.Margin = new Padding(0, 4, 0, 4);

                Label sizeLabel = new Label();
                sizeLabel.Dock = DockStyle.Fill;
                sizeLabel.TextAlign = ContentAlignment.MiddleRight;
                sizeLabel.ForeColor = Color.DimGray;
                sizeLabel.Font = new Font("Segoe UI", 8F);
                sizeLabel.Margin = new Padding(0, 0, 0, 0);

                layout.Controls.Add(CreateBbsSettingsLabel("Type:"), 0, 0);
                layout.Controls.Add(typeComboBox, 1, 0);
                layout.Controls.Add(CreateBbsSettingsLabel("To:"), 2, 0);
                layout.Controls.Add(toTextBox, 3, 0);

                layout.Controls.Add(CreateBbsSettingsLabel("@BBS:"), 0, 1);
                layout.Controls.Add(atBbsTextBox, 1, 1);
                layout.Controls.Add(CreateBbsSettingsLabel("From:"), 2, 1);

                Label fromLabel = new Label();
                fromLabel.Dock = DockStyle.Fill;
                // Sender is shown read-only. The stored message's From is always
                // bbsCallsignSetting, not anything the user types.
                fromLabel.Text = bbsCallsignSetting;
                fromLabel.TextAlign = ContentAlignment.MiddleLeft;
                fromLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold);
                fromLabel.Margin = new Padding(0, 0, 0, 0);
                layout.Controls.Add(fromLabel, 3, 1);

                layout.Controls.Add(CreateBbsSettingsLabel("Subject:"), 0, 2);
                layout.Controls.Add(subjectTextBox, 1, 2);
                layout.SetColumnSpan(subjectTextBox, 3);

                layout.Controls.Add(CreateBbsSettingsLabel("Message:"), 0, 3);
                layout.Controls.Add(bodyTextBox, 1, 3);
                layout.SetColumnSpan(bodyTextBox, 3);

                layout.Controls.Add(sizeLabel, 1, 4);
                layout.SetColumnSpan(sizeLabel, 3);

                // With RightToLeft flow, the first control added (Cancel) sits at the far right
                // and Store sits to its left.
                FlowLayoutPanel buttonsPanel = new FlowLayoutPanel();
                buttonsPanel.Dock = DockStyle.Fill;
                buttonsPanel.FlowDirection = FlowDirection.RightToLeft;
                buttonsPanel.WrapContents = false;
                buttonsPanel.Padding = new Padding(0, 8, 0, 0);
                buttonsPanel.Margin = new Padding(0);

                Button cancelButton = new Button();
                cancelButton.Text = "Cancel";
                cancelButton.Size = new Size(88, 28);
                // Only Cancel carries a DialogResult. Store closes the dialog only by setting OK
                // in its own handler, so a failed check keeps the dialog open with the entered
                // text intact.
                cancelButton.DialogResult = DialogResult.Cancel;
                cancelButton.Margin = new Padding(8, 0, 0, 0);

                Button storeButton = new Button();
                storeButton.Text = "Store";
                storeButton.Size = new Size(88, 28);
                storeButton.Margin = new Padding(8, 0, 0, 0);

                buttonsPanel.Controls.Add(cancelButton);
                buttonsPanel.Controls.Add(storeButton);
                layout.Controls.Add(buttonsPanel, 0, 5);
                layout.SetColumnSpan(buttonsPanel, 4);

                // Reply prefills a personal message to the original sender at the same @BBS. The
                // body starts with two empty lines and then the quoted original under a marker
                // line carrying the source ID. A null sourceMessage leaves every field empty.
                if (mode == BbsComposeMode.Reply
                    && sourceMessage != null)
                {
                    typeComboBox.SelectedIndex = 0;
                    toTextBox.Text = sourceMessage.From;
                    atBbsTextBox.Text = sourceMessage.AtBbs;
                    subjectTextBox.Text = AddBbsSubjectPrefix(sourceMessage.Subject, "Re:");
                    bodyTextBox.Text =
                        Environment.NewLine
                        + Environment.NewLine
                        + "--- Original message "
                        + sourceMessage.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " ---"
                        + Environment.NewLine
                        + sourceMessage.Body;
                }
                else if (mode == BbsComposeMode.Forward
                    && sourceMessage != null)
                {
                    // Forwarding keeps the bulletin type only when the source Type is "B",
                    // compared case-insensitively; anything else becomes personal. The To box is
                    // left empty, so a personal forward needs a destination typed in.
                    typeComboBox.SelectedIndex =
                        string.Equals(
                            sourceMessage.Type,
                            "B",
                            StringComparison.OrdinalIgnoreCase)
                        ? 1
                        : 0;
                    atBbsTextBox.Text = sourceMessage.AtBbs;
                    subjectTextBox.Text = AddBbsSubjectPrefix(sourceMessage.Subject, "Fwd:");
                    // The forward header repeats the original ID, sender, recipient and creation
                    // time. The time uses the invariant-culture pattern yyyy-MM-dd HH:mm followed
                    // by a literal UTC, and the original body follows after a blank line.
                    bodyTextBox.Text =
                        "--- Forwarded message "
                        + sourceMessage.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " ---"
                        + Environment.NewLine
                        + "From: " + sourceMessage.From
                        + Environment.NewLine
                        + "To: " + sourceMessage.To
                        + Environment.NewLine
                        + "Date: " + sourceMessage.CreatedUtc.ToString(
                            "yyyy-MM-dd HH:mm 'UTC'",
                            System.Globalization.CultureInfo.InvariantCulture)
                        + Environment.NewLine
                        + Environment.NewLine
                        + sourceMessage.Body;
                }

                // Selecting Bulletin forces To to ALL and locks the box. Switching back to
                // Personal unlocks it and clears it only if it still reads ALL, so any real
                // callsign already typed is kept.
                Action updateTypeControls = delegate
                {
                    if (typeComboBox.SelectedIndex == 1)
                    {
                        toTextBox.Text = "ALL";
                        toTextBox.Enabled = false;
                    }
                    else
                    {
                        toTextBox.Enabled = true;
                        if (string.Equals(
                                toTextBox.Text.Trim(),
                                "ALL",
                                StringComparison.OrdinalIgnoreCase))
                        {
                            toTextBox.Clear();
                        }
                    }
                };

                // Runs on every edit, using the text boxes exactly as typed, and recolours the
                // label when the limit is passed.
                Action updateSizeLabel = delegate
                {
                    int size = CalculateBbsMessageSizeBytes(
                        bbsCallsignSetting,
                        toTextBox.Text,
                        atBbsTextBox.Text,
                        subjectTextBox.Text,
                        bodyTextBox.Text);
                    // The limit is the configured size multiplied by 1024,
                    // and it is floored at one unit. The same formula is repeated in the Store
                    // handler, so the red warning colour and the refusal to store always match.
                    int maximumBytes = Math.Max(1, bbsMaximumMessageSizeKbSetting)
                        * 1024;

                    // The label shows the formatted current size against the raw KB setting. For
                    // example, with a setting of 8 the limit is 8192 bytes, so a size of 8193
                    // bytes turns the label dark red.
                    sizeLabel.Text = FormatBbsSize(size)
                        + " / "
                        + bbsMaximumMessageSizeKbSetting.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " KB";
                    sizeLabel.ForeColor = size > maximumBytes
                        ? Color.DarkRed
                        : Color.DimGray;
                };

                // Type controls update first because they may rewrite the To text. That rewrite
                // fires TextChanged and a size update of its own before the explicit one.
                typeComboBox.SelectedIndexChanged += delegate
                {
                    updateTypeControls();
                    updateSizeLabel();
                };
                toTextBox.TextChanged += delegate { updateSizeLabel(); };
                atBbsTextBox.TextChanged += delegate { updateSizeLabel(); };
                subjectTextBox.TextChanged += delegate { updateSizeLabel(); };
                bodyTextBox.TextChanged += delegate { updateSizeLabel(); };

                // Checks run in this order: the message type is allowed, a destination is given
                // for a personal message, the subject and body are not empty, and the size is
                // within the limit. Each failure warns and returns without closing. TrimEnd
                // removes only trailing whitespace from the body, so leading indentation survives.
                storeButton.Click += delegate
                {
                    bool bulletin = typeComboBox.SelectedIndex == 1;
                    string type = bulletin ? "B" : "P";
                    // For a bulletin the To box is ignored and the destination is always ALL.
                    string to = bulletin
                        ? "ALL"
                        : NormalizeCallsign(toTextBox.Text);
                    string atBbs = NormalizeCallsign(atBbsTextBox.Text);
                    string subject = subjectTextBox.Text.Trim();
                    string body = bodyTextBox.Text.TrimEnd();

                    if (bulletin && !bbsAllowBulletinsSetting)
                    {
                        MessageBox.Show(
                            dialog,
                            "Bulletins are disabled in BBS settings.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    if (!bulletin && !bbsAllowPersonalMessagesSetting)
                    {
                        MessageBox.Show(
                            dialog,
                            "Personal messages are disabled in BBS settings.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    if (!bulletin && to.Length == 0)
                    {
                        MessageBox.Show(
                            dialog,
                            "Enter the destination callsign.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        toTextBox.Focus();
                        return;
                    }

                    if (subject.Length == 0)
                    {
                        MessageBox.Show(
                            dialog,
                            "Enter the subject.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        subjectTextBox.Focus();
                        return;
                    }

                    if (body.Length == 0)
                    {
                        MessageBox.Show(
                            dialog,
                            "Enter the message text.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        bodyTextBox.Focus();
                        return;
                    }

                    // Size is recomputed from the normalized and trimmed values that are actually
                    // stored, not from the raw box contents the live label used.
                    int messageSize = CalculateBbsMessageSizeBytes(
                        bbsCallsignSetting,
                        to,
                        atBbs,
                        subject,
                        body);
                    int maximumSize = Math.Max(1, bbsMaximumMessageSizeKbSetting)
                        * 1024;
                    if (messageSize > maximumSize)
                    {
                        MessageBox.Show(
                            dialog,
                            "The message exceeds the configured maximum size of "
                            + bbsMaximumMessageSizeKbSetting.ToString(
                                System.Globalization.CultureInfo.InvariantCulture)
                            + " KB.",
                            "BBS",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }

                    // Bulletins go straight to the Bulletins folder and personal messages to the
                    // Outbox. PreviousFolder starts equal to Folder.
                    BbsFolder targetFolder = bulletin
                        ? BbsFolder.Bulletins
                        : BbsFolder.Outbox;
                    BbsMessageRecord newMessage = new BbsMessageRecord();
                    newMessage.Id = bbsNextMessageId;
                    newMessage.Folder = targetFolder;
                    newMessage.PreviousFolder = targetFolder;
                    newMessage.Type = type;
                    newMessage.From = bbsCallsignSetting;
                    newMessage.To = to;
                    newMessage.AtBbs = atBbs;
                    // Only bulletins get a BID, derived from the ID being assigned. A personal
                    // message passes an empty BID to the registration call.
                    newMessage.Bid = bulletin
                        ? GenerateBbsBid(bbsNextMessageId)
                        : string.Empty;
                    newMessage.Subject = subject;
                    newMessage.Body = body;
                    newMessage.CreatedUtc = DateTime.UtcNow;
                    // A locally composed message starts as read.
                    newMessage.IsRead = true;
                    newMessage.SizeBytes = messageSize;
                    // The returned flag records whether this call added the BID. Rollback then
                    // removes only an entry this store created and never one that was already
                    // known.
                    bool bidWasRegistered = RegisterKnownBbsBid(
                        newMessage.Bid,
                        newMessage.CreatedUtc);

                    // The message is added and the ID counter advanced before saving, so the saved
                    // database holds both the message and the new counter value.
                    bbsMessages.Add(newMessage);
                    bbsNextMessageId++;

                    // If the save fails, everything is undone and the dialog stays open. For
                    // example, with a counter of 42 the message gets ID 42 and the counter moves
                    // to 43; on failure the message is removed, the counter drops back to 42
                    // (never below 1) and any BID this store registered is forgotten.
                    if (!SaveBbsDatabase())
                    {
                        bbsMessages.Remove(newMessage);
                        bbsNextMessageId = Math.Max(1, bbsNextMessageId - 1);
                        if (bidWasRegistered)
                        {
                            bbsKnownBids.Remove(newMessage.Bid);
                        }
                        return;
                    }

                    // Setting OK here is what makes ShowDialog below return true. Logging and the
                    // view refresh run after the close request.
                    dialog.DialogResult = DialogResult.OK;
                    dialog.Close();

                    WriteBbsLog(
                        "MESSAGE",
                        "Stored local "
                        + (bulletin ? "bulletin" : "personal message")
                        + " ID "
                        + newMessage.Id.ToString(System.Globalization.CultureInfo.InvariantCulture)
                        + " to "
                        + newMessage.To
                        + (string.IsNullOrWhiteSpace(newMessage.AtBbs)
                            ? string.Empty
                            : " @ " + newMessage.AtBbs));

                    if (bbsFolderList != null)
                    {
                        // Casting the folder enum to an index assumes the folder list items are in
                        // the same order as the BbsFolder values.
                        bbsFolderList.SelectedIndex = (int)targetFolder;
                    }

                    RefreshBbsView(newMessage.Id);
                };

                // Running both updates once before showing covers a forwarded bulletin, whose To
                // box must start locked as ALL, and gives the label the size of any prefilled
                // text.
                updateTypeControls();
                updateSizeLabel();
                dialog.Controls.Add(layout);
                // Enter triggers Store's validation and Esc acts as Cancel.
                dialog.AcceptButton = storeButton;
                dialog.CancelButton = cancelButton;
                return dialog.ShowDialog(this) == DialogResult.OK;
            }
        }

        /// <summary>
        /// Builds a fresh session in command input mode with every pending-message field empty and
        /// the start and last-activity times set to the same UTC instant. The session is not
        /// registered anywhere until the caller adds it.
        /// </summary>
        private BbsSessionState CreateBbsSession(string remoteCallsign)
        {
            DateTime now = DateTime.UtcNow;
            BbsSessionState session = new BbsSessionState();
            session.RemoteCallsign = NormalizeCallsign(remoteCallsign);
            session.InputMode = BbsSessionInputMode.Command;
            session.PendingType = string.Empty;
            session.PendingTo = string.Empty;
            session.PendingAtBbs = string.Empty;
            session.PendingFrom = string.Empty;
            session.PendingBid = string.Empty;
            session.PendingForwardTransfer = false;
            session.PendingSubject = string.Empty;
            session.StartedUtc = now;
            session.LastActivityUtc = now;
            session.IsClosed = false;
            session.CloseReason = string.Empty;
            return session;
        }

        /// <summary>
        /// Returns the welcome text together with the closed flag and reason. A callsign that
        /// normalizes to empty is refused with a closed result and no session is created.
        /// </summary>
        private BbsSessionResult OpenBbsRemoteSession(string remoteCallsign)
        {
            EnsureBbsDataLoaded();
            string normalizedCallsign = NormalizeCallsign(remoteCallsign);
            if (normalizedCallsign.Length == 0)
            {
                return new BbsSessionResult(
                    GetBbsText("INVALID_CALLSIGN"),
                    true,
                    "Invalid callsign");
            }

            // Stale sessions are expired before the new one is added.
            ExpireBbsRemoteSessions();
            BbsSessionState session = CreateBbsSession(normalizedCallsign);
            // The dictionary is shared, so every read and write of it goes through bbsSessionSync.
            // A session already open for the same callsign is marked closed and has its pending
            // message and input buffer cleared before the new one takes its slot, so anything
            // still holding the old object sees it as closed.
            lock (bbsSessionSync)
            {
                BbsSessionState existingSession;
                if (bbsActiveSessions.TryGetValue(normalizedCallsign, out existingSession))
                {
                    existingSession.IsClosed = true;
                    existingSession.CloseReason = "Replaced by a new connection";
                    ResetBbsPendingSessionMessage(existingSession);
                    ResetBbsSessionInputBuffer(existingSession);
                }

                bbsActiveSessions[normalizedCallsign] = session;
            }

            WriteBbsLog("SESSION", "Command session opened for " + normalizedCallsign);
            // The welcome is built outside the lock. If the new session is already closed once the
            // welcome exists, it is removed straight away and the result reports it as closed.
            string welcome = BuildBbsSessionWelcome(session);

            if (session.IsClosed)
            {
                RemoveBbsRemoteSession(normalizedCallsign, session);
            }

            return new BbsSessionResult(welcome, session.IsClosed, session.CloseReason);
        }

        /// <summary>
        /// Handles one complete input line. Without a registered session the reply is a closed
        /// result with the reason "No active session".
        /// </summary>
        private BbsSessionResult ProcessBbsRemoteSessionLine(
            string remoteCallsign,
            string inputLine)
        {
            string normalizedCallsign = NormalizeCallsign(remoteCallsign);
            BbsSessionState session = GetBbsRemoteSession(normalizedCallsign);
            if (session == null)
            {
                return new BbsSessionResult(
                    GetBbsText("NO_SESSION"),
                    true,
                    "No active session");
            }

            string line = inputLine ?? string.Empty;
            // Length is checked before the idle timeout. An overlong line drops any message being
            // composed but keeps the session open, returns the error and a prompt, and does not
            // refresh LastActivityUtc.
            if (line.Length > BbsMaximumInputLineLength)
            {
                ResetBbsPendingSessionMessage(session);
                return new BbsSessionResult(
                    GetBbsText("INPUT_TOO_LONG") + Environment.NewLine + BuildBbsPrompt(),
                    false,
                    string.Empty);
            }

            DateTime now = DateTime.UtcNow;
            // An idle-expired session is closed, cleared and removed from the table. The reply
            // combines the timeout text with the sign-off text.
            if (IsBbsSessionExpired(session, now))
            {
                session.IsClosed = true;
                session.CloseReason = "Idle timeout";
                ResetBbsPendingSessionMessage(session);
                ResetBbsSessionInputBuffer(session);
                RemoveBbsRemoteSession(normalizedCallsign, session);
                return new BbsSessionResult(
                    GetBbsText("SESSION_TIMEOUT")
                    + Environment.NewLine
                    + BuildBbsSignOffText(),
                    true,
                    session.CloseReason);
            }

            // Activity is stamped before the line is processed, so a long-running command cannot
            // make the session look idle.
            session.LastActivityUtc = DateTime.UtcNow;
            string output = ProcessBbsSessionLine(session, line);

            // A close caused by the line itself gets the reason "Remote sign-off" unless a reason
            // was already set. The session is then cleared and removed so later input finds no
            // session.
            if (session.IsClosed)
            {
                if (string.IsNullOrWhiteSpace(session.CloseReason))
                {
                    session.CloseReason = "Remote sign-off";
                }
                ResetBbsPendingSessionMessage(session);
                ResetBbsSessionInputBuffer(session);
                RemoveBbsRemoteSession(normalizedCallsign, session);
            }

            return new BbsSessionResult(output, session.IsClosed, session.CloseReason);
        }

        /// <summary>
        /// Accepts an arbitrary chunk of received characters that may end mid-line. An unfinished
        /// line stays in session.InputBuffer until a later chunk completes it, and the replies to
        /// every line finished in this chunk are concatenated in order.
        /// </summary>
        private BbsSessionResult ProcessBbsRemoteSessionData(
            string remoteCallsign,
            string inputData)
        {
            string normalizedCallsign = NormalizeCallsign(remoteCallsign);
            BbsSessionState session = GetBbsRemoteSession(normalizedCallsign);
            if (session == null)
            {
                return new BbsSessionResult(
                    GetBbsText("NO_SESSION"),
                    true,
                    "No active session");
            }

            DateTime now = DateTime.UtcNow;
            if (IsBbsSessionExpired(session, now))
            {
                session.IsClosed = true;
                session.CloseReason = "Idle timeout";
                ResetBbsPendingSessionMessage(session);
                ResetBbsSessionInputBuffer(session);
                RemoveBbsRemoteSession(normalizedCallsign, session);
                return new BbsSessionResult(
                    GetBbsText("SESSION_TIMEOUT")
                    + Environment.NewLine
                    + BuildBbsSignOffText(),
                    true,
                    session.CloseReason);
            }

            // Empty data returns an empty open result without refreshing activity. Because the
            // expiry check comes first, even an empty call can close an idle session.
            if (string.IsNullOrEmpty(inputData))
            {
                return new BbsSessionResult(string.Empty, false, string.Empty);
            }

            session.LastActivityUtc = DateTime.UtcNow;
            StringBuilder output = new StringBuilder();
            bool closed = false;
            string closeReason = string.Empty;

            // Once any line closes the session, the remaining characters in the chunk are ignored.
            foreach (char ch in inputData)
            {
                if (closed)
                {
                    break;
                }

                // In body mode, Ctrl-Z (0x1A) first flushes any partial line as the final body
                // line and then acts as if "/EX" had been sent. Outside body mode it falls through
                // to the control-character filter below and is dropped.
                if (ch == '\x1a'
                    && session.InputMode == BbsSessionInputMode.Body)
                {
                    if (session.InputBuffer.Length > 0)
                    {
                        BbsSessionResult partialBodyResult =
                            ProcessBufferedBbsSessionLine(normalizedCallsign, session);
                        AppendBbsSessionOutput(output, partialBodyResult.OutputText);
                    }

                    BbsSessionResult endResult =
                        ProcessBbsRemoteSessionLine(normalizedCallsign, "/EX");
                    AppendBbsSessionOutput(output, endResult.OutputText);
                    closed = endResult.IsClosed;
                    closeReason = endResult.CloseReason;
                    // Swallows the end-of-line that usually follows Ctrl-Z so it does not produce
                    // an extra empty line. For example, "text", Ctrl-Z, CR, LF yields the body
                    // line "text", then "/EX"; the CR is skipped by this flag and the LF is then
                    // treated as the second half of a CR LF pair.
                    session.SkipEndOfLineAfterControlZ = true;
                    session.LastInputWasCarriageReturn = false;
                    continue;
                }

                if (ch == '\r' && session.SkipEndOfLineAfterControlZ)
                {
                    session.SkipEndOfLineAfterControlZ = false;
                    session.LastInputWasCarriageReturn = true;
                    continue;
                }
                if (ch == '\n' && session.SkipEndOfLineAfterControlZ)
                {
                    session.SkipEndOfLineAfterControlZ = false;
                    session.LastInputWasCarriageReturn = false;
                    continue;
                }
                // Any other character clears the flag, so only an end-of-line immediately after
                // Ctrl-Z is swallowed.
                session.SkipEndOfLineAfterControlZ = false;

                // CR ends a line. If an overlong line was being discarded, the buffer is dropped
                // instead of processed and normal input resumes. LastInputWasCarriageReturn is set
                // so the LF of a CR LF pair does not count as a second, empty line.
                if (ch == '\r')
                {
                    if (session.DiscardInputUntilEndOfLine)
                    {
                        session.DiscardInputUntilEndOfLine = false;
                        session.InputBuffer.Clear();
                    }
                    else
                    {
                        BbsSessionResult result =
                            ProcessBufferedBbsSessionLine(normalizedCallsign, session);
                        AppendBbsSessionOutput(output, result.OutputText);
                        closed = result.IsClosed;
                        closeReason = result.CloseReason;
                    }

                    session.LastInputWasCarriageReturn = true;
                    continue;
                }

                // A lone LF ends a line as well, so CR, LF and CR LF each end exactly one line.
                if (ch == '\n')
                {
                    if (session.LastInputWasCarriageReturn)
                    {
                        session.LastInputWasCarriageReturn = false;
                        continue;
                    }

                    if (session.DiscardInputUntilEndOfLine)
                    {
                        session.DiscardInputUntilEndOfLine = false;
                        session.InputBuffer.Clear();
                    }
                    else
                    {
                        BbsSessionResult result =
                            ProcessBufferedBbsSessionLine(normalizedCallsign, session);
                        AppendBbsSessionOutput(output, result.OutputText);
                        closed = result.IsClosed;
                        closeReason = result.CloseReason;
                    }

                    continue;
                }

                session.LastInputWasCarriageReturn = false;

                // While discarding an overlong line every character is dropped, and NUL is always
                // dropped.
                if (session.DiscardInputUntilEndOfLine || ch == '\0')
                {
                    continue;
                }

                // Other control characters are dropped too, except tab, which is kept as line
                // content.
                if (char.IsControl(ch) && ch != '\t')
                {
                    continue;
                }

                // The buffer never grows beyond the maximum. The first character past it clears
                // the buffer, cancels any message being composed and reports the error once; the
                // rest of the line is discarded by the check above until CR or LF.
                if (session.InputBuffer.Length >= BbsMaximumInputLineLength)
                {
                    session.InputBuffer.Clear();
                    session.DiscardInputUntilEndOfLine = true;
                    ResetBbsPendingSessionMessage(session);
                    AppendBbsSessionOutput(
                        output,
                        GetBbsText("INPUT_TOO_LONG")
                        + Environment.NewLine
                        + BuildBbsPrompt());
                    continue;
                }

                session.InputBuffer.Append(ch);
            }

            return new BbsSessionResult(output.ToString(), closed, closeReason);
        }

        /// <summary>
        /// Takes the buffered text and clears the buffer before processing, so the next line starts
        /// from empty even when processing closes the session.
        /// </summary>
        private BbsSessionResult ProcessBufferedBbsSessionLine(
            string normalizedCallsign,
            BbsSessionState session)
        {
            string line = session.InputBuffer.ToString();
            session.InputBuffer.Clear();
            return ProcessBbsRemoteSessionLine(normalizedCallsign, line);
        }

        /// <summary>
        /// Accepts a normalized callsign made of a base of 1 to 6 characters from A-Z and 0-9,
        /// optionally followed by "-" and a numeric SSID from 0 to 15. For example, "AB1CD-7"
        /// passes, while "ABCDEFG" (seven characters), "AB1CD-16", "AB1CD-" and "A-B-C" fail.
        /// </summary>
        private bool IsValidBbsAx25Callsign(string callsign)
        {
            string normalized = NormalizeCallsign(callsign);
            if (normalized.Length == 0)
            {
                return false;
            }

            string[] parts = normalized.Split(new char[] { '-' });
            if (parts.Length < 1 || parts.Length > 2)
            {
                return false;
            }

            string baseCallsign = parts[0];
            if (baseCallsign.Length < 1 || baseCallsign.Length > 6)
            {
                return false;
            }
            for (int index = 0; index < baseCallsign.Length; index++)
            {
                char ch = baseCallsign[index];
                if ((ch < 'A' || ch > 'Z') && (ch < '0' || ch > '9'))
                {
                    return false;
                }
            }

            if (parts.Length == 2)
            {
                int ssid;
                if (parts[1].Length == 0
                    || !int.TryParse(parts[1], System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out ssid)
                    || ssid < 0
                    || ssid > 15)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// During an active forwarding session the button shows "Forwarding..." and is disabled.
        /// Otherwise it is enabled only when forwarding is on, a partner callsign is set and at
        /// least one candidate message exists. Short-circuiting means the candidate list is built
        /// only when the first three conditions hold.
        /// </summary>
        private void UpdateBbsForwardNowButtonState()
        {
            if (bbsForwardNowButton == null)
            {
                return;
            }

            bool activeForward = bbsForwardSession != null;
            bbsForwardNowButton.Text = activeForward ? "Forwarding..." : "Forward now";
            bbsForwardNowButton.Enabled = !activeForward
                && bbsForwardingEnabledSetting
                && NormalizeCallsign(bbsForwardPartnerCallsignSetting).Length > 0
                && GetBbsForwardCandidateMessages().Count > 0;
            UpdateBbsForwardScheduleStatus();
        }

        /// <summary>
        /// Sets the next beacon one interval from now, with the interval floored at one minute, or
        /// sets DateTime.MaxValue so no time is ever due when beacons or the BBS are disabled.
        /// </summary>
        private void ConfigureBbsBeaconSchedule()
        {
            bbsNextBeaconUtc = bbsEnabledSetting && bbsBeaconEnabledSetting
                ? DateTime.UtcNow.AddMinutes(
                    Math.Max(1, bbsBeaconIntervalMinutesSetting))
                : DateTime.MaxValue;
        }

        /// <summary>
        /// Early returns here leave the schedule untouched, so a beacon that fell due while the
        /// interface was closed is sent on the first call after it opens.
        /// </summary>
        private void MaybeTransmitBbsBeacon()
        {
            if (!bbsSettingsInitialized
                || !bbsEnabledSetting
                || !bbsBeaconEnabledSetting
                || !IsCurrentTncInterfaceOpen())
            {
                return;
            }

            DateTime nowUtc = DateTime.UtcNow;
            if (nowUtc < bbsNextBeaconUtc)
            {
                return;
            }

            // The next time is advanced before the callsign and text checks. An invalid callsign
            // or empty text therefore skips this beacon instead of being retried on every call.
            bbsNextBeaconUtc = nowUtc.AddMinutes(
                Math.Max(1, bbsBeaconIntervalMinutesSetting));

            string sourceCallsign = GetBbsAx25SourceCallsign();
            if (!IsValidBbsAx25Callsign(sourceCallsign))
            {
                return;
            }

            // Substitutes the {CALLSIGN} and {BBS_NAME} placeholders, flattens line breaks to
            // spaces and trims. A null beacon text or name counts as empty.
            string beaconInformation = (bbsBeaconTextSetting ?? string.Empty)
                .Replace("{CALLSIGN}", sourceCallsign)
                .Replace("{BBS_NAME}", bbsNameSetting ?? string.Empty)
                .Replace('\r', ' ')
                .Replace('\n', ' ')
                .Trim();
            if (beaconInformation.Length == 0)
            {
                return;
            }
            // The beacon text is cut to 128 characters. This is a
            // character count, not an encoded byte count.
            if (beaconInformation.Length > 128)
            {
                beaconInformation = beaconInformation.Substring(
                    0,
                    128);
            }

            // The beacon is queued as a UI frame addressed to BEACON. The echo line on the main
            // terminal tab is stamped with the UTC time of day.
            QueueTransmitFrameFrom(
                sourceCallsign,
                "BEACON",
                string.Empty,
                "UI",
                beaconInformation,
                MainTerminalTabName,
                nowUtc.ToString("HH:mm:ss")
                    + "  *** BBS beacon queued from "
                    + sourceCallsign
                    + ": "
                    + beaconInformation,
                TerminalGreenColor());
        }

        /// <summary>
        /// When forwarding or automatic forwarding is off, the schedule is set to never and the
        /// status text is cleared. The timer is stopped but kept, so re-enabling reuses it.
        /// </summary>
        private void ConfigureBbsAutomaticForwardingTimer(bool resetSchedule)
        {
            if (!bbsForwardingEnabledSetting || !bbsAutomaticForwardingSetting)
            {
                bbsNextAutomaticForwardUtc = DateTime.MaxValue;
                bbsAutomaticForwardStatusText = string.Empty;
                if (bbsAutomaticForwardTimer != null)
                {
                    bbsAutomaticForwardTimer.Stop();
                }
                UpdateBbsForwardScheduleStatus();
                return;
            }

            // The timer is created and its Tick handler attached only once, firing every 30000 ms,
            // which is 30 seconds.
            if (bbsAutomaticForwardTimer == null)
            {
                bbsAutomaticForwardTimer = new System.Windows.Forms.Timer();
                bbsAutomaticForwardTimer.Interval = 30000;
                bbsAutomaticForwardTimer.Tick += new EventHandler(BbsAutomaticForwardTimer_Tick);
            }

            // An existing schedule is kept unless the caller asks for a reset or nothing is
            // scheduled yet.
            if (resetSchedule || bbsNextAutomaticForwardUtc == DateTime.MaxValue)
            {
                ScheduleNextBbsAutomaticForward(false);
            }

            bbsAutomaticForwardTimer.Start();
            UpdateBbsForwardScheduleStatus();
        }
    }
}
