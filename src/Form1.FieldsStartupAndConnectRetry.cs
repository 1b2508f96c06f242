/*
 * Holds the main window's shared state and its startup sequence, and runs the retry loop for AX.25
 * connect and disconnect requests. The constructor loads settings before it builds the UI, so the
 * interface starts from saved values. Work that needs a visible window, such as splitter sizing
 * and opening the TNC once, is posted from the Shown handler. Connect and disconnect requests
 * store a per-station retry state and send their first frame at once. A 500 ms UI timer then
 * resends the frame until the station state changes or the attempt limit is reached, and the state
 * is dropped in either case.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Net.NetworkInformation;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows.Forms;
using System.Windows.Forms.PropertyGridInternal;

namespace PacketConsolePro
{
    public partial class Form1 : Form
    {
        /// <summary>
        /// APRS map view state; the map position fields start as NaN, meaning no position is known
        /// yet, and the marker revision starts at -1 so the first revision seen differs from it.
        /// </summary>
        private string selectedAprsMapProvider = AprsMapProviderAprsFi;
        private string aprsLastMapKey = string.Empty;
        private string aprsLastMapProvider = string.Empty;
        private double aprsLastMapLatitudeValue = double.NaN;
        private double aprsLastMapLongitudeValue = double.NaN;
        private DateTime aprsLastInternetStationsFetchUtc = DateTime.MinValue;
        private readonly List<AprsMapStationMarker> aprsInternetMapMarkers = new List<AprsMapStationMarker>();
        private int aprsLastMapMarkerRevision = -1;
        private string aprsLastMapMarkerSignature = string.Empty;
        private string aprsLastBrowserMapUrl = string.Empty;
        private int aprsCurrentMapZoom = 8;
        private double aprsMapCenterLatitude = double.NaN;
        private double aprsMapCenterLongitude = double.NaN;
        private Point aprsMapDragStartPoint = Point.Empty;
        private double aprsMapDragStartCenterPixelX = double.NaN;
        private double aprsMapDragStartCenterPixelY = double.NaN;
        /// <summary>
        /// Callsign-keyed collections in this class use OrdinalIgnoreCase, so keys that differ only
        /// in letter case share one entry.
        /// </summary>
        private readonly HashSet<string> aprsAutoOpenedIncomingMessageKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<AprsPendingRfMessage> aprsPendingRfMessageQueue = new Queue<AprsPendingRfMessage>();
        private DateTime aprsLastRfChannelBusyUtc = DateTime.MinValue;
        private DateTime aprsLastRfChannelIdleUtc = DateTime.MinValue;
        private int aprsLastPacketMonitorRxCountForBusyGuard = -1;
        private readonly List<AprsPendingInputClear> aprsPendingInputClears = new List<AprsPendingInputClear>();
        /// <summary>
        /// Per-station AX.25 send and receive sequence counters, one entry per remote callsign.
        /// </summary>
        private readonly Dictionary<string, int> ax25SendSequenceByStation = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> ax25ReceiveSequenceByStation = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private bool bbsEnabledSetting = true;
        private string bbsCallsignSetting = string.Empty;
        private string bbsNameSetting = string.Empty;
        private string bbsSysopSetting = string.Empty;
        private string bbsQthSetting = string.Empty;
        private string bbsLocatorSetting = string.Empty;
        private bool bbsAllowPersonalMessagesSetting = true;
        private bool bbsAllowBulletinsSetting = true;
        private int bbsMaximumMessageSizeKbSetting = 64;
        private int bbsMessageRetentionDaysSetting = 90;
        private string bbsDatabaseFileSetting = "bbs.db";
        private string bbsForwardPartnerCallsignSetting = string.Empty;
        private string bbsForwardViaPathSetting = string.Empty;
        private int bbsAutomaticForwardIntervalMinutesSetting = 60;
        private int bbsAutomaticForwardRetryMinutesSetting = 15;
        private int bbsBeaconIntervalMinutesSetting = 30;
        /// <summary>
        /// Default BBS beacon text; it contains the literal token {CALLSIGN} in braces.
        /// </summary>
        private string bbsBeaconTextSetting = "WeltaTec BBS {CALLSIGN} online. Connect for messages.";

        private readonly List<BbsMessageRecord> bbsMessages = new List<BbsMessageRecord>();
        private readonly Dictionary<string, DateTime> bbsKnownBids = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private string bbsLoadedDatabasePath = string.Empty;
        private int bbsNextMessageId = 1;
        private readonly Dictionary<string, BbsSessionState> bbsActiveSessions = new Dictionary<string, BbsSessionState>(StringComparer.OrdinalIgnoreCase);
        private readonly object bbsSessionSync = new object();
        private readonly Dictionary<string, BbsQueuedTransportState> bbsQueuedTransports = new Dictionary<string, BbsQueuedTransportState>(StringComparer.OrdinalIgnoreCase);
        private readonly object bbsQueuedTransportSync = new object();
        private readonly Dictionary<string, BbsRadioLinkState> bbsRadioLinks = new Dictionary<string, BbsRadioLinkState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MaxValue means the timestamp never falls due until code sets a real time; MinValue on
        /// the maintenance field means any comparison treats the last run as long ago.
        /// </summary>
        private DateTime bbsNextBeaconUtc = DateTime.MaxValue;
        private DateTime bbsLastMaintenanceUtc = DateTime.MinValue;
        private DateTime bbsNextAutomaticForwardUtc = DateTime.MaxValue;
        private string bbsAutomaticForwardStatusText = string.Empty;

        private readonly Dictionary<string, string> bbsTextTemplates = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private string bbsCurrentTextTemplateKey = string.Empty;
        private string bbsTextEditorBaseline = string.Empty;
        private bool bbsTextEditorInitialDisplayPending = true;
        private int bbsLastTextTemplateRow = -1;
        private string beaconDestination = "BEACON";
        private string beaconViaPath = "";
        private string beaconText = "WeltaTec beacon";
        private int beaconIntervalSeconds = 300;
        /// <summary>
        /// MinValue here is replaced in the constructor by a real due time when the beacon is
        /// enabled at startup.
        /// </summary>
        private DateTime nextBeaconUtc = DateTime.MinValue;
        /// <summary>
        /// Active connect or disconnect retry entries keyed by normalized remote callsign; there is
        /// at most one entry per station, so a new request replaces any pending one.
        /// </summary>
        private readonly Dictionary<string, ConnectionRetryState> connectionRetryStates = new Dictionary<string, ConnectionRetryState>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Connect gets three frames 5000 ms apart and disconnect gets two frames 3000 ms apart;
        /// these are mutable fields despite their constant-style names.
        /// </summary>
        private int ConnectRetryMaxAttempts = 3;
        private int ConnectRetryIntervalMilliseconds = 5000;
        private int DisconnectRetryMaxAttempts = 2;
        private int DisconnectRetryIntervalMilliseconds = 3000;
        private bool packetMonitorAutoScrollEnabled = true;
        private readonly List<string[]> pausedPacketMonitorRows = new List<string[]>();
        /// <summary>
        /// Captured once when the form is constructed and never changed afterwards.
        /// </summary>
        private readonly DateTime applicationStartUtc = DateTime.UtcNow;
        private readonly object rxDroppedFrameCounterLock = new object();
        private string lastTncAction = "Ready";
        private DateTime lastTxStatusUtc = DateTime.MinValue;
        private readonly object diagnosticLogSync = new object();
        private string diagnosticLogDirectory = string.Empty;
        private string diagnosticLogFilePath = string.Empty;
        private string diagnosticSessionId = string.Empty;
        private int diagnosticLogPart = 1;
        private string diagnosticLastStateSignature = string.Empty;
        private string diagnosticLastKissFrameSignature = string.Empty;
        private DateTime diagnosticLastHeartbeatUtc = DateTime.MinValue;
        private DateTime diagnosticLastAudioSampleUtc = DateTime.MinValue;
        private bool monitorViewActive = true;
        private DateTime gpsUtcTime = DateTime.MinValue;
        private string gpsLatitudeText = "--";
        private string gpsLongitudeText = "--";
        private string gpsAltitudeText = "--";
        private string gpsSpeedText = "--";
        private double gpsSpeedKnotsValue = double.NaN;
        private double gpsSpeedKmhValue = double.NaN;
        private string gpsCourseText = "--";
        private string gpsHdopText = "--";
        private double gpsHdopValue = double.NaN;
        private int gpsFixQualityCode = -1;
        private string gpsVdopText = "--";
        private string gpsPdopText = "--";
        private string gpsFixQualityText = "--";
        private string gpsLastSentenceText = "--";
        private string gpsLastUpdateText = "--";
        private string gpsReceiverText = "NMEA";
        private string gpsDateText = "--";
        private string gpsRawGgaText = "";
        private string gpsRawRmcText = "";
        private string selectedGpsPort = "Disabled";
        private int selectedGpsBaudRate = 4800;
        private string aprsIsServer = "euro.aprs2.net";
        private int aprsIsPort = 14580;
        private string aprsIsMessageTemplate = DefaultAprsMessageTemplate;
        private string aprsRfMessageTemplate = DefaultAprsMessageTemplate;
        private string selectedAprsRfPath = AprsRfPathWide2;
        private string selectedAprsSymbolCode = "/Z";
        private string aprsManualLatitudeText = string.Empty;
        private string aprsManualLongitudeText = string.Empty;
        private DateTime nextAprsIsBeaconUtc = DateTime.MinValue;
        private DateTime nextAprsRfBeaconUtc = DateTime.MinValue;
        private DateTime lastAprsIsBeaconSentUtc = DateTime.MinValue;
        private DateTime lastAprsRfBeaconSentUtc = DateTime.MinValue;
        private string selectedGpsMapProvider = "OpenStreetMap";
        private readonly StringBuilder gpsSerialLineBuffer = new StringBuilder();
        private readonly object gpsSerialLock = new object();
        private string gpsLastMapUrl = "";
        private double gpsLastMapLatitudeValue = double.NaN;
        private double gpsLastMapLongitudeValue = double.NaN;
        private string gpsLastMapProvider = "";
        private readonly Dictionary<string, InformationRetryState> informationRetryStates = new Dictionary<string, InformationRetryState>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> informationRemoteNotReadyStations = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Queue<QueuedInformationFrame>> queuedInformationFrames = new Dictionary<string, Queue<QueuedInformationFrame>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Limits for resending information frames and for the number of queued messages per
        /// station.
        /// </summary>
        private int InformationRetryMaxAttempts = 3;
        private int InformationRetryIntervalMilliseconds = 5000;
        private int InformationQueueMaxMessages = 10;
        private string lastKissFrameHex = string.Empty;
        private string lastDecodedRxFrameText = string.Empty;
        private string lastKissLogPath = string.Empty;
        private readonly Dictionary<string, DateTime> linkSupervisionLastRxUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> linkSupervisionNextCheckUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, int> linkSupervisionAttemptByStation = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> messageOnlyTabExpiresUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Link supervision timing in milliseconds: 60000 is one minute idle before a check, with
        /// up to two check attempts.
        /// </summary>
        private int LinkSupervisionIdleMilliseconds = 60000;
        private int LinkSupervisionRetryMilliseconds = 60000;
        private int LinkSupervisionMaxAttempts = 2;
        private int MessageOnlyTabTtlMilliseconds = 60000;
        private readonly object soundcardPttLock = new object();
        /// <summary>
        /// Unlike the callsign collections, this set compares case-sensitively (Ordinal).
        /// </summary>
        private readonly HashSet<string> repeaterSeenPacketMonitorRows = new HashSet<string>(StringComparer.Ordinal);
        private double repeaterGpsBridgeLastLatitude = double.NaN;
        private double repeaterGpsBridgeLastLongitude = double.NaN;
        private string openedTncSerialPortName = string.Empty;
        private string serialRxKissLogPath = string.Empty;
        private readonly List<byte> serialKissFrameBuffer = new List<byte>();
        private DateTime lastSerialRxDecodeErrorUtc = DateTime.MinValue;
        private string localCallsign = "NOCALL";
        private string selectedComPort = "COM3";
        private int selectedBaudRate = PacketBaudRateDefault;
        private string selectedTncMode = "Sound Card";
        private string pttMode = "None";
        private string pttSerialPort = string.Empty;
        private int txDelayMs = 500;
        private int txTailMs = 120;
        private bool ccaEnabled = true;
        private readonly List<string[]> loadedNodeRows = new List<string[]>();
        private int soundcardRxInputLevelPercent = 100;
        private string soundcardRxDeviceName = string.Empty;
        private string soundcardTxDeviceName = string.Empty;
        private int soundcardTxAudioLevelPercent = SoundcardTxAudioLevelDefaultPercent;
        private string soundcardLastStatus = "Audio devices not initialized yet";
        private int soundcardInputLevel = -1;
        private int soundcardLastRxAverageLevel = -1;
        private int soundcardDcdOnLevel = SoundcardDcdOnLevelDefault;
        private int soundcardDcdOffLevel = SoundcardDcdOffLevelDefault;
        private readonly SoundcardRxPipeline soundcardRxPipeline = new SoundcardRxPipeline();
        /// <summary>
        /// The demodulator, raw capture, phase decoder and transmitter all take 12000; with the
        /// symbol clock's 1200 this gives 12000 / 1200 = 10 samples per symbol.
        /// </summary>
        private readonly AfskPllDemodulator soundcardAfskPllDemodulator = new AfskPllDemodulator(12000d);
        private readonly AfskSymbolClock soundcardAfskSymbolClock = new AfskSymbolClock(12000d, 1200d);
        private readonly AfskNrziDecoder soundcardAfskNrziDecoder = new AfskNrziDecoder();
        private readonly Ax25BitstreamDecoder soundcardAx25BitstreamDecoder = new Ax25BitstreamDecoder();
        private readonly SoundcardRawCapture soundcardRawCapture = new SoundcardRawCapture(12000);
        private readonly SoundcardAudioPhaseDecoder soundcardAudioPhaseDecoder = new SoundcardAudioPhaseDecoder(12000);
        private readonly SoundcardAfskTransmitter soundcardAfskTransmitter = new SoundcardAfskTransmitter(12000);
        /// <summary>
        /// Capacity is preallocated at 12000 * 6 = 72000 entries.
        /// </summary>
        private readonly List<double> soundcardAudioFallbackSamples = new List<double>(12000 * 6);
        private readonly Queue<SoundcardQueuedTxFrame> soundcardTxQueue = new Queue<SoundcardQueuedTxFrame>();
        /// <summary>
        /// IntPtr.Zero marks that no wave-in device handle is open.
        /// </summary>
        private IntPtr soundcardWaveInHandle = IntPtr.Zero;
        private readonly List<SoundcardWaveInBuffer> soundcardWaveInBuffers = new List<SoundcardWaveInBuffer>();
        private readonly object soundcardWaveInLock = new object();
        private DateTime lastSoundcardLevelUiUpdateUtc = DateTime.MinValue;
        private DateTime lastSoundcardDcdChangeUtc = DateTime.MinValue;
        private DateTime lastSoundcardSignalUtc = DateTime.MinValue;
        private DateTime lastSoundcardDcdOnUtc = DateTime.MinValue;
        private DateTime lastSoundcardPllLockUtc = DateTime.MinValue;
        private DateTime lastSoundcardPllLockHoldUtc = DateTime.MinValue;
        private DateTime lastSoundcardAx25FlagUtc = DateTime.MinValue;
        private DateTime lastSoundcardBurstUtc = DateTime.MinValue;
        private string lastSoundcardBurstSummary = "none";
        private string soundcardTxRuntimeStatusText = string.Empty;
        private DateTime soundcardTxRuntimeStatusHoldUntilUtc = DateTime.MinValue;
        private DateTime soundcardRxMutedUntilUtc = DateTime.MinValue;
        private int soundcardRxUnmuteAfterPttMilliseconds = SoundcardRxUnmuteAfterPttDefaultMilliseconds;
        private readonly object soundcardSetupTestToneWaveLock = new object();
        private IntPtr soundcardSetupTestToneWaveOutHandle = IntPtr.Zero;
        private readonly List<string> connectedStationTabs = new List<string>();
        private readonly Dictionary<string, List<TerminalLine>> terminalLinesByTab = new Dictionary<string, List<TerminalLine>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DateTime> connectedStationStartUtc = new Dictionary<string, DateTime>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> connectedStationViaPath = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, string> connectedStationState = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> inactiveStationTabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private readonly HashSet<string> unreadStationTabs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private bool terminalAutoScrollEnabled = true;
        private readonly Queue<OutgoingFrame> outgoingTransmitQueue = new Queue<OutgoingFrame>();
        /// <summary>
        /// The flags and counters below start at false or 0 by default; the nullable references
        /// further down stay null until created.
        /// </summary>
        private bool applicationExitShutdownInProgress;
        private bool aprsInternetStationsFetchInProgress;
        private bool aprsIsSendInProgress;
        private bool aprsMapCenterInitialized;
        private bool aprsMapDragMoved;
        private bool aprsMapDragging;
        private bool aprsMapRadioInternalChange;
        private bool aprsMapRfOnly;
        private bool aprsMapSuppressNextClick;
        private bool aprsMapUserMoved;
        private bool aprsPendingRfMessageQueueSending;
        private bool bbsAutomaticForwardingSetting;
        private bool bbsBeaconEnabledSetting;
        private bool bbsForwardingEnabledSetting;
        private bool bbsDatabaseLoaded;
        private bool bbsRefreshingView;
        private bool bbsSettingsInitialized;
        private bool bbsTextEditorFilling;
        private bool bbsTextEditorSwitching;
        private bool bbsTextFormClosingAttached;
        private bool bbsTextTemplatesLoaded;
        private bool beaconEnabled;
        private bool diagnosticLoggingInitialized;
        private bool diagnosticShuttingDown;
        private bool gpsHasUtcDate;
        private bool gpsHasUtcTime;
        private bool gpsMapProviderComboBoxInternalChange;
        private bool gpsSettingsExitSaveRegistered;
        private bool gpsSetupControlsInjected;
        private bool gpsSetupWindowPositioned;
        private bool heardMainToolbarHideWired;
        private bool packetMonitorPaused;
        private bool repeaterGpsBridgeHadFix;
        private bool repeaterPacketMonitorBridgeWasEnabled;
        private bool saveSettingsOnClosingAttached;
        private bool serialKissFrameStarted;
        private bool soundcardBackendInitialized;
        private bool soundcardBackendOpen;
        private bool soundcardDcdActive;
        private bool soundcardDemodGateOpen;
        private bool soundcardDeviceLostHandlingInProgress;
        private bool soundcardPttActive;
        private bool soundcardRawCaptureEnabled;
        private bool soundcardRxBurstActive;
        private bool soundcardSetupTestToneActive;
        private bool soundcardSetupTestToneStopRequested;
        private bool soundcardTxActive;
        private bool splittersInitialized;
        private bool terminalTabSelectionInternalChange;
        private bool terminalTabSelectionRestoreGuard;
        private bool tncAutoStartAttempted;
        private bool tncSerialPortOpen;
        private int aprsIsBeaconIntervalMinutes;
        private int aprsRfBeaconIntervalMinutes;
        private int aprsMapMarkerRevision;
        private int aprsMapRequestSerial;
        private int gpsMapRequestSerial;
        private int diagnosticTxEventId;
        private int diagnosticRxEventId;
        private int bbsLastSelectedFolderIndex;
        private int gpsSatelliteCount;
        private int gpsSatellitesInViewCount;
        private int gpsSatellitesUsedCount;
        private int lastSoundcardBurstScore;
        private int openedTncSerialBaudRate;
        private int retryCount;
        private int rxDroppedFrameCount;
        private int rxFrameCount;
        private int txFrameCount;
        private int soundcardAudioFallbackFramesInCurrentCapture;
        private int soundcardLiveFramesInCurrentCapture;
        private int soundcardCurrentRxLevelCount;
        private long soundcardCurrentRxLevelSum;
        private int suppressedSerialRxDecodeErrorCount;
        private BbsForwardSessionState? bbsForwardSession;
        private System.IO.StreamWriter? diagnosticLogWriter;
        private SerialPort? tncSerialPort;
        private SerialPort? gpsSerialPort;
        private SerialPort? soundcardPttSerialPortHandle;
        private RepeaterLeaveGuard? repeaterLeaveGuard;
        private WaveInProc? soundcardWaveInProc;
        private object? aprsMapWebViewInstance;
        private TabPage? terminalTabSelectionRestoreTarget;
        /// <summary>
        /// The order of calls matters: settings are loaded before BuildUi and before the view
        /// updates that read them. The beacon due time is computed only after settings set
        /// beaconEnabled and beaconIntervalSeconds; for example, an interval of 300 gives a first
        /// beacon five minutes after construction. The closing handler stops the GPS receiver
        /// before shutting diagnostic logging down, so the GPS stop can still log.
        /// </summary>
        public Form1()
        {
            InitializeComponent();
            LoadApplicationSettings();
			// Called here and again from the Shown handler, so the window is centered both before
			// and after it first becomes visible.
			ApplyStableMainWindowStartupPosition();
            LoadGpsSettings();
            EnsureBbsSettingsDefaults();
            BuildUi();
            RemoveSampleConnectedStationTabs();
            Shown += Form1_Shown;
            Resize += Form1_Resize;
            WireUiEvents();
            InitializeDiagnosticLogging();
            ClearRuntimeViewsOnStartup();
            LoadToolbarIcons();
            ApplyTerminalTheme(false);
            UpdateTerminalZoom(false);
            SelectFirstRows();
            UpdateSettingsStatusLabels();
            UpdateStatusForSelectedTab();
            UpdateRuntimeStatusLabels();
            if (beaconEnabled)
            {
                // The next beacon is scheduled one full interval ahead, so no beacon is sent
                // immediately at startup.
                nextBeaconUtc = DateTime.UtcNow.AddSeconds(beaconIntervalSeconds);
            }
            StartStatusTimer();
            StartGpsReceiverIfConfigured();
            // The diagnostic log line is written before ShutdownDiagnosticLogging runs, so the
            // closing request is still recorded.
            FormClosing += (s, e) =>
            {
                DiagnosticLog("SESSION", "Form closing requested");
                StopGpsReceiver();
                ShutdownDiagnosticLogging("form closing");
            };
        }

        /// <summary>
        /// BeginInvoke queues the layout and TNC work on the UI message loop, so it runs after the
        /// Shown event has returned instead of inside it.
        /// </summary>
        private void Form1_Shown(object sender, EventArgs e)
        {
            DiagnosticLog("UI", "Main window shown");
            BeginInvoke(new Action(() =>
            {
                ApplyStableMainWindowStartupPosition();
                SetInitialSplitterPositions();
                AutoOpenTncOnStartup();
            }));
        }

        /// <summary>
        /// Centers the form on the primary screen's working area. For a 1920x1040 area at 0,0 and a
        /// 1200x800 form, x = (1920 - 1200) / 2 = 360 and y = (1040 - 800) / 2 = 120.
        /// </summary>
        private void ApplyStableMainWindowStartupPosition()
        {
            Rectangle work = Screen.PrimaryScreen.WorkingArea;
            // Math.Max clamps a negative offset to 0, so a form wider or taller than the working
            // area is pinned to its left or top edge, not shifted off screen; a 2000-pixel-wide
            // form gives (1920 - 2000) / 2 = -40, clamped to 0.
            int x = work.Left + Math.Max(0, (work.Width - Width) / 2);
            int y = work.Top + Math.Max(0, (work.Height - Height) / 2);

            // Manual start position is required, or the assigned Location could be overridden by
            // the form's automatic placement.
            StartPosition = FormStartPosition.Manual;
            Location = new Point(x, y);
        }

        /// <summary>
        /// Opens the selected TNC interface at most once per form instance.
        /// </summary>
        private void AutoOpenTncOnStartup()
        {
            if (tncAutoStartAttempted)
            {
                return;
            }

            // The flag is set before any early return, so a skipped or failed auto-open is not
            // attempted again on later calls.
            tncAutoStartAttempted = true;

            // If the selected interface is already connected, do not reconnect and
            // do not replace the session callsign/log. Auto-open only starts the
            // currently selected interface once when no interface is running yet.
            if (IsCurrentTncInterfaceOpen())
            {
                return;
            }

            if (IsSerialKissTncInterfaceActive())
            {
                // A null port name is treated as empty, so the check below needs no separate null
                // test.
                string serialPortText = selectedComPort == null ? string.Empty : selectedComPort.Trim();

                // Some saved configurations use None to mean "no serial interface".
                // In that case the panel should stay on the normal startup/info page
                // and should never open monitor/connected-client views.
                if (serialPortText.Length == 0 ||
                    string.Equals(serialPortText, "None", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // Reached only when no interface is open and, for serial KISS, a real port name is
            // set.
            OpenCurrentTncInterface();
        }

        /// <summary>
        /// Resize events before splittersInitialized is true are ignored, so
        /// KeepSplitterPositionsValid runs only once the flag has been set.
        /// </summary>
        private void Form1_Resize(object sender, EventArgs e)
        {
            if (!splittersInitialized)
            {
                return;
            }

            KeepSplitterPositionsValid();
        }

        /// <summary>
        /// parts[1] is the subcommand, trimmed and upper-cased, so "/beacon on" matches ON; with no
        /// argument the command falls back to STATUS.
        /// </summary>
        private void HandleBeaconCommand(string[] parts)
        {
            string action = parts.Length > 1 ? parts[1].Trim().ToUpperInvariant() : "STATUS";

            if (action == "ON")
            {
                // ON and OFF pass the current destination, path, text and interval back unchanged,
                // so they only toggle the enabled state.
                ApplyBeaconSettings(true, beaconDestination, beaconViaPath, beaconText, beaconIntervalSeconds, true);
                return;
            }

            if (action == "OFF")
            {
                ApplyBeaconSettings(false, beaconDestination, beaconViaPath, beaconText, beaconIntervalSeconds, true);
                return;
            }

            if (action == "SEND")
            {
                TransmitBeacon(true);
                return;
            }

            if (action == "STATUS")
            {
                string stateText = beaconEnabled ? "enabled" : "disabled";
                // Builds a status line such as "Beacon enabled: BEACON / 300 s / text", with any
                // via path inserted by FormatViaText.
                AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Beacon " + stateText + ": " + beaconDestination + FormatViaText(beaconViaPath) + " / " + beaconIntervalSeconds + " s / " + beaconText, TerminalBlueColor());
                return;
            }

            AddTerminal(DateTime.UtcNow.ToString("HH:mm:ss") + "  *** Usage: /BEACON ON|OFF|SEND|STATUS", TerminalWarningColor());
        }

        /// <summary>
        /// Starts a fresh connect sequence using the local callsign as source; an empty normalized
        /// callsign is ignored.
        /// </summary>
        private void BeginConnectRetry(string callsign, string viaPath, string time)
        {
            string station = NormalizeCallsign(callsign);
            if (station.Length == 0)
            {
                return;
            }

            // Built from the connect limits with the BBS flag false, so validity later depends on
            // the station tab and its waiting-UA state.
            ConnectionRetryState state = new ConnectionRetryState(GetLocalCallsign(), "SABM", NormalizeViaPath(viaPath), ConnectRetryMaxAttempts, ConnectRetryIntervalMilliseconds, false);
            // The indexer assignment overwrites any pending connect or disconnect retry for the
            // same station, restarting its attempt count.
            connectionRetryStates[station] = state;
            // Sends attempt 1 immediately; the timer only handles later attempts once NextRetryUtc
            // passes.
            QueueConnectionControlAttempt(station, state, time, false);
            StartConnectionRetryTimer();
        }

        /// <summary>
        /// Same as BeginConnectRetry, but the frames go out from the given source callsign and the
        /// state is flagged as a BBS forward connection. Validity and failure are then routed to
        /// the BBS forward handlers instead of the station tab. Both callsigns must normalize to
        /// non-empty values.
        /// </summary>
        private void BeginBbsConnectRetry(string fromCallsign, string callsign, string viaPath, string time)
        {
            string station = NormalizeCallsign(callsign);
            string fromStation = NormalizeCallsign(fromCallsign);
            if (station.Length == 0 || fromStation.Length == 0)
            {
                return;
            }

            ConnectionRetryState state = new ConnectionRetryState(fromStation, "SABM", NormalizeViaPath(viaPath), ConnectRetryMaxAttempts, ConnectRetryIntervalMilliseconds, true);
            connectionRetryStates[station] = state;
            QueueConnectionControlAttempt(station, state, time, false);
            StartConnectionRetryTimer();
        }

        /// <summary>
        /// Uses DISC with the disconnect limits: with two attempts 3000 ms apart, the timeout is
        /// reported about 6 s after the first frame.
        /// </summary>
        private void BeginDisconnectRetry(string callsign, string viaPath, string time)
        {
            string station = NormalizeCallsign(callsign);
            if (station.Length == 0)
            {
                return;
            }

            ConnectionRetryState state = new ConnectionRetryState(GetLocalCallsign(), "DISC", NormalizeViaPath(viaPath), DisconnectRetryMaxAttempts, DisconnectRetryIntervalMilliseconds, false);
            connectionRetryStates[station] = state;
            QueueConnectionControlAttempt(station, state, time, false);
            StartConnectionRetryTimer();
        }

        /// <summary>
        /// Cancels a pending retry; the timer is only considered for stopping if an entry was
        /// actually removed.
        /// </summary>
        private void StopConnectionRetryForStation(string callsign)
        {
            string station = NormalizeCallsign(callsign);
            if (station.Length == 0)
            {
                return;
            }

            if (connectionRetryStates.Remove(station))
            {
                StopConnectionRetryTimerIfIdle();
            }
        }

        /// <summary>
        /// The timer is created lazily and reused; as a WinForms timer it ticks on the UI thread,
        /// so the retry dictionary is only touched from that thread. The 500 ms interval means a
        /// retry fires up to about half a second after its due time.
        /// </summary>
        private void StartConnectionRetryTimer()
        {
            if (connectionRetryTimer == null)
            {
                connectionRetryTimer = new System.Windows.Forms.Timer();
                connectionRetryTimer.Interval = 500;
                connectionRetryTimer.Tick += ConnectionRetryTimer_Tick;
            }

            connectionRetryTimer.Start();
        }

        /// <summary>
        /// The timer keeps running while any station still has a retry entry.
        /// </summary>
        private void StopConnectionRetryTimerIfIdle()
        {
            if (connectionRetryStates.Count == 0 && connectionRetryTimer != null)
            {
                connectionRetryTimer.Stop();
            }
        }

        /// <summary>
        /// On each tick, every pending station is checked. Stale entries are dropped, due ones are
        /// resent, and stations that are out of attempts are failed. With three attempts 5000 ms
        /// apart, frames go out at 0 s, 5 s and 10 s. At 15 s, AttemptCount 3 &gt;= MaxAttempts 3,
        /// so the retry fails.
        /// </summary>
        private void ConnectionRetryTimer_Tick(object sender, EventArgs e)
        {
            if (connectionRetryStates.Count == 0)
            {
                StopConnectionRetryTimerIfIdle();
                return;
            }

            DateTime now = DateTime.UtcNow;
            // The keys are copied first because entries are removed inside the loop, and removing
            // from a dictionary while enumerating it throws.
            foreach (string station in new List<string>(connectionRetryStates.Keys))
            {
                // Skips stations whose entries were removed by calls made earlier in this same
                // pass.
                if (!connectionRetryStates.ContainsKey(station))
                {
                    continue;
                }

                ConnectionRetryState state = connectionRetryStates[station];
                // A state that is no longer valid, for example because a UA moved the station out
                // of waiting-UA, is removed quietly without a failure message.
                if (!IsConnectionRetryStateStillValid(station, state))
                {
                    connectionRetryStates.Remove(station);
                }
                else if (now >= state.NextRetryUtc)
                {
                    if (state.AttemptCount >= state.MaxAttempts)
                    {
                        FailConnectionRetry(station, state);
                    }
                    else
                    {
                        QueueConnectionControlAttempt(station, state, now.ToString("HH:mm:ss"), true);
                    }
                }
            }

            // Stops the timer if this pass emptied the dictionary.
            StopConnectionRetryTimerIfIdle();
        }

        /// <summary>
        /// A retry stays valid only while the station is still in the state its frame is waiting
        /// for. For SABM, a station tab must exist and its state must be waiting-UA. For DISC, the
        /// tab must exist and its state must be disconnecting. Any other frame type is invalid, and
        /// BBS forward retries are judged by their own check.
        /// </summary>
        private bool IsConnectionRetryStateStillValid(string callsign, ConnectionRetryState state)
        {
            if (state == null)
            {
                return false;
            }

            if (state.IsBbsForwardConnection)
            {
                return IsBbsForwardConnectionRetryValid(callsign, state.FrameType);
            }

            if (!IsStationTabPresent(callsign))
            {
                return false;
            }

            if (string.Equals(state.FrameType, "SABM", StringComparison.OrdinalIgnoreCase))
            {
                return string.Equals(GetConnectedStationState(callsign), ConnectionStateWaitingUa, StringComparison.OrdinalIgnoreCase);
            }

            return string.Equals(state.FrameType, "DISC", StringComparison.OrdinalIgnoreCase) &&
                string.Equals(GetConnectedStationState(callsign), ConnectionStateDisconnecting, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Counts and schedules the attempt before sending, so the first call shows attempt "1/3"
        /// and NextRetryUtc is one interval from now. Both the first request and the retries wait
        /// for UA in their terminal text.
        /// </summary>
        private void QueueConnectionControlAttempt(string callsign, ConnectionRetryState state, string time, bool retry)
        {
            state.AttemptCount++;
            state.NextRetryUtc = DateTime.UtcNow.AddMilliseconds(state.IntervalMilliseconds);

            bool isConnect = string.Equals(state.FrameType, "SABM", StringComparison.OrdinalIgnoreCase);
            string requestLabel = isConnect ? "CONNECT" : "DISCONNECT";
            string description = isConnect ? "Connect request" : "Disconnect request";
            Color color = isConnect ? TerminalBlueColor() : TerminalWarningColor();
            string attemptText = state.AttemptCount + "/" + state.MaxAttempts;

            string terminalText;
            if (retry)
            {
                // The global retry counter counts resends only, never the initial request.
                retryCount++;
                terminalText = time + "  *** " + requestLabel + " retry " + attemptText + " to " + callsign + FormatViaText(state.ViaPath) + " - waiting UA";
            }
            else
            {
                terminalText = time + "  *** " + requestLabel + " requested to " + callsign + FormatViaText(state.ViaPath) + " - waiting UA " + attemptText;
            }

            if (state.IsBbsForwardConnection)
            {
                // BBS forward frames use the stored source callsign rather than the local one.
                QueueTransmitFrameFrom(state.FromCallsign, callsign, state.ViaPath, state.FrameType, description, callsign, terminalText, color);
                return;
            }

            QueueTransmitFrame(callsign, state.ViaPath, state.FrameType, description, callsign, terminalText, color);
        }

        /// <summary>
        /// The entry is removed before the failure handlers run, so they see no pending retry for
        /// this station. BBS forward failures go to the forward handler. A connect failure suggests
        /// /R and marks the tab inactive. Any other frame type is reported as a disconnect timeout
        /// and forced inactive.
        /// </summary>
        private void FailConnectionRetry(string callsign, ConnectionRetryState state)
        {
            string time = DateTime.UtcNow.ToString("HH:mm:ss");
            connectionRetryStates.Remove(callsign);

            if (state.IsBbsForwardConnection)
            {
                OnBbsForwardConnectionFailed(callsign, "No UA from forwarding partner " + callsign + FormatViaText(state.ViaPath));
                return;
            }

            if (string.Equals(state.FrameType, "SABM", StringComparison.OrdinalIgnoreCase))
            {
                AddTerminalToTab(callsign, time + "  *** CONNECT failed - no UA from " + callsign + FormatViaText(state.ViaPath) + " - type /R to try again", TerminalWarningColor());
                SetConnectedStationTabInactive(callsign);
                return;
            }

            AddTerminalToTab(callsign, time + "  *** DISCONNECT timeout - no UA from " + callsign + FormatViaText(state.ViaPath) + " - forced inactive", TerminalWarningColor());
            SetConnectedStationTabInactive(callsign);
        }

    }
}
