/*
 * Recovers AX.25 frames from a buffer of normalized audio samples carrying 1200-baud AFSK with
 * 1200/2200 Hz tones. SoundcardAudioPhaseDecoder tries several sample offsets for the bit clock,
 * correlating each symbol-long window against the mark and space tones and turning the tone
 * sequence into NRZI bits. It cuts the bits at HDLC flags, removes bit stuffing and tries all
 * eight byte alignments. A candidate is kept only if its CRC residue is correct and its two
 * address fields score as plausible, and an identical frame found under several offsets is kept
 * once. SoundcardAudioPhaseDecodeResult gathers the accepted frames without FCS, along with
 * best-candidate statistics for a diagnostic line.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;

namespace PacketConsolePro
{
    /// <summary>
    /// The tone tables are built once per sample rate and are only read afterwards by the decode
    /// methods.
    /// </summary>
    internal sealed class SoundcardAudioPhaseDecoder
    {
        private const double MarkFrequencyHz = 1200.0;
        private const double SpaceFrequencyHz = 2200.0;
        /// <summary>
        /// Thresholds that mark a window as no signal: raw sample energy, combined tone power, and
        /// the relative difference between the two tones.
        /// </summary>
        private const double MinimumRawEnergy = 1e-6;
        private const double MinimumToneEnergy = 5e-7;
        private const double MinimumConfidence = 0.03;
        /// <summary>
        /// CRC register value left after running the AX.25 FCS loop over a frame together with its
        /// correct FCS.
        /// </summary>
        private const ushort Ax25GoodFcsResidue = 0xF0B8;
        /// <summary>
        /// 16 bytes are two 7-byte addresses, a control byte and the 2-byte FCS.
        /// </summary>
        private const int MinimumFrameBytesWithFcs = 16;
        /// <summary>
        /// Measured against a maximum address score of 136; see AnalyzeAddressField.
        /// </summary>
        private const int MinimumAddressScore = 100;

        private readonly int sampleRate;
        private readonly int samplesPerSymbol;
        private readonly int phaseCount;
        private readonly double[] markCos;
        private readonly double[] markSin;
        private readonly double[] spaceCos;
        private readonly double[] spaceSin;

        public SoundcardAudioPhaseDecoder(int sampleRate)
        {
            this.sampleRate = sampleRate <= 0 ? 12000 : sampleRate;
            // The baud rate is 1200, so this equals samples per bit. At 12000
            // Hz that is 10 samples.
            samplesPerSymbol = Math.Max(1, (int)Math.Round(this.sampleRate / 1200.0));
            // The bit clock offsets tried are 0 to phaseCount-1 samples. When a bit is longer than
            // 24 samples, as at 48000 Hz with 40, only offsets 0 to 23 are tried.
            phaseCount = Math.Min(samplesPerSymbol, 24);

            markCos = new double[samplesPerSymbol];
            markSin = new double[samplesPerSymbol];
            spaceCos = new double[samplesPerSymbol];
            spaceSin = new double[samplesPerSymbol];

            // The tone references start at phase zero at the beginning of every window, so later
            // code uses the correlation magnitude and not its phase.
            for (int i = 0; i < samplesPerSymbol; i++)
            {
                double time = i / (double)this.sampleRate;

                markCos[i] = Math.Cos(2.0 * Math.PI * MarkFrequencyHz * time);
                markSin[i] = Math.Sin(2.0 * Math.PI * MarkFrequencyHz * time);
                spaceCos[i] = Math.Cos(2.0 * Math.PI * SpaceFrequencyHz * time);
                spaceSin[i] = Math.Sin(2.0 * Math.PI * SpaceFrequencyHz * time);
            }
        }

        /// <summary>
        /// Samples are expected in -1..1, and values outside are clipped; sampleCount is capped at
        /// the array length. The dedupe set is shared across all offsets and alignments.
        /// </summary>
        public SoundcardAudioPhaseDecodeResult DecodeFramesNoFcs(double[] samples, int sampleCount)
        {
            SoundcardAudioPhaseDecodeResult result = new SoundcardAudioPhaseDecodeResult();
            HashSet<string> acceptedFrameKeys = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            if (samples == null || sampleCount <= 0)
                return result;

            int usableSampleCount = Math.Min(sampleCount, samples.Length);

            for (int phase = 0; phase < phaseCount; phase++)
            {
                string symbols = BuildAudioSymbols(samples, usableSampleCount, phase);
                string bits = BuildNrziBits(symbols);

                DecodeBitsForPhase(bits, phase, result, acceptedFrameKeys);
            }

            return result;
        }

        /// <summary>
        /// Windows are one bit long, do not overlap and begin at the given offset; an incomplete
        /// final window is dropped. For each window, the single-frequency DFT power at mark and
        /// space, divided by the window length squared, chooses 'M' or 'S'.
        /// </summary>
        private string BuildAudioSymbols(double[] samples, int sampleCount, int phase)
        {
            StringBuilder symbols = new StringBuilder();
            int silentSymbolCount = 0;

            for (int start = phase; start + samplesPerSymbol <= sampleCount; start += samplesPerSymbol)
            {
                double markReal = 0.0;
                double markImaginary = 0.0;
                double spaceReal = 0.0;
                double spaceImaginary = 0.0;
                double rawEnergy = 0.0;

                for (int i = 0; i < samplesPerSymbol; i++)
                {
                    double sample = samples[start + i];

                    if (sample > 1.0)
                        sample = 1.0;
                    else if (sample < -1.0)
                        sample = -1.0;

                    rawEnergy += sample * sample;
                    markReal += sample * markCos[i];
                    markImaginary += sample * -markSin[i];
                    spaceReal += sample * spaceCos[i];
                    spaceImaginary += sample * -spaceSin[i];
                }

                double count = samplesPerSymbol * (double)samplesPerSymbol;
                double markPower = ((markReal * markReal) + (markImaginary * markImaginary)) / count;
                double spacePower = ((spaceReal * spaceReal) + (spaceImaginary * spaceImaginary)) / count;
                double energy = markPower + spacePower;

                // Weak or ambiguous windows add no symbol, so the symbols on either side become
                // neighbours. Once symbols exist, more than 20 such windows in a row end the scan,
                // so only the first burst of signal is decoded for this offset.
                if (rawEnergy < MinimumRawEnergy || energy < MinimumToneEnergy)
                {
                    silentSymbolCount++;

                    if (silentSymbolCount > 20 && symbols.Length > 0)
                        break;

                    continue;
                }

                // Confidence is the gap between the two tone powers as a share of their total.
                // Mark 0.20 and space 0.01 give 0.19 / 0.21, about 0.90; values below 0.03 count
                // as ambiguous.
                double confidence = Math.Abs(markPower - spacePower) / energy;

                if (confidence < MinimumConfidence)
                {
                    silentSymbolCount++;

                    if (silentSymbolCount > 20 && symbols.Length > 0)
                        break;

                    continue;
                }

                silentSymbolCount = 0;
                symbols.Append(markPower > spacePower ? 'M' : 'S');
            }

            return symbols.ToString();
        }

        /// <summary>
        /// NRZI decoding: an unchanged tone is a 1 and a change is a 0. 'MMSS' gives '101', so the
        /// output is one bit shorter than the input.
        /// </summary>
        private string BuildNrziBits(string symbols)
        {
            if (string.IsNullOrWhiteSpace(symbols))
                return string.Empty;

            StringBuilder bits = new StringBuilder();
            char lastSymbol = symbols[0];

            for (int i = 1; i < symbols.Length; i++)
            {
                char symbol = symbols[i];
                bits.Append(symbol == lastSymbol ? '1' : '0');
                lastSymbol = symbol;
            }

            return bits.ToString();
        }

        /// <summary>
        /// Each pair of neighbouring flags bounds a possible frame that starts just after the first
        /// flag. An alignment shift only drops leading bits, so the eight shifts cover a frame
        /// start that is off by up to seven bits. Each shift that leaves at least 128 unstuffed
        /// bits becomes a candidate recorded for diagnostics. It is accepted only with a good CRC
        /// residue, an address score of 100 or more, and no identical frame already accepted.
        /// </summary>
        private void DecodeBitsForPhase(string bits, int phase, SoundcardAudioPhaseDecodeResult result, HashSet<string> acceptedFrameKeys)
        {
            if (string.IsNullOrWhiteSpace(bits) || bits.Length < 16)
                return;

            List<int> flagPositions = FindExactFlagPositions(bits);
            result.RegisterPhase(phase, flagPositions.Count, bits.Length);

            for (int flagIndex = 0; flagIndex + 1 < flagPositions.Count; flagIndex++)
            {
                int frameStart = flagPositions[flagIndex] + 8;
                int frameEnd = flagPositions[flagIndex + 1];

                if (frameEnd <= frameStart)
                    continue;

                // Flags 8 or fewer bits apart, such as back-to-back preamble flags or two flags
                // sharing a 0, have no data between them.
                if (flagPositions[flagIndex + 1] - flagPositions[flagIndex] <= 8)
                    continue;

                string stuffedBits = bits.Substring(frameStart, frameEnd - frameStart);
                string unstuffedBits = UnstuffAx25Bits(stuffedBits);

                for (int alignmentShift = 0; alignmentShift < 8; alignmentShift++)
                {
                    // 128 bits are the 16 bytes of MinimumFrameBytesWithFcs; BuildLsbFirstBytes
                    // drops any bits past the last whole byte.
                    if (unstuffedBits.Length - alignmentShift < 128)
                        continue;

                    byte[] frameBytesWithFcs = BuildLsbFirstBytes(unstuffedBits, alignmentShift);

                    if (frameBytesWithFcs.Length < MinimumFrameBytesWithFcs)
                        continue;

                    AddressQuality addressQuality = AnalyzeAddressQuality(frameBytesWithFcs);
                    string addressText = BuildAddressPreview(frameBytesWithFcs);
                    bool crcOk = CalculateAx25Residue(frameBytesWithFcs) == Ax25GoodFcsResidue;

                    result.RegisterCandidate(phase, frameBytesWithFcs.Length, crcOk, addressQuality.Score, addressText, addressQuality.BuildText());

                    if (!crcOk)
                        continue;

                    if (addressQuality.Score < MinimumAddressScore)
                        continue;

                    byte[] bytesNoFcs = CopyWithoutFcs(frameBytesWithFcs);
                    string frameKey = BuildFrameKey(bytesNoFcs);

                    // HashSet.Add returns false for a frame already taken under another offset or
                    // shift, so each distinct frame is returned once.
                    if (!acceptedFrameKeys.Add(frameKey))
                        continue;

                    result.FramesNoFcs.Add(bytesNoFcs);
                    result.RegisterAcceptedFrame(phase, frameBytesWithFcs.Length, addressText, addressQuality.BuildText());
                }
            }
        }

        /// <summary>
        /// Every bit offset is tested, so two flags sharing a 0, as in 011111101111110, are
        /// reported at 0 and 7.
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
        /// A 0 that follows exactly five 1s is the stuffed bit and is dropped, so 1111101 becomes
        /// 111111. After six or more 1s the counter is past five, and the next 0 is kept.
        /// </summary>
        private string UnstuffAx25Bits(string bits)
        {
            StringBuilder output = new StringBuilder();
            int ones = 0;

            for (int i = 0; i < bits.Length; i++)
            {
                char bit = bits[i];

                if (bit == '1')
                {
                    ones++;
                    output.Append('1');
                    continue;
                }

                if (ones == 5)
                {
                    ones = 0;
                    continue;
                }

                output.Append('0');
                ones = 0;
            }

            return output.ToString();
        }

        /// <summary>
        /// The byte count is (length - offset) / 8, and trailing bits are ignored. Bit k of each
        /// byte comes from the k-th bit of its group, matching LSB-first transmission.
        /// </summary>
        private byte[] BuildLsbFirstBytes(string bits, int bitOffset)
        {
            int byteCount = (bits.Length - bitOffset) / 8;
            byte[] bytes = new byte[byteCount];

            for (int byteIndex = 0; byteIndex < byteCount; byteIndex++)
            {
                int value = 0;

                for (int bit = 0; bit < 8; bit++)
                {
                    int bitPosition = bitOffset + (byteIndex * 8) + bit;

                    if (bitPosition < bits.Length && bits[bitPosition] == '1')
                        value |= 1 << bit;
                }

                bytes[byteIndex] = (byte)(value & 0xFF);
            }

            return bytes;
        }

        /// <summary>
        /// Runs the transmitter's FCS loop without the final complement, fed the data and FCS
        /// together; the result equals Ax25GoodFcsResidue when the FCS matches.
        /// </summary>
        private ushort CalculateAx25Residue(byte[] bytes)
        {
            ushort fcs = 0xFFFF;

            for (int i = 0; i < bytes.Length; i++)
            {
                fcs ^= bytes[i];

                for (int bit = 0; bit < 8; bit++)
                {
                    if ((fcs & 0x0001) != 0)
                        fcs = (ushort)((fcs >> 1) ^ 0x8408);
                    else
                        fcs >>= 1;
                }
            }

            return fcs;
        }

        /// <summary>
        /// Treats the first 14 bytes as the destination address and then the source address. A
        /// negative total is raised to 0, and a frame under 14 bytes gets score 0 and the text
        /// 'short'.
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
                quality.Score = 0;

            return quality;
        }

        /// <summary>
        /// AX.25 shifts each call-sign character left one bit, so its low bit should be 0 and value
        /// &gt;&gt; 1 should be A-Z, 0-9 or space. A character scores +5 or -10 on each of these
        /// tests. The seventh byte scores +8 when both 0x60 bits are set, else -8, so a field can
        /// reach 68. For example, one character with an even low bit but an invalid code loses 15
        /// points: 136 - 15 = 121, which is still accepted.
        /// </summary>
        private void AnalyzeAddressField(byte[] bytes, int offset, ref AddressQuality quality)
        {
            for (int i = 0; i < 6; i++)
            {
                byte value = bytes[offset + i];

                if ((value & 0x01) == 0)
                {
                    quality.EvenLowBits++;
                    quality.Score += 5;
                }
                else
                {
                    quality.OddLowBits++;
                    quality.Score -= 10;
                }

                int ascii = value >> 1;

                if ((ascii >= 0x41 && ascii <= 0x5A) ||
                    (ascii >= 0x30 && ascii <= 0x39) ||
                    ascii == 0x20)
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

            byte ssid = bytes[offset + 6];
            int reservedBits = (ssid & 0x60);

            if (reservedBits == 0x60)
                quality.Score += 8;
            else
                quality.Score -= 8;
        }

        /// <summary>
        /// Returns source&gt;destination, each call followed by its SSID.
        /// </summary>
        private string BuildAddressPreview(byte[] bytes)
        {
            if (bytes == null || bytes.Length < 14)
                return "short";

            string destination = BuildAddressCall(bytes, 0);
            string source = BuildAddressCall(bytes, 7);

            return source + ">" + destination;
        }

        /// <summary>
        /// Characters outside printable ASCII show as '?', and padding spaces are trimmed. The SSID
        /// is bits 1-4 of the seventh byte: 0x6A gives (0x6A &gt;&gt; 1) &amp; 0x0F = 5.
        /// </summary>
        private string BuildAddressCall(byte[] bytes, int offset)
        {
            StringBuilder builder = new StringBuilder();

            for (int i = 0; i < 6; i++)
            {
                int ascii = bytes[offset + i] >> 1;

                if (ascii >= 0x20 && ascii <= 0x7E)
                    builder.Append((char)ascii);
                else
                    builder.Append('?');
            }

            int ssid = (bytes[offset + 6] >> 1) & 0x0F;
            return builder.ToString().Trim() + "-" + ssid.ToString(CultureInfo.InvariantCulture);
        }

        private byte[] CopyWithoutFcs(byte[] frameBytesWithFcs)
        {
            if (frameBytesWithFcs == null || frameBytesWithFcs.Length <= 2)
                return Array.Empty<byte>();

            byte[] frameBytesNoFcs = new byte[frameBytesWithFcs.Length - 2];
            Array.Copy(frameBytesWithFcs, 0, frameBytesNoFcs, 0, frameBytesNoFcs.Length);
            return frameBytesNoFcs;
        }

        /// <summary>
        /// Builds hex text such as '01-A2' with BitConverter; an empty frame gives an empty key.
        /// </summary>
        private string BuildFrameKey(byte[] frameBytes)
        {
            if (frameBytes == null || frameBytes.Length == 0)
                return string.Empty;

            return BitConverter.ToString(frameBytes);
        }

        /// <summary>
        /// A mutable struct passed by ref, so both field analyses add to the same totals. Text is
        /// set only in the short case, and then BuildText returns it in place of the counts.
        /// </summary>
        private struct AddressQuality
        {
            public int Score;
            public int EvenLowBits;
            public int OddLowBits;
            public int ValidCharacters;
            public int BadCharacters;
            public string Text;

            public string BuildText()
            {
                if (!string.IsNullOrWhiteSpace(Text))
                    return Text;

                return "even " + EvenLowBits.ToString(CultureInfo.InvariantCulture) +
                       "/12, odd " + OddLowBits.ToString(CultureInfo.InvariantCulture) +
                       ", valid " + ValidCharacters.ToString(CultureInfo.InvariantCulture) +
                       "/12, bad " + BadCharacters.ToString(CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// Gathers the accepted frames plus the figures printed by BuildDiagnosticText. bestPhase is
    /// overwritten by whichever of the three Register methods last changed a best value, so it may
    /// come from phase, candidate or accepted-frame tracking.
    /// </summary>
    internal sealed class SoundcardAudioPhaseDecodeResult
    {
        public List<byte[]> FramesNoFcs { get; } = new List<byte[]>();
        private int bestPhase = -1;
        private int bestFlags;
        private int bestBits;
        private int bestBytes;
        private int bestAddressScore;
        private int crcOkCandidates;
        private int acceptedFrames;
        private string bestAddressText = "";
        private string bestAddressQualityText = "";
        private string acceptedAddressText = "";

        /// <summary>
        /// Keeps the offset with the most flags, and breaks ties by the longer bit string.
        /// </summary>
        public void RegisterPhase(int phase, int flags, int bits)
        {
            if (flags > bestFlags || (flags == bestFlags && bits > bestBits))
            {
                bestPhase = phase;
                bestFlags = flags;
                bestBits = bits;
            }
        }

        /// <summary>
        /// Counts every CRC-valid candidate, including ones later rejected or dropped as
        /// duplicates. bestAddressScore starts at 0, so a candidate scoring 0 replaces the best
        /// only when it has more bytes.
        /// </summary>
        public void RegisterCandidate(int phase, int bytes, bool crcOk, int addressScore, string addressText, string addressQualityText)
        {
            if (crcOk)
                crcOkCandidates++;

            if (addressScore > bestAddressScore || (addressScore == bestAddressScore && bytes > bestBytes))
            {
                bestPhase = phase;
                bestBytes = bytes;
                bestAddressScore = addressScore;
                bestAddressText = string.IsNullOrWhiteSpace(addressText) ? "" : addressText;
                bestAddressQualityText = string.IsNullOrWhiteSpace(addressQualityText) ? "" : addressQualityText;
            }
        }

        /// <summary>
        /// The most recent accepted frame overwrites the best values, except bestAddressScore.
        /// </summary>
        public void RegisterAcceptedFrame(int phase, int bytes, string addressText, string addressQualityText)
        {
            acceptedFrames++;
            bestPhase = phase;
            bestBytes = bytes;
            acceptedAddressText = string.IsNullOrWhiteSpace(addressText) ? "" : addressText;
            bestAddressText = acceptedAddressText;
            bestAddressQualityText = string.IsNullOrWhiteSpace(addressQualityText) ? "" : addressQualityText;
        }

        /// <summary>
        /// Shows the accepted address when any frame was accepted, and otherwise the best
        /// candidate's.
        /// </summary>
        public string BuildDiagnosticText()
        {
            return "phases best p" + bestPhase.ToString(CultureInfo.InvariantCulture) +
                ", flags " + bestFlags.ToString(CultureInfo.InvariantCulture) +
                ", bits " + bestBits.ToString(CultureInfo.InvariantCulture) +
                ", best bytes " + bestBytes.ToString(CultureInfo.InvariantCulture) +
                ", crc ok " + crcOkCandidates.ToString(CultureInfo.InvariantCulture) +
                ", accepted " + acceptedFrames.ToString(CultureInfo.InvariantCulture) +
                ", addr score " + bestAddressScore.ToString(CultureInfo.InvariantCulture) +
                ", addr " + (string.IsNullOrWhiteSpace(acceptedAddressText) ? bestAddressText : acceptedAddressText) +
                ", addr qual " + bestAddressQualityText;
        }
    }
}
