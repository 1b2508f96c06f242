namespace PacketConsolePro.Tests;

/// <summary>
/// Job 15: the KISS debug dialog. Sending writes WeltaTec_TX_KISS.log beside the program and a
/// decoded frame reaches heard.db; the test starts without them and puts back what was there.
/// </summary>
public sealed class KissDebugTests : IDisposable
{
    private readonly KeptFiles keptFiles = KeptFiles.SettingsAndHeardDatabase("WeltaTec_TX_KISS.log");

    public void Dispose() => keptFiles.Dispose();

    [Fact]
    public void LastSentFrameIsShownInHexAndPastedHexIsDecodedAsReceivedOrReported()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = "kiss check";
        TestProgram.Get<ToolStripButton>(form, "btnSend").PerformClick();
        TestProgram.PumpUntil(() => TestProgram.Get<string>(form, "lastKissFrameHex").Length > 0, 5000);

        string shown = string.Empty;
        string afterBadHex = "not decoded";
        int reports = 0;
        TestProgram.WhenDialogOpens(form, kiss =>
        {
            TextBox[] boxes = kiss.Controls.OfType<TextBox>().OrderBy(box => box.Top).ToArray();
            shown = boxes[0].Text;

            boxes[1].Text = "C0 00 ZZ C0";
            TestProgram.WhenDialogOpens(new Form[] { form, kiss }, report => { reports++; TestProgram.Press(report, "OK"); });
            TestProgram.Press(kiss, "Decode as RX");
            afterBadHex = TestProgram.Get<string>(form, "lastDecodedRxFrameText");

            // N0KSS>CQ, UI frame "pasted".
            boxes[1].Text = "C0 00 86 A2 40 40 40 40 60 9C 60 96 A6 A6 40 61 03 F0 70 61 73 74 65 64 C0";
            TestProgram.WhenDialogOpens(new Form[] { form, kiss }, decoded => { reports++; TestProgram.Press(decoded, "OK"); });
            TestProgram.Press(kiss, "Decode as RX");
            TestProgram.Press(kiss, "Close");
        });
        TestProgram.Get<ToolStripButton>(form, "btnKiss").PerformClick();

        // The frame just sent: a KISS data frame whose info is the typed text.
        Assert.Contains("Last KISS TX frame:", shown);
        Assert.Matches("C0 00 ([0-9A-F]{2} )+6B 69 73 73 20 63 68 65 63 6B C0", shown);
        // Bad hex is reported and nothing is decoded; good hex is decoded as a received frame.
        Assert.Equal(2, reports);
        Assert.Equal(string.Empty, afterBadHex);
        DataGridView monitor = TestProgram.Get<DataGridView>(form, "packetMonitorGrid");
        DataGridViewRow row = monitor.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells[1].Value == "N0KSS");
        Assert.Equal(("CQ", "UI", "pasted"), ((string)row.Cells[2].Value, (string)row.Cells[4].Value, (string)row.Cells[5].Value));
    }
}
