/*
 * Sets station and TNC values in the Setup dialog and checks the lines written to the settings
 * file. It then starts the window again to see the same values shown and to save a blank callsign.
 * Setup drives the modal dialog from a WinForms timer, because the click on the Setup button
 * blocks while the dialog is open. Beside finds each field by the label to its left.
 */
namespace PacketConsolePro.Tests;

/// <summary>
/// Job 2, station and TNC setup through the Setup button's dialog.
/// </summary>
public class SetupDialogTests
{
    /// <summary>The control on the same row as, and nearest right of, the label with this text.</summary>
    private static T Beside<T>(Form dialog, string label) where T : Control
    {
        // Descendants reaches controls in nested containers; requiring the same parent keeps a
        // label from matching a control in another group at similar coordinates, and 8 pixels of
        // vertical difference still count as one row.
        List<Control> all = TestProgram.Descendants(dialog).ToList();
        Control caption = all.Single(c => c is Label && c.Text == label);
        return all.OfType<T>().Where(c => c.Parent == caption.Parent && c.Left > caption.Left && Math.Abs(c.Top - caption.Top) <= 8).OrderBy(c => c.Left).First();
    }

    /// <summary>
    /// Clicks Setup, waits for the GPS/APRS part that the button adds to the dialog, lets act fill
    /// the dialog and presses OK; any other dialog that follows is closed as a failure.
    /// </summary>
    private static void Setup(Form1 form, Action<Form> act)
    {
        Exception? failure = null;
        bool done = false;
        // MaxValue means the setup dialog has not been seen yet; the first tick that finds it
        // records the time.
        DateTime shown = DateTime.MaxValue;
        // The timer raises Tick on the UI thread every 100 ms, and it keeps doing so while the
        // modal dialog runs its own message loop.
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            foreach (Form open in Application.OpenForms.Cast<Form>().Where(f => f.Modal).ToList())
            {
                // Any other modal form, such as a message box, is closed; ??= keeps only the first
                // such failure.
                if (open.Text != "WeltaTec setup")
                {
                    failure ??= new InvalidOperationException("Unexpected dialog: " + open.Text);
                    open.Close();
                }
                else if (!done)
                {
                    shown = shown == DateTime.MaxValue ? DateTime.UtcNow : shown;
                    // Waits up to 5 s after the dialog first appears for the GPS setup controls to
                    // be added; after that the dialog is filled anyway.
                    if (!TestProgram.Descendants(open).Any(c => c.Name.StartsWith("WeltaTecGpsSetup")) && DateTime.UtcNow < shown.AddSeconds(5))
                        return;
                    // Set before act runs, so later ticks while OK is being handled do not fill
                    // the dialog a second time.
                    done = true;
                    try
                    {
                        act(open);
                        TestProgram.Press(open, "OK");
                    }
                    catch (Exception ex) { failure = ex; open.Close(); }
                }
            }
        };
        timer.Start();
        TestProgram.Get<ToolStripButton>(form, "btnSetup").PerformClick();
        // Failures caught on the timer are rethrown here, after the dialog has closed, so the test
        // fails with the original exception.
        if (failure != null)
            throw failure;
    }

    [Fact]
    public void SetupOkSavesWithBackupNewStartShowsValuesAndBlankCallsignBecomesNocall()
    {
        string settings = TestProgram.BesideProgram("weltatec.cfg");
        using KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: false, "weltatec.cfg", "weltatec.cfg.bak");
        using (Form1 form = TestProgram.StartMainWindow())
        {
            Setup(form, dialog =>
            {
                // Typed in lower case; the file and the next start are expected to show it
                // upper-cased.
                Beside<TextBox>(dialog, "Local callsign:").Text = "dl1abc-1";
                Beside<ComboBox>(dialog, "TNC mode:").SelectedItem = "KISS TNC";
                Beside<ComboBox>(dialog, "Serial baud rate:").SelectedItem = "9600";
                Beside<NumericUpDown>(dialog, "TX delay ms (500):").Value = 300;
                Beside<TrackBar>(dialog, "TX level:").Value = 70;
                Beside<NumericUpDown>(dialog, "Connect attempts (3):").Value = 4;
                Beside<NumericUpDown>(dialog, "I retry sec (5):").Value = 7;
            });
        }

        string[] lines = File.ReadAllLines(settings);
        // Each expected key=value line must match a whole line exactly; the file's other lines are
        // ignored.
        foreach (string line in new[] { "LocalCallsign=DL1ABC-1", "TncMode=KISS TNC", "BaudRate=9600", "TxDelayMs=300", "SoundcardTxLevelPercent=70", "ConnectRetryMaxAttempts=4", "InformationRetryIntervalSeconds=7" })
            Assert.Contains(line, lines);

        // A new start shows the same values; a blank callsign is stored as NOCALL and the
        // previous file is kept as .bak.
        using Form1 restarted = TestProgram.StartMainWindow();
        Setup(restarted, dialog =>
        {
            Assert.Equal("DL1ABC-1", Beside<TextBox>(dialog, "Local callsign:").Text);
            Assert.Equal("KISS TNC", Beside<ComboBox>(dialog, "TNC mode:").Text);
            Assert.Equal("9600", Beside<ComboBox>(dialog, "Serial baud rate:").Text);
            Assert.Equal(300, Beside<NumericUpDown>(dialog, "TX delay ms (500):").Value);
            Assert.Equal(70, Beside<TrackBar>(dialog, "TX level:").Value);
            Assert.Equal(4, Beside<NumericUpDown>(dialog, "Connect attempts (3):").Value);
            Assert.Equal(7, Beside<NumericUpDown>(dialog, "I retry sec (5):").Value);
            // Three spaces count as blank, so this OK stores NOCALL.
            Beside<TextBox>(dialog, "Local callsign:").Text = "   ";
        });
        // The running window takes NOCALL at once, not only the saved file.
        Assert.Equal("NOCALL", TestProgram.Get<string>(restarted, "localCallsign"));
        Assert.Contains("LocalCallsign=NOCALL", File.ReadAllLines(settings));
        // The backup keeps the first save's content, copied aside when the second OK rewrote the
        // file.
        Assert.Contains("LocalCallsign=DL1ABC-1", File.ReadAllLines(settings + ".bak"));
    }
}
