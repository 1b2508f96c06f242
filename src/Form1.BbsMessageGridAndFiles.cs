/*
 * Lists the in-memory BBS messages of the chosen folder in a grid and previews the selected one,
 * marking unread inbox or bulletin messages as read and saving that change. It also keeps the BBS
 * settings and text templates in XML and text files under a per-user storage directory. Rebuilding
 * the grid always ends by calling the preview step, so the header labels, body box and buttons
 * follow the row that ends up selected. Text templates are read from disk once, cached in
 * bbsTextTemplates, and have placeholders filled in each time a text is requested.
 */
#region Using Directives
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.Versioning;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using System.Xml.Linq;

#endregion

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Rebuilds the grid for the folder chosen in the folder list. A positive
        /// preferredMessageId wins; otherwise the id of the row selected before the rebuild is
        /// kept, and 0 means there is none to restore. When the texts folder is selected, the grid
        /// is left as it is.
        /// </summary>
        private void RefreshBbsMessageGrid(int preferredMessageId)
        {
            if (bbsMessageGrid == null || IsBbsTextsFolderSelected())
            {
                return;
            }

            BbsMessageRecord currentMessage = GetSelectedBbsMessage();
            int selectedId = preferredMessageId > 0 ? preferredMessageId : (currentMessage == null ? 0 : currentMessage.Id);
            BbsFolder selectedFolder = GetSelectedBbsFolder();
            List<BbsMessageRecord> folderMessages = new List<BbsMessageRecord>();
            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message.Folder == selectedFolder)
                {
                    folderMessages.Add(message);
                }
            }

            // Newest first; equal timestamps put the higher Id first, so Id 12 sorts above Id 7
            // when both were created at the same instant.
            folderMessages.Sort(delegate (BbsMessageRecord left, BbsMessageRecord right)
            {
                int byTime = right.CreatedUtc.CompareTo(left.CreatedUtc);
                return byTime != 0 ? byTime : right.Id.CompareTo(left.Id);
            });

            // Raised for the whole rebuild and lowered in finally, so it cannot stay set if adding
            // a row throws.
            bbsRefreshingView = true;
            try
            {
                bbsMessageGrid.Rows.Clear();
                foreach (BbsMessageRecord message in folderMessages)
                {
                    int rowIndex = bbsMessageGrid.Rows.Add(
                        message.Id.ToString(CultureInfo.InvariantCulture),
                        GetBbsMessageStatus(message),
                        message.Type,
                        message.From,
                        message.To,
                        message.AtBbs,
                        message.Subject,
                        message.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture),
                        FormatBbsSize(message.SizeBytes));
                    // The row Tag holds the record itself, which is how GetSelectedBbsMessage and
                    // the selection search below map a row back to its message.
                    bbsMessageGrid.Rows[rowIndex].Tag = message;
                }

                DataGridViewRow selectedRow = null;
                if (selectedId > 0)
                {
                    foreach (DataGridViewRow row in bbsMessageGrid.Rows)
                    {
                        BbsMessageRecord message = row.Tag as BbsMessageRecord;
                        if (message != null && message.Id == selectedId)
                        {
                            selectedRow = row;
                            break;
                        }
                    }
                }
                // If the remembered id is no longer in this folder, the newest message is selected
                // instead.
                if (selectedRow == null && bbsMessageGrid.Rows.Count > 0)
                {
                    selectedRow = bbsMessageGrid.Rows[0];
                }
                if (selectedRow != null)
                {
                    bbsMessageGrid.ClearSelection();
                    selectedRow.Selected = true;
                    bbsMessageGrid.CurrentCell = selectedRow.Cells[0];
                }
                else
                {
                    ClearBbsMessagePreview();
                }
            }
            finally
            {
                bbsRefreshingView = false;
            }

            // Runs after the flag is lowered and fills the preview from whatever row is now
            // selected, or clears it when the grid is empty.
            ShowSelectedBbsMessage();
        }

        /// <summary>
        /// Casts the list position straight to BbsFolder, so positions 0 to 5 must line up with the
        /// enum's numeric values; no selection or any other position falls back to Inbox.
        /// </summary>
        private BbsFolder GetSelectedBbsFolder()
        {
            if (bbsFolderList == null || bbsFolderList.SelectedIndex < 0)
            {
                return BbsFolder.Inbox;
            }
            int index = bbsFolderList.SelectedIndex;
            if (index < 0 || index > 5)
            {
                return BbsFolder.Inbox;
            }
            return (BbsFolder)index;
        }

        /// <summary>
        /// Prefers the first selected row and falls back to the current row; returns null when
        /// neither exists or the row's Tag is not a message record.
        /// </summary>
        private BbsMessageRecord GetSelectedBbsMessage()
        {
            if (bbsMessageGrid == null)
            {
                return null;
            }
            DataGridViewRow row = null;
            if (bbsMessageGrid.SelectedRows.Count > 0)
            {
                row = bbsMessageGrid.SelectedRows[0];
            }
            else if (bbsMessageGrid.CurrentRow != null)
            {
                row = bbsMessageGrid.CurrentRow;
            }
            return row == null ? null : row.Tag as BbsMessageRecord;
        }

        /// <summary>
        /// Fills the preview pane from the selected record. Reply needs a non-blank sender and a
        /// folder other than Trash, Forward only needs a folder other than Trash, and Delete turns
        /// into a permanent delete inside Trash.
        /// </summary>
        private void ShowSelectedBbsMessage()
        {
            BbsMessageRecord message = GetSelectedBbsMessage();
            if (message == null)
            {
                ClearBbsMessagePreview();
                return;
            }

            bbsFromValueLabel.Text = message.From;
            bbsToValueLabel.Text = message.To;
            bbsAtBbsValueLabel.Text = message.AtBbs;
            bbsSubjectValueLabel.Text = message.Subject;
            bbsDateValueLabel.Text = message.CreatedUtc.ToLocalTime().ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture);
            bbsMessageIdValueLabel.Text = message.Id.ToString(CultureInfo.InvariantCulture) + (string.IsNullOrWhiteSpace(message.Bid) ? string.Empty : " / " + message.Bid);
            bbsMessageBodyBox.ForeColor = Color.Black;
            bbsMessageBodyBox.Text = message.Body ?? string.Empty;
            bbsReplyButton.Enabled = message.Folder != BbsFolder.Trash && !string.IsNullOrWhiteSpace(message.From);
            bbsForwardButton.Enabled = message.Folder != BbsFolder.Trash;
            bbsDeleteButton.Enabled = true;
            bbsDeleteButton.Text = message.Folder == BbsFolder.Trash ? "Delete permanently" : "Delete";

            // Only Inbox and Bulletins messages get marked as read. If the database save fails,
            // the flag is put back to false so memory matches what is on disk, and the counts and
            // status cell stay as they were.
            if (!message.IsRead && (message.Folder == BbsFolder.Inbox || message.Folder == BbsFolder.Bulletins))
            {
                message.IsRead = true;
                if (SaveBbsDatabase())
                {
                    UpdateBbsFolderCounts();
                    if (bbsMessageGrid.CurrentRow != null)
                    {
                        // Updates only the status cell of the current row in place rather than
                        // rebuilding the whole grid.
                        bbsMessageGrid.CurrentRow.Cells["BbsStatus"].Value = GetBbsMessageStatus(message);
                    }
                }
                else
                {
                    message.IsRead = false;
                }
            }
        }

        /// <summary>
        /// Each control is null-checked, so this can run before the BBS controls are built; the
        /// body box shows a grey placeholder instead of staying empty.
        /// </summary>
        private void ClearBbsMessagePreview()
        {
            if (bbsFromValueLabel != null) bbsFromValueLabel.Text = string.Empty;
            if (bbsToValueLabel != null) bbsToValueLabel.Text = string.Empty;
            if (bbsAtBbsValueLabel != null) bbsAtBbsValueLabel.Text = string.Empty;
            if (bbsSubjectValueLabel != null) bbsSubjectValueLabel.Text = string.Empty;
            if (bbsDateValueLabel != null) bbsDateValueLabel.Text = string.Empty;
            if (bbsMessageIdValueLabel != null) bbsMessageIdValueLabel.Text = string.Empty;
            if (bbsMessageBodyBox != null)
            {
                bbsMessageBodyBox.ForeColor = Color.DimGray;
                bbsMessageBodyBox.Text = "No message selected.";
            }
            if (bbsReplyButton != null) bbsReplyButton.Enabled = false;
            if (bbsForwardButton != null) bbsForwardButton.Enabled = false;
            if (bbsDeleteButton != null)
            {
                bbsDeleteButton.Enabled = false;
                bbsDeleteButton.Text = "Delete";
            }
        }

        /// <summary>
        /// Checks run in a fixed order: a forward error in Outbox, ForwardQueue or Bulletins gives
        /// "Retry" before anything else; a forwarded "B" type message gives "Forwarded" next; after
        /// that the folder decides. The default branch covers Inbox, Bulletins and any other
        /// folder, giving "Read" or "New".
        /// </summary>
        private string GetBbsMessageStatus(BbsMessageRecord message)
        {
            if (message == null)
            {
                return string.Empty;
            }
            if (!string.IsNullOrWhiteSpace(message.LastForwardError) && (message.Folder == BbsFolder.Outbox || message.Folder == BbsFolder.ForwardQueue || message.Folder == BbsFolder.Bulletins))
            {
                return "Retry";
            }
            if (message.ForwardedUtc != null && string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase))
            {
                return "Forwarded";
            }
            switch (message.Folder)
            {
                case BbsFolder.Outbox: return "Stored";
                case BbsFolder.Sent: return "Sent";
                case BbsFolder.ForwardQueue: return "Queued";
                case BbsFolder.Trash: return "Deleted";
                default: return message.IsRead ? "Read" : "New";
            }
        }

        /// <summary>
        /// Counts the UTF-8 bytes of the five fields joined by Environment.NewLine, with null
        /// fields treated as empty. With From "A" and the rest empty on Windows, that is 1 byte
        /// plus four two-byte line breaks, so 9.
        /// </summary>
        private int CalculateBbsMessageSizeBytes(string from, string to, string atBbs, string subject, string body)
        {
            string combined = (from ?? string.Empty) + Environment.NewLine + (to ?? string.Empty) + Environment.NewLine + (atBbs ?? string.Empty)
                + Environment.NewLine + (subject ?? string.Empty) + Environment.NewLine + (body ?? string.Empty);
            return Encoding.UTF8.GetByteCount(combined);
        }

        /// <summary>
        /// Negative sizes show as 0 B. Below 1024 the exact byte count is shown; above that,
        /// kilobytes get one decimal under 10 and none from 10 on. For example, 1536 gives "1.5 KB"
        /// and 20480 gives "20 KB", while 10239 is 9.999 and rounds to "10.0 KB".
        /// </summary>
        private string FormatBbsSize(int sizeBytes)
        {
            if (sizeBytes < 0)
            {
                sizeBytes = 0;
            }
            if (sizeBytes < 1024)
            {
                return sizeBytes.ToString(CultureInfo.InvariantCulture) + " B";
            }
            double kilobytes = sizeBytes / 1024.0;
            return kilobytes.ToString(kilobytes < 10 ? "0.0" : "0", CultureInfo.InvariantCulture) + " KB";
        }

        /// <summary>
        /// A missing file is created from the current in-memory values. A file whose root is not
        /// BbsSettings is ignored, and every current value stays as it is.
        /// </summary>
        private void LoadBbsSettingsFile()
        {
            string path = GetBbsSettingsFilePath();
            if (!File.Exists(path))
            {
                SaveBbsSettingsFile();
                return;
            }

            try
            {
                XDocument document = XDocument.Load(path, LoadOptions.PreserveWhitespace);
                XElement root = document.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "BbsSettings", StringComparison.Ordinal))
                {
                    return;
                }

                // Boolean and integer elements that are missing or unparsable keep their current
                // value. Plain text elements such as Name, Sysop and Qth are overwritten, and
                // become empty when the element is absent.
                bbsEnabledSetting = ParseBbsBoolean(GetBbsElementValue(root, "Enabled"), bbsEnabledSetting);
                // An empty or missing callsign falls back to the local station callsign.
                bbsCallsignSetting = NormalizeCallsign(GetBbsElementValue(root, "Callsign"));
                if (bbsCallsignSetting.Length == 0)
                {
                    bbsCallsignSetting = NormalizeCallsign(GetLocalCallsign());
                }
                bbsNameSetting = GetBbsElementValue(root, "Name");
                bbsSysopSetting = GetBbsElementValue(root, "Sysop");
                bbsQthSetting = GetBbsElementValue(root, "Qth");
                // Because the file is loaded with PreserveWhitespace, text values keep any
                // surrounding spaces unless they are normalized or trimmed here.
                bbsLocatorSetting = GetBbsElementValue(root, "Locator").ToUpperInvariant();
                bbsAllowPersonalMessagesSetting = ParseBbsBoolean(GetBbsElementValue(root, "AllowPersonal"), bbsAllowPersonalMessagesSetting);
                bbsAllowBulletinsSetting = ParseBbsBoolean(GetBbsElementValue(root, "AllowBulletins"), bbsAllowBulletinsSetting);
                // Values are clamped to their range, so a RetentionDays of "5000" becomes 3650 and
                // "-3" becomes 0.
                bbsMaximumMessageSizeKbSetting = ParseBbsInteger(GetBbsElementValue(root, "MaximumMessageSizeKb"), bbsMaximumMessageSizeKbSetting, 1, 1024);
                bbsMessageRetentionDaysSetting = ParseBbsInteger(GetBbsElementValue(root, "RetentionDays"), bbsMessageRetentionDaysSetting, 0, 3650);
                string databaseFile = GetBbsElementValue(root, "DatabaseFile");
                // The database file name and the beacon text are only replaced when the file gives
                // a non-blank value, so the existing value survives an empty element.
                if (!string.IsNullOrWhiteSpace(databaseFile))
                {
                    bbsDatabaseFileSetting = databaseFile.Trim();
                }

                bbsForwardingEnabledSetting = ParseBbsBoolean(GetBbsElementValue(root, "ForwardingEnabled"), bbsForwardingEnabledSetting);
                bbsForwardPartnerCallsignSetting = NormalizeCallsign(GetBbsElementValue(root, "ForwardPartnerCallsign"));
                bbsForwardViaPathSetting = NormalizeViaPath(GetBbsElementValue(root, "ForwardViaPath"));
                bbsAutomaticForwardingSetting = ParseBbsBoolean(GetBbsElementValue(root, "AutomaticForwarding"), bbsAutomaticForwardingSetting);
                bbsAutomaticForwardIntervalMinutesSetting = ParseBbsInteger(GetBbsElementValue(root, "AutomaticForwardIntervalMinutes"), bbsAutomaticForwardIntervalMinutesSetting, 1, 1440);
                bbsAutomaticForwardRetryMinutesSetting = ParseBbsInteger(GetBbsElementValue(root, "AutomaticForwardRetryMinutes"), bbsAutomaticForwardRetryMinutesSetting, 1, 1440);
                bbsBeaconEnabledSetting = ParseBbsBoolean(GetBbsElementValue(root, "BeaconEnabled"), bbsBeaconEnabledSetting);
                bbsBeaconIntervalMinutesSetting = ParseBbsInteger(GetBbsElementValue(root, "BeaconIntervalMinutes"), bbsBeaconIntervalMinutesSetting, 1, 1440);
                string beaconText = GetBbsElementValue(root, "BeaconText");
                if (!string.IsNullOrWhiteSpace(beaconText))
                {
                    bbsBeaconTextSetting = beaconText.Trim();
                }
                // Runs after the callsign has been resolved, so the generated name uses the final
                // callsign.
                if (string.IsNullOrWhiteSpace(bbsNameSetting))
                {
                    bbsNameSetting = bbsCallsignSetting + " WeltaTec BBS";
                }
            }
            catch
            {
                // Keep the defaults when the BBS settings file is damaged.
            }
        }

        /// <summary>
        /// Writes every setting as an element under a BbsSettings root with version 3, using the
        /// same element names that LoadBbsSettingsFile reads. Null strings are written as empty,
        /// and a null database file as "bbs.db". Any failure is shown in a dialog and returns
        /// false; this also happens when the settings file is first created during loading.
        /// </summary>
        private bool SaveBbsSettingsFile()
        {
            try
            {
                XDocument document = new XDocument(
                    new XElement("BbsSettings",
                        new XAttribute("version", 3.ToString(CultureInfo.InvariantCulture)),
                        new XElement("Enabled", bbsEnabledSetting ? "true" : "false"),
                        new XElement("Callsign", bbsCallsignSetting ?? string.Empty),
                        new XElement("Name", bbsNameSetting ?? string.Empty),
                        new XElement("Sysop", bbsSysopSetting ?? string.Empty),
                        new XElement("Qth", bbsQthSetting ?? string.Empty),
                        new XElement("Locator", bbsLocatorSetting ?? string.Empty),
                        new XElement("AllowPersonal", bbsAllowPersonalMessagesSetting ? "true" : "false"),
                        new XElement("AllowBulletins", bbsAllowBulletinsSetting ? "true" : "false"),
                        new XElement("MaximumMessageSizeKb", bbsMaximumMessageSizeKbSetting.ToString(CultureInfo.InvariantCulture)),
                        new XElement("RetentionDays", bbsMessageRetentionDaysSetting.ToString(CultureInfo.InvariantCulture)),
                        new XElement("DatabaseFile", bbsDatabaseFileSetting ?? "bbs.db"),
                        new XElement("ForwardingEnabled", bbsForwardingEnabledSetting ? "true" : "false"),
                        new XElement("ForwardPartnerCallsign", bbsForwardPartnerCallsignSetting ?? string.Empty),
                        new XElement("ForwardViaPath", bbsForwardViaPathSetting ?? string.Empty),
                        new XElement("AutomaticForwarding", bbsAutomaticForwardingSetting ? "true" : "false"),
                        new XElement("AutomaticForwardIntervalMinutes", bbsAutomaticForwardIntervalMinutesSetting.ToString(CultureInfo.InvariantCulture)),
                        new XElement("AutomaticForwardRetryMinutes", bbsAutomaticForwardRetryMinutesSetting.ToString(CultureInfo.InvariantCulture)),
                        new XElement("BeaconEnabled", bbsBeaconEnabledSetting ? "true" : "false"),
                        new XElement("BeaconIntervalMinutes", bbsBeaconIntervalMinutesSetting.ToString(CultureInfo.InvariantCulture)),
                        new XElement("BeaconText", bbsBeaconTextSetting ?? string.Empty)));
                WriteBbsXmlFile(GetBbsSettingsFilePath(), document);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The BBS settings could not be saved." + Environment.NewLine + ex.Message, "BBS settings", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Uses the per-user local application data folder, or the application's base directory if
        /// that path is blank, plus a fixed subfolder. The settings, the database and the text
        /// templates all live under this directory.
        /// </summary>
        private string GetBbsStorageDirectory()
        {
            string directory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(directory))
            {
                directory = AppDomain.CurrentDomain.BaseDirectory;
            }
            return Path.Combine(directory, "WeltaTec");
        }

        private string GetBbsSettingsFilePath()
        {
            return Path.Combine(GetBbsStorageDirectory(), BbsSettingsFileName);
        }

        /// <summary>
        /// A blank setting means "bbs.db". A rooted path is normalized and used as given, while a
        /// relative one such as "bbs.db" is placed under the storage directory.
        /// </summary>
        private string ResolveBbsDatabasePath()
        {
            string configured = string.IsNullOrWhiteSpace(bbsDatabaseFileSetting) ? "bbs.db" : bbsDatabaseFileSetting.Trim();
            if (Path.IsPathRooted(configured))
            {
                return Path.GetFullPath(configured);
            }
            return Path.Combine(GetBbsStorageDirectory(), configured);
        }

        /// <summary>
        /// The document is written to a ".tmp" file beside the target first, so a failed save
        /// leaves the previous file intact. An existing target is swapped with File.Replace,
        /// without a backup file. If that throws, the temporary file is copied over the target and
        /// then deleted. A new target is made by moving the temporary file.
        /// </summary>
        private void WriteBbsXmlFile(string filePath, XDocument document)
        {
            string directory = Path.GetDirectoryName(filePath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            string temporaryFile = filePath + ".tmp";
            document.Save(temporaryFile, SaveOptions.None);
            if (File.Exists(filePath))
            {
                try
                {
                    File.Replace(temporaryFile, filePath, null);
                }
                catch
                {
                    File.Copy(temporaryFile, filePath, true);
                    File.Delete(temporaryFile);
                }
            }
            else
            {
                File.Move(temporaryFile, filePath);
            }
        }

        /// <summary>
        /// Returns an empty string, never null, for a null element or a missing attribute.
        /// </summary>
        private string GetBbsAttribute(XElement element, string attributeName)
        {
            if (element == null)
            {
                return string.Empty;
            }
            XAttribute attribute = element.Attribute(attributeName);
            return attribute == null ? string.Empty : attribute.Value;
        }

        /// <summary>
        /// Reads only the first direct child with that name. Value joins all descendant text, and a
        /// missing parent or child gives an empty string, which the parse helpers then treat as
        /// invalid.
        /// </summary>
        private string GetBbsElementValue(XElement parent, string elementName)
        {
            if (parent == null)
            {
                return string.Empty;
            }
            XElement element = parent.Element(elementName);
            return element == null ? string.Empty : element.Value;
        }

        /// <summary>
        /// bool.TryParse accepts "true" or "false" in any case, with surrounding whitespace
        /// allowed; anything else, including empty text, gives the fallback.
        /// </summary>
        private bool ParseBbsBoolean(string text, bool fallback)
        {
            bool value;
            return bool.TryParse(text, out value) ? value : fallback;
        }

        /// <summary>
        /// Parses with the invariant culture, allowing a sign and surrounding whitespace, then
        /// clamps to the minimum and maximum. Text that overflows Int32, such as "99999999999",
        /// fails to parse and gives the fallback rather than the maximum.
        /// </summary>
        private int ParseBbsInteger(string text, int fallback, int minimum, int maximum)
        {
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value))
            {
                return fallback;
            }
            if (value < minimum)
            {
                return minimum;
            }
            if (value > maximum)
            {
                return maximum;
            }
            return value;
        }

        /// <summary>
        /// A bold caption label with zero margin that fills its cell; each call creates a new Font.
        /// </summary>
        private Label CreateBbsHeaderNameLabel(string text)
        {
            return new Label() { Dock = DockStyle.Fill, Text = text, Font = new Font("Segoe UI", 8.5F, FontStyle.Bold), ForeColor = Color.FromArgb(35, 35, 35), TextAlign = ContentAlignment.MiddleLeft, Margin = new Padding(0) };
        }

        /// <summary>
        /// A value label for the preview header; AutoEllipsis cuts long text with an ellipsis
        /// instead of wrapping it.
        /// </summary>
        private Label CreateBbsHeaderValueLabel()
        {
            return new Label() { Dock = DockStyle.Fill, Text = string.Empty, Font = new Font("Segoe UI", 8.5F), ForeColor = Color.Black, TextAlign = ContentAlignment.MiddleLeft, AutoEllipsis = true, Margin = new Padding(0) };
        }

        /// <summary>
        /// A linear, case-insensitive search that returns the first matching definition, or null
        /// when the key is unknown.
        /// </summary>
        private BbsTextDefinition FindBbsTextDefinition(string key)
        {
            foreach (BbsTextDefinition definition in BbsTextDefinitions)
            {
                if (string.Equals(definition.Key, key, StringComparison.OrdinalIgnoreCase))
                {
                    return definition;
                }
            }
            return null;
        }

        private string GetBbsTextsDirectory()
        {
            return Path.Combine(GetBbsStorageDirectory(), BbsTextsDirectoryName);
        }

        /// <summary>
        /// The key is used as the file name with a ".TXT" extension, inside the texts directory.
        /// </summary>
        private string GetBbsTextFilePath(string key)
        {
            return Path.Combine(GetBbsTextsDirectory(), key + ".TXT");
        }

        /// <summary>
        /// The loaded flag is set before any disk access, so loading happens once per form even if
        /// the directory or the files cannot be reached. In that case, the definitions' default
        /// texts stay cached.
        /// </summary>
        private void EnsureBbsTextTemplatesLoaded()
        {
            if (bbsTextTemplatesLoaded)
            {
                return;
            }
            bbsTextTemplatesLoaded = true;

            string directory = GetBbsTextsDirectory();
            try
            {
                Directory.CreateDirectory(directory);
            }
            catch (IOException)
            {
                // An in-memory default still keeps the BBS operational if the folder cannot be created.
            }
            catch (UnauthorizedAccessException)
            {
            }

            foreach (BbsTextDefinition definition in BbsTextDefinitions)
            {
                // Each template starts as its default text, which is kept whenever reading or
                // writing the file fails.
                string sourceText = definition.DefaultText;
                string loadedText = sourceText;
                string filePath = GetBbsTextFilePath(definition.Key);
                try
                {
                    if (File.Exists(filePath))
                    {
                        // An existing file is read as UTF-8, and any edits on disk win over the
                        // built-in default.
                        loadedText = File.ReadAllText(filePath, Encoding.UTF8);
                    }
                    else
                    {
                        // A missing file is written with the default text as UTF-8 without a byte
                        // order mark, so the user has a file to edit.
                        File.WriteAllText(filePath, sourceText, new UTF8Encoding(false));
                    }
                }
                catch (IOException)
                {
                    // Preserve readable fallback text when the disk is unavailable.
                }
                catch (UnauthorizedAccessException)
                {
                    // Preserve readable fallback text when the disk is read-only.
                }
                bbsTextTemplates[definition.Key] = loadedText;
            }
        }

        /// <summary>
        /// Returns a template with its placeholders filled in. extraValues are read as name and
        /// value pairs, and a trailing odd entry is ignored. For example, passing "COUNT" and "3"
        /// turns "{COUNT}" into "3".
        /// </summary>
        private string GetBbsText(string key, params string[] extraValues)
        {
            EnsureBbsSettingsDefaults();
            EnsureBbsTextTemplatesLoaded();

            string text;
            // A key missing from the cache falls back to its definition's default text; an unknown
            // key gives an empty result.
            if (!bbsTextTemplates.TryGetValue(key, out text))
            {
                BbsTextDefinition definition = FindBbsTextDefinition(key);
                text = definition == null ? string.Empty : definition.DefaultText;
            }

            // A blank callsign is shown as "BBS". The built-in placeholders are replaced before
            // the extra pairs, so an extra pair named CALLSIGN has nothing left to replace.
            string localCallsign = string.IsNullOrWhiteSpace(bbsCallsignSetting) ? "BBS" : bbsCallsignSetting;
            text = (text ?? string.Empty)
                .Replace("{CALLSIGN}", localCallsign)
                .Replace("{BBS_NAME}", bbsNameSetting ?? string.Empty)
                .Replace("{SYSOP}", bbsSysopSetting ?? string.Empty)
                .Replace("{QTH}", bbsQthSetting ?? string.Empty)
                .Replace("{LOCATOR}", bbsLocatorSetting ?? string.Empty)
                .Replace("{VERSION}", WeltaTecVersion.Number);

            for (int index = 0; extraValues != null && index + 1 < extraValues.Length; index += 2)
            {
                text = text.Replace("{" + extraValues[index] + "}", extraValues[index + 1] ?? string.Empty);
            }

            // Trailing CR and LF characters are removed, so callers add their own line endings.
            return text.TrimEnd('\r', '\n');
        }

        /// <summary>
        /// Unknown keys are rejected without touching the disk. The new text goes to a ".tmp" file
        /// first. The previous file is copied to ".bak" before the temporary file is copied over
        /// it. The cache is updated only after the disk write succeeds, so GetBbsText returns the
        /// new text from then on.
        /// </summary>
        private bool SaveBbsTextTemplate(string key, string text)
        {
            BbsTextDefinition definition = FindBbsTextDefinition(key);
            if (definition == null)
            {
                return false;
            }

            string destination = GetBbsTextFilePath(key);
            string temporaryFile = destination + ".tmp";
            try
            {
                Directory.CreateDirectory(GetBbsTextsDirectory());
                File.WriteAllText(temporaryFile, text ?? string.Empty, new UTF8Encoding(false));
                if (File.Exists(destination))
                {
                    File.Copy(destination, destination + ".bak", true);
                }
                File.Copy(temporaryFile, destination, true);
                File.Delete(temporaryFile);
                bbsTextTemplates[key] = text ?? string.Empty;
                return true;
            }
            catch (IOException ex)
            {
                // IO and access errors are reported with the target path and return false, leaving
                // the cached text unchanged.
                MessageBox.Show(this, "Unable to save BBS text file:" + Environment.NewLine + destination + Environment.NewLine + ex.Message, "BBS texts", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            catch (UnauthorizedAccessException ex)
            {
                MessageBox.Show(this, "Unable to save BBS text file:" + Environment.NewLine + destination + Environment.NewLine + ex.Message, "BBS texts", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }
    }
}
