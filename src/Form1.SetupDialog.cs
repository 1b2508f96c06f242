/*
 * Builds the setup dialog in code, shows it modally, and on OK writes every edited value back
 * through the Apply helpers. The controls are locals, and the event lambdas capture them, so the
 * controls live only as long as this call. Soundcard edits are pushed through straight away, but
 * only once the live-apply flag is turned on just before the dialog is shown. A 150 ms timer keeps
 * the receive meter and its average marker moving. Open TNC saves everything except the connection
 * settings and opens the interface. OK saves the same values plus the connection settings, each
 * time inside a begin/end batch-save pair.
 */
using System.IO.Ports;
using System.Net.Sockets;

namespace PacketConsolePro;

public partial class Form1 : Form
{
    /// <summary>
    /// Each control is a using declaration, so it is disposed when this method returns. That
    /// happens after the OK commit at the end has read its value.
    /// </summary>
    private void ShowSetupDialog()
    {
        using Form setupForm = new()
        {
            Text = "WeltaTec setup",
            StartPosition = FormStartPosition.CenterParent,
            FormBorderStyle = FormBorderStyle.FixedDialog,
            MaximizeBox = false,
            MinimizeBox = false,
            ShowIcon = false,
            ShowInTaskbar = false,
            ClientSize = new Size(720, 700),
            Padding = new Padding(5)
        };

        using Panel dialogContent = new()
        {
            Location = new Point(5, 5),
            Size = new Size(696, 620),
            AutoScroll = false,
            AutoScrollMinSize = Size.Empty,
            BorderStyle = BorderStyle.None
        };

        using Label callsignLabel = new()
        {
            Text = "Local callsign:",
            Location = new Point(16, 18),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TextBox localCallsignTextBox = new()
        {
            CharacterCasing = CharacterCasing.Upper,
            MaxLength = 16,
            Location = new Point(150, 18),
            Size = new Size(154, 23),
            Text = localCallsign
        };

        using Label comPortLabel = new()
        {
            Text = "COM port:",
            Location = new Point(16, 54),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox comPortComboBox = new()
        {
            Location = new Point(150, 54),
            Size = new Size(154, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat,
            BackColor = Color.White,
            ForeColor = Color.Black
        };

        // The TNC COM port list is filled here, before the rest of the layout. It is separate from
        // the PTT port list, which is filled further down.
        LoadActiveComPortsIntoComboBox(comPortComboBox);

        using Label baudLabel = new()
        {
            Text = "Serial baud rate:",
            Location = new Point(16, 90),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox baudComboBox = new()
        {
            Location = new Point(150, 90),
            Size = new Size(154, 23),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The baud list is fixed. A saved rate must match one of these strings exactly to show as
        // selected, because the DropDownList style lets only list items be chosen.
        baudComboBox.Items.AddRange(new object[] { "300", "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200" });
        // This runs before the SelectedIndexChanged handlers are attached, so seeding the value
        // triggers no handler logic.
        baudComboBox.Text = selectedBaudRate.ToString();

        using Label tncModeLabel = new()
        {
            Text = "TNC mode:",
            Location = new Point(16, 126),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox tncModeComboBox = new()
        {
            Location = new Point(150, 126),
            Size = new Size(154, 23),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // Fills the mode list before the saved mode is assigned below, so that the assignment has
        // items to match against.
        ConfigureTncModeComboBox(tncModeComboBox);
        // The saved mode goes through the same fallback helper that the mode-change handler uses
        // to bounce a disabled mode back. The dialog therefore never opens on a mode that cannot
        // be chosen.
        tncModeComboBox.Text = GetSelectableTncModeFallback(selectedTncMode);

        using Label txDelayLabel = new()
        {
            Text = "TX delay ms (500):",
            Location = new Point(16, 162),
            Size = new Size(128, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown txDelayNumeric = new()
        {
            Location = new Point(150, 162),
            Size = new Size(90, 23),
            Minimum = 0,
            Maximum = 5000,
            Increment = 10,
            Value = ClampDecimal(txDelayMs, 0, 5000)
        };

        using Label tailLabel = new()
        {
            Text = "TX tail ms (120):",
            Location = new Point(16, 198),
            Size = new Size(128, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown tailNumeric = new()
        {
            Location = new Point(150, 198),
            Size = new Size(90, 23),
            Minimum = 0,
            Maximum = 2000,
            Increment = 10,
            Value = ClampDecimal(txTailMs, 0, 2000)
        };

        using CheckBox ccaCheckBox = new()
        {
            Text = "Use CCA before TX",
            Location = new Point(150, 230),
            Size = new Size(180, 24),
            Checked = ccaEnabled
        };

        using Label soundcardSettingsLabel = new()
        {
            Text = "Soundcard settings:",
            Location = new Point(16, 266),
            Size = new Size(250, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // A new bold Font is built from the label's current font, because Font objects are
        // immutable and the style cannot be changed in place.
        soundcardSettingsLabel.Font = new Font(soundcardSettingsLabel.Font, FontStyle.Bold);

        using Label soundcardRxLabel = new()
        {
            Text = "RX device:",
            Location = new Point(16, 302),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox soundcardRxComboBox = new()
        {
            Location = new Point(150, 302),
            Size = new Size(154, 23),
            DropDownStyle = ComboBoxStyle.DropDown
        };

        using Label soundcardTxLabel = new()
        {
            Text = "TX device:",
            Location = new Point(16, 338),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox soundcardTxComboBox = new()
        {
            Location = new Point(150, 338),
            Size = new Size(154, 23),
            DropDownStyle = ComboBoxStyle.DropDown
        };

        using Label soundcardRxLevelLabel = new()
        {
            Text = "RX meter:",
            Location = new Point(150, 366),
            Size = new Size(154, 18),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using SoundcardAudioLevelBar setupSoundcardLevelBar = new()
        {
            Location = new Point(150, 386),
            Size = new Size(154, 20),
            Level = -1,
            AverageLevel = -1,
            ThresholdOnLevel = GetSoundcardDcdOnLevel(),
            ThresholdOffLevel = GetSoundcardDcdOffLevel()
        };

        using Label soundcardRxInputLevelLabel = new()
        {
            Text = "RX level:",
            Location = new Point(16, 420),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TrackBar soundcardRxInputLevelTrackBar = new()
        {
            Location = new Point(146, 414),
            Size = new Size(170, 38)
        };
        // The RX input level runs from 0 to 100 percent with ticks every 10. The average-marker
        // reference captured next depends on this slider already holding its seeded value.
        ConfigureSetupTrackBar(soundcardRxInputLevelTrackBar, GetSoundcardRxInputLevelPercent(), minimum: 0, maximum: 100, largeChange: 10, smallChange: 1, tickFrequency: 10);
        // The average marker is anchored to a pair of values: the last measured average level, and
        // the RX slider percent that was in force when it was measured.
        int setupAverageReferenceLevel = GetSoundcardLastRxAverageLevel();
        // Read back from the slider after it is configured, so the reference matches what the
        // slider actually shows.
        int setupAverageReferenceRxLevelPercent = soundcardRxInputLevelTrackBar.Value;
        // This tracks the last measured value seen, so the lambda can tell a new measurement from
        // a repeated one.
        int setupLastObservedAverageLevel = setupAverageReferenceLevel;
        // Called on every timer tick and on every RX slider change. The marker therefore follows
        // slider moves at once instead of waiting for the next measurement.
        Action updateSetupSoundcardAverageMarker = () =>
        {
            // Polled again on each call rather than pushed, so a stale value simply repeats until
            // a new one arrives.
            int measuredAverageLevel = GetSoundcardLastRxAverageLevel();
            // Example: the reference is 40 measured at 50%, and the user drags the slider to 70
            // while the measurement stays 40. Nothing re-anchors, and the marker is scaled from
            // 40-at-50 to 70. When the measurement later changes to 55, the reference becomes
            // 55-at-70.
            if (measuredAverageLevel != setupLastObservedAverageLevel)
            {
                // Both the observed value and the reference move together. The next comparison
                // then uses the newly anchored measurement.
                setupLastObservedAverageLevel = measuredAverageLevel;
                setupAverageReferenceLevel = measuredAverageLevel;
                // The slider value at the moment of measurement becomes the new base for later
                // rescaling.
                setupAverageReferenceRxLevelPercent = soundcardRxInputLevelTrackBar.Value;
            }

            // The bar is always rewritten, even when nothing changed, so the first call also draws
            // the initial marker.
            setupSoundcardLevelBar.AverageLevel = ScaleSoundcardAverageLevelForRxSetting(setupAverageReferenceLevel, setupAverageReferenceRxLevelPercent, soundcardRxInputLevelTrackBar.Value);
        };

        using Label soundcardRxInputLevelValueLabel = new()
        {
            Location = new Point(320, 420),
            Size = new Size(205, 24),
            TextAlign = ContentAlignment.MiddleRight
        };
        // The value label is seeded once here. After this, only the slider's ValueChanged handler
        // keeps it current.
        SetSetupValueLabel(soundcardRxInputLevelValueLabel, soundcardRxInputLevelTrackBar.Value, "%");

        using Label soundcardTxLevelLabel = new()
        {
            Text = "TX level:",
            Location = new Point(16, 454),
            Size = new Size(105, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TrackBar soundcardTxLevelTrackBar = new()
        {
            Location = new Point(146, 448),
            Size = new Size(170, 38)
        };
        // The TX level slider starts at 1, not 0, so the transmit level can never be set to zero
        // from this dialog. Its ticks fall every 5.
        ConfigureSetupTrackBar(soundcardTxLevelTrackBar, GetSoundcardTxAudioLevelPercent(), minimum: 1, maximum: 100, largeChange: 10, smallChange: 1, tickFrequency: 5);

        using Label soundcardTxLevelValueLabel = new()
        {
            Location = new Point(320, 454),
            Size = new Size(205, 24),
            TextAlign = ContentAlignment.MiddleRight
        };
        SetSetupValueLabel(soundcardTxLevelValueLabel, soundcardTxLevelTrackBar.Value, "%");

        using Label soundcardDcdOnLabel = new()
        {
            Text = $"DCD ON level ({SoundcardDcdOnLevelDefault}):",
            Location = new Point(16, 488),
            Size = new Size(128, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TrackBar soundcardDcdOnTrackBar = new()
        {
            Location = new Point(146, 482),
            Size = new Size(170, 38)
        };
        // The DCD ON threshold uses a 0 to 100 scale. Its starting value comes from the same
        // getter that seeded the meter's on-threshold marker.
        ConfigureSetupTrackBar(soundcardDcdOnTrackBar, GetSoundcardDcdOnLevel(), minimum: 0, maximum: 100, largeChange: 10, smallChange: 1, tickFrequency: 5);

        using Label soundcardDcdOnValueLabel = new()
        {
            Location = new Point(320, 488),
            Size = new Size(205, 24),
            TextAlign = ContentAlignment.MiddleRight
        };
        // The DCD labels are shown without a unit suffix, unlike the two percent labels.
        SetSetupValueLabel(soundcardDcdOnValueLabel, soundcardDcdOnTrackBar.Value);

        using Label soundcardDcdOffLabel = new()
        {
            Text = $"DCD OFF level ({SoundcardDcdOffLevelDefault}):",
            Location = new Point(16, 522),
            Size = new Size(128, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TrackBar soundcardDcdOffTrackBar = new()
        {
            Location = new Point(146, 516),
            Size = new Size(170, 38)
        };
        // The DCD OFF threshold uses the same 0 to 100 range and is seeded from the getter used
        // for the meter's off-threshold marker.
        ConfigureSetupTrackBar(soundcardDcdOffTrackBar, GetSoundcardDcdOffLevel(), minimum: 0, maximum: 100, largeChange: 10, smallChange: 1, tickFrequency: 5);

        using Label soundcardDcdOffValueLabel = new()
        {
            Location = new Point(320, 522),
            Size = new Size(205, 24),
            TextAlign = ContentAlignment.MiddleRight
        };
        // The OFF value label is seeded the same way as the ON label above.
        SetSetupValueLabel(soundcardDcdOffValueLabel, soundcardDcdOffTrackBar.Value);
        // Runs only after both DCD sliders are seeded, so the meter's markers match the slider
        // positions. Each DCD handler below repeats this call to keep them in step.
        SynchronizeSetupSoundcardThresholdMarkers(setupSoundcardLevelBar, soundcardDcdOnTrackBar, soundcardDcdOffTrackBar);

        using System.Windows.Forms.Timer setupSoundcardLevelTimer = new()
        {
            Interval = 150,
        };

        using Button soundcardTestToneButton = new()
        {
            Text = "1800Hz (PTT)",
            Location = new Point(150, 558),
            Size = new Size(105, 28),
            Enabled = IsSoundCardModeName(tncModeComboBox.Text)
        };

        using Button refreshSoundcardDevicesButton = new()
        {
            Text = "Refresh",
            Location = new Point(265, 558),
            Size = new Size(105, 28)
        };

        using Button openTncButton = new();
        using Button closeTncButton = new();

        // The device lists are loaded before the mode state is applied. The live-apply flag is
        // still off at this point, so any text this load sets is not pushed anywhere.
        LoadSoundcardDevicesIntoComboBoxes(soundcardRxComboBox, soundcardTxComboBox);

        // The open and close buttons are passed in while they are still bare; their text and
        // position are set further down. The same long argument list is repeated in the mode, Open
        // and Close handlers, so a new mode-dependent control must be added to all five calls.
        ApplyTncModeControlState(
            tncModeComboBox,
            comPortLabel,
            comPortComboBox,
            baudLabel,
            baudComboBox,
            txDelayLabel,
            txDelayNumeric,
            tailLabel,
            tailNumeric,
            ccaCheckBox,
            openTncButton,
            closeTncButton,
            soundcardSettingsLabel,
            soundcardRxLabel,
            soundcardRxComboBox,
            soundcardTxLabel,
            soundcardTxComboBox,
            soundcardRxLevelLabel,
            setupSoundcardLevelBar,
            soundcardRxInputLevelLabel,
            soundcardRxInputLevelTrackBar,
            soundcardRxInputLevelValueLabel,
            soundcardTxLevelLabel,
            soundcardTxLevelTrackBar,
            soundcardTxLevelValueLabel,
            soundcardDcdOnLabel,
            soundcardDcdOnTrackBar,
            soundcardDcdOnValueLabel,
            soundcardDcdOffLabel,
            soundcardDcdOffTrackBar,
            soundcardDcdOffValueLabel,
            refreshSoundcardDevicesButton);

        using Label connectionSettingsLabel = new()
        {
            Text = "Connection settings (default):",
            Location = new Point(410, 18),
            Size = new Size(250, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Bolded the same way as the soundcard heading.
        connectionSettingsLabel.Font = new Font(connectionSettingsLabel.Font, FontStyle.Bold);

        using Label connectAttemptsLabel = new()
        {
            Text = "Connect attempts (3):",
            Location = new Point(410, 54),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown connectAttemptsNumeric = new()
        {
            Location = new Point(600, 54),
            Size = new Size(70, 23)
        };
        // These numerics get their range and seed value through ConfigureSetupNumeric. The TX
        // delay and tail numerics instead set Minimum and Maximum in their initializers before
        // Value, and clamp the value with ClampDecimal.
        ConfigureSetupNumeric(connectAttemptsNumeric, ConnectRetryMaxAttempts, minimum: 1, maximum: 10, increment: 1);

        using Label connectRetrySecondsLabel = new()
        {
            Text = "Connect retry sec (5):",
            Location = new Point(410, 84),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown connectRetrySecondsNumeric = new()
        {
            Location = new Point(600, 84),
            Size = new Size(70, 23)
        };
        // Retry intervals are stored in milliseconds but edited in seconds. The OK commit passes
        // the whole-second values to ApplyConnectionSetupValues.
        ConfigureSetupNumeric(connectRetrySecondsNumeric, MillisecondsToSeconds(ConnectRetryIntervalMilliseconds), minimum: 1, maximum: 600, increment: 1);

        using Label disconnectAttemptsLabel = new()
        {
            Text = "Disconnect attempts (2):",
            Location = new Point(410, 114),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown disconnectAttemptsNumeric = new()
        {
            Location = new Point(600, 114),
            Size = new Size(70, 23)
        };
        // Disconnect attempts use the same 1 to 10 range as connect attempts.
        ConfigureSetupNumeric(disconnectAttemptsNumeric, DisconnectRetryMaxAttempts, minimum: 1, maximum: 10, increment: 1);

        using Label disconnectRetrySecondsLabel = new()
        {
            Text = "Disconnect retry sec (3):",
            Location = new Point(410, 144),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown disconnectRetrySecondsNumeric = new()
        {
            Location = new Point(600, 144),
            Size = new Size(70, 23)
        };
        // The disconnect interval goes through the same milliseconds-to-seconds conversion, within
        // 1 to 600.
        ConfigureSetupNumeric(disconnectRetrySecondsNumeric, MillisecondsToSeconds(DisconnectRetryIntervalMilliseconds), minimum: 1, maximum: 600, increment: 1);

        using Label informationAttemptsLabel = new()
        {
            Text = "I retry attempts (3):",
            Location = new Point(410, 174),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown informationAttemptsNumeric = new()
        {
            Location = new Point(600, 174),
            Size = new Size(70, 23)
        };
        // Information-frame retries are capped at 10 attempts.
        ConfigureSetupNumeric(informationAttemptsNumeric, InformationRetryMaxAttempts, minimum: 1, maximum: 10, increment: 1);

        using Label informationRetrySecondsLabel = new()
        {
            Text = "I retry sec (5):",
            Location = new Point(410, 204),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown informationRetrySecondsNumeric = new()
        {
            Location = new Point(600, 204),
            Size = new Size(70, 23)
        };
        // The information retry interval is shown in seconds, from 1 to 600.
        ConfigureSetupNumeric(informationRetrySecondsNumeric, MillisecondsToSeconds(InformationRetryIntervalMilliseconds), minimum: 1, maximum: 600, increment: 1);

        using Label linkIdleSecondsLabel = new()
        {
            Text = "Link idle sec (60):",
            Location = new Point(410, 234),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown linkIdleSecondsNumeric = new()
        {
            Location = new Point(600, 234),
            Size = new Size(70, 23)
        };
        // The link timers use a floor of 5 and a step of 5, up to 3600 seconds. A value converted
        // from milliseconds that lies outside this range or step depends on ConfigureSetupNumeric.
        ConfigureSetupNumeric(linkIdleSecondsNumeric, MillisecondsToSeconds(LinkSupervisionIdleMilliseconds), minimum: 5, maximum: 3600, increment: 5);

        using Label linkCheckSecondsLabel = new()
        {
            Text = "Link check retry sec (60):",
            Location = new Point(410, 264),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown linkCheckSecondsNumeric = new()
        {
            Location = new Point(600, 264),
            Size = new Size(70, 23)
        };
        // The link check retry uses the same 5 to 3600 range as the idle timer.
        ConfigureSetupNumeric(linkCheckSecondsNumeric, MillisecondsToSeconds(LinkSupervisionRetryMilliseconds), minimum: 5, maximum: 3600, increment: 5);

        using Label messageOnlyTtlSecondsLabel = new()
        {
            Text = "Message only TTL sec (60):",
            Location = new Point(410, 294),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown messageOnlyTtlSecondsNumeric = new()
        {
            Location = new Point(600, 294),
            Size = new Size(70, 23)
        };
        // The message-only TTL is shown in seconds, with the same 5-second floor and step.
        ConfigureSetupNumeric(messageOnlyTtlSecondsNumeric, MillisecondsToSeconds(MessageOnlyTabTtlMilliseconds), minimum: 5, maximum: 3600, increment: 5);

        using Label informationQueueLimitLabel = new()
        {
            Text = "I queue limit (10):",
            Location = new Point(410, 324),
            Size = new Size(185, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown informationQueueLimitNumeric = new()
        {
            Location = new Point(600, 324),
            Size = new Size(70, 23)
        };
        // The queue limit is a plain count from 1 to 100, with no unit conversion.
        ConfigureSetupNumeric(informationQueueLimitNumeric, InformationQueueMaxMessages, minimum: 1, maximum: 100, increment: 1);

        using Label pttSettingsLabel = new()
        {
            Text = "PTT settings:",
            Location = new Point(410, 384),
            Size = new Size(250, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };
        // Bolded the same way as the other section headings.
        pttSettingsLabel.Font = new Font(pttSettingsLabel.Font, FontStyle.Bold);

        using Label pttModeLabel = new()
        {
            Text = "PTT mode:",
            Location = new Point(410, 420),
            Size = new Size(165, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox pttModeComboBox = new()
        {
            Location = new Point(575, 420),
            Size = new Size(105, 23),
            DropDownStyle = ComboBoxStyle.DropDownList
        };
        // The PTT mode list is fixed. NormalizePttModeName maps the stored mode onto one of these
        // display strings so that the assignment can select it.
        pttModeComboBox.Items.AddRange(new object[] { "None", "Serial RTS", "Serial DTR", "Soundcard GPIO - later" });
        // Set before the PTT handler is attached; the initial control state is applied explicitly
        // further down.
        pttModeComboBox.Text = NormalizePttModeName(pttMode);

        using Label pttSerialPortLabel = new()
        {
            Text = "PTT COM port:",
            Location = new Point(410, 450),
            Size = new Size(165, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using ComboBox pttSerialPortComboBox = new()
        {
            Location = new Point(575, 450),
            Size = new Size(105, 23),
            DropDownStyle = ComboBoxStyle.DropDownList,
            FlatStyle = FlatStyle.Flat
        };
        // PTT keeps its own COM port list, filled by a separate helper from the TNC port list.
        LoadActivePttComPortsIntoComboBox(pttSerialPortComboBox);

        using Label pttRxUnmuteAfterLabel = new()
        {
            Text = "RX after PTT ms:",
            Location = new Point(410, 480),
            Size = new Size(165, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using NumericUpDown pttRxUnmuteAfterNumeric = new()
        {
            Location = new Point(575, 480),
            Size = new Size(105, 23),
            Minimum = 0,
            Maximum = 2000,
            Increment = 10,
            Value = ClampDecimal(GetSoundcardRxUnmuteAfterPttMilliseconds(), 0, 2000)
        };

        // Initialised because the && below may skip the call. The compiler needs both values
        // definitely assigned before the text-box initializers read them.
        double setupAprsLatitude = 0.0;
        double setupAprsLongitude = 0.0;
        // The GPS position is used only when there is a fix and parsing succeeds. Otherwise the
        // boxes show the stored manual strings and stay editable. With GPS, the values are
        // formatted in invariant culture to six decimals, so 52.5 shows as 52.500000 whatever the
        // locale.
        bool setupManualAprsUsesGpsAverage = gpsHasFix && TryParseGpsCoordinates(out setupAprsLatitude, out setupAprsLongitude);

        using Label setupManualLatitudeLabel = new()
        {
            Text = setupManualAprsUsesGpsAverage ? "GPS latitude:" : "Manual latitude:",
            Location = new Point(410, 535),
            Size = new Size(165, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TextBox setupManualLatitudeTextBox = new()
        {
            Location = new Point(575, 535),
            Size = new Size(105, 23),
            Text = setupManualAprsUsesGpsAverage
                ? setupAprsLatitude.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)
                : aprsManualLatitudeText,
            ReadOnly = setupManualAprsUsesGpsAverage,
            Enabled = !setupManualAprsUsesGpsAverage,
            BackColor = setupManualAprsUsesGpsAverage ? SystemColors.Control : Color.White
        };

        using Label setupManualLongitudeLabel = new()
        {
            Text = setupManualAprsUsesGpsAverage ? "GPS longitude:" : "Manual longitude:",
            Location = new Point(410, 565),
            Size = new Size(165, 24),
            TextAlign = ContentAlignment.MiddleLeft
        };

        using TextBox setupManualLongitudeTextBox = new()
        {
            Location = new Point(575, 565),
            Size = new Size(105, 23),
            Text = setupManualAprsUsesGpsAverage
                ? setupAprsLongitude.ToString("0.000000", System.Globalization.CultureInfo.InvariantCulture)
                : aprsManualLongitudeText,
            ReadOnly = setupManualAprsUsesGpsAverage,
            Enabled = !setupManualAprsUsesGpsAverage,
            BackColor = setupManualAprsUsesGpsAverage ? SystemColors.Control : Color.White
        };

        // Sets the PTT port controls' state once here for the initial mode. The PTT handler
        // repeats it on each change.
        ApplyPttModeControlState(pttModeComboBox, pttSerialPortLabel, pttSerialPortComboBox);

        // The action buttons go on the form itself, below the panel, so they stay put apart from
        // the panel's contents.
        openTncButton.Text = "Open TNC";
        // At y 648 they sit below the 620-pixel-high panel, which starts at y 5.
        openTncButton.Location = new Point(5, 648);
        openTncButton.Size = new Size(104, 28);

        // Close gets its text here, and its enabled state is computed next from the current mode
        // and interface.
        closeTncButton.Text = "Close TNC";
        closeTncButton.Location = new Point(124, 648);
        closeTncButton.Size = new Size(104, 28);
        // Close is enabled only when both the mode shown in the combo and the saved mode are KISS
        // modes and the interface is open. The Close handler checks the same two mode names.
        closeTncButton.Enabled = IsKissTncModeName(tncModeComboBox.Text) && IsKissTncModeName(selectedTncMode) && IsCurrentTncInterfaceOpen();
        // A gray foreground is set by hand to match the enabled state.
        closeTncButton.ForeColor = closeTncButton.Enabled ? Color.Black : Color.Gray;

        using Button okButton = new()
        {
            Text = "OK",
            Location = new Point(536, 648),
            Size = new Size(76, 28),
            DialogResult = DialogResult.OK
        };

        using Button cancelButton = new()
        {
            Text = "Cancel",
            Location = new Point(624, 648),
            Size = new Size(76, 28),
            DialogResult = DialogResult.Cancel
        };

        // Attached only after every control is seeded, so the initial assignments above do not run
        // this logic.
        tncModeComboBox.SelectedIndexChanged += (_, _) =>
        {
            // If a disabled mode is chosen, the combo is reset to the selectable fallback of the
            // saved mode.
            if (IsDisabledTncModeName(tncModeComboBox.Text))
            {
                // Setting Text can raise this event again with the fallback mode. That invocation
                // then does the full update.
                tncModeComboBox.Text = GetSelectableTncModeFallback(selectedTncMode);
                // The return keeps this call from preparing or applying the disabled mode.
                return;
            }

            // The mode change is prepared before the controls are re-laid out for the new mode.
            PrepareTncModeChangeBeforeApply(tncModeComboBox.Text);

            // The controls are re-enabled or disabled for the newly chosen mode.
            ApplyTncModeControlState(
                tncModeComboBox,
                comPortLabel,
                comPortComboBox,
                baudLabel,
                baudComboBox,
                txDelayLabel,
                txDelayNumeric,
                tailLabel,
                tailNumeric,
                ccaCheckBox,
                openTncButton,
                closeTncButton,
                soundcardSettingsLabel,
                soundcardRxLabel,
                soundcardRxComboBox,
                soundcardTxLabel,
                soundcardTxComboBox,
                soundcardRxLevelLabel,
                setupSoundcardLevelBar,
                soundcardRxInputLevelLabel,
                soundcardRxInputLevelTrackBar,
                soundcardRxInputLevelValueLabel,
                soundcardTxLevelLabel,
                soundcardTxLevelTrackBar,
                soundcardTxLevelValueLabel,
                soundcardDcdOnLabel,
                soundcardDcdOnTrackBar,
                soundcardDcdOnValueLabel,
                soundcardDcdOffLabel,
                soundcardDcdOffTrackBar,
                soundcardDcdOffValueLabel,
                refreshSoundcardDevicesButton);

            // Devices are reloaded only when switching into a soundcard mode, so that a device
            // plugged in since the dialog opened shows up.
            if (IsSoundCardModeName(tncModeComboBox.Text))
            {
                // The live-apply flag is on by now, so any text change this reload causes can push
                // soundcard values.
                LoadSoundcardDevicesIntoComboBoxes(soundcardRxComboBox, soundcardTxComboBox);
            }

            // The test tone button follows the mode, just as its initial Enabled did.
            soundcardTestToneButton.Enabled = IsSoundCardModeName(tncModeComboBox.Text);
        };


        // Only the PTT port controls depend on the PTT mode, so nothing else is touched here.
        pttModeComboBox.SelectedIndexChanged += (_, _) =>
        {
            ApplyPttModeControlState(pttModeComboBox, pttSerialPortLabel, pttSerialPortComboBox);
        };
        // Starts false so that setting up controls never pushes values. It is set true only just
        // before the dialog is shown.
        bool soundcardLiveApplyEnabled = false;
        // The bool asks for the open soundcard interface to be restarted. It is true only for
        // device picks from the lists; typed text and slider moves pass false.
        Action<bool> applyLiveSoundcardSetup = restartOpenSoundcardInterface =>
        {
            // While the flag is off, changes are ignored silently rather than queued.
            if (!soundcardLiveApplyEnabled)
                return;

            // All six soundcard values are sent together from their controls, so each handler
            // pushes a full, consistent set.
            ApplyLiveSoundcardSetupValues(
                soundcardRxComboBox.Text,
                soundcardTxComboBox.Text,
                soundcardRxInputLevelTrackBar.Value,
                soundcardTxLevelTrackBar.Value,
                soundcardDcdOnTrackBar.Value,
                soundcardDcdOffTrackBar.Value,
                restartOpenSoundcardInterface);
        };

        // Picking a device from the list requests a restart, since the device itself changed.
        soundcardRxComboBox.SelectedIndexChanged += (_, _) => applyLiveSoundcardSetup(true);
        // Typing into the editable combo does not restart. A list pick can raise both events, once
        // with each flag.
        soundcardRxComboBox.TextChanged += (_, _) => applyLiveSoundcardSetup(false);
        soundcardTxComboBox.SelectedIndexChanged += (_, _) => applyLiveSoundcardSetup(true);
        soundcardTxComboBox.TextChanged += (_, _) => applyLiveSoundcardSetup(false);
        // The RX level change updates, in order, its label, the rescaled average marker, and then
        // the live values.
        soundcardRxInputLevelTrackBar.ValueChanged += (_, _) =>
        {
            // Keeps the percent label in step with the slider.
            SetSetupValueLabel(soundcardRxInputLevelValueLabel, soundcardRxInputLevelTrackBar.Value, "%");
            // Rescales the average marker to the new slider position without waiting for the next
            // measurement.
            updateSetupSoundcardAverageMarker();
            // The RX level is pushed live without restarting the interface.
            applyLiveSoundcardSetup(false);
        };
        // The TX level updates only its label and the live values; no meter marker depends on it.
        soundcardTxLevelTrackBar.ValueChanged += (_, _) =>
        {
            // Keeps the TX percent label current.
            SetSetupValueLabel(soundcardTxLevelValueLabel, soundcardTxLevelTrackBar.Value, "%");
            // The TX level is pushed live without restarting the interface.
            applyLiveSoundcardSetup(false);
        };
        // A DCD ON change also moves the meter's threshold markers.
        soundcardDcdOnTrackBar.ValueChanged += (_, _) =>
        {
            SetSetupValueLabel(soundcardDcdOnValueLabel, soundcardDcdOnTrackBar.Value);
            // Both sliders are passed, so each threshold marker is set from its own slider.
            SynchronizeSetupSoundcardThresholdMarkers(setupSoundcardLevelBar, soundcardDcdOnTrackBar, soundcardDcdOffTrackBar);
            applyLiveSoundcardSetup(false);
        };
        // A DCD OFF change follows the same sequence as DCD ON.
        soundcardDcdOffTrackBar.ValueChanged += (_, _) =>
        {
            SetSetupValueLabel(soundcardDcdOffValueLabel, soundcardDcdOffTrackBar.Value);
            // Both markers are refreshed from the two sliders again.
            SynchronizeSetupSoundcardThresholdMarkers(setupSoundcardLevelBar, soundcardDcdOnTrackBar, soundcardDcdOffTrackBar);
            applyLiveSoundcardSetup(false);
        };
        // The Windows Forms timer ticks on the UI thread, so the handler can update controls
        // directly every 150 ms.
        setupSoundcardLevelTimer.Tick += (_, _) =>
        {
            // The meter is refreshed first, then the average marker.
            UpdateSetupSoundcardLevelBar(tncModeComboBox, setupSoundcardLevelBar);
            updateSetupSoundcardAverageMarker();
        };
        // Stops the timer and any test tone once the dialog closes. The controls stay alive until
        // this method ends, after the commit below.
        setupForm.FormClosed += (_, _) =>
        {
            // Stops meter updates on the closed dialog before the commit runs.
            setupSoundcardLevelTimer.Stop();
            // Any running tone is stopped on close, whether the dialog closed through OK or
            // Cancel.
            StopSoundcardSetupTestTone();
        };
        // Before toggling the tone, the devices, TX level, RX level and PTT settings are applied.
        // The DCD thresholds and the RX-after-PTT delay are not applied here.
        soundcardTestToneButton.Click += (_, _) =>
        {
            ApplySoundcardSetupValues(soundcardRxComboBox.Text, soundcardTxComboBox.Text, soundcardTxLevelTrackBar.Value);
            ApplySoundcardRxInputLevelSetupValue(soundcardRxInputLevelTrackBar.Value);
            ApplyPttSetupValues(pttModeComboBox.Text, pttSerialPortComboBox.Text);
            // Toggles the tone, so a second click stops it, as do focus leaving the button and the
            // dialog deactivating.
            ToggleSoundcardSetupTestTone();
        };
        // Moving focus off the button, for example by tabbing, stops the tone.
        soundcardTestToneButton.Leave += (_, _) => StopSoundcardSetupTestTone();
        // Switching to another window also stops the tone.
        setupForm.Deactivate += (_, _) => StopSoundcardSetupTestTone();


        // Saves the TNC, soundcard, PTT and position values, then opens the interface. Connection
        // settings are saved only on OK.
        openTncButton.Click += (_, _) =>
        {
            // Does nothing for modes that are not KISS modes.
            if (!IsKissTncModeName(tncModeComboBox.Text))
                return;

            // The saves are grouped inside one batch.
            BeginSetupBatchSave();
            // The finally ends the batch even if one of the Apply calls throws.
            try
            {
                // The combo text and numeric values are converted to their stored types here.
                ApplySetupValues(localCallsignTextBox.Text, comPortComboBox.Text, baudComboBox.Text, tncModeComboBox.Text, (int)txDelayNumeric.Value, (int)tailNumeric.Value, ccaCheckBox.Checked);
                // The soundcard devices and TX level are saved together.
                ApplySoundcardSetupValues(soundcardRxComboBox.Text, soundcardTxComboBox.Text, soundcardTxLevelTrackBar.Value);
                // The RX input level is saved with the other soundcard values.
                ApplySoundcardRxInputLevelSetupValue(soundcardRxInputLevelTrackBar.Value);
                // The DCD thresholds are included in this save, though the test tone button does
                // not push them.
                ApplySoundcardDcdThresholdSetupValues(soundcardDcdOnTrackBar.Value, soundcardDcdOffTrackBar.Value);
                // The RX-after-PTT delay is included in this save.
                ApplySoundcardRxUnmuteAfterPttSetupValue((int)pttRxUnmuteAfterNumeric.Value);
                // PTT mode and port are saved from the combo texts.
                ApplyPttSetupValues(pttModeComboBox.Text, pttSerialPortComboBox.Text);
                // The text boxes themselves are passed, so the read-only GPS case is visible to
                // the save.
                ApplySetupManualAprsPositionValues(setupManualLatitudeTextBox, setupManualLongitudeTextBox);
            }
            finally
            {
                // Runs after every Apply call, or after the one that throws.
                EndSetupBatchSave("Setup saved");
            }

            // A soundcard interface is opened straight away, with no COM port check.
            if (IsSoundcardTncInterfaceSelected())
            {
                // The interface is opened first so that the control state below reflects the new
                // open state.
                OpenCurrentTncInterface();
                ApplyTncModeControlState(
                    tncModeComboBox,
                    comPortLabel,
                    comPortComboBox,
                    baudLabel,
                    baudComboBox,
                    txDelayLabel,
                    txDelayNumeric,
                    tailLabel,
                    tailNumeric,
                    ccaCheckBox,
                    openTncButton,
                    closeTncButton,
                    soundcardSettingsLabel,
                    soundcardRxLabel,
                    soundcardRxComboBox,
                    soundcardTxLabel,
                    soundcardTxComboBox,
                    soundcardRxLevelLabel,
                    setupSoundcardLevelBar,
                    soundcardRxInputLevelLabel,
                    soundcardRxInputLevelTrackBar,
                    soundcardRxInputLevelValueLabel,
                    soundcardTxLevelLabel,
                    soundcardTxLevelTrackBar,
                    soundcardTxLevelValueLabel,
                    soundcardDcdOnLabel,
                    soundcardDcdOnTrackBar,
                    soundcardDcdOnValueLabel,
                    soundcardDcdOffLabel,
                    soundcardDcdOffTrackBar,
                    soundcardDcdOffValueLabel,
                    refreshSoundcardDevicesButton);
                // The return keeps the serial check below from running for the soundcard path.
                return;
            }

            // For serial KISS with no port chosen, a warning is shown instead of opening. The
            // values above stay saved.
            if (IsSerialKissTncInterfaceActive() && string.IsNullOrWhiteSpace(comPortComboBox.Text))
            {
                // The warning box is owned by the main form, not by the setup dialog.
                MessageBox.Show(this,
                    "No active COM port is available.",
                    "WeltaTec",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                // Nothing is opened when no COM port is chosen.
                return;
            }

            // Same sequence as the soundcard path: open first, then refresh the controls from the
            // new state.
            OpenCurrentTncInterface();
            // The control state is refreshed so that Open and Close reflect the new state.
            ApplyTncModeControlState(
                tncModeComboBox,
                comPortLabel,
                comPortComboBox,
                baudLabel,
                baudComboBox,
                txDelayLabel,
                txDelayNumeric,
                tailLabel,
                tailNumeric,
                ccaCheckBox,
                openTncButton,
                closeTncButton,
                soundcardSettingsLabel,
                soundcardRxLabel,
                soundcardRxComboBox,
                soundcardTxLabel,
                soundcardTxComboBox,
                soundcardRxLevelLabel,
                setupSoundcardLevelBar,
                soundcardRxInputLevelLabel,
                soundcardRxInputLevelTrackBar,
                soundcardRxInputLevelValueLabel,
                soundcardTxLevelLabel,
                soundcardTxLevelTrackBar,
                soundcardTxLevelValueLabel,
                soundcardDcdOnLabel,
                soundcardDcdOnTrackBar,
                soundcardDcdOnValueLabel,
                soundcardDcdOffLabel,
                soundcardDcdOffTrackBar,
                soundcardDcdOffValueLabel,
                refreshSoundcardDevicesButton);
        };

        // Lets the user re-scan audio devices without changing mode. The live-apply flag is on, so
        // changed texts can push values.
        refreshSoundcardDevicesButton.Click += (_, _) =>
        {
            // Refreshes both device lists together.
            LoadSoundcardDevicesIntoComboBoxes(soundcardRxComboBox, soundcardTxComboBox);
        };

        // Closing needs the same double KISS check used to enable the button.
        closeTncButton.Click += (_, _) =>
        {
            // Does nothing unless both the mode shown in the combo and the saved mode are KISS
            // modes.
            if (!IsKissTncModeName(tncModeComboBox.Text) || !IsKissTncModeName(selectedTncMode))
                return;

            // Closes the interfaces, then the control state below is refreshed.
            CloseAllTncInterfacesFromSetup();

            // The control state is refreshed after closing, just as after opening.
            ApplyTncModeControlState(
                tncModeComboBox,
                comPortLabel,
                comPortComboBox,
                baudLabel,
                baudComboBox,
                txDelayLabel,
                txDelayNumeric,
                tailLabel,
                tailNumeric,
                ccaCheckBox,
                openTncButton,
                closeTncButton,
                soundcardSettingsLabel,
                soundcardRxLabel,
                soundcardRxComboBox,
                soundcardTxLabel,
                soundcardTxComboBox,
                soundcardRxLevelLabel,
                setupSoundcardLevelBar,
                soundcardRxInputLevelLabel,
                soundcardRxInputLevelTrackBar,
                soundcardRxInputLevelValueLabel,
                soundcardTxLevelLabel,
                soundcardTxLevelTrackBar,
                soundcardTxLevelValueLabel,
                soundcardDcdOnLabel,
                soundcardDcdOnTrackBar,
                soundcardDcdOnValueLabel,
                soundcardDcdOffLabel,
                soundcardDcdOffTrackBar,
                soundcardDcdOffValueLabel,
                refreshSoundcardDevicesButton);
        };

        // Controls are added to the panel from the left column to the right one, in the order they
        // were built.
        dialogContent.Controls.Add(callsignLabel);
        dialogContent.Controls.Add(localCallsignTextBox);
        dialogContent.Controls.Add(comPortLabel);
        dialogContent.Controls.Add(comPortComboBox);
        dialogContent.Controls.Add(baudLabel);
        dialogContent.Controls.Add(baudComboBox);
        dialogContent.Controls.Add(tncModeLabel);
        dialogContent.Controls.Add(tncModeComboBox);
        dialogContent.Controls.Add(txDelayLabel);
        dialogContent.Controls.Add(txDelayNumeric);
        dialogContent.Controls.Add(tailLabel);
        dialogContent.Controls.Add(tailNumeric);
        dialogContent.Controls.Add(ccaCheckBox);
        dialogContent.Controls.Add(soundcardSettingsLabel);
        dialogContent.Controls.Add(soundcardRxLabel);
        dialogContent.Controls.Add(soundcardRxComboBox);
        dialogContent.Controls.Add(soundcardTxLabel);
        dialogContent.Controls.Add(soundcardTxComboBox);
        dialogContent.Controls.Add(soundcardRxLevelLabel);
        dialogContent.Controls.Add(setupSoundcardLevelBar);
        dialogContent.Controls.Add(soundcardRxInputLevelLabel);
        dialogContent.Controls.Add(soundcardRxInputLevelTrackBar);
        dialogContent.Controls.Add(soundcardRxInputLevelValueLabel);
        dialogContent.Controls.Add(soundcardTxLevelLabel);
        dialogContent.Controls.Add(soundcardTxLevelTrackBar);
        dialogContent.Controls.Add(soundcardTxLevelValueLabel);
        dialogContent.Controls.Add(soundcardDcdOnLabel);
        dialogContent.Controls.Add(soundcardDcdOnTrackBar);
        dialogContent.Controls.Add(soundcardDcdOnValueLabel);
        dialogContent.Controls.Add(soundcardDcdOffLabel);
        dialogContent.Controls.Add(soundcardDcdOffTrackBar);
        dialogContent.Controls.Add(soundcardDcdOffValueLabel);
        // The test tone and refresh buttons sit under the soundcard section inside the panel.
        dialogContent.Controls.Add(soundcardTestToneButton);
        dialogContent.Controls.Add(refreshSoundcardDevicesButton);
        dialogContent.Controls.Add(connectionSettingsLabel);
        dialogContent.Controls.Add(connectAttemptsLabel);
        dialogContent.Controls.Add(connectAttemptsNumeric);
        dialogContent.Controls.Add(connectRetrySecondsLabel);
        dialogContent.Controls.Add(connectRetrySecondsNumeric);
        dialogContent.Controls.Add(disconnectAttemptsLabel);
        dialogContent.Controls.Add(disconnectAttemptsNumeric);
        dialogContent.Controls.Add(disconnectRetrySecondsLabel);
        dialogContent.Controls.Add(disconnectRetrySecondsNumeric);
        dialogContent.Controls.Add(informationAttemptsLabel);
        dialogContent.Controls.Add(informationAttemptsNumeric);
        dialogContent.Controls.Add(informationRetrySecondsLabel);
        dialogContent.Controls.Add(informationRetrySecondsNumeric);
        dialogContent.Controls.Add(linkIdleSecondsLabel);
        dialogContent.Controls.Add(linkIdleSecondsNumeric);
        dialogContent.Controls.Add(linkCheckSecondsLabel);
        dialogContent.Controls.Add(linkCheckSecondsNumeric);
        dialogContent.Controls.Add(messageOnlyTtlSecondsLabel);
        dialogContent.Controls.Add(messageOnlyTtlSecondsNumeric);
        dialogContent.Controls.Add(informationQueueLimitLabel);
        dialogContent.Controls.Add(informationQueueLimitNumeric);
        // The PTT section follows the connection settings in the right column.
        dialogContent.Controls.Add(pttSettingsLabel);
        dialogContent.Controls.Add(pttModeLabel);
        dialogContent.Controls.Add(pttModeComboBox);
        dialogContent.Controls.Add(pttSerialPortLabel);
        dialogContent.Controls.Add(pttSerialPortComboBox);
        dialogContent.Controls.Add(pttRxUnmuteAfterLabel);
        dialogContent.Controls.Add(pttRxUnmuteAfterNumeric);
        // The position boxes come last in the right column.
        dialogContent.Controls.Add(setupManualLatitudeLabel);
        dialogContent.Controls.Add(setupManualLatitudeTextBox);
        dialogContent.Controls.Add(setupManualLongitudeLabel);
        dialogContent.Controls.Add(setupManualLongitudeTextBox);

        // The panel and the four bottom buttons are the form's only direct children.
        setupForm.Controls.Add(dialogContent);
        setupForm.Controls.Add(openTncButton);
        setupForm.Controls.Add(closeTncButton);
        setupForm.Controls.Add(okButton);
        setupForm.Controls.Add(cancelButton);
        // Enter and Escape map to OK and Cancel. The buttons' DialogResult closes the dialog with
        // that result.
        setupForm.AcceptButton = okButton;
        setupForm.CancelButton = cancelButton;

        // The meter and marker are drawn once before the timer starts, so the bar does not sit
        // empty for the first interval.
        UpdateSetupSoundcardLevelBar(tncModeComboBox, setupSoundcardLevelBar);
        updateSetupSoundcardAverageMarker();
        // The timer starts before the dialog opens, and the close handler stops it.
        setupSoundcardLevelTimer.Start();
        // Live apply is enabled last, after all seeding and device loading.
        soundcardLiveApplyEnabled = true;

        // On Cancel or a window close, the method returns without committing. Values already
        // pushed live or saved by Open TNC are not rolled back.
        if (setupForm.ShowDialog(this) != DialogResult.OK)
            return;

        // The OK commit repeats the Open TNC save and adds the connection settings.
        BeginSetupBatchSave();
        // As with Open TNC, the finally ends the batch even if an Apply throws.
        try
        {
            // The first Apply calls match the Open TNC save one for one.
            ApplySetupValues(localCallsignTextBox.Text, comPortComboBox.Text, baudComboBox.Text, tncModeComboBox.Text, (int)txDelayNumeric.Value, (int)tailNumeric.Value, ccaCheckBox.Checked);
            ApplySoundcardSetupValues(soundcardRxComboBox.Text, soundcardTxComboBox.Text, soundcardTxLevelTrackBar.Value);
            ApplySoundcardRxInputLevelSetupValue(soundcardRxInputLevelTrackBar.Value);
            ApplySoundcardDcdThresholdSetupValues(soundcardDcdOnTrackBar.Value, soundcardDcdOffTrackBar.Value);
            ApplySoundcardRxUnmuteAfterPttSetupValue((int)pttRxUnmuteAfterNumeric.Value);
            ApplyPttSetupValues(pttModeComboBox.Text, pttSerialPortComboBox.Text);
            // The manual position is committed from the same boxes, which were read-only when GPS
            // was used.
            ApplySetupManualAprsPositionValues(setupManualLatitudeTextBox, setupManualLongitudeTextBox);
            // Connection values are committed only here, as whole seconds and counts taken from
            // the numerics.
            ApplyConnectionSetupValues(
                (int)connectAttemptsNumeric.Value,
                (int)connectRetrySecondsNumeric.Value,
                (int)disconnectAttemptsNumeric.Value,
                (int)disconnectRetrySecondsNumeric.Value,
                (int)informationAttemptsNumeric.Value,
                (int)informationRetrySecondsNumeric.Value,
                (int)linkIdleSecondsNumeric.Value,
                (int)linkCheckSecondsNumeric.Value,
                (int)messageOnlyTtlSecondsNumeric.Value,
                (int)informationQueueLimitNumeric.Value);
        }
        finally
        {
            // Ends the batch with the same message as the Open TNC save.
            EndSetupBatchSave("Setup saved");
        }

        // Runs after the batch save so that the interface status reflects the committed settings.
        SynchronizeCurrentTncInterfaceStatus();
    }
}
