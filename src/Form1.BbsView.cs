/*
 * Builds and runs the BBS screen of the main form. The first time it is shown, it builds a
 * toolbar, a folder list, a message grid, a preview header and a read-only body box, plus a
 * text-editor panel that sits in the same space, and later switches swap that cached view into
 * mainContentHost. The maintenance, activity-log and placeholder-help dialogs are built fresh on
 * each use and disposed when they close. The maintenance and log dialogs share a refresh delegate
 * with their buttons, so the text always shows the latest state. The activity log is a UTF-8 file
 * appended one line per entry, rotated to a ".1" companion once it reaches 1 MiB. Settings
 * defaults are set once, before the settings file, templates and timers are set up, and data must
 * be loaded before the view is built.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
/// <summary>
/// Assigns the six value-label fields, so they stay null until BuildBbsView calls this. Names and
/// values go into an 8-column, 2-row grid.
/// </summary>
Control BuildBbsPreviewHeader()
{
    TableLayoutPanel panel = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        ColumnCount = 8,
        RowCount = 2,
        BackColor = Color.FromArgb(250, 250, 250),
        Padding = new Padding(8, 5, 8, 5),
        Margin = new Padding(0)
    };

    // Columns alternate fixed-width name labels with percent-width value cells. The four percent
    // columns split the width left over after 222 px in the ratio 18:16:16:50.
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 58F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 18F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 34F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 16F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
    panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50F));
    panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
    panel.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

    panel.Controls.Add(CreateBbsHeaderNameLabel("From:"), 0, 0);
    bbsFromValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsFromValueLabel, 1, 0);
    panel.Controls.Add(CreateBbsHeaderNameLabel("To:"), 2, 0);
    bbsToValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsToValueLabel, 3, 0);
    panel.Controls.Add(CreateBbsHeaderNameLabel("@BBS:"), 4, 0);
    bbsAtBbsValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsAtBbsValueLabel, 5, 0);
    panel.Controls.Add(CreateBbsHeaderNameLabel("Date:"), 6, 0);
    bbsDateValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsDateValueLabel, 7, 0);

    panel.Controls.Add(CreateBbsHeaderNameLabel("Subject:"), 0, 1);
    bbsSubjectValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsSubjectValueLabel, 1, 1);
    // Subject starts in column 1 and spans five columns, covering the To and @BBS cells of row 0,
    // so it ends just before the Date name column. Message ID then sits under Date.
    panel.SetColumnSpan(bbsSubjectValueLabel, 5);
    panel.Controls.Add(CreateBbsHeaderNameLabel("Message ID:"), 6, 1);
    bbsMessageIdValueLabel = CreateBbsHeaderValueLabel();
    panel.Controls.Add(bbsMessageIdValueLabel, 7, 1);

    return panel;
}

/// <summary>
/// Null until ShowBbsView first runs. After that the same control tree is kept and re-added on
/// every switch.
/// </summary>
private Control? bbsViewControl;

private void BtnBbs_Click(object sender, EventArgs e)
{
    ShowBbsView();
}

private void ShowBbsView()
{
    // Without a host nothing is loaded or built, so the view stays unbuilt until a host exists.
    if (mainContentHost == null)
    {
        return;
    }

    // Settings, TXT templates and bbs.db are loaded before the view is built, because the text
    // editor area fills its first template while it is built.
    EnsureBbsDataLoaded();

    // The BBS view is built only once, the first time it is shown, and later switches reuse it.
    if (bbsViewControl == null)
    {
        bbsViewControl = BuildBbsView();
    }

    // Controls.Clear only detaches the current child. It does not dispose it, so the cached BBS
    // view survives being swapped out and back in.
    mainContentHost.SuspendLayout();
    mainContentHost.Controls.Clear();

    // Dock is set again on every show because the cached control is re-parented into the host each
    // time.
    bbsViewControl.Dock = DockStyle.Fill;
    mainContentHost.Controls.Add(bbsViewControl);

    mainContentHost.ResumeLayout();
    // Mono leaves the keyboard focus on a removed control (e.g. the terminal input), and a click
    // then can't move it to the TXT editor, so the focus is brought into this view.
    bbsFolderList!.Focus();

    // Called after the view is attached and focused, then the view is refreshed. Because the view
    // is cached, the refresh runs on every show and not only after the first build.
    SetMonitorViewActive(false);
    RefreshBbsView();
}

/// <summary>
/// Called only from ShowBbsView while bbsViewControl is null, so it runs once. It assigns the
/// toolbar button fields, folder list, grid, body box and both content panels used by the other BBS
/// handlers.
/// </summary>
private Control BuildBbsView()
{
    GroupBox root = CreateGroupBox("BBS");

    TableLayoutPanel layout = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        ColumnCount = 2,
        RowCount = 2,
        Padding = new Padding(8)
    };
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 170F));
    layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    // The toolbar row has a fixed 38 px height and the content row takes the rest. Column 0 holds
    // the 170 px folder list.
    layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
    layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));

    FlowLayoutPanel buttons = new FlowLayoutPanel
    {
        Dock = DockStyle.Fill,
        FlowDirection = FlowDirection.LeftToRight,
        WrapContents = false,
        Margin = new Padding(0),
        Padding = new Padding(0, 2, 0, 0)
    };
    bbsNewMessageButton = CreateBbsActionButton("New", 80);
    bbsReplyButton = CreateBbsActionButton("Reply", 80);
    bbsForwardButton = CreateBbsActionButton("Forward", 80);
    bbsForwardNowButton = CreateBbsActionButton("Forward now", 110);
    bbsDeleteButton = CreateBbsActionButton("Delete", 130);
    // Settings, Log and Maintenance are held only in locals because they are never touched again
    // after their Click handlers are attached.
    Button settingsButton = CreateBbsActionButton("Settings", 90);
    Button logButton = CreateBbsActionButton("Log", 70);
    Button maintenanceButton = CreateBbsActionButton("Maintenance", 110);
    bbsNewMessageButton.Click += BbsNewMessageButton_Click;
    bbsReplyButton.Click += BbsReplyButton_Click;
    bbsForwardButton.Click += BbsForwardButton_Click;
    bbsForwardNowButton.Click += BbsForwardNowButton_Click;
    bbsDeleteButton.Click += BbsDeleteButton_Click;
    settingsButton.Click += BbsSettingsButton_Click;
    logButton.Click += BbsLogButton_Click;
    maintenanceButton.Click += BbsMaintenanceButton_Click;
    // With AutoSize off, the label keeps a fixed 180x28 size, so changing schedule text does not
    // shift or wrap the toolbar. WrapContents is false, so the toolbar never wraps.
    bbsForwardScheduleLabel = new Label
    {
        AutoSize = false,
        Size = new Size(180, 28),
        TextAlign = ContentAlignment.MiddleLeft,
        ForeColor = Color.DimGray,
        Font = new Font("Segoe UI", 8.5F),
        Margin = new Padding(8, 0, 0, 0)
    };
    buttons.Controls.Add(bbsNewMessageButton);
    buttons.Controls.Add(bbsReplyButton);
    buttons.Controls.Add(bbsForwardButton);
    buttons.Controls.Add(bbsForwardNowButton);
    buttons.Controls.Add(bbsDeleteButton);
    buttons.Controls.Add(settingsButton);
    buttons.Controls.Add(logButton);
    buttons.Controls.Add(maintenanceButton);
    buttons.Controls.Add(bbsForwardScheduleLabel);

    // The items are filled by UpdateBbsFolderCounts in folder order, with the texts folder last.
    bbsFolderList = new ListBox
    {
        Dock = DockStyle.Fill,
        IntegralHeight = false,
        BorderStyle = BorderStyle.FixedSingle,
        Font = new Font("Segoe UI", 9F),
        Margin = new Padding(0, 0, 6, 0)
    };
    bbsFolderList.SelectedIndexChanged += BbsFolderList_SelectedIndexChanged;

    // The column order matches the Rows.Add call in RefreshBbsMessageGrid, and the status cell is
    // updated by the name "BbsStatus".
    bbsMessageGrid = CreateGrid();
    // Columns.Add(name, header) adds columns in order, and the index-based widths below depend on
    // exactly this order. Column 6 (Subject) fills whatever width is left.
    bbsMessageGrid.Columns.Add("BbsId", "ID");
    bbsMessageGrid.Columns.Add("BbsStatus", "Status");
    bbsMessageGrid.Columns.Add("BbsType", "Type");
    bbsMessageGrid.Columns.Add("BbsFrom", "From");
    bbsMessageGrid.Columns.Add("BbsTo", "To");
    bbsMessageGrid.Columns.Add("BbsAtBbs", "@BBS");
    bbsMessageGrid.Columns.Add("BbsSubject", "Subject");
    bbsMessageGrid.Columns.Add("BbsDate", "Date");
    bbsMessageGrid.Columns.Add("BbsSize", "Size");
    bbsMessageGrid.Columns[0].Width = 50;
    bbsMessageGrid.Columns[1].Width = 80;
    bbsMessageGrid.Columns[2].Width = 45;
    bbsMessageGrid.Columns[3].Width = 90;
    bbsMessageGrid.Columns[4].Width = 90;
    bbsMessageGrid.Columns[5].Width = 90;
    bbsMessageGrid.Columns[6].AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
    bbsMessageGrid.Columns[7].Width = 115;
    bbsMessageGrid.Columns[8].Width = 70;
    // Selecting a row raises this handler, which drives the preview area below the grid.
    bbsMessageGrid.SelectionChanged += BbsMessageGrid_SelectionChanged;

    bbsMessageBodyBox = new TextBox
    {
        Dock = DockStyle.Fill,
        Multiline = true,
        ReadOnly = true,
        WordWrap = true,
        ScrollBars = ScrollBars.Vertical,
        BackColor = Color.White,
        Font = new Font("Consolas", 10F)
    };

    // Rows are the grid, the fixed 58 px header, and the body. The two percent rows share the
    // remaining height 45:55.
    TableLayoutPanel normalContent = new TableLayoutPanel
    {
        Dock = DockStyle.Fill,
        ColumnCount = 1,
        RowCount = 3,
        Margin = new Padding(0)
    };
    normalContent.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
    normalContent.RowStyles.Add(new RowStyle(SizeType.Percent, 45F));
    normalContent.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
    normalContent.RowStyles.Add(new RowStyle(SizeType.Percent, 55F));
    normalContent.Controls.Add(bbsMessageGrid, 0, 0);
    // The header is built here, so the value-label fields become non-null only once this line
    // runs.
    normalContent.Controls.Add(BuildBbsPreviewHeader(), 0, 1);
    normalContent.Controls.Add(bbsMessageBodyBox, 0, 2);
    bbsNormalContent = normalContent;

    // RefreshBbsFolderContent shows one of the two panels, the texts editor only for the texts
    // folder.
    bbsTextsContent = BuildBbsTextEditorArea();
    bbsTextsContent.Visible = false;

    // Both panels are docked Fill inside the same plain panel and overlap. Only their Visible
    // flags decide which one is seen.
    Panel content = new Panel
    {
        Dock = DockStyle.Fill,
        Margin = new Padding(0)
    };
    content.Controls.Add(bbsNormalContent);
    content.Controls.Add(bbsTextsContent);

    layout.Controls.Add(buttons, 0, 0);
    // The toolbar spans both columns, above the folder list and the content panel.
    layout.SetColumnSpan(buttons, 2);
    layout.Controls.Add(bbsFolderList, 0, 1);
    layout.Controls.Add(content, 1, 1);

    root.Controls.Add(layout);

    return root;
}

private void BbsSettingsButton_Click(object sender, EventArgs e)
{
    ShowBbsSettingsDialog();
}

/// <summary>
/// Every control is in a using block, so all are disposed after the modal ShowDialog returns. The
/// text is fixed and lists the placeholder tags.
/// </summary>
private void ShowBbsTextTagsHelpDialog()
{
    using (Form dialog = new Form())
    using (TableLayoutPanel layout = new TableLayoutPanel())
    using (TextBox textBox = new TextBox())
    using (FlowLayoutPanel buttonPanel = new FlowLayoutPanel())
    using (Button closeButton = new Button())
    {
        dialog.Text = "BBS text placeholders";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowIcon = false;
        dialog.ShowInTaskbar = false;
        dialog.ClientSize = new Size(720, 320);
        dialog.Padding = new Padding(12);

        layout.Dock = DockStyle.Fill;
        layout.ColumnCount = 1;
        layout.RowCount = 2;
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));

        textBox.Multiline = true;
        textBox.ReadOnly = true;
        textBox.Dock = DockStyle.Fill;
        textBox.BackColor = Color.White;
        textBox.Font = new Font("Consolas", 9.5F, FontStyle.Regular);
        textBox.ScrollBars = ScrollBars.Vertical;
        textBox.WordWrap = false;
        textBox.TabStop = false;
        textBox.Text =
            "{CALLSIGN}    BBS callsign (also BBS beacon)" + Environment.NewLine +
            "{BBS_NAME}    BBS name (also BBS beacon)" + Environment.NewLine +
            "{SYSOP}       Sysop name" + Environment.NewLine +
            "{QTH}         Station location" + Environment.NewLine +
            "{LOCATOR}     Maidenhead locator" + Environment.NewLine +
            "{VERSION}     WeltaTec version" + Environment.NewLine +
            "{REMOTE}      Connected station callsign (CONNECTED.TXT only)" + Environment.NewLine +
            "{COUNT}       Message list limit (LIST_LIMIT.TXT only)" + Environment.NewLine +
            "{MESSAGE_ID}  Message number (MESSAGE_STORED.TXT, DELETE_SUCCESS.TXT only)" + Environment.NewLine +
            "Tags are case-sensitive. Use uppercase letters and curly braces." + Environment.NewLine +
            "Unknown tags are left unchanged.";
        // Clearing the selection avoids showing the text pre-selected when the read-only box first
        // appears.
        textBox.SelectionStart = 0;
        textBox.SelectionLength = 0;

        buttonPanel.Dock = DockStyle.Fill;
        buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonPanel.WrapContents = false;
        buttonPanel.Padding = new Padding(0, 8, 0, 0);

        closeButton.Text = "Close";
        closeButton.Size = new Size(85, 29);
        closeButton.DialogResult = DialogResult.OK;
        buttonPanel.Controls.Add(closeButton);

        layout.Controls.Add(textBox, 0, 0);
        layout.Controls.Add(buttonPanel, 0, 1);
        dialog.Controls.Add(layout);
        // Accept and Cancel both map to Close, so Enter and Esc each close the dialog with
        // DialogResult.OK.
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;
        dialog.ShowDialog(this);
    }
}

private void BbsLogButton_Click(object sender, EventArgs e)
{
    ShowBbsLogDialog();
}

private void BbsMaintenanceButton_Click(object sender, EventArgs e)
{
    ShowBbsMaintenanceDialog();
}

/// <summary>
/// Data is loaded before the summary is built. The summary is rebuilt on open and after each button
/// action, and the dialog stays open until Close.
/// </summary>
private void ShowBbsMaintenanceDialog()
{
    EnsureBbsDataLoaded();

    using (Form dialog = new Form())
    using (TextBox statusTextBox = new TextBox())
    using (FlowLayoutPanel buttonPanel = new FlowLayoutPanel())
    using (Button backupButton = new Button())
    using (Button maintenanceButton = new Button())
    using (Button closeButton = new Button())
    {
        dialog.Text = "BBS maintenance";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.FormBorderStyle = FormBorderStyle.FixedDialog;
        dialog.MaximizeBox = false;
        dialog.MinimizeBox = false;
        dialog.ShowIcon = false;
        dialog.ShowInTaskbar = false;
        dialog.ClientSize = new Size(700, 390);
        dialog.Padding = new Padding(12);

        statusTextBox.Multiline = true;
        statusTextBox.ReadOnly = true;
        statusTextBox.WordWrap = false;
        statusTextBox.ScrollBars = ScrollBars.Both;
        statusTextBox.Font = new Font("Consolas", 9F);
        statusTextBox.Dock = DockStyle.Fill;

        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Height = 46;
        buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonPanel.WrapContents = false;
        buttonPanel.Padding = new Padding(0, 10, 0, 0);

        closeButton.Text = "Close";
        closeButton.Size = new Size(88, 28);
        closeButton.DialogResult = DialogResult.OK;

        maintenanceButton.Text = "Run maintenance";
        maintenanceButton.Size = new Size(128, 28);
        maintenanceButton.Margin = new Padding(8, 0, 0, 0);

        backupButton.Text = "Backup now";
        backupButton.Size = new Size(104, 28);
        backupButton.Margin = new Padding(8, 0, 0, 0);

        // One closure serves the first display and both button handlers, so the summary always
        // shows counts from after the last action. The caret goes to the top of the text.
        Action refreshStatus = delegate
        {
            statusTextBox.Text = BuildBbsMaintenanceSummary();
            statusTextBox.SelectionStart = 0;
            statusTextBox.SelectionLength = 0;
        };

        backupButton.Click += delegate
        {
            string backupPath;
            string error;
            string databasePath = ResolveBbsDatabasePath();
            // Success or failure comes back through the return value and the out strings, which
            // choose the message box. The status is refreshed in both cases.
            bool created = TryCreateBbsDatabaseBackup(databasePath, true, out backupPath, out error);
            if (!created)
            {
                MessageBox.Show(dialog, "The BBS database backup could not be created." + Environment.NewLine + error, "BBS maintenance", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show(dialog, "Backup created:" + Environment.NewLine + backupPath, "BBS maintenance", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            refreshStatus();
        };

        maintenanceButton.Click += delegate
        {
            // The summary is refreshed before the result box appears, so the dialog behind it
            // already shows the new counts and sizes.
            string result = RunBbsDatabaseMaintenance(true);
            refreshStatus();
            MessageBox.Show(dialog, result, "BBS maintenance", MessageBoxButtons.OK, MessageBoxIcon.Information);
        };

        // With RightToLeft flow, the first control added sits rightmost. Close ends up at the
        // right, Run maintenance in the middle and Backup now at the left.
        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Controls.Add(maintenanceButton);
        buttonPanel.Controls.Add(backupButton);
        // The bottom panel is added after the Fill text box, so it is docked first and the text
        // box fills only the space above it.
        dialog.Controls.Add(statusTextBox);
        dialog.Controls.Add(buttonPanel);
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;

        refreshStatus();
        dialog.ShowDialog(this);
    }
}

/// <summary>
/// Builds a plain-text status report. Unread counts only Inbox messages with IsRead false, and
/// queued counts messages in either ForwardQueue or Outbox. Numbers use the invariant culture.
/// </summary>
private string BuildBbsMaintenanceSummary()
{
    EnsureBbsDataLoaded();
    string databasePath = ResolveBbsDatabasePath();
    // A missing database file is reported as size 0, shown as "0 bytes", rather than causing an
    // error.
    long databaseSize = File.Exists(databasePath) ? new FileInfo(databasePath).Length : 0;
    List<FileInfo> backups = GetBbsDatabaseBackupFiles(databasePath);
    int expiredCount = CountExpiredBbsTrashMessages();
    int unreadCount = 0;
    int queuedCount = 0;
    foreach (BbsMessageRecord message in bbsMessages)
    {
        if (!message.IsRead && message.Folder == BbsFolder.Inbox) unreadCount++;
        if (message.Folder == BbsFolder.ForwardQueue || message.Folder == BbsFolder.Outbox) queuedCount++;
    }

    StringBuilder builder = new StringBuilder();
    builder.AppendLine("Database: " + databasePath);
    builder.AppendLine("Database size: " + FormatBbsFileSize(databaseSize));
    builder.AppendLine("Messages: " + bbsMessages.Count.ToString(CultureInfo.InvariantCulture));
    builder.AppendLine("Unread inbox messages: " + unreadCount.ToString(CultureInfo.InvariantCulture));
    builder.AppendLine("Queued for forwarding: " + queuedCount.ToString(CultureInfo.InvariantCulture));
    builder.AppendLine("Known BIDs: " + bbsKnownBids.Count.ToString(CultureInfo.InvariantCulture));
    builder.AppendLine("Expired Trash messages: " + expiredCount.ToString(CultureInfo.InvariantCulture));
    // A retention setting of zero or less is shown as "keep indefinitely". Otherwise the day count
    // is printed.
    builder.AppendLine("Retention: " + (bbsMessageRetentionDaysSetting <= 0 ? "keep indefinitely" : bbsMessageRetentionDaysSetting.ToString(CultureInfo.InvariantCulture) + " days"));
    builder.AppendLine();
    // These backup figures are literals in this text and are not read from any setting here.
    builder.AppendLine("Automatic backups: every " + 6.ToString(CultureInfo.InvariantCulture) + " hours, maximum " + 7.ToString(CultureInfo.InvariantCulture));
    builder.AppendLine("Backup folder: " + GetBbsDatabaseBackupDirectory(databasePath));
    builder.AppendLine("Backup count: " + backups.Count.ToString(CultureInfo.InvariantCulture));
    // backups[0] is printed as the latest backup, so this relies on the list being ordered newest
    // first.
    if (backups.Count > 0)
    {
        builder.AppendLine("Latest backup: " + backups[0].LastWriteTimeUtc.ToString("yyyy-MM-dd HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
        builder.AppendLine("Latest backup size: " + FormatBbsFileSize(backups[0].Length));
    }
    else
    {
        builder.AppendLine("Latest backup: none");
    }
    return builder.ToString();
}

/// <summary>
/// Uses 1024-based units with one decimal place. For example, 1023 gives "1023 bytes", 1536 gives
/// "1.5 KB" and 5242880 gives "5.0 MB". Negative input falls into the bytes branch.
/// </summary>
private string FormatBbsFileSize(long bytes)
{
    if (bytes < 1024) return bytes.ToString(CultureInfo.InvariantCulture) + " bytes";
    if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.0", CultureInfo.InvariantCulture) + " KB";
    return (bytes / (1024.0 * 1024.0)).ToString("0.0", CultureInfo.InvariantCulture) + " MB";
}

/// <summary>
/// A resizable dialog with a minimum size. Its text holds the rotated and current log files joined
/// in that order.
/// </summary>
private void ShowBbsLogDialog()
{
    using (Form dialog = new Form())
    using (TextBox logTextBox = new TextBox())
    using (FlowLayoutPanel buttonPanel = new FlowLayoutPanel())
    using (Button closeButton = new Button())
    using (Button refreshButton = new Button())
    using (Button clearButton = new Button())
    {
        dialog.Text = "BBS activity log";
        dialog.StartPosition = FormStartPosition.CenterParent;
        dialog.FormBorderStyle = FormBorderStyle.Sizable;
        dialog.MinimizeBox = false;
        dialog.ShowIcon = false;
        dialog.ShowInTaskbar = false;
        dialog.ClientSize = new Size(860, 520);
        dialog.MinimumSize = new Size(620, 360);
        dialog.Padding = new Padding(10);

        logTextBox.Multiline = true;
        logTextBox.ReadOnly = true;
        logTextBox.WordWrap = false;
        logTextBox.ScrollBars = ScrollBars.Both;
        logTextBox.Font = new Font("Consolas", 9F);
        logTextBox.Dock = DockStyle.Fill;

        buttonPanel.Dock = DockStyle.Bottom;
        buttonPanel.Height = 42;
        buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        buttonPanel.WrapContents = false;
        buttonPanel.Padding = new Padding(0, 8, 0, 0);

        closeButton.Text = "Close";
        closeButton.Size = new Size(82, 28);
        closeButton.DialogResult = DialogResult.OK;

        refreshButton.Text = "Refresh";
        refreshButton.Size = new Size(82, 28);

        clearButton.Text = "Clear log";
        clearButton.Size = new Size(82, 28);
        clearButton.Margin = new Padding(8, 0, 0, 0);

        // After loading, the caret is moved to the end and scrolled into view, so the newest
        // entries are visible.
        Action refreshLog = delegate
        {
            logTextBox.Text = ReadBbsLogText();
            logTextBox.SelectionStart = logTextBox.TextLength;
            logTextBox.ScrollToCaret();
        };

        refreshButton.Click += delegate { refreshLog(); };

        clearButton.Click += delegate
        {
            // Button2 (No) is the default, so pressing Enter does not clear the log by accident.
            DialogResult answer = MessageBox.Show(dialog, "Clear the BBS activity log?", "BBS activity log", MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
            if (answer != DialogResult.Yes) return;

            try
            {
                string path = GetBbsLogFilePath();
                // Both the current file and the ".1" rotated file are deleted. If either delete
                // throws, a warning is shown and the log view still refreshes.
                if (File.Exists(path)) File.Delete(path);
                string backupPath = path + ".1";
                if (File.Exists(backupPath)) File.Delete(backupPath);
            }
            catch (Exception ex)
            {
                MessageBox.Show(dialog, "The BBS activity log could not be cleared." + Environment.NewLine + ex.Message, "BBS activity log", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            refreshLog();
        };

        buttonPanel.Controls.Add(closeButton);
        buttonPanel.Controls.Add(refreshButton);
        buttonPanel.Controls.Add(clearButton);
        dialog.Controls.Add(logTextBox);
        dialog.Controls.Add(buttonPanel);
        dialog.AcceptButton = closeButton;
        dialog.CancelButton = closeButton;

        refreshLog();
        dialog.ShowDialog(this);
    }
}

/// <summary>
/// Errors while reading either file become the returned text rather than an exception. If neither
/// file holds any text, a placeholder message is returned.
/// </summary>
private string ReadBbsLogText()
{
    string path = GetBbsLogFilePath();
    StringBuilder builder = new StringBuilder();

    // Keep the previous rotated portion first so the display remains chronological.
    string backupPath = path + ".1";
    try
    {
        if (File.Exists(backupPath)) builder.Append(File.ReadAllText(backupPath, Encoding.UTF8));
        if (File.Exists(path)) builder.Append(File.ReadAllText(path, Encoding.UTF8));
    }
    catch (Exception ex)
    {
        return "The BBS activity log could not be read." + Environment.NewLine + ex.Message;
    }

    if (builder.Length == 0) return "No BBS activity has been logged yet.";
    return builder.ToString();
}

/// <summary>
/// Appends one line to the log: a UTC timestamp with a Z suffix, the category in brackets, then the
/// text. Any exception is swallowed, so a failed write drops that line without reaching the caller.
/// </summary>
private void WriteBbsLog(string category, string text)
{
    try
    {
        string path = GetBbsLogFilePath();
        string directory = Path.GetDirectoryName(path);
        if (!String.IsNullOrWhiteSpace(directory)) Directory.CreateDirectory(directory);
        // Rotation is checked before appending, so a line written when the file is over the limit
        // lands in a new, empty file.
        RotateBbsLogIfNeeded(path);

        // A blank or null category becomes "INFO", and others are trimmed and upper-cased, so "
        // fwd " gives "FWD". Carriage returns and newlines in the text become spaces, so each
        // entry stays on one line.
        string cleanCategory = String.IsNullOrWhiteSpace(category) ? "INFO" : category.Trim().ToUpperInvariant();
        string cleanText = (text ?? String.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim();
        string line = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + "Z [" + cleanCategory + "] " + cleanText + Environment.NewLine;
        // UTF8Encoding(false) writes no byte-order mark when the file is created, so the file
        // never starts with a BOM.
        File.AppendAllText(path, line, new UTF8Encoding(false));
    }
    catch
    {
    }
}

/// <summary>
/// At 1048576 bytes or more, the current log is moved to ".1" and any older ".1" is deleted first.
/// This leaves at most two log files on disk.
/// </summary>
private void RotateBbsLogIfNeeded(string logPath)
{
    if (String.IsNullOrWhiteSpace(logPath) || !File.Exists(logPath)) return;
    FileInfo info = new FileInfo(logPath);
    if (info.Length < 1024 * 1024) return;
    string backupPath = logPath + ".1";
    if (File.Exists(backupPath)) File.Delete(backupPath);
    File.Move(logPath, backupPath);
}

private string GetBbsLogFilePath()
{
    return Path.Combine(GetBbsStorageDirectory(), BbsLogFileName);
}

private void EnsureBbsSettingsDefaults()
{
    // The flag is set before any work. A nested or repeated call returns at once, and if a later
    // step throws, the defaults are not attempted again.
    if (bbsSettingsInitialized) return;
    bbsSettingsInitialized = true;
    string localCallsign = NormalizeCallsign(GetLocalCallsign());
    // A callsign that normalizes to empty falls back to "NOCALL", which also selects the plain
    // default BBS name below.
    if (localCallsign.Length == 0) localCallsign = "NOCALL";
    bbsCallsignSetting = localCallsign;
    // These are only defaults. LoadBbsSettingsFile runs afterwards and can overwrite them. With a
    // callsign such as "N0ABC", the name becomes "N0ABC WeltaTec BBS".
    bbsNameSetting = StringComparer.OrdinalIgnoreCase.Equals(localCallsign, "NOCALL")
        ? "WeltaTec BBS"
        : localCallsign + " WeltaTec BBS";
    // The settings file is read after the defaults are set, then the text templates are loaded.
    // The forwarding timer, beacon schedule and maintenance timer are set up last.
    LoadBbsSettingsFile();
    EnsureBbsTextTemplatesLoaded();
    ConfigureBbsAutomaticForwardingTimer(true);
    ConfigureBbsBeaconSchedule();
    StartBbsMaintenanceTimer();
}
    }
}
