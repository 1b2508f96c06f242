/*
 * Keeps the BBS message store in an XML file and loads, saves, backs up, repairs and displays it.
 * EnsureBbsDataLoaded reads the file once per resolved path into the shared bbsMessages list, the
 * bbsKnownBids dictionary and the bbsNextMessageId counter. If the file cannot be read, the
 * damaged file is moved aside and the newest readable backup is restored; failing that, an empty
 * database is written. SaveBbsDatabase serializes that shared state as version 3, first backing up
 * the previous file no more than once every six hours. An hourly Windows Forms timer runs
 * maintenance at least six hours apart: it fills in BIDs, recomputes stored sizes, drops expired
 * Trash messages and keeps seven backups.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Timers;
using System.Windows.Forms;
using System.Xml.Linq;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Callers can call this before any BBS operation, because it returns at once when the same
        /// path (compared case-insensitively) is already loaded. If the resolved path changes, the
        /// in-memory messages are discarded and the new file is read.
        /// </summary>
        private void EnsureBbsDataLoaded()
        {
            EnsureBbsSettingsDefaults();

            string databasePath = ResolveBbsDatabasePath();
            if (bbsDatabaseLoaded &&
                string.Equals(bbsLoadedDatabasePath, databasePath, StringComparison.OrdinalIgnoreCase))
                return;

            bbsMessages.Clear();
            bbsKnownBids.Clear();
            bbsNextMessageId = 1;
            // The flags are set before any file access because SaveBbsDatabase does nothing until
            // bbsDatabaseLoaded is true, and both the missing-file and recovery paths below need
            // it to write.
            bbsLoadedDatabasePath = databasePath;
            bbsDatabaseLoaded = true;

            // With no file yet, an empty database with nextId 1 is written at once. The non-forced
            // backup step inside SaveBbsDatabase treats a missing file as success without copying
            // anything.
            if (!File.Exists(databasePath))
            {
                SaveBbsDatabase();
                return;
            }

            try
            {
                XDocument document = XDocument.Load(databasePath, LoadOptions.PreserveWhitespace);
                // LoadBbsDatabaseDocument returns true only when the content was migrated,
                // repaired or pruned, so an unchanged file is not rewritten.
                if (LoadBbsDatabaseDocument(document))
                    SaveBbsDatabase();
            }
            catch (Exception ex)
            {
                // Any read or parse failure lands here, including the wrong-root check in
                // LoadBbsDatabaseDocument. The damaged file is renamed first so the writes below
                // cannot overwrite it.
                string movedFile = MoveBrokenBbsDatabase(databasePath);
                string backupPath;
                XDocument backupDocument;
                string backupReadError;
                if (TryReadLatestBbsDatabaseBackup(databasePath, out backupPath, out backupDocument, out backupReadError))
                {
                    try
                    {
                        // Copying the backup over the database path keeps the file on disk
                        // matching memory even when LoadBbsDatabaseDocument reports nothing to
                        // save.
                        File.Copy(backupPath, databasePath, true);
                        if (LoadBbsDatabaseDocument(backupDocument))
                            SaveBbsDatabase();

                        WriteBbsLog("RECOVERY", "Database restored from backup " + backupPath + (string.IsNullOrWhiteSpace(movedFile) ? string.Empty : "; damaged file moved to " + movedFile));
                        MessageBox.Show(this, "The BBS database was damaged and has been restored from the latest valid backup." + Environment.NewLine + backupPath, "BBS database", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        return;
                    }
                    catch (Exception restoreEx)
                    {
                        // A failed copy or load of the backup falls through to the empty-database
                        // path, and its message is reported as the backup error.
                        backupReadError = restoreEx.Message;
                    }
                }

                // Clears anything a failed load or restore left in memory before an empty file is
                // written in place of the unreadable one.
                bbsMessages.Clear();
                bbsKnownBids.Clear();
                bbsNextMessageId = 1;
                SaveBbsDatabase();
                WriteBbsLog("RECOVERY", "Database could not be read and no usable backup was restored: " + ex.Message + (string.IsNullOrWhiteSpace(backupReadError) ? string.Empty : "; backup error: " + backupReadError));
                MessageBox.Show(this, "The BBS database could not be read and no valid backup was available. A new empty database was created." + Environment.NewLine + ex.Message, "BBS database", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Replaces the in-memory state with the document content. It throws InvalidDataException
        /// for a null document or a wrong root before touching any state. It returns true when the
        /// stored version is not 3, when BIDs were generated or normalized, or when retention
        /// removed messages.
        /// </summary>
        private bool LoadBbsDatabaseDocument(XDocument document)
        {
            XElement rootElement = document == null ? null : document.Root;
            if (rootElement == null || !string.Equals(rootElement.Name.LocalName, "BbsDatabase", StringComparison.Ordinal))
                throw new InvalidDataException("Invalid BBS database root element.");

            bbsMessages.Clear();
            bbsKnownBids.Clear();
            bbsNextMessageId = 1;

            int storedVersion;
            // A missing or non-numeric version counts as 1, which later forces a rewrite in the
            // current format.
            if (!int.TryParse(GetBbsAttribute(rootElement, "version"), NumberStyles.Integer, CultureInfo.InvariantCulture, out storedVersion))
                storedVersion = 1;

            int storedNextId;
            if (!int.TryParse(GetBbsAttribute(rootElement, "nextId"), NumberStyles.Integer, CultureInfo.InvariantCulture, out storedNextId))
                storedNextId = 1;

            XElement knownBids = rootElement.Element("KnownBids");
            if (knownBids != null)
            {
                // Known BIDs are registered before messages. An unparsable timestamp becomes the
                // current time, and duplicates or empty values are ignored because
                // RegisterKnownBbsBid keeps the first entry.
                foreach (XElement element in knownBids.Elements("Bid"))
                {
                    string bid = NormalizeBbsBid(GetBbsAttribute(element, "value"));
                    DateTime firstSeen;
                    if (!DateTime.TryParse(GetBbsAttribute(element, "firstSeenUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out firstSeen))
                        firstSeen = DateTime.UtcNow;
                    RegisterKnownBbsBid(bid, firstSeen);
                }
            }

            XElement messages = rootElement.Element("Messages");
            if (messages != null)
            {
                // Elements without a positive id are skipped. nextId rises to one past the highest
                // id seen; for example, stored nextId 5 and a message with id 9 give 10.
                foreach (XElement element in messages.Elements("Message"))
                {
                    BbsMessageRecord message = ParseBbsMessageElement(element);
                    if (message == null)
                        continue;

                    bbsMessages.Add(message);
                    RegisterKnownBbsBid(message.Bid, message.CreatedUtc);
                    storedNextId = Math.Max(storedNextId, message.Id + 1);
                }
            }

            // Math.Max keeps the counter at 1 or more even if the file stored zero or a negative
            // number.
            bbsNextMessageId = Math.Max(1, storedNextId);

            // Version 3 is the only version SaveBbsDatabase writes, so any other stored version
            // triggers a rewrite.
            bool shouldSave = storedVersion != 3;
            if (EnsureBbsMessageIdentifiers())
                shouldSave = true;
            if (ApplyBbsRetentionPolicy())
                shouldSave = true;

            return shouldSave;
        }


        /// <summary>
        /// Renames the file to its path plus ".broken-" and a local timestamp to the second, and
        /// returns the new path. It returns an empty string when nothing was moved. If the rename
        /// fails, for example because a file with that name already exists from the same second, it
        /// copies with overwrite and then deletes the original.
        /// </summary>
        private string MoveBrokenBbsDatabase(string databasePath)
        {
            if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                return string.Empty;

            string brokenPath = databasePath + ".broken-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture);
            try
            {
                File.Move(databasePath, brokenPath);
                return brokenPath;
            }
            catch
            {
                try
                {
                    File.Copy(databasePath, brokenPath, true);
                    File.Delete(databasePath);
                    return brokenPath;
                }
                catch
                {
                    return string.Empty;
                }
            }
        }

        /// <summary>
        /// Tries backups newest-first by last write time and returns the first one that parses with
        /// a BbsDatabase root. Only the root name is checked, not the messages. Files with a wrong
        /// root are skipped silently. errorText keeps the message of the latest load exception,
        /// even when a later backup succeeds.
        /// </summary>
        private bool TryReadLatestBbsDatabaseBackup(string databasePath, out string backupPath, out XDocument document, out string errorText)
        {
            backupPath = string.Empty;
            document = null;
            errorText = string.Empty;

            foreach (FileInfo backupFile in GetBbsDatabaseBackupFiles(databasePath))
            {
                try
                {
                    XDocument loadedDocument = XDocument.Load(backupFile.FullName, LoadOptions.PreserveWhitespace);
                    XElement loadedRoot = loadedDocument.Root;
                    if (loadedRoot == null || !string.Equals(loadedRoot.Name.LocalName, "BbsDatabase", StringComparison.Ordinal))
                        continue;

                    backupPath = backupFile.FullName;
                    document = loadedDocument;
                    return true;
                }
                catch (Exception ex)
                {
                    errorText = ex.Message;
                }
            }

            return false;
        }


        /// <summary>
        /// Returns null when the id attribute is missing, not numeric, or not positive, so the
        /// caller drops that element. Every other field gets a default instead of failing: folder
        /// Inbox, creation time now, type P, and a recomputed size.
        /// </summary>
        private BbsMessageRecord ParseBbsMessageElement(XElement element)
        {
            int id;
            if (!int.TryParse(GetBbsAttribute(element, "id"), NumberStyles.Integer, CultureInfo.InvariantCulture, out id) || id <= 0)
                return null;

            DateTime createdUtc;
            BbsFolder folder;
            BbsFolder previousFolder;
            if (!Enum.TryParse<BbsFolder>(GetBbsAttribute(element, "folder"), true, out folder))
                folder = BbsFolder.Inbox;

            // A missing previous folder defaults to the folder just parsed, not to Inbox.
            if (!Enum.TryParse<BbsFolder>(GetBbsAttribute(element, "previousFolder"), true, out previousFolder))
                previousFolder = folder;

            if (!DateTime.TryParse(GetBbsAttribute(element, "createdUtc"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out createdUtc))
                createdUtc = DateTime.UtcNow;

            string body = GetBbsElementValue(element, "Body");
            string from = GetBbsElementValue(element, "From");
            string to = GetBbsElementValue(element, "To");
            string atBbs = GetBbsElementValue(element, "AtBbs");
            string bid = NormalizeBbsBid(GetBbsAttribute(element, "bid"));
            string subject = GetBbsElementValue(element, "Subject");
            string type = GetBbsAttribute(element, "type");
            // Type is normalized to exactly "B" or "P". Any value other than a case-insensitive
            // "B", including an empty one, becomes "P".
            if (!string.Equals(type, "B", StringComparison.OrdinalIgnoreCase))
                type = "P";
            else
                type = "B";

            int sizeBytes;
            // A missing or negative stored size is recomputed from the text fields, so such a
            // record never carries an invalid size.
            if (!int.TryParse(GetBbsAttribute(element, "sizeBytes"), NumberStyles.Integer, CultureInfo.InvariantCulture, out sizeBytes) || sizeBytes < 0)
                sizeBytes = CalculateBbsMessageSizeBytes(from, to, atBbs, subject, body);

            // An empty or unparsable attribute yields null, matching the empty attributes written
            // by SaveBbsDatabase for unset dates.
            DateTime? forwardedUtc = ParseBbsOptionalUtcDateTime(GetBbsAttribute(element, "forwardedUtc"));
            DateTime? lastForwardAttemptUtc = ParseBbsOptionalUtcDateTime(GetBbsAttribute(element, "lastForwardAttemptUtc"));
            string lastForwardError = GetBbsElementValue(element, "LastForwardError");

            return new BbsMessageRecord
            {
                Id = id,
                Folder = folder,
                PreviousFolder = previousFolder,
                Type = type,
                From = from,
                To = to,
                AtBbs = atBbs,
                Bid = bid,
                Subject = subject,
                Body = body,
                CreatedUtc = createdUtc,
                IsRead = ParseBbsBoolean(GetBbsAttribute(element, "read"), false),
                SizeBytes = sizeBytes,
                ForwardedUtc = forwardedUtc,
                LastForwardAttemptUtc = lastForwardAttemptUtc,
                LastForwardError = lastForwardError
            };
        }


        /// <summary>
        /// With AssumeUniversal and AdjustToUniversal, text without an offset is taken as UTC and
        /// text with an offset is converted to UTC. Null, blank or unparsable input returns null.
        /// </summary>
        private DateTime? ParseBbsOptionalUtcDateTime(string text)
        {
            DateTime parsed;
            if (string.IsNullOrWhiteSpace(text) ||
                !DateTime.TryParse(text, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out parsed))
            {
                return null;
            }

            return parsed;
        }

        /// <summary>
        /// This is the counterpart of ParseBbsOptionalUtcDateTime. Null becomes an empty string,
        /// and a value becomes a round-trip "o" string in UTC, so each reads back as the same
        /// value.
        /// </summary>
        private string FormatBbsOptionalUtcDateTime(DateTime? value)
        {
            if (!value.HasValue)
                return string.Empty;

            return value.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Rebuilds the whole document from memory and replaces the file. It returns true without
        /// writing when nothing is loaded yet. On failure it shows an error box and returns false.
        /// It writes to the path that was loaded, so a changed path setting has no effect until
        /// EnsureBbsDataLoaded reloads.
        /// </summary>
        private bool SaveBbsDatabase()
        {
            if (!bbsDatabaseLoaded)
                return true;

            string databasePath = string.IsNullOrWhiteSpace(bbsLoadedDatabasePath) ? ResolveBbsDatabasePath() : bbsLoadedDatabasePath;
            try
            {
                XElement messageElements = new XElement("Messages");
                XElement knownBidElements = new XElement("KnownBids");

                // Known BIDs are sorted case-insensitively and messages by id, so the file order
                // does not depend on insertion order.
                List<KeyValuePair<string, DateTime>> knownBidItems = new List<KeyValuePair<string, DateTime>>(bbsKnownBids);
                knownBidItems.Sort(delegate(KeyValuePair<string, DateTime> left, KeyValuePair<string, DateTime> right)
                {
                    return string.Compare(left.Key, right.Key, StringComparison.OrdinalIgnoreCase);
                });

                foreach (KeyValuePair<string, DateTime> item in knownBidItems)
                {
                    knownBidElements.Add(new XElement("Bid",
                        new XAttribute("value", item.Key),
                        new XAttribute("firstSeenUtc", item.Value.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture))));
                }

                List<BbsMessageRecord> sortedMessages = new List<BbsMessageRecord>(bbsMessages);
                sortedMessages.Sort(delegate(BbsMessageRecord left, BbsMessageRecord right)
                {
                    return left.Id.CompareTo(right.Id);
                });

                foreach (BbsMessageRecord message in sortedMessages)
                {
                    // Unset forward dates are written as empty attributes instead of being left
                    // out. Null text fields become empty elements.
                    messageElements.Add(new XElement("Message",
                        new XAttribute("id", message.Id.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("folder", message.Folder.ToString()),
                        new XAttribute("previousFolder", message.PreviousFolder.ToString()),
                        new XAttribute("type", message.Type ?? "P"),
                        new XAttribute("bid", NormalizeBbsBid(message.Bid)),
                        new XAttribute("createdUtc", message.CreatedUtc.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture)),
                        new XAttribute("read", message.IsRead ? "true" : "false"),
                        new XAttribute("sizeBytes", message.SizeBytes.ToString(CultureInfo.InvariantCulture)),
                        new XAttribute("forwardedUtc", FormatBbsOptionalUtcDateTime(message.ForwardedUtc)),
                        new XAttribute("lastForwardAttemptUtc", FormatBbsOptionalUtcDateTime(message.LastForwardAttemptUtc)),
                        new XElement("From", message.From ?? string.Empty),
                        new XElement("To", message.To ?? string.Empty),
                        new XElement("AtBbs", message.AtBbs ?? string.Empty),
                        new XElement("Subject", message.Subject ?? string.Empty),
                        new XElement("Body", message.Body ?? string.Empty),
                        new XElement("LastForwardError", message.LastForwardError ?? string.Empty)));
                }

                XDocument document = new XDocument(
                    new XElement("BbsDatabase",
                        new XAttribute("version", "3"),
                        new XAttribute("nextId", bbsNextMessageId.ToString(CultureInfo.InvariantCulture)),
                        knownBidElements,
                        messageElements));

                string backupPath;
                string backupError;
                // The backup runs before the write, so it captures the previous file contents. Its
                // result is ignored, so a failed backup does not block saving. Being non-forced,
                // it reuses a backup younger than six hours.
                TryCreateBbsDatabaseBackup(databasePath, false, out backupPath, out backupError);
                WriteBbsXmlFile(databasePath, document);
                return true;
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "The BBS database could not be saved." + Environment.NewLine + ex.Message, "BBS database", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
        }

        /// <summary>
        /// Creates and wires the timer only once, with a one-hour interval. The last-maintenance
        /// time is seeded on the first start, so the first automatic run comes about six hours
        /// later rather than on the first tick.
        /// </summary>
        private void StartBbsMaintenanceTimer()
        {
            if (bbsMaintenanceTimer == null)
            {
                bbsMaintenanceTimer = new System.Windows.Forms.Timer();
                bbsMaintenanceTimer.Interval = 60 * 60 * 1000;
                bbsMaintenanceTimer.Tick += BbsMaintenanceTimer_Tick;
            }

            if (bbsLastMaintenanceUtc == DateTime.MinValue)
                bbsLastMaintenanceUtc = DateTime.UtcNow;

            bbsMaintenanceTimer.Start();
        }

        /// <summary>
        /// Ticks hourly but acts only when six hours have passed. The timestamp is updated before
        /// running, so a failing run is retried after six hours, not on every tick.
        /// </summary>
        private void BbsMaintenanceTimer_Tick(object sender, EventArgs e)
        {
            DateTime nowUtc = DateTime.UtcNow;
            if (nowUtc - bbsLastMaintenanceUtc < TimeSpan.FromHours(6.0))
                return;

            bbsLastMaintenanceUtc = nowUtc;
            try
            {
                RunBbsDatabaseMaintenance(false);
            }
            catch (Exception ex)
            {
                WriteBbsLog("MAINTENANCE", "Automatic maintenance failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs one maintenance pass and returns a summary that is also logged. manual=true forces
        /// a fresh backup even when a recent one exists, and reports a missing file as a warning.
        /// The backup is taken before any change, so it holds the pre-maintenance state.
        /// </summary>
        private string RunBbsDatabaseMaintenance(bool manual)
        {
            EnsureBbsDataLoaded();

            string databasePath = ResolveBbsDatabasePath();
            string backupPath;
            string backupError;
            bool backupCreated = TryCreateBbsDatabaseBackup(databasePath, manual, out backupPath, out backupError);

            int beforeCount = bbsMessages.Count;
            // BID fixes mark the data as changed but are not counted in the summary.
            bool changed = EnsureBbsMessageIdentifiers();

            int repairedSizeCount = 0;
            foreach (BbsMessageRecord message in bbsMessages)
            {
                // Every stored size is compared with a fresh calculation, which also repairs sizes
                // that were loaded from the file unchecked.
                int calculatedSize = CalculateBbsMessageSizeBytes(message.From, message.To, message.AtBbs, message.Subject, message.Body);
                if (message.SizeBytes != calculatedSize)
                {
                    message.SizeBytes = calculatedSize;
                    repairedSizeCount++;
                    changed = true;
                }
            }

            if (ApplyBbsRetentionPolicy())
                changed = true;

            // Only the retention policy removes messages in this pass, so the drop in count equals
            // the number of expired Trash messages removed.
            int removedCount = beforeCount - bbsMessages.Count;
            // Nothing is written when nothing changed, and that case counts as saved.
            bool saved = !changed || SaveBbsDatabase();
            // Backups are trimmed even when no save happened, including a manual pass that only
            // forced a new backup.
            TrimBbsDatabaseBackups(databasePath);

            bbsLastMaintenanceUtc = DateTime.UtcNow;

            // The view is refreshed only after changes were both made and written.
            if (changed && saved)
                RefreshBbsView();

            string summary = "Maintenance complete. Removed " + removedCount.ToString(CultureInfo.InvariantCulture) +
                " expired Trash message(s), repaired " + repairedSizeCount.ToString(CultureInfo.InvariantCulture) +
                " stored size value(s).";
            if (!saved)
                summary += " The database changes could not be saved.";
            if (!backupCreated && !string.IsNullOrWhiteSpace(backupError))
                summary += " Backup warning: " + backupError;

            WriteBbsLog("MAINTENANCE", summary);
            return summary;
        }


        /// <summary>
        /// Uses the same test as ApplyBbsRetentionPolicy without removing anything. It returns 0
        /// when retention is disabled (zero or fewer days). With 30 days, a Trash message created
        /// 31 days ago counts.
        /// </summary>
        private int CountExpiredBbsTrashMessages()
        {
            if (bbsMessageRetentionDaysSetting <= 0)
                return 0;

            DateTime limitUtc = DateTime.UtcNow.AddDays(-bbsMessageRetentionDaysSetting);
            int count = 0;
            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message.Folder == BbsFolder.Trash && message.CreatedUtc < limitUtc)
                    count++;
            }

            return count;
        }

        /// <summary>
        /// Copies the current file into the backup directory. In non-forced mode, a missing file is
        /// success with no backup, and a backup younger than six hours is reused and its path
        /// returned. The file must parse with the right root before copying, so a damaged file
        /// never becomes the newest backup that recovery would pick. Any exception is logged and
        /// returned as errorText.
        /// </summary>
        private bool TryCreateBbsDatabaseBackup(string databasePath, bool force, out string backupPath, out string errorText)
        {
            backupPath = string.Empty;
            errorText = string.Empty;

            try
            {
                if (string.IsNullOrWhiteSpace(databasePath) || !File.Exists(databasePath))
                {
                    if (force)
                    {
                        errorText = "The database file does not exist yet.";
                        return false;
                    }
                    return true;
                }

                List<FileInfo> existingBackups = GetBbsDatabaseBackupFiles(databasePath);
                if (!force && existingBackups.Count > 0)
                {
                    DateTime oldestAllowedBackupUtc = DateTime.UtcNow.AddHours(-6.0);
                    // Index 0 is the newest backup because GetBbsDatabaseBackupFiles sorts by last
                    // write time, descending.
                    if (existingBackups[0].LastWriteTimeUtc >= oldestAllowedBackupUtc)
                    {
                        backupPath = existingBackups[0].FullName;
                        return true;
                    }
                }

                string validationError;
                if (!IsValidBbsDatabaseFile(databasePath, out validationError))
                {
                    errorText = "The current database is not valid and was not backed up. " + validationError;
                    return false;
                }

                string backupDirectory = GetBbsDatabaseBackupDirectory(databasePath);
                Directory.CreateDirectory(backupDirectory);
                // The name is the database file name, a UTC stamp to the millisecond, and ".bak",
                // which matches the "<name>.*.bak" pattern used for listing. Because Copy does not
                // overwrite, a name clash throws and is reported as a backup failure.
                string backupFileName = Path.GetFileName(databasePath) + "." + DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fff", CultureInfo.InvariantCulture) + ".bak";
                backupPath = Path.Combine(backupDirectory, backupFileName);
                File.Copy(databasePath, backupPath, false);
                TrimBbsDatabaseBackups(databasePath);
                WriteBbsLog("BACKUP", "Database backup created: " + backupPath);
                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                WriteBbsLog("BACKUP", "Database backup failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// The check is only that the XML parses and the root is named BbsDatabase. Message content
        /// is not checked.
        /// </summary>
        private bool IsValidBbsDatabaseFile(string filePath, out string errorText)
        {
            errorText = string.Empty;
            try
            {
                XDocument document = XDocument.Load(filePath, LoadOptions.PreserveWhitespace);
                XElement root = document.Root;
                if (root == null || !string.Equals(root.Name.LocalName, "BbsDatabase", StringComparison.Ordinal))
                {
                    errorText = "Invalid BBS database root element.";
                    return false;
                }
                return true;
            }
            catch (Exception ex)
            {
                errorText = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Backups go in a subdirectory next to the database. If the path has no directory part,
        /// the storage directory is used instead.
        /// </summary>
        private string GetBbsDatabaseBackupDirectory(string databasePath)
        {
            string databaseDirectory = Path.GetDirectoryName(databasePath);
            if (string.IsNullOrWhiteSpace(databaseDirectory))
                databaseDirectory = GetBbsStorageDirectory();

            return Path.Combine(databaseDirectory, BbsBackupDirectoryName);
        }

        /// <summary>
        /// Returns backups newest-first by last write time, not by the timestamp in the name.
        /// Exceptions are swallowed, so callers get whatever was collected before the failure,
        /// usually an empty list.
        /// </summary>
        private List<FileInfo> GetBbsDatabaseBackupFiles(string databasePath)
        {
            List<FileInfo> result = new List<FileInfo>();
            try
            {
                string backupDirectory = GetBbsDatabaseBackupDirectory(databasePath);
                if (!Directory.Exists(backupDirectory))
                    return result;

                // Matching on the database file name keeps separate backup sets for databases with
                // different names that share one directory.
                string searchPattern = Path.GetFileName(databasePath) + ".*.bak";
                foreach (string filePath in Directory.GetFiles(backupDirectory, searchPattern, SearchOption.TopDirectoryOnly))
                    result.Add(new FileInfo(filePath));

                result.Sort(delegate(FileInfo left, FileInfo right)
                {
                    return right.LastWriteTimeUtc.CompareTo(left.LastWriteTimeUtc);
                });
            }
            catch
            {
            }

            return result;
        }

        private void TrimBbsDatabaseBackups(string databasePath)
        {
            List<FileInfo> backups = GetBbsDatabaseBackupFiles(databasePath);
            // Keeps the seven newest backups (indices 0 to 6) and deletes the rest, ignoring files
            // that cannot be deleted.
            for (int index = 7; index < backups.Count; index++)
            {
                try
                {
                    backups[index].Delete();
                }
                catch
                {
                }
            }
        }

        private string BuildBbsSystemIdentifier()
        {
            return "[WELTATEC-" + WeltaTecVersion.Number + "-H$]";
        }

        /// <summary>
        /// An empty normalized BID is never reported as known.
        /// </summary>
        private bool IsKnownBbsBid(string bid)
        {
            string normalized = NormalizeBbsBid(bid);
            return normalized.Length > 0 && bbsKnownBids.ContainsKey(normalized);
        }

        /// <summary>
        /// The first registration wins, and an empty or already known BID returns false. Local or
        /// Unspecified times are converted with ToUniversalTime, which treats Unspecified as local.
        /// </summary>
        private bool RegisterKnownBbsBid(string bid, DateTime firstSeenUtc)
        {
            string normalized = NormalizeBbsBid(bid);
            if (normalized.Length == 0 || bbsKnownBids.ContainsKey(normalized))
                return false;

            bbsKnownBids[normalized] = firstSeenUtc.Kind == DateTimeKind.Utc ? firstSeenUtc : firstSeenUtc.ToUniversalTime();
            return true;
        }

        private string GenerateBbsBid(int messageId)
        {
            // A locally generated BID is base36(local message number) followed by
            // the local system callsign.
            const int DefaultMaximumBidLength = 12;

            // Example: message id 100 is 2×36+28, so the number is "2S". That leaves 12−2−1 = 9
            // characters for the callsign, and with no callsign set the candidate is "2S_NOCALL"
            // before NormalizeBbsBid.
            string localNumber = ConvertPositiveIntegerToBase36(Math.Max(1, messageId));
            string localSystemToken = KeepAx25CallsignCharacters(NormalizeBaseCallsign(bbsCallsignSetting));
            if (localSystemToken.Length == 0)
                localSystemToken = "NOCALL";

            // Math.Max keeps at least one callsign character even when the base36 number is long.
            int maximumLocalSystemTokenLength = Math.Max(1, DefaultMaximumBidLength - localNumber.Length - 1);
            if (localSystemToken.Length > maximumLocalSystemTokenLength)
                localSystemToken = localSystemToken.Substring(0, maximumLocalSystemTokenLength);

            string primaryBid = NormalizeBbsBid(localNumber + "_" + localSystemToken);
            if (!IsKnownBbsBid(primaryBid))
                return primaryBid;

            // On a collision, shorten the BID and append a base36 suffix.
            for (int suffixNumber = 1; suffixNumber < 1296; suffixNumber++)
            {
                // Suffixes run from "1" to "ZZ" (1295), so at most two base36 digits are added.
                // For example, "2S_NOCALL" collides and becomes "2S_NOCALL-1", which fits in the
                // 10 characters left for suffix "1".
                string suffix = ConvertPositiveIntegerToBase36(suffixNumber);
                int maximumTokenLength = Math.Max(1, DefaultMaximumBidLength - suffix.Length - 1);
                string truncatedToken = primaryBid.Length > maximumTokenLength ? primaryBid.Substring(0, maximumTokenLength) : primaryBid;
                string candidate = NormalizeBbsBid(truncatedToken + "-" + suffix);
                if (!IsKnownBbsBid(candidate))
                    return candidate;
            }

            // If every suffixed candidate is taken, the current UTC tick count in hexadecimal is
            // used without a further uniqueness check.
            return NormalizeBbsBid(DateTime.UtcNow.Ticks.ToString("X", CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Values below 1 are treated as 1. Digits are 0–9 then A–Z, built most significant first,
        /// so 36 gives "10" and 1295 gives "ZZ".
        /// </summary>
        private string ConvertPositiveIntegerToBase36(int value)
        {
            long remaining = Math.Max(1, value);
            StringBuilder builder = new StringBuilder();
            while (remaining > 0)
            {
                int digit = (int)(remaining % 36L);
                builder.Insert(0, "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZ"[digit]);
                remaining /= 36L;
            }

            return builder.ToString();
        }


        /// <summary>
        /// Bulletins (type B) without a BID get a generated one, and any BID not already in
        /// normalized form is rewritten. Every BID is then registered, so a BID generated earlier
        /// in the same pass cannot be handed out again to a later message.
        /// </summary>
        private bool EnsureBbsMessageIdentifiers()
        {
            bool changed = false;
            foreach (BbsMessageRecord message in bbsMessages)
            {
                string normalizedBid = NormalizeBbsBid(message.Bid);
                if (string.Equals(message.Type, "B", StringComparison.OrdinalIgnoreCase) && normalizedBid.Length == 0)
                {
                    normalizedBid = GenerateBbsBid(message.Id);
                    message.Bid = normalizedBid;
                    changed = true;
                }
                else if (!string.Equals(message.Bid ?? string.Empty, normalizedBid, StringComparison.Ordinal))
                {
                    message.Bid = normalizedBid;
                    changed = true;
                }

                RegisterKnownBbsBid(message.Bid, message.CreatedUtc);
            }

            return changed;
        }

        /// <summary>
        /// Removes Trash messages whose creation time, not the time they were moved to Trash, is
        /// older than the retention window. It returns false when retention is zero or negative, or
        /// when there are no messages. The BIDs of removed messages stay in bbsKnownBids and are
        /// still saved.
        /// </summary>
        private bool ApplyBbsRetentionPolicy()
        {
            if (bbsMessageRetentionDaysSetting <= 0 || bbsMessages.Count == 0)
                return false;

            DateTime limitUtc = DateTime.UtcNow.AddDays(-bbsMessageRetentionDaysSetting);
            return bbsMessages.RemoveAll(delegate(BbsMessageRecord message)
            {
                return message.Folder == BbsFolder.Trash && message.CreatedUtc < limitUtc;
            }) > 0;
        }

        private void RefreshBbsView()
        {
            RefreshBbsView(0);
        }

        /// <summary>
        /// Does nothing until both controls exist. Folder counts are rebuilt first, then the folder
        /// content with the preferred message id passed through, then the forward button state.
        /// </summary>
        private void RefreshBbsView(int preferredMessageId)
        {
            if (bbsFolderList == null || bbsMessageGrid == null)
                return;

            UpdateBbsFolderCounts();

            RefreshBbsFolderContent(preferredMessageId);

            UpdateBbsForwardNowButtonState();
        }

        private void UpdateBbsFolderCounts()
        {
            if (bbsFolderList == null)
                return;

            // The list is rebuilt from scratch, so the index is captured first and restored. It
            // falls back to the first entry when out of range.
            int selectedIndex = bbsFolderList.SelectedIndex;
            // The seven entries follow a fixed order. Only the first six show counts, and the last
            // entry, "Messages", has none.
            string[] items = new string[]
            {
                "Inbox (" + CountBbsMessages(BbsFolder.Inbox).ToString(CultureInfo.InvariantCulture) + ")",
                "Bulletins (" + CountBbsMessages(BbsFolder.Bulletins).ToString(CultureInfo.InvariantCulture) + ")",
                "Outbox (" + CountBbsMessages(BbsFolder.Outbox).ToString(CultureInfo.InvariantCulture) + ")",
                "Sent (" + CountBbsMessages(BbsFolder.Sent).ToString(CultureInfo.InvariantCulture) + ")",
                "Forward queue (" + CountBbsMessages(BbsFolder.ForwardQueue).ToString(CultureInfo.InvariantCulture) + ")",
                "Trash (" + CountBbsMessages(BbsFolder.Trash).ToString(CultureInfo.InvariantCulture) + ")",
                "Messages"
            };

            // The flag is raised only while the items are replaced and is cleared in finally, even
            // if the rebuild throws.
            bbsRefreshingView = true;
            try
            {
                bbsFolderList.BeginUpdate();
                bbsFolderList.Items.Clear();
                bbsFolderList.Items.AddRange(items);
                if (selectedIndex < 0 || selectedIndex >= bbsFolderList.Items.Count)
                    selectedIndex = 0;
                bbsFolderList.SelectedIndex = selectedIndex;
            }
            finally
            {
                bbsFolderList.EndUpdate();
                bbsRefreshingView = false;
            }
        }

        /// <summary>
        /// A linear scan over all messages, run once per folder on each count refresh.
        /// </summary>
        private int CountBbsMessages(BbsFolder folder)
        {
            int count = 0;
            foreach (BbsMessageRecord message in bbsMessages)
            {
                if (message.Folder == folder)
                    count++;
            }

            return count;
        }
    }
}
