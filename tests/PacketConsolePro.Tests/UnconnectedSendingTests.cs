namespace PacketConsolePro.Tests;

/// <summary>
/// Job 6, unconnected sending on the Terminal tab. What the program transmits is read from its
/// outgoing queue, which every frame passes, while the transmit timer is kept from draining it.
/// </summary>
public class UnconnectedSendingTests
{
    /// <summary>Takes the frames queued so far as "TYPE TO info".</summary>
    private static List<string> Sent(Form1 form)
    {
        var queue = (System.Collections.IEnumerable)TestProgram.Get<object>(form, "outgoingTransmitQueue");
        var frames = queue.Cast<object>().Select(f => TestProgram.Get<string>(f, "Type") + " " + TestProgram.Get<string>(f, "To") + " " + TestProgram.Get<string>(f, "Info")).ToList();
        TestProgram.Call(form, "ClearOutgoingTransmitQueue");
        return frames;
    }

    private static List<string> Type(Form1 form, string line)
    {
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = line;
        TestProgram.Call(form, "SendInputLine");
        return Sent(form);
    }

    /// <summary>Clicks a button that shows a modal dialog and acts on the dialog.</summary>
    private static void WhileDialogOpen(Button button, string title, Action<Form> act)
    {
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
            if (dialog == null)
                return;
            timer.Stop();
            try { act(dialog); }
            catch (Exception ex) { failure = ex; dialog.Close(); }
        };
        timer.Start();
        button.PerformClick();
        if (failure != null)
            throw failure;
    }

    [Fact]
    public void TextAndSlashCommandsGoOutAsUiFramesAndMacrosSend()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Set(form, "transmitTimer", new System.Windows.Forms.Timer());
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
        WhileDialogOpen(TestProgram.Get<Button>(form, "macrosButton"), "Terminal macros", dialog =>
        {
            ListBox list = dialog.Controls.OfType<ListBox>().Single();
            list.SelectedIndex = list.FindStringExact("73");
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Send").PerformClick();
        });
        Assert.Equal(new[] { "UI CQ 73 DE DL1ABC" }, Sent(form));
    }
}
