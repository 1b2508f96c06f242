using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace PacketConsolePro;

public partial class RepeaterView
{
    private System.ComponentModel.IContainer? components = null;

    private GroupBox mainGroupBox = null!;
    private TableLayoutPanel mainLayout = null!;
    private TableLayoutPanel upperLayout = null!;
    private GroupBox controlGroupBox = null!;
    private TableLayoutPanel controlLayout = null!;
    private Label repeaterEnabledLabel = null!;
    private RepeaterSlideSwitch repeaterEnabledSwitch = null!;
    private Label modeLabel = null!;
    private ComboBox modeComboBox = null!;
    private Label inputLabel = null!;
    private ComboBox inputComboBox = null!;
    private Label outputLabel = null!;
    private ComboBox outputComboBox = null!;
    private Label callsignLabel = null!;
    private TextBox callsignTextBox = null!;
    private Label ssidLabel = null!;
    private TableLayoutPanel ssidPasscodeLayout = null!;
    private NumericUpDown ssidNumericUpDown = null!;
    private TextBox passcodeTextBox = null!;
    private Label aliasLabel = null!;
    private TextBox aliasTextBox = null!;
    private Panel statusPanel = null!;
    private Label statusValueLabel = null!;
    private TableLayoutPanel timingColumnLayout = null!;
    private GroupBox timingGroupBox = null!;
    private TableLayoutPanel timingLayout = null!;
    private Label txDelayLabel = null!;
    private NumericUpDown txDelayNumericUpDown = null!;
    private Label idleLabel = null!;
    private NumericUpDown idleNumericUpDown = null!;
    private Label holdoffLabel = null!;
    private NumericUpDown holdoffNumericUpDown = null!;
    private Label maxTxLabel = null!;
    private NumericUpDown maxTxNumericUpDown = null!;
    private GroupBox aprsIsGroupBox = null!;
    private TableLayoutPanel aprsIsLayout = null!;
    private CheckBox aprsIsUploadCheckBox = null!;
    private Label aprsIsServerLabel = null!;
    private TextBox aprsIsServerTextBox = null!;
    private Label aprsIsPortLabel = null!;
    private NumericUpDown aprsIsPortNumericUpDown = null!;
    private Label latitudeLabel = null!;
    private TextBox latitudeTextBox = null!;
    private Label longitudeLabel = null!;
    private TextBox longitudeTextBox = null!;
    private GroupBox rulesGroupBox = null!;
    private TableLayoutPanel rulesLayout = null!;
    private CheckBox aprsUiOnlyCheckBox = null!;
    private CheckBox duplicateProtectionCheckBox = null!;
    private CheckBox wideOneCheckBox = null!;
    private CheckBox wideTwoOneCheckBox = null!;
    private CheckBox wideTwoTwoCheckBox = null!;
    private Label duplicateCacheLabel = null!;
    private NumericUpDown duplicateCacheNumericUpDown = null!;
    private Label allowListLabel = null!;
    private TextBox allowListTextBox = null!;
    private Label blockListLabel = null!;
    private TextBox blockListTextBox = null!;
    private GroupBox statisticsGroupBox = null!;
    private Panel statisticsLayout = null!;
    private Label rxFramesNameLabel = null!;
    private Label rxFramesValueLabel = null!;
    private Label txFramesNameLabel = null!;
    private Label txFramesValueLabel = null!;
    private Label droppedNameLabel = null!;
    private Label droppedValueLabel = null!;
    private Label duplicatesNameLabel = null!;
    private Label duplicatesValueLabel = null!;
    private Label lastRxNameLabel = null!;
    private Label lastRxValueLabel = null!;
    private Label lastTxNameLabel = null!;
    private Label lastTxValueLabel = null!;
    private GroupBox logGroupBox = null!;
    private DataGridView logDataGridView = null!;
    private DataGridViewTextBoxColumn timeColumn = null!;
    private DataGridViewTextBoxColumn eventColumn = null!;
    private DataGridViewTextBoxColumn sourceColumn = null!;
    private DataGridViewTextBoxColumn pathColumn = null!;
    private DataGridViewTextBoxColumn decisionColumn = null!;
    private FlowLayoutPanel buttonPanel = null!;
    private Button applyButton = null!;
    private Button clearLogButton = null!;
    private Button resetStatsButton = null!;

    private void InitializeComponent()
    {
        this.components = new System.ComponentModel.Container();
        this.mainGroupBox = new GroupBox();
        this.mainLayout = new TableLayoutPanel();
        this.upperLayout = new TableLayoutPanel();
        this.controlGroupBox = new GroupBox();
        this.controlLayout = new TableLayoutPanel();
        this.repeaterEnabledLabel = CreateRepeaterLabel("repeaterEnabledLabel", "Repeater enabled");
        this.repeaterEnabledSwitch = new RepeaterSlideSwitch();
        this.modeLabel = CreateRepeaterLabel("modeLabel", "Mode:");
        this.modeComboBox = new ComboBox();
        this.inputLabel = CreateRepeaterLabel("inputLabel", "Input:");
        this.inputComboBox = new ComboBox();
        this.outputLabel = CreateRepeaterLabel("outputLabel", "Output:");
        this.outputComboBox = new ComboBox();
        this.callsignLabel = CreateRepeaterLabel("callsignLabel", "Callsign:");
        this.callsignTextBox = new TextBox();
        this.ssidLabel = CreateRepeaterLabel("ssidLabel", "SSID:");
        this.ssidPasscodeLayout = new TableLayoutPanel();
        this.ssidNumericUpDown = new NumericUpDown();
        this.passcodeTextBox = new TextBox();
        this.aliasLabel = CreateRepeaterLabel("aliasLabel", "Alias:");
        this.aliasTextBox = new TextBox();
        this.statusPanel = new Panel();
        this.statusValueLabel = new Label();
        this.timingColumnLayout = new TableLayoutPanel();
        this.timingGroupBox = new GroupBox();
        this.timingLayout = new TableLayoutPanel();
        this.txDelayLabel = CreateRepeaterLabel("txDelayLabel", "TX delay (ms):");
        this.txDelayNumericUpDown = new NumericUpDown();
        this.idleLabel = CreateRepeaterLabel("idleLabel", "Idle time (ms):");
        this.idleNumericUpDown = new NumericUpDown();
        this.holdoffLabel = CreateRepeaterLabel("holdoffLabel", "Holdoff (ms):");
        this.holdoffNumericUpDown = new NumericUpDown();
        this.maxTxLabel = CreateRepeaterLabel("maxTxLabel", "Max TX (ms):");
        this.maxTxNumericUpDown = new NumericUpDown();
        this.aprsIsGroupBox = new GroupBox();
        this.aprsIsLayout = new TableLayoutPanel();
        this.aprsIsUploadCheckBox = new CheckBox();
        this.aprsIsServerLabel = CreateRepeaterLabel("aprsIsServerLabel", "Server:");
        this.aprsIsServerTextBox = new TextBox();
        this.aprsIsPortLabel = CreateRepeaterLabel("aprsIsPortLabel", "Port:");
        this.aprsIsPortNumericUpDown = new NumericUpDown();
        this.latitudeLabel = CreateRepeaterLabel("latitudeLabel", "Lat:");
        this.latitudeTextBox = new TextBox();
        this.longitudeLabel = CreateRepeaterLabel("longitudeLabel", "Long:");
        this.longitudeTextBox = new TextBox();
        this.rulesGroupBox = new GroupBox();
        this.rulesLayout = new TableLayoutPanel();
        this.aprsUiOnlyCheckBox = new CheckBox();
        this.duplicateProtectionCheckBox = new CheckBox();
        this.wideOneCheckBox = new CheckBox();
        this.wideTwoOneCheckBox = new CheckBox();
        this.wideTwoTwoCheckBox = new CheckBox();
        this.duplicateCacheLabel = CreateRepeaterLabel("duplicateCacheLabel", "Duplicate cache (s):");
        this.duplicateCacheNumericUpDown = new NumericUpDown();
        this.allowListLabel = new Label();
        this.allowListTextBox = new TextBox();
        this.blockListLabel = new Label();
        this.blockListTextBox = new TextBox();
        this.statisticsGroupBox = new GroupBox();
        this.statisticsLayout = new Panel();
        this.rxFramesNameLabel = CreateRepeaterLabel("rxFramesNameLabel", "RX frames");
        this.rxFramesValueLabel = CreateStatisticsValueLabel("rxFramesValueLabel", "0");
        this.txFramesNameLabel = CreateRepeaterLabel("txFramesNameLabel", "TX repeat");
        this.txFramesValueLabel = CreateStatisticsValueLabel("txFramesValueLabel", "0");
        this.droppedNameLabel = CreateRepeaterLabel("droppedNameLabel", "Dropped");
        this.droppedValueLabel = CreateStatisticsValueLabel("droppedValueLabel", "0");
        this.duplicatesNameLabel = CreateRepeaterLabel("duplicatesNameLabel", "Duplicates");
        this.duplicatesValueLabel = CreateStatisticsValueLabel("duplicatesValueLabel", "0");
        this.lastRxNameLabel = CreateRepeaterLabel("lastRxNameLabel", "Last RX");
        this.lastRxValueLabel = CreateStatisticsValueLabel("lastRxValueLabel", "-");
        this.lastTxNameLabel = CreateRepeaterLabel("lastTxNameLabel", "Last TX");
        this.lastTxValueLabel = CreateStatisticsValueLabel("lastTxValueLabel", "-");
        this.logGroupBox = new GroupBox();
        this.logDataGridView = new DataGridView();
        this.timeColumn = new DataGridViewTextBoxColumn();
        this.eventColumn = new DataGridViewTextBoxColumn();
        this.sourceColumn = new DataGridViewTextBoxColumn();
        this.pathColumn = new DataGridViewTextBoxColumn();
        this.decisionColumn = new DataGridViewTextBoxColumn();
        this.buttonPanel = new FlowLayoutPanel();
        this.applyButton = CreateRepeaterButton("applyButton", "Apply");
        this.clearLogButton = CreateRepeaterButton("clearLogButton", "Clear Log");
        this.resetStatsButton = CreateRepeaterButton("resetStatsButton", "Reset Stats");

        this.mainGroupBox.SuspendLayout();
        this.mainLayout.SuspendLayout();
        this.upperLayout.SuspendLayout();
        this.controlGroupBox.SuspendLayout();
        this.controlLayout.SuspendLayout();
        this.ssidPasscodeLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.ssidNumericUpDown).BeginInit();
        this.statusPanel.SuspendLayout();
        this.timingColumnLayout.SuspendLayout();
        this.timingGroupBox.SuspendLayout();
        this.timingLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.txDelayNumericUpDown).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.idleNumericUpDown).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.holdoffNumericUpDown).BeginInit();
        ((System.ComponentModel.ISupportInitialize)this.maxTxNumericUpDown).BeginInit();
        this.aprsIsGroupBox.SuspendLayout();
        this.aprsIsLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.aprsIsPortNumericUpDown).BeginInit();
        this.rulesGroupBox.SuspendLayout();
        this.rulesLayout.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.duplicateCacheNumericUpDown).BeginInit();
        this.statisticsGroupBox.SuspendLayout();
        this.statisticsLayout.SuspendLayout();
        this.logGroupBox.SuspendLayout();
        ((System.ComponentModel.ISupportInitialize)this.logDataGridView).BeginInit();
        this.buttonPanel.SuspendLayout();
        this.SuspendLayout();

        this.mainGroupBox.Controls.Add(this.mainLayout);
        this.mainGroupBox.Dock = DockStyle.Fill;
        this.mainGroupBox.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        this.mainGroupBox.ForeColor = Color.FromArgb(20, 45, 90);
        this.mainGroupBox.Location = new Point(0, 0);
        this.mainGroupBox.Name = "mainGroupBox";
        this.mainGroupBox.Padding = new Padding(6, 2, 6, 6);
        this.mainGroupBox.Size = new Size(980, 720);
        this.mainGroupBox.TabIndex = 0;
        this.mainGroupBox.TabStop = false;
        this.mainGroupBox.Text = "WeltaTec Repeater";

        this.mainLayout.ColumnCount = 1;
        this.mainLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.mainLayout.Controls.Add(this.upperLayout, 0, 0);
        this.mainLayout.Controls.Add(this.logGroupBox, 0, 1);
        this.mainLayout.Controls.Add(this.buttonPanel, 0, 2);
        this.mainLayout.Dock = DockStyle.Fill;
        this.mainLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.mainLayout.ForeColor = SystemColors.ControlText;
        this.mainLayout.Location = new Point(6, 18);
        this.mainLayout.Name = "mainLayout";
        this.mainLayout.Padding = new Padding(6);
        this.mainLayout.RowCount = 3;
        this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 378F));
        this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.mainLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
        this.mainLayout.Size = new Size(968, 696);
        this.mainLayout.TabIndex = 0;

        this.upperLayout.ColumnCount = 4;
        this.upperLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 32F));
        this.upperLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 23F));
        this.upperLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 26F));
        this.upperLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 19F));
        this.upperLayout.Controls.Add(this.controlGroupBox, 0, 0);
        this.upperLayout.Controls.Add(this.timingColumnLayout, 1, 0);
        this.upperLayout.Controls.Add(this.rulesGroupBox, 2, 0);
        this.upperLayout.Controls.Add(this.statisticsGroupBox, 3, 0);
        this.upperLayout.Dock = DockStyle.Fill;
        this.upperLayout.Location = new Point(9, 9);
        this.upperLayout.Name = "upperLayout";
        this.upperLayout.RowCount = 1;
        this.upperLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.upperLayout.Size = new Size(962, 372);
        this.upperLayout.TabIndex = 0;

        ConfigureRepeaterGroupBox(this.controlGroupBox, "controlGroupBox", "Repeater control");
        this.controlGroupBox.Controls.Add(this.controlLayout);
        this.controlGroupBox.Location = new Point(3, 3);
        this.controlGroupBox.Size = new Size(301, 366);
        this.controlGroupBox.TabIndex = 0;

        this.controlLayout.ColumnCount = 2;
        this.controlLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 82F));
        this.controlLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.controlLayout.Controls.Add(this.repeaterEnabledLabel, 0, 0);
        this.controlLayout.Controls.Add(this.repeaterEnabledSwitch, 1, 0);
        this.controlLayout.Controls.Add(this.modeLabel, 0, 1);
        this.controlLayout.Controls.Add(this.modeComboBox, 1, 1);
        this.controlLayout.Controls.Add(this.inputLabel, 0, 2);
        this.controlLayout.Controls.Add(this.inputComboBox, 1, 2);
        this.controlLayout.Controls.Add(this.outputLabel, 0, 3);
        this.controlLayout.Controls.Add(this.outputComboBox, 1, 3);
        this.controlLayout.Controls.Add(this.callsignLabel, 0, 4);
        this.controlLayout.Controls.Add(this.callsignTextBox, 1, 4);
        this.controlLayout.Controls.Add(this.ssidLabel, 0, 5);
        this.controlLayout.Controls.Add(this.ssidPasscodeLayout, 1, 5);
        this.controlLayout.Controls.Add(this.aliasLabel, 0, 6);
        this.controlLayout.Controls.Add(this.aliasTextBox, 1, 6);
        this.controlLayout.Controls.Add(this.statusPanel, 0, 7);
        this.controlLayout.Dock = DockStyle.Fill;
        this.controlLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.controlLayout.ForeColor = SystemColors.ControlText;
        this.controlLayout.Location = new Point(3, 19);
        this.controlLayout.Name = "controlLayout";
        this.controlLayout.Padding = new Padding(5);
        this.controlLayout.RowCount = 8;
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.controlLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.controlLayout.Size = new Size(295, 344);
        this.controlLayout.TabIndex = 0;

        this.repeaterEnabledLabel.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        this.repeaterEnabledLabel.Location = new Point(8, 8);
        this.repeaterEnabledLabel.Margin = new Padding(3, 0, 3, 0);
        this.repeaterEnabledLabel.Size = new Size(76, 38);
        this.repeaterEnabledLabel.TabIndex = 0;

        this.repeaterEnabledSwitch.Anchor = AnchorStyles.Left | AnchorStyles.Right;
        this.repeaterEnabledSwitch.Location = new Point(93, 11);
        this.repeaterEnabledSwitch.Margin = new Padding(3);
        this.repeaterEnabledSwitch.Name = "repeaterEnabledSwitch";
        this.repeaterEnabledSwitch.Size = new Size(194, 26);
        this.repeaterEnabledSwitch.TabIndex = 1;

        ConfigureComboBox(this.modeComboBox, "modeComboBox", new object[] { "APRS/UI only", "AX.25 UI frames", "All valid frames" });
        this.modeComboBox.TabIndex = 2;

        ConfigureComboBox(this.inputComboBox, "inputComboBox", new object[] { "Current RX", "Soundcard RX", "KISS RX", "Serial RX", "BayCom RX" });
        this.inputComboBox.TabIndex = 4;

        ConfigureComboBox(this.outputComboBox, "outputComboBox", new object[] { "Current TX", "Soundcard TX", "KISS TX", "Serial TX", "BayCom TX" });
        this.outputComboBox.TabIndex = 6;

        this.callsignTextBox.CharacterCasing = CharacterCasing.Upper;
        this.callsignTextBox.Location = new Point(93, 169);
        this.callsignTextBox.Margin = new Padding(3, 7, 3, 3);
        this.callsignTextBox.MaxLength = 10;
        this.callsignTextBox.Name = "callsignTextBox";
        this.callsignTextBox.Size = new Size(194, 23);
        this.callsignTextBox.TabIndex = 8;
        this.callsignTextBox.Text = "NOCALL";

        this.ssidPasscodeLayout.ColumnCount = 2;
        this.ssidPasscodeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 48F));
        this.ssidPasscodeLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.ssidPasscodeLayout.Controls.Add(this.ssidNumericUpDown, 0, 0);
        this.ssidPasscodeLayout.Dock = DockStyle.Fill;
        this.ssidPasscodeLayout.Location = new Point(93, 205);
        this.ssidPasscodeLayout.Margin = new Padding(3, 5, 3, 3);
        this.ssidPasscodeLayout.Name = "ssidPasscodeLayout";
        this.ssidPasscodeLayout.RowCount = 1;
        this.ssidPasscodeLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.ssidPasscodeLayout.Size = new Size(194, 30);
        this.ssidPasscodeLayout.TabIndex = 10;

        this.ssidNumericUpDown.Location = new Point(0, 2);
        this.ssidNumericUpDown.Margin = new Padding(0, 2, 3, 3);
        this.ssidNumericUpDown.Maximum = new decimal(new int[] { 15, 0, 0, 0 });
        this.ssidNumericUpDown.Name = "ssidNumericUpDown";
        this.ssidNumericUpDown.Size = new Size(45, 23);
        this.ssidNumericUpDown.TabIndex = 0;
        this.ssidNumericUpDown.Value = new decimal(new int[] { 3, 0, 0, 0 });

        this.passcodeTextBox.Anchor = AnchorStyles.Right;
        this.passcodeTextBox.Location = new Point(136, 9);
        this.passcodeTextBox.Margin = new Padding(3, 4, 3, 3);
        this.passcodeTextBox.MaxLength = 8;
        this.passcodeTextBox.Name = "passcodeTextBox";
#if NET
        this.passcodeTextBox.PlaceholderText = "Passcode";
#endif
        this.passcodeTextBox.Size = new Size(64, 23);
        this.passcodeTextBox.TabIndex = 1;
        this.passcodeTextBox.TextAlign = HorizontalAlignment.Center;

        this.aliasTextBox.CharacterCasing = CharacterCasing.Upper;
        this.aliasTextBox.Location = new Point(93, 245);
        this.aliasTextBox.Margin = new Padding(3, 7, 3, 3);
        this.aliasTextBox.MaxLength = 24;
        this.aliasTextBox.Name = "aliasTextBox";
        this.aliasTextBox.Size = new Size(194, 23);
        this.aliasTextBox.TabIndex = 12;
        this.aliasTextBox.Text = "WIDE1-1";

        this.statusPanel.BackColor = Color.FromArgb(205, 205, 205);
        this.controlLayout.SetColumnSpan(this.statusPanel, 2);
        this.statusPanel.Controls.Add(this.statusValueLabel);
        this.statusPanel.Dock = DockStyle.Bottom;
        this.statusPanel.Location = new Point(11, 313);
        this.statusPanel.Margin = new Padding(3, 0, 3, 6);
        this.statusPanel.Name = "statusPanel";
        this.statusPanel.Padding = new Padding(1);
        this.statusPanel.Size = new Size(273, 25);
        this.statusPanel.TabIndex = 13;

        this.statusValueLabel.BackColor = Color.FromArgb(235, 235, 235);
        this.statusValueLabel.BorderStyle = BorderStyle.None;
        this.statusValueLabel.Dock = DockStyle.Fill;
        this.statusValueLabel.Font = new Font("Segoe UI", 8.5F, FontStyle.Bold, GraphicsUnit.Point);
        this.statusValueLabel.Location = new Point(1, 1);
        this.statusValueLabel.Name = "statusValueLabel";
        this.statusValueLabel.Size = new Size(271, 23);
        this.statusValueLabel.TabIndex = 0;
        this.statusValueLabel.Text = "Disabled";
        this.statusValueLabel.TextAlign = ContentAlignment.MiddleCenter;

        this.timingColumnLayout.ColumnCount = 1;
        this.timingColumnLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.timingColumnLayout.Controls.Add(this.timingGroupBox, 0, 0);
        this.timingColumnLayout.Controls.Add(this.aprsIsGroupBox, 0, 1);
        this.timingColumnLayout.Dock = DockStyle.Fill;
        this.timingColumnLayout.Location = new Point(310, 3);
        this.timingColumnLayout.Margin = new Padding(3);
        this.timingColumnLayout.Name = "timingColumnLayout";
        this.timingColumnLayout.RowCount = 2;
        this.timingColumnLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 170F));
        this.timingColumnLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.timingColumnLayout.Size = new Size(215, 366);
        this.timingColumnLayout.TabIndex = 1;

        ConfigureRepeaterGroupBox(this.timingGroupBox, "timingGroupBox", "Repeater TX timing");
        this.timingGroupBox.Controls.Add(this.timingLayout);
        this.timingGroupBox.Margin = new Padding(0, 0, 0, 3);
        this.timingGroupBox.Size = new Size(215, 167);
        this.timingGroupBox.TabIndex = 0;

        this.timingLayout.ColumnCount = 2;
        this.timingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.timingLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 84F));
        this.timingLayout.Controls.Add(this.txDelayLabel, 0, 0);
        this.timingLayout.Controls.Add(this.txDelayNumericUpDown, 1, 0);
        this.timingLayout.Controls.Add(this.idleLabel, 0, 1);
        this.timingLayout.Controls.Add(this.idleNumericUpDown, 1, 1);
        this.timingLayout.Controls.Add(this.holdoffLabel, 0, 2);
        this.timingLayout.Controls.Add(this.holdoffNumericUpDown, 1, 2);
        this.timingLayout.Controls.Add(this.maxTxLabel, 0, 3);
        this.timingLayout.Controls.Add(this.maxTxNumericUpDown, 1, 3);
        this.timingLayout.Dock = DockStyle.Fill;
        this.timingLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.timingLayout.ForeColor = SystemColors.ControlText;
        this.timingLayout.Location = new Point(3, 19);
        this.timingLayout.Name = "timingLayout";
        this.timingLayout.Padding = new Padding(5);
        this.timingLayout.RowCount = 5;
        this.timingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        this.timingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        this.timingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        this.timingLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 34F));
        this.timingLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.timingLayout.Size = new Size(209, 145);
        this.timingLayout.TabIndex = 0;

        ConfigureNumericUpDown(this.txDelayNumericUpDown, "txDelayNumericUpDown", 5000, 50, 500);
        this.txDelayNumericUpDown.TabIndex = 1;

        ConfigureNumericUpDown(this.idleNumericUpDown, "idleNumericUpDown", 10000, 100, 1500);
        this.idleNumericUpDown.TabIndex = 3;

        ConfigureNumericUpDown(this.holdoffNumericUpDown, "holdoffNumericUpDown", 5000, 50, 300);
        this.holdoffNumericUpDown.TabIndex = 5;

        ConfigureNumericUpDown(this.maxTxNumericUpDown, "maxTxNumericUpDown", 60000, 500, 10000);
        this.maxTxNumericUpDown.TabIndex = 7;

        ConfigureRepeaterGroupBox(this.aprsIsGroupBox, "aprsIsGroupBox", "APRS-IS upload");
        this.aprsIsGroupBox.Controls.Add(this.aprsIsLayout);
        this.aprsIsGroupBox.Margin = new Padding(0, 3, 0, 0);
        this.aprsIsGroupBox.TabIndex = 1;

        this.aprsIsLayout.ColumnCount = 3;
        this.aprsIsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 94F));
        this.aprsIsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.aprsIsLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 70F));
        this.aprsIsLayout.Controls.Add(this.aprsIsUploadCheckBox, 0, 0);
        this.aprsIsLayout.Controls.Add(this.passcodeTextBox, 2, 0);
        this.aprsIsLayout.Controls.Add(this.aprsIsServerLabel, 0, 1);
        this.aprsIsLayout.Controls.Add(this.aprsIsServerTextBox, 1, 1);
        this.aprsIsLayout.SetColumnSpan(this.aprsIsServerTextBox, 2);
        this.aprsIsLayout.Controls.Add(this.aprsIsPortLabel, 0, 2);
        this.aprsIsLayout.Controls.Add(this.aprsIsPortNumericUpDown, 1, 2);
        this.aprsIsLayout.SetColumnSpan(this.aprsIsPortNumericUpDown, 2);
        this.aprsIsLayout.Controls.Add(this.latitudeLabel, 0, 3);
        this.aprsIsLayout.Controls.Add(this.latitudeTextBox, 1, 3);
        this.aprsIsLayout.SetColumnSpan(this.latitudeTextBox, 2);
        this.aprsIsLayout.Controls.Add(this.longitudeLabel, 0, 4);
        this.aprsIsLayout.Controls.Add(this.longitudeTextBox, 1, 4);
        this.aprsIsLayout.SetColumnSpan(this.longitudeTextBox, 2);
        this.aprsIsLayout.Dock = DockStyle.Fill;
        this.aprsIsLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.aprsIsLayout.ForeColor = SystemColors.ControlText;
        this.aprsIsLayout.Location = new Point(3, 19);
        this.aprsIsLayout.Name = "aprsIsLayout";
        this.aprsIsLayout.Padding = new Padding(5);
        this.aprsIsLayout.RowCount = 6;
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 30F));
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        this.aprsIsLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.aprsIsLayout.Size = new Size(209, 171);
        this.aprsIsLayout.TabIndex = 0;

        this.aprsIsUploadCheckBox.AutoSize = true;
        this.aprsIsUploadCheckBox.Location = new Point(11, 10);
        this.aprsIsUploadCheckBox.Name = "aprsIsUploadCheckBox";
        this.aprsIsUploadCheckBox.Size = new Size(87, 19);
        this.aprsIsUploadCheckBox.TabIndex = 0;
        this.aprsIsUploadCheckBox.Text = "Upload to IS";
        this.aprsIsUploadCheckBox.UseVisualStyleBackColor = true;

        ConfigureTextBox(this.aprsIsServerTextBox, "aprsIsServerTextBox", "rotate.aprs2.net", 0, false);
        this.aprsIsServerTextBox.TabIndex = 3;

        ConfigureNumericUpDown(this.aprsIsPortNumericUpDown, "aprsIsPortNumericUpDown", 65535, 1, DefaultAprsIsPort);
        this.aprsIsPortNumericUpDown.Minimum = new decimal(new int[] { 1, 0, 0, 0 });
        this.aprsIsPortNumericUpDown.Size = new Size(78, 23);
        this.aprsIsPortNumericUpDown.TabIndex = 5;

        ConfigureTextBox(this.latitudeTextBox, "latitudeTextBox", string.Empty, 16, false);
        this.latitudeTextBox.TabIndex = 7;

        ConfigureTextBox(this.longitudeTextBox, "longitudeTextBox", string.Empty, 16, false);
        this.longitudeTextBox.TabIndex = 9;

        ConfigureRepeaterGroupBox(this.rulesGroupBox, "rulesGroupBox", "Rules and filters");
        this.rulesGroupBox.Controls.Add(this.rulesLayout);
        this.rulesGroupBox.Location = new Point(531, 3);
        this.rulesGroupBox.Size = new Size(244, 366);
        this.rulesGroupBox.TabIndex = 2;

        this.rulesLayout.ColumnCount = 2;
        this.rulesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        this.rulesLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 72F));
        this.rulesLayout.Controls.Add(this.aprsUiOnlyCheckBox, 0, 0);
        this.rulesLayout.Controls.Add(this.duplicateProtectionCheckBox, 0, 1);
        this.rulesLayout.Controls.Add(this.wideOneCheckBox, 0, 2);
        this.rulesLayout.Controls.Add(this.wideTwoOneCheckBox, 0, 3);
        this.rulesLayout.Controls.Add(this.wideTwoTwoCheckBox, 0, 4);
        this.rulesLayout.Controls.Add(this.duplicateCacheLabel, 0, 5);
        this.rulesLayout.Controls.Add(this.duplicateCacheNumericUpDown, 1, 5);
        this.rulesLayout.Controls.Add(this.allowListLabel, 0, 6);
        this.rulesLayout.Controls.Add(this.allowListTextBox, 0, 7);
        this.rulesLayout.Controls.Add(this.blockListLabel, 0, 8);
        this.rulesLayout.Controls.Add(this.blockListTextBox, 0, 9);
        this.rulesLayout.Dock = DockStyle.Fill;
        this.rulesLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.rulesLayout.ForeColor = SystemColors.ControlText;
        this.rulesLayout.Location = new Point(3, 19);
        this.rulesLayout.Name = "rulesLayout";
        this.rulesLayout.Padding = new Padding(5);
        this.rulesLayout.RowCount = 11;
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 28F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 22F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
        this.rulesLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
        this.rulesLayout.Size = new Size(238, 344);
        this.rulesLayout.TabIndex = 0;

        ConfigureCheckBox(this.aprsUiOnlyCheckBox, "aprsUiOnlyCheckBox", "APRS / UI frames only", true, 0);
        this.rulesLayout.SetColumnSpan(this.aprsUiOnlyCheckBox, 2);

        ConfigureCheckBox(this.duplicateProtectionCheckBox, "duplicateProtectionCheckBox", "Duplicate protection", true, 1);
        this.rulesLayout.SetColumnSpan(this.duplicateProtectionCheckBox, 2);

        ConfigureCheckBox(this.wideOneCheckBox, "wideOneCheckBox", "Allow WIDE1-1", true, 2);
        this.rulesLayout.SetColumnSpan(this.wideOneCheckBox, 2);

        ConfigureCheckBox(this.wideTwoOneCheckBox, "wideTwoOneCheckBox", "Allow WIDE2-1", false, 3);
        this.rulesLayout.SetColumnSpan(this.wideTwoOneCheckBox, 2);

        ConfigureCheckBox(this.wideTwoTwoCheckBox, "wideTwoTwoCheckBox", "Allow WIDE2-2", false, 4);
        this.rulesLayout.SetColumnSpan(this.wideTwoTwoCheckBox, 2);

        ConfigureNumericUpDown(this.duplicateCacheNumericUpDown, "duplicateCacheNumericUpDown", 600, 1, 60);
        this.duplicateCacheNumericUpDown.Minimum = new decimal(new int[] { 5, 0, 0, 0 });
        this.duplicateCacheNumericUpDown.Size = new Size(61, 23);
        this.duplicateCacheNumericUpDown.TabIndex = 6;

        ConfigureSmallCaption(this.allowListLabel, "allowListLabel", "Allow callsigns");
        this.rulesLayout.SetColumnSpan(this.allowListLabel, 2);

        ConfigureMultiLineTextBox(this.allowListTextBox, "allowListTextBox");
        this.rulesLayout.SetColumnSpan(this.allowListTextBox, 2);

        ConfigureSmallCaption(this.blockListLabel, "blockListLabel", "Block callsigns");
        this.rulesLayout.SetColumnSpan(this.blockListLabel, 2);

        ConfigureMultiLineTextBox(this.blockListTextBox, "blockListTextBox");
        this.rulesLayout.SetColumnSpan(this.blockListTextBox, 2);

        ConfigureRepeaterGroupBox(this.statisticsGroupBox, "statisticsGroupBox", "Status / statistics");
        this.statisticsGroupBox.Controls.Add(this.statisticsLayout);
        this.statisticsGroupBox.Location = new Point(781, 3);
        this.statisticsGroupBox.Size = new Size(178, 366);
        this.statisticsGroupBox.TabIndex = 3;

        this.statisticsLayout.BackColor = SystemColors.Control;
        this.statisticsLayout.Controls.Add(this.rxFramesNameLabel);
        this.statisticsLayout.Controls.Add(this.rxFramesValueLabel);
        this.statisticsLayout.Controls.Add(this.txFramesNameLabel);
        this.statisticsLayout.Controls.Add(this.txFramesValueLabel);
        this.statisticsLayout.Controls.Add(this.droppedNameLabel);
        this.statisticsLayout.Controls.Add(this.droppedValueLabel);
        this.statisticsLayout.Controls.Add(this.duplicatesNameLabel);
        this.statisticsLayout.Controls.Add(this.duplicatesValueLabel);
        this.statisticsLayout.Controls.Add(this.lastRxNameLabel);
        this.statisticsLayout.Controls.Add(this.lastRxValueLabel);
        this.statisticsLayout.Controls.Add(this.lastTxNameLabel);
        this.statisticsLayout.Controls.Add(this.lastTxValueLabel);
        this.statisticsLayout.Dock = DockStyle.Fill;
        this.statisticsLayout.Font = new Font("Segoe UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
        this.statisticsLayout.ForeColor = SystemColors.ControlText;
        this.statisticsLayout.Location = new Point(3, 19);
        this.statisticsLayout.Name = "statisticsLayout";
        this.statisticsLayout.Padding = new Padding(5);
        this.statisticsLayout.Size = new Size(172, 344);
        this.statisticsLayout.TabIndex = 0;

        ConfigureStatisticsRow(this.rxFramesNameLabel, this.rxFramesValueLabel, 0);
        ConfigureStatisticsRow(this.txFramesNameLabel, this.txFramesValueLabel, 1);
        ConfigureStatisticsRow(this.droppedNameLabel, this.droppedValueLabel, 2);
        ConfigureStatisticsRow(this.duplicatesNameLabel, this.duplicatesValueLabel, 3);
        ConfigureStatisticsRow(this.lastRxNameLabel, this.lastRxValueLabel, 4);
        ConfigureStatisticsRow(this.lastTxNameLabel, this.lastTxValueLabel, 5);

        ConfigureRepeaterGroupBox(this.logGroupBox, "logGroupBox", "Repeater log");
        this.logGroupBox.Controls.Add(this.logDataGridView);
        this.logGroupBox.Location = new Point(9, 387);
        this.logGroupBox.Size = new Size(962, 274);
        this.logGroupBox.TabIndex = 1;

        this.logDataGridView.AllowUserToAddRows = false;
        this.logDataGridView.AllowUserToDeleteRows = false;
        this.logDataGridView.AllowUserToResizeRows = false;
        this.logDataGridView.BackgroundColor = Color.White;
        this.logDataGridView.BorderStyle = BorderStyle.Fixed3D;
        this.logDataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
        this.logDataGridView.Columns.AddRange(new DataGridViewColumn[] { this.timeColumn, this.eventColumn, this.sourceColumn, this.pathColumn, this.decisionColumn });
        this.logDataGridView.Dock = DockStyle.Fill;
        this.logDataGridView.Font = new Font("Segoe UI", 8.5F, FontStyle.Regular, GraphicsUnit.Point);
        this.logDataGridView.ForeColor = SystemColors.ControlText;
        this.logDataGridView.Location = new Point(3, 19);
        this.logDataGridView.MultiSelect = false;
        this.logDataGridView.Name = "logDataGridView";
        this.logDataGridView.ReadOnly = true;
        this.logDataGridView.RowHeadersVisible = false;
        this.logDataGridView.RowTemplate.Height = 22;
        this.logDataGridView.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        this.logDataGridView.Size = new Size(956, 246);
        this.logDataGridView.TabIndex = 0;

        ConfigureGridColumn(this.timeColumn, "timeColumn", "Time", 72);
        ConfigureGridColumn(this.eventColumn, "eventColumn", "Event", 86);
        ConfigureGridColumn(this.sourceColumn, "sourceColumn", "Source", 130);
        ConfigureGridColumn(this.pathColumn, "pathColumn", "Path", 240);
        this.decisionColumn.HeaderText = "Decision";
        this.decisionColumn.MinimumWidth = 120;
        this.decisionColumn.Name = "decisionColumn";
        this.decisionColumn.ReadOnly = true;
        this.decisionColumn.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;

        this.buttonPanel.Dock = DockStyle.Fill;
        this.buttonPanel.FlowDirection = FlowDirection.RightToLeft;
        this.buttonPanel.Location = new Point(9, 667);
        this.buttonPanel.Name = "buttonPanel";
        this.buttonPanel.Padding = new Padding(0, 6, 0, 0);
        this.buttonPanel.Size = new Size(962, 32);
        this.buttonPanel.TabIndex = 2;
        this.buttonPanel.Controls.Add(this.applyButton);
        this.buttonPanel.Controls.Add(this.resetStatsButton);
        this.buttonPanel.Controls.Add(this.clearLogButton);

        this.AutoScaleDimensions = new SizeF(7F, 15F);
        this.AutoScaleMode = AutoScaleMode.Font;
        this.BackColor = Color.FromArgb(245, 245, 245);
        this.Controls.Add(this.mainGroupBox);
        this.Name = "RepeaterView";
        this.Size = new Size(980, 720);

        this.buttonPanel.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.logDataGridView).EndInit();
        this.logGroupBox.ResumeLayout(false);
        this.statisticsLayout.ResumeLayout(false);
        this.statisticsGroupBox.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.duplicateCacheNumericUpDown).EndInit();
        this.rulesLayout.ResumeLayout(false);
        this.rulesLayout.PerformLayout();
        this.rulesGroupBox.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.aprsIsPortNumericUpDown).EndInit();
        this.aprsIsLayout.ResumeLayout(false);
        this.aprsIsLayout.PerformLayout();
        this.aprsIsGroupBox.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.maxTxNumericUpDown).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.holdoffNumericUpDown).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.idleNumericUpDown).EndInit();
        ((System.ComponentModel.ISupportInitialize)this.txDelayNumericUpDown).EndInit();
        this.timingLayout.ResumeLayout(false);
        this.timingGroupBox.ResumeLayout(false);
        this.timingColumnLayout.ResumeLayout(false);
        this.statusPanel.ResumeLayout(false);
        ((System.ComponentModel.ISupportInitialize)this.ssidNumericUpDown).EndInit();
        this.ssidPasscodeLayout.ResumeLayout(false);
        this.ssidPasscodeLayout.PerformLayout();
        this.controlLayout.ResumeLayout(false);
        this.controlLayout.PerformLayout();
        this.controlGroupBox.ResumeLayout(false);
        this.upperLayout.ResumeLayout(false);
        this.mainLayout.ResumeLayout(false);
        this.mainGroupBox.ResumeLayout(false);
        this.ResumeLayout(false);
    }

    private static Label CreateRepeaterLabel(string name, string text)
    {
        Label label = new Label();
        label.Dock = DockStyle.Fill;
        label.Name = name;
        label.Text = text;
        label.TextAlign = ContentAlignment.MiddleLeft;
        return label;
    }

    /// <summary>
    /// Counters are right-aligned; the "-" time values are centred.
    /// </summary>
    private static Label CreateStatisticsValueLabel(string name, string text)
    {
        Label label = new Label();
        label.BackColor = Color.White;
        label.BorderStyle = BorderStyle.FixedSingle;
        label.Margin = new Padding(3, 5, 3, 5);
        label.Name = name;
        label.Text = text;
        label.TextAlign = text == "-" ? ContentAlignment.MiddleCenter : ContentAlignment.MiddleRight;
        return label;
    }

    private static Button CreateRepeaterButton(string name, string text)
    {
        Button button = new Button();
        button.Name = name;
        button.Size = new Size(90, 27);
        button.Text = text;
        button.UseVisualStyleBackColor = true;
        return button;
    }

    private static void ConfigureRepeaterGroupBox(GroupBox box, string name, string text)
    {
        box.Dock = DockStyle.Fill;
        box.Font = new Font("Segoe UI", 9F, FontStyle.Bold, GraphicsUnit.Point);
        box.ForeColor = Color.FromArgb(20, 45, 90);
        box.Name = name;
        box.TabStop = false;
        box.Text = text;
    }

    private static void ConfigureComboBox(ComboBox box, string name, object[] items)
    {
        box.Dock = DockStyle.Fill;
        box.DrawMode = DrawMode.OwnerDrawFixed;
        box.DrawItem += RepeaterComboBox_DrawItem;
        box.DropDownStyle = ComboBoxStyle.DropDownList;
        box.FormattingEnabled = true;
        box.Items.AddRange(items);
        box.Margin = new Padding(3, 7, 3, 3);
        box.Name = name;
        box.SelectedIndex = 0;
    }

    private static void ConfigureNumericUpDown(NumericUpDown box, string name, int maximum, int increment, int value)
    {
        box.Increment = increment;
        box.Margin = new Padding(3, 7, 3, 3);
        box.Maximum = maximum;
        box.Name = name;
        box.Size = new Size(78, 23);
        box.Value = value;
    }

    /// <summary>
    /// A maxLength of 0 keeps the TextBox default limit.
    /// </summary>
    private static void ConfigureTextBox(TextBox box, string name, string text, int maxLength, bool upperCase)
    {
        if (upperCase)
        {
            box.CharacterCasing = CharacterCasing.Upper;
        }

        box.Dock = DockStyle.Fill;
        box.Margin = new Padding(3, 5, 3, 3);
        if (maxLength > 0)
        {
            box.MaxLength = maxLength;
        }

        box.Name = name;
        box.Text = text;
    }

    private static void ConfigureCheckBox(CheckBox box, string name, string text, bool isChecked, int tabIndex)
    {
        box.AutoSize = true;
        box.Checked = isChecked;
        box.Name = name;
        box.TabIndex = tabIndex;
        box.Text = text;
        box.UseVisualStyleBackColor = true;
    }

    private static void ConfigureSmallCaption(Label label, string name, string text)
    {
        label.AutoSize = true;
        label.Name = name;
        label.Text = text;
    }

    private static void ConfigureMultiLineTextBox(TextBox box, string name)
    {
        box.CharacterCasing = CharacterCasing.Upper;
        box.Dock = DockStyle.Fill;
        box.Multiline = true;
        box.Name = name;
        box.ScrollBars = ScrollBars.Vertical;
    }

    /// <summary>
    /// statisticsLayout is a plain Panel, so each row is placed by hand: 34 px rows below the
    /// panel padding, the name on the left and the value box stretching over the rest.
    /// </summary>
    private void ConfigureStatisticsRow(Label nameLabel, Label valueLabel, int row)
    {
        int top = this.statisticsLayout.Padding.Top + row * 34;
        int valueLeft = this.statisticsLayout.Padding.Left + 82;

        nameLabel.Dock = DockStyle.None;
        nameLabel.Location = new Point(this.statisticsLayout.Padding.Left, top);
        nameLabel.Size = new Size(82, 34);
        nameLabel.TabIndex = row * 2;

        valueLabel.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
        valueLabel.Location = new Point(valueLeft + valueLabel.Margin.Left, top + valueLabel.Margin.Top);
        valueLabel.Size = new Size(this.statisticsLayout.Width - this.statisticsLayout.Padding.Right - valueLabel.Margin.Right - valueLabel.Location.X, 34 - valueLabel.Margin.Vertical);
        valueLabel.TabIndex = row * 2 + 1;
    }

    private static void ConfigureGridColumn(DataGridViewTextBoxColumn column, string name, string header, int width)
    {
        column.HeaderText = header;
        column.Name = name;
        column.ReadOnly = true;
        column.Width = width;
    }
}
