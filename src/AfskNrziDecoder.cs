/*
 * Turns a stream of mark/space symbols into AX.25 bits by NRZI decoding: a symbol equal to the one
 * before it gives 1, and a change gives 0. ProcessSymbols carries the previous symbol, the run of
 * ones and an 8-bit shift register across calls, so consecutive blocks decode as one stream until
 * an invalid symbol or Reset clears that state. Along the way it counts flag patterns and zeros
 * that follow exactly five ones. The returned block holds this call's bits and flag count, while
 * the running totals stay on the decoder.
 */
using System;

namespace PacketConsolePro
{
    internal sealed class AfskNrziDecoder
    {
        private const byte Ax25Flag = 0x7E;
        private bool previousSymbolState;
        private bool previousSymbolValid;
        /// <summary>
        /// Holds the last eight bits, newest at bit 7 and oldest at bit 0; shiftRegisterBitCount
        /// stops at 8 and tells how many of those bits have been filled since the last clear.
        /// </summary>
        private int shiftRegister;
        private int shiftRegisterBitCount;
        private int consecutiveOnes;

        private long totalBits;
        private long zeroBits;
        private long oneBits;
        private long transitions;
        private long flagCandidates;
        private long stuffedZeroCandidates;
        private string lastBit = "waiting";

        public long TotalBits => totalBits;
        public long ZeroBits => zeroBits;
        public long OneBits => oneBits;
        public long Transitions => transitions;
        public long FlagCandidates => flagCandidates;
        public long StuffedZeroCandidates => stuffedZeroCandidates;
        public string LastBit => lastBit;

        public void Reset()
        {
            previousSymbolState = false;
            previousSymbolValid = false;
            shiftRegister = 0;
            shiftRegisterBitCount = 0;
            consecutiveOnes = 0;

            totalBits = 0;
            zeroBits = 0;
            oneBits = 0;
            transitions = 0;
            flagCandidates = 0;
            stuffedZeroCandidates = 0;
            lastBit = "waiting";
        }

        public AfskNrziDecoderBlock ProcessSymbols(AfskSymbolSample[] symbols, int symbolCount)
        {
            if (symbols == null || symbolCount <= 0)
                return AfskNrziDecoderBlock.Empty;

            int safeCount = Math.Min(symbolCount, symbols.Length);
            if (safeCount <= 0)
                return AfskNrziDecoderBlock.Empty;

            AfskNrziBitSample[] bits = new AfskNrziBitSample[safeCount];
            int writeIndex = 0;
            int flagIndex = 0;

            for (int i = 0; i < safeCount; i++)
            {
                AfskSymbolSample symbol = symbols[i];

                // An invalid symbol breaks the chain: the next valid one only seeds
                // previousSymbolState, and flag matching restarts from an empty register. The
                // running totals are kept.
                if (!symbol.Valid)
                {
                    previousSymbolValid = false;
                    consecutiveOnes = 0;
                    shiftRegister = 0;
                    shiftRegisterBitCount = 0;
                    lastBit = "waiting";
                    continue;
                }

                // The first valid symbol has nothing to compare with, so it yields no bit; symbols
                // M M S S M give bits 1 0 1 0, one fewer than the symbols.
                if (!previousSymbolValid)
                {
                    previousSymbolState = symbol.Mark;
                    previousSymbolValid = true;
                    continue;
                }

                bool transition = previousSymbolState != symbol.Mark;
                previousSymbolState = symbol.Mark;

                if (transition)
                {
                    transitions++;
                }

                int ax25Bit = transition ? 0 : 1;
                if (ax25Bit == 0)
                {
                    zeroBits++;
                    lastBit = "0";

                    // A zero right after exactly five ones is where a bit-stuffed zero would sit;
                    // six ones followed by a zero, as in a flag, is not counted.
                    if (consecutiveOnes == 5)
                    {
                        stuffedZeroCandidates++;
                    }

                    consecutiveOnes = 0;
                }
                else
                {
                    oneBits++;
                    consecutiveOnes++;
                    lastBit = "1";
                }

                totalBits++;

                bits[writeIndex] = new AfskNrziBitSample(true, ax25Bit);
                writeIndex++;

                // Shifts right and inserts at bit 7, keeping eight bits. The flag pattern 01111110
                // reads the same in either bit order, so the comparison below does not depend on
                // the shift direction.
                shiftRegister = ((shiftRegister >> 1) | (ax25Bit << 7)) & 0xFF;
                if (shiftRegisterBitCount < 8)
                    shiftRegisterBitCount++;

                // Without the count check, the seven bits 1111110 over the register's initial zero
                // bit would already equal the flag.
                if (shiftRegisterBitCount >= 8 && shiftRegister == Ax25Flag)
                {
                    flagCandidates++;
                    flagIndex++;
                    consecutiveOnes = 0;
                }
            }

            // Bits was sized for one bit per symbol; trimming makes its length equal BitCount.
            if (writeIndex != bits.Length)
                Array.Resize(ref bits, writeIndex);

            // flagIndex counts only flags found in this call, unlike the running flagCandidates.
            return new AfskNrziDecoderBlock(writeIndex > 0, writeIndex, flagIndex, bits);
        }

        public string BuildDiagnosticText()
        {
            return
                "bits " + totalBits.ToString() +
                ", last " + lastBit +
                ", zeros " + zeroBits.ToString() +
                ", ones " + oneBits.ToString() +
                ", nrzi transitions " + transitions.ToString() +
                ", flags " + flagCandidates.ToString() +
                ", stuffed " + stuffedZeroCandidates.ToString();
        }
    }

    internal readonly struct AfskNrziDecoderBlock
    {
        public AfskNrziDecoderBlock(bool hasBits, int bitCount, int flagCandidateCount, AfskNrziBitSample[] bits)
        {
            HasBits = hasBits;
            BitCount = bitCount;
            FlagCandidateCount = flagCandidateCount;
            // A null array becomes empty so Bits can always be enumerated.
            Bits = bits ?? Array.Empty<AfskNrziBitSample>();
        }

        public bool HasBits { get; }
        public int BitCount { get; }
        public int FlagCandidateCount { get; }
        public AfskNrziBitSample[] Bits { get; }

        public static readonly AfskNrziDecoderBlock Empty = new AfskNrziDecoderBlock(false, 0, 0, Array.Empty<AfskNrziBitSample>());
    }

    internal readonly struct AfskNrziBitSample
    {
        public AfskNrziBitSample(bool valid, int bit)
        {
            Valid = valid;
            // Any non-zero input is stored as 1.
            Bit = bit != 0 ? 1 : 0;
        }

        public bool Valid { get; }
        public int Bit { get; }

        public static readonly AfskNrziBitSample Invalid = new AfskNrziBitSample(false, 0);
    }
}
