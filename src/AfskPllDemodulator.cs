/*
 * Turns raw audio samples into a per-sample mark, space or unknown decision for a 1200/2200 Hz
 * two-tone signal. Samples are gathered into windows of one symbol, and each full window is
 * correlated against precomputed mark and space reference tones; the stronger tone becomes the
 * decision when it dominates clearly enough. A single uncertain window can repeat the previous
 * decision, and a window that a symbol edge splits shifts the next window by half a symbol.
 * ProcessSamples tags each input sample with the decision in force before that sample is added, so
 * decisions lag the audio by up to one window, and all state carries across calls until Reset.
 */
using System;

namespace PacketConsolePro
{
    /// <summary>
    /// Classifies non-overlapping windows of one symbol length as mark or space by comparing the
    /// energy at the two tone frequencies, then repeats that decision for every input sample.
    /// </summary>
    internal sealed class AfskPllDemodulator
    {
        private const double MarkFrequencyHz = 1200.0;
        private const double SpaceFrequencyHz = 2200.0;
        /// <summary>
        /// Reported as the tone when no decision can be made.
        /// </summary>
        private const double CenterFrequencyHz = 1700.0;
        /// <summary>
        /// Quality is abs(markE - spaceE) / (markE + spaceE): 0 when the tones are equal, 1 when
        /// one is absent. Below this the window is undecided.
        /// </summary>
        private const double MinimumDecisionQuality = 0.05;
        // A window on one symbol scores about 0.6 and more; one that a symbol edge cuts near its
        // middle scores less than this.
        private const double MinimumAlignedWindowQuality = 0.2;
        /// <summary>
        /// Windows whose summed tone energy is below this are treated as silence and are not judged
        /// on their ratio.
        /// </summary>
        private const double MinimumWindowEnergy = 0.0000005;
        /// <summary>
        /// Only the first sample after Reset is skipped, which offsets the window boundaries by one
        /// sample from the stream start.
        /// </summary>
        private const int SymbolWindowPhaseOffsetSamples = 1;
        /// <summary>
        /// Number of uncertain windows in a row that may repeat the last clean decision.
        /// </summary>
        private const int DecisionHoldSymbolCount = 1;

        private readonly double sampleRate;
        /// <summary>
        /// Window length in samples, and the length of every reference table.
        /// </summary>
        private readonly int samplesPerSymbol;

        /// <summary>
        /// One symbol of each reference tone, each starting at phase zero, so every window is
        /// correlated from its own first sample.
        /// </summary>
        private readonly double[] markCos;
        private readonly double[] markSin;
        private readonly double[] spaceCos;
        private readonly double[] spaceSin;
        private readonly double[] symbolWindow;

        /// <summary>
        /// How many samples of the current window have been filled.
        /// </summary>
        private int symbolWindowSampleCount;

        private double markEnergy;
        private double spaceEnergy;
        private double estimatedToneFrequencyHz;
        private double quality;

        /// <summary>
        /// currentDecisionValid and currentDecisionMark are the decision handed out per sample;
        /// lastHeldMark, hasHeldDecision and decisionHoldSymbolsRemaining drive the hold, and
        /// heldDecisionSamples only counts held samples for the diagnostics.
        /// </summary>
        private bool currentDecisionValid;
        private bool currentDecisionMark;
        private bool lastHeldMark;
        private bool hasHeldDecision;
        private int decisionHoldSymbolsRemaining;
        private long heldDecisionSamples;

        private long totalSamplesProcessed;
        private long totalBlocksProcessed;
        private string lastDecision = "waiting";

        public AfskPllDemodulator(double sampleRate)
        {
            // Rates of zero or below fall back to 12000 Hz. The symbol length is then rounded:
            // 12000 Hz gives 10 samples, and 44100 Hz gives 36.75, rounded to 37.
            this.sampleRate = sampleRate <= 0 ? 12000.0 : sampleRate;

            // samplesPerSymbol must be derived from the real sample rate.
            // Do not estimate the tone from one sample and do not mix partial symbol windows.
            samplesPerSymbol = Math.Max(1, (int)Math.Round(this.sampleRate / 1200.0));

            markCos = new double[samplesPerSymbol];
            markSin = new double[samplesPerSymbol];
            spaceCos = new double[samplesPerSymbol];
            spaceSin = new double[samplesPerSymbol];
            symbolWindow = new double[samplesPerSymbol];

            // At 12000 Hz the 10-sample window holds exactly one mark cycle and about 1.83 space
            // cycles.
            for (int i = 0; i < samplesPerSymbol; i++)
            {
                double t = i / this.sampleRate;
                markCos[i] = Math.Cos(2.0 * Math.PI * MarkFrequencyHz * t);
                markSin[i] = Math.Sin(2.0 * Math.PI * MarkFrequencyHz * t);
                spaceCos[i] = Math.Cos(2.0 * Math.PI * SpaceFrequencyHz * t);
                spaceSin[i] = Math.Sin(2.0 * Math.PI * SpaceFrequencyHz * t);
            }

            // Reset also clears the decision state, so a new instance starts undecided.
            Reset();
        }

        public long TotalSamplesProcessed => totalSamplesProcessed;
        public long TotalBlocksProcessed => totalBlocksProcessed;
        public double EstimatedToneFrequencyHz => estimatedToneFrequencyHz;
        public double Quality => quality;
        public string LastDecision => lastDecision;

        public void Reset()
        {
            symbolWindowSampleCount = 0;
            Array.Clear(symbolWindow, 0, symbolWindow.Length);

            markEnergy = 0.0;
            spaceEnergy = 0.0;
            estimatedToneFrequencyHz = 0.0;
            quality = 0.0;

            currentDecisionValid = false;
            currentDecisionMark = false;
            lastHeldMark = false;
            hasHeldDecision = false;
            decisionHoldSymbolsRemaining = 0;
            heldDecisionSamples = 0;

            totalSamplesProcessed = 0;
            totalBlocksProcessed = 0;
            lastDecision = "waiting";
        }

        public AfskPllDemodulatorBlock ProcessSamples(double[] samples, int sampleCount)
        {
            if (samples == null || sampleCount <= 0)
                return AfskPllDemodulatorBlock.Empty;

            int safeCount = Math.Min(sampleCount, samples.Length);
            if (safeCount <= 0)
                return AfskPllDemodulatorBlock.Empty;

            AfskPllDecisionSample[] decisionSamples = new AfskPllDecisionSample[safeCount];
            int validDecisions = 0;

            // The decision for sample i is captured before that sample enters the window, so a
            // window completed by sample i first shows at sample i + 1.
            for (int i = 0; i < safeCount; i++)
            {
                AfskPllDecisionSample decisionSample = BuildDecisionSample();
                decisionSamples[i] = decisionSample;
                if (decisionSample.Valid)
                    validDecisions++;

                // The absolute index counts from Reset across calls; it only matters for skipping
                // the first sample.
                ProcessSample(samples[i], totalSamplesProcessed + i);
            }

            totalSamplesProcessed += safeCount;
            totalBlocksProcessed++;

            // IsLocked and the tone, quality and decision text describe the state after the
            // block's last sample, while DecisionSamples shows how that state changed sample by
            // sample.
            return new AfskPllDemodulatorBlock(
                true,
                safeCount,
                estimatedToneFrequencyHz,
                quality,
                lastDecision,
                decisionSamples,
                validDecisions,
                IsCurrentlyLocked());
        }

        /// <summary>
        /// Appends one sample to the window and evaluates the window once it holds samplesPerSymbol
        /// samples.
        /// </summary>
        private void ProcessSample(double sample, long absoluteSampleIndex)
        {
            if (absoluteSampleIndex < SymbolWindowPhaseOffsetSamples)
                return;

            // Integrate over one full symbol. No per-sample classification.
            // Guards the array; the count is reset after each completed window, so it stays within
            // the window length.
            if (symbolWindowSampleCount < symbolWindow.Length)
            {
                symbolWindow[symbolWindowSampleCount] = sample;
                symbolWindowSampleCount++;
            }

            if (symbolWindowSampleCount >= samplesPerSymbol)
            {
                UpdateDecisionFromSymbolWindow();
                symbolWindowSampleCount = 0;

                // Windows must start at the symbol boundaries, wherever the received symbols
                // begin: when an edge near the middle leaves the two tones close, the second half
                // of the window starts the next one, so later windows lie on one symbol each.
                if (quality < MinimumAlignedWindowQuality)
                {
                    // With 10 samples per symbol, samples 5 to 9 move to 0 to 4 and the count
                    // becomes 5, so the next window closes five samples later, half a symbol
                    // earlier than otherwise; with 37, the 19 samples from index 18 are kept. A
                    // held window still realigns if its quality stays under 0.2.
                    symbolWindowSampleCount = samplesPerSymbol - (samplesPerSymbol / 2);
                    Array.Copy(symbolWindow, samplesPerSymbol / 2, symbolWindow, 0, symbolWindowSampleCount);
                }
            }
        }

        /// <summary>
        /// Correlates the full window with both reference tones, turns the magnitudes into
        /// energies, and sets the decision, tone estimate, quality and text together.
        /// </summary>
        private void UpdateDecisionFromSymbolWindow()
        {
            double markReal = 0.0;
            double markImaginary = 0.0;
            double spaceReal = 0.0;
            double spaceImaginary = 0.0;

            for (int i = 0; i < samplesPerSymbol; i++)
            {
                double windowSample = symbolWindow[i];

                markReal += windowSample * markCos[i];
                // The negated sine makes each pair the real and imaginary parts of a single-bin
                // Fourier term, so the magnitude does not depend on the tone's phase within the
                // window.
                markImaginary += windowSample * -markSin[i];
                spaceReal += windowSample * spaceCos[i];
                spaceImaginary += windowSample * -spaceSin[i];
            }

            // Dividing by N squared makes the energy independent of window length: a tone of
            // amplitude A that fits whole cycles into the window gives about A squared over 4.
            double magnitudeScale = samplesPerSymbol * samplesPerSymbol;

            markEnergy =
                ((markReal * markReal) + (markImaginary * markImaginary)) /
                magnitudeScale;

            spaceEnergy =
                ((spaceReal * spaceReal) + (spaceImaginary * spaceImaginary)) /
                magnitudeScale;

            double totalEnergy = markEnergy + spaceEnergy;

            // A quiet window gets no ratio-based decision. It can only be bridged by a hold;
            // otherwise quality drops to 0 and the decision becomes invalid.
            if (totalEnergy < MinimumWindowEnergy)
            {
                if (TryHoldLastDecision())
                    return;

                quality = 0.0;
                currentDecisionValid = false;
                estimatedToneFrequencyHz = CenterFrequencyHz;
                lastDecision = "waiting";
                return;
            }

            // Example: markE 0.25 and spaceE 0.05 give 0.20 / 0.30 = 0.667, a clear mark; equal
            // energies give 0.
            double decisionQuality =
                Math.Abs(markEnergy - spaceEnergy) / totalEnergy;

            quality = decisionQuality;

            if (decisionQuality < MinimumDecisionQuality)
            {
                // When the hold is taken, quality keeps this low ratio, raised to at least the
                // minimum.
                if (TryHoldLastDecision())
                    return;

                currentDecisionValid = false;
                estimatedToneFrequencyHz = CenterFrequencyHz;
                lastDecision = "waiting";
                return;
            }

            // Equal energies cannot reach this point, since they give a quality of 0.
            if (markEnergy > spaceEnergy)
            {
                currentDecisionValid = true;
                currentDecisionMark = true;
                estimatedToneFrequencyHz = MarkFrequencyHz;
                lastDecision = "mark";
                ArmDecisionHold(true);
                return;
            }

            currentDecisionValid = true;
            currentDecisionMark = false;
            estimatedToneFrequencyHz = SpaceFrequencyHz;
            lastDecision = "space";
            ArmDecisionHold(false);
        }

        /// <summary>
        /// Called on every clean decision, so the hold allowance is refilled each time and only
        /// consecutive uncertain windows use it up.
        /// </summary>
        private void ArmDecisionHold(bool mark)
        {
            lastHeldMark = mark;
            hasHeldDecision = true;

            // Hold exactly one uncertain symbol to bridge a noisy/frame-boundary window.
            decisionHoldSymbolsRemaining = DecisionHoldSymbolCount;
        }

        /// <summary>
        /// Repeats the last clean decision for one uncertain window. With a one-symbol hold,
        /// windows mark, uncertain, uncertain yield mark, hold mark, then invalid; a clean window
        /// in between restores the allowance.
        /// </summary>
        private bool TryHoldLastDecision()
        {
            if (!hasHeldDecision || decisionHoldSymbolsRemaining <= 0)
                return false;

            decisionHoldSymbolsRemaining--;
            heldDecisionSamples += samplesPerSymbol;

            currentDecisionValid = true;
            currentDecisionMark = lastHeldMark;
            estimatedToneFrequencyHz =
                lastHeldMark ? MarkFrequencyHz : SpaceFrequencyHz;
            lastDecision = lastHeldMark ? "hold mark" : "hold space";
            // On a quiet window quality was not recomputed, so this raises the previous window's
            // value; ProcessSample's realignment check sees the result.
            quality = Math.Max(quality, MinimumDecisionQuality);

            return true;
        }

        /// <summary>
        /// Locked just means the current decision is valid, whether held or not.
        /// </summary>
        private bool IsCurrentlyLocked()
        {
            return currentDecisionValid;
        }

        private AfskPllDecisionSample BuildDecisionSample()
        {
            if (!currentDecisionValid)
                return AfskPllDecisionSample.Invalid;

            return new AfskPllDecisionSample(true, currentDecisionMark);
        }

        public string BuildDiagnosticText()
        {
            // The tone is 0 only between Reset and the first completed window; after that it is
            // always one of the three frequencies.
            string tone = estimatedToneFrequencyHz <= 0
                ? "freq waiting"
                : "freq " + ((int)Math.Round(estimatedToneFrequencyHz)).ToString() + " Hz";

            string qualityText =
                "quality " + quality.ToString("0.000") +
                " min " + MinimumDecisionQuality.ToString("0.000");

            string locked = IsCurrentlyLocked() ? "lock yes" : "lock no";
            string energies =
                "markE " + markEnergy.ToString("0.000000") +
                ", spaceE " + spaceEnergy.ToString("0.000000");
            string holdInfo =
                "hold " + decisionHoldSymbolsRemaining.ToString() +
                ", held " + heldDecisionSamples.ToString();
            string blocks = "pll blocks " + totalBlocksProcessed.ToString();
            string samples = "pll samples " + totalSamplesProcessed.ToString();

            return
                "PLL symbol-window " + lastDecision +
                ", " + tone +
                ", " + qualityText +
                ", " + locked +
                ", " + energies +
                ", " + holdInfo +
                ", " + blocks +
                ", " + samples;
        }
    }

    internal readonly struct AfskPllDemodulatorBlock
    {
        public AfskPllDemodulatorBlock(
            bool hasSamples,
            int sampleCount,
            double estimatedToneFrequencyHz,
            double quality,
            string decision,
            AfskPllDecisionSample[] decisionSamples,
            int validDecisionSampleCount,
            bool isLocked)
        {
            HasSamples = hasSamples;
            SampleCount = sampleCount;
            EstimatedToneFrequencyHz = estimatedToneFrequencyHz;
            Quality = quality;
            // Blank decision text reads as 'waiting', and a null sample array becomes empty.
            Decision = string.IsNullOrWhiteSpace(decision) ? "waiting" : decision;
            DecisionSamples = decisionSamples ?? Array.Empty<AfskPllDecisionSample>();
            ValidDecisionSampleCount = validDecisionSampleCount;
            IsLocked = isLocked;
        }

        public bool HasSamples { get; }
        public int SampleCount { get; }
        public double EstimatedToneFrequencyHz { get; }
        public double Quality { get; }
        public string Decision { get; }
        public AfskPllDecisionSample[] DecisionSamples { get; }
        public int ValidDecisionSampleCount { get; }
        public bool IsLocked { get; }

        public static readonly AfskPllDemodulatorBlock Empty = new AfskPllDemodulatorBlock(
            false,
            0,
            0.0,
            0.0,
            "waiting",
            Array.Empty<AfskPllDecisionSample>(),
            0,
            false);
    }

    /// <summary>
    /// A per-sample decision; Mark carries no meaning when Valid is false.
    /// </summary>
    internal readonly struct AfskPllDecisionSample
    {
        public AfskPllDecisionSample(bool valid, bool mark)
        {
            Valid = valid;
            Mark = mark;
        }

        public bool Valid { get; }
        public bool Mark { get; }

        public static readonly AfskPllDecisionSample Invalid = new AfskPllDecisionSample(false, false);
    }
}
