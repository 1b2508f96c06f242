/*
 * Tracks the sound-card receive path's carrier-detect state, input level and decoder counters, and
 * turns them into status-bar and diagnostic text. Input levels drive DCD through separate on and
 * off thresholds. While DCD is on, level samples build a per-burst average that is finalized when
 * DCD turns off. Before the four decoding stages are reset, their counters are scored and
 * summarized into a last-burst record, so the summary has to be taken first. The full runtime
 * reset clears all of this state together.
 */
namespace PacketConsolePro;

public partial class Form1
{
	private void ResetSoundcardDemodulationPathIfNeeded()
	{
		// If no stage has processed anything since its last reset, there is no burst to summarize
		// or capture to finish, so the reset is skipped.
		if (soundcardAfskPllDemodulator.TotalSamplesProcessed == 0 &&
		    soundcardAfskSymbolClock.TotalSymbolsProcessed == 0 &&
		    soundcardAfskNrziDecoder.TotalBits == 0 &&
		    soundcardAx25BitstreamDecoder.TotalBitsProcessed == 0)
		{
			return;
		}

		// The summary reads the stage counters, so it must run before the Reset calls below clear
		// them.
		UpdateSoundcardLastBurstSummary("gate closed");
		FinishSoundcardRawCaptureIfNeeded("gate closed");

		soundcardAfskPllDemodulator.Reset();
		soundcardAfskSymbolClock.Reset();
		soundcardAfskNrziDecoder.Reset();
		soundcardAx25BitstreamDecoder.Reset();
	}

	/// <summary>
	/// Keeps the most informative recent burst. A new summary replaces the stored one unless it
	/// scores lower and the stored one is at most 10 seconds old. For example, a stored score of
	/// 41000 from 3 s ago survives a new score of 1200, but a new 1200 replaces it once the stored
	/// one is 11 s old.
	/// </summary>
	private void UpdateSoundcardLastBurstSummary(string reason)
	{
		int burstScore = CalculateSoundcardBurstScore();
		// A zero score means nothing worth recording, including the single-flag case that
		// CalculateSoundcardBurstScore forces to zero.
		if (burstScore <= 0)
		{
			return;
		}

		if (lastSoundcardBurstUtc != DateTime.MinValue &&
		    burstScore < lastSoundcardBurstScore &&
		    (DateTime.UtcNow - lastSoundcardBurstUtc).TotalSeconds <= 10.0)
		{
			return;
		}

		lastSoundcardBurstUtc = DateTime.UtcNow;
		lastSoundcardBurstScore = burstScore;
		// One long comma-separated line of every decoder counter and last-candidate detail. It is
		// shown later by BuildSoundcardLastBurstDiagnosticText, both in the diagnostic status and
		// in the DCD-off log line.
		lastSoundcardBurstSummary =
			$"{reason}, score {burstScore}" +
			$", pll blocks {soundcardAfskPllDemodulator.TotalBlocksProcessed}" +
			$", pll samples {soundcardAfskPllDemodulator.TotalSamplesProcessed}" +
			$", symbols {soundcardAfskSymbolClock.TotalSymbolsProcessed}" +
			$", phase scan {soundcardAfskSymbolClock.BuildPhaseScanText()}" +
			$", bits {soundcardAfskNrziDecoder.TotalBits}" +
			$", flags {soundcardAx25BitstreamDecoder.FlagsSeen}" +
			$", fuzzy {soundcardAx25BitstreamDecoder.FuzzyFlagsSeen}" +
			$", shadow {soundcardAx25BitstreamDecoder.FlagShadowFrames}" +
			$", fuzzy ignored {soundcardAx25BitstreamDecoder.FuzzyFlagsIgnored}" +
			$", frames {soundcardAx25BitstreamDecoder.FrameCandidates}" +
			$", bytes {soundcardAx25BitstreamDecoder.BytesCollected}" +
			$", abort {soundcardAx25BitstreamDecoder.AbortedFrames}" +
			$", abort cand {soundcardAx25BitstreamDecoder.AbortFrameCandidates}" +
			$", long1 {soundcardAx25BitstreamDecoder.LongOneRuns}" +
			$", max1 {soundcardAx25BitstreamDecoder.LongestOneRun}" +
			$", short {soundcardAx25BitstreamDecoder.ShortFrames}" +
			$", gap last {soundcardAx25BitstreamDecoder.LastFlagGapBits}" +
			$", gap min {soundcardAx25BitstreamDecoder.ShortestFlagGapBits}" +
			$", gap max {soundcardAx25BitstreamDecoder.LongestFlagGapBits}" +
			$", wide {soundcardAx25BitstreamDecoder.WideFlagGaps}" +
			$", wide raw {soundcardAx25BitstreamDecoder.LastWideRawGapBits}" +
			$", wide bits {soundcardAx25BitstreamDecoder.LastWideDataBits}" +
			$", wide bytes {soundcardAx25BitstreamDecoder.LastWideByteCount}" +
			$", wide rem {soundcardAx25BitstreamDecoder.LastWideRemainderBits}" +
			$", wide max {soundcardAx25BitstreamDecoder.LongestWideDataBits}" +
			$", cand phase {soundcardAx25BitstreamDecoder.LastCandidatePhase}" +
			$", cand bytes {soundcardAx25BitstreamDecoder.LastCandidateBytes}" +
			$", cand rem {soundcardAx25BitstreamDecoder.LastCandidateRemainderBits}" +
			$", cand pad {soundcardAx25BitstreamDecoder.LastCandidateTailPadBits}/{soundcardAx25BitstreamDecoder.LastCandidateTailPadValue}" +
			$", cand crc {soundcardAx25BitstreamDecoder.LastCandidateCrcStatus}" +
			$", cand off {soundcardAx25BitstreamDecoder.LastCandidateOffsetBytes}" +
			$", addr score {soundcardAx25BitstreamDecoder.LastCandidateAddressScore}" +
			$", addr qual {soundcardAx25BitstreamDecoder.LastCandidateAddressQualityText}" +
			$", addr mode {soundcardAx25BitstreamDecoder.LastCandidateTransformText}" +
			$", addr {soundcardAx25BitstreamDecoder.LastCandidateAddressText}" +
			$", cand hex {soundcardAx25BitstreamDecoder.LastCandidateHex}" +
			$", pll hold {BuildSoundcardPllHoldText()}";
	}

	/// <summary>
	/// Reports the seconds since the PLL lock-hold timestamp, or "never" while that timestamp is
	/// still at its DateTime.MinValue reset value.
	/// </summary>
	private string BuildSoundcardPllHoldText()
	{
		if (lastSoundcardPllLockHoldUtc == DateTime.MinValue)
		{
			return "never";
		}

		double age = (DateTime.UtcNow - lastSoundcardPllLockHoldUtc).TotalSeconds;
		// A negative age can appear if the system clock moves backwards, so it is shown as zero.
		if (age < 0)
		{
			age = 0;
		}

		return age.ToString("0.0") + "s";
	}

	/// <summary>
	/// Ranks a burst by how far decoding got, using tiered bonuses: CRC-ok 100000; CRC-fail 50000;
	/// frame candidates 30000 plus up to 9999; wide flag gaps 10000 plus up to 9999; eight or more
	/// bytes 3000 plus up to 2999; two or more flags 1000 plus up to 999; fuzzy flags 500 plus up
	/// to 499. The caps keep each single tier below the base of the next one up.
	/// </summary>
	private int CalculateSoundcardBurstScore()
	{
		int score = 0;

		if (soundcardAx25BitstreamDecoder.CrcOkCandidates > 0)
		{
			score += 100000;
		}

		if (soundcardAx25BitstreamDecoder.CrcFailCandidates > 0)
		{
			score += 50000;
		}

		if (soundcardAx25BitstreamDecoder.FrameCandidates > 0)
		{
			// Three candidates add 30000 + 300 = 30300. At 100 candidates or more the addition
			// reaches the capped 39999.
			score += 30000 + (int)Math.Min((long)9999, soundcardAx25BitstreamDecoder.FrameCandidates * 100);
		}

		if (soundcardAx25BitstreamDecoder.WideFlagGaps > 0)
		{
			score += 10000 + Math.Min(9999, soundcardAx25BitstreamDecoder.LongestWideDataBits);
		}

		if (soundcardAx25BitstreamDecoder.BytesCollected >= 8)
		{
			score += 3000 + (int)Math.Min((long)2999, soundcardAx25BitstreamDecoder.BytesCollected);
		}

		if (soundcardAx25BitstreamDecoder.FlagsSeen >= 2)
		{
			score += 1000 + (int)Math.Min((long)999, soundcardAx25BitstreamDecoder.FlagsSeen);
		}

		if (soundcardAx25BitstreamDecoder.FuzzyFlagsSeen > 0)
		{
			score += 500 + (int)Math.Min((long)499, soundcardAx25BitstreamDecoder.FuzzyFlagsSeen);
		}

		// A single flag with no bytes collected scores zero, whatever the other tiers added, so
		// such bursts are never recorded.
		if (soundcardAx25BitstreamDecoder.FlagsSeen == 1 &&
		    soundcardAx25BitstreamDecoder.BytesCollected == 0)
		{
			score = 0;
		}

		return score;
	}

	/// <summary>
	/// MinValue makes BuildSoundcardLastBurstDiagnosticText print "last burst none". It also stops
	/// the 10-second keep rule in UpdateSoundcardLastBurstSummary from applying to the next burst.
	/// </summary>
	private void ResetSoundcardLastBurstSummary()
	{
		lastSoundcardBurstUtc = DateTime.MinValue;
		lastSoundcardBurstSummary = "none";
		lastSoundcardBurstScore = 0;
	}

	/// <summary>
	/// Applies hysteresis: DCD turns on at or above the on-level and turns off only at or below the
	/// off-level, so a level between the two keeps the current state. Turning on starts a fresh
	/// level average. Turning off finalizes that average before the OFF log line reads
	/// soundcardLastRxAverageLevel.
	/// </summary>
	private void UpdateSoundcardDcdFromInputLevel(int level)
	{
		bool previousDcd = soundcardDcdActive;

		if (!soundcardDcdActive && level >= GetSoundcardDcdOnLevel())
		{
			BeginSoundcardCurrentRxAverageLevel();
			soundcardDcdActive = true;
		}
		else if (soundcardDcdActive && level <= GetSoundcardDcdOffLevel())
		{
			soundcardDcdActive = false;
			FinishSoundcardCurrentRxAverageLevel();
		}

		// Only an actual transition stamps the change time, sets the status text and writes a
		// diagnostic log entry.
		if (previousDcd != soundcardDcdActive)
		{
			lastSoundcardDcdChangeUtc = DateTime.UtcNow;
			if (soundcardDcdActive)
			{
				soundcardLastStatus = "Sound Card RX level active";
				DiagnosticLog("DCD", $"ON; level={level}; thresholds={GetSoundcardDcdOffLevel()}/{GetSoundcardDcdOnLevel()}");
			}
			else
			{
				soundcardLastStatus = "Sound Card RX level idle";
				DiagnosticLog("DCD", $"OFF; level={level}; average={soundcardLastRxAverageLevel}; {BuildSoundcardLastBurstDiagnosticText()}");
			}
		}
	}

	private int GetSoundcardLastRxAverageLevel()
	{
		return soundcardLastRxAverageLevel;
	}

	private void BeginSoundcardCurrentRxAverageLevel()
	{
		ResetSoundcardCurrentRxAverageLevel();
	}

	/// <summary>
	/// Negative levels, which elsewhere mean no reading yet, are not counted. Values above 100 are
	/// clamped so the average stays within 0 to 100.
	/// </summary>
	private void AddSoundcardCurrentRxAverageLevelSample(int level)
	{
		if (level < 0)
		{
			return;
		}

		if (level > 100)
		{
			level = 100;
		}

		soundcardCurrentRxLevelSum += level;
		soundcardCurrentRxLevelCount++;
	}

	/// <summary>
	/// Rounds the mean of the collected samples; for example, a sum of 157 over 3 samples gives
	/// 52.33 and stores 52. With no samples, the previous average is kept.
	/// </summary>
	private void FinishSoundcardCurrentRxAverageLevel()
	{
		if (soundcardCurrentRxLevelCount > 0)
		{
			soundcardLastRxAverageLevel = (int)Math.Round((double)soundcardCurrentRxLevelSum / soundcardCurrentRxLevelCount);
		}

		ResetSoundcardCurrentRxAverageLevel();
	}

	private void ResetSoundcardCurrentRxAverageLevel()
	{
		soundcardCurrentRxLevelSum = 0;
		soundcardCurrentRxLevelCount = 0;
	}

	/// <summary>
	/// Throttles UI refreshes to at most one per 100 ms. BeginInvoke runs UpdateTncStatusLabels on
	/// the UI thread, so this can be called from other threads.
	/// </summary>
	private void RequestSoundcardLevelUiUpdate()
	{
		DateTime nowUtc = DateTime.UtcNow;

		if ((nowUtc - lastSoundcardLevelUiUpdateUtc).TotalMilliseconds < 100)
		{
			return;
		}

		lastSoundcardLevelUiUpdateUtc = nowUtc;

		try
		{
			// Posting to a disposed form or to one without a handle would throw, so those cases
			// are skipped.
			if (!IsDisposed && IsHandleCreated)
			{
				BeginInvoke(new Action(() =>
				{
					UpdateTncStatusLabels();
				}));
			}
		}
		catch
		{
			// Allow audio status updates to wind down during shutdown.
		}
	}

	/// <summary>
	/// Returns "Buffer" when another interface is selected and "Audio: TX" while transmitting.
	/// Otherwise it shows the level word, which is left out before any reading, followed by the DCD
	/// state.
	/// </summary>
	private string BuildSoundcardStatusBarText()
	{
		if (!IsSoundcardTncInterfaceSelected())
		{
			return "Buffer";
		}

		EnsureSoundcardTncBackendState();

		string dcd = soundcardDcdActive ? "DCD on" : "DCD off";
		string level = BuildSoundcardLevelStateText();

		if (soundcardTxActive)
		{
			return "Audio: TX  " + dcd;
		}

		if (level.Length == 0)
		{
			return "Audio: " + dcd;
		}

		return "Audio: " + level + "  " + dcd;
	}

	/// <summary>
	/// Checks run in this order: below the DCD off-level is "low", 85 and up is "clip", and 70 to
	/// 84 is "high". The rest is "signal" or "weak" depending on DCD, so a level of 50 with DCD off
	/// gives "weak".
	/// </summary>
	private string BuildSoundcardLevelStateText()
	{
		if (soundcardInputLevel < 0)
		{
			return string.Empty;
		}

		if (soundcardInputLevel < GetSoundcardDcdOffLevel())
		{
			return "low";
		}

		if (soundcardInputLevel >= 85)
		{
			return "clip";
		}

		if (soundcardInputLevel >= 70)
		{
			return "high";
		}

		if (soundcardDcdActive)
		{
			return "signal";
		}

		return "weak";
	}

	/// <summary>
	/// Returns -1 while the backend is closed, which means there is no level to show.
	/// </summary>
	private int GetSoundcardStatusBarLevel()
	{
		if (!soundcardBackendOpen)
		{
			return -1;
		}

		return soundcardInputLevel;
	}

	/// <summary>
	/// Builds one slash-separated line from the device names, TX settings, PTT, DCD and level
	/// state, pipeline counters, activity ages, the last-burst summary and each decoder stage's own
	/// diagnostic text.
	/// </summary>
	private string BuildSoundcardTncDiagnosticStatusText()
	{
		if (!IsSoundcardTncInterfaceSelected())
		{
			return "not selected";
		}

		EnsureSoundcardTncBackendState();

		string rxText = string.IsNullOrWhiteSpace(soundcardRxDeviceName) ? "RX Default input device" : $"RX {soundcardRxDeviceName}";
		string txText = string.IsNullOrWhiteSpace(soundcardTxDeviceName) ? "TX Default output device" : $"TX {soundcardTxDeviceName}";
		string txLevelText = $"TX level {GetSoundcardTxAudioLevelPercent()}%";
		string pttText = BuildSoundcardPttRuntimeText();
		string dcdText = BuildTncStatusDcdText();
		string txActiveText = soundcardTxActive ? "TX active" : "TX idle";
		string queueText = $"TX queue {soundcardTxQueue.Count}";
		string levelText = soundcardInputLevel < 0 ? "level waiting" : $"level {BuildSoundcardLevelStateText()}";
		string samplesText = $"samples {soundcardRxPipeline.TotalSamplesProcessed}, buffer {soundcardRxPipeline.BufferedSampleCount}";
		string channelText = "capture stereo L+R";
		string rawText = BuildSoundcardRawCaptureDiagnosticText();
		string gateText = soundcardDemodGateOpen ? "demod gate open" : "demod gate closed";
		string channelDiagnosticText = soundcardRxPipeline.BuildChannelDiagnosticText();
		string activityText = BuildSoundcardActivityDiagnosticText();
		string burstText = BuildSoundcardLastBurstDiagnosticText();
		string pllText = soundcardAfskPllDemodulator.BuildDiagnosticText();
		string clockText = soundcardAfskSymbolClock.BuildDiagnosticText();
		string nrziText = soundcardAfskNrziDecoder.BuildDiagnosticText();
		string bitstreamText = soundcardAx25BitstreamDecoder.BuildDiagnosticText();

		return $"{soundcardLastStatus} / {rxText} / {txText} / {txLevelText} / {pttText} / {levelText} / {dcdText} / {txActiveText} / {queueText} / {samplesText} / {channelText} / {rawText} / {gateText} / {channelDiagnosticText} / {activityText} / {burstText} / {pllText} / {clockText} / {nrziText} / {bitstreamText}";
	}

	private string BuildTncStatusDcdText()
	{
		if (!IsSoundcardTncInterfaceSelected())
		{
			return "n/a";
		}

		string onText = soundcardDcdActive ? "on" : "off";
		string levelText = soundcardInputLevel < 0 ? "level waiting" : "level " + soundcardInputLevel;
		return $"{onText} / {levelText} / {BuildSoundcardDcdThresholdText()}";
	}

	private string BuildSoundcardLastBurstDiagnosticText()
	{
		if (lastSoundcardBurstUtc == DateTime.MinValue)
		{
			return "last burst none";
		}

		return "last burst " + FormatSoundcardActivityAge(lastSoundcardBurstUtc) + ", " + lastSoundcardBurstSummary;
	}

	private string BuildSoundcardActivityDiagnosticText()
	{
		return "last signal " + FormatSoundcardActivityAge(lastSoundcardSignalUtc) +
		       ", dcd " + FormatSoundcardActivityAge(lastSoundcardDcdOnUtc) +
		       ", pll " + FormatSoundcardActivityAge(lastSoundcardPllLockUtc) +
		       ", flag " + FormatSoundcardActivityAge(lastSoundcardAx25FlagUtc);
	}

	/// <summary>
	/// Switches to coarser units as time grows: 4.2 s gives "4.2s ago", 37.6 s gives "38s ago", 150
	/// s gives "2.5m ago" and 5400 s gives "1.5h ago".
	/// </summary>
	private string FormatSoundcardActivityAge(DateTime activityUtc)
	{
		if (activityUtc == DateTime.MinValue)
		{
			return "never";
		}

		double seconds = (DateTime.UtcNow - activityUtc).TotalSeconds;
		if (seconds < 0)
		{
			seconds = 0;
		}

		if (seconds < 10.0)
		{
			return seconds.ToString("0.0") + "s ago";
		}

		if (seconds < 60.0)
		{
			return ((int)Math.Round(seconds)).ToString() + "s ago";
		}

		double minutes = seconds / 60.0;
		if (minutes < 60.0)
		{
			return minutes.ToString("0.0") + "m ago";
		}

		double hours = minutes / 60.0;
		return hours.ToString("0.0") + "h ago";
	}

	private void ResetSoundcardActivityTimes()
	{
		lastSoundcardSignalUtc = DateTime.MinValue;
		lastSoundcardDcdOnUtc = DateTime.MinValue;
		lastSoundcardPllLockUtc = DateTime.MinValue;
		lastSoundcardAx25FlagUtc = DateTime.MinValue;
		lastSoundcardPllLockHoldUtc = DateTime.MinValue;
	}

	/// <summary>
	/// Returns the whole sound-card path to its initial state: the monitor is stopped, the level is
	/// unknown (-1), the gate is closed and every pipeline stage is reset. Timestamps and the burst
	/// summary are cleared, the TX and test-tone flags are turned off, serial PTT is deactivated
	/// and the transmit queues are cleared. Unlike ResetSoundcardDemodulationPathIfNeeded, it takes
	/// no burst summary before resetting.
	/// </summary>
	private void ResetSoundcardTncRuntimeState()
	{
		StopSoundcardInputLevelMonitor(false);
		soundcardBackendOpen = false;
		soundcardInputLevel = -1;
		soundcardDemodGateOpen = false;
		soundcardRxPipeline.Reset();
		soundcardAfskPllDemodulator.Reset();
		soundcardAfskSymbolClock.Reset();
		soundcardAfskNrziDecoder.Reset();
		soundcardAx25BitstreamDecoder.Reset();
		ResetSoundcardActivityTimes();
		ResetSoundcardLastBurstSummary();
		lastSoundcardDcdChangeUtc = DateTime.MinValue;
		soundcardLastStatus = "Sound Card backend present, audio devices not initialized yet";
		soundcardDcdActive = false;
		soundcardTxActive = false;
		soundcardSetupTestToneActive = false;
		soundcardSetupTestToneStopRequested = false;
		DeactivateSoundcardSerialPtt();
		ClearAllTransmitQueuesForInterfaceStop();
	}
}
