using System.IO;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 17: the Monitor, Send, Heard and Help buttons, and a grid saved as CSV (Save Nodes). Adding
/// a node saves weltatec.cfg; the test starts without it and puts back whatever was there.
/// </summary>
public sealed class ToolbarAndCsvTests : IDisposable
{
    private readonly Dictionary<string, byte[]?> savedFiles = new();
    private readonly string csvFile = Path.Combine(Path.GetTempPath(), "pcp-nodes-" + Guid.NewGuid().ToString("N") + ".csv");

    public ToolbarAndCsvTests()
    {
        // Under the test host the GPS settings go to weltatec.cfg in Application.StartupPath.
        foreach (string path in new[] { "weltatec.cfg", "weltatec.cfg.bak", "heard.db" }
            .Select(name => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name))
            .Append(Path.Combine(Application.StartupPath, "weltatec.cfg")).Distinct())
        {
            savedFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Delete(path);
        }
    }

    public void Dispose()
    {
        File.Delete(csvFile);
        foreach (KeyValuePair<string, byte[]?> file in savedFiles)
        {
            if (file.Value == null)
                File.Delete(file.Key);
            else
                File.WriteAllBytes(file.Key, file.Value);
        }
    }

    [Fact]
    public void HeardMonitorHelpAndSendButtonsDoWhatTheirHandlersSay()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Set(form, "transmitTimer", new System.Windows.Forms.Timer());

        Press(form, "btnHeard");
        Assert.True(TestProgram.Get<HeardMainView>(form, "heardMainView").Visible);
        Press(form, "btnMonitor");
        Assert.False(TestProgram.Get<HeardMainView>(form, "heardMainView").Visible);
        Assert.True(TestProgram.Get<TabControl>(form, "terminalTabs").Visible);

        Press(form, "btnHelp");
        IEnumerable<string> lines = ((System.Collections.IEnumerable)TestProgram.Call(form, "GetTerminalLines", "Terminal")!)
            .Cast<object>().Select(line => TestProgram.Get<string>(line, "Text"));
        Assert.Contains(lines, line => line.Contains("*** Local commands: /C CALL"));

        TextBox input = TestProgram.Get<TextBox>(form, "inputTextBox");
        input.Text = "hello all";
        Press(form, "btnSend");
        object frame = ((System.Collections.IEnumerable)TestProgram.Get<object>(form, "outgoingTransmitQueue")).Cast<object>().Single();
        Assert.Equal(("CQ", "UI", "hello all"), (TestProgram.Get<string>(frame, "To"), TestProgram.Get<string>(frame, "Type"), TestProgram.Get<string>(frame, "Info")));
        Assert.Equal(string.Empty, input.Text);
    }

    [Fact]
    public void SaveNodesWritesTheGridRowsAsCsv()
    {
        using Form1 form = TestProgram.StartMainWindow();
        DataGridView nodes = TestProgram.Get<DataGridView>(form, "nodesGrid");
        TestProgram.Call(form, "AddOrUpdateNodeStation", "N0CSV", "Hill; \"top\"");

        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Modal);
            if (dialog == null)
                return;
            timer.Dispose();
            Assert.Equal("Save Nodes", dialog.Text);
            Controls(dialog).OfType<ComboBox>().Single(box => box.Text.StartsWith("WeltaTec_Nodes_")).Text = csvFile;
            Controls(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        };
        timer.Start();
        nodes.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "Save Nodes...").PerformClick();

        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csvFile).Take(3));
        Assert.Equal(new[] { ";;;", "●;N0CSV;\"Hill; \"\"top\"\"\";" }, File.ReadAllLines(csvFile, Encoding.UTF8));
    }

    /// <summary>Clicks a toolbar button as the mouse does: the toolbar reports the click, then the button.</summary>
    private static void Press(Form1 form, string name)
    {
        ToolStripButton button = TestProgram.Get<ToolStripButton>(form, name);
        typeof(ToolStrip).GetMethod("OnItemClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(button.Owner, new object[] { new ToolStripItemClickedEventArgs(button) });
        button.PerformClick();
    }

    private static IEnumerable<Control> Controls(Control parent)
    {
        foreach (Control child in parent.Controls)
        {
            yield return child;
            foreach (Control grandChild in Controls(child))
                yield return grandChild;
        }
    }
}
