/*
 * Turns per-sample tone decisions into one symbol per symbol period by sampling at a fixed offset
 * within each period, counted from the first sample after Reset. Alongside, it runs a diagnostic
 * phase scan: each offset up to 24 gets its own NRZI decoding that counts flags, long runs of ones
 * and symbols, and BuildPhaseScanText ranks the offsets by these counts. The scan only feeds the
 * diagnostic text; the emitted symbols always come from outputPhaseIndex. Sample position, the
 * previous symbol and the scan counters all carry across calls until Reset.
 */
using System;
using System.Text;

namespace PacketConsolePro
{
    internal sealed class AfskSymbolClock
    {
        private const byte Ax25Flag = 0x7E;
        /// <summary>
        /// Caps how many offsets are scanned; with more samples per symbol, offsets from 24 upward
        /// are never scanned.
        /// </summary>
        private const int MaxPhaseScanCount = 24;

        private readonly int samplesPerSymbol;
        private readonly int phaseScanCount;
        private readonly int outputPhaseIndex;

        /// <summary>
        /// Parallel arrays indexed by offset, holding one NRZI state and counter set per scanned
        /// offset.
        /// </summary>
        private readonly bool[] phasePreviousSymbolState;
        private readonly bool[] phasePreviousSymbolValid;
        private readonly int[] phaseShiftRegister;
        private readonly int[] phaseShiftRegisterBitCount;
        private readonly int[] phaseConsecutiveOnes;
        private readonly long[] phaseSymbols;
        private readonly long[] phaseTransitions;
        private readonly long[] phaseFlags;
        private readonly long[] phaseLongOneRuns;
        private int sampleCounter;
        private bool previousSymbolState;
        private bool previousSymbolValid;

        private long totalSamplesProcessed;
        private long totalSymbolsProcessed;
        private long markSymbols;
        private long spaceSymbols;
        private long symbolTransitions;
        private string lastSymbol = "waiting";

        public AfskSymbolClock(double sampleRate, double baudRate)
        {
            double safeSampleRate = sampleRate <= 0 ? 12000.0 : sampleRate;
            double safeBaud = baudRate <= 0 ? 1200.0 : baudRate;

            // Zero or negative inputs fall back to 12000 Hz and 1200 baud; 12000/1200 gives 10
            // samples per symbol, and 48000/1200 gives 40.
            samplesPerSymbol = Math.Max(1, (int)Math.Round(safeSampleRate / safeBaud));
            // With 40 samples per symbol, only offsets 0 to 23 are scanned.
            phaseScanCount = Math.Max(1, Math.Min(samplesPerSymbol, MaxPhaseScanCount));
            // The output offset is 4 when a symbol has at least five samples, otherwise the last
            // sample: 10 samples per symbol give offset 4, 3 give 2, and 1 gives 0.
            outputPhaseIndex = Math.Max(0, Math.Min(samplesPerSymbol - 1, 4));

            phasePreviousSymbolState = new bool[phaseScanCount];
            phasePreviousSymbolValid = new bool[phaseScanCount];
            phaseShiftRegister = new int[phaseScanCount];
            phaseShiftRegisterBitCount = new int[phaseScanCount];
            phaseConsecutiveOnes = new int[phaseScanCount];
            phaseSymbols = new long[phaseScanCount];
            phaseTransitions = new long[phaseScanCount];
            phaseFlags = new long[phaseScanCount];
            phaseLongOneRuns = new long[phaseScanCount];

            Reset();
        }

        public long TotalSamplesProcessed => totalSamplesProcessed;
        public long TotalSymbolsProcessed => totalSymbolsProcessed;
        public long MarkSymbols => markSymbols;
        public long SpaceSymbols => spaceSymbols;
        public long SymbolTransitions => symbolTransitions;
        public string LastSymbol => lastSymbol;

        public void Reset()
        {
            sampleCounter = 0;
            previousSymbolState = false;
            previousSymbolValid = false;
            totalSamplesProcessed = 0;
            totalSymbolsProcessed = 0;
            markSymbols = 0;
            spaceSymbols = 0;
            symbolTransitions = 0;
            lastSymbol = "waiting";
            Array.Clear(phasePreviousSymbolState, 0, phasePreviousSymbolState.Length);
            Array.Clear(phasePreviousSymbolValid, 0, phasePreviousSymbolValid.Length);
            Array.Clear(phaseShiftRegister, 0, phaseShiftRegister.Length);
            Array.Clear(phaseShiftRegisterBitCount, 0, phaseShiftRegisterBitCount.Length);
            Array.Clear(phaseConsecutiveOnes, 0, phaseConsecutiveOnes.Length);
            Array.Clear(phaseSymbols, 0, phaseSymbols.Length);
            Array.Clear(phaseTransitions, 0, phaseTransitions.Length);
            Array.Clear(phaseFlags, 0, phaseFlags.Length);
            Array.Clear(phaseLongOneRuns, 0, phaseLongOneRuns.Length);
        }

        public AfskSymbolClockBlock ProcessDecisionSamples(AfskPllDecisionSample[] decisionSamples, int sampleCount)
        {
            if (decisionSamples == null || sampleCount <= 0)
                return AfskSymbolClockBlock.Empty;

            int safeCount = Math.Min(sampleCount, decisionSamples.Length);
            if (safeCount <= 0)
                return AfskSymbolClockBlock.Empty;

            AfskSymbolSample[] symbols = new AfskSymbolSample[safeCount];
            int acceptedSymbols = 0;
            int transitions = 0;
            // Starts from the previous call's value, so a block with no accepted symbols repeats
            // it.
            string blockLastSymbol = lastSymbol;

            for (int i = 0; i < safeCount; i++)
            {
                // Position comes from the running count, so symbol boundaries stay fixed across
                // block edges and only Reset moves them.
                long sampleIndex = totalSamplesProcessed;
                totalSamplesProcessed++;

                AfskPllDecisionSample decision = decisionSamples[i];
                // The scan sees every sample, before the output-offset filter.
                UpdatePhaseScan(sampleIndex, decision);

                sampleCounter = (int)(sampleIndex % samplesPerSymbol);

                if (sampleCounter != outputPhaseIndex)
                    continue;

                // An invalid decision at the output offset emits nothing and breaks the transition
                // chain, so the next valid symbol is not compared with the last one before the
                // gap.
                if (!decision.Valid)
                {
                    lastSymbol = "waiting";
                    previousSymbolValid = false;
                    continue;
                }

                bool mark = decision.Mark;

                if (mark)
                {
                    markSymbols++;
                    lastSymbol = "mark";
                }
                else
                {
                    spaceSymbols++;
                    lastSymbol = "space";
                }

                if (previousSymbolValid && previousSymbolState != mark)
                {
                    symbolTransitions++;
                    transitions++;
                }

                previousSymbolState = mark;
                previousSymbolValid = true;
                totalSymbolsProcessed++;

                // Only valid symbols are written, so after trimming Symbols has no gaps and its
                // length equals SymbolCount.
                symbols[acceptedSymbols] = new AfskSymbolSample(true, mark);
                acceptedSymbols++;
                // Updated only when a symbol is accepted, so a block ending on an invalid decision
                // still reports its last real symbol while LastSymbol turns to 'waiting'.
                blockLastSymbol = lastSymbol;
            }

            if (acceptedSymbols != symbols.Length)
                Array.Resize(ref symbols, acceptedSymbols);

            return new AfskSymbolClockBlock(
                acceptedSymbols > 0,
                acceptedSymbols,
                transitions,
                blockLastSymbol,
                symbols);
        }

        private void UpdatePhaseScan(long sampleIndex, AfskPllDecisionSample decisionSample)
        {
            // Invalid decisions are skipped without clearing the offset's previous symbol, so the
            // next valid one is compared across the gap.
            if (!decisionSample.Valid)
                return;

            // At most one offset matches a given sample, so each scanned offset sees every
            // samplesPerSymbol-th valid decision.
            for (int phaseIndex = 0; phaseIndex < phaseScanCount; phaseIndex++)
            {
                if (sampleIndex % samplesPerSymbol != phaseIndex)
                    continue;

                ProcessPhaseScanSymbol(phaseIndex, decisionSample.Mark);
            }
        }

        /// <summary>
        /// Applies the same NRZI rule and flag match as AfskNrziDecoder for one offset, but counts
        /// runs of ones longer than a flag's six instead of stuffed-zero candidates.
        /// </summary>
        private void ProcessPhaseScanSymbol(int phaseIndex, bool mark)
        {
            if (!phasePreviousSymbolValid[phaseIndex])
            {
                phasePreviousSymbolState[phaseIndex] = mark;
                phasePreviousSymbolValid[phaseIndex] = true;
                return;
            }

            bool transition = phasePreviousSymbolState[phaseIndex] != mark;
            phasePreviousSymbolState[phaseIndex] = mark;

            if (transition)
            {
                phaseTransitions[phaseIndex]++;
            }

            int ax25Bit = transition ? 0 : 1;
            if (ax25Bit == 1)
            {
                phaseConsecutiveOnes[phaseIndex]++;
                // Each one past the sixth counts separately: a run of nine ones adds 3.
                if (phaseConsecutiveOnes[phaseIndex] > 6)
                    phaseLongOneRuns[phaseIndex]++;
            }
            else
            {
                phaseConsecutiveOnes[phaseIndex] = 0;
            }

            phaseSymbols[phaseIndex]++;

            phaseShiftRegister[phaseIndex] = ((phaseShiftRegister[phaseIndex] >> 1) | (ax25Bit << 7)) & 0xFF;
            if (phaseShiftRegisterBitCount[phaseIndex] < 8)
                phaseShiftRegisterBitCount[phaseIndex]++;

            // The bit-count check keeps a partly filled register from matching the flag.
            if (phaseShiftRegisterBitCount[phaseIndex] >= 8 && phaseShiftRegister[phaseIndex] == Ax25Flag)
            {
                phaseFlags[phaseIndex]++;
                phaseConsecutiveOnes[phaseIndex] = 0;
            }
        }

        public string BuildPhaseScanText()
        {
            if (phaseScanCount <= 0)
                return "none";

            int bestPhase = 0;
            long bestScore = long.MinValue;
            for (int i = 0; i < phaseScanCount; i++)
            {
                // Each flag outweighs ten long-run bits, and the symbol count settles near ties: 3
                // flags, 2 long-run bits and 500 symbols score 3000 - 200 + 500 = 3300. The strict
                // comparison keeps the lowest offset on a tie.
                long score = (phaseFlags[i] * 1000L) - (phaseLongOneRuns[i] * 100L) + phaseSymbols[i];
                if (score > bestScore)
                {
                    bestScore = score;
                    bestPhase = i;
                }
            }

            // Builds text such as 'out p4, best p3 f3/l2/s500, phases p0:0/0 p1:1/4', listing
            // flags and long-run bits per offset.
            StringBuilder text = new StringBuilder();
            text.Append("out p");
            text.Append(outputPhaseIndex.ToString());
            text.Append(", best p");
            text.Append(bestPhase.ToString());
            text.Append(" f");
            text.Append(phaseFlags[bestPhase].ToString());
            text.Append('/');
            text.Append("l");
            text.Append(phaseLongOneRuns[bestPhase].ToString());
            text.Append("/");
            text.Append("s");
            text.Append(phaseSymbols[bestPhase].ToString());
            text.Append(", phases ");

            for (int i = 0; i < phaseScanCount; i++)
            {
                if (i > 0)
                    text.Append(' ');
                text.Append('p');
                text.Append(i.ToString());
                text.Append(':');
                text.Append(phaseFlags[i].ToString());
                text.Append('/');
                text.Append(phaseLongOneRuns[i].ToString());
            }

            return text.ToString();
        }

        public string BuildDiagnosticText()
        {
            return
                "symbols " + totalSymbolsProcessed.ToString() +
                ", last " + lastSymbol +
                ", mark " + markSymbols.ToString() +
                ", space " + spaceSymbols.ToString() +
                ", transitions " + symbolTransitions.ToString() +
                ", phase output p" + outputPhaseIndex.ToString() +
                ", phase scan " + BuildPhaseScanText();
        }
    }

    internal readonly struct AfskSymbolClockBlock
    {
        /// <summary>
        /// Blank last-symbol text reads as 'waiting', and a null array becomes empty.
        /// </summary>
        public AfskSymbolClockBlock(bool hasSymbols, int symbolCount, int transitionCount, string lastSymbol, AfskSymbolSample[] symbols)
        {
            HasSymbols = hasSymbols;
            SymbolCount = symbolCount;
            TransitionCount = transitionCount;
            LastSymbol = string.IsNullOrWhiteSpace(lastSymbol) ? "waiting" : lastSymbol;
            Symbols = symbols ?? Array.Empty<AfskSymbolSample>();
        }

        public bool HasSymbols { get; }
        public int SymbolCount { get; }
        public int TransitionCount { get; }
        public string LastSymbol { get; }
        public AfskSymbolSample[] Symbols { get; }

        public static readonly AfskSymbolClockBlock Empty = new AfskSymbolClockBlock(false, 0, 0, "waiting", Array.Empty<AfskSymbolSample>());
    }

    internal readonly struct AfskSymbolSample
    {
        public AfskSymbolSample(bool valid, bool mark)
        {
            Valid = valid;
            Mark = mark;
        }

        public bool Valid { get; }
        public bool Mark { get; }

        public static readonly AfskSymbolSample Invalid = new AfskSymbolSample(false, false);
    }
}
