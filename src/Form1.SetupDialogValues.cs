/*
 * Backs the setup dialog. It enables or grays controls by the chosen TNC and PTT mode, fills
 * serial port lists, maps mode-name aliases to canonical names, converts soundcard level and
 * timing values, and commits edited values into the form's fields. Commit methods write fields,
 * call SaveApplicationSettings and refresh status labels. While a batch begun by
 * BeginSetupBatchSave is active, they skip their own terminal line, and EndSetupBatchSave writes
 * one summary and saves once if a save was pending. A null control argument generally falls back
 * to the stored field value or is skipped.
 */
using System;
using System.Drawing;
using System.IO.Ports;
using System.Windows.Forms;

namespace PacketConsolePro
{
	public partial class Form1 : Form
	{
		private void ApplyPttModeControlState(ComboBox pttModeComboBox, Label pttSerialPortLabel, ComboBox pttSerialPortComboBox)
		{
			string modeName;
			bool serialPttSelected;

			// With no combo box, the stored pttMode decides, so the method also works before the
			// dialog controls exist.
			modeName = (pttModeComboBox == null) ? pttMode : pttModeComboBox.Text;
			serialPttSelected = IsPttSerialModeName(modeName);

			SetSetupControlEnabled(pttSerialPortLabel, serialPttSelected);
			SetSetupComboBoxEnabled(pttSerialPortComboBox, serialPttSelected);
		}

		private void ApplySetupManualAprsPositionValues(TextBox manualLatitudeTextBox, TextBox manualLongitudeTextBox)
		{
			string enteredLatitudeText;
			string enteredLongitudeText;

			// With a GPS fix, the manual position is not used, so edits are ignored rather than
			// saved.
			if (gpsHasFix == true)
				return;

			enteredLatitudeText = (manualLatitudeTextBox == null) ? aprsManualLatitudeText : manualLatitudeTextBox.Text.Trim();
			enteredLongitudeText = (manualLongitudeTextBox == null) ? aprsManualLongitudeText : manualLongitudeTextBox.Text.Trim();

			// If both trimmed texts equal the stored ones exactly, the method returns without
			// saving or redrawing the map.
			if (String.Equals(aprsManualLatitudeText, enteredLatitudeText, StringComparison.Ordinal) == true &&
				String.Equals(aprsManualLongitudeText, enteredLongitudeText, StringComparison.Ordinal) == true)
			{
				return;
			}

			aprsManualLatitudeText = enteredLatitudeText;
			aprsManualLongitudeText = enteredLongitudeText;

			SaveGpsSettings();
			lastTncAction = "Manual APRS position saved";

			UpdateRuntimeStatusLabels();
			UpdateGpsMapArea(true);
		}

		private void LoadActivePttComPortsIntoComboBox(ComboBox pttPortComboBox)
		{
			string[] portNames;
			string selectedPortName;
			int indexNumber;

			pttPortComboBox.Items.Clear();

			portNames = SerialPort.GetPortNames();
			// The ordinal, case-insensitive sort gives a stable list order. Names compare as text,
			// so "COM10" sorts before "COM3".
			Array.Sort(portNames, StringComparer.OrdinalIgnoreCase);

			for (indexNumber = 0; indexNumber < portNames.Length; indexNumber++)
				pttPortComboBox.Items.Add(portNames[indexNumber]);

			selectedPortName = NormalizeComPort(pttSerialPort);

			// The stored port is reselected only if it is currently present. Otherwise the first
			// listed port is shown, but pttSerialPort itself is left unchanged here.
			if (selectedPortName.Length > 0 && pttPortComboBox.Items.Contains(selectedPortName) == true)
			{
				pttPortComboBox.Text = selectedPortName;
				return;
			}

			if (pttPortComboBox.Items.Count > 0)
			{
				pttPortComboBox.SelectedIndex = 0;
				return;
			}

			pttPortComboBox.Text = String.Empty;
		}
		private void ApplyTncModeControlState(
			ComboBox tncModeComboBox,
			Label comPortLabel,
			ComboBox comPortComboBox,
			Label baudLabel,
			ComboBox baudComboBox,
			Label txDelayLabel,
			NumericUpDown txDelayNumeric,
			Label tailLabel,
			NumericUpDown tailNumeric,
			CheckBox ccaCheckBox,
			Button openTncButton,
			Button closeTncButton,
			Label soundcardSettingsLabel,
			Label soundcardRxLabel,
			ComboBox soundcardRxComboBox,
			Label soundcardTxLabel,
			ComboBox soundcardTxComboBox,
			Label soundcardRxLevelLabel,
			SoundcardAudioLevelBar setupSoundcardLevelBar,
			Label soundcardRxInputLevelLabel,
			TrackBar soundcardRxInputLevelTrackBar,
			Label soundcardRxInputLevelValueLabel,
			Label soundcardTxLevelLabel,
			TrackBar soundcardTxLevelTrackBar,
			Label soundcardTxLevelValueLabel,
			Label soundcardDcdOnLabel,
			TrackBar soundcardDcdOnTrackBar,
			Label soundcardDcdOnValueLabel,
			Label soundcardDcdOffLabel,
			TrackBar soundcardDcdOffTrackBar,
			Label soundcardDcdOffValueLabel,
			Button refreshSoundcardDevicesButton
		)
		{
			string modeName;
			bool soundcardSelected;
			bool disabledSelected;
			bool serialAndTimingEnabled;
			bool ccaEnabledByMode;
			bool kissSelected;
			bool closeEnabled;
			bool selectedModeWasKiss;

			// The combo box text is the mode being edited, while selectedTncMode is the mode last
			// applied. Both are read because the Close button depends on both.
			modeName = (tncModeComboBox == null) ? selectedTncMode : tncModeComboBox.Text;
			soundcardSelected = IsSoundCardModeName(modeName);
			disabledSelected = IsDisabledTncModeName(modeName);
			serialAndTimingEnabled = (disabledSelected == false);
			// CCA is offered only for hardware modes that are not disabled. Sound Card and the
			// disabled modes both gray it.
			ccaEnabledByMode = (soundcardSelected == false && disabledSelected == false);
			kissSelected = IsKissTncModeName(modeName);
			selectedModeWasKiss = IsKissTncModeName(selectedTncMode);

			SetSetupControlEnabled(comPortLabel, serialAndTimingEnabled);
			SetSetupComboBoxEnabled(comPortComboBox, serialAndTimingEnabled);

			// Baud rate is editable only for KISS TNC. TX delay and tail stay enabled for every
			// mode, including disabled ones.
			SetSetupControlEnabled(baudLabel, kissSelected);
			SetSetupComboBoxEnabled(baudComboBox, kissSelected);
			SetSetupControlEnabled(txDelayLabel, true);
			SetSetupControlEnabled(txDelayNumeric, true);
			SetSetupControlEnabled(tailLabel, true);
			SetSetupControlEnabled(tailNumeric, true);
			SetSetupControlEnabled(ccaCheckBox, ccaEnabledByMode);

			SetSetupControlEnabled(soundcardSettingsLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardRxLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardRxComboBox, soundcardSelected);
			SetSetupControlEnabled(soundcardTxLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardTxComboBox, soundcardSelected);
			SetSetupControlEnabled(soundcardRxLevelLabel, soundcardSelected);
			SetSetupControlEnabled(setupSoundcardLevelBar, soundcardSelected);
			SetSetupControlEnabled(soundcardRxInputLevelLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardRxInputLevelTrackBar, soundcardSelected);
			SetSetupControlEnabled(soundcardRxInputLevelValueLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardTxLevelLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardTxLevelTrackBar, soundcardSelected);
			SetSetupControlEnabled(soundcardTxLevelValueLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOnLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOnTrackBar, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOnValueLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOffLabel, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOffTrackBar, soundcardSelected);
			SetSetupControlEnabled(soundcardDcdOffValueLabel, soundcardSelected);
			SetSetupControlEnabled(refreshSoundcardDevicesButton, soundcardSelected);

			closeEnabled = IsCurrentTncInterfaceOpen();

			if (openTncButton != null)
			{
				// Open is allowed only for KISS TNC while no interface is open.
				openTncButton.Enabled = (kissSelected == true) && (closeEnabled == false);
				openTncButton.ForeColor = openTncButton.Enabled ? Color.Black : Color.Gray;
			}

			if (closeTncButton != null)
			{
				// Close is allowed only when the applied mode and the edited mode are both KISS
				// TNC and an interface is open. Switching the combo box away from KISS therefore
				// grays Close even while a KISS link is open.
				closeTncButton.Enabled = (selectedModeWasKiss == true) && (closeEnabled == true) && (kissSelected == true);
				closeTncButton.ForeColor = closeTncButton.Enabled ? Color.Black : Color.Gray;
			}
		}
        private void SetSetupControlEnabled(Control control, bool enabled)
		{
			if (control == null)
				return;

			control.Enabled = enabled;
			control.ForeColor = enabled ? Color.Black : Color.Gray;
		}

		private void SetSetupComboBoxEnabled(ComboBox comboBox, bool enabled)
		{
			if (comboBox == null)
				return;

			comboBox.Enabled = enabled;
			// Popup flat style is set on every call so that the BackColor change shows on the
			// combo box.
			comboBox.FlatStyle = FlatStyle.Popup;
			comboBox.BackColor = enabled ? Color.White : SystemColors.Control;
			comboBox.ForeColor = enabled ? Color.Black : Color.Gray;
		}
        private void ConfigureTncModeComboBox(ComboBox tncModeComboBox)
		{
			if (tncModeComboBox == null)
				return;

			tncModeComboBox.Items.Clear();
			// BayCom and AirLink are listed but drawn in gray text by the handler below. Drawing
			// does not block selecting them; GetSelectableTncModeFallback later maps such a choice
			// to KISS TNC.
			tncModeComboBox.Items.AddRange(new object[] { "Sound Card", "Real Modem USB", "KISS TNC", "BayCom modem", "AirLink modem" });
			tncModeComboBox.DrawMode = DrawMode.OwnerDrawFixed;
			tncModeComboBox.DrawItem += delegate(object sender, DrawItemEventArgs e)
			{
				string itemText;
				bool disabledItem;
				Color textColor;

				e.DrawBackground();

				// DrawItem can fire with index -1 for the empty edit area, so only the background
				// is painted then.
				if (e.Index < 0 || e.Index >= tncModeComboBox.Items.Count)
					return;

				itemText = Convert.ToString(tncModeComboBox.Items[e.Index]);
				disabledItem = IsDisabledTncModeName(itemText);
				textColor = disabledItem ? SystemColors.GrayText : e.ForeColor;

				TextRenderer.DrawText(e.Graphics, itemText, e.Font, e.Bounds, textColor, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPrefix);
				// Disabled entries get no focus rectangle, so they look inert when hovered.
				if (disabledItem == false)
					e.DrawFocusRectangle();
			};
		}

		/// <summary>
		/// Maps known aliases to one canonical name, for example "soundcard" to "Sound Card" and
		/// "Serial TNC" to "Serial Modem". A blank name becomes "KISS TNC", and an unknown name is
		/// returned trimmed but otherwise unchanged.
		/// </summary>
		private string NormalizeTncModeName(string modeName)
		{
			string cleanedModeName;

			if (String.IsNullOrWhiteSpace(modeName) == true)
				return "KISS TNC";

			cleanedModeName = modeName.Trim();

			if (IsSoundCardModeName(cleanedModeName) == true)
				return "Sound Card";

			if (IsAgwpeModeName(cleanedModeName) == true)
				return "AGWPE";

			if (IsSerialModemModeName(cleanedModeName) == true)
				return "Serial Modem";

			if (IsRealModemUsbModeName(cleanedModeName) == true)
				return "Real Modem USB";

			if (IsBayComModemModeName(cleanedModeName) == true)
				return "BayCom modem";

			if (IsAirlinkModemModeName(cleanedModeName) == true)
				return "AirLink modem";

			return cleanedModeName;
		}

		/// <summary>
		/// Reduces any mode name to one of the three modes that can be selected. Disabled and
		/// unknown modes, for example "BayCom modem" or "AGWPE", become "KISS TNC".
		/// </summary>
		private string GetSelectableTncModeFallback(string modeName)
		{
			string normalizedModeName;

			normalizedModeName = NormalizeTncModeName(modeName);

			if (IsKissTncModeName(normalizedModeName) == true)
				return "KISS TNC";

			if (IsSoundCardModeName(normalizedModeName) == true)
				return "Sound Card";

			if (IsRealModemUsbModeName(normalizedModeName) == true)
				return "Real Modem USB";

			return "KISS TNC";
		}

		private bool IsSoundCardModeName(string modeName)
		{
			string cleanedModeName;

			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			cleanedModeName = modeName.Trim();

			if (String.Equals(cleanedModeName, "Sound Card", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			if (String.Equals(cleanedModeName, "Soundcard modem", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			if (String.Equals(cleanedModeName, "Soundcard", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			if (String.Equals(cleanedModeName, "Sound Card modem", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			return false;
		}
        private bool IsAgwpeModeName(string modeName)
		{
			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			return String.Equals(modeName.Trim(), "AGWPE", StringComparison.OrdinalIgnoreCase);
		}
        private bool IsSerialModemModeName(string modeName)
		{
			string cleanedModeName;

			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			cleanedModeName = modeName.Trim();

			if (String.Equals(cleanedModeName, "Serial Modem", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			if (String.Equals(cleanedModeName, "Serial TNC", StringComparison.OrdinalIgnoreCase) == true)
				return true;

			return false;
		}
        private bool IsRealModemUsbModeName(string modeName)
		{
			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			return String.Equals(modeName.Trim(), "Real Modem USB", StringComparison.OrdinalIgnoreCase);
		}
        private bool IsBayComModemModeName(string modeName)
		{
			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			return String.Equals(modeName.Trim(), "BayCom modem", StringComparison.OrdinalIgnoreCase);
		}
        private bool IsAirlinkModemModeName(string modeName)
		{
			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			return String.Equals(modeName.Trim(), "AirLink modem", StringComparison.OrdinalIgnoreCase);
		}

		/// <summary>
		/// The name is normalized first, so aliases such as "Serial TNC" count as disabled, while
		/// null or blank (normalized to KISS TNC) does not.
		/// </summary>
		private bool IsDisabledTncModeName(string modeName)
		{
			string normalizedModeName;

			normalizedModeName = NormalizeTncModeName(modeName);

			return IsAgwpeModeName(normalizedModeName) ||
				IsSerialModemModeName(normalizedModeName) ||
				IsBayComModemModeName(normalizedModeName) ||
				IsAirlinkModemModeName(normalizedModeName);
		}
        /// <summary>
        /// Matching is trimmed and case-insensitive, so "kiss tnc " also counts as KISS. Blank
        /// input is never KISS.
        /// </summary>
        private bool IsKissTncModeName(string modeName)
		{
			if (String.IsNullOrWhiteSpace(modeName) == true)
				return false;

			return String.Equals(modeName.Trim(), "KISS TNC", StringComparison.OrdinalIgnoreCase);
		}
        private void LoadActiveComPortsIntoComboBox(ComboBox comPortComboBox)
		{
			string[] portNames;
			string selectedPortName;
			int indexNumber;

			comPortComboBox.Items.Clear();

			portNames = SerialPort.GetPortNames();
			Array.Sort(portNames, StringComparer.OrdinalIgnoreCase);

			for (indexNumber = 0; indexNumber < portNames.Length; indexNumber++)
				comPortComboBox.Items.Add(portNames[indexNumber]);

			selectedPortName = NormalizeComPort(selectedComPort);

			// Same selection rule as the PTT port list, except that the first listed port replaces
			// selectedComPort when the stored port is absent.
			if (selectedPortName.Length > 0 && comPortComboBox.Items.Contains(selectedPortName) == true)
			{
				comPortComboBox.Text = selectedPortName;
				return;
			}

			if (comPortComboBox.Items.Count > 0)
			{
				comPortComboBox.SelectedIndex = 0;
				selectedComPort = comPortComboBox.Text;
				return;
			}

			comPortComboBox.Text = String.Empty;
		}
        private decimal ClampDecimal(int value, decimal minimum, decimal maximum)
		{
			if ((decimal)value < minimum)
				return minimum;

			if ((decimal)value > maximum)
				return maximum;

			return (decimal)value;
		}

		/// <summary>
		/// Minimum and Maximum are set before Value, and the value is clamped to them.
		/// NumericUpDown throws if Value is outside its range.
		/// </summary>
		private void ConfigureSetupNumeric(NumericUpDown control, int value, int minimum, int maximum, int increment)
		{
			control.Minimum = (decimal)minimum;
			control.Maximum = (decimal)maximum;
			control.Increment = (decimal)increment;
			control.Value = ClampDecimal(value, control.Minimum, control.Maximum);
		}

		private void ConfigureSetupTrackBar(TrackBar control, int value, int minimum, int maximum, int tickFrequency, int smallChange, int largeChange)
		{
			control.Minimum = minimum;
			control.Maximum = maximum;
			// Tick and step sizes are at least 1, so a zero or negative argument cannot produce an
			// invalid TrackBar step.
			control.TickFrequency = Math.Max(1, tickFrequency);
			control.SmallChange = Math.Max(1, smallChange);
			control.LargeChange = Math.Max(1, largeChange);
			control.AutoSize = false;
			control.Value = ClampInteger(value, control.Minimum, control.Maximum);
		}

		private void SetSetupValueLabel(Label label, int value, string suffix = "")
		{
			if (label == null)
				return;

			label.Text = value.ToString() + suffix;
		}
        private int GetSoundcardRxInputLevelPercent()
		{
			return ClampInteger(soundcardRxInputLevelPercent, 0, 100);
		}

		private int GetSoundcardRxInputGainPercent()
		{
			// Maps the 0..100 input setting to a 0..300 gain percent, rounding half up. For
			// example, 50 gives (15000+50)/100 = 150, and 33 gives 9950/100 = 99.
			return (GetSoundcardRxInputLevelPercent() * 300 + 50) / 100;
		}

		private void SetSoundcardRxInputLevelPercent(int value)
		{
			soundcardRxInputLevelPercent = ClampInteger(value, 0, 100);
		}

		private void ApplySoundcardRxInputLevelSetupValue(int value)
		{
			SetSoundcardRxInputLevelPercent(value);
			SaveApplicationSettings();
			UpdateSettingsStatusLabels();
			UpdateStatusForSelectedTab();
			UpdateTncStatusLabels();
			UpdateRuntimeStatusLabels();
		}

		private int ApplySoundcardRxInputLevelToLevel(int rawLevel)
		{
			// A negative value passes through unchanged so that the level bar can show "no
			// reading". Other values are limited to 0..100.
			if (rawLevel < 0)
				return rawLevel;

			return ClampInteger(rawLevel, 0, 100);
		}

		/// <summary>
		/// Rescales an average measured at one input setting to what it would read at another by
		/// the ratio of their gains. With average 40, reference 100 (gain 300) and target 50 (gain
		/// 150), the result is (40*150+150)/300 = 20. Reference gain is at least 1 to avoid
		/// dividing by zero when the reference setting is 0. The long math keeps the product from
		/// overflowing.
		/// </summary>
		private int ScaleSoundcardAverageLevelForRxSetting(int averageLevel, int referenceLevelPercent, int targetLevelPercent)
		{
			int referenceGainPercent;
			int targetGainPercent;
			int scaledLevel;

			if (averageLevel < 0)
				return -1;

			referenceGainPercent = Math.Max(1, ConvertSoundcardRxInputLevelPercentToGainPercent(referenceLevelPercent));
			targetGainPercent = ConvertSoundcardRxInputLevelPercentToGainPercent(targetLevelPercent);
			scaledLevel = (int)(((long)averageLevel * (long)targetGainPercent + (referenceGainPercent / 2)) / referenceGainPercent);
			return ClampInteger(scaledLevel, 0, 100);
		}

		private int ConvertSoundcardRxInputLevelPercentToGainPercent(int levelPercent)
		{
			return (ClampInteger(levelPercent, 0, 100) * 300 + 50) / 100;
		}

		private void ApplyLiveSoundcardSetupValues(string rxDeviceName, string txDeviceName, int rxInputLevelPercent, int txAudioLevelPercent, int dcdOnLevel, int dcdOffLevel, bool restartOpenSoundcardInterface)
		{
			SetSoundcardRxDeviceName(rxDeviceName);
			SetSoundcardTxDeviceName(txDeviceName);
			SetSoundcardRxInputLevelPercent(rxInputLevelPercent);
			SetSoundcardTxAudioLevelPercent(txAudioLevelPercent);
			SetSoundcardDcdThresholds(dcdOnLevel, dcdOffLevel);

			SaveApplicationSettings();

			// The interface is closed and reopened only when asked, when the soundcard backend is
			// selected, and when it is open. The new values are stored before the reopen.
			if (restartOpenSoundcardInterface == true && IsSoundcardTncInterfaceSelected() == true && IsCurrentTncInterfaceOpen() == true)
			{
				CloseAllTncInterfacesFromSetup();
				OpenCurrentTncInterface();
			}

			UpdateSettingsStatusLabels();
			UpdateStatusForSelectedTab();
			UpdateTncStatusLabels();
			UpdateRuntimeStatusLabels();
			SynchronizeCurrentTncInterfaceStatus();
		}

		private void SynchronizeSetupSoundcardThresholdMarkers(SoundcardAudioLevelBar setupSoundcardLevelBar, TrackBar soundcardDcdOnTrackBar, TrackBar soundcardDcdOffTrackBar)
		{
			if (setupSoundcardLevelBar == null || soundcardDcdOnTrackBar == null || soundcardDcdOffTrackBar == null)
				return;

			setupSoundcardLevelBar.ThresholdOnLevel = soundcardDcdOnTrackBar.Value;
			setupSoundcardLevelBar.ThresholdOffLevel = soundcardDcdOffTrackBar.Value;
		}

		private void UpdateSetupSoundcardLevelBar(ComboBox tncModeComboBox, SoundcardAudioLevelBar setupSoundcardLevelBar)
		{
			if (setupSoundcardLevelBar == null)
				return;

			// Outside Sound Card mode, both bar levels are set to -1, which is the same negative
			// "no reading" value that ApplySoundcardRxInputLevelToLevel passes through.
			if (IsSoundCardModeName((tncModeComboBox == null) ? selectedTncMode : tncModeComboBox.Text) == false)
			{
				setupSoundcardLevelBar.Level = -1;
				setupSoundcardLevelBar.AverageLevel = -1;
				return;
			}

			setupSoundcardLevelBar.Level = ApplySoundcardRxInputLevelToLevel(GetSoundcardStatusBarLevel());
			setupSoundcardLevelBar.AverageLevel = ApplySoundcardRxInputLevelToLevel(GetSoundcardLastRxAverageLevel());
		}
        private int MillisecondsToSeconds(int milliseconds)
		{
			// Results are whole seconds rounded down, with a minimum of 1. For example, 2500 gives
			// 2, and 0 or 999 give 1.
			if (milliseconds <= 0)
				return 1;

			return Math.Max(1, milliseconds / 1000);
		}

		private int SecondsToMilliseconds(int seconds)
		{
			// Seconds below 1 count as 1, so 0 gives 1000 ms.
			return Math.Max(1, seconds) * 1000;
		}
        private void BeginSetupBatchSave()
		{
			setupBatchSaveActive = true;
			setupBatchSavePending = false;
		}

		private void EndSetupBatchSave(string summaryText)
		{
			bool hadPendingBatchSave;

			// The pending flag is captured before both flags are cleared. That way a single
			// SaveApplicationSettings runs after the batch, and the save itself runs with batch
			// mode already off.
			hadPendingBatchSave = setupBatchSavePending;

			setupBatchSaveActive = false;
			setupBatchSavePending = false;

			if (hadPendingBatchSave == true)
				SaveApplicationSettings();

			UpdateSettingsStatusLabels();
			UpdateStatusForSelectedTab();
			UpdateTncStatusLabels();
			UpdateRuntimeStatusLabels();

			AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** " + summaryText + ": " + localCallsign + " / " + selectedComPort + " / " + selectedBaudRate.ToString() + " bps / " + selectedTncMode + " / " + BuildPttStatusText(), TerminalBlueColor());
		}

		private bool IsSetupBatchSaveActive()
		{
			return setupBatchSaveActive;
		}

		private void ApplySetupValues(string newLocalCallsign, string newComPort, string newBaudRate, string newTncMode, int newTxDelayMs, int newTailMs, bool newCcaEnabled)
		{
			string cleanedCallsign;
			string cleanedTncMode;

			cleanedCallsign = NormalizeCallsign(newLocalCallsign);
			// Disabled or unknown modes collapse to a selectable one here, before any field
			// changes.
			cleanedTncMode = GetSelectableTncModeFallback(newTncMode);

			if (cleanedCallsign.Length == 0)
				cleanedCallsign = "NOCALL";

			// Called while localCallsign, port, baud and selectedTncMode still hold their previous
			// values. Only the new mode is passed in.
			PrepareTncModeChangeBeforeApply(cleanedTncMode);

			localCallsign = cleanedCallsign;
			selectedComPort = NormalizeComPort(newComPort);
			// ParseBaudRate receives the current rate as its fallback argument.
			selectedBaudRate = ParseBaudRate(newBaudRate, selectedBaudRate);
			selectedTncMode = cleanedTncMode;
			txDelayMs = newTxDelayMs;
			txTailMs = newTailMs;
			ccaEnabled = newCcaEnabled;

			SaveApplicationSettings();

			UpdateSettingsStatusLabels();
			UpdateStatusForSelectedTab();

			if (IsSetupBatchSaveActive() == false)
				AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Setup saved: " + localCallsign + " / " + selectedComPort + " / " + selectedBaudRate.ToString() + " bps / " + selectedTncMode, TerminalBlueColor());
		}

		private void ApplyPttSetupValues(string newPttMode, string newPttSerialPort)
		{
			pttMode = NormalizePttModeName(newPttMode);
			pttSerialPort = NormalizeComPort(newPttSerialPort);

			SaveApplicationSettings();

			UpdateSettingsStatusLabels();
			UpdateStatusForSelectedTab();
			UpdateTncStatusLabels();

			if (IsSetupBatchSaveActive() == false)
				AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** PTT setup saved: " + BuildPttStatusText(), TerminalBlueColor());
		}
        private void ApplyConnectionSetupValues(
			int connectAttempts,
			int connectRetrySeconds,
			int disconnectAttempts,
			int disconnectRetrySeconds,
			int informationAttempts,
			int informationRetrySeconds,
			int linkIdleSeconds,
			int linkRetrySeconds,
			int messageOnlyTimeoutSeconds,
			int informationQueueLimit
		)
		{
			// Bounds: attempts 1..10, retry intervals 1..600 s, link idle, link retry and
			// message-only timeouts 5..3600 s, queue 1..100 messages. Seconds are stored as
			// milliseconds, so a retry of 30 s becomes 30000 ms.
			ConnectRetryMaxAttempts = ClampInteger(connectAttempts, 1, 10);
			ConnectRetryIntervalMilliseconds = SecondsToMilliseconds(ClampInteger(connectRetrySeconds, 1, 600));

			DisconnectRetryMaxAttempts = ClampInteger(disconnectAttempts, 1, 10);
			DisconnectRetryIntervalMilliseconds = SecondsToMilliseconds(ClampInteger(disconnectRetrySeconds, 1, 600));

			InformationRetryMaxAttempts = ClampInteger(informationAttempts, 1, 10);
			InformationRetryIntervalMilliseconds = SecondsToMilliseconds(ClampInteger(informationRetrySeconds, 1, 600));

			LinkSupervisionIdleMilliseconds = SecondsToMilliseconds(ClampInteger(linkIdleSeconds, 5, 3600));
			LinkSupervisionRetryMilliseconds = SecondsToMilliseconds(ClampInteger(linkRetrySeconds, 5, 3600));
			MessageOnlyTabTtlMilliseconds = SecondsToMilliseconds(ClampInteger(messageOnlyTimeoutSeconds, 5, 3600));
			InformationQueueMaxMessages = ClampInteger(informationQueueLimit, 1, 100);

			SaveApplicationSettings();

			if (IsSetupBatchSaveActive() == false)
				AddTerminalToTab(MainTerminalTabName, DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Connection setup saved", TerminalBlueColor());
		}
        
	}
}
