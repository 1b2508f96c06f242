using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 15: the KISS debug dialog. Sending writes WeltaTec_TX_KISS.log beside the program and a
/// decoded frame reaches heard.db; the test starts without them and puts back what was there.
/// </summary>
public sealed class KissDebugTests : IDisposable
{
    private readonly Dictionary<string, byte[]?> savedFiles = new();

    public KissDebugTests()
    {
        // Under the test host the GPS settings go to weltatec.cfg in Application.StartupPath.
        foreach (string path in new[] { "WeltaTec_TX_KISS.log", "heard.db", "weltatec.cfg", "weltatec.cfg.bak" }
            .Select(name => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name))
            .Append(Path.Combine(Application.StartupPath, "weltatec.cfg")).Distinct())
        {
            savedFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Delete(path);
        }
    }

    public void Dispose()
    {
        foreach (KeyValuePair<string, byte[]?> file in savedFiles)
        {
            if (file.Value == null)
                File.Delete(file.Key);
            else
                File.WriteAllBytes(file.Key, file.Value);
        }
    }

    [Fact]
    public void LastSentFrameIsShownInHexAndPastedHexIsDecodedAsReceivedOrReported()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = "kiss check";
        TestProgram.Get<ToolStripButton>(form, "btnSend").PerformClick();
        Stopwatch watch = Stopwatch.StartNew();
        while (TestProgram.Get<string>(form, "lastKissFrameHex").Length == 0 && watch.ElapsedMilliseconds < 5000)
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }

        string shown = string.Empty;
        string afterBadHex = "not decoded";
        int reports = 0;
        OnDialog(new Form[] { form }, kiss =>
        {
            TextBox[] boxes = kiss.Controls.OfType<TextBox>().OrderBy(box => box.Top).ToArray();
            shown = boxes[0].Text;

            boxes[1].Text = "C0 00 ZZ C0";
            OnDialog(new Form[] { form, kiss }, report => { reports++; Press(report, "OK"); });
            Press(kiss, "Decode as RX");
            afterBadHex = TestProgram.Get<string>(form, "lastDecodedRxFrameText");

            // N0KSS>CQ, UI frame "pasted".
            boxes[1].Text = "C0 00 86 A2 40 40 40 40 60 9C 60 96 A6 A6 40 61 03 F0 70 61 73 74 65 64 C0";
            OnDialog(new Form[] { form, kiss }, decoded => { reports++; Press(decoded, "OK"); });
            Press(kiss, "Decode as RX");
            Press(kiss, "Close");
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

    private static void Press(Form dialog, string button)
    {
        dialog.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();
    }

    /// <summary>Acts on the next modal dialog that is not one of the given windows.</summary>
    private static void OnDialog(Form[] open, Action<Form> act)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal && !open.Contains(f));
            if (dialog == null)
                return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }
}
