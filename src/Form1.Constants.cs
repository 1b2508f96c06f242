/*
 * Gathers the shared fixed values for Form1: row caps, default audio and radio levels, APRS and
 * BBS text and timing, file names, Windows wave-in codes and the string keys for saved settings.
 * It also holds a few mutable flags for GPS fix, node-row loading and batched setup saving. These
 * flags are instance fields, and each starts false.
 */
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
		/// <summary>
		/// Whether rows came from settings and whether they reached the grid are kept as two flags,
		/// so each can be true without the other.
		/// </summary>
		private bool nodeRowsWereLoadedFromSettings = false;
		private bool nodeRowsAppliedToGrid = false;

		/// <summary>
		/// The two flags are separate so that a save can be active and another save can also be
		/// pending.
		/// </summary>
		private bool setupBatchSaveActive = false;
		private bool setupBatchSavePending = false;

		/// <summary>
		/// DCD turns on at 18 and off at 12. The gap between them keeps carrier detect from
		/// flickering near one level.
		/// </summary>
		private const int SoundcardDcdOnLevelDefault = 18;
		private const int SoundcardTxAudioLevelDefaultPercent = 55;
		private const string AprsRfPathWide1 = "WIDE1-1";
		/// <summary>
		/// The hops are comma-separated in APRS path order, so WIDE1-1 is tried before WIDE2-1.
		/// </summary>
		private const string AprsRfPathWide2 = "WIDE1-1,WIDE2-1";
		private const string AprsRfPathNoneDisplayText = "None";
		private const string AprsMapProviderAprsFi = "aprs.fi";
		private const string AprsMapProviderAprsMapInfo = "aprs-map.info";
		/// <summary>
		/// Sixty-seven characters is the APRS limit for the text of a single message.
		/// </summary>
		private const int AprsMessageTextMaxLength = 67;
		private const int AprsRfMapStationExpireMinutes = 60;
		private const string AprsStatusSendButtonReadyText = "Send";
		private const string AprsIsSendButtonReadyText = "Send to APRS-IS";
		private const string AprsRfSendButtonReadyText = "Send to APRS RF";
		private const string DefaultAprsIsStatusText = "WeltaTec packet station";
		private const string DefaultAprsRfStatusText = "WeltaTec packet station";
		private const string BetaLockedAprsBeaconTextNote = "The beacon text is fixed in this beta.";
		private const string ToolbarAttentionTag = "attention";
		private const string ConnectionStateConnected = "Connected";
		private const string ConnectionStateMessageOnly = "Message only";
		private const string ConnectionStateWaitingUa = "Waiting UA";
		private const string ConnectionStateDisconnecting = "Disconnecting";
		private const string ConnectionStateLinkLost = "Link lost";
		private const string ConnectionStateInactive = "Inactive";
		/// <summary>
		/// This is 5000 ms, or 5 seconds. The forward response timeout below is 60000 ms, or one
		/// minute.
		/// </summary>
		private const int BbsAx25DisconnectRetryMilliseconds = 5000;
		private const int BbsForwardResponseTimeoutMilliseconds = 60000;
		private const int BbsDefaultTransportPayloadBytes = 128;
		private const int BbsMaximumQueuedTransportFrames = 64;
		private const string BbsSettingsFileName = "bbs-settings.xml";
		private const string BbsLogFileName = "bbs.log";
		private const string BbsBackupDirectoryName = "Backups";
		private const string BbsTextsDirectoryName = "BBS texts";
		/// <summary>
		/// Zero is the result that winmm wave functions return on success.
		/// </summary>
		private const uint MMSYSERR_NOERROR = 0u;
		/// <summary>
		/// This matches CALLBACK_FUNCTION for waveInOpen, so the driver reports through a callback
		/// function.
		/// </summary>
		private const uint SoundcardCallbackFunction = 0x00030000u;
		/// <summary>
		/// This matches MM_WIM_DATA, the message that signals a filled wave-in buffer.
		/// </summary>
		private const uint SoundcardWaveInDataMessage = 0x3C0u;
		private const int SoundcardLevelSampleRate = 12000;
		private const int SoundcardAudioFallbackMaxSamples = 72000;
		/// <summary>
		/// As an amplitude ratio, -40 dB is 10^(-40/20) = 0.01, so the quietest level is one
		/// hundredth of full scale.
		/// </summary>
		private const double SoundcardTxAudioLevelMinimumDecibels = -40.0;
		private const string SoundcardDefaultInputDeviceName = "Default input device";
		private const string SoundcardDefaultOutputDeviceName = "Default output device";
		private const int SoundcardSetupTestToneMaximumMilliseconds = 5000;
		private const double SoundcardPllLockHoldSeconds = 1.0;
		private const int GpsAprsDefaultTxDelayMilliseconds = 300;
		/// <summary>
		/// 1024L * 1024L gives 1,048,576 bytes. The L suffix makes the product a long.
		/// </summary>
		private const long DiagnosticMaximumFileBytes = 1024L * 1024L;
		/// <summary>
		/// These strings act as stored key names, so renaming any of them would stop values saved
		/// under the old name from being found.
		/// </summary>
		private const string GpsSettingsPortKey = "GpsPort";
		private const string GpsSettingsBaudKey = "GpsBaudRate";
		private const string AprsIsServerSettingsKey = "AprsIsServer";
		private const string AprsIsPortSettingsKey = "AprsIsPort";
		private const string AprsIsMessageTemplateSettingsKey = "AprsIsMessageTemplate";
		private const string AprsRfMessageTemplateSettingsKey = "AprsRfMessageTemplate";
		private const string AprsRfPathSettingsKey = "AprsRfPath";
		private const string AprsSymbolSettingsKey = "AprsSymbol";
		private const string AprsIsBeaconIntervalSettingsKey = "AprsIsBeaconIntervalMinutes";
		private const string AprsRfBeaconIntervalSettingsKey = "AprsRfBeaconIntervalMinutes";
		private const string AprsManualLatitudeSettingsKey = "AprsManualLatitude";
		private const string AprsManualLongitudeSettingsKey = "AprsManualLongitude";
		private const string GpsMapProviderSettingsKey = "GpsMapProvider";
	}
}
