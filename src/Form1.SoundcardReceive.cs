/*
 * Receives packet radio through a Windows sound card. It lists waveIn and waveOut devices by name
 * and opens two-channel 16-bit capture with up to four buffers, which the driver callback
 * processes and re-queues. Each block passes through level smoothing, a DCD and demodulation gate,
 * and a PLL, symbol clock, NRZI and AX.25 bitstream chain. Finished frames are copied, marshalled
 * to the UI thread, validated and handed to the TNC interface. Samples of each burst feed an
 * offline decode when it ends without live frames; soundcardWaveInLock guards the buffer list
 * shared by the callback and stop.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO.Ports;
using System.Media;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Windows.Forms;
namespace PacketConsolePro
{
    public partial class Form1
    {
        /// <summary>
        /// The value is stored already clamped to 0..2000 ms, so a request of 5000 is kept as 2000
        /// and -10 as 0.
        /// </summary>
        private void SetSoundcardRxUnmuteAfterPttMilliseconds(int milliseconds)
        {
            soundcardRxUnmuteAfterPttMilliseconds = ClampSoundcardRxUnmuteAfterPttMilliseconds(milliseconds);
        }
        /// <summary>
        /// The value is clamped again on read because the field can also be written directly, as
        /// ResetSoundcardDeviceSelections does with the default, so ExtendSoundcardRxMuteAfterTx
        /// always gets a value in range.
        /// </summary>
        private int GetSoundcardRxUnmuteAfterPttMilliseconds()
        {
            return ClampSoundcardRxUnmuteAfterPttMilliseconds(soundcardRxUnmuteAfterPttMilliseconds);
        }
        /// <summary>
        /// With 0, the deadline set by ExtendSoundcardRxMuteAfterTx is the moment of that call, so
        /// after it only soundcardTxActive keeps receive muted.
        /// </summary>
        private int ClampSoundcardRxUnmuteAfterPttMilliseconds(int milliseconds)
        {
            if (milliseconds < 0)
                return 0;

            if (milliseconds > 2000)
                return 2000;

            return milliseconds;
        }
        /// <summary>
        /// The off level comes first, then the on level: with off 20 and on 30 the text is "DCD
        /// 20/30".
        /// </summary>
        private string BuildSoundcardDcdThresholdText()
        {
            return "DCD " + GetSoundcardDcdOffLevel().ToString() + "/" + GetSoundcardDcdOnLevel().ToString();
        }
        /// <summary>
        /// The TX level is read through the clamp, so it is 1..100 even if the field holds a value
        /// outside that range.
        /// </summary>
        private int GetSoundcardTxAudioLevelPercent()
        {
            return ClampSoundcardTxAudioLevelPercent(soundcardTxAudioLevelPercent);
        }
        /// <summary>
        /// The lower bound is 1, not 0: a requested 0 or a negative level becomes 1.
        /// </summary>
        private int ClampSoundcardTxAudioLevelPercent(int levelPercent)
        {
            if (levelPercent < 1)
                return 1;

            if (levelPercent > 100)
                return 100;

            return levelPercent;
        }
        private string GetSoundcardRxDeviceName()
        {
            return NormalizeSoundcardDeviceName(soundcardRxDeviceName);
        }
        private string GetSoundcardTxDeviceName()
        {
            return NormalizeSoundcardDeviceName(soundcardTxDeviceName);
        }
        /// <summary>
        /// Empty names make GetSoundcardInputDeviceId and GetSoundcardOutputDeviceId return -1, so
        /// both directions fall back to the default device. The level, DCD and unmute fields get
        /// their defaults written directly, relying on the getters to clamp, and the TNC runtime
        /// state is reset last.
        /// </summary>
        private void ResetSoundcardDeviceSelections()
        {
            soundcardRxDeviceName = string.Empty;
            soundcardTxDeviceName = string.Empty;
            soundcardTxAudioLevelPercent = SoundcardTxAudioLevelDefaultPercent;
            soundcardDcdOnLevel = SoundcardDcdOnLevelDefault;
            soundcardDcdOffLevel = SoundcardDcdOffLevelDefault;
            soundcardRxUnmuteAfterPttMilliseconds = SoundcardRxUnmuteAfterPttDefaultMilliseconds;
            ResetSoundcardTncRuntimeState();
        }
        /// <summary>
        /// Null, empty or whitespace-only names all become the empty string, and other names are
        /// trimmed. Every device-name comparison in this file goes through here, so " Line In " and
        /// "Line In" match.
        /// </summary>
        private string NormalizeSoundcardDeviceName(string deviceName)
        {
            if (!string.IsNullOrWhiteSpace(deviceName))
                return deviceName.Trim();

            return string.Empty;
        }
        /// <summary>
        /// Capture devices are listed in driver index order, and a device whose caps query fails or
        /// whose name is blank is skipped. An exception ends the scan, and whatever was gathered up
        /// to then is returned.
        /// </summary>
        private List<string> GetSoundcardInputDeviceNames()
        {
            List<string> deviceNames = new List<string>();

            try
            {
                uint deviceCount = waveInGetNumDevs();

                for (uint index = 0; index < deviceCount; index++)
                {
                    WaveInputDeviceCaps caps = new WaveInputDeviceCaps();
                    // The struct size is passed so the API fills exactly one WaveInputDeviceCaps.
                    uint result = waveInGetDevCaps(index, ref caps, Marshal.SizeOf(typeof(WaveInputDeviceCaps)));

                    if (result != MMSYSERR_NOERROR)
                        continue;

                    string deviceName = NormalizeSoundcardDeviceName(caps.szPname);

                    if (deviceName.Length == 0)
                        continue;

                    // Duplicates are removed with a case-sensitive compare, so two devices with
                    // the same name show once. GetSoundcardInputDeviceId then resolves that name
                    // to the lower index.
                    if (!deviceNames.Contains(deviceName))
                        deviceNames.Add(deviceName);
                }
            }
            catch
            {
            }

            return deviceNames;
        }
        /// <summary>
        /// This is the same scan as the input list but over waveOut devices; soundcardTxDeviceName
        /// is later matched against names like these.
        /// </summary>
        private List<string> GetSoundcardOutputDeviceNames()
        {
            List<string> deviceNames = new List<string>();

            try
            {
                uint deviceCount = waveOutGetNumDevs();

                for (uint index = 0; index < deviceCount; index++)
                {
                    WaveOutputDeviceCaps caps = new WaveOutputDeviceCaps();
                    uint result = waveOutGetDevCaps(index, ref caps, Marshal.SizeOf(typeof(WaveOutputDeviceCaps)));

                    if (result != MMSYSERR_NOERROR)
                        continue;

                    string deviceName = NormalizeSoundcardDeviceName(caps.szPname);

                    if (deviceName.Length == 0)
                        continue;

                    if (!deviceNames.Contains(deviceName))
                        deviceNames.Add(deviceName);
                }
            }
            catch
            {
            }

            return deviceNames;
        }
        /// <summary>
        /// Stopping first releases any handle and buffers left from an earlier start, so calling
        /// Start twice does not leave the first set of buffers behind. A level of -1 means "no
        /// reading"; UpdateSoundcardInputLevelFromPcm takes the first block's level unsmoothed when
        /// it sees -1.
        /// </summary>
        private void StartSoundcardInputLevelMonitor()
        {
            StopSoundcardInputLevelMonitor(true);

            soundcardInputLevel = -1;
            soundcardRxPipeline.Reset();
            // The delegate is kept in a field because native code holds the callback pointer, and
            // a delegate referenced only locally could be collected while the driver still calls
            // it. Stop clears it only after waveInClose.
            soundcardWaveInProc = new WaveInProc(SoundcardWaveInCallback);

            // PCM (format tag 1) with two 16-bit channels: one frame is 2 × 2 = 4 bytes, which is
            // nBlockAlign, and the byte rate is the sample rate times 4.
            // UpdateSoundcardInputLevelFromPcm passes the same channel count of 2 to the pipeline.
            WaveFormatEx format = new WaveFormatEx();
            format.wFormatTag = 1;
            format.nChannels = 2;
            format.nSamplesPerSec = SoundcardLevelSampleRate;
            format.wBitsPerSample = 16;
            format.nBlockAlign = 4;
            format.cbSize = 0;
            format.nAvgBytesPerSec = format.nSamplesPerSec * format.nBlockAlign;

            // -1 selects the wave mapper when no specific device is chosen or the chosen name is
            // not found.
            int inputDeviceId = GetSoundcardInputDeviceId();
            uint openResult = waveInOpen(
                out soundcardWaveInHandle,
                inputDeviceId,
                ref format,
                soundcardWaveInProc,
                IntPtr.Zero,
                SoundcardCallbackFunction);

            // A failed open leaves the backend usable without a level monitor. The handle is
            // forced to zero so Stop and the callback treat the monitor as closed.
            if (openResult != MMSYSERR_NOERROR || soundcardWaveInHandle == IntPtr.Zero)
            {
                soundcardWaveInHandle = IntPtr.Zero;
                soundcardLastStatus = "Sound Card backend open, RX level monitor unavailable";
                soundcardInputLevel = -1;
                return;
            }

            // Each buffer of 4800 bytes holds 1200 stereo 16-bit frames.
            int bufferLength = 4800;
            int headerSize = Marshal.SizeOf(typeof(WaveHeader));
            // This becomes true as soon as one buffer is queued, so recording starts with as few
            // as one of the four buffers; only a total failure aborts.
            bool allBuffersReady = false;

            try
            {
                // The lock is held across the whole queueing loop, so the callback, which looks
                // buffers up in soundcardWaveInBuffers under the same lock, cannot walk the list
                // while it is being filled.
                lock (soundcardWaveInLock)
                {
                    for (int index = 0; index < 4; index++)
                    {
                        // The header is written into the buffer's own header memory because the
                        // driver reads and updates it in place through HeaderPointer.
                        SoundcardWaveInBuffer buffer = new SoundcardWaveInBuffer(bufferLength, headerSize);
                        WaveHeader header = new WaveHeader();
                        header.lpData = buffer.DataPointer;
                        header.dwBufferLength = (uint)bufferLength;
                        header.dwBytesRecorded = 0;
                        header.dwUser = IntPtr.Zero;
                        header.dwFlags = 0;
                        header.dwLoops = 0;
                        header.lpNext = IntPtr.Zero;
                        header.reserved = IntPtr.Zero;
                        buffer.WriteHeader(header);

                        // A header must be prepared before it can be queued. A buffer that fails
                        // preparation is disposed and that slot is skipped.
                        uint prepareResult = waveInPrepareHeader(soundcardWaveInHandle, buffer.HeaderPointer, headerSize);

                        if (prepareResult != MMSYSERR_NOERROR)
                        {
                            buffer.Dispose();
                            continue;
                        }

                        buffer.Prepared = true;
                        // Prepared is set before queueing, so a failed queue can unprepare the
                        // header again before disposal.
                        uint addResult = waveInAddBuffer(soundcardWaveInHandle, buffer.HeaderPointer, headerSize);

                        if (addResult != MMSYSERR_NOERROR)
                        {
                            waveInUnprepareHeader(soundcardWaveInHandle, buffer.HeaderPointer, headerSize);
                            buffer.Prepared = false;
                            buffer.Dispose();
                            continue;
                        }

                        // Only successfully queued buffers enter the list, and the callback
                        // matches returned header pointers against this list.
                        soundcardWaveInBuffers.Add(buffer);
                        allBuffersReady = true;
                    }
                }

                // With no buffer queued, recording could never deliver data. Everything is torn
                // down with the status kept, and the status is then replaced by a specific
                // message.
                if (!allBuffersReady)
                {
                    StopSoundcardInputLevelMonitor(true);
                    soundcardLastStatus = "Sound Card backend open, RX level buffer failed";
                    soundcardInputLevel = -1;
                    return;
                }

                // Recording starts only after the buffers are queued, so the driver has somewhere
                // to write from the first sample.
                uint startResult = waveInStart(soundcardWaveInHandle);

                if (startResult != MMSYSERR_NOERROR)
                {
                    StopSoundcardInputLevelMonitor(true);
                    soundcardLastStatus = "Sound Card backend open, RX level monitor failed";
                    soundcardInputLevel = -1;
                    return;
                }

                // 0 marks a running monitor with no signal yet, as opposed to -1 for unavailable.
                soundcardInputLevel = 0;
                soundcardLastStatus = "Sound Card backend open, RX level monitor active";
            }
            catch
            {
                StopSoundcardInputLevelMonitor(true);
                soundcardLastStatus = "Sound Card backend open, RX level monitor failed";
                soundcardInputLevel = -1;
            }
        }
        /// <summary>
        /// The order matters. The handle field is cleared first, so a callback in progress will not
        /// re-queue its buffer. Stop and reset then make the driver return queued buffers, headers
        /// are unprepared and buffers disposed under the callback's lock, and the device is closed
        /// last. Each native call swallows exceptions so one failure does not skip the rest.
        /// keepStatus lets Start reuse this without overwriting the status it is about to set.
        /// </summary>
        private void StopSoundcardInputLevelMonitor(bool keepStatus)
        {
            IntPtr inputHandle = soundcardWaveInHandle;
            soundcardWaveInHandle = IntPtr.Zero;

            if (inputHandle != IntPtr.Zero)
            {
                try
                {
                    waveInStop(inputHandle);
                }
                catch
                {
                }

                try
                {
                    waveInReset(inputHandle);
                }
                catch
                {
                }
            }

            // This block runs even when no handle was open, so buffers from a failed start are
            // still disposed. Unprepare is attempted only with a handle and only for buffers still
            // marked Prepared.
            lock (soundcardWaveInLock)
            {
                foreach (SoundcardWaveInBuffer buffer in soundcardWaveInBuffers)
                {
                    if (buffer == null)
                        continue;

                    if (inputHandle != IntPtr.Zero && buffer.Prepared)
                    {
                        try
                        {
                            waveInUnprepareHeader(inputHandle, buffer.HeaderPointer, buffer.HeaderSize);
                        }
                        catch
                        {
                        }

                        buffer.Prepared = false;
                    }

                    buffer.Dispose();
                }

                soundcardWaveInBuffers.Clear();
            }

            if (inputHandle != IntPtr.Zero)
            {
                try
                {
                    waveInClose(inputHandle);
                }
                catch
                {
                }
            }

            // The delegate is dropped only after waveInClose, once the driver can no longer call
            // back through it.
            soundcardWaveInProc = null;
            soundcardInputLevel = -1;

            if (!keepStatus)
                soundcardLastStatus = "Sound Card RX level monitor stopped";
        }
        /// <summary>
        /// Returns the waveOut index whose trimmed name equals soundcardTxDeviceName, ignoring
        /// case. It returns -1, the wave mapper, when the name is empty, equals
        /// SoundcardDefaultOutputDeviceName, is not found, or the scan throws. A device that is no
        /// longer present therefore falls back to the default output instead of failing.
        /// </summary>
        private int GetSoundcardOutputDeviceId()
        {
            string desiredDeviceName = NormalizeSoundcardDeviceName(soundcardTxDeviceName);

            if (desiredDeviceName.Length == 0 ||
                string.Equals(desiredDeviceName, SoundcardDefaultOutputDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            try
            {
                uint deviceCount = waveOutGetNumDevs();

                for (uint index = 0; index < deviceCount; index++)
                {
                    WaveOutputDeviceCaps caps = new WaveOutputDeviceCaps();
                    uint result = waveOutGetDevCaps(index, ref caps, Marshal.SizeOf(typeof(WaveOutputDeviceCaps)));

                    if (result != MMSYSERR_NOERROR)
                        continue;

                    string deviceName = NormalizeSoundcardDeviceName(caps.szPname);

                    if (string.Equals(deviceName, desiredDeviceName, StringComparison.OrdinalIgnoreCase))
                        return (int)index;
                }
            }
            catch
            {
            }

            return -1;
        }
        /// <summary>
        /// This is the input counterpart of GetSoundcardOutputDeviceId, with the same first-match,
        /// case-insensitive lookup and -1 fallback; StartSoundcardInputLevelMonitor passes its
        /// result to waveInOpen.
        /// </summary>
        private int GetSoundcardInputDeviceId()
        {
            string desiredDeviceName = NormalizeSoundcardDeviceName(soundcardRxDeviceName);

            if (desiredDeviceName.Length == 0 ||
                string.Equals(desiredDeviceName, SoundcardDefaultInputDeviceName, StringComparison.OrdinalIgnoreCase))
            {
                return -1;
            }

            try
            {
                uint deviceCount = waveInGetNumDevs();

                for (uint index = 0; index < deviceCount; index++)
                {
                    WaveInputDeviceCaps caps = new WaveInputDeviceCaps();
                    uint result = waveInGetDevCaps(index, ref caps, Marshal.SizeOf(typeof(WaveInputDeviceCaps)));

                    if (result != MMSYSERR_NOERROR)
                        continue;

                    string deviceName = NormalizeSoundcardDeviceName(caps.szPname);

                    if (string.Equals(deviceName, desiredDeviceName, StringComparison.OrdinalIgnoreCase))
                        return (int)index;
                }
            }
            catch
            {
            }

            return -1;
        }
        /// <summary>
        /// The driver calls this on its own thread for waveIn messages. For a data message with a
        /// header pointer, the header is matched to a queued buffer and its recorded bytes are
        /// processed. The same buffer is then handed back to the driver, so the queued buffers keep
        /// rotating.
        /// </summary>
        private void SoundcardWaveInCallback(
            IntPtr waveInHandle,
            uint message,
            IntPtr instance,
            IntPtr parameter1,
            IntPtr parameter2)
        {
            if (message != SoundcardWaveInDataMessage || parameter1 == IntPtr.Zero)
                return;

            SoundcardWaveInBuffer matchedBuffer = null;
            WaveHeader returnedHeader = default(WaveHeader);
            // The lock protects the buffer list and its header memory against Stop clearing and
            // disposing them while this callback runs, so the header is read under it. Data is a
            // managed array and stays readable after the lock is released.
            lock (soundcardWaveInLock)
            {
                foreach (SoundcardWaveInBuffer buffer in soundcardWaveInBuffers)
                {
                    if (buffer != null && buffer.HeaderPointer == parameter1)
                    {
                        matchedBuffer = buffer;
                        returnedHeader = buffer.ReadHeader();
                        break;
                    }
                }
            }

            // A header that is not in the list belongs to a buffer Stop has already removed, so it
            // is neither processed nor re-queued.
            if (matchedBuffer == null)
                return;

            // The byte count is capped at the buffer length, so the pipeline never reads past the
            // 4800-byte array even if the header reports more.
            int recordedBytes = (int)Math.Min(returnedHeader.dwBytesRecorded, returnedHeader.dwBufferLength);
            UpdateSoundcardInputLevelFromPcm(matchedBuffer.Data, recordedBytes);

            // The buffer is not re-queued once Stop has cleared the handle or the backend is
            // closed. Re-queuing then would hand the driver a buffer that is about to be disposed.
            // Stop clears the handle before it disposes under the lock, so the check and the
            // write-back are made under it too.
            lock (soundcardWaveInLock)
            {
                if (soundcardWaveInHandle == IntPtr.Zero || !soundcardBackendOpen)
                    return;

                try
                {
                    // The recorded count is zeroed before the header is written back; the other
                    // header fields are kept as the driver returned them.
                    returnedHeader.dwBytesRecorded = 0;
                    matchedBuffer.WriteHeader(returnedHeader);
                    uint result = waveInAddBuffer(soundcardWaveInHandle, matchedBuffer.HeaderPointer, matchedBuffer.HeaderSize);

                    // A failed re-queue removes this buffer from the rotation. It is reported as a
                    // lost device through a handler meant to be called from this non-UI thread.
                    if (result != MMSYSERR_NOERROR)
                        HandleSoundcardDeviceLostFromAnyThread("RX audio device lost");
                }
                catch
                {
                    HandleSoundcardDeviceLostFromAnyThread("RX audio device lost");
                }
            }
        }
        /// <summary>
        /// This runs on the driver callback thread for each block, in a fixed order: level
        /// smoothing, activity and DCD update, own-TX mute check, demod gate, burst bookkeeping and
        /// capture, then the demodulation chain. A block with no samples ends the current burst
        /// instead.
        /// </summary>
        private void UpdateSoundcardInputLevelFromPcm(byte[] data, int recordedBytes)
        {
            // 2 is the channel count, matching the two-channel format opened in
            // StartSoundcardInputLevelMonitor; the RX gain percent is handed to the pipeline with
            // the block.
            SoundcardRxPipelineBlock rxBlock = soundcardRxPipeline.ProcessPcm16LittleEndian(
                data,
                recordedBytes,
                2,
                GetSoundcardRxInputGainPercent());

            // An empty block ends the burst: the offline fallback and raw capture are finished,
            // and a level of 0 switches DCD off through the normal path.
            if (!rxBlock.HasSamples)
            {
                FinishSoundcardRawCaptureIfNeeded("no samples");
                soundcardInputLevel = 0;
                UpdateSoundcardDcdFromInputLevel(0);
                RequestSoundcardLevelUiUpdate();
                return;
            }

            int levelPercent = rxBlock.LevelPercent;
            int previousLevel = soundcardInputLevel;

            // Old and new levels are weighted 3:1. Previous 40 and new 80 give (120 + 80) / 4 =
            // 50, and integer division truncates, so 41 and 42 give 41. A previous level of -1,
            // right after start, skips smoothing and the raw level is taken.
            if (previousLevel >= 0)
                levelPercent = ((previousLevel * 3) + levelPercent) / 4;

            soundcardInputLevel = levelPercent;
            UpdateSoundcardActivityTimesFromLevel(levelPercent);
            UpdateSoundcardDcdFromInputLevel(levelPercent);
            // While DCD is on, each smoothed level feeds the RX average and refreshes the last-DCD
            // time.
            if (soundcardDcdActive)
            {
                AddSoundcardCurrentRxAverageLevelSample(levelPercent);
                lastSoundcardDcdOnUtc = DateTime.UtcNow;
            }

            // DCD and the level are still updated during own TX, but nothing is demodulated. The
            // decoders are cleared so a burst never mixes in audio from the mute period, and the
            // level UI is still refreshed.
            if (IsSoundcardRxMutedForOwnTx())
            {
                ResetSoundcardRxPathDuringOwnTx();
                RequestSoundcardLevelUiUpdate();
                return;
            }

            // This is called for every non-muted block because it also updates
            // soundcardDemodGateOpen.
            bool processDemodulation = ShouldProcessSoundcardDemodulation(levelPercent);

            // A burst continues while any of these holds. Samples for the offline fallback
            // therefore keep flowing while DCD is on even after the demod gate closes, and an
            // active raw capture keeps the burst going too.
            if (processDemodulation || soundcardDcdActive || soundcardRxBurstActive || soundcardRawCapture.IsActive)
            {
                // Fallback state is cleared only when a new burst starts, so samples and
                // live-frame counts from the previous burst do not carry over.
                if (!soundcardRxBurstActive && !soundcardRawCapture.IsActive)
                    ResetSoundcardAudioPhaseFallbackState();

                soundcardRxBurstActive = true;
                AppendSoundcardAudioPhaseFallbackSamples(rxBlock.ProcessedSamples, rxBlock.SampleCount);
                // When raw capture is enabled, the capture gets the device names and then each
                // block's processed samples with the level, DCD and gate state seen for that
                // block.
                if (IsSoundcardRawCaptureEnabled())
                {
                    soundcardRawCapture.BeginIfNeeded(GetSoundcardRxDeviceName(), GetSoundcardTxDeviceName());
                    soundcardRawCapture.AppendAudioBlock(
                        rxBlock.ProcessedSamples,
                        rxBlock.SampleCount,
                        levelPercent,
                        soundcardDcdActive,
                        soundcardDemodGateOpen);
                }
            }

            // The PLL runs only while the demod gate is open, and its diagnostic text goes to the
            // raw capture on each such block.
            if (processDemodulation)
            {
                AfskPllDemodulatorBlock pllBlock = soundcardAfskPllDemodulator.ProcessSamples(
                    rxBlock.ProcessedSamples,
                    rxBlock.SampleCount);

                soundcardRawCapture.AppendPllBlock(pllBlock, soundcardAfskPllDemodulator.BuildDiagnosticText());

                // The downstream decoders run on every block that holds decisions, so the block
                // where a frame ends and the lock drops still passes its bits on. Blocks without
                // any go to the hold or reset logic below.
                if (pllBlock.ValidDecisionSampleCount > 0)
                {
                    // Both timestamps are set to the same moment; ShouldHoldSoundcardPllLoss
                    // measures from the hold timestamp.
                    lastSoundcardPllLockUtc = DateTime.UtcNow;
                    lastSoundcardPllLockHoldUtc = lastSoundcardPllLockUtc;

                    // Each stage consumes the previous stage's output array with its count:
                    // decision samples become symbols, symbols become NRZI-decoded bits, and bits
                    // become AX.25 frames and flags.
                    AfskSymbolClockBlock symbolBlock = soundcardAfskSymbolClock.ProcessDecisionSamples(
                        pllBlock.DecisionSamples,
                        pllBlock.SampleCount);

                    AfskNrziDecoderBlock nrziBlock = soundcardAfskNrziDecoder.ProcessSymbols(
                        symbolBlock.Symbols,
                        symbolBlock.SymbolCount);

                    Ax25BitstreamDecoderBlock bitBlock = soundcardAx25BitstreamDecoder.ProcessBits(
                        nrziBlock.Bits,
                        nrziBlock.BitCount);

                    soundcardRawCapture.AppendDecodedBlock(
                        symbolBlock,
                        nrziBlock,
                        bitBlock,
                        soundcardAfskSymbolClock.BuildDiagnosticText(),
                        soundcardAfskNrziDecoder.BuildDiagnosticText(),
                        soundcardAx25BitstreamDecoder.BuildDiagnosticText());

                    // Frames completed in this block are drained here. Their count also raises
                    // soundcardLiveFramesInCurrentCapture, which stops the offline fallback from
                    // running for this burst.
                    int drainedFrameCount = HandleSoundcardDecodedAx25Frames();

                    if (drainedFrameCount > 0)
                        soundcardRawCapture.AppendStatus("handoff drain " + drainedFrameCount.ToString() + " frame(s)");

                    // Flags update their own timestamp even when no frame completes in this block.
                    if (bitBlock.FlagCount > 0)
                        lastSoundcardAx25FlagUtc = DateTime.UtcNow;

                    UpdateSoundcardLastBurstSummary("active");
                }
                else if (ShouldHoldSoundcardPllLoss())
                {
                    // Within SoundcardPllLockHoldSeconds of the last block with decisions, a block
                    // without decisions keeps all decoder state instead of resetting it.
                    soundcardRawCapture.AppendStatus("pll hold " + BuildSoundcardPllHoldText());
                    UpdateSoundcardLastBurstSummary("pll hold");
                }
                else
                {
                    // Past the hold window the symbol, NRZI and bitstream stages are cleared, but
                    // the PLL itself keeps running.
                    soundcardRawCapture.AppendStatus("pll lost");
                    ResetSoundcardBitstreamPathIfNeeded();
                }
            }
            else
            {
                // With the gate closed, clearing the demodulation path is left to
                // ResetSoundcardDemodulationPathIfNeeded.
                ResetSoundcardDemodulationPathIfNeeded();
            }

            RequestSoundcardLevelUiUpdate();
        }
        /// <summary>
        /// Dequeues every frame the bitstream decoder has finished; null or empty entries are
        /// skipped and not counted. Each frame is copied before dispatch because dispatch may run
        /// later on the UI thread, and the copy gives that deferred handler an array of its own.
        /// </summary>
        private int HandleSoundcardDecodedAx25Frames()
        {
            int drainedFrameCount = 0;

            byte[] ax25FrameBytes;
            while (soundcardAx25BitstreamDecoder.TryDequeueDecodedFrameNoFcs(out ax25FrameBytes))
            {
                if (ax25FrameBytes == null || ax25FrameBytes.Length == 0)
                    continue;

                byte[] frameCopy = new byte[ax25FrameBytes.Length];
                Array.Copy(ax25FrameBytes, frameCopy, ax25FrameBytes.Length);
                DispatchSoundcardDecodedAx25Frame(frameCopy);
                drainedFrameCount++;
                soundcardLiveFramesInCurrentCapture++;
            }

            return drainedFrameCount;
        }
        private void DispatchSoundcardDecodedAx25Frame(byte[] ax25FrameBytes)
        {
            if (ax25FrameBytes == null || ax25FrameBytes.Length == 0)
                return;

            // Off the UI thread, the frame is queued to the UI thread with BeginInvoke and this
            // call returns at once. An exception from BeginInvoke, for example when the handle is
            // being destroyed, drops the frame. If the window handle does not exist yet, the frame
            // is processed right here on the calling thread.
            if (IsHandleCreated && InvokeRequired)
            {
                try
                {
                    BeginInvoke((Action)delegate()
                    {
                        ProcessSoundcardDecodedAx25Frame(ax25FrameBytes);
                    });
                }
                catch
                {
                }

                return;
            }

            ProcessSoundcardDecodedAx25Frame(ax25FrameBytes);
        }
        /// <summary>
        /// Every candidate is recorded before decoding. Invalid frames are counted as dropped with
        /// the status labels refreshed. Valid ones go through the TNC interface, and the grid row
        /// counts show whether the handoff displayed them.
        /// </summary>
        private void ProcessSoundcardDecodedAx25Frame(byte[] ax25FrameBytes)
        {
            DecodedAx25Frame decodedFrame = null;
            // The time is taken once, as UTC hours:minutes:seconds, so the handoff and any
            // fallback rows show the same time.
            string packetTime = DateTime.UtcNow.ToString("HH:mm:ss");

            DiagnosticRecordRawFrame("Sound Card RX AX.25 candidate", ax25FrameBytes);

            try
            {
                decodedFrame = DecodeAx25Frame(ax25FrameBytes);

                if (!IsSoundcardDecodedFrameValidForDisplay(decodedFrame))
                {
                    MarkDroppedRxPacket();
                    soundcardLastStatus = "Sound Card RX rejected invalid frame";
                    lastTncAction = "Sound Card RX rejected invalid frame";
                    soundcardRawCapture.AppendStatus("rejected invalid decoded frame " + BuildSoundcardDecodedFramePreview(decodedFrame));
                    DiagnosticLog("SOUNDCARD_RX", "Rejected invalid decoded frame; " + BuildSoundcardDecodedFramePreview(decodedFrame) + "; " + BuildSoundcardLastBurstDiagnosticText());
                    UpdateCurrentTncInterfaceStatusLabels();
                    UpdateTncStatusLabels();
                    UpdateRuntimeStatusLabels();
                    return;
                }

                // -1 marks a grid that does not exist, which turns off the matching fallback
                // below.
                int monitorRowsBeforeHandoff = packetMonitorGrid == null ? -1 : packetMonitorGrid.Rows.Count;
                int messageRowsBeforeHandoff = messageLogGrid == null ? -1 : messageLogGrid.Rows.Count;

                HandleDecodedRxFrameThroughTncInterface(decodedFrame, TncInterfaceBackendSoundcard, packetTime);

                int monitorRowsAfterHandoff = packetMonitorGrid == null ? -1 : packetMonitorGrid.Rows.Count;
                int messageRowsAfterHandoff = messageLogGrid == null ? -1 : messageLogGrid.Rows.Count;

                // If the monitor is live and the handoff added no monitor row, fallback rows go to
                // the monitor and, where applicable, the message log. The message log is checked
                // on its own only otherwise, including while paused, so a frame never gets two
                // message log fallbacks.
                if (!packetMonitorPaused && monitorRowsBeforeHandoff >= 0 && monitorRowsAfterHandoff == monitorRowsBeforeHandoff)
                {
                    AddSoundcardDecodedFrameFallbackRows(decodedFrame, packetTime, "fallback");
                }
                else if (ShouldAddDecodedFrameToMessageLog(decodedFrame) && messageRowsBeforeHandoff >= 0 && messageRowsAfterHandoff == messageRowsBeforeHandoff)
                {
                    AddMessageLogRow(
                        "RX",
                        decodedFrame.From,
                        decodedFrame.To,
                        decodedFrame.ViaPath,
                        decodedFrame.Type,
                        decodedFrame.Info);

                    soundcardRawCapture.AppendStatus("message log fallback " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To);
                }

                // A paused monitor is noted in the status, so a decoded frame that was not shown
                // can still be seen there.
                if (packetMonitorPaused)
                {
                    soundcardLastStatus = "Sound Card RX decoded " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To + " - Packet Monitor paused";
                    lastTncAction = "Sound Card RX decoded " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To + " - Packet Monitor paused";
                }
                else
                {
                    soundcardLastStatus = "Sound Card RX visible " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To;
                    lastTncAction = "Sound Card RX visible " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To;
                }

                DiagnosticLog(
                    "SOUNDCARD_RX",
                    "Decoded; from=" + (decodedFrame.From ?? string.Empty) +
                    "; to=" + (decodedFrame.To ?? string.Empty) +
                    "; via=" + (decodedFrame.ViaPath ?? string.Empty) +
                    "; type=" + (decodedFrame.Type ?? string.Empty) +
                    "; info=" + (decodedFrame.Info ?? string.Empty) +
                    "; " + BuildSoundcardLastBurstDiagnosticText());

                UpdateStatusForSelectedTab();
                UpdateCurrentTncInterfaceStatusLabels();
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
            }
            catch (Exception ex)
            {
                // An exception after decoding still shows the frame through fallback rows tagged
                // "route error". An exception before decoding, such as from DecodeAx25Frame,
                // counts as a dropped packet.
                if (decodedFrame != null)
                {
                    AddSoundcardDecodedFrameFallbackRows(decodedFrame, packetTime, "route error");
                    soundcardLastStatus = "Sound Card RX visible fallback " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To;
                    lastTncAction = "Sound Card RX visible fallback " + decodedFrame.Type + " " + decodedFrame.From + ">" + decodedFrame.To;
                }
                else
                {
                    MarkDroppedRxPacket();
                    soundcardRawCapture.AppendStatus("handoff decode failed " + ex.Message);
                    soundcardLastStatus = "Sound Card RX decode failed: " + ex.Message;
                    lastTncAction = "Sound Card RX decode failed";
                }

                DiagnosticRecordException("Sound Card RX frame handoff/decode failed", ex);
                UpdateCurrentTncInterfaceStatusLabels();
                UpdateTncStatusLabels();
                UpdateRuntimeStatusLabels();
            }
        }
        private bool IsSoundcardDecodedFrameValidForDisplay(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
                return false;

            if (!IsSoundcardAx25SourceCallValid(decodedFrame.From))
                return false;

            if (!IsSoundcardAx25DestinationCallValid(decodedFrame.To))
                return false;

            if (!IsSoundcardAx25ViaPathValid(decodedFrame.ViaPath))
                return false;

            string upperType = (decodedFrame.Type ?? string.Empty).Trim().ToUpperInvariant();

            // "U" and the empty type are rejected here, before the list lookup.
            if (upperType == "U" || upperType.Length == 0)
                return false;

            if (!IsSoundcardAx25KnownFrameType(upperType))
                return false;

            if ((upperType == "UI" || upperType == "I") &&
                !IsSoundcardAx25InfoTextAcceptable(decodedFrame.Info))
            {
                return false;
            }

            return true;
        }
        /// <summary>
        /// Ten types are accepted, compared after trimming and upper-casing, so " rr " counts as
        /// RR. Anything else, including a bare "U", is unknown.
        /// </summary>
        private bool IsSoundcardAx25KnownFrameType(string frameType)
        {
            string normalizedType = (frameType ?? string.Empty).Trim().ToUpperInvariant();

            switch (normalizedType)
            {
                case "I":
                case "UI":
                case "RR":
                case "UA":
                case "DM":
                case "RNR":
                case "REJ":
                case "SABM":
                case "DISC":
                case "FRMR":
                    return true;
                default:
                    return false;
            }
        }
        private bool IsSoundcardAx25SourceCallValid(string callsign)
        {
            return IsSoundcardAx25CallValid(callsign, false);
        }
        private bool IsSoundcardAx25DestinationCallValid(string callsign)
        {
            return IsSoundcardAx25CallValid(callsign, true);
        }
        /// <summary>
        /// Empty or whitespace means no digipeaters and is valid. Otherwise the path is split on
        /// commas with empty pieces dropped, so "A,,B" gives two entries. More than 8 entries
        /// fails, and each entry must be a callsign with no internal spaces.
        /// </summary>
        private bool IsSoundcardAx25ViaPathValid(string viaPath)
        {
            if (string.IsNullOrWhiteSpace(viaPath))
                return true;

            string[] entries = viaPath.Split(new char[] { ',' }, StringSplitOptions.RemoveEmptyEntries);

            if (entries.Length > 8)
                return false;

            foreach (string entry in entries)
            {
                if (!IsSoundcardAx25CallValid(entry.Trim(), false))
                    return false;
            }

            return true;
        }
        /// <summary>
        /// At most 10 characters are allowed after trimming, with an optional SSID of one or two
        /// digits in 0..15 after the last '-'. The base must have 1 to 6 characters from A–Z and
        /// 0–9, with spaces only when allowInternalSpaces is set. "N0CALL-7" passes, "N0CALL-16"
        /// fails the SSID range, "n0call" fails on lower case, and "AB-C-1" fails because the base
        /// "AB-C" contains '-'.
        /// </summary>
        private bool IsSoundcardAx25CallValid(string callsign, bool allowInternalSpaces)
        {
            if (string.IsNullOrWhiteSpace(callsign))
                return false;

            string trimmed = callsign.Trim();

            if (trimmed.Length > 10)
                return false;

            string baseCallsign = trimmed;
            int ssidSeparatorIndex = trimmed.LastIndexOf('-');

            if (ssidSeparatorIndex >= 0)
            {
                baseCallsign = trimmed.Substring(0, ssidSeparatorIndex);
                string ssidText = trimmed.Substring(ssidSeparatorIndex + 1);

                if (ssidText.Length == 0 || ssidText.Length > 2)
                    return false;

                int ssidValue;
                if (!int.TryParse(ssidText, out ssidValue))
                    return false;

                if (ssidValue < 0 || ssidValue > 15)
                    return false;
            }

            // Spaces are removed before the length check, so with internal spaces allowed "AB C"
            // counts as 3 characters.
            string lettersAndDigitsOnly = baseCallsign.Replace(" ", string.Empty);

            if (lettersAndDigitsOnly.Length < 1 || lettersAndDigitsOnly.Length > 6)
                return false;

            bool hasCallLetterOrDigit = false;

            for (int index = 0; index < baseCallsign.Length; index++)
            {
                char ch = baseCallsign[index];

                if (ch == ' ')
                {
                    if (!allowInternalSpaces)
                        return false;

                    continue;
                }

                bool isUpper = ch >= 'A' && ch <= 'Z';
                bool isDigit = ch >= '0' && ch <= '9';

                if (!isUpper && !isDigit)
                    return false;

                hasCallLetterOrDigit = true;
            }

            return hasCallLetterOrDigit;
        }
        /// <summary>
        /// Null or empty info is accepted. CR, LF and tab are ignored, other codes below 32 and 127
        /// count as control, and everything else, including non-ASCII, counts as printable. With
        /// any control present, at least 8 printable characters are needed and controls may be at
        /// most one eighth of them. For example, 2 controls with 16 printable pass (16 ≤ 16), while
        /// 3 with 16 fail (24 &gt; 16).
        /// </summary>
        private bool IsSoundcardAx25InfoTextAcceptable(string infoText)
        {
            if (string.IsNullOrEmpty(infoText))
                return true;

            int controlCount = 0;
            int printableCount = 0;

            for (int index = 0; index < infoText.Length; index++)
            {
                char ch = infoText[index];

                if (ch == '\r' || ch == '\n' || ch == '\t')
                    continue;

                if (ch < 32 || ch == 127)
                {
                    controlCount++;
                    continue;
                }

                printableCount++;
            }

            if (controlCount == 0)
                return true;

            if (printableCount < 8)
                return false;

            return controlCount * 8 <= printableCount;
        }
        private string BuildSoundcardDecodedFramePreview(DecodedAx25Frame decodedFrame)
        {
            if (decodedFrame == null)
                return "null";

            return (decodedFrame.From ?? string.Empty) + ">" +
                (decodedFrame.To ?? string.Empty) + " via " +
                (decodedFrame.ViaPath ?? string.Empty) + " type " +
                (decodedFrame.Type ?? string.Empty);
        }
        /// <summary>
        /// The info cell becomes "Sound Card RX " plus the reason only when the frame has no info;
        /// the message log row always gets the frame's own info.
        /// </summary>
        private void AddSoundcardDecodedFrameFallbackRows(DecodedAx25Frame decodedFrame, string time, string reason)
        {
            if (decodedFrame == null)
                return;

            string infoText = decodedFrame.Info ?? string.Empty;

            if (!string.IsNullOrWhiteSpace(reason))
                infoText = infoText.Length == 0 ? "Sound Card RX " + reason : infoText;

            AddPacketMonitorRow(
                time,
                decodedFrame.From,
                decodedFrame.To,
                decodedFrame.ViaPath,
                decodedFrame.Type,
                infoText);

            if (ShouldAddDecodedFrameToMessageLog(decodedFrame))
            {
                AddMessageLogRow(
                    "RX",
                    decodedFrame.From,
                    decodedFrame.To,
                    decodedFrame.ViaPath,
                    decodedFrame.Type,
                    decodedFrame.Info);
            }
        }
        /// <summary>
        /// The offline fallback runs first because it needs the burst samples that the reset at the
        /// end clears. The capture is saved when enabled or still active and discarded otherwise. A
        /// non-empty saved path is reported in the status and the diagnostic log.
        /// </summary>
        private void FinishSoundcardRawCaptureIfNeeded(string reason)
        {
            RunSoundcardAudioPhaseFallbackIfNeeded(reason);

            string savedPath = string.Empty;

            if (IsSoundcardRawCaptureEnabled() || soundcardRawCapture.IsActive)
                savedPath = soundcardRawCapture.FinishAndSave(reason, BuildSoundcardLastBurstDiagnosticText());
            else
                soundcardRawCapture.Reset();

            ResetSoundcardAudioPhaseFallbackState();

            if (!string.IsNullOrWhiteSpace(savedPath))
            {
                soundcardLastStatus = "Raw capture saved " + savedPath;
                DiagnosticLog("SOUNDCARD_CAPTURE", "Saved; reason=" + (reason ?? string.Empty) + "; path=" + savedPath + "; " + BuildSoundcardLastBurstDiagnosticText());
            }
        }
        private bool IsSoundcardRawCaptureEnabled()
        {
            return soundcardRawCaptureEnabled;
        }
        private string BuildSoundcardRawCaptureDiagnosticText()
        {
            if (!IsSoundcardRawCaptureEnabled())
                return "raw capture off";

            return soundcardRawCapture.BuildDiagnosticText();
        }
        /// <summary>
        /// Samples are clamped to -1..1 and collected until SoundcardAudioFallbackMaxSamples is
        /// reached; later samples of the burst are dropped. sampleCount is bounded by the array
        /// length.
        /// </summary>
        private void AppendSoundcardAudioPhaseFallbackSamples(double[] samples, int sampleCount)
        {
            if (samples == null || sampleCount <= 0)
                return;

            int safeCount = Math.Min(sampleCount, samples.Length);

            for (int index = 0; index < safeCount; index++)
            {
                if (soundcardAudioFallbackSamples.Count >= SoundcardAudioFallbackMaxSamples)
                    break;

                double sample = samples[index];

                if (sample > 1.0)
                    sample = 1.0;
                else if (sample < -1.0)
                    sample = -1.0;

                soundcardAudioFallbackSamples.Add(sample);
            }
        }
        /// <summary>
        /// The offline decode runs only for a burst with no live frames. This keeps frames already
        /// decoded live from being dispatched a second time. The burst must also hold at least
        /// 1200 samples.
        /// </summary>
        private void RunSoundcardAudioPhaseFallbackIfNeeded(string reason)
        {
            // Nothing happens when neither a burst nor a capture is running.
            if (!soundcardRxBurstActive && !soundcardRawCapture.IsActive)
                return;

            if (soundcardAudioFallbackSamples.Count < 1200)
            {
                soundcardRawCapture.AppendStatus("audio phase fallback skipped, not enough samples");
                return;
            }

            if (soundcardLiveFramesInCurrentCapture > 0)
            {
                soundcardRawCapture.AppendStatus("audio phase fallback skipped, live frames " + soundcardLiveFramesInCurrentCapture.ToString());
                return;
            }

            // Frames from the offline decode are dispatched like live ones but without a copy.
            // Their count goes to soundcardAudioFallbackFramesInCurrentCapture, not to the live
            // counter.
            double[] audioSamples = soundcardAudioFallbackSamples.ToArray();
            SoundcardAudioPhaseDecodeResult fallbackResult = soundcardAudioPhaseDecoder.DecodeFramesNoFcs(audioSamples, audioSamples.Length);
            soundcardRawCapture.AppendStatus("audio phase fallback " + fallbackResult.BuildDiagnosticText());

            int dispatchedCount = 0;

            foreach (byte[] frameBytes in fallbackResult.FramesNoFcs)
            {
                if (frameBytes == null || frameBytes.Length == 0)
                    continue;

                DispatchSoundcardDecodedAx25Frame(frameBytes);
                dispatchedCount++;
            }

            soundcardAudioFallbackFramesInCurrentCapture += dispatchedCount;

            if (dispatchedCount > 0)
                soundcardRawCapture.AppendStatus("audio phase fallback dispatched " + dispatchedCount.ToString() + " frame(s)");
        }
        /// <summary>
        /// This is called at burst start, at burst end and during own TX. It also clears
        /// soundcardRxBurstActive, so the next qualifying block starts a new burst.
        /// </summary>
        private void ResetSoundcardAudioPhaseFallbackState()
        {
            soundcardAudioFallbackSamples.Clear();
            soundcardLiveFramesInCurrentCapture = 0;
            soundcardAudioFallbackFramesInCurrentCapture = 0;
            soundcardRxBurstActive = false;
        }
        /// <summary>
        /// This uses the lower DCD off threshold, so activity is recorded even for levels that
        /// never reach the on level that opens the gate.
        /// </summary>
        private void UpdateSoundcardActivityTimesFromLevel(int level)
        {
            if (level >= GetSoundcardDcdOffLevel())
                lastSoundcardSignalUtc = DateTime.UtcNow;
        }
        /// <summary>
        /// DateTime.MinValue means no lock has been recorded, so there is nothing to hold.
        /// </summary>
        private bool ShouldHoldSoundcardPllLoss()
        {
            if (lastSoundcardPllLockHoldUtc == DateTime.MinValue)
                return false;

            return (DateTime.UtcNow - lastSoundcardPllLockHoldUtc).TotalSeconds <= SoundcardPllLockHoldSeconds;
        }
        /// <summary>
        /// Receive is muted while transmitting and up to the deadline set by
        /// ExtendSoundcardRxMuteAfterTx. With 300 ms, blocks in the first 300 ms after that call
        /// are still muted.
        /// </summary>
        private bool IsSoundcardRxMutedForOwnTx()
        {
            return soundcardTxActive || DateTime.UtcNow <= soundcardRxMutedUntilUtc;
        }
        private void ResetSoundcardRxPathDuringOwnTx()
        {
            soundcardDemodGateOpen = false;
            ResetSoundcardAudioPhaseFallbackState();

            // The decoders are reset only when one of them has processed something, so consecutive
            // muted blocks do not reset them again.
            if (soundcardAfskPllDemodulator.TotalSamplesProcessed > 0 ||
                soundcardAfskSymbolClock.TotalSymbolsProcessed > 0 ||
                soundcardAfskNrziDecoder.TotalBits > 0 ||
                soundcardAx25BitstreamDecoder.TotalBitsProcessed > 0)
            {
                soundcardAfskPllDemodulator.Reset();
                soundcardAfskSymbolClock.Reset();
                soundcardAfskNrziDecoder.Reset();
                soundcardAx25BitstreamDecoder.Reset();
            }
        }
        /// <summary>
        /// The deadline is set from now and replaces any earlier one, so a call can shorten the
        /// mute as well as lengthen it.
        /// </summary>
        private void ExtendSoundcardRxMuteAfterTx()
        {
            soundcardRxMutedUntilUtc = DateTime.UtcNow.AddMilliseconds(GetSoundcardRxUnmuteAfterPttMilliseconds());
        }
        /// <summary>
        /// The gate opens at the on level and stays open while the level is strictly above the off
        /// level. With on 30 and off 20, levels 35, 25 and 21 keep it open and 20 closes it. From
        /// closed, 25 does not open it.
        /// </summary>
        private bool ShouldProcessSoundcardDemodulation(int level)
        {
            if (level >= GetSoundcardDcdOnLevel())
            {
                soundcardDemodGateOpen = true;
                return true;
            }

            if (soundcardDemodGateOpen && level > GetSoundcardDcdOffLevel())
                return true;

            soundcardDemodGateOpen = false;
            return false;
        }
        /// <summary>
        /// Nothing happens when none of the three downstream stages has processed anything.
        /// Otherwise the burst summary is marked "pll lost" before the stages are cleared. The PLL
        /// is not reset here.
        /// </summary>
        private void ResetSoundcardBitstreamPathIfNeeded()
        {
            if (soundcardAfskSymbolClock.TotalSymbolsProcessed == 0 &&
                soundcardAfskNrziDecoder.TotalBits == 0 &&
                soundcardAx25BitstreamDecoder.TotalBitsProcessed == 0)
            {
                return;
            }

            UpdateSoundcardLastBurstSummary("pll lost");
            soundcardAfskSymbolClock.Reset();
            soundcardAfskNrziDecoder.Reset();
            soundcardAx25BitstreamDecoder.Reset();
        }
    }
}
