namespace PacketConsolePro.Tests;

/// <summary>
/// Job 7, the packet beacon. What the program transmits is read from its outgoing queue, which
/// every frame passes, while the transmit timer is kept from draining it.
/// </summary>
public class PacketBeaconTests
{
    /// <summary>Takes the frames queued so far as "TYPE TO VIA info".</summary>
    private static List<string> Sent(Form1 form) =>
        TestProgram.TakeQueuedFrames(form, f => TestProgram.Get<string>(f, "Type") + " " + TestProgram.Get<string>(f, "To") + " " +
            TestProgram.Get<string>(f, "ViaPath") + " " + TestProgram.Get<string>(f, "Info"));

    /// <summary>The control on the same row as, and nearest right of, the label with this text.</summary>
    private static T Beside<T>(Control parent, string label) where T : Control
    {
        Control caption = parent.Controls.Cast<Control>().Single(c => c is Label && c.Text == label);
        return parent.Controls.OfType<T>().Where(c => c.Left > caption.Left && Math.Abs(c.Top - caption.Top) <= 8).OrderBy(c => c.Left).First();
    }

    [Fact]
    public void BeaconDialogSavesSettingsSendsNowAndBeaconGoesOutWhenDue()
    {
        string settings = TestProgram.BesideProgram("weltatec.cfg");
        using KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: false, "weltatec.cfg", "weltatec.cfg.bak");
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.HoldTransmitTimer(form);
        TestProgram.Set(form, "localCallsign", "DL1ABC");
        try
        {
            List<string> sentNow = new();
            TestProgram.WhileDialogOpen(TestProgram.Get<ToolStripButton>(form, "btnBeacon").PerformClick, "Beacon setup", dialog =>
            {
                GroupBox packet = dialog.Controls.OfType<GroupBox>().Single(g => g.Text == "Packet beacon");
                Beside<ComboBox>(packet, "Interval:").SelectedItem = "5 min";
                Beside<TextBox>(packet, "Destination:").Text = "id";
                Beside<TextBox>(packet, "Via:").Text = "wide1-1";
                Beside<TextBox>(packet, "Text:").Text = "Test beacon";
                TestProgram.Press(packet, "Send");
                sentNow = Sent(form);
                TestProgram.Press(dialog, "OK");
            });

            Assert.Equal(new[] { "UI ID WIDE1-1 Test beacon" }, sentNow);
            string[] lines = File.ReadAllLines(settings);
            foreach (string line in new[] { "BeaconEnabled=true", "BeaconDestination=ID", "BeaconViaPath=WIDE1-1", "BeaconText=Test beacon", "BeaconIntervalSeconds=300" })
                Assert.Contains(line, lines);

            // Nothing before the interval is due; once due, the status timer sends it and the next
            // one is a full interval away.
            TestProgram.Pump(1200);
            Assert.Empty(Sent(form));
            TestProgram.Set(form, "nextBeaconUtc", DateTime.UtcNow.AddSeconds(-1));
            TestProgram.PumpUntil(() => TestProgram.QueuedFrames(form).Count > 0, 5000);
            Assert.Equal(new[] { "UI ID WIDE1-1 Test beacon" }, Sent(form));
            Assert.InRange((TestProgram.Get<DateTime>(form, "nextBeaconUtc") - DateTime.UtcNow).TotalSeconds, 290, 300);
        }
        finally
        {
            TestProgram.Set(form, "beaconEnabled", false);
        }
    }
}
