/*
 * Records one receive burst for offline diagnosis: incoming audio is clamped and stored as 16-bit
 * samples, each decoder stage's output is kept as a character string, and a timestamped block log
 * collects per-block counts, all under one lock. BeginIfNeeded opens a capture, the Append methods
 * add data only while it is active, and FinishAndSave closes it and writes a mono WAV file plus a
 * text report; Reset discards without saving. The report also reruns a brute-force decode for each
 * tried symbol phase, from the stored PLL decisions or the raw audio, through NRZI, flag search,
 * unstuffing and frame scoring.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace PacketConsolePro
{
    /// <summary>
    /// Every public member takes syncRoot; the private helpers ending in Unsafe and the report
    /// builders run only from inside those locked sections, so they touch the buffers without
    /// locking again.
    /// </summary>
    internal sealed class SoundcardRawCapture
    {
        /// <summary>
        /// 72000 samples is six seconds at the default 12000 Hz rate but only 1.5 seconds at 48000
        /// Hz; audio beyond it is dropped and audio_truncated is set.
        /// </summary>
        private const int MaxAudioSamples = 72000;
        /// <summary>
        /// Shared cap for each of the PLL, symbol and NRZI strings, checked before every character,
        /// so each string stops at exactly 96000 characters and sets sequenceTruncated.
        /// </summary>
        private const int MaxSequenceCharacters = 96000;
        /// <summary>
        /// Soft cap: checked only before a line is added, so the log can end slightly past it, and
        /// every later line, including END, is skipped.
        /// </summary>
        private const int MaxBlockLogCharacters = 120000;

        private readonly object syncRoot = new object();
        private readonly int sampleRate;
        /// <summary>
        /// Stored as rounded 16-bit PCM so the WAV writer and the audio phase scan read one copy.
        /// </summary>
        private readonly List<short> audioSamples = new List<short>(MaxAudioSamples);
        private readonly StringBuilder blockLog = new StringBuilder();
        /// <summary>
        /// One character per PLL decision sample: M for mark, S for space, '.' for an invalid
        /// decision.
        /// </summary>
        private readonly StringBuilder pllDecisions = new StringBuilder();
        /// <summary>
        /// Same M/S/'.' encoding, one character per recovered symbol.
        /// </summary>
        private readonly StringBuilder symbolDecisions = new StringBuilder();
        /// <summary>
        /// One character per NRZI bit: '0', '1', or '.' when the bit is invalid.
        /// </summary>
        private readonly StringBuilder nrziBits = new StringBuilder();

        private bool active;
        private bool audioTruncated;
        private bool sequenceTruncated;
        /// <summary>
        /// Only increases and is not cleared by Reset or FinishAndSave; it numbers the BEGIN lines
        /// across captures.
        /// </summary>
        private int captureCounter;
        private DateTime startUtc = DateTime.MinValue;
        /// <summary>
        /// Updated on each audio block and at finish; written to the report as end_utc.
        /// </summary>
        private DateTime lastAppendUtc = DateTime.MinValue;
        private string rxDeviceName = "";
        private string txDeviceName = "";
        /// <summary>
        /// Holds the last report path, or a 'save failed' message after an exception;
        /// BuildDiagnosticText reads it.
        /// </summary>
        private string lastSavedTextPath = "";
        private string lastSavedWavPath = "";

        public SoundcardRawCapture(int sampleRate)
        {
            // A non-positive rate falls back to 12000 Hz so the WAV header and symbol-length math
            // always get a positive rate; 12000 Hz gives exactly 10 samples per 1200-baud symbol.
            this.sampleRate = sampleRate <= 0 ? 12000 : sampleRate;
        }

        public bool IsActive
        {
            get
            {
                lock (syncRoot)
                {
                    return active;
                }
            }
        }

        /// <summary>
        /// Drops the current capture without saving; device names, the counter and the last saved
        /// path are kept.
        /// </summary>
        public void Reset()
        {
            lock (syncRoot)
            {
                active = false;
                audioSamples.Clear();
                blockLog.Clear();
                pllDecisions.Clear();
                symbolDecisions.Clear();
                nrziBits.Clear();
                audioTruncated = false;
                sequenceTruncated = false;
                startUtc = DateTime.MinValue;
                lastAppendUtc = DateTime.MinValue;
            }
        }

        /// <summary>
        /// A second call while a capture runs changes nothing, keeping the existing buffers and
        /// device names. On start it clears leftovers, including those left when FinishAndSave
        /// found nothing to save, and substitutes placeholder names for blank device names.
        /// </summary>
        public void BeginIfNeeded(string rxDeviceName, string txDeviceName)
        {
            lock (syncRoot)
            {
                if (active)
                {
                    return;
                }

                active = true;
                audioSamples.Clear();
                blockLog.Clear();
                pllDecisions.Clear();
                symbolDecisions.Clear();
                nrziBits.Clear();
                audioTruncated = false;
                sequenceTruncated = false;
                startUtc = DateTime.UtcNow;
                lastAppendUtc = startUtc;
                this.rxDeviceName = string.IsNullOrWhiteSpace(rxDeviceName) ? "Default input device" : rxDeviceName;
                this.txDeviceName = string.IsNullOrWhiteSpace(txDeviceName) ? "Default output device" : txDeviceName;
                captureCounter++;
                AppendBlockLogLineUnsafe("BEGIN raw capture " + captureCounter.ToString(CultureInfo.InvariantCulture));
            }
        }

        /// <summary>
        /// Converts one block of floating-point audio, expected in [-1, 1], to 16-bit PCM and logs
        /// the block's counts plus the DCD and gate flags.
        /// </summary>
        public void AppendAudioBlock(double[] samples, int sampleCount, int level, bool dcdActive, bool gateOpen)
        {
            // Checked before the lock, since these arguments need no shared state.
            if (samples == null || sampleCount <= 0)
            {
                return;
            }

            lock (syncRoot)
            {
                if (!active)
                {
                    return;
                }

                // Never reads past the array even when sampleCount exceeds its length.
                int count = Math.Min(sampleCount, samples.Length);
                for (int i = 0; i < count; i++)
                {
                    // Once full, the rest of this block and every later block are dropped, but
                    // each block still gets a log line.
                    if (audioSamples.Count >= MaxAudioSamples)
                    {
                        audioTruncated = true;
                        break;
                    }

                    // Out-of-range input is clamped rather than wrapped: 1.7 stores 32767 and -3
                    // stores -32767; 0.5 gives 16383.5, which Math.Round's default to-even
                    // rounding turns into 16384.
                    double value = samples[i];
                    if (value > 1.0)
                    {
                        value = 1.0;
                    }
                    else if (value < -1.0)
                    {
                        value = -1.0;
                    }

                    audioSamples.Add((short)Math.Round(value * 32767.0));
                }

                lastAppendUtc = DateTime.UtcNow;
                // The logged sample count is what was offered, capped by the array length, not
                // what was kept; 'stored' shows the running total after any truncation.
                AppendBlockLogLineUnsafe(
                    "audio samples " + count.ToString(CultureInfo.InvariantCulture) +
                    ", stored " + audioSamples.Count.ToString(CultureInfo.InvariantCulture) +
                    ", level " + level.ToString(CultureInfo.InvariantCulture) +
                    ", dcd " + (dcdActive ? "on" : "off") +
                    ", gate " + (gateOpen ? "open" : "closed"));
            }
        }

        /// <summary>
        /// Logs a PLL block summary and appends its per-sample decisions; that decision string
        /// later feeds BuildPhaseDecodeScanText.
        /// </summary>
        public void AppendPllBlock(AfskPllDemodulatorBlock pllBlock, string diagnosticText)
        {
            lock (syncRoot)
            {
                if (!active)
                {
                    return;
                }

                AppendBlockLogLineUnsafe(
                    "pll block samples " + pllBlock.SampleCount.ToString(CultureInfo.InvariantCulture) +
                    ", valid " + pllBlock.ValidDecisionSampleCount.ToString(CultureInfo.InvariantCulture) +
                    ", lock " + (pllBlock.IsLocked ? "yes" : "no") +
                    ", decision " + pllBlock.Decision +
                    ", quality " + pllBlock.Quality.ToString("0.000", CultureInfo.InvariantCulture) +
                    ", diag " + SafeSingleLine(diagnosticText));

                AppendPllDecisionSamplesUnsafe(pllBlock.DecisionSamples, pllBlock.SampleCount);
            }
        }

        /// <summary>
        /// Logs one summary line plus one line per stage diagnostic, then appends the symbol and
        /// NRZI strings. These are the live decoder's results; the phase scans in the report are
        /// computed separately from the PLL string and the audio.
        /// </summary>
        public void AppendDecodedBlock(
            AfskSymbolClockBlock symbolBlock,
            AfskNrziDecoderBlock nrziBlock,
            Ax25BitstreamDecoderBlock ax25Block,
            string symbolDiagnosticText,
            string nrziDiagnosticText,
            string ax25DiagnosticText)
        {
            lock (syncRoot)
            {
                if (!active)
                {
                    return;
                }

                AppendBlockLogLineUnsafe(
                    "decoded symbols " + symbolBlock.SymbolCount.ToString(CultureInfo.InvariantCulture) +
                    ", nrzi bits " + nrziBlock.BitCount.ToString(CultureInfo.InvariantCulture) +
                    ", ax25 flags " + ax25Block.FlagCount.ToString(CultureInfo.InvariantCulture) +
                    ", ax25 frames " + ax25Block.FrameCandidateCount.ToString(CultureInfo.InvariantCulture) +
                    ", ax25 bytes " + ax25Block.ByteCount.ToString(CultureInfo.InvariantCulture) +
                    ", ax25 abort " + ax25Block.AbortCount.ToString(CultureInfo.InvariantCulture));

                AppendBlockLogLineUnsafe("symbol diag " + SafeSingleLine(symbolDiagnosticText));
                AppendBlockLogLineUnsafe("nrzi diag " + SafeSingleLine(nrziDiagnosticText));
                AppendBlockLogLineUnsafe("ax25 diag " + SafeSingleLine(ax25DiagnosticText));

                AppendSymbolSamplesUnsafe(symbolBlock.Symbols, symbolBlock.SymbolCount);
                AppendNrziBitsUnsafe(nrziBlock.Bits, nrziBlock.BitCount);
            }
        }

        public void AppendStatus(string text)
        {
            lock (syncRoot)
            {
                if (!active)
                {
                    return;
                }

                AppendBlockLogLineUnsafe("status " + SafeSingleLine(text));
            }
        }

        /// <summary>
        /// Ends the capture and returns the report path, or an empty string when nothing was
        /// captured or saving failed. File writing happens while the lock is held, so Append calls
        /// from other threads wait until it finishes.
        /// </summary>
        public string FinishAndSave(string reason, string burstSummary)
        {
            lock (syncRoot)
            {
                if (!active)
                {
                    return "";
                }

                // Marked inactive before logging END, so END is the last entry and any append
                // arriving afterwards is ignored.
                active = false;
                lastAppendUtc = DateTime.UtcNow;
                AppendBlockLogLineUnsafe("END raw capture reason " + SafeSingleLine(reason));

                // A capture holding only log lines is not saved; its buffers stay until the next
                // BeginIfNeeded or Reset clears them.
                if (audioSamples.Count == 0 &&
                    pllDecisions.Length == 0 &&
                    symbolDecisions.Length == 0 &&
                    nrziBits.Length == 0)
                {
                    return "";
                }

                try
                {
                    string directory = BuildCaptureDirectory();
                    Directory.CreateDirectory(directory);

                    // The name is the start time in local time to the millisecond; the WAV and
                    // text files share it and differ only by extension.
                    string baseName = "WeltaTecRaw_" +
                                      startUtc.ToLocalTime().ToString("yyyyMMdd_HHmmssfff", CultureInfo.InvariantCulture);

                    string wavPath = Path.Combine(directory, baseName + ".wav");
                    string textPath = Path.Combine(directory, baseName + ".txt");

                    // The WAV is written first so its path can be listed in the report header.
                    WriteWavFile(wavPath);
                    WriteTextFile(textPath, wavPath, reason, burstSummary);

                    lastSavedWavPath = wavPath;
                    lastSavedTextPath = textPath;
                    return textPath;
                }
                catch (Exception ex)
                {
                    // The exception message replaces the last path so the idle diagnostic reflects
                    // the failure; the caller still gets an empty string.
                    lastSavedTextPath = "save failed: " + ex.Message;
                    return "";
                }
                finally
                {
                    // Runs after success or failure so a finished capture never carries data into
                    // the next one; device names and timestamps are left for the next
                    // BeginIfNeeded to overwrite.
                    audioSamples.Clear();
                    blockLog.Clear();
                    pllDecisions.Clear();
                    symbolDecisions.Clear();
                    nrziBits.Clear();
                    audioTruncated = false;
                    sequenceTruncated = false;
                }
            }
        }

        /// <summary>
        /// While active, reports the live buffer sizes; when idle, the file name and folder of the
        /// last saved report, or that none was saved.
        /// </summary>
        public string BuildDiagnosticText()
        {
            lock (syncRoot)
            {
                if (active)
                {
                    return "raw capture active, audio " +
                           audioSamples.Count.ToString(CultureInfo.InvariantCulture) +
                           ", pll chars " +
                           pllDecisions.Length.ToString(CultureInfo.InvariantCulture) +
                           ", symbols " +
                           symbolDecisions.Length.ToString(CultureInfo.InvariantCulture) +
                           ", bits " +
                           nrziBits.Length.ToString(CultureInfo.InvariantCulture);
                }

                if (string.IsNullOrWhiteSpace(lastSavedTextPath))
                {
                    return "raw capture idle, saved none";
                }

                string folder = Path.GetDirectoryName(lastSavedTextPath) ?? "";
                string file = Path.GetFileName(lastSavedTextPath);
                return "raw capture idle, saved " + file + ", dir " + folder;
            }
        }

        /// <summary>
        /// Maps each decision to one character and stops mid-block when the cap is reached, so the
        /// string never exceeds 96000 characters.
        /// </summary>
        private void AppendPllDecisionSamplesUnsafe(AfskPllDecisionSample[] samples, int sampleCount)
        {
            if (samples == null || sampleCount <= 0)
            {
                return;
            }

            int count = Math.Min(sampleCount, samples.Length);
            for (int i = 0; i < count; i++)
            {
                if (pllDecisions.Length >= MaxSequenceCharacters)
                {
                    sequenceTruncated = true;
                    return;
                }

                AfskPllDecisionSample sample = samples[i];
                // Invalid samples keep their position as '.', which BuildPhaseSymbols later skips.
                if (!sample.Valid)
                {
                    pllDecisions.Append('.');
                }
                else
                {
                    pllDecisions.Append(sample.Mark ? 'M' : 'S');
                }
            }
        }

        private void AppendSymbolSamplesUnsafe(AfskSymbolSample[] samples, int sampleCount)
        {
            if (samples == null || sampleCount <= 0)
            {
                return;
            }

            int count = Math.Min(sampleCount, samples.Length);
            for (int i = 0; i < count; i++)
            {
                if (symbolDecisions.Length >= MaxSequenceCharacters)
                {
                    sequenceTruncated = true;
                    return;
                }

                AfskSymbolSample sample = samples[i];
                if (!sample.Valid)
                {
                    symbolDecisions.Append('.');
                }
                else
                {
                    symbolDecisions.Append(sample.Mark ? 'M' : 'S');
                }
            }
        }

        /// <summary>
        /// Any non-zero bit value is written as '1'.
        /// </summary>
        private void AppendNrziBitsUnsafe(AfskNrziBitSample[] bits, int bitCount)
        {
            if (bits == null || bitCount <= 0)
            {
                return;
            }

            int count = Math.Min(bitCount, bits.Length);
            for (int i = 0; i < count; i++)
            {
                if (nrziBits.Length >= MaxSequenceCharacters)
                {
                    sequenceTruncated = true;
                    return;
                }

                AfskNrziBitSample bit = bits[i];
                if (!bit.Valid)
                {
                    nrziBits.Append('.');
                }
                else
                {
                    nrziBits.Append(bit.Bit == 0 ? '0' : '1');
                }
            }
        }

        /// <summary>
        /// Each entry is a round-trip ISO 8601 UTC timestamp, two spaces, then the text flattened
        /// to one line.
        /// </summary>
        private void AppendBlockLogLineUnsafe(string text)
        {
            // Once full, entries are dropped with no truncation flag in the report.
            if (blockLog.Length >= MaxBlockLogCharacters)
            {
                return;
            }

            blockLog.Append(DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            blockLog.Append("  ");
            blockLog.AppendLine(SafeSingleLine(text));
        }

        /// <summary>
        /// Uses the per-user local application data folder, or the application's base directory
        /// when that path comes back blank.
        /// </summary>
        private string BuildCaptureDirectory()
        {
            string root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (string.IsNullOrWhiteSpace(root))
            {
                root = AppDomain.CurrentDomain.BaseDirectory;
            }

            return Path.Combine(root, "WeltaTec", "SoundcardRaw");
        }

        /// <summary>
        /// Builds the whole report in memory and writes it once as UTF-8. Header lines are
        /// key=value pairs; bracketed sections follow with the two phase scans, the block log and
        /// the three decision strings. end_utc is lastAppendUtc, which FinishAndSave has just set.
        /// </summary>
        private void WriteTextFile(string textPath, string wavPath, string reason, string burstSummary)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine("WeltaTec Sound Card raw capture");
            text.AppendLine("start_utc=" + startUtc.ToString("O", CultureInfo.InvariantCulture));
            text.AppendLine("end_utc=" + lastAppendUtc.ToString("O", CultureInfo.InvariantCulture));
            text.AppendLine("sample_rate=" + sampleRate.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("rx_device=" + rxDeviceName);
            text.AppendLine("tx_device=" + txDeviceName);
            text.AppendLine("reason=" + SafeSingleLine(reason));
            text.AppendLine("burst_summary=" + SafeSingleLine(burstSummary));
            text.AppendLine("wav_file=" + wavPath);
            text.AppendLine("text_file=" + textPath);
            text.AppendLine("audio_samples=" + audioSamples.Count.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("audio_truncated=" + (audioTruncated ? "yes" : "no"));
            text.AppendLine("sequence_truncated=" + (sequenceTruncated ? "yes" : "no"));
            text.AppendLine();
            text.AppendLine("[phase_decode_scan]");
            text.AppendLine(BuildPhaseDecodeScanText());
            text.AppendLine();
            text.AppendLine("[audio_demod_phase_scan]");
            text.AppendLine(BuildAudioDemodPhaseScanText());
            text.AppendLine();
            text.AppendLine("[block_log]");
            // Each log entry already ends with a newline, so the log is appended as is.
            text.Append(blockLog);
            text.AppendLine();
            text.AppendLine("[pll_decisions_per_audio_sample]");
            text.AppendLine(pllDecisions.ToString());
            text.AppendLine();
            text.AppendLine("[symbol_decisions]");
            text.AppendLine(symbolDecisions.ToString());
            text.AppendLine();
            text.AppendLine("[nrzi_bits]");
            text.AppendLine(nrziBits.ToString());

            File.WriteAllText(textPath, text.ToString(), Encoding.UTF8);
        }

        /// <summary>
        /// Re-demodulates the stored audio at each candidate symbol phase rather than relying on
        /// the live PLL. Needs at least a tenth of a second: 1200 samples at 12000 Hz. At 12000 Hz
        /// a symbol is 10 samples, so phases 0 to 9 are tried; the cap of 24 means at 48000 Hz only
        /// offsets 0 to 23 of 40 are scanned.
        /// </summary>
        private string BuildAudioDemodPhaseScanText()
        {
            if (audioSamples.Count < sampleRate / 10)
            {
                return "not enough audio samples";
            }

            int samplesPerSymbol = Math.Max(1, (int)Math.Round(sampleRate / 1200.0));
            int phaseCount = Math.Min(samplesPerSymbol, 24);
            StringBuilder text = new StringBuilder();
            text.AppendLine("samples_per_symbol=" + samplesPerSymbol.ToString(CultureInfo.InvariantCulture));
            text.AppendLine("source=audio_samples");
            for (int phase = 0; phase < phaseCount; phase++)
            {
                // Each phase goes through the same NRZI and frame analysis as the PLL scan, so the
                // two report sections can be compared row by row.
                string symbols = BuildAudioDemodSymbols(samplesPerSymbol, phase);
                string bits = BuildNrziBits(symbols);
                PhaseDecodeResult result = AnalyzePhaseBits(bits);

                text.Append("p");
                text.Append(phase.ToString(CultureInfo.InvariantCulture));
                text.Append(": symbols ");
                text.Append(symbols.Length.ToString(CultureInfo.InvariantCulture));
                text.Append(", bits ");
                text.Append(bits.Length.ToString(CultureInfo.InvariantCulture));
                text.Append(", flags ");
                text.Append(result.FlagCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", gaps ");
                text.Append(result.WideGapCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", best bytes ");
                text.Append(result.BestByteCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", crc ");
                text.Append(string.IsNullOrWhiteSpace(result.BestCrcText) ? "none" : result.BestCrcText);
                text.Append(", addr score ");
                text.Append(result.BestAddressScore.ToString(CultureInfo.InvariantCulture));
                text.Append(", addr qual ");
                text.Append(string.IsNullOrWhiteSpace(result.BestAddressQualityText) ? "" : result.BestAddressQualityText);
                text.Append(", addr ");
                text.Append(string.IsNullOrWhiteSpace(result.BestAddressText) ? "" : result.BestAddressText);
                text.Append(", hex ");
                text.AppendLine(string.IsNullOrWhiteSpace(result.BestHex) ? "" : result.BestHex);
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Splits the audio into back-to-back symbol windows starting at phase and picks mark or
        /// space by comparing correlation energy at 1200 and 2200 Hz, a single-bin DFT per tone;
        /// these are the Bell 202 tones used for 1200-baud AFSK packet.
        /// </summary>
        private string BuildAudioDemodSymbols(int samplesPerSymbol, int phase)
        {
            const double markFrequency = 1200.0;
            const double spaceFrequency = 2200.0;
            const double markRadiansPerSecond = 2.0 * Math.PI * markFrequency;
            const double spaceRadiansPerSecond = 2.0 * Math.PI * spaceFrequency;
            const double locatorMinPower = 0.000001;
            const double locatorMinTone = 0.0000005;
            const double locatorMinDelta = 0.03;
            const int locatorMaxNoLockSymbols = 20;

            // The reference tables cover one window and restart at index 0 for every window; only
            // magnitudes are compared, so where the tone's cycle falls within a window does not
            // matter.
            double[] markCos = new double[samplesPerSymbol];
            double[] markSin = new double[samplesPerSymbol];
            double[] spaceCos = new double[samplesPerSymbol];
            double[] spaceSin = new double[samplesPerSymbol];
            for (int i = 0; i < samplesPerSymbol; i++)
            {
                double time = (double)i / (double)sampleRate;
                markCos[i] = Math.Cos(markRadiansPerSecond * time);
                markSin[i] = Math.Sin(markRadiansPerSecond * time);
                spaceCos[i] = Math.Cos(spaceRadiansPerSecond * time);
                spaceSin[i] = Math.Sin(spaceRadiansPerSecond * time);
            }

            StringBuilder symbols = new StringBuilder();
            int noLockCount = 0;
            for (int start = phase; start + samplesPerSymbol <= audioSamples.Count; start += samplesPerSymbol)
            {
                double markI = 0.0;
                double markQ = 0.0;
                double spaceI = 0.0;
                double spaceQ = 0.0;
                double power = 0.0;
                for (int i = 0; i < samplesPerSymbol; i++)
                {
                    // Divides by 32768 rather than the 32767 used when storing, so a full-scale
                    // sample reads just under 1.0.
                    double value = audioSamples[start + i] / 32768.0;
                    power += value * value;
                    markI += value * markCos[i];
                    markQ += value * -markSin[i];
                    spaceI += value * spaceCos[i];
                    spaceQ += value * -spaceSin[i];
                }

                // Dividing by N squared normalizes the squared correlation: a full-scale 1200 Hz
                // tone at 12000 Hz, exactly one cycle per 10-sample window, gives markPower of
                // about 0.25.
                double denominator = (double)samplesPerSymbol * (double)samplesPerSymbol;
                double markPower = (markI * markI + markQ * markQ) / denominator;
                double spacePower = (spaceI * spaceI + spaceQ * spaceQ) / denominator;
                double totalTonePower = markPower + spacePower;
                // A window is a no-lock when it is nearly silent, has almost no energy at either
                // tone, or the tones differ by under 3% of their sum: mark 0.0010 against space
                // 0.00098 differ by about 1%, so it is skipped. Skipped windows add no character,
                // so symbols after a gap join directly to those before.
                if (power < locatorMinPower ||
                    totalTonePower < locatorMinTone ||
                    Math.Abs(markPower - spacePower) / totalTonePower < locatorMinDelta)
                {
                    noLockCount++;
                    // Leading no-lock windows are skipped without limit; once any symbol exists,
                    // more than 20 consecutive no-lock windows end the scan.
                    if (noLockCount > locatorMaxNoLockSymbols &&
                        symbols.Length > 0)
                    {
                        break;
                    }

                    continue;
                }

                noLockCount = 0;
                symbols.Append(markPower > spacePower ? 'M' : 'S');
            }

            return symbols.ToString();
        }

        /// <summary>
        /// Rebuilds symbols by sampling the stored PLL decision string every samplesPerSymbol
        /// characters, once per candidate phase, then decodes each result like the audio scan.
        /// Returns a placeholder line when no PLL decisions were recorded.
        /// </summary>
        private string BuildPhaseDecodeScanText()
        {
            string pllText = pllDecisions.ToString();
            if (string.IsNullOrWhiteSpace(pllText))
            {
                return "no pll decisions";
            }

            int samplesPerSymbol = Math.Max(1, (int)Math.Round(sampleRate / 1200.0));
            int phaseCount = Math.Min(samplesPerSymbol, 24);
            StringBuilder text = new StringBuilder();
            text.AppendLine("samples_per_symbol=" + samplesPerSymbol.ToString(CultureInfo.InvariantCulture));

            for (int phase = 0; phase < phaseCount; phase++)
            {
                string symbols = BuildPhaseSymbols(pllText, phase, samplesPerSymbol);
                string bits = BuildNrziBits(symbols);
                PhaseDecodeResult result = AnalyzePhaseBits(bits);

                text.Append("p");
                text.Append(phase.ToString(CultureInfo.InvariantCulture));
                text.Append(": symbols ");
                text.Append(symbols.Length.ToString(CultureInfo.InvariantCulture));
                text.Append(", bits ");
                text.Append(bits.Length.ToString(CultureInfo.InvariantCulture));
                text.Append(", flags ");
                text.Append(result.FlagCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", gaps ");
                text.Append(result.WideGapCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", best bytes ");
                text.Append(result.BestByteCount.ToString(CultureInfo.InvariantCulture));
                text.Append(", crc ");
                text.Append(string.IsNullOrWhiteSpace(result.BestCrcText) ? "none" : result.BestCrcText);
                text.Append(", addr score ");
                text.Append(result.BestAddressScore.ToString(CultureInfo.InvariantCulture));
                text.Append(", addr qual ");
                text.Append(string.IsNullOrWhiteSpace(result.BestAddressQualityText) ? "" : result.BestAddressQualityText);
                text.Append(", addr ");
                text.Append(string.IsNullOrWhiteSpace(result.BestAddressText) ? "" : result.BestAddressText);
                text.Append(", hex ");
                text.AppendLine(string.IsNullOrWhiteSpace(result.BestHex) ? "" : result.BestHex);
            }

            return text.ToString().TrimEnd();
        }

        /// <summary>
        /// Takes every samplesPerSymbol-th character starting at phase: with 10 samples per symbol
        /// and phase 3 it reads indices 3, 13, 23 and so on. A '.' at those positions is dropped,
        /// shortening the symbol string instead of leaving a gap.
        /// </summary>
        private string BuildPhaseSymbols(string pllText, int phase, int samplesPerSymbol)
        {
            StringBuilder symbols = new StringBuilder();
            for (int i = phase; i < pllText.Length; i += samplesPerSymbol)
            {
                char c = pllText[i];
                if (c == 'M' || c == 'S')
                {
                    symbols.Append(c);
                }
            }

            return symbols.ToString();
        }

        /// <summary>
        /// NRZI decoding: no change between adjacent symbols is a 1 and a change is a 0, so the
        /// output is one shorter than the input; MMSS gives 101.
        /// </summary>
        private string BuildNrziBits(string symbols)
        {
            if (string.IsNullOrWhiteSpace(symbols))
            {
                return "";
            }

            StringBuilder text = new StringBuilder();
            char previous = symbols[0];
            for (int i = 1; i < symbols.Length; i++)
            {
                char current = symbols[i];
                bool transition = current != previous;
                text.Append(transition ? '0' : '1');
                previous = current;
            }

            return text.ToString();
        }

        /// <summary>
        /// Treats each stretch of bits between consecutive flags as a frame candidate, removes bit
        /// stuffing and tries all eight byte alignments. For each alignment with at least two bytes
        /// it checks the frame check sequence and scores the address field, keeping one best
        /// candidate across all gaps. Inputs under 16 bits, too short for two flags, return the
        /// empty result.
        /// </summary>
        private PhaseDecodeResult AnalyzePhaseBits(string bits)
        {
            PhaseDecodeResult result = new PhaseDecodeResult();
            if (string.IsNullOrWhiteSpace(bits) ||
                bits.Length < 16)
            {
                return result;
            }

            List<int> flagPositions = FindExactFlagPositions(bits);
            result.FlagCount = flagPositions.Count;
            for (int i = 0; i + 1 < flagPositions.Count; i++)
            {
                int dataStart = flagPositions[i] + 8;
                int dataEnd = flagPositions[i + 1];
                // Flags fewer than 9 bits apart carry no data: back-to-back flags are 8 apart, and
                // flags sharing a zero, as in 011111101111110, are 7 apart.
                if (dataEnd <= dataStart || flagPositions[i + 1] - flagPositions[i] <= 8)
                {
                    continue;
                }

                result.WideGapCount++;
                string gapBits = bits.Substring(dataStart, dataEnd - dataStart);
                string unstuffedBits = UnstuffAx25Bits(gapBits);
                for (int bitOffset = 0; bitOffset < 8; bitOffset++)
                {
                    // Fewer than 16 remaining bits cannot form the two bytes a check sequence
                    // needs.
                    if (unstuffedBits.Length - bitOffset < 16)
                    {
                        continue;
                    }

                    byte[] bytes = BuildLsbFirstBytes(unstuffedBits, bitOffset);
                    // Running the CRC over data and its trailing check sequence leaves the fixed
                    // residue 0xF0B8 when the frame is intact, so the FCS position need not be
                    // known.
                    string crcText = bytes.Length >= 2 && CalculateAx25Residue(bytes) == 0xF0B8 ? "ok" : "fail";
                    AddressQuality quality = AnalyzeAddressQuality(bytes);
                    // The first candidate is always taken because BestByteCount starts at 0. A CRC
                    // pass beats any failure; with equal CRC text, a higher address score wins,
                    // then more bytes. A failing candidate never displaces a passing one, since
                    // sameCrc is false and the first clause needs ok.
                    bool sameCrc = result.BestCrcText == null || crcText == result.BestCrcText;
                    bool better =
                        crcText == "ok" && result.BestCrcText != "ok" ||
                        sameCrc && quality.Score > result.BestAddressScore ||
                        sameCrc &&
                        quality.Score == result.BestAddressScore &&
                        bytes.Length > result.BestByteCount;
                    if (result.BestByteCount == 0 || better)
                    {
                        result.BestByteCount = bytes.Length;
                        result.BestCrcText = crcText;
                        result.BestAddressScore = quality.Score;
                        result.BestAddressQualityText = quality.BuildText();
                        result.BestAddressText = BuildAddressPreview(bytes);
                        result.BestHex = BuildHex(bytes, Math.Min(bytes.Length, 24));
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Finds every start of 01111110, the HDLC flag, testing each position, so two flags
        /// sharing a boundary zero are both found.
        /// </summary>
        private List<int> FindExactFlagPositions(string bits)
        {
            List<int> positions = new List<int>();
            for (int i = 0; i + 8 <= bits.Length; i++)
            {
                if (bits[i] == '0' &&
                    bits[i + 1] == '1' &&
                    bits[i + 2] == '1' &&
                    bits[i + 3] == '1' &&
                    bits[i + 4] == '1' &&
                    bits[i + 5] == '1' &&
                    bits[i + 6] == '1' &&
                    bits[i + 7] == '0')
                {
                    positions.Add(i);
                }
            }

            return positions;
        }

        /// <summary>
        /// Removes the zero inserted after five consecutive ones by dropping it and restarting the
        /// count. A run of six or more ones is copied and the zero after it is kept, since the
        /// count must be exactly five.
        /// </summary>
        private string UnstuffAx25Bits(string bits)
        {
            StringBuilder text = new StringBuilder();
            int ones = 0;
            for (int i = 0; i < bits.Length; i++)
            {
                if (bits[i] == '1')
                {
                    ones++;
                    text.Append('1');
                }
                else if (ones == 5)
                {
                    ones = 0;
                }
                else
                {
                    text.Append('0');
                    ones = 0;
                }
            }

            return text.ToString();
        }

        /// <summary>
        /// Packs bits into bytes least significant bit first, the order AX.25 sends them, starting
        /// at bitOffset and dropping any partial last byte: 21 bits at offset 3 give 2 bytes.
        /// </summary>
        private byte[] BuildLsbFirstBytes(string bits, int bitOffset)
        {
            int count = (bits.Length - bitOffset) / 8;
            byte[] bytes = new byte[count];
            for (int byteIndex = 0; byteIndex < count; byteIndex++)
            {
                int value = 0;
                for (int bit = 0; bit < 8; bit++)
                {
                    int index = bitOffset + byteIndex * 8 + bit;
                    if (index < bits.Length && bits[index] == '1')
                    {
                        value |= 1 << bit;
                    }
                }

                bytes[byteIndex] = (byte)(value & 0xFF);
            }

            return bytes;
        }

        /// <summary>
        /// Bitwise reflected CRC-16-CCITT with polynomial 0x8408 and initial value 0xFFFF, without
        /// a final inversion, so the value over a complete frame is the residue the caller
        /// compares.
        /// </summary>
        private ushort CalculateAx25Residue(byte[] bytes)
        {
            ushort value = 0xFFFF;
            for (int i = 0; i < bytes.Length; i++)
            {
                value ^= bytes[i];
                for (int bit = 0; bit < 8; bit++)
                {
                    if ((value & 1) != 0)
                    {
                        value = (ushort)((value >> 1) ^ 0x8408);
                    }
                    else
                    {
                        value >>= 1;
                    }
                }
            }

            return value;
        }

        /// <summary>
        /// Scores how much the first 14 bytes look like AX.25 destination and source address
        /// fields. Shorter input gets score 0 and the text 'short'. Negative totals are clamped to
        /// 0, so the score runs from 0 to 136.
        /// </summary>
        private AddressQuality AnalyzeAddressQuality(byte[] bytes)
        {
            AddressQuality quality = new AddressQuality();
            if (bytes == null || bytes.Length < 14)
            {
                quality.Text = "short";
                return quality;
            }

            AnalyzeAddressField(bytes, 0, ref quality);
            AnalyzeAddressField(bytes, 7, ref quality);
            if (quality.Score < 0)
            {
                quality.Score = 0;
            }

            return quality;
        }

        /// <summary>
        /// Each of six callsign bytes gains 5 when its low bit is clear, as in shifted AX.25
        /// address characters, else loses 10, and gains 5 when the byte shifted right is A–Z, 0–9
        /// or space, else loses 10. The seventh byte gains 8 when both 0x60 bits are set, else
        /// loses 8; a perfect field scores 68.
        /// </summary>
        private void AnalyzeAddressField(byte[] bytes, int offset, ref AddressQuality quality)
        {
            for (int i = 0; i < 6; i++)
            {
                byte raw = bytes[offset + i];
                if ((raw & 0x01) == 0)
                {
                    quality.EvenLowBits++;
                    quality.Score += 5;
                }
                else
                {
                    quality.OddLowBits++;
                    quality.Score -= 10;
                }

                int value = raw >> 1;
                bool valid = (value >= 'A' && value <= 'Z') ||
                             (value >= '0' && value <= '9') ||
                             value == ' ';
                if (valid)
                {
                    quality.ValidCharacters++;
                    quality.Score += 5;
                }
                else
                {
                    quality.BadCharacters++;
                    quality.Score -= 10;
                }
            }

            if ((bytes[offset + 6] & 0x60) == 0x60)
            {
                quality.Score += 8;
            }
            else
            {
                quality.Score -= 8;
            }
        }

        /// <summary>
        /// Formats source then destination as source&gt;destination, taking the second address
        /// field first.
        /// </summary>
        private string BuildAddressPreview(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 14)
            {
                return "short";
            }

            return BuildAddressCall(bytes, 7) + ">" + BuildAddressCall(bytes, 0);
        }

        /// <summary>
        /// Shifts each byte right by one to recover the character, showing '?' outside printable
        /// ASCII. The SSID is bits 1 to 4 of the seventh byte: bytes 82 40 40 40 40 40 62 give A-1
        /// once padding spaces are trimmed.
        /// </summary>
        private string BuildAddressCall(byte[] bytes, int offset)
        {
            StringBuilder call = new StringBuilder();
            for (int i = 0; i < 6; i++)
            {
                int value = bytes[offset + i] >> 1;
                if (value >= 32 && value <= 126)
                {
                    call.Append((char)value);
                }
                else
                {
                    call.Append('?');
                }
            }

            int ssid = (bytes[offset + 6] >> 1) & 0x0F;
            return call.ToString().Trim() + "-" + ssid.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Uppercase two-digit hex separated by spaces, with ' ...' appended when count cuts the
        /// array short; the caller shows at most 24 bytes.
        /// </summary>
        private string BuildHex(byte[] bytes, int count)
        {
            if (bytes == null || bytes.Length == 0 || count <= 0)
            {
                return "";
            }

            int n = Math.Min(count, bytes.Length);
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < n; i++)
            {
                if (i > 0)
                {
                    text.Append(' ');
                }

                text.Append(bytes[i].ToString("X2", CultureInfo.InvariantCulture));
            }

            if (n < bytes.Length)
            {
                text.Append(" ...");
            }

            return text.ToString();
        }

        /// <summary>
        /// Writes a canonical 44-byte PCM header then the samples; BinaryWriter writes integers
        /// little-endian as WAV needs. For 72000 samples at 12000 Hz: data size 144000, RIFF size
        /// 144036, byte rate 24000, block align 2. FileMode.Create overwrites any file of the same
        /// name.
        /// </summary>
        private void WriteWavFile(string wavPath)
        {
            using (FileStream stream = new FileStream(wavPath, FileMode.Create, FileAccess.Write, FileShare.Read))
            using (BinaryWriter writer = new BinaryWriter(stream, Encoding.ASCII))
            {
                int dataSize = audioSamples.Count * 2;
                int riffSize = 36 + dataSize;
                short channels = 1;
                short bitsPerSample = 16;
                int byteRate = sampleRate * channels * bitsPerSample / 8;
                short blockAlign = (short)(channels * bitsPerSample / 8);

                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                writer.Write(riffSize);
                writer.Write(Encoding.ASCII.GetBytes("WAVE"));
                writer.Write(Encoding.ASCII.GetBytes("fmt "));
                // A fmt chunk size of 16 and format tag 1 mark uncompressed PCM.
                writer.Write(16);
                writer.Write((short)1);
                writer.Write(channels);
                writer.Write(sampleRate);
                writer.Write(byteRate);
                writer.Write(blockAlign);
                writer.Write(bitsPerSample);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(dataSize);

                for (int i = 0; i < audioSamples.Count; i++)
                {
                    writer.Write(audioSamples[i]);
                }
            }
        }

        /// <summary>
        /// Keeps each log and header entry on one line so the line-based report sections stay
        /// intact; null or blank text becomes an empty string.
        /// </summary>
        private string SafeSingleLine(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return "";
            }

            return text.Replace('\r', ' ').Replace('\n', ' ').Trim();
        }

        /// <summary>
        /// Score and counters accumulate over both address fields through the ref parameter, which
        /// is why the text reports counts out of 12.
        /// </summary>
        private struct AddressQuality
        {
            public int Score;
            public int EvenLowBits;
            public int OddLowBits;
            public int ValidCharacters;
            public int BadCharacters;
            public string Text;

            /// <summary>
            /// Returns Text when set, which happens only for input too short for two address
            /// fields.
            /// </summary>
            public string BuildText()
            {
                if (!string.IsNullOrWhiteSpace(Text))
                {
                    return Text;
                }

                return "even " + EvenLowBits.ToString(CultureInfo.InvariantCulture) +
                       "/12, odd " + OddLowBits.ToString(CultureInfo.InvariantCulture) +
                       ", valid " + ValidCharacters.ToString(CultureInfo.InvariantCulture) +
                       "/12, bad " + BadCharacters.ToString(CultureInfo.InvariantCulture);
            }
        }

        /// <summary>
        /// Default values mean no candidate yet: a null BestCrcText prints as 'none' and a
        /// BestByteCount of 0 lets the first candidate in.
        /// </summary>
        private struct PhaseDecodeResult
        {
            public int FlagCount;
            public int WideGapCount;
            public int BestByteCount;
            public int BestAddressScore;
            public string BestCrcText;
            public string BestAddressQualityText;
            public string BestAddressText;
            public string BestHex;
        }
    }
}
