namespace PacketConsolePro.Tests;

/// <summary>
/// The APRS view (job 10) and the sysop side of the local BBS (job 12), opened from their toolbar
/// buttons and driven through their own buttons and dialogs.
/// </summary>
public class AprsAndBbsViewTests
{
    [Fact]
    public void AprsButtonOpensViewAndMessageTabQueuesAprsMessageToStation()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Set(form, "localCallsign", "N0TEST");

        ClickToolbar(form, "APRS");
        Assert.Same(TestProgram.Get<Control>(form, "aprsViewControl"), TestProgram.Get<Panel>(form, "mainContentHost").Controls[0]);

        WhenDialogOpens("Direct RF APRS message", dialog =>
        {
            Find<TextBox>(dialog).First().Text = "n0dst-7";
            Find<Button>(dialog).First(b => b.Text == "Open").PerformClick();
        });
        TestProgram.Get<Button>(form, "aprsDirectMessageButton").PerformClick();

        TabPage tab = TestProgram.Get<TabControl>(form, "aprsMessageTabs").SelectedTab;
        Assert.Equal("N0DST-7", tab.Text);
        Find<TextBox>(tab).Single(t => t.Name == "aprsOutgoingMessageTextBox").Text = "hello from test";
        Find<Button>(tab).Single(b => b.Name == "aprsSendMessageToRfButton").PerformClick();

        object frame = Assert.Single(TestProgram.Get<System.Collections.IEnumerable>(form, "outgoingTransmitQueue").Cast<object>());
        Assert.Equal("N0TEST>APREAL,WIDE1-1,WIDE2-1 UI :N0DST-7  :hello from test",
            $"{Property(frame, "From")}>{Property(frame, "To")},{Property(frame, "ViaPath")} {Property(frame, "Type")} {Property(frame, "Info")}");
    }

    [Fact]
    public void BbsButtonOpensViewListsNewMessageAndDeleteRemovesItFromDatabase()
    {
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WeltaTec");
        bool existed = Directory.Exists(folder);
        Directory.CreateDirectory(folder);
        string[] directoriesBefore = Directory.GetDirectories(folder, "*", SearchOption.AllDirectories);
        Dictionary<string, byte[]> filesBefore = Directory.GetFiles(folder, "*", SearchOption.AllDirectories).ToDictionary(f => f, File.ReadAllBytes);
        string subject = "Test " + Guid.NewGuid().ToString("N");
        try
        {
            using Form1 form = TestProgram.StartMainWindow();
            ClickToolbar(form, "BBS");
            Assert.Same(TestProgram.Get<Control>(form, "bbsViewControl"), TestProgram.Get<Panel>(form, "mainContentHost").Controls[0]);

            WhenDialogOpens("New BBS message", dialog =>
            {
                List<TextBox> boxes = Find<TextBox>(dialog).ToList(); // To, @BBS, Subject, Message
                boxes[0].Text = "N0DST";
                boxes[2].Text = subject;
                boxes[3].Text = "Hello BBS";
                Find<Button>(dialog).First(b => b.Text == "Store").PerformClick();
            });
            TestProgram.Get<Button>(form, "bbsNewMessageButton").PerformClick();

            string database = (string)TestProgram.Call(form, "ResolveBbsDatabasePath")!;
            Assert.Contains(subject, File.ReadAllText(database));
            SelectMessage(form, subject);
            TestProgram.Get<Button>(form, "bbsDeleteButton").PerformClick(); // moves it to Trash

            ListBox folders = TestProgram.Get<ListBox>(form, "bbsFolderList");
            folders.SelectedIndex = folders.Items.Cast<object>().ToList().FindIndex(item => item.ToString()!.StartsWith("Trash"));
            SelectMessage(form, subject);
            WhenDialogOpens("BBS", box => Find<Button>(box).First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
            TestProgram.Get<Button>(form, "bbsDeleteButton").PerformClick();

            Assert.DoesNotContain(subject, File.ReadAllText(database));
            Assert.DoesNotContain(TestProgram.Get<DataGridView>(form, "bbsMessageGrid").Rows.Cast<DataGridViewRow>(), row => (string)row.Cells["BbsSubject"].Value == subject);
        }
        finally
        {
            foreach (string file in Directory.GetFiles(folder, "*", SearchOption.AllDirectories).Where(f => !filesBefore.ContainsKey(f)))
                File.Delete(file);
            foreach (KeyValuePair<string, byte[]> file in filesBefore)
                File.WriteAllBytes(file.Key, file.Value);
            foreach (string directory in Directory.GetDirectories(folder, "*", SearchOption.AllDirectories).Except(directoriesBefore).OrderByDescending(d => d.Length))
                Directory.Delete(directory);
            if (!existed)
                Directory.Delete(folder, true);
        }
    }

    private static void ClickToolbar(Form1 form, string text)
    {
        TestProgram.Get<ToolStrip>(form, "mainToolStrip").Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
        TestProgram.Pump(300);
    }

    private static void SelectMessage(Form1 form, string subject)
    {
        DataGridView grid = TestProgram.Get<DataGridView>(form, "bbsMessageGrid");
        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["BbsSubject"].Value == subject);
        grid.CurrentCell = row.Cells["BbsSubject"];
    }

    /// <summary>Acts on the modal dialog with this title once the next button click opens it.</summary>
    private static void WhenDialogOpens(string title, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title && f.Visible);
            if (dialog == null)
                return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    private static IEnumerable<T> Find<T>(Control parent) where T : Control
    {
        foreach (Control child in parent.Controls)
        {
            if (child is T match)
                yield return match;
            foreach (T inner in Find<T>(child))
                yield return inner;
        }
    }

    private static object? Property(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);
}
