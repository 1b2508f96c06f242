/*
 * Keeps the packet and APRS beacon settings and runs a serial GPS receiver whose NMEA sentences
 * feed the form's GPS state. Interval combo boxes are filled from lists of allowed minutes, read
 * back by parsing the item text, and snapped to the nearest allowed value before being stored in
 * form fields; a dialog commit saves settings only when something changed. GPS and APRS settings
 * are kept as key=value lines in a file beside the executable: they are loaded at startup, which
 * also registers a save on application exit, and written back by replacing only their own keys.
 * The receiver opens a SerialPort under gpsSerialLock, and the DataReceived handler reads raw text
 * on the port's thread. That text is cut into lines in a shared buffer, and each line is posted to
 * the UI thread, where checksum-checked GGA, RMC, GSA and GSV sentences update state and labels.
 * MaybeTransmitGpsAprsPositionBeacons checks both APRS timers on each call and sends when one is
 * due.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO.Ports;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1
    {
        /// <summary>
        /// Forwards to the four-button overload with no status buttons.
        /// </summary>
        private void UpdateAprsBeaconDialogSendButtonStates(Button aprsIsSendButton, Button aprsRfSendButton)
        {
            UpdateAprsBeaconDialogSendButtonStates(aprsIsSendButton, aprsRfSendButton, null, null);
        }

        /// <summary>
        /// The position and status buttons of one channel read the same last-sent timestamp, so a
        /// send through either holds both back; only the APRS-IS pair reflects a send in progress,
        /// while the RF pair always passes false.
        /// </summary>
        private void UpdateAprsBeaconDialogSendButtonStates(Button aprsIsSendButton, Button aprsRfSendButton, Button aprsIsStatusSendButton, Button aprsRfStatusSendButton)
        {
            ApplyAprsBeaconSendButtonState(aprsIsSendButton, AprsIsSendButtonReadyText, lastAprsIsBeaconSentUtc, aprsIsSendInProgress);
            ApplyAprsBeaconSendButtonState(aprsRfSendButton, AprsRfSendButtonReadyText, lastAprsRfBeaconSentUtc, false);
            ApplyAprsBeaconSendButtonState(aprsIsStatusSendButton, AprsStatusSendButtonReadyText, lastAprsIsBeaconSentUtc, aprsIsSendInProgress);
            ApplyAprsBeaconSendButtonState(aprsRfStatusSendButton, AprsStatusSendButtonReadyText, lastAprsRfBeaconSentUtc, false);
        }

        /// <summary>
        /// Commits the packet beacon dialog. The interval is parsed from the combo text and snapped
        /// to the allowed list. Destination, via and text are written through reflection to the
        /// first candidate member that exists. Settings are saved and status refreshed only if
        /// something changed.
        /// </summary>
        private void ApplyPacketBeaconSetupSelection(ComboBox intervalComboBox, TextBox destinationTextBox, TextBox viaTextBox, TextBox textTextBox)
        {
            int requestedMinutes = NormalizePacketBeaconIntervalMinutes(GetAprsBeaconIntervalFromComboBox(intervalComboBox));
            bool enabled = requestedMinutes > 0;
            // 60 is the factor used to turn minutes into seconds here.
            // When disabled, the previous interval is kept so it can be restored later.
            int seconds = enabled ? requestedMinutes * 60 : beaconIntervalSeconds;
            if (seconds <= 0)
                seconds = NormalizePacketBeaconIntervalMinutes(beaconIntervalSeconds / 60) * 60;
            // A disabled beacon with no usable previous interval ends up with 300 seconds, so the
            // stored interval is always positive.
            if (seconds <= 0)
                seconds = 300;

            // The comparison is taken before the fields are overwritten; changes to the string
            // settings are OR'd in below.
            bool changed = beaconEnabled != enabled || beaconIntervalSeconds != seconds;
            beaconEnabled = enabled;
            beaconIntervalSeconds = seconds;
            // Any commit restarts the countdown from now, whether or not it changed anything;
            // DateTime.MinValue marks that no packet beacon is scheduled.
            nextBeaconUtc = beaconEnabled ? DateTime.UtcNow.AddSeconds(beaconIntervalSeconds) : DateTime.MinValue;

            // Each array lists alternative member names in priority order. A null text box writes
            // an empty string. If none of the names exists, the setter returns false and the value
            // is dropped without error.
            changed |= SetPacketBeaconStringSetting(new[] { "beaconDestination", "packetBeaconDestination", "beaconTo", "packetBeaconTo" }, destinationTextBox == null ? string.Empty : destinationTextBox.Text);
            changed |= SetPacketBeaconStringSetting(new[] { "beaconVia", "beaconViaPath", "packetBeaconVia", "packetBeaconViaPath", "beaconPath", "packetBeaconPath" }, viaTextBox == null ? string.Empty : viaTextBox.Text);
            changed |= SetPacketBeaconStringSetting(new[] { "beaconText", "beaconMessage", "packetBeaconText", "packetBeaconMessage", "packetBeaconInfo", "beaconInfo" }, textTextBox == null ? string.Empty : textTextBox.Text);

            // The enable flag, interval and next time are already assigned at this point; only the
            // save and status update are skipped.
            if (!changed)
                return;

            SaveApplicationSettings();
            lastTncAction = "Packet beacon setup saved";
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// True when any candidate name resolves to a string field, or to a readable and writable
        /// string property, on the form's runtime type.
        /// </summary>
        private bool HasPacketBeaconStringSetting(string[] names)
        {
            return FindPacketBeaconStringField(names) != null || FindPacketBeaconStringProperty(names) != null;
        }

        /// <summary>
        /// Fields are checked before properties. The fallback is returned when neither is found or
        /// the stored value is null.
        /// </summary>
        private string GetPacketBeaconStringSetting(string[] names, string fallback)
        {
            FieldInfo field = FindPacketBeaconStringField(names);
            if (field != null)
            {
                object value = field.GetValue(this);
                return value == null ? fallback : value.ToString();
            }

            PropertyInfo property = FindPacketBeaconStringProperty(names);
            if (property != null)
            {
                object value = property.GetValue(this, null);
                return value == null ? fallback : value.ToString();
            }

            return fallback;
        }

        /// <summary>
        /// Returns true only when the stored text really changed, using an ordinal comparison that
        /// treats a null stored value as empty. A null new value is stored as an empty string.
        /// </summary>
        private bool SetPacketBeaconStringSetting(string[] names, string value)
        {
            FieldInfo field = FindPacketBeaconStringField(names);
            if (field != null)
            {
                string oldValue = field.GetValue(this) == null ? string.Empty : field.GetValue(this).ToString();
                if (string.Equals(oldValue, value, StringComparison.Ordinal))
                    return false;
                field.SetValue(this, value == null ? string.Empty : value);
                return true;
            }

            PropertyInfo property = FindPacketBeaconStringProperty(names);
            if (property != null)
            {
                string oldValue = property.GetValue(this, null) == null ? string.Empty : property.GetValue(this, null).ToString();
                if (string.Equals(oldValue, value, StringComparison.Ordinal))
                    return false;
                property.SetValue(this, value == null ? string.Empty : value, null);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Searches GetType(), so instance fields of the runtime type are found whether public or
        /// not. A name whose field is not a string is skipped, and the next name is tried.
        /// </summary>
        private FieldInfo FindPacketBeaconStringField(string[] names)
        {
            if (names == null)
                return null;
            foreach (string name in names)
            {
                FieldInfo field = GetType().GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (field != null && field.FieldType == typeof(string))
                    return field;
            }
            return null;
        }

        /// <summary>
        /// The property must be both readable and writable, so that Get and Set on the same name
        /// work together.
        /// </summary>
        private PropertyInfo FindPacketBeaconStringProperty(string[] names)
        {
            if (names == null)
                return null;
            foreach (string name in names)
            {
                PropertyInfo property = GetType().GetProperty(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (property != null && property.PropertyType == typeof(string) && property.CanRead && property.CanWrite)
                    return property;
            }
            return null;
        }

        /// <summary>
        /// "Disabled" is always item 0, which is the fallback selection. The current interval is
        /// rounded to whole minutes before snapping: 290 seconds gives 4.83, which rounds to 5,
        /// then the nearest allowed value is chosen.
        /// </summary>
        private void FillPacketBeaconIntervalComboBox(ComboBox comboBox)
        {
            if (comboBox == null)
                return;
            comboBox.Items.Clear();
            comboBox.Items.Add("Disabled");
            foreach (int minutes in AllowedPacketBeaconIntervalMinutes)
                comboBox.Items.Add(FormatAprsBeaconIntervalText(minutes));

            int currentMinutes = beaconEnabled ? NormalizePacketBeaconIntervalMinutes((int)Math.Round(beaconIntervalSeconds / 60.0)) : 0;
            // Selection works by matching text, so it depends on FormatAprsBeaconIntervalText
            // producing the same string as the added items; if nothing matches, index 0 is
            // selected.
            comboBox.SelectedItem = currentMinutes <= 0 ? "Disabled" : FormatAprsBeaconIntervalText(currentMinutes);
            if (comboBox.SelectedItem == null)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Returns the allowed value at the smallest absolute distance. Ties keep the earlier
        /// candidate because the test is strictly less-than; with candidates 10 and 20, an input of
        /// 15 gives 10. Input of zero or less returns 0, meaning disabled. The allowed list must
        /// have at least one entry.
        /// </summary>
        private int NormalizePacketBeaconIntervalMinutes(int value)
        {
            if (value <= 0)
                return 0;
            int best = AllowedPacketBeaconIntervalMinutes[0];
            int bestDistance = Math.Abs(value - best);
            foreach (int candidate in AllowedPacketBeaconIntervalMinutes)
            {
                int distance = Math.Abs(value - candidate);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Same layout as the packet combo, but built from the APRS allowed list and selecting the
        /// minutes the caller passes in after snapping them.
        /// </summary>
        private void FillAprsBeaconIntervalComboBox(ComboBox comboBox, int selectedMinutes)
        {
            if (comboBox == null)
                return;
            comboBox.Items.Clear();
            comboBox.Items.Add("Disabled");
            foreach (int minutes in AllowedAprsBeaconIntervalMinutes)
                comboBox.Items.Add(FormatAprsBeaconIntervalText(minutes));
            int normalized = NormalizeAprsBeaconIntervalMinutes(selectedMinutes);
            comboBox.SelectedItem = normalized <= 0 ? "Disabled" : FormatAprsBeaconIntervalText(normalized);
            if (comboBox.SelectedItem == null)
                comboBox.SelectedIndex = 0;
        }

        /// <summary>
        /// Reads the leading number from an item such as "30 min" or "2 h". An hour suffix, in
        /// English or Hungarian, multiplies it by 60. Anything else,
        /// including zero, returns 0, which means disabled.
        /// </summary>
        private int GetAprsBeaconIntervalFromComboBox(ComboBox comboBox)
        {
            if (comboBox == null || comboBox.SelectedItem == null)
                return 0;
            string value = comboBox.SelectedItem.ToString().Trim();
            if (value.Equals("Disabled", StringComparison.OrdinalIgnoreCase))
                return 0;
            // Only the start of the text is anchored. "30 min" captures 30 with an empty unit and
            // returns 30. "5 h" captures a unit and returns 5 * 60 = 300. "hours" matches through
            // its leading "h" alternative, which is still a non-empty unit.
            Match match = Regex.Match(value, @"^(\d+)\s*(h|hour|hours|óra|órás)?", RegexOptions.IgnoreCase);
            int parsed;
            if (match.Success && int.TryParse(match.Groups[1].Value, out parsed) && parsed > 0)
                return string.IsNullOrWhiteSpace(match.Groups[2].Value) ? parsed : parsed * 60;
            return 0;
        }

        /// <summary>
        /// Mirrors NormalizePacketBeaconIntervalMinutes, but over the APRS allowed list, with the
        /// same tie and disabled rules.
        /// </summary>
        private int NormalizeAprsBeaconIntervalMinutes(int value)
        {
            if (value <= 0)
                return 0;
            int best = AllowedAprsBeaconIntervalMinutes[0];
            int bestDistance = Math.Abs(value - best);
            foreach (int candidate in AllowedAprsBeaconIntervalMinutes)
            {
                int distance = Math.Abs(value - candidate);
                if (distance < bestDistance)
                {
                    best = candidate;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// This is the inverse of the combo parser. Whole hours of at least 300 minutes are shown
        /// in hours: 300 gives "5 h" and 360 gives "6 h", while 120 gives "120 min". Invariant
        /// digits keep the parser's \d able to read the text back.
        /// </summary>
        private string FormatAprsBeaconIntervalText(int minutes)
        {
            if (minutes >= 300 && minutes % 60 == 0)
                return (minutes / 60).ToString(CultureInfo.InvariantCulture) + " h";
            return minutes.ToString(CultureInfo.InvariantCulture) + " min";
        }

        /// <summary>
        /// Gate for a repeated APRS send. Returns true once the repeat wait has run out. Otherwise
        /// it logs a warning line in the main terminal with the remaining wait rounded up to whole
        /// minutes, at least 1, then refreshes the buttons and status and returns false. For
        /// example, 61 seconds left gives ceil(1.02) = 2 min, and 30 seconds gives 1 min.
        /// </summary>
        private bool CanSendAprsBeaconAgain(DateTime lastSentUtc, string beaconName)
        {
            int remainingSeconds = GetAprsBeaconRepeatWaitRemainingSeconds(lastSentUtc);
            if (remainingSeconds <= 0)
                return true;

            int remainingMinutes = Math.Max(1, (int)Math.Ceiling(remainingSeconds / 60.0));
            lastTncAction = beaconName + " skipped: wait " + remainingMinutes.ToString(CultureInfo.InvariantCulture) + " min";
            // The timestamp prefix is UTC time, formatted HH:mm:ss.
            AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + lastTncAction, TerminalWarningColor());
            UpdateGpsAprsBeaconSendButtonStates();
            UpdateRuntimeStatusLabels();
            return false;
        }

        /// <summary>
        /// Commits the GPS/APRS dialog. A null text box or combo keeps the current value for that
        /// setting. Templates and the symbol pass through the same normalizers used when loading,
        /// and the intervals are snapped to the APRS allowed list.
        /// </summary>
        private void ApplyGpsAprsBeaconSetupSelection(TextBox symbolTextBox, TextBox manualLatitudeTextBox, TextBox manualLongitudeTextBox, TextBox aprsIsTemplateTextBox, TextBox aprsRfTemplateTextBox, ComboBox aprsIsBeaconComboBox, ComboBox aprsRfBeaconComboBox)
        {
            string symbol = NormalizeAprsSymbolCode(symbolTextBox == null ? selectedAprsSymbolCode : symbolTextBox.Text);
            string isTemplate = NormalizeAprsMessageTemplate(aprsIsTemplateTextBox == null ? aprsIsMessageTemplate : aprsIsTemplateTextBox.Text);
            string rfTemplate = NormalizeAprsMessageTemplate(aprsRfTemplateTextBox == null ? aprsRfMessageTemplate : aprsRfTemplateTextBox.Text);
            // Keep the original manual position when GPS is already fresh.
            // Otherwise OK replaces preview/manual values with placeholders like N/A.
            string manualLatitude = gpsHasFix || manualLatitudeTextBox == null ? aprsManualLatitudeText : manualLatitudeTextBox.Text.Trim();
            string manualLongitude = gpsHasFix || manualLongitudeTextBox == null ? aprsManualLongitudeText : manualLongitudeTextBox.Text.Trim();
            int isMinutes = NormalizeAprsBeaconIntervalMinutes(GetAprsBeaconIntervalFromComboBox(aprsIsBeaconComboBox));
            int rfMinutes = NormalizeAprsBeaconIntervalMinutes(GetAprsBeaconIntervalFromComboBox(aprsRfBeaconComboBox));

            // One check covers all seven values, so a change to any of them triggers a save.
            bool changed = !string.Equals(selectedAprsSymbolCode, symbol, StringComparison.Ordinal)
                || !string.Equals(aprsIsMessageTemplate, isTemplate, StringComparison.Ordinal)
                || !string.Equals(aprsRfMessageTemplate, rfTemplate, StringComparison.Ordinal)
                || !string.Equals(aprsManualLatitudeText, manualLatitude, StringComparison.Ordinal)
                || !string.Equals(aprsManualLongitudeText, manualLongitude, StringComparison.Ordinal)
                || aprsIsBeaconIntervalMinutes != isMinutes
                || aprsRfBeaconIntervalMinutes != rfMinutes;

            selectedAprsSymbolCode = symbol;
            aprsIsMessageTemplate = isTemplate;
            aprsRfMessageTemplate = rfTemplate;
            aprsManualLatitudeText = manualLatitude;
            aprsManualLongitudeText = manualLongitude;
            aprsIsBeaconIntervalMinutes = isMinutes;
            aprsRfBeaconIntervalMinutes = rfMinutes;
            // Runs before the change check, so both APRS timers restart from now on every commit,
            // even when nothing is saved.
            ResetGpsAprsBeaconSchedule();

            if (!changed)
                return;

            SaveGpsSettings();
            lastTncAction = "APRS beacon setup saved";
            UpdateRuntimeStatusLabels();
        }

        /// <summary>
        /// An interval of zero parks the next time at DateTime.MinValue, which
        /// MaybeTransmitGpsAprsPositionBeacons treats as not yet armed.
        /// </summary>
        private void ResetGpsAprsBeaconSchedule()
        {
            DateTime now = DateTime.UtcNow;
            nextAprsIsBeaconUtc = aprsIsBeaconIntervalMinutes > 0 ? now.AddMinutes(aprsIsBeaconIntervalMinutes) : DateTime.MinValue;
            nextAprsRfBeaconUtc = aprsRfBeaconIntervalMinutes > 0 ? now.AddMinutes(aprsRfBeaconIntervalMinutes) : DateTime.MinValue;
        }

        /// <summary>
        /// Each call handles the two channels independently. A DateTime.MinValue next time only
        /// arms the timer, so the first beacon after enabling comes one full interval later. When a
        /// beacon is due, the next time is pushed a full interval from now before sending. As a
        /// result, missed checks never cause catch-up bursts, and a skip for lack of position still
        /// waits a full interval.
        /// </summary>
        private void MaybeTransmitGpsAprsPositionBeacons()
        {
            DateTime nowUtc = DateTime.UtcNow;

            if (aprsIsBeaconIntervalMinutes > 0)
            {
                if (nextAprsIsBeaconUtc == DateTime.MinValue)
                {
                    nextAprsIsBeaconUtc = nowUtc.AddMinutes(aprsIsBeaconIntervalMinutes);
                }
                else if (nowUtc >= nextAprsIsBeaconUtc)
                {
                    nextAprsIsBeaconUtc = nowUtc.AddMinutes(aprsIsBeaconIntervalMinutes);
                    if (HasAprsBeaconPosition())
                        SendGpsPositionToAprsIs(true);
                    else
                    {
                        lastTncAction = "APRS-IS beacon skipped: no GPS fix or manual position";
                        UpdateRuntimeStatusLabels();
                    }
                }
            }

            if (aprsRfBeaconIntervalMinutes > 0)
            {
                if (nextAprsRfBeaconUtc == DateTime.MinValue)
                {
                    nextAprsRfBeaconUtc = nowUtc.AddMinutes(aprsRfBeaconIntervalMinutes);
                }
                else if (nowUtc >= nextAprsRfBeaconUtc)
                {
                    nextAprsRfBeaconUtc = nowUtc.AddMinutes(aprsRfBeaconIntervalMinutes);
                    if (HasAprsBeaconPosition())
                        SendGpsPositionToAprsRf(true);
                    else
                    {
                        lastTncAction = "APRS RF beacon skipped: no GPS fix or manual position";
                        UpdateRuntimeStatusLabels();
                    }
                }
            }
        }

        /// <summary>
        /// "Disabled" always comes first, followed by the system's port names sorted without regard
        /// to case, with blank and repeated entries left out. If enumeration throws, the list may
        /// hold only "Disabled".
        /// </summary>
        private List<string> GetAvailableGpsPortNames()
        {
            List<string> names = new List<string>();
            names.Add("Disabled");
            try
            {
                string[] ports = SerialPort.GetPortNames();
                Array.Sort(ports, StringComparer.OrdinalIgnoreCase);
                foreach (string port in ports)
                {
                    if (!string.IsNullOrWhiteSpace(port) && !names.Contains(port))
                        names.Add(port);
                }
            }
            catch
            {
                // Ignore port enumeration errors in the configuration dialog.
            }

            return names;
        }

        /// <summary>
        /// The flag keeps the exit handler from being added more than once, even if LoadGpsSettings
        /// runs again. The handler saves whatever the fields hold when the application exits.
        /// </summary>
        private void EnsureGpsSettingsSavedOnApplicationExit()
        {
            if (gpsSettingsExitSaveRegistered)
                return;

            gpsSettingsExitSaveRegistered = true;
            Application.ApplicationExit += delegate(object sender, EventArgs e)
            {
                SaveGpsSettings();
            };
        }

        /// <summary>
        /// Reads key=value lines with keys matched case-insensitively; unknown keys are ignored. A
        /// later line with the same key overwrites an earlier one. A missing file leaves the
        /// current field values untouched. Any exception resets every GPS/APRS field to built-in
        /// defaults, including values already read from earlier lines.
        /// </summary>
        private void LoadGpsSettings()
        {
            EnsureGpsSettingsSavedOnApplicationExit();
            try
            {
                string path = GetGpsSettingsFilePath();
                if (!System.IO.File.Exists(path))
                    return;

                string[] lines = System.IO.File.ReadAllLines(path);
                foreach (string line in lines)
                {
                    int index = line.IndexOf('=');
                    // An index of -1 (no '=') or 0 (empty key) skips the line.
                    if (index <= 0)
                        continue;

                    string key = line.Substring(0, index).Trim();
                    string value = line.Substring(index + 1).Trim();
                    if (string.Equals(key, GpsSettingsPortKey, StringComparison.OrdinalIgnoreCase))
                        selectedGpsPort = NormalizeGpsPortSelection(value);
                    else if (string.Equals(key, GpsSettingsBaudKey, StringComparison.OrdinalIgnoreCase))
                    {
                        int parsed;
                        // Only positive baud rates are accepted; otherwise the current rate stays.
                        if (int.TryParse(value, out parsed) && parsed > 0)
                            selectedGpsBaudRate = parsed;
                    }
                    else if (string.Equals(key, AprsIsServerSettingsKey, StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrWhiteSpace(value))
                            aprsIsServer = value.Trim();
                    }
                    else if (string.Equals(key, AprsIsPortSettingsKey, StringComparison.OrdinalIgnoreCase))
                    {
                        int parsed;
                        // The APRS-IS port must be in 1..65535; other values leave the current
                        // port.
                        if (int.TryParse(value, out parsed) && parsed > 0 && parsed <= 65535)
                            aprsIsPort = parsed;
                    }
                    else if (string.Equals(key, AprsIsMessageTemplateSettingsKey, StringComparison.OrdinalIgnoreCase))
                        aprsIsMessageTemplate = NormalizeAprsMessageTemplate(value);
                    else if (string.Equals(key, AprsRfMessageTemplateSettingsKey, StringComparison.OrdinalIgnoreCase))
                        aprsRfMessageTemplate = NormalizeAprsMessageTemplate(value);
                    else if (string.Equals(key, AprsRfPathSettingsKey, StringComparison.OrdinalIgnoreCase))
                        selectedAprsRfPath = NormalizeAprsRfPath(value);
                    else if (string.Equals(key, AprsSymbolSettingsKey, StringComparison.OrdinalIgnoreCase))
                        selectedAprsSymbolCode = NormalizeAprsSymbolCode(value);
                    else if (string.Equals(key, AprsIsBeaconIntervalSettingsKey, StringComparison.OrdinalIgnoreCase))
                    {
                        int parsed;
                        // Any integer is accepted: zero or less becomes 0 (disabled), and anything
                        // else is snapped to the nearest allowed APRS interval.
                        if (int.TryParse(value, out parsed))
                            aprsIsBeaconIntervalMinutes = NormalizeAprsBeaconIntervalMinutes(parsed);
                    }
                    else if (string.Equals(key, AprsRfBeaconIntervalSettingsKey, StringComparison.OrdinalIgnoreCase))
                    {
                        int parsed;
                        if (int.TryParse(value, out parsed))
                            aprsRfBeaconIntervalMinutes = NormalizeAprsBeaconIntervalMinutes(parsed);
                    }
                    else if (string.Equals(key, AprsManualLatitudeSettingsKey, StringComparison.OrdinalIgnoreCase))
                        aprsManualLatitudeText = value.Trim();
                    else if (string.Equals(key, AprsManualLongitudeSettingsKey, StringComparison.OrdinalIgnoreCase))
                        aprsManualLongitudeText = value.Trim();
                    else if (string.Equals(key, GpsMapProviderSettingsKey, StringComparison.OrdinalIgnoreCase))
                        selectedGpsMapProvider = NormalizeGpsMapProvider(value);
                }
            }
            catch
            {
                // Defaults restored after a read failure; both beacon intervals go back to
                // disabled.
                selectedGpsPort = "Disabled";
                selectedGpsBaudRate = 4800;
                aprsIsServer = "euro.aprs2.net";
                aprsIsPort = 14580;
                aprsIsMessageTemplate = DefaultAprsMessageTemplate;
                aprsRfMessageTemplate = DefaultAprsMessageTemplate;
                selectedAprsRfPath = AprsRfPathWide2;
                selectedAprsSymbolCode = "/>";
                aprsIsBeaconIntervalMinutes = 0;
                aprsRfBeaconIntervalMinutes = 0;
                aprsManualLatitudeText = string.Empty;
                aprsManualLongitudeText = string.Empty;
                selectedGpsMapProvider = "OpenStreetMap";
            }

            // Runs after both a successful load and a failed one, so a saved port that no longer
            // exists becomes "Disabled".
            ValidateSelectedGpsPortAvailability();
        }

        /// <summary>
        /// Looks up the stored port case-insensitively among the present ports, and on a match
        /// stores the spelling returned by enumeration.
        /// </summary>
        private void ValidateSelectedGpsPortAvailability()
        {
            string selected = NormalizeGpsPortSelection(selectedGpsPort);
            if (IsGpsPortDisabled(selected))
            {
                selectedGpsPort = "Disabled";
                return;
            }

            foreach (string port in GetAvailableGpsPortNames())
            {
                if (string.Equals(port, selected, StringComparison.OrdinalIgnoreCase))
                {
                    selectedGpsPort = port;
                    return;
                }
            }

            // Prefer disabling GPS over silently trying COM17-like non-existent ports.
            selectedGpsPort = "Disabled";
        }

        /// <summary>
        /// Read-modify-write: existing lines are kept, each GPS/APRS key is replaced in place or
        /// appended, and the whole file is rewritten. Values pass through the same normalizers as
        /// on load, so intervals are always saved snapped.
        /// </summary>
        private void SaveGpsSettings()
        {
            try
            {
                string path = GetGpsSettingsFilePath();
                List<string> lines = new List<string>();
                if (System.IO.File.Exists(path))
                    lines.AddRange(System.IO.File.ReadAllLines(path));

                SetOrAddGpsSettingsLine(lines, GpsSettingsPortKey, NormalizeGpsPortSelection(selectedGpsPort));
                SetOrAddGpsSettingsLine(lines, GpsSettingsBaudKey, selectedGpsBaudRate.ToString(CultureInfo.InvariantCulture));
                SetOrAddGpsSettingsLine(lines, AprsIsServerSettingsKey, aprsIsServer);
                SetOrAddGpsSettingsLine(lines, AprsIsPortSettingsKey, aprsIsPort.ToString(CultureInfo.InvariantCulture));
                SetOrAddGpsSettingsLine(lines, AprsIsMessageTemplateSettingsKey, NormalizeAprsMessageTemplate(aprsIsMessageTemplate));
                SetOrAddGpsSettingsLine(lines, AprsRfMessageTemplateSettingsKey, NormalizeAprsMessageTemplate(aprsRfMessageTemplate));
                SetOrAddGpsSettingsLine(lines, AprsRfPathSettingsKey, GetSelectedAprsRfPath());
                SetOrAddGpsSettingsLine(lines, AprsSymbolSettingsKey, NormalizeAprsSymbolCode(selectedAprsSymbolCode));
                SetOrAddGpsSettingsLine(lines, AprsIsBeaconIntervalSettingsKey, NormalizeAprsBeaconIntervalMinutes(aprsIsBeaconIntervalMinutes).ToString(CultureInfo.InvariantCulture));
                SetOrAddGpsSettingsLine(lines, AprsRfBeaconIntervalSettingsKey, NormalizeAprsBeaconIntervalMinutes(aprsRfBeaconIntervalMinutes).ToString(CultureInfo.InvariantCulture));
                SetOrAddGpsSettingsLine(lines, AprsManualLatitudeSettingsKey, aprsManualLatitudeText == null ? string.Empty : aprsManualLatitudeText.Trim());
                SetOrAddGpsSettingsLine(lines, AprsManualLongitudeSettingsKey, aprsManualLongitudeText == null ? string.Empty : aprsManualLongitudeText.Trim());
                SetOrAddGpsSettingsLine(lines, GpsMapProviderSettingsKey, NormalizeGpsMapProvider(selectedGpsMapProvider));
                System.IO.File.WriteAllLines(path, lines.ToArray());
            }
            catch
            {
                // Ignore write errors. Settings are not critical for communication.
            }
        }

        private string GetGpsSettingsFilePath()
        {
            return System.IO.Path.Combine(Application.StartupPath, SettingsFileName);
        }

        /// <summary>
        /// Scans from the end so RemoveAt never shifts lines not yet visited. The last occurrence
        /// of the key is rewritten and earlier duplicates are removed. For example, ["a=1", "x",
        /// "A=2"] with key "a" becomes ["x", "a=new"], with the key spelled as passed in. The pair
        /// is appended if the key is absent.
        /// </summary>
        private void SetOrAddGpsSettingsLine(List<string> lines, string key, string value)
        {
            bool found = false;
            for (int i = lines.Count - 1; i >= 0; i--)
            {
                string line = lines[i];
                int index = line.IndexOf('=');
                if (index <= 0)
                    continue;

                string currentKey = line.Substring(0, index).Trim();
                if (!string.Equals(currentKey, key, StringComparison.OrdinalIgnoreCase))
                    continue;

                if (found)
                {
                    lines.RemoveAt(i);
                }
                else
                {
                    lines[i] = key + "=" + value;
                    found = true;
                }
            }

            if (!found)
                lines.Add(key + "=" + value);
        }

        /// <summary>
        /// A disabled port only sets the status text; no port is opened.
        /// </summary>
        private void StartGpsReceiverIfConfigured()
        {
            if (IsGpsPortDisabled(selectedGpsPort))
            {
                gpsReceiverText = "Disabled";
                return;
            }

            StartGpsReceiver();
        }

        /// <summary>
        /// The order matters. Stopping releases the port under the lock, and the reset clears fix
        /// data so an old position is not shown. Then the port is reopened from the current
        /// settings.
        /// </summary>
        private void RestartGpsReceiver()
        {
            StopGpsReceiver();
            ResetGpsRuntimeState();
            StartGpsReceiverIfConfigured();
        }

        /// <summary>
        /// gpsSerialLock serializes opening with StopGpsReceiver and with the read in
        /// GpsSerialPort_DataReceived. An already open port returns early, so new port or baud
        /// settings take effect only through RestartGpsReceiver.
        /// </summary>
        private void StartGpsReceiver()
        {
            lock (gpsSerialLock)
            {
                if (gpsSerialPort != null && gpsSerialPort.IsOpen)
                    return;

                try
                {
                    // Clears any partial line left from an earlier session so it cannot be joined
                    // to the first new sentence.
                    gpsSerialLineBuffer.Length = 0;
                    gpsSerialPort = new SerialPort(selectedGpsPort, selectedGpsBaudRate, Parity.None, 8, StopBits.One);
                    gpsSerialPort.Handshake = Handshake.None;
                    gpsSerialPort.NewLine = "\n";
                    gpsSerialPort.ReadTimeout = 500;
                    gpsSerialPort.WriteTimeout = 500;
                    gpsSerialPort.DataReceived += GpsSerialPort_DataReceived;
                    gpsSerialPort.Open();
                    StartDataReceivedPollingWhereNotRaised(gpsSerialPort, GpsSerialPort_DataReceived);
                    gpsReceiverText = selectedGpsPort + " / " + selectedGpsBaudRate.ToString(CultureInfo.InvariantCulture);
                    lastTncAction = "GPS receiver opened: " + gpsReceiverText;
                }
                catch (Exception exception)
                {
                    // On failure the handler is detached and the port disposed and nulled, so a
                    // later start can try again from scratch.
                    gpsReceiverText = "Open failed";
                    lastTncAction = "GPS open failed: " + exception.Message;
                    if (gpsSerialPort != null)
                    {
                        try
                        {
                            gpsSerialPort.DataReceived -= GpsSerialPort_DataReceived;
                            gpsSerialPort.Dispose();
                        }
                        catch
                        {
                            // Ignore dispose errors after a failed open.
                        }

                        gpsSerialPort = null;
                    }
                }
            }
        }

        /// <summary>
        /// The handler is detached before closing. An event already running re-checks gpsSerialPort
        /// under the same lock and returns once it is null or closed.
        /// </summary>
        private void StopGpsReceiver()
        {
            lock (gpsSerialLock)
            {
                if (gpsSerialPort == null)
                    return;

                try
                {
                    gpsSerialPort.DataReceived -= GpsSerialPort_DataReceived;
                    if (gpsSerialPort.IsOpen)
                        gpsSerialPort.Close();
                    gpsSerialPort.Dispose();
                }
                catch
                {
                    // Ignore close errors while restarting or exiting.
                }

                gpsSerialPort = null;
            }
        }

        /// <summary>
        /// Sentinel values: "--" for display text, NaN for numbers, -1 for fix quality,
        /// DateTime.MinValue for time, and empty strings for raw sentences and the map cache.
        /// </summary>
        private void ResetGpsRuntimeState()
        {
            gpsHasFix = false;
            gpsHasUtcTime = false;
            gpsHasUtcDate = false;
            gpsUtcTime = DateTime.MinValue;
            gpsSatelliteCount = 0;
            gpsSatellitesUsedCount = 0;
            gpsSatellitesInViewCount = 0;
            gpsLatitudeText = "--";
            gpsLongitudeText = "--";
            gpsAltitudeText = "--";
            gpsSpeedText = "--";
            gpsSpeedKnotsValue = double.NaN;
            gpsSpeedKmhValue = double.NaN;
            gpsCourseText = "--";
            gpsHdopText = "--";
            gpsHdopValue = double.NaN;
            gpsFixQualityCode = -1;
            gpsVdopText = "--";
            gpsPdopText = "--";
            gpsFixQualityText = "--";
            gpsLastSentenceText = "--";
            gpsLastUpdateText = "--";
            gpsDateText = "--";
            gpsRawGgaText = "";
            gpsRawRmcText = "";
            gpsLastMapUrl = "";
            gpsLastMapProvider = "";
            gpsLastMapLatitudeValue = double.NaN;
            gpsLastMapLongitudeValue = double.NaN;
        }

        /// <summary>
        /// Runs on the serial port's event thread. Only the read is done under the lock, so
        /// StopGpsReceiver is not held up while text is processed. Errors are posted to the UI
        /// thread because lastTncAction and the labels belong to it.
        /// </summary>
        private void GpsSerialPort_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            try
            {
                string text;
                lock (gpsSerialLock)
                {
                    if (gpsSerialPort == null || !gpsSerialPort.IsOpen)
                        return;
                    text = gpsSerialPort.ReadExisting();
                }

                if (string.IsNullOrEmpty(text))
                    return;

                ProcessGpsSerialText(text);
            }
            catch (Exception exception)
            {
                BeginInvokeIfAvailable(delegate()
                {
                    lastTncAction = "GPS read failed: " + exception.Message;
                    UpdateRuntimeStatusLabels();
                });
            }
        }

        /// <summary>
        /// Splits incoming text on '\n', ignores '\r', and trims and drops empty lines. An
        /// incomplete tail stays in gpsSerialLineBuffer for the next chunk. The buffer has its own
        /// lock because chunks may be processed on different threads. A run of more than 240
        /// characters without a newline empties the buffer, so it cannot grow without limit.
        /// </summary>
        private void ProcessGpsSerialText(string text)
        {
            List<string> completeSentences = new List<string>();

            lock (gpsSerialLineBuffer)
            {
                for (int i = 0; i < text.Length; i++)
                {
                    char ch = text[i];
                    if (ch == '\r')
                        continue;

                    if (ch == '\n')
                    {
                        string sentence = gpsSerialLineBuffer.ToString().Trim();
                        gpsSerialLineBuffer.Length = 0;
                        if (sentence.Length > 0)
                            completeSentences.Add(sentence);
                    }
                    else
                    {
                        gpsSerialLineBuffer.Append(ch);
                        if (gpsSerialLineBuffer.Length > 240)
                            gpsSerialLineBuffer.Length = 0;
                    }
                }
            }

            // Each sentence is posted separately and in arrival order. The foreach variable is a
            // fresh variable on each pass, so each delegate handles its own sentence.
            foreach (string sentence in completeSentences)
            {
                BeginInvokeIfAvailable(delegate()
                {
                    HandleGpsNmeaSentence(sentence);
                });
            }
        }

        /// <summary>
        /// Drops the action when the form is disposed or has no handle yet, so sentences that
        /// arrive before the handle exists are lost. BeginInvoke queues the action and returns
        /// without waiting.
        /// </summary>
        private void BeginInvokeIfAvailable(Action action)
        {
            if (action == null || IsDisposed)
                return;
            if (!IsHandleCreated)
                return;
            try
            {
                BeginInvoke(action);
            }
            catch
            {
                // The form may close while a serial callback is still completing.
            }
        }

        /// <summary>
        /// Runs on the UI thread. The last sentence is recorded before validation, so a failed one
        /// still shows. The type is the last three characters of the first field, so any talker
        /// prefix is accepted as long as the field ends in GGA, RMC, GSA or GSV. Other types are
        /// ignored without notice.
        /// </summary>
        private void HandleGpsNmeaSentence(string sentence)
        {
            if (string.IsNullOrWhiteSpace(sentence))
                return;

            sentence = sentence.Trim();
            gpsLastSentenceText = sentence;

            if (!IsValidNmeaSentence(sentence))
            {
                lastTncAction = "GPS NMEA checksum failed";
                UpdateRuntimeStatusLabels();
                return;
            }

            string payload = RemoveNmeaChecksum(sentence);
            string[] fields = payload.Split(',');
            if (fields.Length == 0 || fields[0].Length < 6)
                return;

            string sentenceType = fields[0].Substring(fields[0].Length - 3).ToUpperInvariant();
            bool handled = false;
            if (sentenceType == "GGA")
            {
                gpsRawGgaText = sentence;
                handled = ParseGgaSentence(fields);
            }
            else if (sentenceType == "RMC")
            {
                gpsRawRmcText = sentence;
                handled = ParseRmcSentence(fields);
            }
            else if (sentenceType == "GSA")
            {
                handled = ParseGsaSentence(fields);
            }
            else if (sentenceType == "GSV")
            {
                handled = ParseGsvSentence(fields);
            }

            // The update time (local clock) and the labels are refreshed only when a parser
            // reports success.
            if (handled)
            {
                gpsLastUpdateText = DateTime.Now.ToString("HH:mm:ss");
                UpdateGpsViewLabels();
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
            }
        }
    }
}
