/*
 * Turns KISS frames into AFSK audio and plays them on the selected sound card output, keying
 * serial PTT around each transmission. It also provides a setup test tone, fills the device combo
 * boxes and stores setup values. SendKissFrameThroughSoundcardTncBackend either starts audio at
 * once or adds the frame to soundcardTxQueue, which a 250 ms UI timer drains one frame per tick
 * while the transmitter is idle and the channel is clear. Playback runs on a thread-pool worker
 * that posts status back to the UI thread. Clearing soundcardTxActive there restarts the queue
 * timer. Status text is also held on statusConnectionLabel for six seconds by a second timer.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

namespace PacketConsolePro;

public partial class Form1 : Form
{
	/// <summary>
	/// Order of checks: a closed backend or an active test tone rejects the frame outright. A busy
	/// transmitter, frames already waiting in the queue (the frame must not overtake them) or a
	/// busy channel queue it instead. Only when all checks pass does audio start now.
	/// actualTxStarted is true only in that last case; a queued frame returns true with it false.
	/// </summary>
	private bool SendKissFrameThroughSoundcardTncBackend(OutgoingFrame frame, byte[] kissFrame, string frameType, string destination, out bool actualTxStarted)
	{
		// An out parameter must be assigned on every return path, so it starts false and only the
		// direct-start branch at the end can set it.
		actualTxStarted = false;
		// On the first call this puts the backend flags into their default state before any of
		// them are read.
		EnsureSoundcardTncBackendState();
		DiagnosticRecordRawFrame("Sound Card TX request type=" + (frameType ?? string.Empty) + " destination=" + (destination ?? string.Empty), kissFrame);
		// A closed backend drops the frame instead of queuing it, because the queue timer stops
		// draining while the backend is closed.
		if (!soundcardBackendOpen)
		{
			soundcardLastStatus = "TX blocked: Sound Card backend closed";
			soundcardTxActive = false;
			lastTncAction = "TX blocked: Sound Card backend closed";
			UpdateTncStatusLabels();
			DiagnosticLog("SOUNDCARD_TX", "Blocked because backend is closed; type=" + (frameType ?? string.Empty) + "; destination=" + (destination ?? string.Empty));
			return false;
		}
		// Uses the test-tone status setter rather than SetSoundcardTxBlockedStatus, so
		// soundcardTxActive stays set while the tone is still playing.
		if (soundcardSetupTestToneActive)
		{
			SetSoundcardPacketTxBlockedByTestToneStatus();
			DiagnosticLog("SOUNDCARD_TX", "Blocked because setup test tone is active");
			return false;
		}
		// Checking the queue count as well keeps frames in order: with two frames waiting and the
		// transmitter idle, a new frame still goes third, not first.
		if (soundcardTxActive || soundcardTxQueue.Count > 0)
		{
			return EnqueueSoundcardTxFrame(frame, kissFrame, frameType, destination, "TX queued: audio TX busy");
		}
		// A busy channel only defers the frame; the queue timer retries it once DCD and the
		// demodulator gate have both dropped.
		if (ShouldBlockSoundcardTxForBusyChannel())
		{
			return EnqueueSoundcardTxFrame(frame, kissFrame, frameType, destination, "TX queued: channel busy");
		}
		bool started = TryStartSoundcardAudioTransmit(kissFrame, frameType, destination);
		actualTxStarted = started;
		return started;
	}

	/// <summary>
	/// Builds the AFSK audio with the current level, TX delay and tail settings, then hands it to
	/// playback. Any exception from building, or the empty-audio exception from
	/// StartSoundcardAudioTransmit, clears soundcardTxActive and returns false, so callers treat
	/// the frame as not sent.
	/// </summary>
	private bool TryStartSoundcardAudioTransmit(byte[] kissFrame, string frameType, string destination)
	{
		try
		{
			SoundcardAfskTransmitResult transmitResult = soundcardAfskTransmitter.BuildTransmitAudioFromKissFrame(kissFrame, GetSoundcardTxAudioLevelPercent(), GetSoundcardTxDelayMilliseconds(), GetSoundcardTxTailMilliseconds());
			StartSoundcardAudioTransmit(transmitResult, frameType, destination);
			return true;
		}
		catch (Exception ex)
		{
			soundcardTxActive = false;
			soundcardLastStatus = "Sound Card TX audio build failed: " + ex.Message;
			lastTncAction = "Sound Card TX audio build failed";
			UpdateTncStatusLabels();
			DiagnosticRecordException("Sound Card TX audio build failed", ex);
			return false;
		}
	}

	/// <summary>
	/// Both carrier detect and an open demodulator gate count as busy. The same test is used when
	/// sending directly and when draining the queue.
	/// </summary>
	private bool ShouldBlockSoundcardTxForBusyChannel()
	{
		return soundcardDcdActive || soundcardDemodGateOpen;
	}

	/// <summary>
	/// Shared by the enqueue failures and the test-tone refusals. It clears soundcardTxActive and
	/// holds the message in the idle (green) colour.
	/// </summary>
	private void SetSoundcardTxBlockedStatus(string statusText)
	{
		soundcardTxActive = false;
		soundcardLastStatus = statusText;
		lastTncAction = statusText;
		UpdateStatusForSelectedTab();
		UpdateCurrentTncInterfaceStatusLabels();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
		HoldSoundcardTxRuntimeStatus(statusText, txActive: false);
	}

	/// <summary>
	/// Unlike SetSoundcardTxBlockedStatus, this leaves soundcardTxActive untouched and holds the
	/// text in the active colour, because the tone is still on the air.
	/// </summary>
	private void SetSoundcardPacketTxBlockedByTestToneStatus()
	{
		string text = "TX blocked: test tone active";
		soundcardLastStatus = text;
		lastTncAction = text;
		UpdateStatusForSelectedTab();
		UpdateCurrentTncInterfaceStatusLabels();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
		HoldSoundcardTxRuntimeStatus(text, txActive: true);
	}

	/// <summary>
	/// Returns false and drops the frame when it is empty or the queue has reached
	/// SoundcardTxQueueMaxFrames. Otherwise it stores a copy and starts the drain timer.
	/// </summary>
	private bool EnqueueSoundcardTxFrame(OutgoingFrame frame, byte[] kissFrame, string frameType, string destination, string reasonText)
	{
		if (kissFrame == null || kissFrame.Length == 0)
		{
			SetSoundcardTxBlockedStatus("TX blocked: empty frame");
			return false;
		}
		if (soundcardTxQueue.Count >= SoundcardTxQueueMaxFrames)
		{
			SetSoundcardTxBlockedStatus("TX blocked: queue full");
			return false;
		}
		// Copies the array so later changes by the caller to kissFrame cannot alter the frame that
		// is waiting in the queue.
		byte[] frameCopy = new byte[kissFrame.Length];
		Array.Copy(kissFrame, frameCopy, frameCopy.Length);
		soundcardTxQueue.Enqueue(new SoundcardQueuedTxFrame
		{
			KissFrame = frameCopy,
			FrameType = (string.IsNullOrWhiteSpace(frameType) ? "frame" : frameType.Trim()),
			Destination = (string.IsNullOrWhiteSpace(destination) ? string.Empty : destination.Trim()),
			Frame = frame
		});
		UpdateTransmitQueueCount();
		// Produces text such as "TX queued: channel busy (3 queued)", using the count after this
		// frame was added.
		string text = reasonText + " (" + soundcardTxQueue.Count + " queued)";
		soundcardLastStatus = text;
		lastTncAction = text;
		UpdateStatusForSelectedTab();
		UpdateCurrentTncInterfaceStatusLabels();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
		HoldSoundcardTxRuntimeStatus(text, txActive: false);
		EnsureSoundcardTxQueueTimer();
		DiagnosticLog("SOUNDCARD_TX", text + "; type=" + (frameType ?? string.Empty) + "; destination=" + (destination ?? string.Empty));
		return true;
	}

	/// <summary>
	/// Creates the timer only once, so the Tick handler is attached only once. Later calls just
	/// restart it. Being a Windows Forms timer, it raises Tick on the UI thread.
	/// </summary>
	private void EnsureSoundcardTxQueueTimer()
	{
		if (soundcardTxQueueTimer == null)
		{
			soundcardTxQueueTimer = new System.Windows.Forms.Timer();
			soundcardTxQueueTimer.Interval = 250;
			soundcardTxQueueTimer.Tick += new EventHandler(SoundcardTxQueueTimer_Tick);
		}
		if (!soundcardTxQueueTimer.Enabled)
		{
			soundcardTxQueueTimer.Start();
		}
	}

	private void SoundcardTxQueueTimer_Tick(object sender, EventArgs e)
	{
		ProcessSoundcardTxQueueIfReady();
	}

	/// <summary>
	/// Handles three cases. An empty queue stops the timer. A closed backend also stops it but
	/// keeps the frames, which wait for a later restart or ClearSoundcardTxQueue. When ready, it
	/// sends one frame. If TX is active or the channel is busy, it does nothing and the timer keeps
	/// ticking.
	/// </summary>
	private void ProcessSoundcardTxQueueIfReady()
	{
		if (soundcardTxQueue.Count == 0)
		{
			StopSoundcardTxQueueTimer();
			UpdateTransmitQueueCount();
			UpdateTncStatusLabels();
		}
		else if (!soundcardBackendOpen)
		{
			StopSoundcardTxQueueTimer();
			UpdateTransmitQueueCount();
			UpdateTncStatusLabels();
		}
		else if (!soundcardTxActive && !ShouldBlockSoundcardTxForBusyChannel())
		{
			// The frame is dequeued before the start is attempted, so a frame whose audio build
			// fails is dropped rather than retried. MarkOutgoingFrameTxStarted is then skipped for
			// it.
			SoundcardQueuedTxFrame soundcardQueuedTxFrame = soundcardTxQueue.Dequeue();
			UpdateTransmitQueueCount();
			if (TryStartSoundcardAudioTransmit(soundcardQueuedTxFrame.KissFrame, soundcardQueuedTxFrame.FrameType, soundcardQueuedTxFrame.Destination))
			{
				MarkOutgoingFrameTxStarted(soundcardQueuedTxFrame.Frame);
			}
			UpdateTncStatusLabels();
			// After a successful start, soundcardTxActive is true, so the next frame waits. The
			// end-of-TX status update restarts the timer when frames remain.
			if (soundcardTxQueue.Count == 0)
			{
				StopSoundcardTxQueueTimer();
			}
		}
	}

	private void StopSoundcardTxQueueTimer()
	{
		if (soundcardTxQueueTimer != null)
		{
			soundcardTxQueueTimer.Stop();
		}
	}

	/// <summary>
	/// Discards only the frames that are waiting; audio already handed to a playback worker keeps
	/// playing.
	/// </summary>
	private void ClearSoundcardTxQueue()
	{
		soundcardTxQueue.Clear();
		StopSoundcardTxQueueTimer();
		UpdateTransmitQueueCount();
		UpdateTncStatusLabels();
	}

	private int GetSoundcardTxQueueCount()
	{
		return soundcardTxQueue.Count;
	}

	/// <summary>
	/// Sets soundcardTxActive through the status setter before queuing the worker, so Send and the
	/// queue drain see the transmitter as busy from this moment.
	/// </summary>
	private void StartSoundcardAudioTransmit(SoundcardAfskTransmitResult transmitResult, string frameType, string destination)
	{
		if (transmitResult == null || transmitResult.PcmBytes == null || transmitResult.PcmBytes.Length == 0)
		{
			throw new InvalidOperationException("empty TX audio");
		}
		// Produces a summary such as "UI APRS, ax25 20 byte, level 50%, audio 300 ms", which the
		// worker reuses in its log and status lines.
		string summary = BuildSoundcardTxFrameText(frameType, destination) + ", ax25 " + transmitResult.Ax25ByteCount + " byte, level " + transmitResult.TxLevelPercent + "%, audio " + transmitResult.DurationMilliseconds + " ms";
		SetSoundcardTxStatusOnUiThread("Sound Card TX audio queued " + summary, txActive: true);
		DiagnosticLog("SOUNDCARD_TX", "Audio queued; " + summary + "; pcm_bytes=" + transmitResult.PcmBytes.Length);
		// The worker gets its own copy of the PCM, so nothing else can change the buffer while it
		// plays.
		byte[] pcmCopy = new byte[transmitResult.PcmBytes.Length];
		Array.Copy(transmitResult.PcmBytes, pcmCopy, pcmCopy.Length);
		ThreadPool.QueueUserWorkItem(delegate
		{
			PlaySoundcardTxAudioWorker(pcmCopy, summary);
		});
	}

	/// <summary>
	/// Example: frameType " UI " and destination "APRS" give "UI APRS". A blank type becomes
	/// "frame", and a blank destination adds nothing.
	/// </summary>
	private string BuildSoundcardTxFrameText(string frameType, string destination)
	{
		string typeText = (string.IsNullOrWhiteSpace(frameType) ? "frame" : frameType.Trim());
		string destinationText = (string.IsNullOrWhiteSpace(destination) ? "" : (" " + destination.Trim()));
		return typeText + destinationText;
	}

	private void ToggleSoundcardSetupTestTone()
	{
		if (soundcardSetupTestToneActive)
		{
			StopSoundcardSetupTestTone();
		}
		else
		{
			StartSoundcardSetupTestTone();
		}
	}

	/// <summary>
	/// Tries to open a closed backend first. It refuses the tone if the backend stays closed or a
	/// transmission is running.
	/// </summary>
	private void StartSoundcardSetupTestTone()
	{
		EnsureSoundcardTncBackendState();
		if (!soundcardBackendOpen)
		{
			OpenSoundcardTncBackend();
		}
		if (!soundcardBackendOpen)
		{
			SetSoundcardTxBlockedStatus("Test tone blocked: Sound Card backend closed");
			return;
		}
		if (soundcardTxActive)
		{
			SetSoundcardTxBlockedStatus("Test tone blocked: TX busy");
			return;
		}
		int safeFrequencyHz = 1800;
		int safeLevelPercent = GetSoundcardTxAudioLevelPercent();
		// Both flags are set before the worker is queued. This makes Send reject packet frames at
		// once and stops the queue timer from starting a frame while the tone plays.
		soundcardSetupTestToneStopRequested = false;
		soundcardSetupTestToneActive = true;
		soundcardTxActive = true;
		SetSoundcardTxStatusOnUiThread("Sound Card test tone 1800 Hz, level " + safeLevelPercent + "%", txActive: true);
		ThreadPool.QueueUserWorkItem(delegate
		{
			PlaySoundcardSetupTestToneWorker(safeFrequencyHz, safeLevelPercent);
		});
	}

	/// <summary>
	/// Sets the flag that the play loop polls every 20 ms, and resets the device so playback stops
	/// at once. The worker then posts the final status and clears the flags.
	/// </summary>
	private void StopSoundcardSetupTestTone()
	{
		if (soundcardSetupTestToneActive)
		{
			soundcardSetupTestToneStopRequested = true;
			ResetSoundcardSetupTestToneWaveOut();
			soundcardLastStatus = "Sound Card test tone stopping";
			lastTncAction = soundcardLastStatus;
			UpdateStatusForSelectedTab();
			UpdateCurrentTncInterfaceStatusLabels();
			UpdateTncStatusLabels();
			UpdateRuntimeStatusLabels();
			HoldSoundcardTxRuntimeStatus(soundcardLastStatus, txActive: true);
		}
	}

	private void ResetSoundcardSetupTestToneWaveOut()
	{
		// The lock keeps this read from racing with the worker, which publishes and clears the
		// same handle under it. Errors from the reset are ignored.
		lock (soundcardSetupTestToneWaveLock)
		{
			if (soundcardSetupTestToneWaveOutHandle != IntPtr.Zero)
			{
				try
				{
					waveOutReset(soundcardSetupTestToneWaveOutHandle);
				}
				catch
				{
				}
			}
		}
	}

	/// <summary>
	/// Runs on a thread-pool thread. PTT must come on before any audio is played. ownsPttActivation
	/// makes sure PTT is turned off in finally only if it was turned on.
	/// </summary>
	private void PlaySoundcardSetupTestToneWorker(int frequencyHz, int levelPercent)
	{
		bool ownsPttActivation = false;
		try
		{
			string detailText;
			if (!ActivateSoundcardSerialPtt(out detailText))
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card test tone failed: " + detailText, txActive: false);
				return;
			}
			ownsPttActivation = true;
			// The buffer is built at the maximum tone length; a stop request ends playback before
			// the buffer runs out.
			byte[] pcmBytes = BuildSoundcardSetupTestTonePcm(frequencyHz, levelPercent, SoundcardSetupTestToneMaximumMilliseconds);
			PlaySoundcardSetupTestTonePcmBuffer(pcmBytes);
			if (soundcardSetupTestToneStopRequested)
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card test tone stopped", txActive: false);
			}
			else
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card test tone finished", txActive: false);
			}
		}
		catch (Exception ex)
		{
			// An exception after a stop request, for example from the device reset, is reported as
			// a normal stop rather than as a failure.
			if (soundcardSetupTestToneStopRequested)
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card test tone stopped", txActive: false);
			}
			else
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card test tone failed: " + ex.Message, txActive: false);
			}
		}
		finally
		{
			if (ownsPttActivation)
			{
				DeactivateSoundcardSerialPtt();
			}
			lock (soundcardSetupTestToneWaveLock)
			{
				soundcardSetupTestToneWaveOutHandle = IntPtr.Zero;
			}
			// The tone flags are cleared here on the worker thread. soundcardTxActive is cleared
			// separately through the status update posted to the UI thread.
			soundcardSetupTestToneActive = false;
			soundcardSetupTestToneStopRequested = false;
		}
	}

	/// <summary>
	/// Plays one buffer through waveOut and blocks until the device marks it done or a stop is
	/// requested. This loop has no timeout.
	/// </summary>
	private void PlaySoundcardSetupTestTonePcmBuffer(byte[] pcmBytes)
	{
		if (pcmBytes == null || pcmBytes.Length == 0)
		{
			throw new InvalidOperationException("empty test tone buffer");
		}
		IntPtr waveOutHandle = IntPtr.Zero;
		IntPtr dataPointer = IntPtr.Zero;
		IntPtr headerPointer = IntPtr.Zero;
		bool headerPrepared = false;
		// 16-bit stereo PCM: nBlockAlign 4 is 2 channels times 2 bytes, so the byte rate is the
		// sample rate times 4.
		WaveFormatEx waveFormat = new WaveFormatEx
		{
			wFormatTag = 1,
			nChannels = 2,
			nSamplesPerSec = SoundcardLevelSampleRate,
			wBitsPerSample = 16,
			nBlockAlign = 4,
			cbSize = 0
		};
		waveFormat.nAvgBytesPerSec = waveFormat.nSamplesPerSec * waveFormat.nBlockAlign;
		try
		{
			uint result = waveOutOpen(out waveOutHandle, GetSoundcardOutputDeviceId(), ref waveFormat, IntPtr.Zero, IntPtr.Zero, 0u);
			if (result != 0 || waveOutHandle == IntPtr.Zero)
			{
				HandleSoundcardDeviceLostFromAnyThread("TX audio device unavailable");
				throw new InvalidOperationException("waveOut open failed " + result);
			}
			// Publishing the handle lets StopSoundcardSetupTestTone reset this device from the UI
			// thread.
			lock (soundcardSetupTestToneWaveLock)
			{
				soundcardSetupTestToneWaveOutHandle = waveOutHandle;
			}
			// The samples and header are copied to unmanaged memory because waveOut reads them
			// after waveOutWrite returns. They are freed only in finally, after reset, unprepare
			// and close.
			dataPointer = Marshal.AllocHGlobal(pcmBytes.Length);
			Marshal.Copy(pcmBytes, 0, dataPointer, pcmBytes.Length);
			int headerSize = Marshal.SizeOf(typeof(WaveHeader));
			headerPointer = Marshal.AllocHGlobal(headerSize);
			Marshal.StructureToPtr(new WaveHeader
			{
				lpData = dataPointer,
				dwBufferLength = (uint)pcmBytes.Length,
				dwBytesRecorded = 0u,
				dwUser = IntPtr.Zero,
				dwFlags = 0u,
				dwLoops = 0u,
				lpNext = IntPtr.Zero,
				reserved = IntPtr.Zero
			}, headerPointer, fDeleteOld: false);
			result = waveOutPrepareHeader(waveOutHandle, headerPointer, headerSize);
			if (result != 0)
			{
				throw new InvalidOperationException("waveOut prepare failed " + result);
			}
			headerPrepared = true;
			result = waveOutWrite(waveOutHandle, headerPointer, headerSize);
			if (result != 0)
			{
				HandleSoundcardDeviceLostFromAnyThread("TX audio device lost");
				throw new InvalidOperationException("waveOut write failed " + result);
			}
			while (!soundcardSetupTestToneStopRequested)
			{
				// Bit 1 of dwFlags is the waveOut "done" flag, which the device sets on the
				// unmanaged header. The structure is therefore read back from memory on every
				// poll.
				if ((Marshal.PtrToStructure<WaveHeader>(headerPointer).dwFlags & 1) != 0)
				{
					return;
				}
				Thread.Sleep(20);
			}
		}
		finally
		{
			// Reset comes before unprepare, and unprepare before close. Errors are swallowed so
			// cleanup always continues to the memory release.
			if (waveOutHandle != IntPtr.Zero)
			{
				try
				{
					waveOutReset(waveOutHandle);
				}
				catch
				{
				}
				if (headerPrepared && headerPointer != IntPtr.Zero)
				{
					try
					{
						waveOutUnprepareHeader(waveOutHandle, headerPointer, Marshal.SizeOf(typeof(WaveHeader)));
					}
					catch
					{
					}
				}
				try
				{
					waveOutClose(waveOutHandle);
				}
				catch
				{
				}
			}
			lock (soundcardSetupTestToneWaveLock)
			{
				// The shared handle is cleared only if it still holds this playback's handle, so a
				// different value set in the meantime is left alone.
				if (soundcardSetupTestToneWaveOutHandle == waveOutHandle)
				{
					soundcardSetupTestToneWaveOutHandle = IntPtr.Zero;
				}
			}
			if (headerPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(headerPointer);
			}
			if (dataPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(dataPointer);
			}
		}
	}

	private byte[] BuildSoundcardSetupTestTonePcm(int frequencyHz, int levelPercent, int durationMilliseconds)
	{
		int toneFrequencyHz = ((frequencyHz > 0) ? frequencyHz : 1200);
		// Duration is clamped to at least 100 ms and at most SoundcardSetupTestToneMaximumMilliseconds.
		// A non-positive frequency falls back to 1200 Hz.
		int toneDurationMilliseconds = Math.Max(100, Math.Min(SoundcardSetupTestToneMaximumMilliseconds, durationMilliseconds));
		double amplitude = GetSoundcardSetupTestToneAmplitude(levelPercent);
		// For example, at 48000 samples per second and 1000 ms, this gives 48000 samples and a
		// buffer of 192000 bytes (4 bytes per stereo sample).
		int sampleCount = SoundcardLevelSampleRate * toneDurationMilliseconds / 1000;
		byte[] pcmBytes = new byte[sampleCount * 2 * 2];
		double phase = 0.0;
		// The phase advances 2π·f/rate per sample; at 1800 Hz and 48000 samples per second that is
		// about 0.2356 radians. The phase is wrapped after each step so the sine argument stays
		// small.
		double phaseStep = 6.2831853071795862 * (double)toneFrequencyHz / SoundcardLevelSampleRate;
		for (int i = 0; i < sampleCount; i++)
		{
			// The amplitude is at most 1.0 at full level, so the scaled value stays within the
			// short range.
			short sample = (short)Math.Round(Math.Sin(phase) * amplitude * 32767.0);
			int offset = i * 2 * 2;
			for (int channel = 0; channel < 2; channel++)
			{
				// Each sample is written little-endian, low byte first, and the same value goes to
				// both channels.
				pcmBytes[offset] = (byte)(sample & 0xFF);
				pcmBytes[offset + 1] = (byte)((sample >> 8) & 0xFF);
				offset += 2;
			}
			phase += phaseStep;
			if (phase > 6.2831853071795862)
			{
				phase -= 6.2831853071795862;
			}
		}
		return pcmBytes;
	}

	/// <summary>
	/// The level maps linearly onto decibels. At 100 percent the fraction is 1, so the result is 0
	/// dB and an amplitude of 1.0. Lower levels move toward SoundcardTxAudioLevelMinimumDecibels,
	/// and the result is converted with 10^(dB/20).
	/// </summary>
	private double GetSoundcardSetupTestToneAmplitude(int levelPercent)
	{
		double levelFraction = (double)ClampSoundcardTxAudioLevelPercent(levelPercent) / 100.0;
		double decibels = SoundcardTxAudioLevelMinimumDecibels * (1.0 - levelFraction);
		return Math.Pow(10.0, decibels / 20.0);
	}

	/// <summary>
	/// Every path posts a status with txActive false, including a PTT failure. That clears the busy
	/// flag and lets the queue timer send the next frame.
	/// </summary>
	private void PlaySoundcardTxAudioWorker(byte[] pcmBytes, string summary)
	{
		bool ownsPttActivation = false;
		try
		{
			string detailText;
			if (!ActivateSoundcardSerialPtt(out detailText))
			{
				SetSoundcardTxStatusFromAnyThread("Sound Card TX failed: " + detailText, txActive: false);
				DiagnosticLog("PTT", "Activation failed; " + detailText + "; " + summary);
				return;
			}
			ownsPttActivation = true;
			DiagnosticLog("PTT", "ON; " + summary);
			PlaySoundcardTxPcmBuffer(pcmBytes);
			SetSoundcardTxStatusFromAnyThread("Sound Card TX audio done " + summary, txActive: false);
			DiagnosticLog("SOUNDCARD_TX", "Audio completed; " + summary);
		}
		catch (Exception ex)
		{
			SetSoundcardTxStatusFromAnyThread("Sound Card TX audio failed: " + ex.Message, txActive: false);
			DiagnosticRecordException("Sound Card TX audio worker failed", ex);
		}
		finally
		{
			if (ownsPttActivation)
			{
				DeactivateSoundcardSerialPtt();
				DiagnosticLog("PTT", "OFF; " + summary);
			}
		}
	}

	/// <summary>
	/// Runs the update directly when there is no window handle yet or when already on the UI
	/// thread. Otherwise it posts the update without waiting. Any exception while posting is
	/// ignored, and that update is then lost.
	/// </summary>
	private void SetSoundcardTxStatusFromAnyThread(string statusText, bool txActive)
	{
		if (IsHandleCreated && InvokeRequired)
		{
			try
			{
				BeginInvoke(new Action(delegate
				{
					SetSoundcardTxStatusOnUiThread(statusText, txActive);
				}));
			}
			catch
			{
			}
		}
		else
		{
			SetSoundcardTxStatusOnUiThread(statusText, txActive);
		}
	}

	/// <summary>
	/// This is called at both the start and the end of each transmission, and each time it extends
	/// the receive mute that follows TX.
	/// </summary>
	private void SetSoundcardTxStatusOnUiThread(string statusText, bool txActive)
	{
		soundcardTxActive = txActive;
		soundcardLastStatus = statusText;
		lastTncAction = statusText;
		ExtendSoundcardRxMuteAfterTx();
		UpdateStatusForSelectedTab();
		UpdateCurrentTncInterfaceStatusLabels();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
		HoldSoundcardTxRuntimeStatus(statusText, txActive);
		// This is the restart path for the queue after a transmission ends, because the drain
		// timer may have stopped once the queue was empty or the backend closed.
		if (!txActive && soundcardTxQueue.Count > 0)
		{
			EnsureSoundcardTxQueueTimer();
		}
	}

	/// <summary>
	/// Does nothing when statusConnectionLabel is null. Otherwise it keeps the text on that label
	/// for 6000 ms, and the 250 ms timer reapplies it over other status updates until then.
	/// </summary>
	private void HoldSoundcardTxRuntimeStatus(string statusText, bool txActive)
	{
		if (statusConnectionLabel != null)
		{
			soundcardTxRuntimeStatusText = TrimSoundcardRuntimeStatusText(statusText);
			soundcardTxRuntimeStatusHoldUntilUtc = DateTime.UtcNow.AddMilliseconds(6000.0);
			ApplySoundcardTxRuntimeStatusText(txActive);
			EnsureSoundcardTxRuntimeStatusTimer();
		}
	}

	/// <summary>
	/// Text longer than 72 characters is cut to 69 characters plus "...", which is 72 in all. Blank
	/// text becomes a generic label.
	/// </summary>
	private string TrimSoundcardRuntimeStatusText(string statusText)
	{
		if (string.IsNullOrWhiteSpace(statusText))
		{
			return "Sound Card TX audio";
		}
		string text = statusText.Trim();
		if (text.Length <= 72)
		{
			return text;
		}
		return text.Substring(0, 69) + "...";
	}

	private void ApplySoundcardTxRuntimeStatusText(bool txActive)
	{
		if (statusConnectionLabel != null && !string.IsNullOrWhiteSpace(soundcardTxRuntimeStatusText))
		{
			statusConnectionLabel.Text = soundcardTxRuntimeStatusText;
			// DarkOrange marks audio on the air and Green marks idle.
			statusConnectionLabel.ForeColor = (txActive ? Color.DarkOrange : Color.Green);
		}
	}

	private void EnsureSoundcardTxRuntimeStatusTimer()
	{
		if (soundcardTxRuntimeStatusTimer == null)
		{
			// Passing components adds the timer to the form's container, so the timer is disposed
			// along with the form.
			soundcardTxRuntimeStatusTimer = new System.Windows.Forms.Timer(components);
			soundcardTxRuntimeStatusTimer.Interval = 250;
			soundcardTxRuntimeStatusTimer.Tick += new EventHandler(SoundcardTxRuntimeStatusTimer_Tick);
		}
		if (!soundcardTxRuntimeStatusTimer.Enabled)
		{
			soundcardTxRuntimeStatusTimer.Start();
		}
	}

	private void SoundcardTxRuntimeStatusTimer_Tick(object sender, EventArgs e)
	{
		// While the hold lasts, the colour follows the current soundcardTxActive value. After it
		// expires, the held text is dropped and the normal runtime labels are restored.
		if (DateTime.UtcNow <= soundcardTxRuntimeStatusHoldUntilUtc && !string.IsNullOrWhiteSpace(soundcardTxRuntimeStatusText))
		{
			ApplySoundcardTxRuntimeStatusText(soundcardTxActive);
		}
		else
		{
			StopSoundcardTxRuntimeStatusHold();
			UpdateRuntimeStatusLabels();
		}
	}

	private void StopSoundcardTxRuntimeStatusHold()
	{
		soundcardTxRuntimeStatusText = string.Empty;
		soundcardTxRuntimeStatusHoldUntilUtc = DateTime.MinValue;
		if (soundcardTxRuntimeStatusTimer != null)
		{
			soundcardTxRuntimeStatusTimer.Stop();
		}
	}

	/// <summary>
	/// Same waveOut sequence as the test tone, but without a shared handle or stop flag. A timeout
	/// ends the wait instead.
	/// </summary>
	private void PlaySoundcardTxPcmBuffer(byte[] pcmBytes)
	{
		if (pcmBytes == null || pcmBytes.Length == 0)
		{
			throw new InvalidOperationException("empty TX audio buffer");
		}
		IntPtr waveOutHandle = IntPtr.Zero;
		IntPtr dataPointer = IntPtr.Zero;
		IntPtr headerPointer = IntPtr.Zero;
		bool headerPrepared = false;
		WaveFormatEx waveFormat = new WaveFormatEx
		{
			wFormatTag = 1,
			nChannels = 2,
			nSamplesPerSec = SoundcardLevelSampleRate,
			wBitsPerSample = 16,
			nBlockAlign = 4,
			cbSize = 0
		};
		waveFormat.nAvgBytesPerSec = waveFormat.nSamplesPerSec * waveFormat.nBlockAlign;
		try
		{
			uint result = waveOutOpen(out waveOutHandle, GetSoundcardOutputDeviceId(), ref waveFormat, IntPtr.Zero, IntPtr.Zero, 0u);
			if (result != 0 || waveOutHandle == IntPtr.Zero)
			{
				HandleSoundcardDeviceLostFromAnyThread("TX audio device unavailable");
				throw new InvalidOperationException("waveOut open failed " + result);
			}
			dataPointer = Marshal.AllocHGlobal(pcmBytes.Length);
			Marshal.Copy(pcmBytes, 0, dataPointer, pcmBytes.Length);
			int headerSize = Marshal.SizeOf(typeof(WaveHeader));
			headerPointer = Marshal.AllocHGlobal(headerSize);
			Marshal.StructureToPtr(new WaveHeader
			{
				lpData = dataPointer,
				dwBufferLength = (uint)pcmBytes.Length,
				dwBytesRecorded = 0u,
				dwUser = IntPtr.Zero,
				dwFlags = 0u,
				dwLoops = 0u,
				lpNext = IntPtr.Zero,
				reserved = IntPtr.Zero
			}, headerPointer, fDeleteOld: false);
			result = waveOutPrepareHeader(waveOutHandle, headerPointer, headerSize);
			if (result != 0)
			{
				throw new InvalidOperationException("waveOut prepare failed " + result);
			}
			headerPrepared = true;
			result = waveOutWrite(waveOutHandle, headerPointer, headerSize);
			if (result != 0)
			{
				HandleSoundcardDeviceLostFromAnyThread("TX audio device lost");
				throw new InvalidOperationException("waveOut write failed " + result);
			}
			// The timeout is the expected play time plus 2000 ms, where the play time is at least
			// 100 ms. For example, 96000 bytes at 192000 bytes per second is 500 ms, so the wait
			// is 2500 ms. Max(1, ...) keeps the division away from zero.
			int timeoutMilliseconds = Math.Max(100, pcmBytes.Length * 1000 / Math.Max(1, waveFormat.nAvgBytesPerSec)) + 2000;
			for (int waited = 0; waited <= timeoutMilliseconds; waited += 20)
			{
				if ((Marshal.PtrToStructure<WaveHeader>(headerPointer).dwFlags & 1) != 0)
				{
					return;
				}
				Thread.Sleep(20);
			}
			// If the done flag never appears, the device is reported as lost. The exception then
			// reaches the worker, which posts the failure status.
			HandleSoundcardDeviceLostFromAnyThread("TX audio timeout");
			throw new TimeoutException("waveOut timeout");
		}
		finally
		{
			if (waveOutHandle != IntPtr.Zero)
			{
				try
				{
					waveOutReset(waveOutHandle);
				}
				catch
				{
				}
				if (headerPrepared && headerPointer != IntPtr.Zero)
				{
					try
					{
						waveOutUnprepareHeader(waveOutHandle, headerPointer, Marshal.SizeOf(typeof(WaveHeader)));
					}
					catch
					{
					}
				}
				try
				{
					waveOutClose(waveOutHandle);
				}
				catch
				{
				}
			}
			if (headerPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(headerPointer);
			}
			if (dataPointer != IntPtr.Zero)
			{
				Marshal.FreeHGlobal(dataPointer);
			}
		}
	}

	/// <summary>
	/// The initialized flag makes the defaults apply only on the first call; later calls change
	/// nothing.
	/// </summary>
	private void EnsureSoundcardTncBackendState()
	{
		if (!soundcardBackendInitialized)
		{
			soundcardBackendInitialized = true;
			soundcardLastStatus = "Sound Card backend present, audio devices not initialized yet";
			soundcardDcdActive = false;
			soundcardTxActive = false;
		}
	}

	/// <summary>
	/// For each box, the text already in the box wins. Only when it is blank does the stored device
	/// name get used for the selection.
	/// </summary>
	private void LoadSoundcardDevicesIntoComboBoxes(ComboBox rxComboBox, ComboBox txComboBox)
	{
		if (rxComboBox != null)
		{
			string selectedRxDeviceName = NormalizeSoundcardDeviceName(rxComboBox.Text);
			if (selectedRxDeviceName.Length == 0)
			{
				selectedRxDeviceName = soundcardRxDeviceName;
			}
			LoadSoundcardDeviceListIntoComboBox(rxComboBox, GetSoundcardInputDeviceNames(), selectedRxDeviceName, SoundcardDefaultInputDeviceName);
		}
		if (txComboBox != null)
		{
			string selectedTxDeviceName = NormalizeSoundcardDeviceName(txComboBox.Text);
			if (selectedTxDeviceName.Length == 0)
			{
				selectedTxDeviceName = soundcardTxDeviceName;
			}
			LoadSoundcardDeviceListIntoComboBox(txComboBox, GetSoundcardOutputDeviceNames(), selectedTxDeviceName, SoundcardDefaultOutputDeviceName);
		}
	}

	/// <summary>
	/// The default name comes first, followed by the listed devices with blanks and duplicates
	/// skipped. A selected name that is not in the list is added at the end, so a saved device that
	/// is not present still shows.
	/// </summary>
	private void LoadSoundcardDeviceListIntoComboBox(ComboBox comboBox, List<string> deviceNames, string selectedDeviceName, string defaultDeviceName)
	{
		if (comboBox == null)
		{
			return;
		}
		comboBox.Items.Clear();
		string defaultName = NormalizeSoundcardDeviceName(defaultDeviceName);
		if (defaultName.Length > 0)
		{
			comboBox.Items.Add(defaultName);
		}
		if (deviceNames != null)
		{
			foreach (string deviceName in deviceNames)
			{
				if (!string.IsNullOrWhiteSpace(deviceName) && !comboBox.Items.Contains(deviceName))
				{
					comboBox.Items.Add(deviceName);
				}
			}
		}
		string selectedName = NormalizeSoundcardDeviceName(selectedDeviceName);
		if (selectedName.Length > 0 && !comboBox.Items.Contains(selectedName))
		{
			comboBox.Items.Add(selectedName);
		}
		// Any non-blank selected name becomes the text. If there is none, the first item is
		// selected, and only an empty list falls back to the default name.
		if (selectedName.Length > 0 && comboBox.Items.Contains(selectedName))
		{
			comboBox.Text = selectedName;
		}
		else if (selectedName.Length > 0)
		{
			comboBox.Text = selectedName;
		}
		else if (comboBox.Items.Count > 0)
		{
			comboBox.SelectedIndex = 0;
		}
		else
		{
			comboBox.Text = defaultName;
		}
	}

	private void ApplySoundcardSetupValues(string rxDeviceName, string txDeviceName, int txAudioLevelPercent)
	{
		SetSoundcardRxDeviceName(rxDeviceName);
		SetSoundcardTxDeviceName(txDeviceName);
		SetSoundcardTxAudioLevelPercent(txAudioLevelPercent);
		EnsureSoundcardTncBackendState();
		// Names are stored normalized and the level is clamped before the status and the saved
		// settings are updated.
		if (soundcardRxDeviceName.Length == 0 && soundcardTxDeviceName.Length == 0)
		{
			soundcardLastStatus = "Sound Card backend present, audio devices not selected";
		}
		else
		{
			soundcardLastStatus = "Sound Card device selection saved";
		}
		SaveApplicationSettings();
		UpdateTncStatusLabels();
	}

	private void SetSoundcardRxDeviceName(string deviceName)
	{
		soundcardRxDeviceName = NormalizeSoundcardDeviceName(deviceName);
	}

	private void SetSoundcardTxDeviceName(string deviceName)
	{
		soundcardTxDeviceName = NormalizeSoundcardDeviceName(deviceName);
	}

	private void SetSoundcardTxAudioLevelPercent(int levelPercent)
	{
		soundcardTxAudioLevelPercent = ClampSoundcardTxAudioLevelPercent(levelPercent);
	}

	private void ApplySoundcardDcdThresholdSetupValues(int newDcdOnLevel, int newDcdOffLevel)
	{
		SetSoundcardDcdThresholds(newDcdOnLevel, newDcdOffLevel);
		SaveApplicationSettings();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
	}

	/// <summary>
	/// Both values are clamped to 0..100. The on level is at least 1, and the off level is kept
	/// strictly below it. For example, on 0 and off 5 become on 1 and off 0, while on 40 and off 40
	/// become off 39.
	/// </summary>
	private void SetSoundcardDcdThresholds(int newDcdOnLevel, int newDcdOffLevel)
	{
		int onLevel = ClampSoundcardDcdLevel(newDcdOnLevel);
		int offLevel = ClampSoundcardDcdLevel(newDcdOffLevel);
		if (onLevel <= 0)
		{
			onLevel = 1;
		}
		if (offLevel >= onLevel)
		{
			offLevel = onLevel - 1;
		}
		if (offLevel < 0)
		{
			offLevel = 0;
		}
		soundcardDcdOnLevel = onLevel;
		soundcardDcdOffLevel = offLevel;
		// Carrier detect is re-evaluated against the new thresholds right away, but only when the
		// stored input level is non-negative.
		if (soundcardInputLevel >= 0)
		{
			UpdateSoundcardDcdFromInputLevel(soundcardInputLevel);
		}
	}

	/// <summary>
	/// The stored value is clamped again on read, so callers always get a value in 0..100.
	/// </summary>
	private int GetSoundcardDcdOnLevel()
	{
		return ClampSoundcardDcdLevel(soundcardDcdOnLevel);
	}

	private int GetSoundcardDcdOffLevel()
	{
		return ClampSoundcardDcdLevel(soundcardDcdOffLevel);
	}

	private int ClampSoundcardDcdLevel(int level)
	{
		if (level < 0)
		{
			return 0;
		}
		if (level > 100)
		{
			return 100;
		}
		return level;
	}

	private void ApplySoundcardRxUnmuteAfterPttSetupValue(int milliseconds)
	{
		SetSoundcardRxUnmuteAfterPttMilliseconds(milliseconds);
		SaveApplicationSettings();
		UpdateTncStatusLabels();
		UpdateRuntimeStatusLabels();
	}
}
