namespace PacketConsolePro.Tests;

/// <summary>
/// Job 5, the connected AX.25 terminal. Frames are received the way the sound-card modem hands
/// them over (ProcessSoundcardDecodedAx25Frame); what the program transmits is read from its
/// outgoing queue, which every frame passes, while the transmit timer is kept from draining it.
/// </summary>
public class ConnectedTerminalTests
{
    /// <summary>Takes the frames queued so far as "TYPE TO NS/NR info".</summary>
    private static List<string> Sent(Form1 form) =>
        TestProgram.TakeQueuedFrames(form, f => TestProgram.Get<string>(f, "Type") + " " + TestProgram.Get<string>(f, "To") + " " +
            TestProgram.Get<int>(f, "SendSequence") + "/" + TestProgram.Get<int>(f, "ReceiveSequence") + " " + TestProgram.Get<string>(f, "Info"));

    private static void Type(Form1 form, string line)
    {
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = line;
        TestProgram.Call(form, "SendInputLine");
    }

    private static void Receive(Form1 form, string from, string to, byte control, string? info = null)
    {
        TestProgram.Call(form, "ProcessSoundcardDecodedAx25Frame", TestProgram.Ax25Frame(from, to, control, info));
        TestProgram.Pump(100);
    }

    private static string State(Form1 form, string call) => (string)TestProgram.Call(form, "GetConnectedStationState", call)!;

    [Fact]
    public void ConnectRetriesThenLinksSendsNumberedLinesAndDisconnects()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.HoldTransmitTimer(form);
        TestProgram.Set(form, "localCallsign", "DL1ABC");
        TestProgram.Set(form, "ConnectRetryMaxAttempts", 2);
        TestProgram.Set(form, "ConnectRetryIntervalMilliseconds", 300);
        try
        {
            // No answer: the SABM goes out the set number of times, then the tab goes inactive;
            // TNC Status counts the one retry.
            Label retries = TestProgram.Get<Label>(form, "tncRetriesValueLabel");
            Assert.Equal("0", retries.Text);
            Type(form, "/C DB0TST");
            Assert.Contains(TestProgram.Get<TabControl>(form, "terminalTabs").TabPages.Cast<TabPage>(), page => page.Text == "DB0TST");
            TestProgram.PumpUntil(() => State(form, "DB0TST") == "Inactive", 5000);
            Assert.Equal(new[] { "SABM DB0TST -1/-1 Connect request", "SABM DB0TST -1/-1 Connect request" }, Sent(form));
            Assert.Equal("Inactive", State(form, "DB0TST"));
            Assert.Equal("1", retries.Text);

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
            // RNR holds the frame; an RR that does not count it ends the hold, and it goes again.
            TestProgram.Set(form, "InformationRetryIntervalMilliseconds", 300);
            Receive(form, "DB0TST", "DL1ABC", 0x05); // RNR N(R)=0
            Receive(form, "DB0TST", "DL1ABC", 0x01); // RR N(R)=0
            TestProgram.PumpUntil(() => TestProgram.QueuedFrames(form).Count > 0, 3000);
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
        // The BBS writes bbs.db, its log and texts to a temporary data folder.
        using TemporaryDataFolder dataFolder = new("pcp-terminal-");
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.HoldTransmitTimer(form);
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
        }
    }
}
