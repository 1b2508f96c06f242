/*
 * Starts the main window once and checks that its main parts are visible: the toolbar's Setup
 * item, a first tab titled Terminal, the four data grids, the TNC type label and the status strip.
 */
namespace PacketConsolePro.Tests;

public class MainWindowTests
{
    [Fact]
    public void StartsWithToolbarTerminalGridsAndStatusStrip()
    {
        using Form1 form = TestProgram.StartMainWindow();

        Assert.True(form.Visible);
        Assert.Contains(TestProgram.Get<ToolStrip>(form, "mainToolStrip").Items.Cast<ToolStripItem>(), item => item.Text == "Setup");
        Assert.Equal("Terminal", TestProgram.Get<TabControl>(form, "terminalTabs").TabPages[0].Text);
        // Each grid's name is passed as the assertion message, so a failure says which grid was
        // hidden.
        foreach (string grid in new[] { "heardGrid", "packetMonitorGrid", "messageLogGrid", "nodesGrid" })
            Assert.True(TestProgram.Get<DataGridView>(form, grid).Visible, grid);
        Assert.True(TestProgram.Get<Label>(form, "tncTypeValueLabel").Visible);
        Assert.True(TestProgram.Get<StatusStrip>(form, "statusStrip1").Visible);
    }
}
