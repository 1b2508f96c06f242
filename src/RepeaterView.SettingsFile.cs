/*
 * Saves the repeater panel's settings to a plain key=value text file in the application's base
 * directory and loads them back into the form's controls. The file also holds combo box painting
 * and disposal. SaveRepeaterSettings takes a snapshot from GetCurrentSettings and writes one
 * percent-escaped line per setting. LoadRepeaterSettings parses the file with ReadSettingsFile
 * into a case-insensitive dictionary, and the GetString, GetInt and GetBool helpers pick out each
 * value, keeping the control's current value when a key is missing or unreadable. Integers pass
 * through ClampDecimal before reaching NumericUpDown controls, and the suppressEnabledSwitchEvent
 * field stays true for the whole load.
 */
namespace PacketConsolePro
{
    partial class RepeaterView
    {
        private void LoadRepeaterSettings()
        {
            // A missing file is not an error: every control keeps its current value and the switch
            // is left as it is.
            string filePath = GetSettingsFilePath();
            if (!System.IO.File.Exists(filePath))
            {
                return;
            }

            try
            {
                // Set before any control changes and cleared in the finally block, so the flag is
                // reset even when parsing or a control assignment throws.
                suppressEnabledSwitchEvent = true;
                System.Collections.Generic.Dictionary<string, string> values = ReadSettingsFile(filePath);

                // The saved RepeaterEnabled key is never read back, so this line is the only place
                // the switch state is decided on load.
                repeaterEnabledSwitch.Checked = false;
                // Passing the current selection as the default means a missing key leaves the
                // combo unchanged, because SetComboByText ignores empty text and text that matches
                // no item.
                SetComboByText(modeComboBox, GetString(values, "RepeaterMode", GetSelectedComboText(modeComboBox)));
                SetComboByText(inputComboBox, GetString(values, "RepeaterInput", GetSelectedComboText(inputComboBox)));
                SetComboByText(outputComboBox, GetString(values, "RepeaterOutput", GetSelectedComboText(outputComboBox)));

                // Callsign, alias and both callsign lists are upper-cased on load, so a
                // hand-edited lowercase file still shows as upper case.
                callsignTextBox.Text = GetString(values, "RepeaterCallsign", callsignTextBox.Text).ToUpperInvariant();
                // NumericUpDown.Value throws when given a value outside Minimum..Maximum, so every
                // stored integer is clamped to the control's own range first.
                ssidNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterSsid", (int)ssidNumericUpDown.Value), ssidNumericUpDown.Minimum, ssidNumericUpDown.Maximum);
                aliasTextBox.Text = GetString(values, "RepeaterAlias", aliasTextBox.Text).ToUpperInvariant();
                txDelayNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterTxDelayMs", (int)txDelayNumericUpDown.Value), txDelayNumericUpDown.Minimum, txDelayNumericUpDown.Maximum);
                idleNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterIdleMs", (int)idleNumericUpDown.Value), idleNumericUpDown.Minimum, idleNumericUpDown.Maximum);
                holdoffNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterHoldoffMs", (int)holdoffNumericUpDown.Value), holdoffNumericUpDown.Minimum, holdoffNumericUpDown.Maximum);
                maxTxNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterMaxTxMs", (int)maxTxNumericUpDown.Value), maxTxNumericUpDown.Minimum, maxTxNumericUpDown.Maximum);

                aprsUiOnlyCheckBox.Checked = GetBool(values, "RepeaterAprsUiOnly", aprsUiOnlyCheckBox.Checked);
                duplicateProtectionCheckBox.Checked = GetBool(values, "RepeaterDuplicateProtection", duplicateProtectionCheckBox.Checked);
                wideOneCheckBox.Checked = GetBool(values, "RepeaterAllowWide11", wideOneCheckBox.Checked);
                wideTwoOneCheckBox.Checked = GetBool(values, "RepeaterAllowWide21", wideTwoOneCheckBox.Checked);
                wideTwoTwoCheckBox.Checked = GetBool(values, "RepeaterAllowWide22", wideTwoTwoCheckBox.Checked);
                duplicateCacheNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterDuplicateCacheSeconds", (int)duplicateCacheNumericUpDown.Value), duplicateCacheNumericUpDown.Minimum, duplicateCacheNumericUpDown.Maximum);
                allowListTextBox.Text = GetString(values, "RepeaterAllowCallsigns", allowListTextBox.Text).ToUpperInvariant();
                blockListTextBox.Text = GetString(values, "RepeaterBlockCallsigns", blockListTextBox.Text).ToUpperInvariant();

                aprsIsUploadCheckBox.Checked = GetBool(values, "RepeaterAprsIsUpload", aprsIsUploadCheckBox.Checked);
                // Passcode, server, latitude and longitude are taken as raw text with no parsing
                // or case change.
                passcodeTextBox.Text = GetString(values, "RepeaterAprsIsPasscode", passcodeTextBox.Text);
                aprsIsServerTextBox.Text = GetString(values, "RepeaterAprsIsServer", aprsIsServerTextBox.Text);
                aprsIsPortNumericUpDown.Value = ClampDecimal(GetInt(values, "RepeaterAprsIsPort", (int)aprsIsPortNumericUpDown.Value), aprsIsPortNumericUpDown.Minimum, aprsIsPortNumericUpDown.Maximum);
                latitudeTextBox.Text = GetString(values, "RepeaterLatitude", latitudeTextBox.Text);
                longitudeTextBox.Text = GetString(values, "RepeaterLongitude", longitudeTextBox.Text);
            }
            catch (System.Exception ex)
            {
                // Once an exception is caught, the keys after the failing one are not applied,
                // while controls already set keep their new values.
                AddRepeaterLog("CFG", "Repeater", string.Empty, "settings load failed: " + ex.Message);
            }
            finally
            {
                suppressEnabledSwitchEvent = false;
            }
        }

        private void SaveRepeaterSettings()
        {
            // Unlike loading, saving has no try/catch, so file write errors reach the caller.
            RepeaterSettings settings = GetCurrentSettings();
            System.Text.StringBuilder builder = new System.Text.StringBuilder();

            // Seguranca: o Repeater nunca inicia automaticamente ao abrir o WeltaTec.
            // O estado ligado/desligado continua mostrado na tela, mas nao e salvo como automatico.
            AppendSetting(builder, "RepeaterEnabled", false);
            // The order of keys does not matter to ReadSettingsFile, which looks values up by
            // name.
            AppendSetting(builder, "RepeaterMode", settings.Mode);
            AppendSetting(builder, "RepeaterInput", settings.Input);
            AppendSetting(builder, "RepeaterOutput", settings.Output);
            AppendSetting(builder, "RepeaterCallsign", settings.Callsign);
            AppendSetting(builder, "RepeaterSsid", settings.Ssid);
            AppendSetting(builder, "RepeaterAlias", settings.Alias);
            AppendSetting(builder, "RepeaterTxDelayMs", settings.TxDelayMs);
            AppendSetting(builder, "RepeaterIdleMs", settings.IdleTimeMs);
            AppendSetting(builder, "RepeaterHoldoffMs", settings.HoldoffMs);
            AppendSetting(builder, "RepeaterMaxTxMs", settings.MaxTxMs);
            AppendSetting(builder, "RepeaterAprsUiOnly", settings.AprsUiOnly);
            AppendSetting(builder, "RepeaterDuplicateProtection", settings.DuplicateProtection);
            AppendSetting(builder, "RepeaterAllowWide11", settings.AllowWide11);
            AppendSetting(builder, "RepeaterAllowWide21", settings.AllowWide21);
            AppendSetting(builder, "RepeaterAllowWide22", settings.AllowWide22);
            AppendSetting(builder, "RepeaterDuplicateCacheSeconds", settings.DuplicateCacheSeconds);
            AppendSetting(builder, "RepeaterAllowCallsigns", settings.AllowCallsigns);
            AppendSetting(builder, "RepeaterBlockCallsigns", settings.BlockCallsigns);
            AppendSetting(builder, "RepeaterAprsIsUpload", settings.AprsIsUpload);
            AppendSetting(builder, "RepeaterAprsIsPasscode", settings.AprsIsPasscode);
            AppendSetting(builder, "RepeaterAprsIsServer", settings.AprsIsServer);
            AppendSetting(builder, "RepeaterAprsIsPort", settings.AprsIsPort);
            AppendSetting(builder, "RepeaterLatitude", settings.Latitude);
            AppendSetting(builder, "RepeaterLongitude", settings.Longitude);

            // Replaces the whole file each time, so a key dropped from this list disappears from
            // the file on the next save.
            System.IO.File.WriteAllText(GetSettingsFilePath(), builder.ToString(), System.Text.Encoding.UTF8);
        }

        /// <summary>
        /// Ignores a null combo, applies the enabled state, then forces a white background and
        /// repaints so the look matches the white fill used in RepeaterComboBox_DrawItem.
        /// </summary>
        private static void SetRepeaterComboState(System.Windows.Forms.ComboBox comboBox, bool enabled)
        {
            if (comboBox == null)
            {
                return;
            }

            comboBox.Enabled = enabled;
            comboBox.BackColor = System.Drawing.Color.White;
            comboBox.Invalidate();
        }

        private static string GetSettingsFilePath()
        {
            // Resolved against the application's base directory rather than the current working
            // directory, so the same file is found however the process was started.
            return System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
        }

        private static System.Collections.Generic.Dictionary<string, string> ReadSettingsFile(string filePath)
        {
            // Keys match regardless of case, and a key that appears more than once keeps its last
            // value.
            System.Collections.Generic.Dictionary<string, string> values = new System.Collections.Generic.Dictionary<string, string>(System.StringComparer.OrdinalIgnoreCase);

            string[] lines = System.IO.File.ReadAllLines(filePath, System.Text.Encoding.UTF8);
            foreach (string rawLine in lines)
            {
                if (string.IsNullOrWhiteSpace(rawLine))
                {
                    continue;
                }

                string line = rawLine.Trim();
                // The '#' check runs on the trimmed line, so indented comment lines are skipped
                // too.
                if (line.StartsWith("#", System.StringComparison.Ordinal))
                {
                    continue;
                }

                // The split is on the first '=' only. A line with no '=', or with '=' as its first
                // character, is skipped.
                int separatorIndex = rawLine.IndexOf('=');
                if (separatorIndex <= 0)
                {
                    continue;
                }

                string key = rawLine.Substring(0, separatorIndex).Trim();
                string value = rawLine.Substring(separatorIndex + 1).Trim();
                // Reverses the escaping done in AppendSetting, for example "A%3DB" becomes "A=B".
                values[key] = System.Uri.UnescapeDataString(value);
            }

            return values;
        }

        private static void AppendSetting(System.Text.StringBuilder builder, string key, object value)
        {
            // Invariant culture keeps numbers free of local separators, booleans are written as
            // "True" or "False" (which bool.TryParse accepts), and null becomes an empty value.
            string text = value == null ? string.Empty : System.Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
            builder.Append(key);
            builder.Append('=');
            // Escaping turns '=', line breaks and spaces into %XX sequences, so every setting
            // stays on one line and splits cleanly on its first '='.
            builder.Append(System.Uri.EscapeDataString(text));
            builder.AppendLine();
        }

        private static string GetSelectedComboText(System.Windows.Forms.ComboBox comboBox)
        {
            // Returns empty text when nothing is selected, which SetComboByText then treats as
            // "leave unchanged".
            return comboBox != null && comboBox.SelectedItem != null ? comboBox.SelectedItem.ToString() : string.Empty;
        }

        private static void SetComboByText(System.Windows.Forms.ComboBox comboBox, string value)
        {
            if (comboBox == null || string.IsNullOrWhiteSpace(value))
            {
                return;
            }

            // The first item whose text matches, ignoring case, wins. If nothing matches, the
            // current selection stays.
            for (int i = 0; i < comboBox.Items.Count; i++)
            {
                if (System.String.Equals(comboBox.Items[i].ToString(), value, System.StringComparison.OrdinalIgnoreCase))
                {
                    comboBox.SelectedIndex = i;
                    return;
                }
            }
        }

        private static bool GetBool(System.Collections.Generic.Dictionary<string, string> values, string key, bool defaultValue)
        {
            string text;
            if (!values.TryGetValue(key, out text))
            {
                return defaultValue;
            }

            bool parsed;
            // Unparseable text such as "yes" or "1" falls back to the default rather than false.
            return bool.TryParse(text, out parsed) ? parsed : defaultValue;
        }

        private static int GetInt(System.Collections.Generic.Dictionary<string, string> values, string key, int defaultValue)
        {
            string text;
            if (!values.TryGetValue(key, out text))
            {
                return defaultValue;
            }

            int parsed;
            // NumberStyles.Integer allows a sign and surrounding whitespace but no group
            // separators, so "1,000" or a value beyond the int range falls back to the default.
            return int.TryParse(text, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out parsed) ? parsed : defaultValue;
        }

        private static string GetString(System.Collections.Generic.Dictionary<string, string> values, string key, string defaultValue)
        {
            string text;
            return values.TryGetValue(key, out text) ? text : defaultValue;
        }

        /// <summary>
        /// Converts to decimal and pins the value to the range, for example 5000 with a range of
        /// 0..1000 gives 1000, and -3 gives 0.
        /// </summary>
        private static decimal ClampDecimal(int value, decimal minimum, decimal maximum)
        {
            decimal current = value;
            if (current < minimum) return minimum;
            if (current > maximum) return maximum;
            return current;
        }

        private static void RepeaterComboBox_DrawItem(object sender, System.Windows.Forms.DrawItemEventArgs e)
        {
            System.Windows.Forms.ComboBox comboBox = sender as System.Windows.Forms.ComboBox;
            // A negative index means there is no item to paint.
            if (comboBox == null || e.Index < 0)
            {
                return;
            }

            // The ComboBoxEdit flag marks painting of the closed box's edit area. There, selection
            // highlighting is turned off, so the chosen item shows in plain colours on white.
            bool disabled = (e.State & System.Windows.Forms.DrawItemState.ComboBoxEdit) == System.Windows.Forms.DrawItemState.ComboBoxEdit;
            bool selected = (e.State & System.Windows.Forms.DrawItemState.Selected) == System.Windows.Forms.DrawItemState.Selected && !disabled;
            System.Drawing.Color background = selected ? System.Drawing.SystemColors.Highlight : System.Drawing.Color.White;
            System.Drawing.Color foreground = selected ? System.Drawing.SystemColors.HighlightText : System.Drawing.SystemColors.ControlText;

            // The brush is created and disposed on every paint call.
            using (System.Drawing.SolidBrush brush = new System.Drawing.SolidBrush(background))
            {
                e.Graphics.FillRectangle(brush, e.Bounds);
            }

            string text = comboBox.Items[e.Index] == null ? string.Empty : comboBox.Items[e.Index].ToString();
            System.Windows.Forms.TextRenderer.DrawText(
                e.Graphics,
                text,
                comboBox.Font,
                e.Bounds,
                foreground,
                System.Windows.Forms.TextFormatFlags.Left | System.Windows.Forms.TextFormatFlags.VerticalCenter | System.Windows.Forms.TextFormatFlags.EndEllipsis);

            // Draws the focus rectangle according to the focus state passed in the event args.
            e.DrawFocusRectangle();
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The components container is disposed only on an explicit Dispose call, not during
            // finalization.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        
    }
}
