using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// The sound-card TNC as the program starts it (Sound Card is the default mode and opens by
/// itself) on the winmm stand-in: WINMM_STUB_INPUT feeds the capture, WINMM_STUB_OUTPUT takes the
/// playback. Files the program writes beside the exe are put back after each test.
/// </summary>
public class SoundcardTncTests : IDisposable
{
    private const int OutputPort = 15211;
    private readonly KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: false, "heard.db", "WeltaTec_TX_KISS.log");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", null);
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", null);
        keptFiles.Dispose();
    }

    private static Form1 StartOnStandIn(string? input, string? output)
    {
        Environment.SetEnvironmentVariable("WINMM_STUB_INPUT", input);
        Environment.SetEnvironmentVariable("WINMM_STUB_OUTPUT", output);
        Form1 form = TestProgram.StartMainWindow();
        Assert.True(TestProgram.Get<bool>(form, "soundcardBackendOpen"));
        return form;
    }

    private static List<string[]> MonitorRows(Form1 form) =>
        TestProgram.Get<DataGridView>(form, "packetMonitorGrid").Rows.Cast<DataGridViewRow>()
            .Select(row => row.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => Convert.ToString(cell.Value)).ToArray()).ToList();

    /// <summary>
    /// Two frames back to back in one transmission, as other stations send them, in a 12000 Hz
    /// 16-bit stereo WAV the stand-in captures from its start. The transmission starts 789 samples
    /// into the second 100 ms capture block, where the block holding the end of the second frame
    /// also holds the silence after it.
    /// </summary>
    [Fact]
    public void ReceivedAudioOfFramesReachesPacketMonitorAsThoseFrames()
    {
        string wav = Path.Combine(Path.GetTempPath(), "soundcard-tnc-rx-" + Guid.NewGuid().ToString("N") + ".wav");
        keptFiles.Keep(wav); // not there yet, so deleted when the test ends
        using (var transmitter = new Form1())
        {
            var pcm = new List<byte>(new byte[(1200 + 789) * 4]);
            pcm.AddRange(TransmitAudio(transmitter, "N0CALL-7", "!4903.50N/07201.75W-first frame", 500, 0));
            pcm.AddRange(TransmitAudio(transmitter, "N0CALL-8", ">second", 0, 500));
            using var writer = new BinaryWriter(File.Create(wav));
            writer.Write(Encoding.ASCII.GetBytes("RIFF"));
            writer.Write(36 + pcm.Count);
            writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
            foreach (int field in new[] { 16, 0x20001, 12000, 48000, 0x100004 })
                writer.Write(field);
            writer.Write(Encoding.ASCII.GetBytes("data"));
            writer.Write(pcm.Count);
            writer.Write(pcm.ToArray());
        }

        using Form1 form = StartOnStandIn(wav, null);
        TestProgram.PumpUntil(() => MonitorRows(form).Count >= 2, 6000);
        Assert.Equal(new[]
        {
            new[] { "N0CALL-8", "APRS", "", "UI", ">second" },
            new[] { "N0CALL-7", "APRS", "", "UI", "!4903.50N/07201.75W-first frame" },
        }, MonitorRows(form));
    }

    private static byte[] TransmitAudio(Form1 form, string source, string info, int txDelayMs, int txTailMs)
    {
        byte[] ax25 = (byte[])TestProgram.Call(form, "BuildAx25UiFrame", "APRS", source, "", info)!;
        byte[] kiss = (byte[])TestProgram.Call(form, "BuildKissDataFrame", ax25)!;
        return TestProgram.Get<SoundcardAfskTransmitter>(form, "soundcardAfskTransmitter").BuildTransmitAudioFromKissFrame(kiss, 55, txDelayMs, txTailMs).PcmBytes;
    }

    [Fact]
    public void FrameSentThroughSoundcardBackendComesOutAsAudioThatDecodesBack()
    {
        using var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, OutputPort));
        using Form1 form = StartOnStandIn(null, "udp:127.0.0.1:" + OutputPort);
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = "sound card TX";
        TestProgram.Call(form, "SendInputLine");

        var pcm = new List<byte>();
        var from = new IPEndPoint(IPAddress.Any, 0);
        TestProgram.PumpUntil(() => TestProgram.Get<string>(form, "soundcardLastStatus").StartsWith("Sound Card TX audio done"), 8000);
        TestProgram.Pump(200);
        while (listener.Available > 0)
            pcm.AddRange(listener.Receive(ref from));
        Assert.NotEmpty(pcm);

        // The played audio goes through the receive chain in capture-sized blocks, followed by a
        // second of silence that ends the burst; the capture itself is stopped first.
        TestProgram.Call(form, "CloseSoundcardTncBackend", false);
        string[] sent = { (string)TestProgram.Call(form, "GetLocalCallsign")!, "CQ", "", "UI", "sound card TX" };
        Assert.Equal(new[] { sent }, MonitorRows(form));
        pcm.AddRange(new byte[48000]);
        for (int offset = 0; offset + 4800 <= pcm.Count; offset += 4800)
            TestProgram.Call(form, "UpdateSoundcardInputLevelFromPcm", pcm.GetRange(offset, 4800).ToArray(), 4800);
        Assert.Equal(new[] { sent, sent }, MonitorRows(form));
    }

    /// <summary>
    /// A frame sent while another waits in the sound-card TX queue goes out after it, even when the
    /// transmitter has just come free: the queue timer is held, so the waiting frame stays queued
    /// until the test runs the timer's step itself.
    /// </summary>
    [Fact]
    public void FrameSentWhileAnotherWaitsInTxQueueGoesOutAfterIt()
    {
        using Form1 form = StartOnStandIn(null, null);
        TestProgram.Set(form, "soundcardTxQueueTimer", new System.Windows.Forms.Timer());
        Func<string[]> waiting = () => TestProgram.Get<System.Collections.IEnumerable>(form, "soundcardTxQueue").Cast<object>()
            .Select(queued => TestProgram.Get<string>(queued, "Destination")).ToArray();
        foreach (string destination in new[] { "FIRST", "SECOND" })
            SendThroughSoundcardBackend(form, destination);
        Assert.Equal(new[] { "SECOND" }, waiting());
        Assert.True(TestProgram.PumpUntil(() => !TestProgram.Get<bool>(form, "soundcardTxActive"), 8000));

        SendThroughSoundcardBackend(form, "THIRD");
        Assert.False(TestProgram.Get<bool>(form, "soundcardTxActive"));
        Assert.Equal(new[] { "SECOND", "THIRD" }, waiting());
        TestProgram.Call(form, "ProcessSoundcardTxQueueIfReady");
        Assert.StartsWith("Sound Card TX audio queued UI SECOND", TestProgram.Get<string>(form, "soundcardLastStatus"));
        Assert.Equal(new[] { "THIRD" }, waiting());
    }

    private static void SendThroughSoundcardBackend(Form1 form, string destination)
    {
        byte[] ax25 = (byte[])TestProgram.Call(form, "BuildAx25UiFrame", destination, "N0CALL", "", "queue order")!;
        TestProgram.Call(form, "SendKissFrameThroughSoundcardTncBackend", null, TestProgram.Call(form, "BuildKissDataFrame", ax25), "UI", destination, false);
    }

    [Fact]
    public void WithoutSourceMonitorStaysEmptyAndLevelShowsSilence()
    {
        using Form1 form = StartOnStandIn(null, null);
        TestProgram.Pump(1500);

        Assert.Empty(MonitorRows(form));
        Assert.Equal(0, TestProgram.Get<int>(form, "soundcardInputLevel"));
        Assert.Equal("Audio: low  DCD off", TestProgram.Get<ToolStripStatusLabel>(form, "statusBufferLabel").Text);
    }
}
