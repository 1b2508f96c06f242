using System.Diagnostics;
using System.IO;
using System.Threading;

namespace PacketConsolePro.Tests;

public sealed class RepeaterViewTests : IDisposable
{
    private const string AprsFrame = "DL2XYZ>APRS,WIDE1-1,WIDE2-1:!4807.40N/01130.00E-test";

    private readonly Dictionary<string, byte[]?> savedFiles = new();

    public RepeaterViewTests()
    {
        // The view keeps its settings and log beside the program: start without them and put back
        // whatever was there when the test ends.
        foreach (string name in new[] { "weltatec-repeater.cfg", "weltatec-repeater.log", "weltatec-repeater.log.1" })
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);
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
    public void Wide1FrameIsRepeatedOnceAndBlockedCallIsDropped()
    {
        using RepeaterView view = new RepeaterView();
        Find<TextBox>(view, "blockListTextBox").Text = "DL9BAD";
        Enable(view);

        RepeaterView.RepeaterDecision first = view.ProcessReceivedTnc2Line(AprsFrame);
        Assert.True(first.ShouldRepeatRf);
        Assert.Equal("DL1ABC-3*,WIDE2-1", first.RepeatedPath);

        RepeaterView.RepeaterDecision second = view.ProcessReceivedTnc2Line(AprsFrame);
        Assert.Equal("DUP", second.Action);
        Assert.False(second.ShouldRepeatRf);

        RepeaterView.RepeaterDecision blocked = view.ProcessReceivedTnc2Line(AprsFrame.Replace("DL2XYZ", "DL9BAD"));
        Assert.Equal("DROP", blocked.Action);
        Assert.False(blocked.ShouldRepeatRf);
    }

    [Fact]
    public void FailedRfRepeatIsRetriedThenDropped()
    {
        using RepeaterView view = new RepeaterView();
        Find<NumericUpDown>(view, "idleNumericUpDown").Value = 0;
        Find<NumericUpDown>(view, "holdoffNumericUpDown").Value = 0;
        Enable(view);
        List<string> requestedPaths = new();
        view.RfRepeatRequested += (sender, e) =>
        {
            requestedPaths.Add(e.Path);
            e.MarkFailed("radio busy");
        };

        view.ProcessReceivedTnc2Line(AprsFrame);

        // The repeat timer runs on the message loop, as it does inside Form1.
        Label dropped = Find<Label>(view, "droppedValueLabel");
        Stopwatch watch = Stopwatch.StartNew();
        while (dropped.Text == "0" && watch.Elapsed < TimeSpan.FromSeconds(20))
        {
            Application.DoEvents();
            Thread.Sleep(20);
        }

        Assert.Equal(new[] { "DL1ABC-3*,WIDE2-1", "DL1ABC-3*,WIDE2-1", "DL1ABC-3*,WIDE2-1" }, requestedPaths);
        Assert.Equal("1", dropped.Text);
    }

    [Fact]
    public void AppliedSettingsAreReadBackByNewView()
    {
        using (RepeaterView view = new RepeaterView())
        {
            Find<TextBox>(view, "callsignTextBox").Text = "dl1abc";
            Find<NumericUpDown>(view, "ssidNumericUpDown").Value = 10;
            Find<ComboBox>(view, "modeComboBox").SelectedIndex = 2;
            Find<CheckBox>(view, "wideTwoTwoCheckBox").Checked = true;
            Find<TextBox>(view, "blockListTextBox").Text = "DL9BAD";
            Find<TextBox>(view, "aprsIsServerTextBox").Text = "localhost:14580";
            Find<TextBox>(view, "passcodeTextBox").Text = "12345";
            Find<Button>(view, "applyButton").PerformClick();
        }

        Assert.True(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "weltatec-repeater.cfg")));
        using RepeaterView reloaded = new RepeaterView();
        RepeaterView.RepeaterSettings settings = reloaded.GetCurrentSettings();
        Assert.Equal("DL1ABC", settings.Callsign);
        Assert.Equal(10, settings.Ssid);
        Assert.Equal("All valid frames", settings.Mode);
        Assert.True(settings.AllowWide22);
        Assert.Equal("DL9BAD", settings.BlockCallsigns);
        Assert.Equal("localhost:14580", settings.AprsIsServer);
        Assert.Equal("12345", settings.AprsIsPasscode);
        Assert.False(settings.Enabled);
    }

    private static void Enable(RepeaterView view)
    {
        Find<TextBox>(view, "callsignTextBox").Text = "DL1ABC";
        Find<RepeaterSlideSwitch>(view, "repeaterEnabledSwitch").Checked = true;
        Assert.True(view.IsRepeaterEnabled);
    }

    private static T Find<T>(RepeaterView view, string name) where T : Control
    {
        return (T)view.Controls.Find(name, true).Single();
    }
}
