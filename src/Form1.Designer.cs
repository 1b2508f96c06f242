using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace PacketConsolePro
{
    public partial class Form1
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView aprsStationsGrid;
        private DataGridView nodesGrid;
        private DataGridView packetMonitorGrid;
        private DataGridView messageLogGrid;
        private DataGridView heardGrid;
        private DataGridView bbsTextTemplateGrid;
        private DataGridView? bbsMessageGrid;
        private SplitContainer mainHorizontalSplit;
        private SplitContainer mainVerticalSplit;
        private SplitContainer rightTopSplit;
        private SplitContainer bottomSplit;
        private ToolStrip mainToolStrip;
        private StatusStrip statusStrip1;
        private ToolStripMenuItem? menuConnectItem;
        private ToolStripMenuItem? menuDisconnectItem;
        private ToolStripMenuItem? menuSetupItem;
        private ToolStripMenuItem? menuGpsPortItem;
        private ToolStripButton btnConnect;
        private ToolStripButton btnDisconnect;
        private ToolStripButton btnMonitor;
        private ToolStripButton btnSend;
        private ToolStripButton btnBbs;
        private ToolStripButton btnNodes;
        private ToolStripButton btnHeard;
        private ToolStripButton btnLog;
        private ToolStripButton btnSetup;
        private ToolStripButton btnHelp;
        private ToolStripButton btnDigipeater;
        private ToolStripButton btnBeacon;
        private ToolStripButton btnAprs;
        private ToolStripButton btnKiss;
        private ToolStripButton btnSdLogs;
        private ToolStripButton btnDiagnostic;
        private ToolStripButton btnGps;
        private ToolStripStatusLabel statusBaudLabel;
        private ToolStripStatusLabel statusTncLabel;
        private ToolStripStatusLabel statusConnectionLabel;
        private ToolStripStatusLabel statusBufferLabel;
        private ToolStripStatusLabel statusUptimeLabel;
        private ToolStripStatusLabel statusUtcLabel;
        private ToolStripStatusLabel statusSpring1;
        private ToolStripStatusLabel statusSpring2;
        private ToolStripStatusLabel statusSpring3;
        private ToolStripProgressBar statusBufferProgressBar;
        private Panel mainContentHost;
        private Panel terminalTabsHost;
        private Panel aprsMapHostPanel;
        private Panel gpsMapHostPanel;
        private Control terminalAreaControl;
        private Control? gpsViewControl;
        private Control? aprsViewControl;
        private RepeaterView? repeaterViewControl;
        private HeardMainView? heardMainView;
        private Control? bbsNormalContent;
        private Control? bbsTextsContent;
        private Control? aprsMapWebViewControl;
        private TabControl? aprsMessageTabs;
        private ListBox? bbsFolderList;
        private RichTextBox terminalBox;
        private TextBox inputTextBox;
        private TextBox gpsRawTextBox;
        private RichTextBox bbsTextEditorBox;
        private TextBox? bbsMessageBodyBox;
        private Button inputSendButton;
        private Button terminalClearButton;
        private Button macrosButton;
        private Button packetMonitorPauseButton;
        private Button packetMonitorClearButton;
        private Button messageLogClearButton;
        private Button aprsDirectMessageButton;
        private Button gpsSendToAprsIsButton;
        private Button gpsSendToAprsRfButton;
        private Button bbsTextSaveButton;
        private Button bbsTextDefaultButton;
        private Button bbsTextReloadButton;
        private Button? bbsNewMessageButton;
        private Button? bbsReplyButton;
        private Button? bbsForwardButton;
        private Button? bbsForwardNowButton;
        private Button? bbsDeleteButton;
        private CheckBox terminalThemeCheckBox;
        private CheckBox terminalAutoScrollCheckBox;
        private CheckBox packetMonitorAutoScrollCheckBox;
        private CheckBox aprsRfOnlyCheckBox;
        private RadioButton aprsFiRadioButton;
        private RadioButton aprsMapInfoRadioButton;
        private ComboBox gpsMapProviderComboBox;
        private TrackBar zoomTrackBar;
        private PictureBox aprsMapPictureBox;
        private PictureBox aprsNoGpsPictureBox;
        private PictureBox gpsMapPictureBox;
        private PictureBox gpsOfflinePictureBox;
        private ProgressBar bufferProgressBar;
        private SoundcardAudioLevelBar tncAudioLevelBar;
        private Label aprsMapWebViewUnavailableLabel;
        private Label gpsMapZoomValueLabel;
        private Label bbsTextEditorTitle;
        private Label bbsTextEditorStatus;
        private Label? bbsForwardScheduleLabel;
        private Label bbsFromValueLabel;
        private Label bbsToValueLabel;
        private Label bbsAtBbsValueLabel;
        private Label bbsDateValueLabel;
        private Label bbsSubjectValueLabel;
        private Label bbsMessageIdValueLabel;
        private Label gpsFixValueLabel;
        private Label gpsFixQualityValueLabel;
        private Label gpsReceiverValueLabel;
        private Label gpsLastUpdateValueLabel;
        private Label gpsLatitudeValueLabel;
        private Label gpsLongitudeValueLabel;
        private Label gpsAltitudeValueLabel;
        private Label gpsHdopValueLabel;
        private Label gpsSpeedValueLabel;
        private Label gpsCourseValueLabel;
        private Label gpsVdopValueLabel;
        private Label gpsPdopValueLabel;
        private Label tncPortValueLabel;
        private Label tncBaudValueLabel;
        private Label tncTypeValueLabel;
        private Label tncPttValueLabel;
        private Label tncConnectTimeValueLabel;
        private Label tncTxQueueValueLabel;
        private Label tncRxTxFramesValueLabel;
        private Label tncErrorValueLabel;
        private Label tncRetriesValueLabel;
        private Label tncGpsValueLabel;
        private Label tncBufferNameLabel;
        private Label tncBufferValueLabel;
        private Timer? aprsBeaconButtonCooldownTimer;
        private Timer? aprsPendingRfMessageQueueTimer;
        private Timer? aprsViewRefreshTimer;
        private Timer? bbsAutomaticForwardTimer;
        private Timer? bbsAx25Timer;
        private Timer? bbsMaintenanceTimer;
        private Timer? connectionRetryTimer;
        private Timer? diagnosticPollTimer;
        private Timer? informationRetryTimer;
        private Timer? linkSupervisionTimer;
        private Timer? messageOnlyTabTtlTimer;
        private Timer? repeaterPacketMonitorBridgeTimer;
        private Timer? soundcardTxQueueTimer;
        private Timer? soundcardTxRuntimeStatusTimer;

        private Image LoadImageFromFile(string fileName, Size targetSize)
        {
            string resourceName = Path.GetFileNameWithoutExtension(fileName);
            object resourceObject = global::Assets.Properties.Resources.ResourceManager.GetObject(resourceName);
            Image source = resourceObject as Image;

            if (source == null)
            {
                if (targetSize == Size.Empty)
                    return CreateMissingIcon(new Size(110, 110));

                return CreateMissingIcon(targetSize);
            }

            if (targetSize == Size.Empty)
                return new Bitmap(source);

            Bitmap bitmap = new Bitmap(targetSize.Width, targetSize.Height);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            {
                graphics.Clear(Color.Transparent);
                graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
                graphics.PixelOffsetMode = System.Drawing.Drawing2D.PixelOffsetMode.HighQuality;
                graphics.DrawImage(source, 0, 0, targetSize.Width, targetSize.Height);
            }

            return bitmap;
        }

        private Image CreateMissingIcon(Size size)
        {
            Bitmap bitmap = new Bitmap(size.Width, size.Height);

            using (Graphics graphics = Graphics.FromImage(bitmap))
            using (Pen pen = new Pen(Color.Red, Math.Max(2, size.Width / 18)))
            using (Font font = new Font("Segoe UI", Math.Max(7f, size.Width / 5f), FontStyle.Bold))
            using (SolidBrush brush = new SolidBrush(Color.Red))
            {
                graphics.Clear(Color.Transparent);
                int m = Math.Max(3, size.Width / 10);
                Rectangle rect = new Rectangle(m, m, size.Width - m * 2 - 1, size.Height - m * 2 - 1);
                graphics.DrawRectangle(pen, rect);
                graphics.DrawLine(pen, rect.Left, rect.Top, rect.Right, rect.Bottom);
                graphics.DrawLine(pen, rect.Right, rect.Top, rect.Left, rect.Bottom);
                string text = "?";
                SizeF tSize = graphics.MeasureString(text, font);
                float tx = (size.Width - tSize.Width) / 2f;
                float ty = (size.Height - tSize.Height) / 2f;
                graphics.DrawString(text, font, brush, tx, ty);
            }

            return bitmap;
        }

        private void SetupStatusStripLabel(ToolStripStatusLabel label, string text, int width, Color color)
        {
            label.Text = text;
            label.Width = width;
            label.AutoSize = false;
            label.ForeColor = color;
            label.BorderSides = ToolStripStatusLabelBorderSides.Right;
            label.TextAlign = ContentAlignment.MiddleLeft;
        }

        private void SetupSpringLabel(ToolStripStatusLabel label)
        {
            label.Text = "";
            label.Spring = true;
            label.BorderSides = ToolStripStatusLabelBorderSides.None;
        }

        private void NodesGrid_CellFormatting(object sender, DataGridViewCellFormattingEventArgs e)
        {
            if (nodesGrid == null || e.RowIndex < 0 || !nodesGrid.Columns.Contains("Led"))
                return;

            if (e.ColumnIndex != nodesGrid.Columns["Led"].Index)
                return;

            DataGridViewRow row = nodesGrid.Rows[e.RowIndex];
            e.Value = "●";
            e.CellStyle.ForeColor = WasNodeHeardWithinLastHour(row) ? Color.Green : Color.Red;
            e.CellStyle.Font = new Font("Segoe UI", 11f, FontStyle.Bold);
        }

        private bool IsBeaconToolbarIndicatorActive()
        {
            return beaconEnabled || aprsIsBeaconIntervalMinutes > 0 || aprsRfBeaconIntervalMinutes > 0;
        }

        private bool IsBbsToolbarIndicatorActive()
        {
            return bbsEnabledSetting;
        }

        private bool IsRepeaterToolbarIndicatorActive()
        {
            if (repeaterViewControl == null)
                return false;

            if (repeaterViewControl.IsRepeaterEnabled)
                return true;

            return IsRepeaterAprsUploadActive(repeaterViewControl);
        }

        private bool IsRepeaterAprsUploadActive(Control root)
        {
            return IsRepeaterAprsUploadActive(root, string.Empty);
        }

        private bool IsRepeaterAprsUploadActive(Control root, string parentIdentity)
        {
            if (root == null)
                return false;

            string own = (root.Name ?? string.Empty) + " " + (root.Text ?? string.Empty) + " " + (root.Tag == null ? string.Empty : root.Tag.ToString());
            string full = parentIdentity + " " + own;

            if (IsRepeaterAprsUploadFunctionName(full) && IsRepeaterToggleControlChecked(root))
                return true;

            foreach (Control child in root.Controls)
            {
                if (IsRepeaterAprsUploadActive(child, full))
                    return true;
            }

            return false;
        }

        private bool IsRepeaterToggleControlChecked(Control control)
        {
            CheckBox checkBox = control as CheckBox;
            if (checkBox != null)
                return checkBox.Checked;

            try
            {
                System.Reflection.PropertyInfo checkedProperty = control.GetType().GetProperty("Checked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (checkedProperty != null && checkedProperty.CanRead && checkedProperty.PropertyType == typeof(bool) && checkedProperty.GetIndexParameters().Length == 0)
                {
                    object value = checkedProperty.GetValue(control, null);
                    return value is bool && (bool)value;
                }
            }
            catch
            {
            }

            return false;
        }

        private bool IsRepeaterAprsUploadFunctionName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string candidate = name.ToLowerInvariant();
            bool aprsRelated = candidate.Contains("aprs") || candidate.Contains("igate") || candidate.Contains("i-gate");
            bool uploadRelated =
                candidate.Contains("igate") || candidate.Contains("i-gate") ||
                candidate.Contains("upload") || candidate.Contains("internet") ||
                candidate.Contains("aprsis") || candidate.Contains("aprs-is") ||
                candidate.Contains("gateway") || candidate.Contains("forward");

            return aprsRelated && uploadRelated;
        }

        private void RefreshToolbarFeatureIndicators()
        {
            InvalidateToolbarFeatureIndicator(btnBeacon);
            InvalidateToolbarFeatureIndicator(btnDigipeater);
            InvalidateToolbarFeatureIndicator(btnBbs);
        }

        private void InvalidateToolbarFeatureIndicator(ToolStripButton button)
        {
            if (button == null)
                return;

            button.Invalidate();
            if (button.Owner != null)
                button.Owner.Invalidate(button.Bounds);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
                components.Dispose();
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(1600, 1000);
            this.MinimumSize = new System.Drawing.Size(1200, 760);
            this.Name = "Form1";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "WeltaTec";
        }

        private void BtnDiagnostic_Click(object sender, EventArgs e)
        {
            ShowDiagnosticStatusDialog();
        }

        private void ShowDiagnosticStatusDialog()
        {
            DiagnosticLog("UI", "Diagnostic dialog opened");

            using (Form diagnosticForm = new Form())
            using (TextBox statusTextBox = new TextBox())
            using (Button btnOpenLogs = new Button())
            using (Button btnCopyStatus = new Button())
            using (Button btnClose = new Button())
            {
                diagnosticForm.Text = "WeltaTec diagnostic";
                diagnosticForm.StartPosition = FormStartPosition.CenterParent;
                diagnosticForm.FormBorderStyle = FormBorderStyle.FixedDialog;
                diagnosticForm.MaximizeBox = false;
                diagnosticForm.MinimizeBox = false;
                diagnosticForm.ShowIcon = false;
                diagnosticForm.ShowInTaskbar = false;
                diagnosticForm.ClientSize = new Size(960, 660);
                diagnosticForm.Padding = new Padding(12);

                statusTextBox.Multiline = true;
                statusTextBox.ReadOnly = true;
                statusTextBox.ScrollBars = ScrollBars.Both;
                statusTextBox.WordWrap = false;
                statusTextBox.Font = new Font("Consolas", 9F);
                statusTextBox.Location = new Point(12, 12);
                statusTextBox.Size = new Size(936, 585);
                statusTextBox.Text = BuildDiagnosticStatusText();

                btnOpenLogs.Text = "Open log folder";
                btnOpenLogs.Location = new Point(614, 612);
                btnOpenLogs.Size = new Size(124, 30);

                btnCopyStatus.Text = "Copy status";
                btnCopyStatus.Location = new Point(748, 612);
                btnCopyStatus.Size = new Size(96, 30);

                btnClose.Text = "Close";
                btnClose.Location = new Point(854, 612);
                btnClose.Size = new Size(94, 30);

                btnOpenLogs.Click += delegate
                {
                    OpenDiagnosticLogFolder();
                };

                btnCopyStatus.Click += delegate
                {
                    try
                    {
                        Clipboard.SetText(statusTextBox.Text);
                    }
                    catch (Exception exception)
                    {
                        DiagnosticRecordException("Clipboard copy failed", exception);
                    }
                };

                btnClose.Click += delegate
                {
                    diagnosticForm.Close();
                };

                diagnosticForm.Controls.Add(statusTextBox);
                diagnosticForm.Controls.Add(btnOpenLogs);
                diagnosticForm.Controls.Add(btnCopyStatus);
                diagnosticForm.Controls.Add(btnClose);

                diagnosticForm.ShowDialog(this);
            }
        }

        private string BuildDiagnosticStatusText()
        {
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("WeltaTec diagnostic");
            builder.AppendLine("UTC: " + DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            builder.AppendLine();
            builder.AppendLine("Automatic diagnostic log");
            builder.AppendLine("  Status: " + (diagnosticLoggingInitialized && diagnosticLogWriter != null ? "active" : "not active"));
            builder.AppendLine("  Session: " + (string.IsNullOrWhiteSpace(diagnosticSessionId) ? "-" : diagnosticSessionId));
            builder.AppendLine("  Folder: " + (string.IsNullOrWhiteSpace(diagnosticLogDirectory) ? "-" : diagnosticLogDirectory));
            builder.AppendLine("  Current file: " + (string.IsNullOrWhiteSpace(diagnosticLogFilePath) ? "-" : diagnosticLogFilePath));
            builder.AppendLine("  Rotation: " + 8L.ToString() + " MB, " + 20.ToString() + " files");
            builder.AppendLine();
            builder.AppendLine("TNC");
            builder.AppendLine("  Port: " + GetCurrentTncPortStatusText());
            builder.AppendLine("  Baud: " + GetCurrentTncBaudStatusText());
            builder.AppendLine("  Mode: " + selectedTncMode);
            builder.AppendLine("  Interface: " + BuildTncInterfaceStatusText());
            builder.AppendLine("  Soundcard: " + BuildSoundcardTncDiagnosticStatusText());
            builder.AppendLine("  Open: " + (IsCurrentTncInterfaceOpen() ? "yes" : "no"));
            builder.AppendLine("  Last action: " + lastTncAction);
            builder.AppendLine();
            builder.AppendLine("Counters");
            builder.AppendLine("  RX frames: " + rxFrameCount.ToString());
            builder.AppendLine("  TX frames: " + txFrameCount.ToString());
            builder.AppendLine("  Retries: " + retryCount.ToString());
            builder.AppendLine("  TX queue: " + txQueueCount.ToString());
            builder.AppendLine("  RX dropped: " + rxDroppedFrameCount.ToString());
            builder.AppendLine();
            builder.AppendLine("Sound Card runtime");
            builder.AppendLine("  Backend open: " + (soundcardBackendOpen ? "yes" : "no"));
            builder.AppendLine("  DCD: " + (soundcardDcdActive ? "on" : "off"));
            builder.AppendLine("  Demod gate: " + (soundcardDemodGateOpen ? "open" : "closed"));
            builder.AppendLine("  TX active: " + (soundcardTxActive ? "yes" : "no"));
            builder.AppendLine("  Input level: " + soundcardInputLevel.ToString());
            builder.AppendLine("  Current RX average: " + GetDiagnosticCurrentRxAverageLevel().ToString());
            builder.AppendLine("  Last RX average: " + soundcardLastRxAverageLevel.ToString());
            builder.AppendLine("  TX audio queue: " + soundcardTxQueue.Count.ToString());
            builder.AppendLine("  PTT: " + BuildSoundcardPttRuntimeText());
            builder.AppendLine("  Last status: " + soundcardLastStatus);
            builder.AppendLine("  Burst: " + BuildSoundcardLastBurstDiagnosticText());
            builder.AppendLine();
            builder.AppendLine("Local");
            builder.AppendLine("  Callsign: " + GetLocalCallsign());
            builder.AppendLine("  Beacon destination: " + beaconDestination);
            builder.AppendLine("  Beacon via: " + NormalizeViaPath(beaconViaPath));
            builder.AppendLine("  Beacon enabled: " + (beaconEnabled ? "yes" : "no"));
            builder.AppendLine();
            builder.AppendLine("Functions");
            builder.AppendLine("  GPS fix: " + (gpsHasFix ? "yes" : "no") + ", satellites " + gpsSatellitesUsedCount.ToString() + "/" + gpsSatellitesInViewCount.ToString());
            builder.AppendLine("  GPS position: " + gpsLatitudeText + ", " + gpsLongitudeText);
            builder.AppendLine("  APRS-IS automatic beacon: " + (aprsIsBeaconIntervalMinutes > 0 ? aprsIsBeaconIntervalMinutes.ToString() + " min" : "off"));
            builder.AppendLine("  APRS RF automatic beacon: " + (aprsRfBeaconIntervalMinutes > 0 ? aprsRfBeaconIntervalMinutes.ToString() + " min" : "off"));
            builder.AppendLine("  APRS-IS send in progress: " + (aprsIsSendInProgress ? "yes" : "no"));
            builder.AppendLine("  Repeater: " + BuildDiagnosticRepeaterState());
            builder.AppendLine("  BBS enabled: " + (bbsEnabledSetting ? "yes" : "no"));
            builder.AppendLine();
            AppendConnectionSettingsDiagnostics(builder);
            builder.AppendLine();
            AppendConnectionDiagnostics(builder);
            builder.AppendLine();
            builder.AppendLine("Last KISS TX");
            if (string.IsNullOrWhiteSpace(lastKissFrameHex))
                builder.AppendLine("  none");
            else
                builder.AppendLine(lastKissFrameHex);
            return builder.ToString();
        }

        private void AppendConnectionSettingsDiagnostics(StringBuilder builder)
        {
            builder.AppendLine("Connection settings");
            builder.AppendLine("  Connect attempts: " + ConnectRetryMaxAttempts.ToString());
            builder.AppendLine("  Connect retry sec: " + MillisecondsToSeconds(ConnectRetryIntervalMilliseconds).ToString());
            builder.AppendLine("  Disconnect attempts: " + DisconnectRetryMaxAttempts.ToString());
            builder.AppendLine("  Disconnect retry sec: " + MillisecondsToSeconds(DisconnectRetryIntervalMilliseconds).ToString());
            builder.AppendLine("  I retry attempts: " + InformationRetryMaxAttempts.ToString());
            builder.AppendLine("  I retry sec: " + MillisecondsToSeconds(InformationRetryIntervalMilliseconds).ToString());
            builder.AppendLine("  Link idle sec: " + MillisecondsToSeconds(LinkSupervisionIdleMilliseconds).ToString());
            builder.AppendLine("  Link check retry sec: " + MillisecondsToSeconds(LinkSupervisionRetryMilliseconds).ToString());
            builder.AppendLine("  Message only TTL sec: " + MillisecondsToSeconds(MessageOnlyTabTtlMilliseconds).ToString());
            builder.AppendLine("  I queue limit: " + InformationQueueMaxMessages.ToString());
        }

        private void AppendConnectionDiagnostics(StringBuilder builder)
        {
            DateTime now = DateTime.UtcNow;
            List<string> stations = BuildDiagnosticStationList();
            builder.AppendLine("Connections");
            if (stations.Count == 0)
            {
                builder.AppendLine("  none");
                return;
            }

            for (int i = 0; i < stations.Count; i++)
                AppendSingleConnectionDiagnostic(builder, stations[i], now);
        }

        private List<string> BuildDiagnosticStationList()
        {
            List<string> stations = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            AddDiagnosticStations(stations, seen, connectedStationTabs);
            AddDiagnosticStations(stations, seen, connectedStationState.Keys);
            AddDiagnosticStations(stations, seen, connectedStationViaPath.Keys);
            AddDiagnosticStations(stations, seen, connectedStationStartUtc.Keys);
            AddDiagnosticStations(stations, seen, inactiveStationTabs);
            AddDiagnosticStations(stations, seen, connectionRetryStates.Keys);
            AddDiagnosticStations(stations, seen, informationRetryStates.Keys);
            AddDiagnosticStations(stations, seen, informationRemoteNotReadyStations);
            AddDiagnosticStations(stations, seen, queuedInformationFrames.Keys);
            AddDiagnosticStations(stations, seen, linkSupervisionLastRxUtc.Keys);
            AddDiagnosticStations(stations, seen, linkSupervisionNextCheckUtc.Keys);
            AddDiagnosticStations(stations, seen, linkSupervisionAttemptByStation.Keys);
            AddDiagnosticStations(stations, seen, messageOnlyTabExpiresUtc.Keys);
            AddDiagnosticStations(stations, seen, ax25SendSequenceByStation.Keys);
            AddDiagnosticStations(stations, seen, ax25ReceiveSequenceByStation.Keys);
            stations.Sort(StringComparer.OrdinalIgnoreCase);
            return stations;
        }

        private void AddDiagnosticStations(List<string> stations, HashSet<string> seen, IEnumerable<string> source)
        {
            if (source == null)
                return;

            foreach (string item in source)
            {
                string station = NormalizeCallsign(item);
                if (station.Length == 0)
                    continue;
                if (string.Equals(station, MainTerminalTabName, StringComparison.OrdinalIgnoreCase))
                    continue;
                if (seen.Add(station))
                    stations.Add(station);
            }
        }

        private void AppendSingleConnectionDiagnostic(StringBuilder builder, string station, DateTime now)
        {
            string state = GetConnectedStationState(station);
            string via = GetConnectedStationViaPath(station);
            int sendSequence = GetDiagnosticAx25SendSequence(station);
            int receiveSequence = GetDiagnosticAx25ReceiveSequence(station);

            builder.AppendLine("  " + station);
            builder.AppendLine("    State: " + state);
            builder.AppendLine("    Tab present: " + (IsStationTabPresent(station) ? "yes" : "no"));
            builder.AppendLine("    Via: " + (string.IsNullOrWhiteSpace(via) ? "direct" : via));
            builder.AppendLine("    Open since: " + FormatDiagnosticSince(station, now));
            builder.AppendLine("    Last RX: " + FormatDiagnosticAge(linkSupervisionLastRxUtc, station, now));
            builder.AppendLine("    Next link check: " + FormatDiagnosticRemaining(linkSupervisionNextCheckUtc, station, now));
            builder.AppendLine("    Link check attempt: " + FormatDiagnosticCounter(linkSupervisionAttemptByStation, station, LinkSupervisionMaxAttempts));
            builder.AppendLine("    Message only TTL: " + FormatDiagnosticRemaining(messageOnlyTabExpiresUtc, station, now));
            builder.AppendLine("    Connect retry: " + FormatDiagnosticConnectionRetry(station, "SABM", now));
            builder.AppendLine("    Disconnect retry: " + FormatDiagnosticConnectionRetry(station, "DISC", now));
            builder.AppendLine("    Pending I: " + FormatDiagnosticPendingInformation(station, now));
            builder.AppendLine("    Queued I: " + FormatDiagnosticQueuedInformation(station));
            builder.AppendLine("    Remote RNR: " + (informationRemoteNotReadyStations.Contains(station) ? "yes" : "no"));
            builder.AppendLine("    AX.25 next TX N(S): " + sendSequence.ToString());
            builder.AppendLine("    AX.25 next RX N(R): " + receiveSequence.ToString());
        }

        private int GetDiagnosticAx25SendSequence(string station)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0)
                return 0;
            if (!ax25SendSequenceByStation.ContainsKey(normalized))
                return 0;
            return ax25SendSequenceByStation[normalized] & 7;
        }

        private int GetDiagnosticAx25ReceiveSequence(string station)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0)
                return 0;
            if (!ax25ReceiveSequenceByStation.ContainsKey(normalized))
                return 0;
            return ax25ReceiveSequenceByStation[normalized] & 7;
        }

        private string FormatDiagnosticSince(string station, DateTime now)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || !connectedStationStartUtc.ContainsKey(normalized))
                return "-";
            return FormatDiagnosticElapsed(now - connectedStationStartUtc[normalized]) + " ago";
        }

        private string FormatDiagnosticAge(Dictionary<string, DateTime> values, string station, DateTime now)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || values == null || !values.ContainsKey(normalized))
                return "-";
            return FormatDiagnosticElapsed(now - values[normalized]) + " ago";
        }

        private string FormatDiagnosticRemaining(Dictionary<string, DateTime> values, string station, DateTime now)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || values == null || !values.ContainsKey(normalized))
                return "-";
            TimeSpan value = values[normalized] - now;
            if (value.TotalMilliseconds <= 0)
                return "due";
            return FormatDiagnosticElapsed(value);
        }

        private string FormatDiagnosticCounter(Dictionary<string, int> values, string station, int maxValue)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || values == null || !values.ContainsKey(normalized))
                return "-";
            return values[normalized].ToString() + "/" + maxValue.ToString();
        }

        private string FormatDiagnosticConnectionRetry(string station, string frameType, DateTime now)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || !connectionRetryStates.ContainsKey(normalized))
                return "no";
            ConnectionRetryState state = connectionRetryStates[normalized];
            if (!string.Equals(state.FrameType, frameType, StringComparison.OrdinalIgnoreCase))
                return "no";
            return "yes " + state.AttemptCount.ToString() + "/" + state.MaxAttempts.ToString() + ", next " + FormatDiagnosticRemaining(state.NextRetryUtc, now);
        }

        private string FormatDiagnosticQueuedInformation(string station)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || !queuedInformationFrames.ContainsKey(normalized))
                return "0/" + InformationQueueMaxMessages.ToString();
            return queuedInformationFrames[normalized].Count.ToString() + "/" + InformationQueueMaxMessages.ToString();
        }

        private string FormatDiagnosticPendingInformation(string station, DateTime now)
        {
            string normalized = NormalizeCallsign(station);
            if (normalized.Length == 0 || !informationRetryStates.ContainsKey(normalized))
                return "no";
            InformationRetryState state = informationRetryStates[normalized];
            return "yes " + state.AttemptCount.ToString() + "/" + InformationRetryMaxAttempts.ToString() + ", next " + FormatDiagnosticRemaining(state.NextRetryUtc, now) + ", N(S)=" + FormatAx25Sequence(state.SendSequence) + ", N(R)=" + FormatAx25Sequence(state.ReceiveSequence) + ", bytes=" + state.Info.Length.ToString();
        }

        private string FormatDiagnosticRemaining(DateTime targetUtc, DateTime now)
        {
            TimeSpan value = targetUtc - now;
            if (value.TotalMilliseconds <= 0)
                return "due";
            return FormatDiagnosticElapsed(value);
        }

        private string FormatDiagnosticElapsed(TimeSpan value)
        {
            if (value.TotalMilliseconds < 0)
                value = TimeSpan.Zero;

            if (value.TotalHours >= 1)
                return value.ToString(@"hh\:mm\:ss");

            return value.ToString(@"mm\:ss");
        }

        private void InitializeDiagnosticLogging()
        {
            if (diagnosticLoggingInitialized)
                return;

            diagnosticLoggingInitialized = true;
            diagnosticShuttingDown = false;
            diagnosticSessionId = DateTime.UtcNow.ToString("yyyyMMdd_HHmmss") + "_P" + Process.GetCurrentProcess().Id.ToString();
            diagnosticLogDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeltaTec", "DiagnosticLogs");

            try
            {
                Directory.CreateDirectory(diagnosticLogDirectory);
                OpenDiagnosticLogWriter();
                PruneDiagnosticLogFiles();
            }
            catch
            {
                diagnosticLogWriter = null;
                diagnosticLogFilePath = string.Empty;
            }

            Application.ThreadException += DiagnosticApplicationThreadException;
            AppDomain.CurrentDomain.UnhandledException += DiagnosticCurrentDomainUnhandledException;
            TaskScheduler.UnobservedTaskException += DiagnosticTaskSchedulerUnobservedTaskException;

            diagnosticPollTimer = new System.Windows.Forms.Timer();
            diagnosticPollTimer.Interval = 200;
            diagnosticPollTimer.Tick += DiagnosticPollTimer_Tick;
            diagnosticPollTimer.Start();

            DiagnosticLog("SESSION", BuildDiagnosticSessionStartText());
            DiagnosticLog("SNAPSHOT", BuildDiagnosticStatusText());
            diagnosticLastStateSignature = BuildDiagnosticRuntimeStateSignature();
            diagnosticLastHeartbeatUtc = DateTime.UtcNow;
            WriteDiagnosticStatusSnapshot();
        }
    }
}
