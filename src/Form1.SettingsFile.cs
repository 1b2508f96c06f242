/*
 * Saves and restores the form's setup as a plain text file of key=value lines, and runs the open,
 * close and device-lost steps of the sound card TNC backend. ApplyLoadedSetting takes one key and
 * value at a time, normalizes or clamps each value and stores it in the form's fields. Node rows
 * are buffered in loadedNodeRows and copied into nodesGrid only once, by
 * ApplyLoadedNodeRowsToGridOnce. SaveApplicationSettings writes the known keys in a fixed order,
 * then the node rows, then any lines whose keys it does not recognize. It backs up the old file
 * before overwriting it. Several boolean fields guard against repeated or re-entrant work,
 * including batch saves, applying the grid once, exit shutdown and device-lost handling.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// Compares the key case-insensitively against a fixed set of names, and an unknown key has
        /// no effect. Most numeric keys go through ParseIntegerSetting with the field's current
        /// value as the fallback. For example, TxTailMs=abc leaves txTailMs unchanged, while
        /// TxTailMs=9000 stores 2000.
        /// </summary>
        private void ApplyLoadedSetting(string key, string value)
        {
            if (string.Equals(key, "LocalCallsign", StringComparison.OrdinalIgnoreCase))
            {
                string savedCallsign = NormalizeCallsign(value);
                // If the callsign is empty after NormalizeCallsign, "NOCALL" is stored instead,
                // the same default GetLocalCallsign returns.
                localCallsign = savedCallsign.Length == 0 ? "NOCALL" : savedCallsign;
            }
            else if (string.Equals(key, "ComPort", StringComparison.OrdinalIgnoreCase))
            {
                selectedComPort = NormalizeComPort(value);
            }
            else if (string.Equals(key, "BaudRate", StringComparison.OrdinalIgnoreCase))
            {
                // Any positive integer is accepted with no upper bound. Zero, a negative number or
                // unparseable text falls back to PacketBaudRateDefault rather than to the current
                // rate, unlike the other numeric keys.
                selectedBaudRate = ParseBaudRate(value, PacketBaudRateDefault);
            }
            else if (string.Equals(key, "TncMode", StringComparison.OrdinalIgnoreCase))
            {
                selectedTncMode = GetSelectableTncModeFallback(value);
            }
            else if (string.Equals(key, "PttMode", StringComparison.OrdinalIgnoreCase))
            {
                // Mode names that are not recognized collapse to "None" inside
                // NormalizePttModeName.
                pttMode = NormalizePttModeName(value);
            }
            else if (string.Equals(key, "PttSerialPort", StringComparison.OrdinalIgnoreCase))
            {
                pttSerialPort = NormalizeComPort(value);
            }
            else if (string.Equals(key, "TxDelayMs", StringComparison.OrdinalIgnoreCase))
            {
                // The upper limit for TX delay is 5000 ms. Out-of-range numbers are
                // clamped, while text that does not parse keeps the current value.
                txDelayMs = ParseIntegerSetting(value, txDelayMs, 0, 5000);
            }
            else if (string.Equals(key, "TxTailMs", StringComparison.OrdinalIgnoreCase))
            {
                // TX tail is limited to 0–2000 ms, a narrower range than the 5000 ms allowed for
                // TX delay.
                txTailMs = ParseIntegerSetting(value, txTailMs, 0, 2000);
            }
            else if (string.Equals(key, "SoundcardRxDevice", StringComparison.OrdinalIgnoreCase))
            {
                // Device names are stored as Base64 of their UTF-8 bytes, matching
                // EncodeSettingBase64 on save. Malformed Base64 decodes to an empty string, and
                // that empty name is what gets passed to the setter.
                SetSoundcardRxDeviceName(DecodeSettingBase64(value));
            }
            else if (string.Equals(key, "SoundcardTxDevice", StringComparison.OrdinalIgnoreCase))
            {
                SetSoundcardTxDeviceName(DecodeSettingBase64(value));
            }
            else if (string.Equals(key, "SoundcardTxLevelPercent", StringComparison.OrdinalIgnoreCase))
            {
                // The TX level range starts at 1, while the RX input level below may be 0.
                // Unparseable text keeps the level the setter currently reports.
                SetSoundcardTxAudioLevelPercent(ParseIntegerSetting(value, GetSoundcardTxAudioLevelPercent(), 1, 100));
            }
            else if (string.Equals(key, "SoundcardRxInputLevelPercent", StringComparison.OrdinalIgnoreCase))
            {
                SetSoundcardRxInputLevelPercent(ParseIntegerSetting(value, GetSoundcardRxInputLevelPercent(), 0, 100));
            }
            else if (string.Equals(key, "SoundcardDcdOnLevel", StringComparison.OrdinalIgnoreCase))
            {
                // Both DCD thresholds go through one setter, so each key passes the other
                // threshold's current value unchanged alongside its own parsed one.
                SetSoundcardDcdThresholds(ParseIntegerSetting(value, GetSoundcardDcdOnLevel(), 0, 100), GetSoundcardDcdOffLevel());
            }
            else if (string.Equals(key, "SoundcardDcdOffLevel", StringComparison.OrdinalIgnoreCase))
            {
                SetSoundcardDcdThresholds(GetSoundcardDcdOnLevel(), ParseIntegerSetting(value, GetSoundcardDcdOffLevel(), 0, 100));
            }
            else if (string.Equals(key, "SoundcardRxUnmuteAfterPttMs", StringComparison.OrdinalIgnoreCase))
            {
                SetSoundcardRxUnmuteAfterPttMilliseconds(ParseIntegerSetting(value, GetSoundcardRxUnmuteAfterPttMilliseconds(), 0, 2000));
            }
            else if (string.Equals(key, "CcaEnabled", StringComparison.OrdinalIgnoreCase))
            {
                ccaEnabled = ParseBooleanSetting(value, ccaEnabled);
            }
            else if (string.Equals(key, "BeaconEnabled", StringComparison.OrdinalIgnoreCase))
            {
                beaconEnabled = ParseBooleanSetting(value, beaconEnabled);
            }
            else if (string.Equals(key, "BeaconDestination", StringComparison.OrdinalIgnoreCase))
            {
                string savedBeaconDestination = NormalizeCallsign(value);
                beaconDestination = savedBeaconDestination.Length == 0 ? "BEACON" : savedBeaconDestination;
            }
            else if (string.Equals(key, "BeaconViaPath", StringComparison.OrdinalIgnoreCase))
            {
                beaconViaPath = NormalizeViaPath(value);
            }
            else if (string.Equals(key, "BeaconText", StringComparison.OrdinalIgnoreCase))
            {
                // Blank text falls back to a fixed default beacon text. Any other text is trimmed,
                // while SaveApplicationSettings writes beaconText untrimmed.
                beaconText = string.IsNullOrWhiteSpace(value) ? "WeltaTec beacon" : value.Trim();
            }
            else if (string.Equals(key, "BeaconIntervalSeconds", StringComparison.OrdinalIgnoreCase))
            {
                // The beacon interval is clamped to 10 seconds through 86400 seconds.
                beaconIntervalSeconds = ParseIntegerSetting(value, beaconIntervalSeconds, 10, 86400);
            }
            else if (string.Equals(key, "ConnectRetryMaxAttempts", StringComparison.OrdinalIgnoreCase))
            {
                ConnectRetryMaxAttempts = ParseIntegerSetting(value, ConnectRetryMaxAttempts, 1, 10);
            }
            else if (string.Equals(key, "ConnectRetryIntervalSeconds", StringComparison.OrdinalIgnoreCase))
            {
                // The file stores seconds but the field holds milliseconds. The current interval
                // is converted to seconds as the fallback, then parsed and clamped to 1–600, then
                // converted back. For example, "0" becomes 1 second before conversion.
                ConnectRetryIntervalMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(value, MillisecondsToSeconds(ConnectRetryIntervalMilliseconds), 1, 600));
            }
            else if (string.Equals(key, "DisconnectRetryMaxAttempts", StringComparison.OrdinalIgnoreCase))
            {
                DisconnectRetryMaxAttempts = ParseIntegerSetting(value, DisconnectRetryMaxAttempts, 1, 10);
            }
            else if (string.Equals(key, "DisconnectRetryIntervalSeconds", StringComparison.OrdinalIgnoreCase))
            {
                DisconnectRetryIntervalMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(value, MillisecondsToSeconds(DisconnectRetryIntervalMilliseconds), 1, 600));
            }
            else if (string.Equals(key, "InformationRetryMaxAttempts", StringComparison.OrdinalIgnoreCase))
            {
                InformationRetryMaxAttempts = ParseIntegerSetting(value, InformationRetryMaxAttempts, 1, 10);
            }
            else if (string.Equals(key, "InformationRetryIntervalSeconds", StringComparison.OrdinalIgnoreCase))
            {
                InformationRetryIntervalMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(value, MillisecondsToSeconds(InformationRetryIntervalMilliseconds), 1, 600));
            }
            else if (string.Equals(key, "LinkSupervisionIdleSeconds", StringComparison.OrdinalIgnoreCase))
            {
                // The link supervision idle and retry times, and the message-only tab lifetime
                // below, share the range 5–3600 seconds.
                LinkSupervisionIdleMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(value, MillisecondsToSeconds(LinkSupervisionIdleMilliseconds), 5, 3600));
            }
            else if (string.Equals(key, "LinkSupervisionRetrySeconds", StringComparison.OrdinalIgnoreCase))
            {
                LinkSupervisionRetryMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(value, MillisecondsToSeconds(LinkSupervisionRetryMilliseconds), 5, 3600));
            }
            else if (string.Equals(key, "MessageOnlyTabTtlSeconds", StringComparison.OrdinalIgnoreCase))
            {
                MessageOnlyTabTtlMilliseconds = SecondsToMilliseconds(ParseIntegerSetting(
                    value,
                    MillisecondsToSeconds(MessageOnlyTabTtlMilliseconds),
                    5,
                    3600));
            }
            else if (string.Equals(key, "InformationQueueMaxMessages", StringComparison.OrdinalIgnoreCase))
            {
                InformationQueueMaxMessages = ParseIntegerSetting(value, InformationQueueMaxMessages, 1, 100);
            }
            else if (string.Equals(key, "NodesSaved", StringComparison.OrdinalIgnoreCase))
            {
                // LoadNodeSetting also sets this flag to true. Whichever of the NodesSaved line or
                // the Node lines comes last in the file decides the final value.
                nodeRowsWereLoadedFromSettings = ParseBooleanSetting(value, nodeRowsWereLoadedFromSettings);
            }
            else if (string.Equals(key, "Node", StringComparison.OrdinalIgnoreCase))
            {
                // Node may appear many times, and each valid occurrence adds one buffered row.
                LoadNodeSetting(value);
            }
        }

        /// <summary>
        /// Decodes one Node value, which is Base64 of
        /// "callsign&lt;TAB&gt;info&lt;TAB&gt;lastHeard", and buffers it for the grid. The split is
        /// capped at three parts, so any further tabs stay inside lastHeard.
        /// </summary>
        private void LoadNodeSetting(string value)
        {
            string nodeText = DecodeSettingBase64(value);
            if (nodeText.Length == 0)
            {
                return;
            }

            string[] parts = nodeText.Split(new char[] { '\t' }, 3);
            if (parts.Length == 0)
            {
                return;
            }

            // An entry whose callsign is empty after NormalizeCallsign is dropped without setting
            // nodeRowsWereLoadedFromSettings.
            string callsign = NormalizeCallsign(parts[0]);
            if (callsign.Length == 0)
            {
                return;
            }

            string info = parts.Length > 1 ? parts[1].Trim() : string.Empty;
            string lastHeard = parts.Length > 2 ? parts[2].Trim() : string.Empty;

            if (info.Length == 0)
            {
                // Uses the same placeholder that AppendNodeRowsToSettings writes for a blank Info
                // cell.
                info = "Saved node";
            }

            // The row is only buffered here. It reaches nodesGrid later through
            // ApplyLoadedNodeRowsToGridOnce, which also needs the flag set on the next line.
            loadedNodeRows.Add(new string[] { callsign, info, lastHeard });
            nodeRowsWereLoadedFromSettings = true;
        }

        /// <summary>
        /// While setupBatchSaveActive is set, the save is only recorded in setupBatchSavePending
        /// and nothing is written.
        /// </summary>
        private void SaveApplicationSettings()
        {
            if (setupBatchSaveActive)
            {
                setupBatchSavePending = true;
                return;
            }

            string path = GetSettingsFilePath();

            try
            {
                // The list is built fully in memory first. The unknown lines are read from the
                // existing file before CreateSettingsBackup and File.WriteAllLines touch it, so
                // they come from the previous contents.
                List<string> lines = new List<string>();
                lines.Add("# WeltaTec settings");
                // GetLocalCallsign substitutes "NOCALL" for an empty callsign, so this line never
                // carries an empty value.
                lines.Add("LocalCallsign=" + GetLocalCallsign());
                lines.Add("ComPort=" + NormalizeComPort(selectedComPort));
                lines.Add("BaudRate=" + selectedBaudRate.ToString());
                lines.Add("TncMode=" + selectedTncMode);
                lines.Add("PttMode=" + NormalizePttModeName(pttMode));
                lines.Add("PttSerialPort=" + NormalizeComPort(pttSerialPort));
                lines.Add("TxDelayMs=" + txDelayMs.ToString());
                lines.Add("TxTailMs=" + txTailMs.ToString());
                // A device name that is null or empty is written as an empty value, which
                // DecodeSettingBase64 turns back into an empty string.
                lines.Add("SoundcardRxDevice=" + EncodeSettingBase64(GetSoundcardRxDeviceName()));
                lines.Add("SoundcardTxDevice=" + EncodeSettingBase64(GetSoundcardTxDeviceName()));
                lines.Add("SoundcardTxLevelPercent=" + GetSoundcardTxAudioLevelPercent().ToString());
                lines.Add("SoundcardRxInputLevelPercent=" + GetSoundcardRxInputLevelPercent().ToString());
                lines.Add("SoundcardDcdOnLevel=" + GetSoundcardDcdOnLevel().ToString());
                lines.Add("SoundcardDcdOffLevel=" + GetSoundcardDcdOffLevel().ToString());
                lines.Add("SoundcardRxUnmuteAfterPttMs=" + GetSoundcardRxUnmuteAfterPttMilliseconds().ToString());
                lines.Add("CcaEnabled=" + (ccaEnabled ? "true" : "false"));
                lines.Add("BeaconEnabled=" + (beaconEnabled ? "true" : "false"));
                lines.Add("BeaconDestination=" + NormalizeCallsign(beaconDestination));
                lines.Add("BeaconViaPath=" + NormalizeViaPath(beaconViaPath));
                lines.Add("BeaconText=" + beaconText);
                lines.Add("BeaconIntervalSeconds=" + beaconIntervalSeconds.ToString());
                lines.Add("ConnectRetryMaxAttempts=" + ConnectRetryMaxAttempts.ToString());
                // Each interval is stored as seconds, so ApplyLoadedSetting can convert it back to
                // milliseconds.
                lines.Add("ConnectRetryIntervalSeconds=" + MillisecondsToSeconds(ConnectRetryIntervalMilliseconds).ToString());
                lines.Add("DisconnectRetryMaxAttempts=" + DisconnectRetryMaxAttempts.ToString());
                lines.Add("DisconnectRetryIntervalSeconds=" + MillisecondsToSeconds(DisconnectRetryIntervalMilliseconds).ToString());
                lines.Add("InformationRetryMaxAttempts=" + InformationRetryMaxAttempts.ToString());
                lines.Add("InformationRetryIntervalSeconds=" + MillisecondsToSeconds(InformationRetryIntervalMilliseconds).ToString());
                lines.Add("LinkSupervisionIdleSeconds=" + MillisecondsToSeconds(LinkSupervisionIdleMilliseconds).ToString());
                lines.Add("LinkSupervisionRetrySeconds=" + MillisecondsToSeconds(LinkSupervisionRetryMilliseconds).ToString());
                lines.Add("MessageOnlyTabTtlSeconds=" + MillisecondsToSeconds(MessageOnlyTabTtlMilliseconds).ToString());
                lines.Add("InformationQueueMaxMessages=" + InformationQueueMaxMessages.ToString());
                // This is always written as true. On the next load the grid is therefore replaced
                // by the saved rows, and it ends up empty if no Node lines follow.
                lines.Add("NodesSaved=true");
                AppendNodeRowsToSettings(lines);
                AppendPreservedUnknownSettingLines(lines, path);
                // The previous file is copied to path + ".bak", replacing any earlier backup,
                // before being overwritten. If the copy throws, the catch below is reached and the
                // new file is not written.
                CreateSettingsBackup(path);
                File.WriteAllLines(path, lines);
            }
            catch
            {
                // Any failure while building, backing up or writing is reported as a timestamped
                // warning in the main terminal tab. The in-memory settings stay as they are.
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Unable to save setup file: " + path, TerminalWarningColor());
            }
        }

        /// <summary>
        /// Copies lines with unrecognized keys from the current file to the end of the new one.
        /// Nothing is appended on a first save, when no file exists yet. The blank line and "#"
        /// header added here are skipped when the file is read back, so they are not preserved
        /// again and do not pile up.
        /// </summary>
        private void AppendPreservedUnknownSettingLines(List<string> lines, string path)
        {
            if (lines == null || string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            List<string> preservedLines = LoadPreservedUnknownSettingLines(path);
            if (preservedLines.Count == 0)
            {
                return;
            }

            lines.Add(string.Empty);
            lines.Add("# Preserved unknown settings");
            foreach (string preservedLine in preservedLines)
            {
                lines.Add(preservedLine);
            }
        }

        /// <summary>
        /// Returns the raw, untrimmed lines whose key is not known. Blank lines, "#" comments and
        /// lines with no '=' or with '=' as the first character are skipped. Any read error clears
        /// the list, so no unknown lines are carried forward rather than only some.
        /// </summary>
        private List<string> LoadPreservedUnknownSettingLines(string path)
        {
            List<string> result = new List<string>();

            try
            {
                string[] lines = File.ReadAllLines(path);
                foreach (string rawLine in lines)
                {
                    string trimmedLine = rawLine.Trim();
                    if (trimmedLine.Length == 0 || trimmedLine.StartsWith("#"))
                    {
                        continue;
                    }

                    int separatorIndex = trimmedLine.IndexOf('=');
                    if (separatorIndex <= 0)
                    {
                        continue;
                    }

                    string key = trimmedLine.Substring(0, separatorIndex).Trim();
                    if (!IsKnownApplicationSettingKey(key))
                    {
                        // The original line is kept, spacing included, so a key is preserved
                        // exactly as written.
                        result.Add(rawLine);
                    }
                }
            }
            catch
            {
                result.Clear();
            }

            return result;
        }

        /// <summary>
        /// Matches keys after trimming and upper-casing, in line with the case-insensitive checks
        /// in ApplyLoadedSetting. Every key that SaveApplicationSettings writes must be listed
        /// here. Otherwise each save would write that key once as a known setting and again as a
        /// preserved line, adding a duplicate every time.
        /// </summary>
        private bool IsKnownApplicationSettingKey(string key)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                return false;
            }

            switch (key.Trim().ToUpperInvariant())
            {
                case "LOCALCALLSIGN":
                case "COMPORT":
                case "TNCMODE":
                case "PTTMODE":
                case "PTTSERIALPORT":
                case "BAUDRATE":
                case "TXTAILMS":
                case "TXDELAYMS":
                case "SOUNDCARDRXDEVICE":
                case "SOUNDCARDTXDEVICE":
                case "SOUNDCARDTXLEVELPERCENT":
                case "SOUNDCARDRXINPUTLEVELPERCENT":
                case "SOUNDCARDDCDONLEVEL":
                case "SOUNDCARDDCDOFFLEVEL":
                case "SOUNDCARDRXUNMUTEAFTERPTTMS":
                case "CCAENABLED":
                case "BEACONENABLED":
                case "BEACONDESTINATION":
                case "BEACONVIAPATH":
                case "BEACONTEXT":
                case "BEACONINTERVALSECONDS":
                case "CONNECTRETRYMAXATTEMPTS":
                case "CONNECTRETRYINTERVALSECONDS":
                case "DISCONNECTRETRYMAXATTEMPTS":
                case "DISCONNECTRETRYINTERVALSECONDS":
                case "INFORMATIONRETRYMAXATTEMPTS":
                case "INFORMATIONRETRYINTERVALSECONDS":
                case "LINKSUPERVISIONIDLESECONDS":
                case "LINKSUPERVISIONRETRYSECONDS":
                case "MESSAGEONLYTABTTLSECONDS":
                case "INFORMATIONQUEUEMAXMESSAGES":
                case "NODESSAVED":
                case "NODE":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>
        /// Does nothing when the settings file does not exist yet. Exceptions from File.Copy are
        /// not caught here and reach the caller.
        /// </summary>
        private void CreateSettingsBackup(string path)
        {
            if (string.IsNullOrWhiteSpace(path) || !File.Exists(path))
            {
                return;
            }

            File.Copy(path, path + ".bak", true);
        }

        /// <summary>
        /// Writes one Node line per grid row, skipping the grid's new-row placeholder and rows
        /// whose callsign is empty after normalization. Call and info cells are read by column
        /// name. The three fields are joined with tabs in the order LoadNodeSetting splits them,
        /// then Base64-encoded.
        /// </summary>
        private void AppendNodeRowsToSettings(List<string> lines)
        {
            if (lines == null || nodesGrid == null)
            {
                return;
            }

            foreach (DataGridViewRow row in nodesGrid.Rows)
            {
                if (row == null || row.IsNewRow)
                {
                    continue;
                }

                string call = row.Cells["Call"].Value == null ? string.Empty : row.Cells["Call"].Value.ToString();
                string info = row.Cells["Info"].Value == null ? string.Empty : row.Cells["Info"].Value.ToString();
                string lastHeard = GetNodeLastHeardUtcText(row);

                call = NormalizeCallsign(call);
                info = info == null ? string.Empty : info.Trim();

                // A blank Info cell is saved as "Saved node", the same placeholder LoadNodeSetting
                // uses.
                if (info.Length == 0)
                {
                    info = "Saved node";
                }

                if (call.Length == 0)
                {
                    continue;
                }

                lines.Add("Node=" + EncodeSettingBase64(call + "\t" + info + "\t" + lastHeard));
            }
        }

        /// <summary>
        /// Moves the buffered rows into nodesGrid at most once per form. If the grid does not exist
        /// yet it returns without setting the flag, so a later call can still apply them. The flag
        /// is set before checking nodeRowsWereLoadedFromSettings, so a first call with nothing
        /// loaded also ends all later attempts.
        /// </summary>
        private void ApplyLoadedNodeRowsToGridOnce()
        {
            if (nodeRowsAppliedToGrid || nodesGrid == null)
            {
                return;
            }

            nodeRowsAppliedToGrid = true;

            if (!nodeRowsWereLoadedFromSettings)
            {
                return;
            }

            // Existing grid rows are cleared only when the settings supplied node data.
            nodesGrid.Rows.Clear();

            foreach (string[] loadedNode in loadedNodeRows)
            {
                if (loadedNode == null || loadedNode.Length == 0)
                {
                    continue;
                }

                string call = NormalizeCallsign(loadedNode[0]);
                // Arrays built by LoadNodeSetting always have three elements. These length checks
                // supply defaults for any shorter array.
                string info = loadedNode.Length > 1 ? loadedNode[1] : "Saved node";
                string lastHeard = loadedNode.Length > 2 ? loadedNode[2] : string.Empty;
                if (call.Length == 0)
                {
                    continue;
                }

                // The values are passed as status marker, callsign, info and last-heard text, in
                // the grid's column order.
                nodesGrid.Rows.Add("●", call, info, lastHeard);
            }
        }

        /// <summary>
        /// Maps any spelling, in any case, to one of four canonical names. "Soundcard GPIO" is
        /// accepted as an alias, and blank or unrecognized text becomes "None".
        /// </summary>
        private string NormalizePttModeName(string value)
        {
            string text = string.IsNullOrWhiteSpace(value) ? "None" : value.Trim();

            if (string.Equals(text, "Serial RTS", StringComparison.OrdinalIgnoreCase))
            {
                return "Serial RTS";
            }

            if (string.Equals(text, "Serial DTR", StringComparison.OrdinalIgnoreCase))
            {
                return "Serial DTR";
            }

            if (string.Equals(text, "Soundcard GPIO - later", StringComparison.OrdinalIgnoreCase)
                || string.Equals(text, "Soundcard GPIO", StringComparison.OrdinalIgnoreCase))
            {
                return "Soundcard GPIO - later";
            }

            return "None";
        }

        /// <summary>
        /// Returns true only for the RTS and DTR serial modes, after normalization.
        /// </summary>
        private bool IsPttSerialModeName(string value)
        {
            string normalized = NormalizePttModeName(value);
            return string.Equals(normalized, "Serial RTS", StringComparison.OrdinalIgnoreCase)
                   || string.Equals(normalized, "Serial DTR", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Builds the short PTT status text from the normalized mode and port. For example, pttMode
        /// "serial dtr" with port "com5" gives "PTT Serial DTR COM5".
        /// </summary>
        private string BuildPttStatusText()
        {
            string normalized = NormalizePttModeName(pttMode);
            if (IsPttSerialModeName(normalized))
            {
                string port = NormalizeComPort(pttSerialPort);
                return port.Length == 0
                    ? "PTT " + normalized + " no port"
                    : "PTT " + normalized + " " + port;
            }

            if (string.Equals(normalized, "Soundcard GPIO - later", StringComparison.OrdinalIgnoreCase))
            {
                return "PTT Soundcard GPIO later";
            }

            return "PTT none";
        }

        /// <summary>
        /// Null or empty input gives an empty string rather than Base64 of zero bytes, which keeps
        /// round trips through DecodeSettingBase64 consistent.
        /// </summary>
        private string EncodeSettingBase64(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            byte[] bytes = Encoding.UTF8.GetBytes(value);
            return Convert.ToBase64String(bytes);
        }

        /// <summary>
        /// Trims the text before decoding. Invalid Base64 returns an empty string instead of
        /// throwing, so a corrupted value behaves like a blank one.
        /// </summary>
        private string DecodeSettingBase64(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return string.Empty;
            }

            try
            {
                byte[] bytes = Convert.FromBase64String(value.Trim());
                return Encoding.UTF8.GetString(bytes);
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// The flag makes sure the FormClosing handler is subscribed only once, so repeated calls
        /// do not cause several saves on one close.
        /// </summary>
        private void AttachSaveSettingsOnClosing()
        {
            if (saveSettingsOnClosingAttached)
            {
                return;
            }

            saveSettingsOnClosingAttached = true;
            this.FormClosing += new FormClosingEventHandler(Form1_SaveSettingsOnClosing);
        }

        private void Form1_SaveSettingsOnClosing(object sender, FormClosingEventArgs e)
        {
            SaveApplicationSettings();
        }

        /// <summary>
        /// Limits the value to the inclusive range minimum..maximum. For example, ClampInteger(7,
        /// 1, 5) returns 5 and ClampInteger(0, 1, 5) returns 1.
        /// </summary>
        private int ClampInteger(int value, int minimum, int maximum)
        {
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
        /// Sets the link timing defaults, with intervals in milliseconds such as 5000 for 5
        /// seconds. LinkSupervisionMaxAttempts is reset here but has no key in the settings file.
        /// </summary>
        private void ResetConnectionSettingsToDefaults()
        {
            ConnectRetryMaxAttempts = 3;
            ConnectRetryIntervalMilliseconds = 5000;
            DisconnectRetryMaxAttempts = 2;
            DisconnectRetryIntervalMilliseconds = 3000;
            InformationRetryMaxAttempts = 3;
            InformationRetryIntervalMilliseconds = 5000;
            InformationQueueMaxMessages = 10;
            LinkSupervisionIdleMilliseconds = 60000;
            LinkSupervisionRetryMilliseconds = 60000;
            LinkSupervisionMaxAttempts = 2;
            MessageOnlyTabTtlMilliseconds = 60000;
        }

        /// <summary>
        /// Text that int.TryParse rejects, including blank text and numbers outside the int range,
        /// returns the fallback without clamping. A parsed number is clamped inclusively. For
        /// example, "-5" with range 0–5000 gives 0.
        /// </summary>
        private int ParseIntegerSetting(string text, int fallback, int minimum, int maximum)
        {
            int value;
            if (!int.TryParse(text, out value))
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
        /// Accepts true/1/yes/on and false/0/no/off, ignoring case and surrounding spaces. Any
        /// other text, or blank text, returns the fallback.
        /// </summary>
        private bool ParseBooleanSetting(string text, bool fallback)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return fallback;
            }

            string normalized = text.Trim().ToLowerInvariant();
            if (normalized == "true" || normalized == "1" || normalized == "yes" || normalized == "on")
            {
                return true;
            }

            if (normalized == "false" || normalized == "0" || normalized == "no" || normalized == "off")
            {
                return false;
            }

            return fallback;
        }

        /// <summary>
        /// Blank input becomes "COM3". Other names are trimmed and upper-cased, so " com4" becomes
        /// "COM4".
        /// </summary>
        private string NormalizeComPort(string comPort)
        {
            if (string.IsNullOrWhiteSpace(comPort))
            {
                return "COM3";
            }

            // Device paths (/dev/ttyUSB0 under Mono) are case-sensitive and stay as written.
            string port = comPort.Trim();
            return port.StartsWith("/") ? port : port.ToUpperInvariant();
        }

        /// <summary>
        /// Only positive integers are accepted, and everything else returns the fallback.
        /// </summary>
        private int ParseBaudRate(string baudRateText, int fallback)
        {
            int value;
            if (int.TryParse(baudRateText, out value) && value > 0)
            {
                return value;
            }

            return fallback;
        }

        /// <summary>
        /// Returns the normalized callsign, or "NOCALL" when normalization leaves it empty.
        /// </summary>
        private string GetLocalCallsign()
        {
            string call = NormalizeCallsign(localCallsign);
            if (call.Length > 0)
            {
                return call;
            }

            return "NOCALL";
        }

        /// <summary>
        /// Also serves as the point where saved node rows are first placed into the grid. Labels
        /// that have not been created yet are skipped.
        /// </summary>
        private void UpdateSettingsStatusLabels()
        {
            ApplyLoadedNodeRowsToGridOnce();

            if (statusBaudLabel != null)
            {
                statusBaudLabel.Text = selectedBaudRate.ToString() + " bps";
            }

            if (statusTncLabel != null)
            {
                statusTncLabel.Text = selectedTncMode;
            }

            UpdateTncStatusLabels();
        }

        /// <summary>
        /// In sound card mode the connected argument is ignored, and the text comes from the sound
        /// card state instead.
        /// </summary>
        private string BuildComStatusText(bool connected)
        {
            if (IsSoundcardTncInterfaceSelected())
            {
                return "●  " + BuildSoundcardModeStatusText();
            }

            return "●  " + selectedComPort + (connected ? "  TNC connected" : "  TNC disconnected");
        }

        /// <summary>
        /// Runs at most once, because the flag is never cleared. Each step has its own catch, so
        /// one failure does not skip the rest. The backend is closed without a terminal message,
        /// and settings are saved last, after all interfaces have stopped.
        /// </summary>
        private void ShutdownAllTncInterfacesForApplicationExit()
        {
            if (applicationExitShutdownInProgress)
            {
                return;
            }

            applicationExitShutdownInProgress = true;

            try { StopSoundcardSetupTestTone(); } catch { }
            try { ClearAllTransmitQueuesForInterfaceStop(); } catch { }
            try { DeactivateSoundcardSerialPtt(); } catch { }
            try { CloseSoundcardTncBackend(false); } catch { }
            try { CloseTncSerialPort(false); } catch { }
            try { SaveApplicationSettings(); } catch { }
        }

        /// <summary>
        /// Can be called from any thread. Off the UI thread it queues HandleSoundcardDeviceLost
        /// with BeginInvoke and returns at once. If the form cannot accept the call, the exception
        /// is swallowed and the loss is not handled.
        /// </summary>
        private void HandleSoundcardDeviceLostFromAnyThread(string reason)
        {
            if (this.IsDisposed)
            {
                return;
            }

            if (this.InvokeRequired)
            {
                try
                {
                    this.BeginInvoke(new Action(delegate
                    {
                        HandleSoundcardDeviceLost(reason);
                    }));
                }
                catch
                {
                }

                return;
            }

            HandleSoundcardDeviceLost(reason);
        }

        /// <summary>
        /// The flag blocks re-entrant calls and is cleared in finally, even if a step throws.
        /// Cleanup steps have their own catches, and the fields below are then reset directly.
        /// </summary>
        private void HandleSoundcardDeviceLost(string reason)
        {
            if (soundcardDeviceLostHandlingInProgress)
            {
                return;
            }

            soundcardDeviceLostHandlingInProgress = true;

            try
            {
                bool wasOpen = soundcardBackendOpen;

                try { StopSoundcardSetupTestTone(); } catch { }
                try { DeactivateSoundcardSerialPtt(); } catch { }
                try { ClearAllTransmitQueuesForInterfaceStop(); } catch { }
                try { StopSoundcardInputLevelMonitor(true); } catch { }
                try { FinishSoundcardRawCaptureIfNeeded("device lost"); } catch { }

                soundcardBackendOpen = false;
                soundcardDcdActive = false;
                soundcardTxActive = false;
                // Uses the same -1 input level that opening and closing the backend assign.
                soundcardInputLevel = -1;
                soundcardDemodGateOpen = false;
                // DateTime.MinValue clears any pending RX mute deadline.
                soundcardRxMutedUntilUtc = DateTime.MinValue;
                StopSoundcardTxRuntimeStatusHold();

                // The "device lost" wording matters, because BuildSoundcardModeStatusText checks
                // for it first. The status stays "device lost" until an open or close replaces
                // soundcardLastStatus.
                soundcardLastStatus = string.IsNullOrWhiteSpace(reason)
                    ? "Sound Card device lost"
                    : "Sound Card device lost: " + reason;
                lastTncAction = "Sound Card device lost";
                UpdateStatusForSelectedTab();
                UpdateSoundcardTncStatusLabels(false);
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();

                // A terminal warning is written only if the backend was open, so loss reports
                // while it is closed only refresh the status.
                if (wasOpen)
                {
                    AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + soundcardLastStatus, TerminalWarningColor());
                }
            }
            finally
            {
                soundcardDeviceLostHandlingInProgress = false;
            }
        }
        /// <summary>
        /// If the backend is already open, it only reports and logs, leaving the runtime state
        /// untouched. Otherwise it marks the backend open, stops the test tone, PTT and transmit
        /// queues, and resets every receive stage and capture. The input level monitor is started
        /// only after that reset.
        /// </summary>
        private void OpenSoundcardTncBackend()
        {
            EnsureSoundcardTncBackendState();

            if (soundcardBackendOpen)
            {
                lastTncAction = "Sound Card already open";
                UpdateSoundcardTncStatusLabels(true);
                UpdateTncStatusLabels();
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Sound Card backend already open", TerminalBlueColor());
                DiagnosticLog("SOUNDCARD", "Backend open requested while already open");
                return;
            }

            soundcardBackendOpen = true;
            soundcardLastStatus = "Sound Card backend open, starting RX level monitor";
            soundcardDcdActive = false;
            soundcardTxActive = false;
            StopSoundcardSetupTestTone();
            DeactivateSoundcardSerialPtt();
            ClearAllTransmitQueuesForInterfaceStop();
            soundcardInputLevel = -1;
            ResetSoundcardCurrentRxAverageLevel();
            soundcardDemodGateOpen = false;
            soundcardRxPipeline.Reset();
            soundcardAfskPllDemodulator.Reset();
            soundcardAfskSymbolClock.Reset();
            soundcardAfskNrziDecoder.Reset();
            soundcardAx25BitstreamDecoder.Reset();
            // Any capture in progress is finished before soundcardRawCapture is reset, so its data
            // is handled first.
            FinishSoundcardRawCaptureIfNeeded("runtime reset");
            soundcardRawCapture.Reset();
            ResetSoundcardAudioPhaseFallbackState();
            ResetSoundcardActivityTimes();
            ResetSoundcardLastBurstSummary();
            soundcardRawCapture.Reset();
            lastSoundcardDcdChangeUtc = DateTime.MinValue;
            lastTncAction = "Sound Card open";
            StartSoundcardInputLevelMonitor();
            UpdateStatusForSelectedTab();
            UpdateSoundcardTncStatusLabels(true);
            UpdateTncStatusLabels();
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Sound Card backend opened: " + BuildSoundcardTncPortStatusText(), TerminalBlueColor());
            DiagnosticLog("SOUNDCARD", "Backend opened; " + BuildSoundcardTncPortStatusText() + "; " + BuildSoundcardTncDiagnosticStatusText());
        }
        /// <summary>
        /// Stops the input level monitor and finishes any capture before clearing the state flags.
        /// The terminal message appears only when requested and the backend was open, while the
        /// diagnostic log entry is always written.
        /// </summary>
        private void CloseSoundcardTncBackend(bool showTerminalMessage)
        {
            bool wasOpen = soundcardBackendOpen;

            StopSoundcardInputLevelMonitor(false);
            FinishSoundcardRawCaptureIfNeeded("backend closed");
            soundcardBackendOpen = false;
            soundcardDcdActive = false;
            soundcardTxActive = false;
            StopSoundcardSetupTestTone();
            DeactivateSoundcardSerialPtt();
            ClearAllTransmitQueuesForInterfaceStop();
            soundcardInputLevel = -1;
            ResetSoundcardCurrentRxAverageLevel();
            soundcardRxPipeline.Reset();
            ResetSoundcardAudioPhaseFallbackState();
            soundcardLastStatus = "Sound Card backend closed";
            lastTncAction = "Sound Card closed";
            soundcardRxMutedUntilUtc = DateTime.MinValue;
            StopSoundcardTxRuntimeStatusHold();
            UpdateStatusForSelectedTab();
            UpdateSoundcardTncStatusLabels(false);
            UpdateTncStatusLabels();

            if (showTerminalMessage && wasOpen)
            {
                AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Sound Card backend closed", TerminalWarningColor());
            }

            DiagnosticLog("SOUNDCARD", "Backend closed; was_open=" + (wasOpen ? "yes" : "no") + "; show_message=" + (showTerminalMessage ? "yes" : "no"));
        }

        private bool IsSoundcardTncBackendOpen()
        {
            return soundcardBackendOpen;
        }

        /// <summary>
        /// Text and colour are both derived from the current sound card state fields.
        /// </summary>
        private void UpdateSoundcardTncStatusLabels(bool backendOpen)
        {
            if (statusComLabel == null)
            {
                return;
            }

            statusComLabel.Text = "●  " + BuildSoundcardModeStatusText();
            statusComLabel.ForeColor = GetSoundcardModeStatusColor();
        }

        /// <summary>
        /// Checks conditions in a fixed priority: device lost, then stopped, then transmitting,
        /// then receiving, then ready. For example, a closed backend whose last status mentions
        /// "device lost" still reports "Sound Card device lost".
        /// </summary>
        private string BuildSoundcardModeStatusText()
        {
            EnsureSoundcardTncBackendState();

            if (!string.IsNullOrWhiteSpace(soundcardLastStatus)
                && soundcardLastStatus.IndexOf("device lost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return "Sound Card device lost";
            }

            if (!soundcardBackendOpen)
            {
                return "Sound Card stopped";
            }

            if (soundcardTxActive)
            {
                return "Sound Card transmitting";
            }

            if (soundcardDcdActive || soundcardDemodGateOpen)
            {
                return "Sound Card receiving";
            }

            return "Sound Card ready";
        }

        /// <summary>
        /// Chooses the colour by searching the status text for keywords. "device lost" gives dark
        /// red, "transmitting" or "stopped" gives dark orange, and receiving or ready gives green.
        /// </summary>
        private Color GetSoundcardModeStatusColor()
        {
            string status = BuildSoundcardModeStatusText();

            if (status.IndexOf("device lost", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Color.DarkRed;
            }

            if (status.IndexOf("transmitting", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Color.DarkOrange;
            }

            if (status.IndexOf("stopped", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return Color.DarkOrange;
            }

            return Color.Green;
        }

        /// <summary>
        /// Blank device names show as "Default RX" and "Default TX". When both names match,
        /// ignoring case, only one is shown, for example "Default RX / Default TX / TX level 50% /
        /// " followed by the PTT text.
        /// </summary>
        private string BuildSoundcardTncPortStatusText()
        {
            string rxName = string.IsNullOrWhiteSpace(soundcardRxDeviceName) ? "Default RX" : soundcardRxDeviceName;
            string txName = string.IsNullOrWhiteSpace(soundcardTxDeviceName) ? "Default TX" : soundcardTxDeviceName;

            if (string.Equals(rxName, txName, StringComparison.OrdinalIgnoreCase))
            {
                return rxName + " / TX level " + GetSoundcardTxAudioLevelPercent().ToString() + "% / " + BuildSoundcardPttRuntimeText();
            }

            return rxName + " / " + txName + " / TX level " + GetSoundcardTxAudioLevelPercent().ToString() + "% / " + BuildSoundcardPttRuntimeText();
        }
        /// <summary>
        /// Negative stored values are reported as 0 ms.
        /// </summary>
        private int GetSoundcardTxDelayMilliseconds()
        {
            return Math.Max(0, txDelayMs);
        }

        private int GetSoundcardTxTailMilliseconds()
        {
            return Math.Max(0, txTailMs);
        }
    }
}
