using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Sound-card modem round trip: SoundcardAfskTransmitter audio (16-bit stereo, as played by
/// Form1) is received the way Form1.SoundcardReceive.cs UpdateSoundcardInputLevelFromPcm does it.
/// </summary>
public class SoundcardModemTests
{
    private static byte[] UiFrame(byte[] info)
    {
        var frame = new List<byte>();
        foreach (char c in "APRS  ") frame.Add((byte)(c << 1));
        frame.Add(0xE0);
        foreach (char c in "N0CALL") frame.Add((byte)(c << 1));
        frame.Add(0x6F); // SSID 7, last address
        frame.Add(0x03);
        frame.Add(0xF0);
        frame.AddRange(info);
        return frame.ToArray();
    }

    private static byte[] TxPcm(byte[] ax25, int txDelayMs = 500, int txTailMs = 120)
    {
        var kiss = new List<byte> { 0xC0, 0x00 };
        kiss.AddRange(ax25);
        kiss.Add(0xC0);
        // Form1 defaults: TX level 55 %, TX delay 500 ms, TX tail 120 ms.
        return new SoundcardAfskTransmitter(12000).BuildTransmitAudioFromKissFrame(kiss.ToArray(), 55, txDelayMs, txTailMs).PcmBytes;
    }

    /// <summary>
    /// Places the TX audio after silence shifted by offsetSamples and captures it in 4800-byte
    /// stereo blocks. Per block, as Form1: pipeline (2 channels, gain 300 = RX level 100), 3:1
    /// level smoothing, DCD/demod gate 18/12, PLL, and symbol clock, NRZI and AX.25 decoders on
    /// blocks that hold decisions. When the gate closes, the audio-phase fallback decodes the burst
    /// if no live frame came, then every stage is reset. Returns the frames Form1 would dispatch and
    /// counts those the live decoders produced.
    /// </summary>
    private static List<byte[]> ReceiveAsForm1(byte[] txPcm, int offsetSamples, ref int liveTotal)
    {
        byte[] capture = new byte[(3 * 1200 + offsetSamples) * 4 + txPcm.Length + 10 * 4800];
        Array.Copy(txPcm, 0, capture, (3 * 1200 + offsetSamples) * 4, txPcm.Length);

        var pipeline = new SoundcardRxPipeline();
        var pll = new AfskPllDemodulator(12000d);
        var clock = new AfskSymbolClock(12000d, 1200d);
        var nrzi = new AfskNrziDecoder();
        var decoder = new Ax25BitstreamDecoder();
        var fallback = new SoundcardAudioPhaseDecoder(12000);
        var burst = new List<double>();
        var frames = new List<byte[]>();
        int level = 0, liveFrames = 0;
        bool gate = false;

        for (int position = 0; position + 4800 <= capture.Length; position += 4800)
        {
            byte[] block = new byte[4800];
            Array.Copy(capture, position, block, 0, 4800);
            SoundcardRxPipelineBlock rx = pipeline.ProcessPcm16LittleEndian(block, block.Length, 2, 300);
            level = (level * 3 + rx.LevelPercent) / 4;
            bool wasOpen = gate;
            gate = level >= 18 || (gate && level > 12);
            if (gate || wasOpen)
                burst.AddRange(rx.ProcessedSamples);

            if (!gate)
            {
                if (wasOpen && liveFrames == 0)
                    frames.AddRange(fallback.DecodeFramesNoFcs(burst.ToArray(), burst.Count).FramesNoFcs);
                burst.Clear();
                liveFrames = 0;
                pll.Reset(); clock.Reset(); nrzi.Reset(); decoder.Reset();
                continue;
            }

            AfskPllDemodulatorBlock pllBlock = pll.ProcessSamples(rx.ProcessedSamples, rx.SampleCount);
            if (pllBlock.ValidDecisionSampleCount == 0)
                continue; // Form1 holds (or resets the bitstream path) and drops this block.

            AfskSymbolClockBlock symbols = clock.ProcessDecisionSamples(pllBlock.DecisionSamples, pllBlock.SampleCount);
            AfskNrziDecoderBlock bits = nrzi.ProcessSymbols(symbols.Symbols, symbols.SymbolCount);
            decoder.ProcessBits(bits.Bits, bits.BitCount);
            while (decoder.TryDequeueDecodedFrameNoFcs(out byte[] frame))
            {
                // A clean frame is whole up to its closing flag: no bit is padded back in.
                Assert.Equal(0, decoder.LastCandidateTailPadBits);
                frames.Add(frame);
                liveFrames++;
                liveTotal++;
            }
        }

        return frames;
    }

    private static double ToneEnergy(byte[] pcm, int start, double hz)
    {
        double re = 0, im = 0;
        for (int i = 0; i < 10; i++)
        {
            short s = BitConverter.ToInt16(pcm, (start + i) * 4);
            re += s * Math.Cos(2 * Math.PI * hz * i / 12000.0);
            im += s * Math.Sin(2 * Math.PI * hz * i / 12000.0);
        }
        return re * re + im * im;
    }

    // Offsets spread the transmission over the capture-block grid and the 10-sample symbol grid.
    private static readonly int[] Offsets = { 0, 3, 5, 108, 216, 437, 650, 777, 901, 1099 };

    /// <summary>
    /// Form1 must deliver the frame exactly once at every offset (live, or by the fallback when
    /// the live path missed it), and the live path must work at least somewhere.
    /// </summary>
    private static void AssertRoundTrip(byte[] ax25)
    {
        byte[] pcm = TxPcm(ax25);
        int live = 0;
        foreach (int offset in Offsets)
        {
            List<byte[]> received = ReceiveAsForm1(pcm, offset, ref live);
            Assert.True(received.Count == 1, "offset " + offset + ": " + received.Count + " frames");
            Assert.Equal(ax25, received[0]);
        }
        Assert.True(live > 0, "live decoders never decoded the frame");
    }

    [Fact]
    public void KissFrameRoundTripsThroughForm1ReceiveChain()
    {
        byte[] ax25 = UiFrame(Encoding.ASCII.GetBytes("!4903.50N/07201.75W-PacketConsolePro test 73"));
        AssertRoundTrip(ax25);
    }

    [Fact]
    public void BitStuffedFrameRoundTripsAndCorruptedSymbolIsRejected()
    {
        byte[] stuffed = UiFrame(new byte[] { 0x7E, 0xFF, 0xFF, 0x7E, 0xFE, 0x7F, 0x3F, 0xFC, 0x7E, 0x7E, 0xFF, 0x1F, 0xF8 });
        AssertRoundTrip(stuffed);

        // Swap the tone of one symbol inside the info field (after 75 preamble flags and about
        // 20 frame bytes): two adjacent NRZI bit errors the FCS must catch in both the live and
        // the fallback path.
        byte[] ax25 = UiFrame(Encoding.ASCII.GetBytes("!4903.50N/07201.75W-PacketConsolePro test 73"));
        byte[] corrupted = TxPcm(ax25);
        int start = (75 * 8 + 20 * 8) * 10;
        double freq = ToneEnergy(corrupted, start, 1200) > ToneEnergy(corrupted, start, 2200) ? 2200 : 1200;
        for (int i = 0; i < 10; i++)
        {
            short s = (short)Math.Round(4000 * Math.Sin(2 * Math.PI * freq * i / 12000.0));
            for (int channel = 0; channel < 2; channel++)
                BitConverter.GetBytes(s).CopyTo(corrupted, (start + i) * 4 + channel * 2);
        }

        int live = 0;
        foreach (int offset in Offsets)
            Assert.Empty(ReceiveAsForm1(corrupted, offset, ref live));
    }

    /// <summary>
    /// One burst as a BBS answers a connect: its UA and greeting I frame in one transmission, then,
    /// 325 samples (27 ms, as gen_packets leaves between packets) later and so half a symbol off
    /// its symbol grid, a separate packet. Every frame must come back, in order, at every offset.
    /// </summary>
    [Fact]
    public void EveryFrameOfSeveralTransmissionsInOneBurstComesBack()
    {
        byte[][] sent =
        {
            TestProgram.Ax25Frame("N0CALL", "DL1ABC", 0x73),
            TestProgram.Ax25Frame("N0CALL", "DL1ABC", 0x00, "Welcome to the N0CALL BBS\r"),
            UiFrame(Encoding.ASCII.GetBytes(">separate packet")),
        };
        var pcm = new List<byte>(TxPcm(sent[0], txTailMs: 0));
        pcm.AddRange(TxPcm(sent[1], 0, 0));
        pcm.AddRange(new byte[325 * 4]);
        pcm.AddRange(TxPcm(sent[2]));

        int live = 0;
        foreach (int offset in Offsets)
            Assert.Equal(sent, ReceiveAsForm1(pcm.ToArray(), offset, ref live));
    }
}
