using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 12: the local BBS over the air. Frames from remote stations go into the sound card's
/// receive path as if heard; the program's answers are read from its transmit queue, whose timer is
/// held so that nothing is keyed up. Settings and bbs.db go to a temporary data folder.
/// </summary>
public sealed class BbsRadioTests : IDisposable
{
    private readonly TemporaryDataFolder dataFolder = new("pcp-bbs-");
    private readonly KeptFiles keptFiles = KeptFiles.SettingsAndHeardDatabase();
    /// <summary>
    /// Buffers frames taken from the queue that no WaitFor has matched yet, so a frame pulled while
    /// waiting for a different one is still found by a later wait.
    /// </summary>
    private readonly List<Frame> sent = new();
    /// <summary>
    /// Modulo-8 counters of the simulated remote station: ourSend is its next N(S), ourReceive the
    /// next N(S) it expects from the BBS and so the N(R) it sends.
    /// </summary>
    private int ourSend, ourReceive;

    /// <summary>
    /// Snapshot of one queued frame, read by reflection from the queue item's properties, so the
    /// item can be cleared from the queue afterwards.
    /// </summary>
    private sealed class Frame
    {
        public Frame(object queued)
        {
            From = TestProgram.Get<string>(queued, "From");
            To = TestProgram.Get<string>(queued, "To");
            Type = TestProgram.Get<string>(queued, "Type");
            Info = TestProgram.Get<string>(queued, "Info");
            SendSequence = TestProgram.Get<int>(queued, "SendSequence");
            ReceiveSequence = TestProgram.Get<int>(queued, "ReceiveSequence");
        }

        public string From { get; }
        public string To { get; }
        public string Type { get; }
        public string Info { get; }
        public int SendSequence { get; }
        public int ReceiveSequence { get; }
    }

    public BbsRadioTests()
    {
        // Written before any window starts, so the program comes up with N0BBS as its local
        // callsign, the address every heard frame uses.
        File.WriteAllText(TestProgram.BesideProgram("weltatec.cfg"), "LocalCallsign=N0BBS\n");
    }

    public void Dispose()
    {
        dataFolder.Dispose();
        keptFiles.Dispose();
    }

    [Fact]
    public void RemoteStationSendsListsReadsAndKillsAndIsRefusedWhatSettingsForbid()
    {
        using Form1 form = Start();

        // 0x3F is SABM with the poll bit set, a connect request to the BBS; it is answered with UA
        // and a greeting.
        Hear(form, "N0USR", "N0BBS", 0x3F);
        Assert.NotNull(WaitFor(form, f => f.Type == "UA"));
        Assert.Contains("Welcome to N0BBS", Acknowledge(form, "N0USR"));

        Assert.Contains("Subject:", Line(form, "SP N0BBS"));
        Assert.Contains("/EX", Line(form, "Over the air"));
        Line(form, "First body line");
        Assert.Contains("Message 1 stored.", Line(form, "/EX"));
        // The stored message is checked in bbs.db itself, whose body sits in a Body element.
        Assert.Contains("<Body>First body line</Body>", File.ReadAllText(Path.Combine(dataFolder.WeltaTecFolder, "bbs.db")));

        Assert.Contains("Over the air", Line(form, "L"));
        Assert.Contains("First body line", Line(form, "R 1"));
        Assert.Contains("Message 1 deleted.", Line(form, "K 1"));
        // Killing a message moves it to the Trash folder in bbs.db rather than removing its entry.
        Assert.Contains("folder=\"Trash\"", File.ReadAllText(Path.Combine(dataFolder.WeltaTecFolder, "bbs.db")));

        // A body ended by Ctrl-Z with no line end after it: the next command's CR still counts.
        Line(form, "SP N0BBS");
        Line(form, "Ended by Ctrl-Z");
        Assert.Contains("Message 2 stored.", Line(form, "Second body\r\x1a"));
        Assert.Contains("Ended by Ctrl-Z", Line(form, "L\r"));

        // The setting field is changed directly while the session is open, so the next command
        // sees it at once.
        TestProgram.Set(form, "bbsAllowPersonalMessagesSetting", false);
        Assert.Contains("Personal messages are disabled.", Line(form, "SP N0BBS"));
        Assert.Contains("73 de N0BBS", Line(form, "B"));
        Assert.NotNull(WaitFor(form, f => f.To == "N0USR" && f.Type == "DISC"));
        // 0x73 is UA with the final bit, the remote confirming the BBS's DISC.
        Hear(form, "N0USR", "N0BBS", 0x73);

        TestProgram.Set(form, "bbsEnabledSetting", false);
        Hear(form, "N0ABC", "N0BBS", 0x3F);
        // With the BBS off, a new connect to its callsign is refused with DM.
        Assert.NotNull(WaitFor(form, f => f.To == "N0ABC" && f.Type == "DM"));
    }

    [Fact]
    public void MessageForAnotherBbsIsForwardedToThePartnerAndBeaconGoesOut()
    {
        Directory.CreateDirectory(dataFolder.WeltaTecFolder);
        File.WriteAllText(
            Path.Combine(dataFolder.WeltaTecFolder, "bbs-settings.xml"),
            "<BbsSettings><ForwardingEnabled>true</ForwardingEnabled><ForwardPartnerCallsign>N0FWD</ForwardPartnerCallsign>" +
            "<BeaconEnabled>true</BeaconEnabled><BeaconText>{CALLSIGN} mailbox</BeaconText></BbsSettings>");
        using Form1 form = Start();

        Hear(form, "N0USR", "N0BBS", 0x3F);
        Acknowledge(form, "N0USR");
        // The "@ N0FWD" route makes the message one for the forwarding partner rather than a local
        // user.
        Line(form, "SP N0XYZ @ N0FWD");
        Line(form, "Relayed");
        Line(form, "Relayed body");
        Line(form, "/EX");

        TestProgram.Get<ToolStripButton>(form, "btnBbs").PerformClick();
        TestProgram.Get<Button>(form, "bbsForwardNowButton").PerformClick();
        Assert.NotNull(WaitFor(form, f => f.To == "N0FWD" && f.Type == "SABM"));
        Hear(form, "N0FWD", "N0BBS", 0x73);
        Hear(form, "N0FWD", "N0BBS", 0x00, "N0FWD BBS\rN0FWD>\r");
        Frame header = WaitFor(form, f => f.To == "N0FWD" && f.Type == "I")!;
        Assert.StartsWith("SP N0XYZ @ N0FWD < N0USR $", header.Info);
        // The forwarding link is the BBS's own: its RR counts the partner's prompt, and no other RR
        // goes out with an older count.
        Assert.Equal(1, WaitFor(form, f => f.To == "N0FWD" && f.Type == "RR")!.ReceiveSequence);
        Hear(form, "N0FWD", "N0BBS", 0x22, "OK\r");
        Assert.Equal("Relayed", WaitFor(form, f => f.To == "N0FWD" && f.Type == "I")!.Info);
        Hear(form, "N0FWD", "N0BBS", 0x41);
        Assert.Equal("Relayed body", WaitFor(form, f => f.To == "N0FWD" && f.Type == "I")!.Info);
        Hear(form, "N0FWD", "N0BBS", 0x61);
        Assert.Equal("\x1a\r", WaitFor(form, f => f.To == "N0FWD" && f.Type == "I")!.Info);
        Hear(form, "N0FWD", "N0BBS", 0x84, "Message 7 stored.\rN0FWD>\r");
        Assert.Equal("B", WaitFor(form, f => f.To == "N0FWD" && f.Type == "I")!.Info);
        Assert.Contains("folder=\"Sent\"", File.ReadAllText(Path.Combine(dataFolder.WeltaTecFolder, "bbs.db")));
        Hear(form, "N0FWD", "N0BBS", 0xA1);
        Hear(form, "N0FWD", "N0BBS", 0x53);
        Assert.NotNull(WaitFor(form, f => f.To == "N0FWD" && f.Type == "UA"));

        // The beacon is due once its interval has run; the status timer sends it.
        TestProgram.Set(form, "bbsNextBeaconUtc", DateTime.UtcNow);
        Frame beacon = WaitFor(form, f => f.To == "BEACON")!;
        Assert.Equal(("N0BBS", "UI", "N0BBS mailbox"), (beacon.From, beacon.Type, beacon.Info));
    }

    private Form1 Start()
    {
        Form1 form = TestProgram.StartMainWindow();
        TestProgram.HoldTransmitTimer(form);
        return form;
    }

    /// <summary>Sends one line as the next I frame of the remote user and returns the BBS's answer.</summary>
    private string Line(Form1 form, string text)
    {
        Hear(form, "N0USR", "N0BBS", (byte)((ourReceive << 5) | (ourSend << 1)), text);
        ourSend = (ourSend + 1) & 7;
        // The remote's I frame is acknowledged with an RR that counts it.
        Assert.NotNull(WaitFor(form, f => f.Type == "RR" && f.ReceiveSequence == ourSend));
        return Acknowledge(form, "N0USR");
    }

    /// <summary>Acknowledges every I frame the BBS sends to the remote station and joins their text.</summary>
    private string Acknowledge(Form1 form, string remote)
    {
        StringBuilder text = new StringBuilder();
        for (Frame? frame = WaitFor(form, f => f.Type == "I", 1000); frame != null; frame = WaitFor(form, f => f.Type == "I", 300))
        {
            // Each BBS frame must carry the next expected N(S).
            Assert.Equal(ourReceive, frame.SendSequence);
            ourReceive = (ourReceive + 1) & 7;
            text.Append(frame.Info);
            // 0x01 is RR, and its N(R) counts the frame just taken; after N(S)=0 it is 0x21.
            Hear(form, remote, "N0BBS", (byte)(0x01 | (ourReceive << 5)));
        }

        return text.ToString();
    }

    private Frame? WaitFor(Form1 form, Func<Frame, bool> match, int milliseconds = 5000)
    {
        Stopwatch watch = Stopwatch.StartNew();
        do
        {
            Application.DoEvents();
            object queue = TestProgram.Get<object>(form, "outgoingTransmitQueue");
            foreach (object item in (System.Collections.IEnumerable)queue)
                sent.Add(new Frame(item));

            // The queue is cleared after copying so the same frame is never added to sent twice.
            queue.GetType().GetMethod("Clear")!.Invoke(queue, null);
            // Takes the earliest matching frame and leaves the others in sent for later waits.
            Frame? found = sent.FirstOrDefault(match);
            if (found != null)
            {
                sent.Remove(found);
                return found;
            }

            Thread.Sleep(10);
        }
        while (watch.ElapsedMilliseconds < milliseconds);

        // Null means nothing matched before the timeout; Acknowledge relies on this to stop.
        return null;
    }

    private static void Hear(Form1 form, string from, string to, byte control, string? info = null) =>
        TestProgram.Call(form, "DispatchSoundcardDecodedAx25Frame", TestProgram.Ax25Frame(from, to, control, info));
}
