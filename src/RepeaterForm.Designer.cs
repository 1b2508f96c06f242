namespace PacketConsolePro
{
    public class RepeaterForm : System.Windows.Forms.Form
    {
        private System.ComponentModel.IContainer components;

        private System.Windows.Forms.TableLayoutPanel mainLayout;
        private System.Windows.Forms.Panel headerPanel;
        private System.Windows.Forms.Label titleLabel;
        private System.Windows.Forms.Label statusCaptionLabel;
        private System.Windows.Forms.Label statusValueLabel;

        private System.Windows.Forms.TableLayoutPanel upperLayout;

        private System.Windows.Forms.GroupBox controlGroupBox;
        private System.Windows.Forms.TableLayoutPanel controlLayout;
        private System.Windows.Forms.CheckBox repeaterEnabledCheckBox;
        private System.Windows.Forms.Label modeLabel;
        private System.Windows.Forms.ComboBox modeComboBox;
        private System.Windows.Forms.Label inputLabel;
        private System.Windows.Forms.ComboBox inputComboBox;
        private System.Windows.Forms.Label outputLabel;
        private System.Windows.Forms.ComboBox outputComboBox;
        private System.Windows.Forms.Label callsignLabel;
        private System.Windows.Forms.TextBox callsignTextBox;
        private System.Windows.Forms.Label ssidLabel;
        private System.Windows.Forms.NumericUpDown ssidNumericUpDown;
        private System.Windows.Forms.Label aliasLabel;
        private System.Windows.Forms.TextBox aliasTextBox;

        private System.Windows.Forms.GroupBox timingGroupBox;
        private System.Windows.Forms.TableLayoutPanel timingLayout;
        private System.Windows.Forms.Label txDelayLabel;
        private System.Windows.Forms.NumericUpDown txDelayNumericUpDown;
        private System.Windows.Forms.Label idleLabel;
        private System.Windows.Forms.NumericUpDown idleNumericUpDown;
        private System.Windows.Forms.Label holdoffLabel;
        private System.Windows.Forms.NumericUpDown holdoffNumericUpDown;
        private System.Windows.Forms.Label maxTxLabel;
        private System.Windows.Forms.NumericUpDown maxTxNumericUpDown;
        private System.Windows.Forms.Label timingNoteLabel;

        private System.Windows.Forms.GroupBox rulesGroupBox;
        private System.Windows.Forms.TableLayoutPanel rulesLayout;
        private System.Windows.Forms.CheckBox aprsUiOnlyCheckBox;
        private System.Windows.Forms.CheckBox duplicateProtectionCheckBox;
        private System.Windows.Forms.CheckBox wideOneCheckBox;
        private System.Windows.Forms.CheckBox wideTwoOneCheckBox;
        private System.Windows.Forms.CheckBox wideTwoTwoCheckBox;
        private System.Windows.Forms.Label duplicateCacheLabel;
        private System.Windows.Forms.NumericUpDown duplicateCacheNumericUpDown;
        private System.Windows.Forms.Label allowListLabel;
        private System.Windows.Forms.TextBox allowListTextBox;
        private System.Windows.Forms.Label blockListLabel;
        private System.Windows.Forms.TextBox blockListTextBox;

        private System.Windows.Forms.GroupBox statisticsGroupBox;
        private System.Windows.Forms.TableLayoutPanel statisticsLayout;
        private System.Windows.Forms.Label rxFramesNameLabel;
        private System.Windows.Forms.Label rxFramesValueLabel;
        private System.Windows.Forms.Label txFramesNameLabel;
        private System.Windows.Forms.Label txFramesValueLabel;
        private System.Windows.Forms.Label droppedNameLabel;
        private System.Windows.Forms.Label droppedValueLabel;
        private System.Windows.Forms.Label duplicatesNameLabel;
        private System.Windows.Forms.Label duplicatesValueLabel;
        private System.Windows.Forms.Label lastRxNameLabel;
        private System.Windows.Forms.Label lastRxValueLabel;
        private System.Windows.Forms.Label lastTxNameLabel;
        private System.Windows.Forms.Label lastTxValueLabel;

        private System.Windows.Forms.GroupBox logGroupBox;
        private System.Windows.Forms.DataGridView logDataGridView;
        private System.Windows.Forms.DataGridViewTextBoxColumn timeColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn eventColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn sourceColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn pathColumn;
        private System.Windows.Forms.DataGridViewTextBoxColumn decisionColumn;

        private System.Windows.Forms.FlowLayoutPanel buttonPanel;
        private System.Windows.Forms.Button applyButton;
        private System.Windows.Forms.Button clearLogButton;
        private System.Windows.Forms.Button resetStatsButton;
        private System.Windows.Forms.Button closeButton;

        public RepeaterForm()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();

            this.mainLayout = new System.Windows.Forms.TableLayoutPanel();
            this.headerPanel = new System.Windows.Forms.Panel();
            this.titleLabel = new System.Windows.Forms.Label();
            this.statusCaptionLabel = new System.Windows.Forms.Label();
            this.statusValueLabel = new System.Windows.Forms.Label();
            this.upperLayout = new System.Windows.Forms.TableLayoutPanel();

            this.controlGroupBox = new System.Windows.Forms.GroupBox();
            this.controlLayout = new System.Windows.Forms.TableLayoutPanel();
            this.repeaterEnabledCheckBox = new System.Windows.Forms.CheckBox();
            this.modeLabel = new System.Windows.Forms.Label();
            this.modeComboBox = new System.Windows.Forms.ComboBox();
            this.inputLabel = new System.Windows.Forms.Label();
            this.inputComboBox = new System.Windows.Forms.ComboBox();
            this.outputLabel = new System.Windows.Forms.Label();
            this.outputComboBox = new System.Windows.Forms.ComboBox();
            this.callsignLabel = new System.Windows.Forms.Label();
            this.callsignTextBox = new System.Windows.Forms.TextBox();
            this.ssidLabel = new System.Windows.Forms.Label();
            this.ssidNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.aliasLabel = new System.Windows.Forms.Label();
            this.aliasTextBox = new System.Windows.Forms.TextBox();

            this.timingGroupBox = new System.Windows.Forms.GroupBox();
            this.timingLayout = new System.Windows.Forms.TableLayoutPanel();
            this.txDelayLabel = new System.Windows.Forms.Label();
            this.txDelayNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.idleLabel = new System.Windows.Forms.Label();
            this.idleNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.holdoffLabel = new System.Windows.Forms.Label();
            this.holdoffNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.maxTxLabel = new System.Windows.Forms.Label();
            this.maxTxNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.timingNoteLabel = new System.Windows.Forms.Label();

            this.rulesGroupBox = new System.Windows.Forms.GroupBox();
            this.rulesLayout = new System.Windows.Forms.TableLayoutPanel();
            this.aprsUiOnlyCheckBox = new System.Windows.Forms.CheckBox();
            this.duplicateProtectionCheckBox = new System.Windows.Forms.CheckBox();
            this.wideOneCheckBox = new System.Windows.Forms.CheckBox();
            this.wideTwoOneCheckBox = new System.Windows.Forms.CheckBox();
            this.wideTwoTwoCheckBox = new System.Windows.Forms.CheckBox();
            this.duplicateCacheLabel = new System.Windows.Forms.Label();
            this.duplicateCacheNumericUpDown = new System.Windows.Forms.NumericUpDown();
            this.allowListLabel = new System.Windows.Forms.Label();
            this.allowListTextBox = new System.Windows.Forms.TextBox();
            this.blockListLabel = new System.Windows.Forms.Label();
            this.blockListTextBox = new System.Windows.Forms.TextBox();

            this.statisticsGroupBox = new System.Windows.Forms.GroupBox();
            this.statisticsLayout = new System.Windows.Forms.TableLayoutPanel();
            this.rxFramesNameLabel = new System.Windows.Forms.Label();
            this.rxFramesValueLabel = new System.Windows.Forms.Label();
            this.txFramesNameLabel = new System.Windows.Forms.Label();
            this.txFramesValueLabel = new System.Windows.Forms.Label();
            this.droppedNameLabel = new System.Windows.Forms.Label();
            this.droppedValueLabel = new System.Windows.Forms.Label();
            this.duplicatesNameLabel = new System.Windows.Forms.Label();
            this.duplicatesValueLabel = new System.Windows.Forms.Label();
            this.lastRxNameLabel = new System.Windows.Forms.Label();
            this.lastRxValueLabel = new System.Windows.Forms.Label();
            this.lastTxNameLabel = new System.Windows.Forms.Label();
            this.lastTxValueLabel = new System.Windows.Forms.Label();

            this.logGroupBox = new System.Windows.Forms.GroupBox();
            this.logDataGridView = new System.Windows.Forms.DataGridView();
            this.timeColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.eventColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.sourceColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.pathColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.decisionColumn = new System.Windows.Forms.DataGridViewTextBoxColumn();

            this.buttonPanel = new System.Windows.Forms.FlowLayoutPanel();
            this.applyButton = new System.Windows.Forms.Button();
            this.clearLogButton = new System.Windows.Forms.Button();
            this.resetStatsButton = new System.Windows.Forms.Button();
            this.closeButton = new System.Windows.Forms.Button();

            this.mainLayout.SuspendLayout();
            this.headerPanel.SuspendLayout();
            this.upperLayout.SuspendLayout();
            this.controlGroupBox.SuspendLayout();
            this.controlLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ssidNumericUpDown)).BeginInit();
            this.timingGroupBox.SuspendLayout();
            this.timingLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.txDelayNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.idleNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.holdoffNumericUpDown)).BeginInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxTxNumericUpDown)).BeginInit();
            this.rulesGroupBox.SuspendLayout();
            this.rulesLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.duplicateCacheNumericUpDown)).BeginInit();
            this.statisticsGroupBox.SuspendLayout();
            this.statisticsLayout.SuspendLayout();
            this.logGroupBox.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.logDataGridView)).BeginInit();
            this.buttonPanel.SuspendLayout();
            this.SuspendLayout();

            // 
            // mainLayout
            // 
            this.mainLayout.ColumnCount = 1;
            this.mainLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainLayout.Controls.Add(this.headerPanel, 0, 0);
            this.mainLayout.Controls.Add(this.upperLayout, 0, 1);
            this.mainLayout.Controls.Add(this.logGroupBox, 0, 2);
            this.mainLayout.Controls.Add(this.buttonPanel, 0, 3);
            this.mainLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.mainLayout.Location = new System.Drawing.Point(0, 0);
            this.mainLayout.Name = "mainLayout";
            this.mainLayout.Padding = new System.Windows.Forms.Padding(12);
            this.mainLayout.RowCount = 4;
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 56F));
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 378F));
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.mainLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            this.mainLayout.Size = new System.Drawing.Size(980, 720);
            this.mainLayout.TabIndex = 0;

            // 
            // headerPanel
            // 
            this.headerPanel.BackColor = System.Drawing.Color.FromArgb(238, 238, 238);
            this.headerPanel.Controls.Add(this.titleLabel);
            this.headerPanel.Controls.Add(this.statusCaptionLabel);
            this.headerPanel.Controls.Add(this.statusValueLabel);
            this.headerPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.headerPanel.Location = new System.Drawing.Point(15, 15);
            this.headerPanel.Name = "headerPanel";
            this.headerPanel.Padding = new System.Windows.Forms.Padding(12, 8, 12, 8);
            this.headerPanel.Size = new System.Drawing.Size(950, 50);
            this.headerPanel.TabIndex = 0;

            // 
            // titleLabel
            // 
            this.titleLabel.AutoSize = true;
            this.titleLabel.Font = new System.Drawing.Font("Segoe UI", 13F, System.Drawing.FontStyle.Bold);
            this.titleLabel.Location = new System.Drawing.Point(12, 12);
            this.titleLabel.Name = "titleLabel";
            this.titleLabel.Size = new System.Drawing.Size(187, 25);
            this.titleLabel.TabIndex = 0;
            this.titleLabel.Text = "WeltaTec Repeater";

            // 
            // statusCaptionLabel
            // 
            this.statusCaptionLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.statusCaptionLabel.AutoSize = true;
            this.statusCaptionLabel.Location = new System.Drawing.Point(760, 17);
            this.statusCaptionLabel.Name = "statusCaptionLabel";
            this.statusCaptionLabel.Size = new System.Drawing.Size(42, 15);
            this.statusCaptionLabel.TabIndex = 1;
            this.statusCaptionLabel.Text = "Status:";

            // 
            // statusValueLabel
            // 
            this.statusValueLabel.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
            this.statusValueLabel.BackColor = System.Drawing.Color.White;
            this.statusValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.statusValueLabel.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.statusValueLabel.Location = new System.Drawing.Point(808, 12);
            this.statusValueLabel.Name = "statusValueLabel";
            this.statusValueLabel.Size = new System.Drawing.Size(130, 26);
            this.statusValueLabel.TabIndex = 2;
            this.statusValueLabel.Text = "OFF";
            this.statusValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // 
            // upperLayout
            // 
            this.upperLayout.ColumnCount = 4;
            this.upperLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 30F));
            this.upperLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 24F));
            this.upperLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 27F));
            this.upperLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 19F));
            this.upperLayout.Controls.Add(this.controlGroupBox, 0, 0);
            this.upperLayout.Controls.Add(this.timingGroupBox, 1, 0);
            this.upperLayout.Controls.Add(this.rulesGroupBox, 2, 0);
            this.upperLayout.Controls.Add(this.statisticsGroupBox, 3, 0);
            this.upperLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.upperLayout.Location = new System.Drawing.Point(15, 71);
            this.upperLayout.Name = "upperLayout";
            this.upperLayout.RowCount = 1;
            this.upperLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.upperLayout.Size = new System.Drawing.Size(950, 372);
            this.upperLayout.TabIndex = 1;

            // 
            // controlGroupBox
            // 
            this.controlGroupBox.Controls.Add(this.controlLayout);
            this.controlGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.controlGroupBox.Location = new System.Drawing.Point(3, 3);
            this.controlGroupBox.Name = "controlGroupBox";
            this.controlGroupBox.Size = new System.Drawing.Size(279, 366);
            this.controlGroupBox.TabIndex = 0;
            this.controlGroupBox.TabStop = false;
            this.controlGroupBox.Text = "Repeater control";

            // 
            // controlLayout
            // 
            this.controlLayout.ColumnCount = 2;
            this.controlLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 92F));
            this.controlLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.controlLayout.Controls.Add(this.repeaterEnabledCheckBox, 0, 0);
            this.controlLayout.Controls.Add(this.modeLabel, 0, 1);
            this.controlLayout.Controls.Add(this.modeComboBox, 1, 1);
            this.controlLayout.Controls.Add(this.inputLabel, 0, 2);
            this.controlLayout.Controls.Add(this.inputComboBox, 1, 2);
            this.controlLayout.Controls.Add(this.outputLabel, 0, 3);
            this.controlLayout.Controls.Add(this.outputComboBox, 1, 3);
            this.controlLayout.Controls.Add(this.callsignLabel, 0, 4);
            this.controlLayout.Controls.Add(this.callsignTextBox, 1, 4);
            this.controlLayout.Controls.Add(this.ssidLabel, 0, 5);
            this.controlLayout.Controls.Add(this.ssidNumericUpDown, 1, 5);
            this.controlLayout.Controls.Add(this.aliasLabel, 0, 6);
            this.controlLayout.Controls.Add(this.aliasTextBox, 1, 6);
            this.controlLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.controlLayout.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.controlLayout.Location = new System.Drawing.Point(3, 19);
            this.controlLayout.Name = "controlLayout";
            this.controlLayout.Padding = new System.Windows.Forms.Padding(8, 10, 8, 8);
            this.controlLayout.RowCount = 8;
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.controlLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.controlLayout.Size = new System.Drawing.Size(273, 344);
            this.controlLayout.TabIndex = 0;

            // 
            // repeaterEnabledCheckBox
            // 
            this.repeaterEnabledCheckBox.AutoSize = true;
            this.controlLayout.SetColumnSpan(this.repeaterEnabledCheckBox, 2);
            this.repeaterEnabledCheckBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.repeaterEnabledCheckBox.Location = new System.Drawing.Point(11, 13);
            this.repeaterEnabledCheckBox.Name = "repeaterEnabledCheckBox";
            this.repeaterEnabledCheckBox.Size = new System.Drawing.Size(140, 19);
            this.repeaterEnabledCheckBox.TabIndex = 0;
            this.repeaterEnabledCheckBox.Text = "Repeater enabled";
            this.repeaterEnabledCheckBox.UseVisualStyleBackColor = true;

            // 
            // modeLabel
            // 
            this.modeLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.modeLabel.Location = new System.Drawing.Point(11, 48);
            this.modeLabel.Name = "modeLabel";
            this.modeLabel.Size = new System.Drawing.Size(86, 38);
            this.modeLabel.TabIndex = 1;
            this.modeLabel.Text = "Mode:";
            this.modeLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // modeComboBox
            // 
            this.modeComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.modeComboBox.FormattingEnabled = true;
            this.modeComboBox.Items.AddRange(new object[] {
            "APRS/UI only",
            "AX.25 UI frames",
            "All valid frames",
            "Manual filter mode"});
            this.modeComboBox.Location = new System.Drawing.Point(103, 55);
            this.modeComboBox.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.modeComboBox.Name = "modeComboBox";
            this.modeComboBox.Size = new System.Drawing.Size(159, 23);
            this.modeComboBox.TabIndex = 2;
            this.modeComboBox.SelectedIndex = 0;

            // 
            // inputLabel
            // 
            this.inputLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.inputLabel.Location = new System.Drawing.Point(11, 86);
            this.inputLabel.Name = "inputLabel";
            this.inputLabel.Size = new System.Drawing.Size(86, 38);
            this.inputLabel.TabIndex = 3;
            this.inputLabel.Text = "Input:";
            this.inputLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // inputComboBox
            // 
            this.inputComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.inputComboBox.FormattingEnabled = true;
            this.inputComboBox.Items.AddRange(new object[] {
            "Current RX",
            "Soundcard RX",
            "KISS RX",
            "Serial RX",
            "BayCom RX"});
            this.inputComboBox.Location = new System.Drawing.Point(103, 93);
            this.inputComboBox.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.inputComboBox.Name = "inputComboBox";
            this.inputComboBox.Size = new System.Drawing.Size(159, 23);
            this.inputComboBox.TabIndex = 4;
            this.inputComboBox.SelectedIndex = 0;

            // 
            // outputLabel
            // 
            this.outputLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.outputLabel.Location = new System.Drawing.Point(11, 124);
            this.outputLabel.Name = "outputLabel";
            this.outputLabel.Size = new System.Drawing.Size(86, 38);
            this.outputLabel.TabIndex = 5;
            this.outputLabel.Text = "Output:";
            this.outputLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // outputComboBox
            // 
            this.outputComboBox.DropDownStyle = System.Windows.Forms.ComboBoxStyle.DropDownList;
            this.outputComboBox.FormattingEnabled = true;
            this.outputComboBox.Items.AddRange(new object[] {
            "Current TX",
            "Soundcard TX",
            "KISS TX",
            "Serial TX",
            "BayCom TX"});
            this.outputComboBox.Location = new System.Drawing.Point(103, 131);
            this.outputComboBox.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.outputComboBox.Name = "outputComboBox";
            this.outputComboBox.Size = new System.Drawing.Size(159, 23);
            this.outputComboBox.TabIndex = 6;
            this.outputComboBox.SelectedIndex = 0;

            // 
            // callsignLabel
            // 
            this.callsignLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.callsignLabel.Location = new System.Drawing.Point(11, 162);
            this.callsignLabel.Name = "callsignLabel";
            this.callsignLabel.Size = new System.Drawing.Size(86, 38);
            this.callsignLabel.TabIndex = 7;
            this.callsignLabel.Text = "Callsign:";
            this.callsignLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // callsignTextBox
            // 
            this.callsignTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.callsignTextBox.Location = new System.Drawing.Point(103, 169);
            this.callsignTextBox.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.callsignTextBox.MaxLength = 10;
            this.callsignTextBox.Name = "callsignTextBox";
            this.callsignTextBox.Size = new System.Drawing.Size(159, 23);
            this.callsignTextBox.TabIndex = 8;
            this.callsignTextBox.Text = "NOCALL";

            // 
            // ssidLabel
            // 
            this.ssidLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.ssidLabel.Location = new System.Drawing.Point(11, 200);
            this.ssidLabel.Name = "ssidLabel";
            this.ssidLabel.Size = new System.Drawing.Size(86, 38);
            this.ssidLabel.TabIndex = 9;
            this.ssidLabel.Text = "SSID:";
            this.ssidLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // ssidNumericUpDown
            // 
            this.ssidNumericUpDown.Location = new System.Drawing.Point(103, 207);
            this.ssidNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.ssidNumericUpDown.Maximum = new decimal(new int[] {
            15,
            0,
            0,
            0});
            this.ssidNumericUpDown.Name = "ssidNumericUpDown";
            this.ssidNumericUpDown.Size = new System.Drawing.Size(70, 23);
            this.ssidNumericUpDown.TabIndex = 10;
            this.ssidNumericUpDown.Value = new decimal(new int[] {
            3,
            0,
            0,
            0});

            // 
            // aliasLabel
            // 
            this.aliasLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.aliasLabel.Location = new System.Drawing.Point(11, 238);
            this.aliasLabel.Name = "aliasLabel";
            this.aliasLabel.Size = new System.Drawing.Size(86, 38);
            this.aliasLabel.TabIndex = 11;
            this.aliasLabel.Text = "Alias:";
            this.aliasLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // aliasTextBox
            // 
            this.aliasTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.aliasTextBox.Location = new System.Drawing.Point(103, 245);
            this.aliasTextBox.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.aliasTextBox.MaxLength = 24;
            this.aliasTextBox.Name = "aliasTextBox";
            this.aliasTextBox.Size = new System.Drawing.Size(159, 23);
            this.aliasTextBox.TabIndex = 12;
            this.aliasTextBox.Text = "WIDE1-1";

            // 
            // timingGroupBox
            // 
            this.timingGroupBox.Controls.Add(this.timingLayout);
            this.timingGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.timingGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.timingGroupBox.Location = new System.Drawing.Point(288, 3);
            this.timingGroupBox.Name = "timingGroupBox";
            this.timingGroupBox.Size = new System.Drawing.Size(222, 366);
            this.timingGroupBox.TabIndex = 1;
            this.timingGroupBox.TabStop = false;
            this.timingGroupBox.Text = "Repeater TX timing";

            // 
            // timingLayout
            // 
            this.timingLayout.ColumnCount = 2;
            this.timingLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.timingLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 84F));
            this.timingLayout.Controls.Add(this.txDelayLabel, 0, 0);
            this.timingLayout.Controls.Add(this.txDelayNumericUpDown, 1, 0);
            this.timingLayout.Controls.Add(this.idleLabel, 0, 1);
            this.timingLayout.Controls.Add(this.idleNumericUpDown, 1, 1);
            this.timingLayout.Controls.Add(this.holdoffLabel, 0, 2);
            this.timingLayout.Controls.Add(this.holdoffNumericUpDown, 1, 2);
            this.timingLayout.Controls.Add(this.maxTxLabel, 0, 3);
            this.timingLayout.Controls.Add(this.maxTxNumericUpDown, 1, 3);
            this.timingLayout.Controls.Add(this.timingNoteLabel, 0, 4);
            this.timingLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.timingLayout.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.timingLayout.Location = new System.Drawing.Point(3, 19);
            this.timingLayout.Name = "timingLayout";
            this.timingLayout.Padding = new System.Windows.Forms.Padding(8, 10, 8, 8);
            this.timingLayout.RowCount = 6;
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 92F));
            this.timingLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.timingLayout.Size = new System.Drawing.Size(216, 344);
            this.timingLayout.TabIndex = 0;

            // 
            // txDelayLabel
            // 
            this.txDelayLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txDelayLabel.Location = new System.Drawing.Point(11, 10);
            this.txDelayLabel.Name = "txDelayLabel";
            this.txDelayLabel.Size = new System.Drawing.Size(106, 38);
            this.txDelayLabel.TabIndex = 0;
            this.txDelayLabel.Text = "TX delay (ms):";
            this.txDelayLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // txDelayNumericUpDown
            // 
            this.txDelayNumericUpDown.Increment = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.txDelayNumericUpDown.Location = new System.Drawing.Point(123, 17);
            this.txDelayNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.txDelayNumericUpDown.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.txDelayNumericUpDown.Name = "txDelayNumericUpDown";
            this.txDelayNumericUpDown.Size = new System.Drawing.Size(78, 23);
            this.txDelayNumericUpDown.TabIndex = 1;
            this.txDelayNumericUpDown.Value = new decimal(new int[] {
            500,
            0,
            0,
            0});

            // 
            // idleLabel
            // 
            this.idleLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.idleLabel.Location = new System.Drawing.Point(11, 48);
            this.idleLabel.Name = "idleLabel";
            this.idleLabel.Size = new System.Drawing.Size(106, 38);
            this.idleLabel.TabIndex = 2;
            this.idleLabel.Text = "Idle time (ms):";
            this.idleLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // idleNumericUpDown
            // 
            this.idleNumericUpDown.Increment = new decimal(new int[] {
            100,
            0,
            0,
            0});
            this.idleNumericUpDown.Location = new System.Drawing.Point(123, 55);
            this.idleNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.idleNumericUpDown.Maximum = new decimal(new int[] {
            10000,
            0,
            0,
            0});
            this.idleNumericUpDown.Name = "idleNumericUpDown";
            this.idleNumericUpDown.Size = new System.Drawing.Size(78, 23);
            this.idleNumericUpDown.TabIndex = 3;
            this.idleNumericUpDown.Value = new decimal(new int[] {
            1500,
            0,
            0,
            0});

            // 
            // holdoffLabel
            // 
            this.holdoffLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.holdoffLabel.Location = new System.Drawing.Point(11, 86);
            this.holdoffLabel.Name = "holdoffLabel";
            this.holdoffLabel.Size = new System.Drawing.Size(106, 38);
            this.holdoffLabel.TabIndex = 4;
            this.holdoffLabel.Text = "Holdoff (ms):";
            this.holdoffLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // holdoffNumericUpDown
            // 
            this.holdoffNumericUpDown.Increment = new decimal(new int[] {
            50,
            0,
            0,
            0});
            this.holdoffNumericUpDown.Location = new System.Drawing.Point(123, 93);
            this.holdoffNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.holdoffNumericUpDown.Maximum = new decimal(new int[] {
            5000,
            0,
            0,
            0});
            this.holdoffNumericUpDown.Name = "holdoffNumericUpDown";
            this.holdoffNumericUpDown.Size = new System.Drawing.Size(78, 23);
            this.holdoffNumericUpDown.TabIndex = 5;
            this.holdoffNumericUpDown.Value = new decimal(new int[] {
            300,
            0,
            0,
            0});

            // 
            // maxTxLabel
            // 
            this.maxTxLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.maxTxLabel.Location = new System.Drawing.Point(11, 124);
            this.maxTxLabel.Name = "maxTxLabel";
            this.maxTxLabel.Size = new System.Drawing.Size(106, 38);
            this.maxTxLabel.TabIndex = 6;
            this.maxTxLabel.Text = "Max TX (ms):";
            this.maxTxLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // maxTxNumericUpDown
            // 
            this.maxTxNumericUpDown.Increment = new decimal(new int[] {
            500,
            0,
            0,
            0});
            this.maxTxNumericUpDown.Location = new System.Drawing.Point(123, 131);
            this.maxTxNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.maxTxNumericUpDown.Maximum = new decimal(new int[] {
            60000,
            0,
            0,
            0});
            this.maxTxNumericUpDown.Name = "maxTxNumericUpDown";
            this.maxTxNumericUpDown.Size = new System.Drawing.Size(78, 23);
            this.maxTxNumericUpDown.TabIndex = 7;
            this.maxTxNumericUpDown.Value = new decimal(new int[] {
            10000,
            0,
            0,
            0});

            // 
            // timingNoteLabel
            // 
            this.timingNoteLabel.BackColor = System.Drawing.Color.White;
            this.timingNoteLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.timingLayout.SetColumnSpan(this.timingNoteLabel, 2);
            this.timingNoteLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.timingNoteLabel.Location = new System.Drawing.Point(11, 167);
            this.timingNoteLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 3);
            this.timingNoteLabel.Name = "timingNoteLabel";
            this.timingNoteLabel.Padding = new System.Windows.Forms.Padding(6);
            this.timingNoteLabel.Size = new System.Drawing.Size(194, 84);
            this.timingNoteLabel.TabIndex = 8;
            this.timingNoteLabel.Text = "These values are independent from the normal Setup TX settings.";

            // 
            // rulesGroupBox
            // 
            this.rulesGroupBox.Controls.Add(this.rulesLayout);
            this.rulesGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rulesGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.rulesGroupBox.Location = new System.Drawing.Point(516, 3);
            this.rulesGroupBox.Name = "rulesGroupBox";
            this.rulesGroupBox.Size = new System.Drawing.Size(250, 366);
            this.rulesGroupBox.TabIndex = 2;
            this.rulesGroupBox.TabStop = false;
            this.rulesGroupBox.Text = "Rules and filters";

            // 
            // rulesLayout
            // 
            this.rulesLayout.ColumnCount = 2;
            this.rulesLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rulesLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Absolute, 72F));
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
            this.rulesLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rulesLayout.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.rulesLayout.Location = new System.Drawing.Point(3, 19);
            this.rulesLayout.Name = "rulesLayout";
            this.rulesLayout.Padding = new System.Windows.Forms.Padding(8, 10, 8, 8);
            this.rulesLayout.RowCount = 11;
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 28F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 38F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 22F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 48F));
            this.rulesLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.rulesLayout.Size = new System.Drawing.Size(244, 344);
            this.rulesLayout.TabIndex = 0;

            // 
            // aprsUiOnlyCheckBox
            // 
            this.aprsUiOnlyCheckBox.AutoSize = true;
            this.aprsUiOnlyCheckBox.Checked = true;
            this.aprsUiOnlyCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.rulesLayout.SetColumnSpan(this.aprsUiOnlyCheckBox, 2);
            this.aprsUiOnlyCheckBox.Location = new System.Drawing.Point(11, 13);
            this.aprsUiOnlyCheckBox.Name = "aprsUiOnlyCheckBox";
            this.aprsUiOnlyCheckBox.Size = new System.Drawing.Size(133, 19);
            this.aprsUiOnlyCheckBox.TabIndex = 0;
            this.aprsUiOnlyCheckBox.Text = "APRS / UI frames only";
            this.aprsUiOnlyCheckBox.UseVisualStyleBackColor = true;

            // 
            // duplicateProtectionCheckBox
            // 
            this.duplicateProtectionCheckBox.AutoSize = true;
            this.duplicateProtectionCheckBox.Checked = true;
            this.duplicateProtectionCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.rulesLayout.SetColumnSpan(this.duplicateProtectionCheckBox, 2);
            this.duplicateProtectionCheckBox.Location = new System.Drawing.Point(11, 41);
            this.duplicateProtectionCheckBox.Name = "duplicateProtectionCheckBox";
            this.duplicateProtectionCheckBox.Size = new System.Drawing.Size(136, 19);
            this.duplicateProtectionCheckBox.TabIndex = 1;
            this.duplicateProtectionCheckBox.Text = "Duplicate protection";
            this.duplicateProtectionCheckBox.UseVisualStyleBackColor = true;

            // 
            // wideOneCheckBox
            // 
            this.wideOneCheckBox.AutoSize = true;
            this.wideOneCheckBox.Checked = true;
            this.wideOneCheckBox.CheckState = System.Windows.Forms.CheckState.Checked;
            this.rulesLayout.SetColumnSpan(this.wideOneCheckBox, 2);
            this.wideOneCheckBox.Location = new System.Drawing.Point(11, 69);
            this.wideOneCheckBox.Name = "wideOneCheckBox";
            this.wideOneCheckBox.Size = new System.Drawing.Size(116, 19);
            this.wideOneCheckBox.TabIndex = 2;
            this.wideOneCheckBox.Text = "Allow WIDE1-1";
            this.wideOneCheckBox.UseVisualStyleBackColor = true;

            // 
            // wideTwoOneCheckBox
            // 
            this.wideTwoOneCheckBox.AutoSize = true;
            this.rulesLayout.SetColumnSpan(this.wideTwoOneCheckBox, 2);
            this.wideTwoOneCheckBox.Location = new System.Drawing.Point(11, 97);
            this.wideTwoOneCheckBox.Name = "wideTwoOneCheckBox";
            this.wideTwoOneCheckBox.Size = new System.Drawing.Size(116, 19);
            this.wideTwoOneCheckBox.TabIndex = 3;
            this.wideTwoOneCheckBox.Text = "Allow WIDE2-1";
            this.wideTwoOneCheckBox.UseVisualStyleBackColor = true;

            // 
            // wideTwoTwoCheckBox
            // 
            this.wideTwoTwoCheckBox.AutoSize = true;
            this.rulesLayout.SetColumnSpan(this.wideTwoTwoCheckBox, 2);
            this.wideTwoTwoCheckBox.Location = new System.Drawing.Point(11, 125);
            this.wideTwoTwoCheckBox.Name = "wideTwoTwoCheckBox";
            this.wideTwoTwoCheckBox.Size = new System.Drawing.Size(116, 19);
            this.wideTwoTwoCheckBox.TabIndex = 4;
            this.wideTwoTwoCheckBox.Text = "Allow WIDE2-2";
            this.wideTwoTwoCheckBox.UseVisualStyleBackColor = true;

            // 
            // duplicateCacheLabel
            // 
            this.duplicateCacheLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.duplicateCacheLabel.Location = new System.Drawing.Point(11, 150);
            this.duplicateCacheLabel.Name = "duplicateCacheLabel";
            this.duplicateCacheLabel.Size = new System.Drawing.Size(155, 38);
            this.duplicateCacheLabel.TabIndex = 5;
            this.duplicateCacheLabel.Text = "Duplicate cache (s):";
            this.duplicateCacheLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            // 
            // duplicateCacheNumericUpDown
            // 
            this.duplicateCacheNumericUpDown.Location = new System.Drawing.Point(172, 157);
            this.duplicateCacheNumericUpDown.Margin = new System.Windows.Forms.Padding(3, 7, 3, 3);
            this.duplicateCacheNumericUpDown.Maximum = new decimal(new int[] {
            600,
            0,
            0,
            0});
            this.duplicateCacheNumericUpDown.Minimum = new decimal(new int[] {
            5,
            0,
            0,
            0});
            this.duplicateCacheNumericUpDown.Name = "duplicateCacheNumericUpDown";
            this.duplicateCacheNumericUpDown.Size = new System.Drawing.Size(61, 23);
            this.duplicateCacheNumericUpDown.TabIndex = 6;
            this.duplicateCacheNumericUpDown.Value = new decimal(new int[] {
            60,
            0,
            0,
            0});

            // 
            // allowListLabel
            // 
            this.allowListLabel.AutoSize = true;
            this.rulesLayout.SetColumnSpan(this.allowListLabel, 2);
            this.allowListLabel.Location = new System.Drawing.Point(11, 188);
            this.allowListLabel.Name = "allowListLabel";
            this.allowListLabel.Size = new System.Drawing.Size(81, 15);
            this.allowListLabel.TabIndex = 7;
            this.allowListLabel.Text = "Allow callsigns";

            // 
            // allowListTextBox
            // 
            this.allowListTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.rulesLayout.SetColumnSpan(this.allowListTextBox, 2);
            this.allowListTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.allowListTextBox.Location = new System.Drawing.Point(11, 213);
            this.allowListTextBox.Multiline = true;
            this.allowListTextBox.Name = "allowListTextBox";
            this.allowListTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.allowListTextBox.Size = new System.Drawing.Size(222, 42);
            this.allowListTextBox.TabIndex = 8;

            // 
            // blockListLabel
            // 
            this.blockListLabel.AutoSize = true;
            this.rulesLayout.SetColumnSpan(this.blockListLabel, 2);
            this.blockListLabel.Location = new System.Drawing.Point(11, 258);
            this.blockListLabel.Name = "blockListLabel";
            this.blockListLabel.Size = new System.Drawing.Size(79, 15);
            this.blockListLabel.TabIndex = 9;
            this.blockListLabel.Text = "Block callsigns";

            // 
            // blockListTextBox
            // 
            this.blockListTextBox.CharacterCasing = System.Windows.Forms.CharacterCasing.Upper;
            this.rulesLayout.SetColumnSpan(this.blockListTextBox, 2);
            this.blockListTextBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.blockListTextBox.Location = new System.Drawing.Point(11, 283);
            this.blockListTextBox.Multiline = true;
            this.blockListTextBox.Name = "blockListTextBox";
            this.blockListTextBox.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.blockListTextBox.Size = new System.Drawing.Size(222, 42);
            this.blockListTextBox.TabIndex = 10;

            // 
            // statisticsGroupBox
            // 
            this.statisticsGroupBox.Controls.Add(this.statisticsLayout);
            this.statisticsGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.statisticsGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.statisticsGroupBox.Location = new System.Drawing.Point(772, 3);
            this.statisticsGroupBox.Name = "statisticsGroupBox";
            this.statisticsGroupBox.Size = new System.Drawing.Size(175, 366);
            this.statisticsGroupBox.TabIndex = 3;
            this.statisticsGroupBox.TabStop = false;
            this.statisticsGroupBox.Text = "Status / statistics";

            // 
            // statisticsLayout
            // 
            this.statisticsLayout.ColumnCount = 2;
            this.statisticsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 58F));
            this.statisticsLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 42F));
            this.statisticsLayout.Controls.Add(this.rxFramesNameLabel, 0, 0);
            this.statisticsLayout.Controls.Add(this.rxFramesValueLabel, 1, 0);
            this.statisticsLayout.Controls.Add(this.txFramesNameLabel, 0, 1);
            this.statisticsLayout.Controls.Add(this.txFramesValueLabel, 1, 1);
            this.statisticsLayout.Controls.Add(this.droppedNameLabel, 0, 2);
            this.statisticsLayout.Controls.Add(this.droppedValueLabel, 1, 2);
            this.statisticsLayout.Controls.Add(this.duplicatesNameLabel, 0, 3);
            this.statisticsLayout.Controls.Add(this.duplicatesValueLabel, 1, 3);
            this.statisticsLayout.Controls.Add(this.lastRxNameLabel, 0, 4);
            this.statisticsLayout.Controls.Add(this.lastRxValueLabel, 1, 4);
            this.statisticsLayout.Controls.Add(this.lastTxNameLabel, 0, 5);
            this.statisticsLayout.Controls.Add(this.lastTxValueLabel, 1, 5);
            this.statisticsLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            this.statisticsLayout.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Regular);
            this.statisticsLayout.Location = new System.Drawing.Point(3, 19);
            this.statisticsLayout.Name = "statisticsLayout";
            this.statisticsLayout.Padding = new System.Windows.Forms.Padding(8, 10, 8, 8);
            this.statisticsLayout.RowCount = 8;
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 34F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 44F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 100F));
            this.statisticsLayout.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 1F));
            this.statisticsLayout.Size = new System.Drawing.Size(169, 344);
            this.statisticsLayout.TabIndex = 0;

            // Statistics rows.
            this.rxFramesNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rxFramesNameLabel.Location = new System.Drawing.Point(11, 10);
            this.rxFramesNameLabel.Name = "rxFramesNameLabel";
            this.rxFramesNameLabel.Size = new System.Drawing.Size(82, 34);
            this.rxFramesNameLabel.TabIndex = 0;
            this.rxFramesNameLabel.Text = "RX frames";
            this.rxFramesNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.rxFramesValueLabel.BackColor = System.Drawing.Color.White;
            this.rxFramesValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.rxFramesValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.rxFramesValueLabel.Location = new System.Drawing.Point(99, 15);
            this.rxFramesValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.rxFramesValueLabel.Name = "rxFramesValueLabel";
            this.rxFramesValueLabel.Size = new System.Drawing.Size(59, 24);
            this.rxFramesValueLabel.TabIndex = 1;
            this.rxFramesValueLabel.Text = "0";
            this.rxFramesValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.txFramesNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txFramesNameLabel.Location = new System.Drawing.Point(11, 44);
            this.txFramesNameLabel.Name = "txFramesNameLabel";
            this.txFramesNameLabel.Size = new System.Drawing.Size(82, 34);
            this.txFramesNameLabel.TabIndex = 2;
            this.txFramesNameLabel.Text = "TX repeat";
            this.txFramesNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.txFramesValueLabel.BackColor = System.Drawing.Color.White;
            this.txFramesValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.txFramesValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.txFramesValueLabel.Location = new System.Drawing.Point(99, 49);
            this.txFramesValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.txFramesValueLabel.Name = "txFramesValueLabel";
            this.txFramesValueLabel.Size = new System.Drawing.Size(59, 24);
            this.txFramesValueLabel.TabIndex = 3;
            this.txFramesValueLabel.Text = "0";
            this.txFramesValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.droppedNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.droppedNameLabel.Location = new System.Drawing.Point(11, 78);
            this.droppedNameLabel.Name = "droppedNameLabel";
            this.droppedNameLabel.Size = new System.Drawing.Size(82, 34);
            this.droppedNameLabel.TabIndex = 4;
            this.droppedNameLabel.Text = "Dropped";
            this.droppedNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.droppedValueLabel.BackColor = System.Drawing.Color.White;
            this.droppedValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.droppedValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.droppedValueLabel.Location = new System.Drawing.Point(99, 83);
            this.droppedValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.droppedValueLabel.Name = "droppedValueLabel";
            this.droppedValueLabel.Size = new System.Drawing.Size(59, 24);
            this.droppedValueLabel.TabIndex = 5;
            this.droppedValueLabel.Text = "0";
            this.droppedValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.duplicatesNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.duplicatesNameLabel.Location = new System.Drawing.Point(11, 112);
            this.duplicatesNameLabel.Name = "duplicatesNameLabel";
            this.duplicatesNameLabel.Size = new System.Drawing.Size(82, 34);
            this.duplicatesNameLabel.TabIndex = 6;
            this.duplicatesNameLabel.Text = "Duplicates";
            this.duplicatesNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.duplicatesValueLabel.BackColor = System.Drawing.Color.White;
            this.duplicatesValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.duplicatesValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.duplicatesValueLabel.Location = new System.Drawing.Point(99, 117);
            this.duplicatesValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.duplicatesValueLabel.Name = "duplicatesValueLabel";
            this.duplicatesValueLabel.Size = new System.Drawing.Size(59, 24);
            this.duplicatesValueLabel.TabIndex = 7;
            this.duplicatesValueLabel.Text = "0";
            this.duplicatesValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleRight;

            this.lastRxNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lastRxNameLabel.Location = new System.Drawing.Point(11, 146);
            this.lastRxNameLabel.Name = "lastRxNameLabel";
            this.lastRxNameLabel.Size = new System.Drawing.Size(82, 44);
            this.lastRxNameLabel.TabIndex = 8;
            this.lastRxNameLabel.Text = "Last RX";
            this.lastRxNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lastRxValueLabel.BackColor = System.Drawing.Color.White;
            this.lastRxValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lastRxValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lastRxValueLabel.Location = new System.Drawing.Point(99, 151);
            this.lastRxValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.lastRxValueLabel.Name = "lastRxValueLabel";
            this.lastRxValueLabel.Size = new System.Drawing.Size(59, 34);
            this.lastRxValueLabel.TabIndex = 9;
            this.lastRxValueLabel.Text = "-";
            this.lastRxValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            this.lastTxNameLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lastTxNameLabel.Location = new System.Drawing.Point(11, 190);
            this.lastTxNameLabel.Name = "lastTxNameLabel";
            this.lastTxNameLabel.Size = new System.Drawing.Size(82, 44);
            this.lastTxNameLabel.TabIndex = 10;
            this.lastTxNameLabel.Text = "Last TX";
            this.lastTxNameLabel.TextAlign = System.Drawing.ContentAlignment.MiddleLeft;

            this.lastTxValueLabel.BackColor = System.Drawing.Color.White;
            this.lastTxValueLabel.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.lastTxValueLabel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lastTxValueLabel.Location = new System.Drawing.Point(99, 195);
            this.lastTxValueLabel.Margin = new System.Windows.Forms.Padding(3, 5, 3, 5);
            this.lastTxValueLabel.Name = "lastTxValueLabel";
            this.lastTxValueLabel.Size = new System.Drawing.Size(59, 34);
            this.lastTxValueLabel.TabIndex = 11;
            this.lastTxValueLabel.Text = "-";
            this.lastTxValueLabel.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;

            // 
            // logGroupBox
            // 
            this.logGroupBox.Controls.Add(this.logDataGridView);
            this.logGroupBox.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logGroupBox.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.logGroupBox.Location = new System.Drawing.Point(15, 449);
            this.logGroupBox.Name = "logGroupBox";
            this.logGroupBox.Size = new System.Drawing.Size(950, 212);
            this.logGroupBox.TabIndex = 2;
            this.logGroupBox.TabStop = false;
            this.logGroupBox.Text = "Repeater log";

            // 
            // logDataGridView
            // 
            this.logDataGridView.AllowUserToAddRows = false;
            this.logDataGridView.AllowUserToDeleteRows = false;
            this.logDataGridView.AllowUserToResizeRows = false;
            this.logDataGridView.BackgroundColor = System.Drawing.Color.White;
            this.logDataGridView.BorderStyle = System.Windows.Forms.BorderStyle.Fixed3D;
            this.logDataGridView.ColumnHeadersHeightSizeMode = System.Windows.Forms.DataGridViewColumnHeadersHeightSizeMode.AutoSize;
            this.logDataGridView.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.timeColumn,
            this.eventColumn,
            this.sourceColumn,
            this.pathColumn,
            this.decisionColumn});
            this.logDataGridView.Dock = System.Windows.Forms.DockStyle.Fill;
            this.logDataGridView.Font = new System.Drawing.Font("Segoe UI", 8.5F);
            this.logDataGridView.Location = new System.Drawing.Point(3, 19);
            this.logDataGridView.MultiSelect = false;
            this.logDataGridView.Name = "logDataGridView";
            this.logDataGridView.ReadOnly = true;
            this.logDataGridView.RowHeadersVisible = false;
            this.logDataGridView.RowTemplate.Height = 22;
            this.logDataGridView.SelectionMode = System.Windows.Forms.DataGridViewSelectionMode.FullRowSelect;
            this.logDataGridView.Size = new System.Drawing.Size(944, 190);
            this.logDataGridView.TabIndex = 0;

            // 
            // timeColumn
            // 
            this.timeColumn.HeaderText = "Time";
            this.timeColumn.Name = "timeColumn";
            this.timeColumn.ReadOnly = true;
            this.timeColumn.Width = 90;

            // 
            // eventColumn
            // 
            this.eventColumn.HeaderText = "Event";
            this.eventColumn.Name = "eventColumn";
            this.eventColumn.ReadOnly = true;
            this.eventColumn.Width = 90;

            // 
            // sourceColumn
            // 
            this.sourceColumn.HeaderText = "Source";
            this.sourceColumn.Name = "sourceColumn";
            this.sourceColumn.ReadOnly = true;
            this.sourceColumn.Width = 130;

            // 
            // pathColumn
            // 
            this.pathColumn.AutoSizeMode = System.Windows.Forms.DataGridViewAutoSizeColumnMode.Fill;
            this.pathColumn.HeaderText = "Path / frame";
            this.pathColumn.Name = "pathColumn";
            this.pathColumn.ReadOnly = true;

            // 
            // decisionColumn
            // 
            this.decisionColumn.HeaderText = "Decision";
            this.decisionColumn.Name = "decisionColumn";
            this.decisionColumn.ReadOnly = true;
            this.decisionColumn.Width = 160;

            // 
            // buttonPanel
            // 
            this.buttonPanel.Controls.Add(this.closeButton);
            this.buttonPanel.Controls.Add(this.applyButton);
            this.buttonPanel.Controls.Add(this.resetStatsButton);
            this.buttonPanel.Controls.Add(this.clearLogButton);
            this.buttonPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            this.buttonPanel.FlowDirection = System.Windows.Forms.FlowDirection.RightToLeft;
            this.buttonPanel.Location = new System.Drawing.Point(15, 667);
            this.buttonPanel.Name = "buttonPanel";
            this.buttonPanel.Padding = new System.Windows.Forms.Padding(0, 6, 0, 0);
            this.buttonPanel.Size = new System.Drawing.Size(950, 38);
            this.buttonPanel.TabIndex = 3;

            // 
            // applyButton
            // 
            this.applyButton.Location = new System.Drawing.Point(761, 9);
            this.applyButton.Name = "applyButton";
            this.applyButton.Size = new System.Drawing.Size(90, 27);
            this.applyButton.TabIndex = 1;
            this.applyButton.Text = "Apply";
            this.applyButton.UseVisualStyleBackColor = true;

            // 
            // clearLogButton
            // 
            this.clearLogButton.Location = new System.Drawing.Point(565, 9);
            this.clearLogButton.Name = "clearLogButton";
            this.clearLogButton.Size = new System.Drawing.Size(90, 27);
            this.clearLogButton.TabIndex = 3;
            this.clearLogButton.Text = "Clear log";
            this.clearLogButton.UseVisualStyleBackColor = true;

            // 
            // resetStatsButton
            // 
            this.resetStatsButton.Location = new System.Drawing.Point(661, 9);
            this.resetStatsButton.Name = "resetStatsButton";
            this.resetStatsButton.Size = new System.Drawing.Size(94, 27);
            this.resetStatsButton.TabIndex = 2;
            this.resetStatsButton.Text = "Reset stats";
            this.resetStatsButton.UseVisualStyleBackColor = true;

            // 
            // closeButton
            // 
            this.closeButton.DialogResult = System.Windows.Forms.DialogResult.Cancel;
            this.closeButton.Location = new System.Drawing.Point(857, 9);
            this.closeButton.Name = "closeButton";
            this.closeButton.Size = new System.Drawing.Size(90, 27);
            this.closeButton.TabIndex = 0;
            this.closeButton.Text = "Close";
            this.closeButton.UseVisualStyleBackColor = true;

            // 
            // RepeaterForm
            // 
            this.AcceptButton = this.applyButton;
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(240, 240, 240);
            this.CancelButton = this.closeButton;
            this.ClientSize = new System.Drawing.Size(980, 720);
            this.Controls.Add(this.mainLayout);
            this.Font = new System.Drawing.Font("Segoe UI", 9F);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.MinimumSize = new System.Drawing.Size(980, 720);
            this.Name = "RepeaterForm";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "WeltaTec Repeater";

            this.mainLayout.ResumeLayout(false);
            this.headerPanel.ResumeLayout(false);
            this.headerPanel.PerformLayout();
            this.upperLayout.ResumeLayout(false);
            this.controlGroupBox.ResumeLayout(false);
            this.controlLayout.ResumeLayout(false);
            this.controlLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.ssidNumericUpDown)).EndInit();
            this.timingGroupBox.ResumeLayout(false);
            this.timingLayout.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.txDelayNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.idleNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.holdoffNumericUpDown)).EndInit();
            ((System.ComponentModel.ISupportInitialize)(this.maxTxNumericUpDown)).EndInit();
            this.rulesGroupBox.ResumeLayout(false);
            this.rulesLayout.ResumeLayout(false);
            this.rulesLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.duplicateCacheNumericUpDown)).EndInit();
            this.statisticsGroupBox.ResumeLayout(false);
            this.statisticsLayout.ResumeLayout(false);
            this.logGroupBox.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.logDataGridView)).EndInit();
            this.buttonPanel.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
