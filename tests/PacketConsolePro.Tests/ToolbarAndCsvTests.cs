/*
 * Tests the main window's toolbar buttons and saving the nodes grid as CSV, with the window
 * started as the program starts it. The toolbar test holds the transmit timer, so the frame that
 * Send makes stays in the outgoing queue where the test reads it. The CSV test adds a node,
 * answers the Save Nodes dialog through a timer that waits for it, then reads the file back.
 */
using System.IO;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 17: the Monitor, Send, Heard and Help buttons, and a grid saved as CSV (Save Nodes). Adding
/// a node saves weltatec.cfg; the test starts without it and puts back whatever was there.
/// </summary>
public sealed class ToolbarAndCsvTests : IDisposable
{
    private readonly KeptFiles keptFiles = KeptFiles.SettingsAndHeardDatabase();
    private readonly string csvFile = Path.Combine(Path.GetTempPath(), "pcp-nodes-" + Guid.NewGuid().ToString("N") + ".csv");

    public void Dispose()
    {
        File.Delete(csvFile);
        keptFiles.Dispose();
    }

    [Fact]
    public void HeardMonitorHelpAndSendButtonsDoWhatTheirHandlersSay()
    {
        using Form1 form = TestProgram.StartMainWindow();
        // Without this, the transmit timer could take the Send frame out of the queue before the
        // test reads it.
        TestProgram.HoldTransmitTimer(form);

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
        object frame = TestProgram.QueuedFrames(form).Single();
        // Plain text goes out as a UI frame to CQ, and the input box is cleared once it is sent.
        Assert.Equal(("CQ", "UI", "hello all"), (TestProgram.Get<string>(frame, "To"), TestProgram.Get<string>(frame, "Type"), TestProgram.Get<string>(frame, "Info")));
        Assert.Equal(string.Empty, input.Text);
    }

    [Fact]
    public void SaveNodesWritesTheGridRowsAsCsv()
    {
        using Form1 form = TestProgram.StartMainWindow();
        DataGridView nodes = TestProgram.Get<DataGridView>(form, "nodesGrid");
        // The description holds a semicolon and quotes, so the CSV has to quote the field and
        // double each quote inside it.
        TestProgram.Call(form, "AddOrUpdateNodeStation", "N0CSV", "Hill; \"top\"");

        // This is set up before the menu click, because the dialog is modal and the click returns
        // only once the dialog closes.
        TestProgram.WhenDialogOpens(form, dialog =>
        {
            Assert.Equal("Save Nodes", dialog.Text);
            // The file name box is found by the default name it shows.
            TestProgram.Descendants(dialog).OfType<ComboBox>().Single(box => box.Text.StartsWith("WeltaTec_Nodes_")).Text = csvFile;
            TestProgram.Descendants(dialog).OfType<Button>().Single(b => b.Text == "Save").PerformClick();
        });
        nodes.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == "Save Nodes...").PerformClick();

        // The file begins with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, File.ReadAllBytes(csvFile).Take(3));
        Assert.Equal(new[] { ";;;", "●;N0CSV;\"Hill; \"\"top\"\"\";" }, File.ReadAllLines(csvFile, Encoding.UTF8));
    }

    /// <summary>Clicks a toolbar button as the mouse does: the toolbar reports the click, then the button.</summary>
    private static void Press(Form1 form, string name)
    {
        ToolStripButton button = TestProgram.Get<ToolStripButton>(form, name);
        // OnItemClicked is protected, so it is called by reflection on the toolbar that owns the
        // button.
        typeof(ToolStrip).GetMethod("OnItemClicked", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(button.Owner, new object[] { new ToolStripItemClickedEventArgs(button) });
        button.PerformClick();
    }
}
