/*
 * Hosts a repeater's settings and runtime view as a WinForms control: it keeps counters, GPS fix
 * state and a newest-first event grid that is mirrored to a size-rotated text file. The enable
 * switch and Apply button normalize and save the settings, then either start the APRS-IS side or
 * clear the queues and disconnect. Queues, duplicate caches, rate-limit histories and log
 * throttles live in shared fields; disabling, resetting statistics and destroying the handle each
 * clear a different subset of them. RF repeat requests go out through RfRepeatRequested, whose
 * event args record whether the handler sent the frame or failed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.IO;
using System.Text;
using System.Globalization;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Threading;

namespace PacketConsolePro
{
    public partial class RepeaterView : UserControl
    {
        private const string SettingsFileName = "weltatec-repeater.cfg";
        /// <summary>
        /// Semicolon-separated host list written into the server box only when that box is blank.
        /// </summary>
        private const string DefaultAprsIsServers = "euro.aprs2.net;rotate.aprs2.net";
        /// <summary>
        /// Default APRS-IS port, used only when the port control holds zero or less, and kept
        /// inside the control's Minimum and Maximum.
        /// </summary>
        private const int DefaultAprsIsPort = 14580;
        private const string RepeaterLogFileName = "weltatec-repeater.log";
        private const string AprsIsOwnPositionComment = "WeltaTec Repeater for Windows";
        /// <summary>
        /// 256 KiB; once the log file has reached this size it is renamed to a ".1" backup before
        /// the next line is appended.
        /// </summary>
        private const long MaxRepeaterLogFileBytes = 256L * 1024L;
        private const int MaxRfRepeatQueueLength = 50;
        private const int MaxAprsIsUploadQueueLength = 100;
        /// <summary>
        /// Cap on grid rows; the oldest rows are removed from the bottom once a new row is inserted
        /// at the top.
        /// </summary>
        private const int MaxRepeaterLogRows = 1000;
        private const int MaxTnc2LineLength = 512;
        private const int MaxAx25PathElements = 8;
        private const int MaxRfRepeatsPerMinute = 30;
        private const int MaxAprsIsUploadsPerMinute = 120;
        private const int MaxRfRepeatsPerSourcePerMinute = 10;
        private const int MaxAprsIsUploadsPerSourcePerMinute = 30;
        private const int MaxRfOutputRetryCount = 2;
        private const int MaxAprsIsUploadRetryCount = 3;
        /// <summary>
        /// Window in seconds in which an identical DROP or DUP log entry is suppressed by
        /// AddRepeaterLogThrottled.
        /// </summary>
        private const int RepeaterDecisionLogThrottleSeconds = 5;
        private const int RepeaterWaitLogThrottleSeconds = 5;
        private const int AprsIsDisconnectedLogThrottleSeconds = 10;
        private const int AprsIsStatusLogThrottleMinutes = 5;
        private const int AprsIsServerMessageLogThrottleMinutes = 5;
        private const int RfRepeatTimerIntervalMs = 200;
        private const int AprsIsUploadTimerIntervalMs = 500;
        /// <summary>
        /// A fix counts as moved only when latitude or longitude differs by at least this many
        /// degrees from the last significant fix.
        /// </summary>
        private const double GpsPositionLogThresholdDegrees = 0.0001;
        /// <summary>
        /// One minute, matching the PerMinute limits declared above.
        /// </summary>
        private static readonly TimeSpan RateLimitWindow = TimeSpan.FromMinutes(1);
        private static readonly TimeSpan RfOutputRetryDelay = TimeSpan.FromSeconds(2);
        private static readonly TimeSpan MaxRfRepeatQueuedAge = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AprsIsUploadRetryDelay = TimeSpan.FromSeconds(10);
        private static readonly TimeSpan MaxAprsIsRecentUploadAge = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AprsIsReconnectDelay = TimeSpan.FromSeconds(30);
        private static readonly TimeSpan AprsIsPositionBeaconInterval = TimeSpan.FromMinutes(30);
        private static readonly TimeSpan MaxAprsIsQueuedAge = TimeSpan.FromMinutes(2);

        /// <summary>
        /// Session counters shown in the statistics labels; ResetStatisticsValues sets them all
        /// back to zero.
        /// </summary>
        private int rxFrameCount;
        private int txRepeatCount;
        private int droppedCount;
        private int duplicateCount;
        private int aprsIsUploadedCount;
        private int aprsIsErrorCount;
        /// <summary>
        /// DateTime.MinValue marks "never happened"; SetGpsPositionFix, ClearGpsPositionFix,
        /// enabling and Apply all reset the beacon time to it.
        /// </summary>
        private DateTime lastAprsIsUploadUtc = DateTime.MinValue;
        private DateTime lastAprsIsPositionBeaconUtc = DateTime.MinValue;
        private TcpClient? aprsIsClient;
        private StreamReader? aprsIsReader;
        private StreamWriter? aprsIsWriter;
        /// <summary>
        /// Set while code unchecks the enable switch itself, so the CheckedChanged handler it
        /// triggers returns without acting.
        /// </summary>
        private bool suppressEnabledSwitchEvent;

        /// <summary>
        /// Duplicate cache keyed without regard to case; ResetStatisticsValues empties it.
        /// </summary>
        private readonly Dictionary<string, DateTime> duplicateCache = new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<PendingRfRepeat> rfRepeatQueue = new();
        private readonly Queue<PendingAprsIsUpload> aprsIsUploadQueue = new();
        /// <summary>
        /// Unlike the other keyed collections here, upload keys compare ordinally, so keys
        /// differing only in case are distinct.
        /// </summary>
        private readonly Dictionary<string, DateTime> recentAprsIsUploadKeys = new(StringComparer.Ordinal);
        /// <summary>
        /// Maps a log key to the UTC time it was last written; entries older than five minutes are
        /// pruned whenever a throttled entry is logged.
        /// </summary>
        private readonly Dictionary<string, DateTime> repeaterDecisionLogThrottle = new(StringComparer.OrdinalIgnoreCase);
        private readonly Queue<DateTime> rfRepeatTransmitTimes = new();
        private readonly Queue<DateTime> aprsIsUploadTransmitTimes = new();
        /// <summary>
        /// Per-source histories of transmit times, keyed without regard to case; cleared with the
        /// global histories on statistics reset.
        /// </summary>
        private readonly Dictionary<string, Queue<DateTime>> rfRepeatTransmitTimesBySource = new(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Queue<DateTime>> aprsIsUploadTransmitTimesBySource = new(StringComparer.OrdinalIgnoreCase);
        private System.Windows.Forms.Timer? rfRepeatTimer;
        private System.Windows.Forms.Timer? aprsIsUploadTimer;
        private DateTime aprsIsRetryAfterUtc = DateTime.MinValue;
        private DateTime lastAprsIsDisconnectedLogUtc = DateTime.MinValue;
        private DateTime lastAprsIsStatusLogUtc = DateTime.MinValue;
        private readonly StringBuilder aprsIsIncomingBuffer = new();
        private DateTime lastAprsIsServerMessageLogUtc = DateTime.MinValue;
        private int aprsIsServerIndex;
        private int aprsIsImmediateServerFailoverAttempts;

        private DateTime lastRfActivityUtc = DateTime.MinValue;
        private DateTime lastRfIdleWaitLogUtc = DateTime.MinValue;
        private DateTime lastRfRateLimitLogUtc = DateTime.MinValue;
        private DateTime lastAprsIsRateLimitLogUtc = DateTime.MinValue;
        /// <summary>
        /// True from the first valid SetGpsPositionFix until ClearGpsPositionFix.
        /// </summary>
        private bool gpsPositionFixActive;

        // Keep the internal GPS coordinate values at full precision.
        // Significant enough GPS changes are logged; tiny GPS movement does not flood the repeater log.
        private bool gpsSignificantPositionKnown;
        /// <summary>
        /// Reference point for the significance test; it only moves when a change crosses the
        /// threshold, not on every fix.
        /// </summary>
        private double lastSignificantGpsLatitude;
        private double lastSignificantGpsLongitude;

        // If file logging fails once, skip file writes for this run and keep operating.
        private bool repeaterFileLogFailed;

        /// <summary>
        /// Snapshot of the form built by GetCurrentSettings: Callsign and Alias are trimmed and
        /// upper-cased, while the allow and block lists keep the raw text box contents.
        /// </summary>
        public sealed class RepeaterSettings
        {
            public bool Enabled { get; set; }
            public string Mode { get; set; } = string.Empty;
            public string Input { get; set; } = string.Empty;
            public string Output { get; set; } = string.Empty;
            public string Callsign { get; set; } = string.Empty;
            public int Ssid { get; set; }
            public string Alias { get; set; } = string.Empty;
            public int TxDelayMs { get; set; }
            public int IdleTimeMs { get; set; }
            public int HoldoffMs { get; set; }
            public int MaxTxMs { get; set; }
            public bool AprsUiOnly { get; set; }
            public bool DuplicateProtection { get; set; }
            public bool AllowWide11 { get; set; }
            public bool AllowWide21 { get; set; }
            public bool AllowWide22 { get; set; }
            public int DuplicateCacheSeconds { get; set; }
            public string AllowCallsigns { get; set; } = string.Empty;
            public string BlockCallsigns { get; set; } = string.Empty;
            public bool AprsIsUpload { get; set; }
            public string AprsIsPasscode { get; set; } = string.Empty;
            public string AprsIsServer { get; set; } = string.Empty;
            public int AprsIsPort { get; set; }
            public string Latitude { get; set; } = string.Empty;
            public string Longitude { get; set; } = string.Empty;
        }

        /// <summary>
        /// Outcome of one received frame: Action and Reason say what was done with it, and
        /// RepeatedPath holds the rewritten path when ShouldRepeatRf is set.
        /// </summary>
        public sealed class RepeaterDecision
        {
            public string Action { get; set; } = string.Empty;
            public string Reason { get; set; } = string.Empty;
            public string Source { get; set; } = string.Empty;
            public string Destination { get; set; } = string.Empty;
            public string OriginalPath { get; set; } = string.Empty;
            public string InformationText { get; set; } = string.Empty;
            public string RepeatedPath { get; set; } = string.Empty;
            public bool ShouldRepeatRf { get; set; }
            public bool ShouldUploadAprsIs { get; set; }
        }

        /// <summary>
        /// One queued RF repeat: the frame fields plus its creation and due times and how many send
        /// attempts it has had.
        /// </summary>
        private sealed class PendingRfRepeat
        {
            public string Source { get; set; } = string.Empty;
            public string Destination { get; set; } = string.Empty;
            public string OriginalPath { get; set; } = string.Empty;
            public string RepeatedPath { get; set; } = string.Empty;
            public string InformationText { get; set; } = string.Empty;
            public int TxDelayMs { get; set; }
            public int MaxTxMs { get; set; }
            public int EstimatedTxMs { get; set; }
            public bool Priority { get; set; }
            public DateTime CreatedUtc { get; set; }
            public DateTime DueTimeUtc { get; set; }
            public int AttemptCount { get; set; }
        }

        /// <summary>
        /// One queued APRS-IS upload; RetryAfterUtc starts at MinValue, so a new entry has no wait
        /// set.
        /// </summary>
        private sealed class PendingAprsIsUpload
        {
            public string Source { get; set; } = string.Empty;
            public string Destination { get; set; } = string.Empty;
            public string Path { get; set; } = string.Empty;
            public string InformationText { get; set; } = string.Empty;
            public string Line { get; set; } = string.Empty;
            public string UploadKey { get; set; } = string.Empty;
            public bool Priority { get; set; }
            public DateTime CreatedUtc { get; set; }
            public DateTime RetryAfterUtc { get; set; } = DateTime.MinValue;
            public int AttemptCount { get; set; }
        }

        /// <summary>
        /// One host and port pair; ToDisplayString gives for example "euro.aprs2.net:14580", with
        /// the port formatted in the invariant culture.
        /// </summary>
        private sealed class AprsIsServerCandidate
        {
            public AprsIsServerCandidate(string host, int port)
            {
                Host = host;
                Port = port;
            }

            public string Host { get; }
            public int Port { get; }

            public string ToDisplayString()
            {
                return Host + ":" + Port.ToString(CultureInfo.InvariantCulture);
            }
        }

        public event EventHandler<RepeaterRfRepeatRequestEventArgs>? RfRepeatRequested;

        /// <summary>
        /// Wires the control events first, then loads saved settings, fills the APRS-IS server and
        /// port only where still empty so loaded values win, syncs control enable state and zeroes
        /// the counters.
        /// </summary>
        public RepeaterView()
        {
            InitializeComponent();
            repeaterEnabledSwitch.CheckedChanged += RepeaterEnabledSwitch_CheckedChanged;
            applyButton.Click += ApplyButton_Click;
            clearLogButton.Click += ClearLogButton_Click;
            resetStatsButton.Click += ResetStatsButton_Click;
            modeComboBox.SelectedIndexChanged += RepeaterOptionChanged;
            inputComboBox.SelectedIndexChanged += RepeaterOptionChanged;
            outputComboBox.SelectedIndexChanged += RepeaterOptionChanged;
            aprsIsUploadCheckBox.CheckedChanged += RepeaterOptionChanged;
            duplicateProtectionCheckBox.CheckedChanged += RepeaterOptionChanged;
            callsignTextBox.Leave += NormalizeSingleCallsignTextBox;
            aliasTextBox.Leave += NormalizeSingleCallsignTextBox;
            allowListTextBox.Leave += NormalizeCallsignListTextBox;
            blockListTextBox.Leave += NormalizeCallsignListTextBox;
            LoadRepeaterSettings();
            ApplyDefaultAprsIsSettingsIfEmpty();
            UpdateRepeaterControlState();
            ResetStatisticsValues();
        }

        /// <summary>
        /// Stops the timers before emptying the queues and closing APRS-IS so no tick acts on state
        /// that is being torn down.
        /// </summary>
        protected override void OnHandleDestroyed(EventArgs e)
        {
            StopRuntimeTimers();
            ClearRfRepeatQueue();
            ClearAprsIsUploadQueue();
            DisconnectAprsIs();
            base.OnHandleDestroyed(e);
        }

        /// <summary>
        /// Either timer may still be null if it was never created; each one is only stopped, not
        /// disposed.
        /// </summary>
        private void StopRuntimeTimers()
        {
            if (rfRepeatTimer != null)
            {
                rfRepeatTimer.Stop();
            }

            if (aprsIsUploadTimer != null)
            {
                aprsIsUploadTimer.Stop();
            }
        }

        public bool IsRepeaterEnabled
        {
            // Null check lets callers query this before the designer controls exist.
            get { return repeaterEnabledSwitch != null && repeaterEnabledSwitch.Checked; }
        }


        public void FocusInitialControl()
        {
            if (modeComboBox != null)
            {
                modeComboBox.Focus();
            }
        }

        public bool HasGpsPositionFix
        {
            get { return gpsPositionFixActive; }
        }

        /// <summary>
        /// Out-of-range input is logged and ignored, leaving any earlier fix in place; the
        /// significance test runs before the fix flag is set, so it compares against the previous
        /// significant point.
        /// </summary>
        public void SetGpsPositionFix(double latitude, double longitude)
        {
            if (latitude < -90.0 || latitude > 90.0 || longitude < -180.0 || longitude > 180.0)
            {
                AddRepeaterLog("GPS", "Position", string.Empty, "invalid GPS coordinates ignored");
                return;
            }

            bool wasActive = gpsPositionFixActive;
            bool significantPositionChange = IsSignificantGpsPositionChange(latitude, longitude);
            gpsPositionFixActive = true;

            latitudeTextBox.Text = FormatCoordinate(latitude);
            longitudeTextBox.Text = FormatCoordinate(longitude);

            // A first fix or a real move resets the beacon time to MinValue, so the position
            // beacon counts as never sent, and moves the reference point.
            if (!wasActive || significantPositionChange)
            {
                lastAprsIsPositionBeaconUtc = DateTime.MinValue;
                gpsSignificantPositionKnown = true;
                lastSignificantGpsLatitude = latitude;
                lastSignificantGpsLongitude = longitude;
            }

            UpdateOptionDependencies();
            StartAprsIsServiceIfNeeded();

            // Smaller moves still update the text boxes but write no log entry; for example
            // 48.10000 to 48.10005 changes the fields silently.
            if (!wasActive)
            {
                AddRepeaterLog("GPS", "Position", latitudeTextBox.Text + "," + longitudeTextBox.Text, "GPS fix applied");
            }
            else if (significantPositionChange)
            {
                AddRepeaterLog("GPS", "Position", latitudeTextBox.Text + "," + longitudeTextBox.Text, "GPS position updated");
            }
        }

        /// <summary>
        /// Compares against the last significant point rather than the last fix, so slow drift adds
        /// up: three steps of 0.00004 give 0.00012, which passes 0.0001 on the third fix.
        /// </summary>
        private bool IsSignificantGpsPositionChange(double latitude, double longitude)
        {
            if (!gpsSignificantPositionKnown)
            {
                return true;
            }

            return Math.Abs(latitude - lastSignificantGpsLatitude) >= GpsPositionLogThresholdDegrees
                || Math.Abs(longitude - lastSignificantGpsLongitude) >= GpsPositionLogThresholdDegrees;
        }

        /// <summary>
        /// Returns early when there is no fix, so repeated calls log nothing; clearing the
        /// known-position flag makes the next fix log as "GPS fix applied".
        /// </summary>
        public void ClearGpsPositionFix()
        {
            if (!gpsPositionFixActive)
            {
                return;
            }

            gpsPositionFixActive = false;
            gpsSignificantPositionKnown = false;
            lastAprsIsPositionBeaconUtc = DateTime.MinValue;
            UpdateOptionDependencies();
            UpdateRuntimeStatusText();
            // Do not blank the coordinate fields when GPS is turned off;
            // the last valid value remains available.
            AddRepeaterLog("GPS", "Position", string.Empty, "GPS fix released, manual coordinates enabled");
        }

        /// <summary>
        /// NumericUpDown values are decimals and the int casts drop any fractional part.
        /// </summary>
        public RepeaterSettings GetCurrentSettings()
        {
            return new RepeaterSettings
            {
                Enabled = repeaterEnabledSwitch.Checked,
                Mode = GetSelectedComboText(modeComboBox),
                Input = GetSelectedComboText(inputComboBox),
                Output = GetSelectedComboText(outputComboBox),
                Callsign = callsignTextBox.Text.Trim().ToUpperInvariant(),
                Ssid = (int)ssidNumericUpDown.Value,
                Alias = aliasTextBox.Text.Trim().ToUpperInvariant(),
                TxDelayMs = (int)txDelayNumericUpDown.Value,
                IdleTimeMs = (int)idleNumericUpDown.Value,
                HoldoffMs = (int)holdoffNumericUpDown.Value,
                MaxTxMs = (int)maxTxNumericUpDown.Value,
                AprsUiOnly = aprsUiOnlyCheckBox.Checked,
                DuplicateProtection = duplicateProtectionCheckBox.Checked,
                AllowWide11 = wideOneCheckBox.Checked,
                AllowWide21 = wideTwoOneCheckBox.Checked,
                AllowWide22 = wideTwoTwoCheckBox.Checked,
                DuplicateCacheSeconds = (int)duplicateCacheNumericUpDown.Value,
                AllowCallsigns = allowListTextBox.Text,
                BlockCallsigns = blockListTextBox.Text,
                AprsIsUpload = aprsIsUploadCheckBox.Checked,
                AprsIsPasscode = passcodeTextBox.Text.Trim(),
                AprsIsServer = aprsIsServerTextBox.Text.Trim(),
                AprsIsPort = (int)aprsIsPortNumericUpDown.Value,
                Latitude = latitudeTextBox.Text.Trim(),
                Longitude = longitudeTextBox.Text.Trim()
            };
        }

        /// <summary>
        /// Activity time is kept in UTC while the label shows local time; every received frame is
        /// logged without throttling.
        /// </summary>
        public void IncrementRxFrames(string source, string path)
        {
            lastRfActivityUtc = DateTime.UtcNow;

            rxFrameCount++;
            rxFramesValueLabel.Text = rxFrameCount.ToString(CultureInfo.InvariantCulture);
            lastRxValueLabel.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            AddRepeaterLog("RX", source, path, "received");
        }

        public void IncrementTxRepeat(string source, string path)
        {
            txRepeatCount++;
            txFramesValueLabel.Text = txRepeatCount.ToString(CultureInfo.InvariantCulture);
            lastTxValueLabel.Text = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            AddRepeaterLog("TX", source, path, "repeated");
        }

        /// <summary>
        /// The counter rises on every call even when the throttled log skips the entry.
        /// </summary>
        public void IncrementDropped(string source, string path, string reason)
        {
            droppedCount++;
            droppedValueLabel.Text = droppedCount.ToString(CultureInfo.InvariantCulture);
            AddRepeaterLogThrottled("DROP", source, path, reason);
        }

        /// <summary>
        /// Like IncrementDropped, counts each duplicate but logs a repeat of the same entry at most
        /// once per throttle window.
        /// </summary>
        public void IncrementDuplicate(string source, string path)
        {
            duplicateCount++;
            duplicatesValueLabel.Text = duplicateCount.ToString(CultureInfo.InvariantCulture);
            AddRepeaterLogThrottled("DUP", source, path, "duplicate ignored");
        }

        /// <summary>
        /// Refreshes the status text because it shows the ISUP count.
        /// </summary>
        private void IncrementAprsIsUploaded(string source, string path)
        {
            aprsIsUploadedCount++;
            lastAprsIsUploadUtc = DateTime.UtcNow;
            AddRepeaterLog("IS UP", source, path, "uploaded");
            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Refreshes the status text, which adds an ISERR field once this count is above zero.
        /// </summary>
        private void IncrementAprsIsError(string source, string path, string reason)
        {
            aprsIsErrorCount++;
            AddRepeaterLog("IS ERR", source, path, reason);
            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// The file is written first, so entries reach the log file even when the grid is null;
        /// null fields appear as empty cells.
        /// </summary>
        public void AddRepeaterLog(string eventText, string source, string path, string decision)
        {
            string timeText = DateTime.Now.ToString("HH:mm:ss", CultureInfo.InvariantCulture);
            WriteRepeaterLogFile(timeText, eventText, source, path, decision);

            if (logDataGridView == null)
            {
                return;
            }

            // Newest entries go to row 0, which is why trimming below removes from the end.
            logDataGridView.Rows.Insert(0,
                timeText,
                eventText ?? string.Empty,
                source ?? string.Empty,
                path ?? string.Empty,
                decision ?? string.Empty);

            while (logDataGridView.Rows.Count > MaxRepeaterLogRows)
            {
                logDataGridView.Rows.RemoveAt(logDataGridView.Rows.Count - 1);
            }

            // Each new repeater event moves the selection to the newest row.
            if (logDataGridView.Rows.Count > 0)
            {
                logDataGridView.ClearSelection();
                logDataGridView.Rows[0].Selected = true;
                logDataGridView.FirstDisplayedScrollingRowIndex = 0;
            }
        }

        /// <summary>
        /// Uses the default five-second window.
        /// </summary>
        private void AddRepeaterLogThrottled(
            string eventText,
            string source,
            string path,
            string decision)
        {
            AddRepeaterLogThrottled(eventText, source, path, decision, RepeaterDecisionLogThrottleSeconds);
        }

        /// <summary>
        /// A window of zero or less logs unconditionally; otherwise the key is the four cleaned,
        /// upper-cased fields, so entries differing only in case or line breaks share a window.
        /// </summary>
        private void AddRepeaterLogThrottled(
            string eventText,
            string source,
            string path,
            string decision,
            int throttleSeconds)
        {
            if (throttleSeconds <= 0)
            {
                AddRepeaterLog(eventText, source, path, decision);
                return;
            }

            string key =
                SafeLogField(eventText).ToUpperInvariant() + "|" +
                SafeLogField(source).ToUpperInvariant() + "|" +
                SafeLogField(path).ToUpperInvariant() + "|" +
                SafeLogField(decision).ToUpperInvariant();

            DateTime nowUtc = DateTime.UtcNow;
            DateTime lastLoggedUtc;

            // The window runs from the last entry actually written: with a 5 s window, repeats at
            // 3 s are skipped and one at 6 s is logged and restarts the window.
            if (repeaterDecisionLogThrottle.TryGetValue(key, out lastLoggedUtc) &&
                (nowUtc - lastLoggedUtc).TotalSeconds < throttleSeconds)
            {
                return;
            }

            repeaterDecisionLogThrottle[key] = nowUtc;
            PruneRepeaterDecisionLogThrottle(nowUtc);
            AddRepeaterLog(eventText, source, path, decision);
        }

        /// <summary>
        /// Drops keys not logged for over five minutes, far longer than the default window, so the
        /// dictionary stays small; it only runs when an entry is logged.
        /// </summary>
        private void PruneRepeaterDecisionLogThrottle(DateTime nowUtc)
        {
            if (repeaterDecisionLogThrottle.Count == 0)
            {
                return;
            }

            List<string> expiredKeys = new List<string>();
            foreach (KeyValuePair<string, DateTime> pair in repeaterDecisionLogThrottle)
            {
                if ((nowUtc - pair.Value).TotalMinutes > 5.0)
                {
                    expiredKeys.Add(pair.Key);
                }
            }

            foreach (string key in expiredKeys)
            {
                repeaterDecisionLogThrottle.Remove(key);
            }
        }

        /// <summary>
        /// Any exception, from rotation or the append, sets repeaterFileLogFailed, after which
        /// every later call returns at once while the grid keeps logging.
        /// </summary>
        private void WriteRepeaterLogFile(string timeText, string eventText, string source, string path, string decision)
        {
            if (repeaterFileLogFailed)
            {
                return;
            }

            try
            {
                string logFilePath = GetRepeaterLogFilePath();
                RotateRepeaterLogFileIfNeeded(logFilePath);

                // One tab-separated line: local date, the time passed in, then event, source, path
                // and decision.
                string line =
                    DateTime.Now.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture) + " " +
                    SafeLogField(timeText) + "\t" +
                    SafeLogField(eventText) + "\t" +
                    SafeLogField(source) + "\t" +
                    SafeLogField(path) + "\t" +
                    SafeLogField(decision) + Environment.NewLine;

                File.AppendAllText(logFilePath, line, Encoding.UTF8);
            }
            catch
            {
                repeaterFileLogFailed = true;
            }
        }

        /// <summary>
        /// The log sits in the application's base directory.
        /// </summary>
        private static string GetRepeaterLogFilePath()
        {
            return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, RepeaterLogFileName);
        }

        /// <summary>
        /// Keeps one backup generation: an existing ".1" file is deleted and the current log
        /// renamed to it, so the next append starts a new file. The size check runs before the
        /// append, so the file can pass the limit by one line.
        /// </summary>
        private static void RotateRepeaterLogFileIfNeeded(string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            FileInfo fileInfo = new FileInfo(filePath);

            if (fileInfo.Length < MaxRepeaterLogFileBytes)
            {
                return;
            }

            string oldFilePath = filePath + ".1";

            if (File.Exists(oldFilePath))
            {
                File.Delete(oldFilePath);
            }

            File.Move(filePath, oldFilePath);
        }

        /// <summary>
        /// Null or empty gives an empty string; CR, LF and tab become spaces so each entry stays
        /// one tab-separated line.
        /// </summary>
        private static string SafeLogField(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }

            return value.Replace('\r', ' ').Replace('\n', ' ').Replace('\t', ' ').Trim();
        }

        private void RepeaterEnabledSwitch_CheckedChanged(object? sender, EventArgs e)
        {
            if (suppressEnabledSwitchEvent)
            {
                return;
            }

            // A failed validation unchecks the switch under the suppress flag, which the finally
            // block clears even if the uncheck throws.
            if (repeaterEnabledSwitch.Checked && !ValidateSettingsBeforeEnable())
            {
                suppressEnabledSwitchEvent = true;
                try
                {
                    repeaterEnabledSwitch.Checked = false;
                }
                finally
                {
                    suppressEnabledSwitchEvent = false;
                }

                UpdateRepeaterControlState();
                return;
            }

            if (repeaterEnabledSwitch.Checked)
            {
                // Enabling saves the normalized settings and resets server rotation, retry state
                // and the beacon time before APRS-IS is started.
                NormalizeEditableValues();
                SaveRepeaterSettings();
                ResetAprsIsServerRotation();
                ClearAprsIsRetry();
                lastAprsIsPositionBeaconUtc = DateTime.MinValue;
                AddRepeaterLog("ON", "Repeater", string.Empty, BuildEnableSummaryText());
                StartAprsIsServiceIfNeeded();
            }
            else
            {
                // Disabling drops both queues and the connection, and clears the throttle so the
                // next session logs first occurrences again; the summary is logged before "OFF".
                ClearRfRepeatQueue();
                ClearAprsIsUploadQueue();
                DisconnectAprsIs();
                ClearAprsIsRetry();
                repeaterDecisionLogThrottle.Clear();
                AddRepeaterLog("SUMMARY", "Repeater", string.Empty, BuildRuntimeSummaryText());
                AddRepeaterLog("OFF", "Repeater", string.Empty, "disabled");
            }

            UpdateRepeaterControlState();
        }

        /// <summary>
        /// Prepares settings the same way as enabling; while disabled it also drops queued uploads
        /// and disconnects, but the RF queue is left as it is.
        /// </summary>
        private void ApplyButton_Click(object? sender, EventArgs e)
        {
            NormalizeEditableValues();
            SaveRepeaterSettings();
            ResetAprsIsServerRotation();
            ClearAprsIsRetry();
            lastAprsIsPositionBeaconUtc = DateTime.MinValue;

            if (!IsRepeaterEnabled)
            {
                ClearAprsIsUploadQueue();
                DisconnectAprsIs();
            }
            else
            {
                StartAprsIsServiceIfNeeded();
            }

            UpdateOptionDependencies();
            AddRepeaterLog("SET", "Repeater", string.Empty, "settings applied");
        }

        private void ClearLogButton_Click(object? sender, EventArgs e)
        {
            // The throttle is cleared too, so entries repeated right after the clear still show in
            // the emptied grid.
            logDataGridView.Rows.Clear();
            repeaterDecisionLogThrottle.Clear();
        }

        private void ResetStatsButton_Click(object? sender, EventArgs e)
        {
            ResetStatisticsValues();
            AddRepeaterLog("STAT", "Repeater", string.Empty, "statistics reset");
        }

        /// <summary>
        /// Settings controls are editable only while the repeater is off; the status label turns
        /// dark red with white text when it is on.
        /// </summary>
        private void UpdateRepeaterControlState()
        {
            bool enabled = repeaterEnabledSwitch.Checked;
            SetSettingsControlsEnabled(!enabled);
            UpdateOptionDependencies();

            statusValueLabel.BackColor = enabled ? Color.FromArgb(192, 0, 0) : Color.FromArgb(235, 235, 235);
            statusValueLabel.ForeColor = enabled ? Color.White : SystemColors.ControlText;
            UpdateRuntimeStatusText();
        }

        /// <summary>
        /// Enabled with APRS-IS shows for example "Enabled   RFQ 3   ISQ 0   IS &lt;state&gt;
        /// ISUP 12"; the RF part reads "RF OFF" when HasAnyRfRepeatRuleEnabled returns false.
        /// </summary>
        private void UpdateRuntimeStatusText()
        {
            if (statusValueLabel == null)
            {
                return;
            }

            if (!IsRepeaterEnabled)
            {
                statusValueLabel.Text = "Disabled";
                return;
            }

            int rfQueueCount = rfRepeatQueue == null ? 0 : rfRepeatQueue.Count;
            int uploadQueueCount = aprsIsUploadQueue == null ? 0 : aprsIsUploadQueue.Count;
            string rfText = HasAnyRfRepeatRuleEnabled()
                ? "RFQ " + rfQueueCount.ToString(CultureInfo.InvariantCulture)
                : "RF OFF";

            if (aprsIsUploadCheckBox != null && aprsIsUploadCheckBox.Checked)
            {
                string statusText = "Enabled   " + rfText + "   ISQ " + uploadQueueCount.ToString(CultureInfo.InvariantCulture) + "   IS " + GetAprsIsRuntimeStateText() + "   ISUP " + aprsIsUploadedCount.ToString(CultureInfo.InvariantCulture);
                if (aprsIsErrorCount > 0)
                {
                    statusText += "   ISERR " + aprsIsErrorCount.ToString(CultureInfo.InvariantCulture);
                }
                statusValueLabel.Text = statusText;
                return;
            }

            statusValueLabel.Text = "Enabled   " + rfText;
        }

        /// <summary>
        /// Besides the counters it clears duplicate and upload-key caches, all rate-limit histories
        /// and the log throttle, so duplicate detection and rate limits restart from empty.
        /// </summary>
        private void ResetStatisticsValues()
        {
            rxFrameCount = 0;
            txRepeatCount = 0;
            droppedCount = 0;
            duplicateCount = 0;
            aprsIsUploadedCount = 0;
            aprsIsErrorCount = 0;
            lastAprsIsUploadUtc = DateTime.MinValue;
            lastAprsIsPositionBeaconUtc = DateTime.MinValue;
            lastAprsIsStatusLogUtc = DateTime.MinValue;
            duplicateCache.Clear();
            recentAprsIsUploadKeys.Clear();
            rfRepeatTransmitTimes.Clear();
            aprsIsUploadTransmitTimes.Clear();
            rfRepeatTransmitTimesBySource.Clear();
            aprsIsUploadTransmitTimesBySource.Clear();
            lastRfRateLimitLogUtc = DateTime.MinValue;
            lastAprsIsRateLimitLogUtc = DateTime.MinValue;
            repeaterDecisionLogThrottle.Clear();
            rxFramesValueLabel.Text = "0";
            txFramesValueLabel.Text = "0";
            droppedValueLabel.Text = "0";
            duplicatesValueLabel.Text = "0";
            lastRxValueLabel.Text = "-";
            lastTxValueLabel.Text = "-";
        }

        /// <summary>
        /// The port is replaced only when it is zero or less; the default is first passed through
        /// ClampDecimal with the control's Minimum and Maximum.
        /// </summary>
        private void ApplyDefaultAprsIsSettingsIfEmpty()
        {
            if (aprsIsServerTextBox != null && string.IsNullOrWhiteSpace(aprsIsServerTextBox.Text))
            {
                aprsIsServerTextBox.Text = DefaultAprsIsServers;
            }

            if (aprsIsPortNumericUpDown != null)
            {
                decimal defaultPort = ClampDecimal(DefaultAprsIsPort, aprsIsPortNumericUpDown.Minimum, aprsIsPortNumericUpDown.Maximum);
                if (aprsIsPortNumericUpDown.Value <= 0)
                {
                    aprsIsPortNumericUpDown.Value = defaultPort;
                }
            }
        }

        private void RepeaterOptionChanged(object? sender, EventArgs e)
        {
            UpdateOptionDependencies();
        }

        /// <summary>
        /// Runs on Leave; a sender that is not a TextBox is ignored.
        /// </summary>
        private void NormalizeSingleCallsignTextBox(object? sender, EventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            textBox.Text = NormalizeCallsignLikeText(textBox.Text);
        }

        /// <summary>
        /// Same as the single-callsign handler, but normalizes the text as a list.
        /// </summary>
        private void NormalizeCallsignListTextBox(object? sender, EventArgs e)
        {
            TextBox? textBox = sender as TextBox;
            if (textBox == null)
            {
                return;
            }

            textBox.Text = NormalizeCallsignList(textBox.Text);
        }
    }

    /// <summary>
    /// Raised by RepeaterView for each RF repeat. The handler sends the frame and reports the
    /// result with MarkSent or MarkFailed; a handler that calls neither counts as sent.
    /// </summary>
    public sealed class RepeaterRfRepeatRequestEventArgs : EventArgs
    {
        public RepeaterRfRepeatRequestEventArgs(string source, string destination, string path, string informationText, int txDelayMs, int maxTxMs)
        {
            Source = source;
            Destination = destination;
            Path = path;
            InformationText = informationText;
            TxDelayMs = txDelayMs;
            MaxTxMs = maxTxMs;
        }

        public string Source { get; }
        public string Destination { get; }
        public string Path { get; }
        public string InformationText { get; }
        public int TxDelayMs { get; }
        public int MaxTxMs { get; }
        /// <summary>
        /// SendAttempted stays false when the handler calls neither MarkSent nor MarkFailed.
        /// </summary>
        public bool SendAttempted { get; private set; }
        public bool SendSucceeded { get; private set; }
        public string FailureReason { get; private set; } = string.Empty;

        public void MarkSent()
        {
            SendAttempted = true;
            SendSucceeded = true;
        }

        /// <summary>
        /// Each Mark call overwrites the result, so the last call wins; a MarkSent after MarkFailed
        /// leaves FailureReason unchanged.
        /// </summary>
        public void MarkFailed(string reason)
        {
            SendAttempted = true;
            SendSucceeded = false;
            FailureReason = reason;
        }
    }
}
