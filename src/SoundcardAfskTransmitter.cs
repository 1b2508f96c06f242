/*
 * Turns one KISS-framed AX.25 packet into 1200-baud AFSK audio for a soundcard, with mark at 1200
 * Hz and space at 2200 Hz. SoundcardAfskTransmitter removes the KISS framing and command byte and
 * appends the HDLC frame check sequence. It then wraps the frame in bit-stuffed flag bytes and
 * NRZI-keys a phase-continuous tone into 16-bit stereo PCM. TX delay becomes extra leading flags
 * rather than silence, while TX tail becomes trailing silence. The clamped settings and sizes come
 * back in SoundcardAfskTransmitResult with the PCM bytes.
 */
using System;
using System.Collections.Generic;

namespace PacketConsolePro
{
    /// <summary>
    /// Holds only the sample rate and the derived symbol length, so one instance can build any
    /// number of frames.
    /// </summary>
    internal sealed class SoundcardAfskTransmitter
    {
        /// <summary>
        /// KISS framing bytes: FEND delimits frames, and FESC followed by TFEND or TFESC stands for
        /// a literal FEND or FESC inside the data.
        /// </summary>
        private const byte KissFend = 0xC0;
        private const byte KissFesc = 0xDB;
        private const byte KissTfend = 0xDC;
        private const byte KissTfesc = 0xDD;
        /// <summary>
        /// HDLC flag, sent LSB first as 0,1,1,1,1,1,1,0; bit stuffing keeps six ones in a row out
        /// of the data.
        /// </summary>
        private const byte Ax25Flag = 0x7E;

        private const double BaudRate = 1200.0;
        private const double MarkFrequencyHz = 1200.0;
        private const double SpaceFrequencyHz = 2200.0;

        /// <summary>
        /// TX level is a percent in 1..100 that maps to an amplitude of -40..0 dB; delay and tail
        /// are clamped to 0..5000 ms.
        /// </summary>
        private const int DefaultTxLevelPercent = 55;
        private const int MinimumTxLevelPercent = 1;
        private const int MaximumTxLevelPercent = 100;
        private const int DefaultTxDelayMilliseconds = 700;
        private const int DefaultTxTailMilliseconds = 500;
        private const int MaximumTxSilenceMilliseconds = 5000;
        private const double TxAudioLevelMinimumDecibels = -40.0;

        /// <summary>
        /// Minimum preamble length in flags, used even when the requested TX delay needs fewer; 32
        /// flags are 256 bits, about 213 ms at 1200 baud.
        /// </summary>
        private const int PreambleFlagCount = 32;
        private const int TrailerFlagCount = 8;

        private readonly int sampleRate;
        private readonly int samplesPerSymbol;

        public SoundcardAfskTransmitter(int sampleRate)
        {
            // A non-positive rate falls back to 12000 Hz. Samples per bit are rounded: at 48000 Hz
            // each bit is 40 samples, but at 44100 Hz 36.75 becomes 37, so the audio runs at about
            // 1192 baud.
            this.sampleRate = sampleRate <= 0 ? 12000 : sampleRate;
            samplesPerSymbol = Math.Max(1, (int)Math.Round(this.sampleRate / BaudRate));
        }

        /// <summary>
        /// Uses the default level of 55 percent, a 700 ms delay and a 500 ms tail.
        /// </summary>
        public SoundcardAfskTransmitResult BuildTransmitAudioFromKissFrame(byte[] kissFrame)
        {
            return BuildTransmitAudioFromKissFrame(kissFrame, DefaultTxLevelPercent, DefaultTxDelayMilliseconds, DefaultTxTailMilliseconds);
        }

        public SoundcardAfskTransmitResult BuildTransmitAudioFromKissFrame(byte[] kissFrame, int txLevelPercent)
        {
            return BuildTransmitAudioFromKissFrame(kissFrame, txLevelPercent, DefaultTxDelayMilliseconds, DefaultTxTailMilliseconds);
        }

        /// <summary>
        /// Throws InvalidOperationException for empty, malformed or non-data KISS input, and for
        /// AX.25 frames under 15 bytes, the size of two 7-byte addresses plus a control byte.
        /// </summary>
        public SoundcardAfskTransmitResult BuildTransmitAudioFromKissFrame(byte[] kissFrame, int txLevelPercent, int txDelayMilliseconds, int txTailMilliseconds)
        {
            int actualTxLevelPercent = ClampTxLevelPercent(txLevelPercent);
            int actualTxDelayMilliseconds = ClampTxSilenceMilliseconds(txDelayMilliseconds);
            int actualTxTailMilliseconds = ClampTxSilenceMilliseconds(txTailMilliseconds);

            byte[] ax25Frame = ExtractAx25FrameFromKissFrame(kissFrame);

            if (ax25Frame.Length < 15)
                throw new InvalidOperationException("AX.25 frame too short");

            byte[] ax25FrameWithFcs = AppendAx25Fcs(ax25Frame);
            // TX delay goes into the bit stream as extra preamble flags, so BuildPcmAudio below
            // gets zero delay and adds silence only for the tail.
            List<int> bits = BuildHdlcBitStream(ax25FrameWithFcs, actualTxDelayMilliseconds);
            byte[] pcm = BuildPcmAudio(bits, actualTxLevelPercent, 0, actualTxTailMilliseconds);

            // DurationMilliseconds counts 4 bytes per stereo frame and uses integer division; at
            // 12000 Hz a 24000-byte buffer is 6000 frames, which gives 500 ms.
            return new SoundcardAfskTransmitResult
            {
                PcmBytes = pcm,
                Ax25ByteCount = ax25Frame.Length,
                DurationMilliseconds = (pcm.Length / 4) * 1000 / sampleRate,
                TxLevelPercent = actualTxLevelPercent,
                TxDelayMilliseconds = actualTxDelayMilliseconds,
                TxTailMilliseconds = actualTxTailMilliseconds
            };
        }

        private int ClampTxLevelPercent(int txLevelPercent)
        {
            if (txLevelPercent < MinimumTxLevelPercent)
                return MinimumTxLevelPercent;

            if (txLevelPercent > MaximumTxLevelPercent)
                return MaximumTxLevelPercent;

            return txLevelPercent;
        }

        /// <summary>
        /// Takes the bytes between the first FEND and the next FEND that follows data, undoing FESC
        /// escapes. Repeated leading FENDs are skipped because the loop stops only once payload is
        /// non-empty. An FESC followed by anything other than TFEND or TFESC keeps that byte as it
        /// is.
        /// </summary>
        private byte[] ExtractAx25FrameFromKissFrame(byte[] kissFrame)
        {
            if (kissFrame == null || kissFrame.Length == 0)
                throw new InvalidOperationException("empty KISS frame");

            List<byte> payload = new List<byte>();
            bool started = false;
            bool escaping = false;

            for (int i = 0; i < kissFrame.Length; i++)
            {
                byte value = kissFrame[i];

                if (value == KissFend)
                {
                    if (started && payload.Count > 0)
                        break;

                    started = true;
                    escaping = false;
                    continue;
                }

                if (!started)
                    continue;

                if (escaping)
                {
                    if (value == KissTfend)
                        payload.Add(KissFend);
                    else if (value == KissTfesc)
                        payload.Add(KissFesc);
                    else
                        payload.Add(value);

                    escaping = false;
                    continue;
                }

                if (value == KissFesc)
                {
                    escaping = true;
                    continue;
                }

                payload.Add(value);
            }

            // If no payload was found and the input does not start with FEND, the buffer up to the
            // first FEND is treated as an unframed KISS payload and unescaped.
            if (payload.Count == 0 && kissFrame.Length > 1 && kissFrame[0] != KissFend)
            {
                bool rawEscaping = false;

                for (int i = 0; i < kissFrame.Length && kissFrame[i] != KissFend; i++)
                {
                    byte value = kissFrame[i];

                    if (rawEscaping)
                    {
                        payload.Add(value == KissTfend ? KissFend : value == KissTfesc ? KissFesc : value);
                        rawEscaping = false;
                    }
                    else if (value == KissFesc)
                        rawEscaping = true;
                    else
                        payload.Add(value);
                }
            }

            // At least the command byte and one data byte must remain. The low nibble of the
            // command byte must be 0 (data) and the high nibble is ignored, so any port number is
            // accepted; the command byte is dropped from the result.
            if (payload.Count < 2)
                throw new InvalidOperationException("invalid KISS frame");

            if ((payload[0] & 0x0F) != 0x00)
                throw new InvalidOperationException("only KISS data frames are supported");

            byte[] ax25Frame = new byte[payload.Count - 1];

            for (int i = 1; i < payload.Count; i++)
                ax25Frame[i - 1] = payload[i];

            return ax25Frame;
        }

        /// <summary>
        /// The FCS is appended low byte first, as AX.25 sends it.
        /// </summary>
        private byte[] AppendAx25Fcs(byte[] ax25FrameNoFcs)
        {
            ushort fcs = CalculateAx25Fcs(ax25FrameNoFcs);

            byte[] output = new byte[ax25FrameNoFcs.Length + 2];
            Array.Copy(ax25FrameNoFcs, output, ax25FrameNoFcs.Length);

            output[output.Length - 2] = (byte)(fcs & 0xFF);
            output[output.Length - 1] = (byte)((fcs >> 8) & 0xFF);

            return output;
        }

        /// <summary>
        /// Reflected CRC-16 with polynomial 0x8408, initial value 0xFFFF and a final complement,
        /// which is the HDLC/AX.25 frame check sequence. SoundcardAudioPhaseDecoder checks it by
        /// running the same loop over the data plus the FCS, without the complement.
        /// </summary>
        private ushort CalculateAx25Fcs(byte[] bytes)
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

            return (ushort)(~fcs);
        }

        /// <summary>
        /// Bits go out least significant first. Preamble and trailer flags bypass stuffing. Inside
        /// the frame a 0 is inserted after every fifth consecutive 1, and the counter carries
        /// across byte boundaries. For example, 0xF8 is sent as 0,0,0,1,1,1,1,1 and gets a 0 after
        /// its last bit, before the next byte starts.
        /// </summary>
        private List<int> BuildHdlcBitStream(byte[] ax25FrameWithFcs, int txDelayMilliseconds)
        {
            List<int> bits = new List<int>();

            int preambleFlagCount = CalculatePreambleFlagCount(txDelayMilliseconds);

            for (int i = 0; i < preambleFlagCount; i++)
                AppendByteBitsLsbFirst(bits, Ax25Flag);

            // Starts at zero because the last bit of a flag is 0.
            int ones = 0;

            for (int byteIndex = 0; byteIndex < ax25FrameWithFcs.Length; byteIndex++)
            {
                byte b = ax25FrameWithFcs[byteIndex];

                for (int bit = 0; bit < 8; bit++)
                {
                    int value = (b >> bit) & 0x01;
                    bits.Add(value);

                    if (value == 1)
                    {
                        ones++;

                        if (ones == 5)
                        {
                            bits.Add(0);
                            ones = 0;
                        }
                    }
                    else
                    {
                        ones = 0;
                    }
                }
            }

            for (int i = 0; i < TrailerFlagCount; i++)
                AppendByteBitsLsbFirst(bits, Ax25Flag);

            return bits;
        }

        private void AppendByteBitsLsbFirst(List<int> bits, byte value)
        {
            for (int bit = 0; bit < 8; bit++)
                bits.Add((value >> bit) & 0x01);
        }

        /// <summary>
        /// Each flag is 8 bits, so at 1200 baud the count is ceil(ms × 1200 / 8000). A 700 ms delay
        /// gives 105 flags, while a delay under about 213 ms falls back to the 32-flag minimum.
        /// </summary>
        private int CalculatePreambleFlagCount(int txDelayMilliseconds)
        {
            int delayFlagCount = (int)Math.Ceiling((ClampTxSilenceMilliseconds(txDelayMilliseconds) * BaudRate) / 8000.0);
            return Math.Max(PreambleFlagCount, delayFlagCount);
        }

        private int ClampTxSilenceMilliseconds(int milliseconds)
        {
            if (milliseconds < 0)
                return 0;

            if (milliseconds > MaximumTxSilenceMilliseconds)
                return MaximumTxSilenceMilliseconds;

            return milliseconds;
        }

        /// <summary>
        /// Bits are NRZI-keyed: a 0 switches between mark and space, a 1 keeps the current tone,
        /// and the stream starts on mark. The phase accumulator carries across bit boundaries, so
        /// the tone changes frequency without a jump in the waveform.
        /// </summary>
        private byte[] BuildPcmAudio(List<int> bits, int txLevelPercent, int txDelayMilliseconds, int txTailMilliseconds)
        {
            if (bits == null || bits.Count == 0)
                return Array.Empty<byte>();

            List<short> samples = new List<short>();

            // The long cast keeps sampleRate × milliseconds from overflowing int before the
            // division; 12000 Hz and 500 ms give 6000 samples.
            int delaySampleCount = (int)((long)sampleRate * ClampTxSilenceMilliseconds(txDelayMilliseconds) / 1000L);
            int tailSampleCount = (int)((long)sampleRate * ClampTxSilenceMilliseconds(txTailMilliseconds) / 1000L);

            for (int i = 0; i < delaySampleCount; i++)
                samples.Add(0);

            bool currentTone = true;
            double phase = 0;
            double amplitude = CalculateTxAudioAmplitude(txLevelPercent);

            for (int i = 0; i < bits.Count; i++)
            {
                if (bits[i] == 0)
                    currentTone = !currentTone;

                double frequency = currentTone ? MarkFrequencyHz : SpaceFrequencyHz;
                double step = 2.0 * Math.PI * frequency / sampleRate;

                for (int sample = 0; sample < samplesPerSymbol; sample++)
                {
                    // The amplitude is at most 1.0, so this clamp only guards rounding at full
                    // scale.
                    int value = (int)Math.Round(Math.Sin(phase) * amplitude * 32767.0);

                    if (value > 32767)
                        value = 32767;
                    else if (value < -32768)
                        value = -32768;

                    samples.Add((short)value);

                    phase += step;

                    // Wrapping keeps phase within about one turn however long the frame is.
                    if (phase > 2.0 * Math.PI)
                        phase -= 2.0 * Math.PI;
                }
            }

            for (int i = 0; i < tailSampleCount; i++)
                samples.Add(0);

            // Each sample is written twice as a 16-bit little-endian left/right pair, so the
            // output is interleaved stereo at 4 bytes per frame.
            byte[] pcm = new byte[samples.Count * 4];

            for (int i = 0; i < samples.Count; i++)
            {
                short sample = samples[i];
                int outputIndex = i * 4;

                pcm[outputIndex] = (byte)(sample & 0xFF);
                pcm[outputIndex + 1] = (byte)((sample >> 8) & 0xFF);

                pcm[outputIndex + 2] = (byte)(sample & 0xFF);
                pcm[outputIndex + 3] = (byte)((sample >> 8) & 0xFF);
            }

            return pcm;
        }

        /// <summary>
        /// The dB value is linear in the percent. 100 percent is 0 dB (amplitude 1.0), the default
        /// 55 percent is -18 dB (about 0.126), and 1 percent is -39.6 dB (about 0.0105).
        /// </summary>
        private double CalculateTxAudioAmplitude(int txLevelPercent)
        {
            double normalizedLevel = ClampTxLevelPercent(txLevelPercent) / (double)MaximumTxLevelPercent;
            double decibels = TxAudioLevelMinimumDecibels * (1.0 - normalizedLevel);
            return Math.Pow(10.0, decibels / 20.0);
        }
    }

    /// <summary>
    /// Carries the PCM and the values actually used after clamping, which may differ from those
    /// requested.
    /// </summary>
    internal sealed class SoundcardAfskTransmitResult
    {
        public byte[] PcmBytes { get; set; } = Array.Empty<byte>();
        /// <summary>
        /// Counts the AX.25 bytes without the KISS command byte and without the FCS.
        /// </summary>
        public int Ax25ByteCount { get; set; }
        public int DurationMilliseconds { get; set; }
        public int TxLevelPercent { get; set; }
        public int TxDelayMilliseconds { get; set; }
        public int TxTailMilliseconds { get; set; }
    }
}
