namespace PacketConsolePro.Tests;

/// <summary>
/// Job 6, unconnected sending on the Terminal tab. What the program transmits is read from its
/// outgoing queue, which every frame passes, while the transmit timer is kept from draining it.
/// </summary>
public class UnconnectedSendingTests
{
    /// <summary>Takes the frames queued so far as "TYPE TO info".</summary>
    private static List<string> Sent(Form1 form) =>
        TestProgram.TakeQueuedFrames(form, f => TestProgram.Get<string>(f, "Type") + " " + TestProgram.Get<string>(f, "To") + " " + TestProgram.Get<string>(f, "Info"));

    private static List<string> Type(Form1 form, string line)
    {
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = line;
        TestProgram.Call(form, "SendInputLine");
        return Sent(form);
    }

    [Fact]
    public void TextAndSlashCommandsGoOutAsUiFramesAndMacrosSend()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.HoldTransmitTimer(form);
        TestProgram.Set(form, "localCallsign", "DL1ABC");

        Assert.Equal(new[] { "UI CQ hello all" }, Type(form, "hello all"));
        Assert.Equal(new[] { "UI DB0TST hi there" }, Type(form, "/UI db0tst hi there"));
        Assert.Equal(new[] { "UI DB0TST msg text" }, Type(form, "/MSG DB0TST msg text"));
        Assert.Equal(new[] { "UI CQ CQ CQ CQ DE DL1ABC" }, Type(form, "/CQ"));
        Assert.Equal(new[] { "UI ID WeltaTec ID" }, Type(form, "/ID"));
        Assert.Equal(new[] { "UI INFO station info" }, Type(form, "/INFO station info"));
        Assert.Equal(new[] { "UI BEACON WeltaTec beacon" }, Type(form, "/BEACON SEND"));

        Assert.Empty(Type(form, "/FOO"));
        Assert.Empty(Type(form, "/UI DB0TST"));
        var lines = (System.Collections.IList)TestProgram.Call(form, "GetTerminalLines", "Terminal")!;
        Assert.Contains(lines.Cast<object>(), line => TestProgram.Get<string>(line, "Text").EndsWith("*** Unknown local command. Type /HELP."));
        Assert.EndsWith("*** Usage: /UI CALL TEXT", TestProgram.Get<string>(lines[lines.Count - 1]!, "Text"));

        // Macros: pick "73" and press Send in the macro dialog.
        TestProgram.WhileDialogOpen(TestProgram.Get<Button>(form, "macrosButton").PerformClick, "Terminal macros", dialog =>
        {
            ListBox list = dialog.Controls.OfType<ListBox>().Single();
            list.SelectedIndex = list.FindStringExact("73");
            TestProgram.Press(dialog, "Send");
        });
        Assert.Equal(new[] { "UI CQ 73 DE DL1ABC" }, Sent(form));
    }
}
