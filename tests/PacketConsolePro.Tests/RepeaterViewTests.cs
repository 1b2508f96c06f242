/*
 * Tests the repeater view on its own; the main window is used only to check the AX.25 frame built
 * from a repeated path. The tests cover path rewriting with duplicate and block-list handling,
 * retries of a failed RF repeat paced by the view's timer, and settings that a new view reads
 * back. Enable sets the callsign and turns the slide switch on. The repeat tests call it before
 * they feed TNC2 lines.
 */
namespace PacketConsolePro.Tests;

public sealed class RepeaterViewTests : IDisposable
{
    /// <summary>
    /// The expected repeated path swaps the first hop WIDE1-1 for the view's callsign with SSID 3
    /// and the used mark, and keeps WIDE2-1.
    /// </summary>
    private const string AprsFrame = "DL2XYZ>APRS,WIDE1-1,WIDE2-1:!4807.40N/01130.00E-test";

    // The view keeps its settings and log beside the program: start without them and put back
    // whatever was there when the test ends.
    private readonly KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: true, "weltatec-repeater.cfg", "weltatec-repeater.log", "weltatec-repeater.log.1");

    public void Dispose() => keptFiles.Dispose();

    [Fact]
    public void Wide1FrameIsRepeatedOnceAndBlockedCallIsDropped()
    {
        using RepeaterView view = new RepeaterView();
        Find<TextBox>(view, "blockListTextBox").Text = "DL9BAD";
        Enable(view);

        RepeaterView.RepeaterDecision first = view.ProcessReceivedTnc2Line(AprsFrame);
        Assert.True(first.ShouldRepeatRf);
        Assert.Equal("DL1ABC-3*,WIDE2-1", first.RepeatedPath);
        // The frame the program sends for it: the repeater's address (after destination and
        // source) carries SSID 3 and the has-been-repeated bit 0x80; the unmarked WIDE2-1 lacks 0x80.
        using (Form1 form = TestProgram.StartMainWindow())
        {
            // Bytes 0 to 13 hold the destination and source addresses, so the first via address is
            // bytes 14 to 20 and the second is 21 to 27.
            byte[] frame = (byte[])TestProgram.Call(form, "BuildAx25UiFrame", "APRS", "DL2XYZ", first.RepeatedPath, "test")!;
            // Worked: 0x60 | 3 << 1 | 0x80 is 0xE6 because the shift binds first; for WIDE2-1,
            // 0x60 | 1 << 1 | 0x01 is 0x63, where 0x01 marks the last address.
            Assert.Equal(TestProgram.Ax25Address("DL1ABC", 0x60 | 3 << 1 | 0x80), frame.Skip(14).Take(7));
            Assert.Equal(TestProgram.Ax25Address("WIDE2", 0x60 | 1 << 1 | 0x01), frame.Skip(21).Take(7));
        }

        // The identical line a second time is recognised as a duplicate of the one just handled.
        RepeaterView.RepeaterDecision second = view.ProcessReceivedTnc2Line(AprsFrame);
        Assert.Equal("DUP", second.Action);
        Assert.False(second.ShouldRepeatRf);

        // Only the source changes, to the call in the block list, and the result is DROP rather
        // than DUP.
        RepeaterView.RepeaterDecision blocked = view.ProcessReceivedTnc2Line(AprsFrame.Replace("DL2XYZ", "DL9BAD"));
        Assert.Equal("DROP", blocked.Action);
        Assert.False(blocked.ShouldRepeatRf);
    }

    [Fact]
    public void FailedRfRepeatIsRetriedThenDropped()
    {
        using RepeaterView view = new RepeaterView();
        // Idle and hold-off are zeroed before enabling, so the first attempt and its retries can
        // run within the 20 s pump below.
        Find<NumericUpDown>(view, "idleNumericUpDown").Value = 0;
        Find<NumericUpDown>(view, "holdoffNumericUpDown").Value = 0;
        Enable(view);
        List<string> requestedPaths = new();
        // Every request is failed through MarkFailed, so the view keeps retrying until it gives
        // the frame up.
        view.RfRepeatRequested += (sender, e) =>
        {
            requestedPaths.Add(e.Path);
            e.MarkFailed("radio busy");
        };

        view.ProcessReceivedTnc2Line(AprsFrame);

        // The repeat timer runs on the message loop, as it does inside Form1.
        Label dropped = Find<Label>(view, "droppedValueLabel");
        TestProgram.PumpUntil(() => dropped.Text != "0", 20000);

        // Three requests with the same path, the first attempt and two retries, then a single drop
        // is counted.
        Assert.Equal(new[] { "DL1ABC-3*,WIDE2-1", "DL1ABC-3*,WIDE2-1", "DL1ABC-3*,WIDE2-1" }, requestedPaths);
        Assert.Equal("1", dropped.Text);
    }

    [Fact]
    public void AppliedSettingsAreReadBackByNewView()
    {
        // The first view is disposed before the second is built, so the second learns the values
        // only through the file written by Apply.
        using (RepeaterView view = new RepeaterView())
        {
            Find<TextBox>(view, "callsignTextBox").Text = "dl1abc";
            Find<NumericUpDown>(view, "ssidNumericUpDown").Value = 10;
            // Index 2 of the mode list is expected back as "All valid frames".
            Find<ComboBox>(view, "modeComboBox").SelectedIndex = 2;
            Find<CheckBox>(view, "wideTwoTwoCheckBox").Checked = true;
            Find<TextBox>(view, "blockListTextBox").Text = "DL9BAD";
            Find<TextBox>(view, "aprsIsServerTextBox").Text = "localhost:14580";
            Find<TextBox>(view, "passcodeTextBox").Text = "12345";
            Find<Button>(view, "applyButton").PerformClick();
        }

        Assert.True(File.Exists(TestProgram.BesideProgram("weltatec-repeater.cfg")));
        using RepeaterView reloaded = new RepeaterView();
        RepeaterView.RepeaterSettings settings = reloaded.GetCurrentSettings();
        Assert.Equal("DL1ABC", settings.Callsign);
        Assert.Equal(10, settings.Ssid);
        Assert.Equal("All valid frames", settings.Mode);
        Assert.True(settings.AllowWide22);
        Assert.Equal("DL9BAD", settings.BlockCallsigns);
        Assert.Equal("localhost:14580", settings.AprsIsServer);
        Assert.Equal("12345", settings.AprsIsPasscode);
        // Apply here never turned the switch on, and the reloaded settings report the repeater
        // off.
        Assert.False(settings.Enabled);
    }

    /// <summary>
    /// The repeat tests expect this callsign in their repeated paths; the switch is flipped only
    /// after the callsign is set.
    /// </summary>
    private static void Enable(RepeaterView view)
    {
        Find<TextBox>(view, "callsignTextBox").Text = "DL1ABC";
        Find<RepeaterSlideSwitch>(view, "repeaterEnabledSwitch").Checked = true;
        Assert.True(view.IsRepeaterEnabled);
    }

    /// <summary>
    /// Searches all nested controls by name; Single fails on none or several matches, and the cast
    /// fails on a wrong control type.
    /// </summary>
    private static T Find<T>(RepeaterView view, string name) where T : Control
    {
        return (T)view.Controls.Find(name, true).Single();
    }
}
