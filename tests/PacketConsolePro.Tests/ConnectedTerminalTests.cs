using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 5, the connected AX.25 terminal. Frames are received the way the sound-card modem hands
/// them over (ProcessSoundcardDecodedAx25Frame); what the program transmits is read from its
/// outgoing queue, which every frame passes, while the transmit timer is kept from draining it.
/// </summary>
public class ConnectedTerminalTests
{
    private static void Hold(Form1 form) => TestProgram.Set(form, "transmitTimer", new System.Windows.Forms.Timer());

    /// <summary>Takes the frames queued so far as "TYPE TO NS/NR info".</summary>
    private static List<string> Sent(Form1 form)
    {
        var queue = (System.Collections.IEnumerable)TestProgram.Get<object>(form, "outgoingTransmitQueue");
        var frames = queue.Cast<object>().Select(f => TestProgram.Get<string>(f, "Type") + " " + TestProgram.Get<string>(f, "To") + " " +
            TestProgram.Get<int>(f, "SendSequence") + "/" + TestProgram.Get<int>(f, "ReceiveSequence") + " " + TestProgram.Get<string>(f, "Info")).ToList();
        TestProgram.Call(form, "ClearOutgoingTransmitQueue");
        return frames;
    }

    private static void Type(Form1 form, string line)
    {
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = line;
        TestProgram.Call(form, "SendInputLine");
    }

    private static byte[] Address(string call, bool last)
    {
        string[] parts = call.Split('-');
        byte[] bytes = Encoding.ASCII.GetBytes(parts[0].PadRight(6)).Select(b => (byte)(b << 1)).ToList().Concat(new byte[1]).ToArray();
        bytes[6] = (byte)(0x60 | ((parts.Length > 1 ? int.Parse(parts[1]) : 0) << 1) | (last ? 1 : 0));
        return bytes;
    }

    private static void Receive(Form1 form, string from, string to, byte control, string? info = null)
    {
        var frame = new List<byte>(Address(to, false));
        frame.AddRange(Address(from, true));
        frame.Add(control);
        if (info != null)
        {
            frame.Add(0xF0);
            frame.AddRange(Encoding.ASCII.GetBytes(info));
        }
        TestProgram.Call(form, "ProcessSoundcardDecodedAx25Frame", frame.ToArray());
        TestProgram.Pump(100);
    }

    /// <summary>The BBS writes bbs.db, its log and texts under LocalApplicationData.</summary>
    private static Dictionary<string, byte[]> Snapshot(string folder) =>
        Directory.Exists(folder) ? Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes) : new Dictionary<string, byte[]>();

    private static void Restore(string folder, Dictionary<string, byte[]> snapshot)
    {
        foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories))
        {
            if (snapshot.TryGetValue(file, out byte[]? content))
                File.WriteAllBytes(file, content);
            else
                File.Delete(file);
        }
    }

    private static string State(Form1 form, string call) => (string)TestProgram.Call(form, "GetConnectedStationState", call)!;

    [Fact]
    public void ConnectRetriesThenLinksSendsNumberedLinesAndDisconnects()
    {
        using Form1 form = TestProgram.StartMainWindow();
        Hold(form);
        TestProgram.Set(form, "localCallsign", "DL1ABC");
        TestProgram.Set(form, "ConnectRetryMaxAttempts", 2);
        TestProgram.Set(form, "ConnectRetryIntervalMilliseconds", 300);
        try
        {
            // No answer: the SABM goes out the set number of times, then the tab goes inactive.
            Type(form, "/C DB0TST");
            Assert.Contains(TestProgram.Get<TabControl>(form, "terminalTabs").TabPages.Cast<TabPage>(), page => page.Text == "DB0TST");
            for (int i = 0; i < 50 && State(form, "DB0TST") != "Inactive"; i++)
                TestProgram.Pump(100);
            Assert.Equal(new[] { "SABM DB0TST -1/-1 Connect request", "SABM DB0TST -1/-1 Connect request" }, Sent(form));
            Assert.Equal("Inactive", State(form, "DB0TST"));

            Type(form, "/C DB0TST");
            Assert.Equal(new[] { "SABM DB0TST -1/-1 Connect request" }, Sent(form));
            Receive(form, "DB0TST", "DL1ABC", 0x63);
            Assert.Equal("Connected", State(form, "DB0TST"));

            // The peer's I frame N(S)=0 is acknowledged with RR N(R)=1, which our I frames carry.
            Receive(form, "DB0TST", "DL1ABC", 0x00, "Welcome");
            Assert.Equal(new[] { "RR DB0TST -1/1 " }, Sent(form));
            TestProgram.Call(form, "SelectTerminalTabByText", "DB0TST");
            Type(form, "hello");
            Assert.Equal(new[] { "I DB0TST 0/1 hello" }, Sent(form));
            Receive(form, "DB0TST", "DL1ABC", 0x09); // REJ N(R)=0: send N(S)=0 again
            Assert.Equal(new[] { "I DB0TST 0/1 hello" }, Sent(form));
            Receive(form, "DB0TST", "DL1ABC", 0x21); // RR N(R)=1
            Assert.Empty(TestProgram.Get<System.Collections.IDictionary>(form, "informationRetryStates"));

            TestProgram.Get<ToolStripButton>(form, "btnDisconnect").PerformClick();
            Assert.Equal(new[] { "DISC DB0TST -1/-1 Disconnect request" }, Sent(form));
            Receive(form, "DB0TST", "DL1ABC", 0x63);
            Assert.Equal("Inactive", State(form, "DB0TST"));
        }
        finally
        {
            TestProgram.Call(form, "StopConnectionRetryForStation", "DB0TST");
            TestProgram.Call(form, "StopInformationRetryForStation", "DB0TST");
        }
    }

    /// <summary>
    /// The program as the peer: its BBS shares the local callsign, so the terminal side answers
    /// the link, and the RR for the remote's I frame must already count that frame.
    /// </summary>
    [Fact]
    public void BbsOnLocalCallsignAcknowledgesEachIFrameWithTheNextNr()
    {
        string dataFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeltaTec");
        Dictionary<string, byte[]> before = Snapshot(dataFolder);
        using Form1 form = TestProgram.StartMainWindow();
        Hold(form);
        TestProgram.Set(form, "localCallsign", "DB0TST");
        try
        {
            TestProgram.Call(form, "EnsureBbsSettingsDefaults");
            TestProgram.Set(form, "bbsCallsignSetting", "DB0TST");
            TestProgram.Set(form, "bbsEnabledSetting", true);
            Receive(form, "DL1ABC", "DB0TST", 0x3F);
            TestProgram.Pump(300);
            Sent(form);
            Receive(form, "DL1ABC", "DB0TST", 0x00, "L");
            TestProgram.Pump(300);
            List<string> replies = Sent(form);
            Assert.Contains(replies, frame => frame.StartsWith("RR DL1ABC"));
            Assert.All(replies, frame => Assert.EndsWith("/1", frame.Split(' ')[2]));
        }
        finally
        {
            TestProgram.Call(form, "StopInformationRetryForStation", "DL1ABC");
            TestProgram.Call(form, "DropBbsRadioSessionForStation", "DL1ABC", "test end");
            Restore(dataFolder, before);
        }
    }
}
