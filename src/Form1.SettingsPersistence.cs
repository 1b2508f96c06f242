/*
 * Loads the application's key=value settings file from the executable's folder at startup and
 * passes each entry to ApplyLoadedSetting. The closing handler is attached first, so settings are
 * saved on exit even when no file exists yet. A failure while reading or applying falls back to
 * default values for the core and soundcard settings.
 */
using System;
using System.IO;
using System.IO.Ports;
using System.Windows.Forms;

namespace PacketConsolePro
{
	public partial class Form1 : Form
	{
		private void LoadApplicationSettings()
		{
			string settingsFilePath;

			// Runs before the file existence check, so a first run with no settings file still
			// gets its save-on-close hook.
			AttachSaveSettingsOnClosing();
			settingsFilePath = GetSettingsFilePath();

			if (File.Exists(settingsFilePath) == false)
				return;

			try
			{
				string[] settingLines;

				// The node-row state is reset only when a file exists. ApplyLoadedSetting can then
				// fill loadedNodeRows from scratch, and the grid is not marked as already
				// populated.
				loadedNodeRows.Clear();
				nodeRowsWereLoadedFromSettings = false;
				nodeRowsAppliedToGrid = false;

				settingLines = File.ReadAllLines(settingsFilePath);

				foreach (string line in settingLines)
				{
					string cleanedLine;
					int equalsPosition;
					string settingName;
					string settingValue;

					cleanedLine = line.Trim();

					if (cleanedLine.Length == 0)
						continue;

					if (cleanedLine.StartsWith("#"))
						continue;

					equalsPosition = cleanedLine.IndexOf('=');

					// A position of -1 (no '=') and a position of 0 (empty name) both skip the
					// line. Only the first '=' splits, so "Name = a=b" gives the name "Name" and
					// the value "a=b".
					if (equalsPosition <= 0)
						continue;

					settingName = cleanedLine.Substring(0, equalsPosition).Trim();
					settingValue = cleanedLine.Substring(equalsPosition + 1).Trim();

					ApplyLoadedSetting(settingName, settingValue);
				}
			}
			catch
			{
				// Any exception lands here. Entries applied before the failure stay in place
				// unless they are among the defaults reset below.
				localCallsign = "NOCALL";
				selectedComPort = "COM3";
				selectedBaudRate = PacketBaudRateDefault;
				selectedTncMode = TncInterfaceBackendSoundcard;
				txDelayMs = 500;
				txTailMs = 120;
				ccaEnabled = true;
				ResetSoundcardDeviceSelections();
				SetSoundcardTxAudioLevelPercent(SoundcardTxAudioLevelDefaultPercent);
				SetSoundcardRxInputLevelPercent(100);
				SetSoundcardDcdThresholds(SoundcardDcdOnLevelDefault, SoundcardDcdOffLevelDefault);
				SetSoundcardRxUnmuteAfterPttMilliseconds(SoundcardRxUnmuteAfterPttDefaultMilliseconds);
				ResetConnectionSettingsToDefaults();
			}
		}

		private string GetSettingsFilePath()
		{
			return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SettingsFileName);
		}
	}
}
