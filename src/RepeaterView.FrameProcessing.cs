/*
 * Checks and tidies the repeater settings before the repeater is switched on, and builds the
 * one-line enable and runtime summaries. Received frames go through a fixed pipeline. A TNC2 text
 * line is split into source, destination, path and information text, and
 * ProcessReceivedAprsUiFrame then runs checks in order, stopping at the first that fails: path
 * normalization, enabled state, address validity, line length, own-frame detection, mode, callsign
 * filter and duplicates. A frame that passes is rewritten for RF repeat and offered for APRS-IS
 * upload. Accepted RF repeats wait in rfRepeatQueue with a holdoff due time, and a WinForms timer
 * sends at most one ready item per tick, subject to channel idle and the global and per-source
 * rate limits. The counters, duplicateCache, rfRepeatQueue and the transmit-time histories are
 * shared by these methods.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class RepeaterView
    {
        /// <summary>
        /// Rewrites the text boxes in place. A coordinate is reformatted only when it parses and
        /// lies in range; otherwise it is just trimmed, so the later range check still rejects it
        /// rather than it being changed silently.
        /// </summary>
        private void NormalizeEditableValues()
        {
            callsignTextBox.Text = NormalizeCallsignLikeText(callsignTextBox.Text);
            aliasTextBox.Text = NormalizeCallsignLikeText(aliasTextBox.Text);
            allowListTextBox.Text = NormalizeCallsignList(allowListTextBox.Text);
            blockListTextBox.Text = NormalizeCallsignList(blockListTextBox.Text);
            aprsIsServerTextBox.Text = aprsIsServerTextBox.Text.Trim();
            passcodeTextBox.Text = passcodeTextBox.Text.Trim();

            latitudeTextBox.Text = NormalizeOptionalCoordinateText(latitudeTextBox.Text, -90.0, 90.0);
            longitudeTextBox.Text = NormalizeOptionalCoordinateText(longitudeTextBox.Text, -180.0, 180.0);
        }

        /// <summary>
        /// Normalization runs before the settings are read, and the checks stop at the first
        /// failure, so each enable attempt shows exactly one warning. Server, passcode, port and
        /// coordinate checks run only when APRS-IS upload is on, so bad coordinates do not block a
        /// repeater that only repeats on RF.
        /// </summary>
        private bool ValidateSettingsBeforeEnable()
        {
            NormalizeEditableValues();
            RepeaterSettings settings = GetCurrentSettings();

            if (string.IsNullOrWhiteSpace(settings.Callsign))
            {
                ShowEnableRejected("Callsign is required before enabling the repeater.");
                return false;
            }

            if (!IsValidCallsignLike(settings.Callsign))
            {
                ShowEnableRejected("Callsign format is not valid.");
                return false;
            }

            if (IsPlaceholderCallsign(settings.Callsign))
            {
                ShowEnableRejected("Replace NOCALL before enabling the repeater.");
                return false;
            }

            string invalidRule;
            if (!TryValidateCallsignRuleList(settings.AllowCallsigns, out invalidRule))
            {
                ShowEnableRejected("Allow callsigns contains an invalid rule: " + invalidRule);
                return false;
            }

            if (!TryValidateCallsignRuleList(settings.BlockCallsigns, out invalidRule))
            {
                ShowEnableRejected("Block callsigns contains an invalid rule: " + invalidRule);
                return false;
            }

            // A blank input or output selection passes these two checks, because the helpers
            // return true for empty text.
            if (!IsCurrentInputSupported(settings.Input))
            {
                ShowEnableRejected("Only Current RX input is available in this build.");
                return false;
            }

            if (!IsCurrentOutputSupported(settings.Output))
            {
                ShowEnableRejected("Only Current TX output is available in this build.");
                return false;
            }

            // The repeater must have at least one output, either an RF path rule or the APRS-IS
            // upload.
            if (!HasAnyRfRepeatRuleEnabled() && !settings.AprsIsUpload)
            {
                ShowEnableRejected("Enable at least one RF repeat rule or APRS-IS upload before enabling the repeater.");
                return false;
            }

            if (!string.IsNullOrWhiteSpace(settings.Alias) && !IsValidCallsignLike(settings.Alias))
            {
                ShowEnableRejected("Alias format is not valid.");
                return false;
            }

            if (IsAliasSameAsOwnCallsign(settings.Alias))
            {
                ShowEnableRejected("Alias must not be the same as the repeater callsign.");
                return false;
            }

            if (settings.AprsIsUpload)
            {
                if (string.IsNullOrWhiteSpace(settings.AprsIsServer))
                {
                    ShowEnableRejected("APRS-IS server is required when upload is enabled.");
                    return false;
                }

                string invalidServerEntry;
                // The per-entry check runs first so the message can name the bad entry. The
                // candidate count then catches a list that holds no usable server at all.
                if (TryFindInvalidAprsIsServerEntry(settings.AprsIsServer, settings.AprsIsPort, out invalidServerEntry))
                {
                    ShowEnableRejected("Invalid APRS-IS server entry: " + invalidServerEntry);
                    return false;
                }

                if (GetAprsIsServerCandidates(settings.AprsIsServer, settings.AprsIsPort).Count == 0)
                {
                    ShowEnableRejected("APRS-IS server list is empty or invalid.");
                    return false;
                }

                if (string.IsNullOrWhiteSpace(settings.AprsIsPasscode))
                {
                    ShowEnableRejected("APRS-IS passcode is required when upload is enabled.");
                    return false;
                }

                if (!IsValidAprsIsPasscode(settings.AprsIsPasscode))
                {
                    ShowEnableRejected("APRS-IS passcode must be numeric.");
                    return false;
                }

                // The port is range-checked only after it has already been passed to the
                // server-list helpers above.
                if (settings.AprsIsPort <= 0 || settings.AprsIsPort > 65535)
                {
                    ShowEnableRejected("APRS-IS port must be between 1 and 65535.");
                    return false;
                }

                if (!IsOptionalDecimalCoordinate(settings.Latitude, -90.0, 90.0))
                {
                    ShowEnableRejected("Latitude must be a number between -90 and 90, or left empty.");
                    return false;
                }

                if (!IsOptionalDecimalCoordinate(settings.Longitude, -180.0, 180.0))
                {
                    ShowEnableRejected("Longitude must be a number between -180 and 180, or left empty.");
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Example result: "enabled, mode=default, call=&lt;own call with SSID&gt;, RF=alias
        /// RELAY+WIDE2-1, IS=on". RF shows "off" when no alias is set and no WIDE rule is ticked.
        /// </summary>
        private string BuildEnableSummaryText()
        {
            RepeaterSettings settings = GetCurrentSettings();
            System.Text.StringBuilder summary = new System.Text.StringBuilder();
            summary.Append("enabled");
            summary.Append(", mode=");
            summary.Append(string.IsNullOrWhiteSpace(settings.Mode) ? "default" : settings.Mode);
            summary.Append(", call=");
            summary.Append(BuildOwnCallsignWithSsid());

            List<string> rfParts = new List<string>();
            if (!string.IsNullOrWhiteSpace(settings.Alias)) rfParts.Add("alias " + settings.Alias);
            if (settings.AllowWide11) rfParts.Add("WIDE1-1");
            if (settings.AllowWide21) rfParts.Add("WIDE2-1");
            if (settings.AllowWide22) rfParts.Add("WIDE2-2");

            summary.Append(", RF=");
            summary.Append(rfParts.Count == 0 ? "off" : string.Join("+", rfParts.ToArray()));
            summary.Append(", IS=");
            summary.Append(settings.AprsIsUpload ? "on" : "off");
            return summary.ToString();
        }

        /// <summary>
        /// All counters are formatted with the invariant culture, for example "RX=12, RF TX=3,
        /// dropped=4, duplicates=1, IS uploaded=8, IS errors=0".
        /// </summary>
        private string BuildRuntimeSummaryText()
        {
            System.Text.StringBuilder summary = new System.Text.StringBuilder();
            summary.Append("RX=");
            summary.Append(rxFrameCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            summary.Append(", RF TX=");
            summary.Append(txRepeatCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            summary.Append(", dropped=");
            summary.Append(droppedCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            summary.Append(", duplicates=");
            summary.Append(duplicateCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            summary.Append(", IS uploaded=");
            summary.Append(aprsIsUploadedCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            summary.Append(", IS errors=");
            summary.Append(aprsIsErrorCount.ToString(System.Globalization.CultureInfo.InvariantCulture));
            return summary.ToString();
        }

        /// <summary>
        /// Blank text counts as supported. Otherwise the check is a case-insensitive substring
        /// test, so any combo entry that contains "Current RX" passes.
        /// </summary>
        private static bool IsCurrentInputSupported(string input)
        {
            if (string.IsNullOrWhiteSpace(input))
                return true;

            return input.IndexOf("Current RX", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static bool IsCurrentOutputSupported(string output)
        {
            if (string.IsNullOrWhiteSpace(output))
                return true;

            return output.IndexOf("Current TX", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// Example: " 52,5 " with range -90..90 parses as 52.5 and comes back as "52.5". "91" is
        /// out of range and comes back trimmed but unchanged, so validation can report it.
        /// </summary>
        private static string NormalizeOptionalCoordinateText(string value, double minimum, double maximum)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            double parsed;
            if (!TryParseCoordinate(value, out parsed))
                return value.Trim();

            if (parsed < minimum || parsed > maximum)
                return value.Trim();

            return FormatCoordinate(parsed);
        }

        /// <summary>
        /// An empty value is allowed. Otherwise the value must parse, and the bounds are inclusive,
        /// so exactly 90 or -180 passes.
        /// </summary>
        private static bool IsOptionalDecimalCoordinate(string value, double minimum, double maximum)
        {
            if (string.IsNullOrWhiteSpace(value))
                return true;

            double parsed;
            if (!TryParseCoordinate(value, out parsed))
                return false;

            return parsed >= minimum && parsed <= maximum;
        }

        private static bool TryParseCoordinate(string value, out double parsed)
        {
            parsed = 0.0;
            if (string.IsNullOrWhiteSpace(value))
                return false;

            // The comma becomes a dot so decimal-comma input parses under the invariant culture.
            // NumberStyles.Float allows a sign, a decimal point and an exponent but no thousands
            // separators, so "1,234.5" turns into "1.234.5" and fails.
            string normalized = value.Trim().Replace(',', '.');
            return double.TryParse(normalized, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out parsed);
        }

        private static string FormatCoordinate(double value)
        {
            // Rounds to at most six decimals and drops trailing zeros: 52.500000 gives "52.5", and
            // 10.1234567 gives "10.123457".
            return value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Logs the rejection, then shows a modal warning; the caller returns false after this
        /// call.
        /// </summary>
        private void ShowEnableRejected(string message)
        {
            AddRepeaterLog("REJECT", "Repeater", string.Empty, message);
            MessageBox.Show(this, message, "WeltaTec Repeater", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// Sets the APRS-IS fields plainly from the flag. UpdateOptionDependencies must run
        /// afterwards to disable them again when upload is off or a GPS fix is active. The
        /// duplicate cache size control is handled only there.
        /// </summary>
        private void SetSettingsControlsEnabled(bool enabled)
        {
            SetRepeaterComboState(modeComboBox, enabled);
            SetRepeaterComboState(inputComboBox, enabled);
            SetRepeaterComboState(outputComboBox, enabled);
            callsignTextBox.Enabled = enabled;
            ssidNumericUpDown.Enabled = enabled;
            aliasTextBox.Enabled = enabled;
            txDelayNumericUpDown.Enabled = enabled;
            idleNumericUpDown.Enabled = enabled;
            holdoffNumericUpDown.Enabled = enabled;
            maxTxNumericUpDown.Enabled = enabled;
            aprsUiOnlyCheckBox.Enabled = enabled;
            duplicateProtectionCheckBox.Enabled = enabled;
            wideOneCheckBox.Enabled = enabled;
            wideTwoOneCheckBox.Enabled = enabled;
            wideTwoTwoCheckBox.Enabled = enabled;
            allowListTextBox.Enabled = enabled;
            blockListTextBox.Enabled = enabled;
            aprsIsUploadCheckBox.Enabled = enabled;
            passcodeTextBox.Enabled = enabled;
            aprsIsServerTextBox.Enabled = enabled;
            aprsIsPortNumericUpDown.Enabled = enabled;
            latitudeTextBox.Enabled = enabled;
            longitudeTextBox.Enabled = enabled;
            applyButton.Enabled = enabled;
        }

        /// <summary>
        /// While the repeater switch is on, every dependent control is disabled. Latitude and
        /// longitude stay locked while gpsPositionFixActive is set, but their labels follow only
        /// the APRS flag.
        /// </summary>
        private void UpdateOptionDependencies()
        {
            bool settingsEditable = !repeaterEnabledSwitch.Checked;
            bool duplicateEditable = settingsEditable && duplicateProtectionCheckBox.Checked;
            bool aprsEditable = settingsEditable && aprsIsUploadCheckBox.Checked;

            duplicateCacheNumericUpDown.Enabled = duplicateEditable;
            duplicateCacheLabel.Enabled = duplicateEditable;

            passcodeTextBox.Enabled = aprsEditable;
            aprsIsServerTextBox.Enabled = aprsEditable;
            aprsIsPortNumericUpDown.Enabled = aprsEditable;
            latitudeTextBox.Enabled = aprsEditable && !gpsPositionFixActive;
            longitudeTextBox.Enabled = aprsEditable && !gpsPositionFixActive;

            aprsIsServerLabel.Enabled = aprsEditable;
            aprsIsPortLabel.Enabled = aprsEditable;
            latitudeLabel.Enabled = aprsEditable;
            longitudeLabel.Enabled = aprsEditable;
        }

        /// <summary>
        /// The block list is checked before the allow list, so a callsign on both lists is
        /// rejected. An empty allow list admits everyone. Both lists are parsed from the text boxes
        /// on every call, and a callsign that is blank after normalization is always refused.
        /// </summary>
        public bool IsCallsignAllowedByOptions(string callsign)
        {
            string normalizedCallsign = NormalizeCallsignLikeText(callsign);
            if (string.IsNullOrWhiteSpace(normalizedCallsign))
                return false;

            HashSet<string> blockedCallsigns = ParseCallsignList(blockListTextBox.Text);
            if (CallsignListMatches(blockedCallsigns, normalizedCallsign))
                return false;

            HashSet<string> allowedCallsigns = ParseCallsignList(allowListTextBox.Text);
            if (allowedCallsigns.Count > 0 && !CallsignListMatches(allowedCallsigns, normalizedCallsign))
                return false;

            return true;
        }

        /// <summary>
        /// Returns false without recording anything when protection is off or the key is blank. Old
        /// entries are pruned before the lookup so they cannot match. A hit does not rewrite the
        /// stored time, so the entry keeps the time of its first sighting.
        /// </summary>
        public bool IsDuplicateFrame(string duplicateKey, string source, string path)
        {
            if (!duplicateProtectionCheckBox.Checked || string.IsNullOrWhiteSpace(duplicateKey))
                return false;

            DateTime nowUtc = DateTime.UtcNow;
            PruneDuplicateCache(nowUtc);

            if (duplicateCache.ContainsKey(duplicateKey))
            {
                IncrementDuplicate(source, path);
                return true;
            }

            duplicateCache[duplicateKey] = nowUtc;
            return false;
        }

        /// <summary>
        /// Runs the full path rewrite only to learn whether a rule accepts the path; the rewritten
        /// path is discarded.
        /// </summary>
        public bool IsPathAllowedByOptions(string path)
        {
            string repeatedPath;
            return TryBuildRepeatedPath(path, out repeatedPath);
        }

        /// <summary>
        /// Builds the outgoing path by replacing the first unused hop. A path that already contains
        /// this repeater's own callsign is refused so frames do not loop. Only that first hop is
        /// tested; if it matches no rule, later hops are not tried.
        /// </summary>
        private bool TryBuildRepeatedPath(string originalPath, out string repeatedPath)
        {
            repeatedPath = string.Empty;

            string ownCallsign = BuildOwnCallsignWithSsid();
            if (string.IsNullOrWhiteSpace(ownCallsign) || string.IsNullOrWhiteSpace(originalPath))
                return false;

            if (PathContainsCallsign(originalPath, ownCallsign))
                return false;

            // RemoveEmptyEntries drops ",," gaps, but whitespace-only tokens survive the split and
            // are skipped by the trim checks in both loops.
            string[] tokens = originalPath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (tokens.Length == 0)
                return false;

            int matchedIndex = -1;

            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                if (token.Length == 0)
                    continue;

                // A trailing "*" marks a hop that has already been used, so the search moves past
                // it.
                if (token.EndsWith("*", StringComparison.Ordinal))
                    continue;

                matchedIndex = i;
                break;
            }

            if (matchedIndex < 0)
            {
                return false;
            }

            string cleanToken = StripUsedMarker(tokens[matchedIndex].Trim());

            List<string> parts = new List<string>();
            for (int i = 0; i < tokens.Length; i++)
            {
                string token = tokens[i].Trim();
                if (token.Length > 0)
                    parts.Add(token);
            }

            List<string> replacementParts;
            if (!TryGetPathReplacementForToken(cleanToken, ownCallsign, out replacementParts))
            {
                return false;
            }

            // Example with WIDE2-2 enabled and own call OWN-1: path "RELAY*,WIDE2-2" matches at
            // index 1 and becomes "RELAY*,OWN-1*,WIDE2-1".
            parts.RemoveAt(matchedIndex);
            parts.InsertRange(matchedIndex, replacementParts);
            repeatedPath = string.Join(",", parts.ToArray());
            return !string.IsNullOrWhiteSpace(repeatedPath);
        }

        /// <summary>
        /// Compares case-insensitively against the alias, which is read from its text box on every
        /// call, and then against the three WIDE rules whose boxes are ticked. The alias is tried
        /// first. Each match inserts the own callsign marked as used. WIDE2-2 also leaves WIDE2-1
        /// for the next station, so one hop remains. Any other token, for example WIDE3-3, is
        /// refused.
        /// </summary>
        private bool TryGetPathReplacementForToken(string cleanToken, string ownCallsign, out List<string> replacementParts)
        {
            replacementParts = new List<string>();

            if (string.IsNullOrWhiteSpace(cleanToken))
                return false;

            string upperToken = cleanToken.Trim().ToUpperInvariant();
            string alias = NormalizeCallsignLikeText(aliasTextBox.Text);

            if (!string.IsNullOrWhiteSpace(alias) && string.Equals(upperToken, alias, StringComparison.OrdinalIgnoreCase))
            {
                replacementParts.Add(ownCallsign + "*");
                return true;
            }

            if (wideOneCheckBox.Checked && string.Equals(upperToken, "WIDE1-1", StringComparison.OrdinalIgnoreCase))
            {
                replacementParts.Add(ownCallsign + "*");
                return true;
            }

            if (wideTwoOneCheckBox.Checked && string.Equals(upperToken, "WIDE2-1", StringComparison.OrdinalIgnoreCase))
            {
                replacementParts.Add(ownCallsign + "*");
                return true;
            }

            if (wideTwoTwoCheckBox.Checked && string.Equals(upperToken, "WIDE2-2", StringComparison.OrdinalIgnoreCase))
            {
                replacementParts.Add(ownCallsign + "*");
                replacementParts.Add("WIDE2-1");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Removes one trailing "*": "WIDE1-1*" becomes "WIDE1-1", and null becomes an empty
        /// string.
        /// </summary>
        private static string StripUsedMarker(string value)
        {
            string clean = value == null ? string.Empty : value.Trim();
            if (!clean.EndsWith("*", StringComparison.Ordinal))
                return clean;

            return clean.Substring(0, clean.Length - 1);
        }

        /// <summary>
        /// Parses a TNC2 line of the form SOURCE&gt;DEST,PATH:info. The decision starts as DROP
        /// "invalid TNC2 line" so every early exit shares that result. Lines starting with "#" are
        /// IGNORED and not counted as dropped.
        /// </summary>
        public RepeaterDecision ProcessReceivedTnc2Line(string tnc2Line)
        {
            RepeaterDecision decision = new RepeaterDecision();
            decision.Action = "DROP";
            decision.Reason = "invalid TNC2 line";

            if (string.IsNullOrWhiteSpace(tnc2Line))
            {
                IncrementDropped(string.Empty, string.Empty, decision.Reason);
                return decision;
            }

            string clean = tnc2Line.Trim();

            if (clean.Length > MaxTnc2LineLength)
            {
                decision.Reason = "TNC2 line too long";
                IncrementDropped(string.Empty, string.Empty, decision.Reason);
                return decision;
            }

            if (clean.StartsWith("#", StringComparison.Ordinal))
            {
                decision.Action = "IGNORED";
                decision.Reason = "comment line";
                return decision;
            }

            int arrow = clean.IndexOf('>');
            int colon = clean.IndexOf(':');
            // Requires '>' after the first character and the first ':' at least two characters
            // after it, so the destination is never empty. If a colon comes before the arrow, the
            // line is also rejected.
            if (arrow <= 0 || colon <= arrow + 1)
            {
                IncrementDropped(string.Empty, string.Empty, decision.Reason);
                return decision;
            }

            string source = clean.Substring(0, arrow).Trim();
            string afterSource = clean.Substring(arrow + 1, colon - arrow - 1).Trim();
            // The information text is everything after the first colon, untrimmed, so any later
            // colons stay in it.
            string informationText = clean.Substring(colon + 1);

            string[] pathParts = afterSource.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            if (pathParts.Length == 0)
            {
                IncrementDropped(source, string.Empty, decision.Reason);
                return decision;
            }

            // Example: "SRC>APRS,WIDE1-1,WIDE2-1:!data" gives destination "APRS", path
            // "WIDE1-1,WIDE2-1" and information "!data".
            string destination = pathParts[0].Trim();
            string path = string.Empty;
            if (pathParts.Length > 1)
            {
                System.Text.StringBuilder pathBuilder = new System.Text.StringBuilder();
                for (int i = 1; i < pathParts.Length; i++)
                {
                    if (pathBuilder.Length > 0)
                        pathBuilder.Append(',');
                    pathBuilder.Append(pathParts[i].Trim());
                }
                path = pathBuilder.ToString();
            }

            return ProcessReceivedAprsUiFrame(source, destination, path, informationText);
        }

        /// <summary>
        /// Path normalization runs before the enabled check. A frame whose path fails is counted as
        /// received and dropped only while the repeater is on. A frame with a valid path is IGNORED
        /// without counting when the repeater is off.
        /// </summary>
        public RepeaterDecision ProcessReceivedAprsUiFrame(string sourceCallsign, string destinationCallsign, string path, string informationText)
        {
            RepeaterDecision decision = new RepeaterDecision();
            decision.Source = NormalizeCallsignLikeText(sourceCallsign);
            decision.Destination = NormalizeCallsignLikeText(destinationCallsign);
            decision.OriginalPath = path == null ? string.Empty : path.Trim();
            decision.InformationText = SanitizeInformationText(informationText);

            string normalizedPath;
            string normalizedReason;
            if (!TryNormalizeAx25Path(decision.OriginalPath, out normalizedPath, out normalizedReason))
            {
                decision.OriginalPath = normalizedPath;
                decision.Action = "DROP";
                decision.Reason = normalizedReason;
                if (IsRepeaterEnabled)
                {
                    IncrementRxFrames(decision.Source, decision.OriginalPath);
                    IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                }
                return decision;
            }

            decision.OriginalPath = normalizedPath;

            if (!IsRepeaterEnabled)
            {
                decision.Action = "IGNORED";
                decision.Reason = "repeater disabled";
                return decision;
            }

            // From here on every frame counts as received. The address and length checks come
            // first, and the own-frame check comes before the mode and callsign filters, so this
            // repeater's own output is always reported as such.
            IncrementRxFrames(decision.Source, decision.OriginalPath);

            if (string.IsNullOrWhiteSpace(decision.Source) || string.IsNullOrWhiteSpace(decision.Destination))
            {
                decision.Action = "DROP";
                decision.Reason = "missing source or destination";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            if (!IsValidAx25Address(decision.Source) || !IsValidAx25Address(decision.Destination))
            {
                decision.Action = "DROP";
                decision.Reason = "invalid AX.25 address";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            if (BuildTnc2LineLength(decision.Source, decision.Destination, decision.OriginalPath, decision.InformationText) > MaxTnc2LineLength)
            {
                decision.Action = "DROP";
                decision.Reason = "TNC2 line too long";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            if (IsFrameAlreadyHandledByThisRepeater(decision.Source, decision.OriginalPath))
            {
                decision.Action = "DROP";
                decision.Reason = "own repeated frame ignored";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            if (!IsFrameAcceptedBySelectedMode(decision.InformationText))
            {
                decision.Action = "DROP";
                decision.Reason = "mode rejected frame";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            if (!IsCallsignAllowedByOptions(decision.Source))
            {
                decision.Action = "DROP";
                decision.Reason = "callsign filter rejected";
                IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
                return decision;
            }

            // The key leaves the path out, so the same payload arriving again over another path
            // is treated as the same frame.
            string duplicateKey = BuildDuplicateKey(decision.Source, decision.Destination, string.Empty, decision.InformationText);
            // The duplicate test runs after the filters, so rejected frames never enter the cache.
            // A duplicate returns DUP and is counted as a duplicate, not as dropped.
            if (IsDuplicateFrame(duplicateKey, decision.Source, decision.OriginalPath))
            {
                decision.Action = "DUP";
                decision.Reason = "duplicate ignored";
                return decision;
            }

            string repeatedPath;
            // Both outcomes are computed before either is used, so the APRS-IS attempt is made
            // whether or not the RF path rule accepts the frame.
            bool shouldRepeatRf = TryBuildRepeatedPath(decision.OriginalPath, out repeatedPath);
            bool shouldUploadAprsIs = TryQueueAprsIsUpload(decision.Source, decision.Destination, decision.OriginalPath, decision.InformationText);

            // QueueRfRepeat can still refuse the frame for length, airtime, an equal queued item
            // or a full queue. Those refusals reach the log and counters, not this decision.
            if (shouldRepeatRf)
            {
                decision.ShouldRepeatRf = true;
                decision.RepeatedPath = repeatedPath;
                decision.ShouldUploadAprsIs = shouldUploadAprsIs;
                decision.Action = shouldUploadAprsIs ? "QUEUE+IS" : "QUEUE";
                decision.Reason = shouldUploadAprsIs ? "RF repeat queued, APRS-IS queued" : "RF repeat queued";
                QueueRfRepeat(decision);
                return decision;
            }

            if (shouldUploadAprsIs)
            {
                decision.ShouldUploadAprsIs = true;
                decision.Action = "IS QUEUE";
                decision.Reason = "APRS-IS upload queued";
                return decision;
            }

            // Reached only when neither RF repeat nor APRS-IS upload took the frame.
            decision.Action = "DROP";
            decision.Reason = "path rule rejected";
            IncrementDropped(decision.Source, decision.OriginalPath, decision.Reason);
            return decision;
        }

        /// <summary>
        /// Only decisions marked for RF repeat are queued. The length is checked again with the
        /// rewritten path because the rewrite can lengthen it; WIDE2-2 grows into two hops.
        /// </summary>
        private void QueueRfRepeat(RepeaterDecision decision)
        {
            if (decision == null || !decision.ShouldRepeatRf)
                return;

            RepeaterSettings settings = GetCurrentSettings();

            int repeatedLineLength = BuildTnc2LineLength(decision.Source, decision.Destination, decision.RepeatedPath, decision.InformationText);
            if (repeatedLineLength > MaxTnc2LineLength)
            {
                IncrementDropped(decision.Source, decision.RepeatedPath, "repeated TNC2 line too long");
                return;
            }

            int estimatedTxMs = EstimateRfTransmitDurationMs(decision.Source, decision.Destination, decision.RepeatedPath, decision.InformationText, settings.TxDelayMs);
            // A Max TX of zero or less turns the airtime limit off.
            if (settings.MaxTxMs > 0 && estimatedTxMs > settings.MaxTxMs)
            {
                IncrementDropped(decision.Source, decision.RepeatedPath, "estimated TX time " + estimatedTxMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms exceeds Max TX " + settings.MaxTxMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
                return;
            }

            if (IsRfRepeatAlreadyQueued(decision.Source, decision.Destination, decision.RepeatedPath, decision.InformationText))
            {
                AddRepeaterLogThrottled("RF DUP", decision.Source, decision.RepeatedPath, "already queued");
                return;
            }

            // Unlike the refusals above, a full queue is logged with the original path rather than
            // the repeated one.
            if (rfRepeatQueue.Count >= MaxRfRepeatQueueLength)
            {
                IncrementDropped(decision.Source, decision.OriginalPath, "RF queue full");
                return;
            }

            // A negative holdoff is clamped to zero, so the due time is never earlier than the
            // creation time. TX delay, Max TX and the estimate are copied into the item when it is
            // queued.
            int holdoffMs = Math.Max(0, settings.HoldoffMs);

            PendingRfRepeat pending = new PendingRfRepeat();
            pending.Source = decision.Source;
            pending.Destination = decision.Destination;
            pending.OriginalPath = decision.OriginalPath;
            pending.RepeatedPath = decision.RepeatedPath;
            pending.InformationText = decision.InformationText;
            pending.TxDelayMs = settings.TxDelayMs;
            pending.MaxTxMs = settings.MaxTxMs;
            pending.EstimatedTxMs = estimatedTxMs;
            pending.Priority = IsPriorityAprsInformation(pending.InformationText);
            pending.CreatedUtc = DateTime.UtcNow;
            pending.DueTimeUtc = pending.CreatedUtc.AddMilliseconds(holdoffMs);

            EnqueueRfRepeatPending(pending);
            AddRepeaterLog("QUEUE", pending.Source, pending.RepeatedPath, (pending.Priority ? "priority RF repeat queued, estimated TX " : "RF repeat queued, estimated TX ") + estimatedTxMs.ToString(System.Globalization.CultureInfo.InvariantCulture) + " ms");
            UpdateRuntimeStatusText();
            EnsureRfRepeatTimer();
        }

        /// <summary>
        /// Non-priority items, and any item added to an empty queue, go to the tail. A priority
        /// item goes in front of the first non-priority item, behind earlier priority items, so
        /// priority items stay in arrival order. Example: [P1, N1, N2] plus P2 gives [P1, P2, N1,
        /// N2]. Queue&lt;T&gt; has no insert, so the queue is rebuilt through a temporary queue.
        /// </summary>
        private void EnqueueRfRepeatPending(PendingRfRepeat pending)
        {
            if (pending == null)
                return;

            if (!pending.Priority || rfRepeatQueue.Count == 0)
            {
                rfRepeatQueue.Enqueue(pending);
                return;
            }

            Queue<PendingRfRepeat> queueCopy = new Queue<PendingRfRepeat>();
            bool inserted = false;

            while (rfRepeatQueue.Count > 0)
            {
                PendingRfRepeat item = rfRepeatQueue.Dequeue();
                if (!inserted && item != null && !item.Priority)
                {
                    queueCopy.Enqueue(pending);
                    inserted = true;
                }
                queueCopy.Enqueue(item);
            }

            if (!inserted)
                queueCopy.Enqueue(pending);

            while (queueCopy.Count > 0)
                rfRepeatQueue.Enqueue(queueCopy.Dequeue());
        }

        /// <summary>
        /// A linear scan over the queue comparing full keys with ordinal equality. Null entries are
        /// skipped.
        /// </summary>
        private bool IsRfRepeatAlreadyQueued(string source, string destination, string repeatedPath, string informationText)
        {
            string key = BuildRfRepeatQueueKey(source, destination, repeatedPath, informationText);
            if (string.IsNullOrWhiteSpace(key))
                return false;

            foreach (PendingRfRepeat item in rfRepeatQueue)
            {
                if (item == null)
                    continue;

                string itemKey = BuildRfRepeatQueueKey(item.Source, item.Destination, item.RepeatedPath, item.InformationText);
                if (string.Equals(key, itemKey, StringComparison.Ordinal))
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Key format is "SRC&gt;DEST,PATH:info", with callsigns normalized and the path trimmed
        /// and upper-cased. Unlike the duplicate key, it includes the repeated path.
        /// </summary>
        private static string BuildRfRepeatQueueKey(string source, string destination, string repeatedPath, string informationText)
        {
            return NormalizeCallsignLikeText(source) + ">" +
                   NormalizeCallsignLikeText(destination) + "," +
                   (repeatedPath == null ? string.Empty : repeatedPath.Trim().ToUpperInvariant()) + ":" +
                   SanitizeInformationText(informationText);
        }

        /// <summary>
        /// The timer is created once, and the Tick handler is attached only then, so repeated calls
        /// never add a second handler. A WinForms timer raises Tick on the UI message loop.
        /// </summary>
        private void EnsureRfRepeatTimer()
        {
            if (rfRepeatTimer == null)
            {
                rfRepeatTimer = new System.Windows.Forms.Timer();
                rfRepeatTimer.Interval = RfRepeatTimerIntervalMs;
                rfRepeatTimer.Tick += new EventHandler(RfRepeatTimer_Tick);
            }

            if (!rfRepeatTimer.Enabled)
                rfRepeatTimer.Start();
        }

        /// <summary>
        /// Each tick sends at most one repeat. While the repeater is off, the queue is cleared.
        /// Once the queue empties, the timer stops until EnsureRfRepeatTimer starts it again.
        /// </summary>
        private void RfRepeatTimer_Tick(object sender, EventArgs e)
        {
            if (!IsRepeaterEnabled)
            {
                ClearRfRepeatQueue();
                return;
            }

            PruneExpiredRfRepeatQueue();

            if (rfRepeatQueue.Count == 0)
            {
                if (rfRepeatTimer != null)
                    rfRepeatTimer.Stop();

                return;
            }

            DateTime nowUtc = DateTime.UtcNow;
            // The idle check is made against the first due item in queue order. The item actually
            // taken below is the first due item that also passes the rate limits, and it may be a
            // different one.
            PendingRfRepeat nextDue = PeekNextDueRfRepeat(nowUtc);
            if (nextDue == null)
                return;

            if (!IsChannelIdleForRfRepeat(nextDue))
                return;

            PendingRfRepeat pending;
            if (!TryDequeueReadyRfRepeat(nowUtc, out pending))
            {
                UpdateRuntimeStatusText();
                return;
            }

            UpdateRuntimeStatusText();
            DispatchRfRepeatRequest(pending);

            if (rfRepeatQueue.Count == 0 && rfRepeatTimer != null)
                rfRepeatTimer.Stop();

            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Returns the first item in queue order whose due time has passed, so a due priority item
        /// is found before a due non-priority one. Nulls are skipped.
        /// </summary>
        private PendingRfRepeat PeekNextDueRfRepeat(DateTime nowUtc)
        {
            foreach (PendingRfRepeat item in rfRepeatQueue)
            {
                if (item == null)
                    continue;

                if (nowUtc >= item.DueTimeUtc)
                    return item;
            }

            return null;
        }

        /// <summary>
        /// Makes a single pass that takes out only the first due item passing the rate limits and
        /// re-enqueues everything else in its original order, nulls included.
        /// </summary>
        private bool TryDequeueReadyRfRepeat(DateTime nowUtc, out PendingRfRepeat selectedPending)
        {
            selectedPending = null;

            if (rfRepeatQueue.Count == 0)
                return false;

            Queue<PendingRfRepeat> remainingQueue = new Queue<PendingRfRepeat>();
            bool found = false;

            while (rfRepeatQueue.Count > 0)
            {
                PendingRfRepeat item = rfRepeatQueue.Dequeue();
                if (!found && item != null && nowUtc >= item.DueTimeUtc && IsRfRepeatRateAvailable(item))
                {
                    selectedPending = item;
                    found = true;
                    continue;
                }

                remainingQueue.Enqueue(item);
            }

            while (remainingQueue.Count > 0)
                rfRepeatQueue.Enqueue(remainingQueue.Dequeue());

            return found;
        }

        /// <summary>
        /// The global limit comes from a queue of send times pruned by PruneRateLimitQueue. The
        /// per-source limit is checked next, with an empty source when pending is null. Both wait
        /// messages share lastRfRateLimitLogUtc, so at most one RF WAIT line is logged per throttle
        /// interval, whichever limit was hit.
        /// </summary>
        private bool IsRfRepeatRateAvailable(PendingRfRepeat pending)
        {
            DateTime nowUtc = DateTime.UtcNow;
            PruneRateLimitQueue(rfRepeatTransmitTimes, nowUtc);
            if (rfRepeatTransmitTimes.Count >= MaxRfRepeatsPerMinute)
            {
                if ((nowUtc - lastRfRateLimitLogUtc).TotalSeconds >= RepeaterWaitLogThrottleSeconds)
                {
                    lastRfRateLimitLogUtc = nowUtc;
                    AddRepeaterLog("RF WAIT", pending == null ? string.Empty : pending.Source, pending == null ? string.Empty : pending.RepeatedPath, "rate limit " + MaxRfRepeatsPerMinute.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/min");
                }
                return false;
            }

            if (!IsSourceRateAvailable(rfRepeatTransmitTimesBySource, pending == null ? string.Empty : pending.Source, MaxRfRepeatsPerSourcePerMinute, nowUtc))
            {
                if ((nowUtc - lastRfRateLimitLogUtc).TotalSeconds >= RepeaterWaitLogThrottleSeconds)
                {
                    lastRfRateLimitLogUtc = nowUtc;
                    AddRepeaterLog("RF WAIT", pending == null ? string.Empty : pending.Source, pending == null ? string.Empty : pending.RepeatedPath, "source rate limit " + MaxRfRepeatsPerSourcePerMinute.ToString(System.Globalization.CultureInfo.InvariantCulture) + "/min");
                }
                return false;
            }

            return true;
        }

        /// <summary>
        /// The rate checks only read these histories, so a send counts toward the global and
        /// per-source limits only after it is recorded here. Pruning before the enqueue keeps the
        /// global history from growing.
        /// </summary>
        private void RememberRfRepeatTransmit(DateTime nowUtc, string source)
        {
            PruneRateLimitQueue(rfRepeatTransmitTimes, nowUtc);
            rfRepeatTransmitTimes.Enqueue(nowUtc);
            RememberSourceRate(rfRepeatTransmitTimesBySource, source, nowUtc);
        }
    }
}
