using System.Collections.Generic;
using System.Windows.Forms;

namespace PacketConsolePro
{
	public partial class Form1 : Form
	{
		private const string SettingsFileName = "weltatec.cfg";
		private const int MaximumPacketMonitorRows = 1000;
		private const int MaximumMessageLogRows = 500;
		private bool gpsHasFix;

		private const int PacketBaudRateDefault = 1200;
		private bool nodeRowsWereLoadedFromSettings = false;
		private bool nodeRowsAppliedToGrid = false;

		private bool setupBatchSaveActive = false;
		private bool setupBatchSavePending = false;

		private const int SoundcardTxQueueMaxFrames = 50;
		/// <summary>
		/// Also used as the default TX tail when settings fail to load.
		/// </summary>
		private const int SoundcardRxUnmuteAfterPttDefaultMilliseconds = 120;

		/// <summary>
		/// DCD turns on at 18 and off at 12. The gap between them keeps carrier detect from
		/// flickering near one level.
		/// </summary>
		private const int SoundcardDcdOnLevelDefault = 18;
		private const int SoundcardDcdOffLevelDefault = 12;
		private const int SoundcardTxAudioLevelDefaultPercent = 55;

		private const string MainTerminalTabName = "Terminal";
		private const string TncInterfaceBackendSoundcard = "Sound Card";
		private const string TncInterfaceBackendAgwpe = "AGWPE";

		private string lastTncAction;

		private string aprsManualLatitudeText;
		private string aprsManualLongitudeText;

		private string localCallsign;
		private string selectedComPort;
		private int selectedBaudRate;
		private string selectedTncMode;

		private string pttMode;
		private string pttSerialPort;

		private int txDelayMs;
		private int txTailMs;

		private bool ccaEnabled;

		/// <summary>
		/// Defaults until setup or settings change them. Limits are in ApplyConnectionSetupValues,
		/// and all intervals are in milliseconds.
		/// </summary>
		private int ConnectRetryMaxAttempts = 3;
		private int ConnectRetryIntervalMilliseconds = 60000;
		private int DisconnectRetryMaxAttempts = 3;
		private int DisconnectRetryIntervalMilliseconds = 30000;
		private int InformationRetryMaxAttempts = 2;
		private int InformationRetryIntervalMilliseconds = 30000;
		private int InformationQueueMaxMessages = 20;
		private int LinkSupervisionIdleMilliseconds = 120000;
		private int LinkSupervisionRetryMilliseconds = 120000;
		private int MessageOnlyTabTtlMilliseconds = 900000;

		private readonly List<string[]> loadedNodeRows = new List<string[]>();

		/// <summary>
		/// Range 0..100. At 100 the gain percent is 300.
		/// </summary>
		private int soundcardRxInputLevelPercent = 100;
	}
}
