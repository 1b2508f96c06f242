/*
 * Drives the Nodes grid's context menu across two starts of the main window. The first start adds,
 * edits, removes and connects to nodes. The second start checks what was read back and then clears
 * the list. Each dialog is answered by a handler registered with WhenDialogOpens before the click
 * that opens it. Between the two starts, NodeLines reads the saved list straight from the settings
 * file.
 */
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 14: the Nodes grid menu. The node list is kept as Node= lines in weltatec.cfg beside the
/// program; the test starts without that file and puts back whatever was there.
/// </summary>
public sealed class NodesTests : IDisposable
{
    private readonly KeptFiles keptFiles = KeptFiles.SettingsAndHeardDatabase("WeltaTec_TX_KISS.log");
    private readonly string settingsFile = TestProgram.BesideProgram("weltatec.cfg");

    public void Dispose() => keptFiles.Dispose();

    [Fact]
    public void AddEditRemoveAndClearChangeTheNodeLinesThatANewStartReadsAndConnectSendsSabm()
    {
        using (Form1 form = TestProgram.StartMainWindow())
        {
            DataGridView nodes = TestProgram.Get<DataGridView>(form, "nodesGrid");
            // The handler is set up before the click so it is waiting when the modal dialog opens;
            // the lower-case call typed here is looked up below in upper case, so the grid stores
            // it that way.
            TestProgram.WhenDialogOpens(form, dialog => Fill(dialog, "OK", "n0nod-5", "Hilltop"));
            MenuItem(nodes, "Add station...").PerformClick();
            TestProgram.WhenDialogOpens(form, dialog => Fill(dialog, "OK", "N0TWO", "Valley"));
            MenuItem(nodes, "Add station...").PerformClick();

            Select(nodes, "N0NOD-5");
            TestProgram.WhenDialogOpens(form, dialog => Fill(dialog, "OK", "N0NOD-5", "Hilltop node"));
            MenuItem(nodes, "Edit").PerformClick();
            Select(nodes, "N0TWO");
            MenuItem(nodes, "Remove").PerformClick();

            // Connect opens the connect dialog for the node; confirming it sends SABM.
            TestProgram.HoldTransmitTimer(form);
            Select(nodes, "N0NOD-5");
            TestProgram.WhenDialogOpens(form, dialog => Fill(dialog, "Connect"));
            MenuItem(nodes, "Connect").PerformClick();
            Assert.Contains(TestProgram.QueuedFrames(form), frame =>
                TestProgram.Get<string>(frame, "Type") == "SABM" && TestProgram.Get<string>(frame, "To") == "N0NOD-5");
            // Disconnect on the node's new tab cancels the connect attempt.
            TabControl tabs = TestProgram.Get<TabControl>(form, "terminalTabs");
            // Gives the window 200 ms of message processing before the node's new tab is looked up
            // by its title.
            TestProgram.Pump(200);
            tabs.SelectedTab = tabs.TabPages.Cast<TabPage>().Single(page => page.Text == "N0NOD-5");
            TestProgram.Get<ToolStripButton>(form, "btnDisconnect").PerformClick();
            // The retry table is read through the non-generic IDictionary, so the test needs no
            // knowledge of its value type; a missing key for the node means no connect retry is
            // pending.
            Assert.False(((System.Collections.IDictionary)TestProgram.Get<object>(form, "connectionRetryStates")).Contains("N0NOD-5"));
        }

        // Each decoded Node= value is call, tab, info, tab and an empty third field; the removed
        // node is absent and the edit replaced the info text.
        Assert.Equal(new[] { "N0NOD-5\tHilltop node\t" }, NodeLines());

        // This second start can learn the node list only from the settings file written by the
        // first.
        using (Form1 form = TestProgram.StartMainWindow())
        {
            DataGridView nodes = TestProgram.Get<DataGridView>(form, "nodesGrid");
            DataGridViewRow row = Assert.Single(nodes.Rows.Cast<DataGridViewRow>());
            Assert.Equal(("N0NOD-5", "Hilltop node"), ((string)row.Cells["Call"].Value, (string)row.Cells["Info"].Value));

            // Clear Nodes asks for confirmation first; after Yes the grid empties, and once this
            // window closes the file holds no Node= lines.
            TestProgram.WhenDialogOpens(form, dialog => Fill(dialog, "Yes"));
            MenuItem(nodes, "Clear Nodes").PerformClick();
            Assert.Empty(nodes.Rows.Cast<DataGridViewRow>());
        }

        Assert.Empty(NodeLines());
    }

    /// <summary>
    /// Substring(5) drops the five characters of "Node=", and the rest is Base64 of UTF-8 text.
    /// </summary>
    private string[] NodeLines()
    {
        return File.ReadAllLines(settingsFile)
            .Where(line => line.StartsWith("Node=", StringComparison.Ordinal))
            .Select(line => Encoding.UTF8.GetString(Convert.FromBase64String(line.Substring(5))))
            .ToArray();
    }

    /// <summary>
    /// Single fails if no menu item or more than one item has exactly this text.
    /// </summary>
    private static ToolStripItem MenuItem(DataGridView grid, string text)
    {
        return grid.ContextMenuStrip!.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
    }

    private static void Select(DataGridView grid, string callsign)
    {
        // Clearing first makes the chosen row the only selected one, so the menu action applies to
        // it alone.
        grid.ClearSelection();
        grid.Rows.Cast<DataGridViewRow>().Single(row => (string)row.Cells["Call"].Value == callsign).Selected = true;
    }

    /// <summary>Types the texts into the dialog's text boxes, top to bottom, and presses the button.</summary>
    private static void Fill(Form dialog, string button, params string[] texts)
    {
        // Boxes past texts.Length keep their text; with no texts, as for Connect and Yes, only the
        // button is pressed.
        TextBox[] boxes = dialog.Controls.OfType<TextBox>().OrderBy(box => box.Top).ToArray();
        for (int i = 0; i < texts.Length; i++)
            boxes[i].Text = texts[i];
        TestProgram.Press(dialog, button);
    }
}
