using System.IO;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 13: the heard database behind the Heard button. heard.db lies beside the program; the test
/// starts without it and puts back whatever was there.
/// </summary>
public sealed class HeardDatabaseTests : IDisposable
{
    private readonly Dictionary<string, byte[]?> savedFiles = new();
    private readonly string heardDb = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "heard.db");

    public HeardDatabaseTests()
    {
        // Under the test host the GPS settings go to weltatec.cfg in Application.StartupPath.
        foreach (string path in new[] { "heard.db", "weltatec.cfg", "weltatec.cfg.bak" }
            .Select(name => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name))
            .Append(Path.Combine(Application.StartupPath, "weltatec.cfg")).Distinct())
        {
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
    public void HeardStationsAreListedWithCountsAndCopyDeleteAndClearChangeHeardDb()
    {
        using Form1 form = TestProgram.StartMainWindow();
        Hear(form, "N0AAA");
        Hear(form, "N0AAA");
        Hear(form, "N0BBB");

        TestProgram.Get<ToolStripButton>(form, "btnHeard").PerformClick();
        HeardMainView view = TestProgram.Get<HeardMainView>(form, "heardMainView");
        Assert.True(view.Visible);
        DataGridView grid = TestProgram.Get<DataGridView>(view, "heardDatabaseGrid");
        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["Call"].Value == "N0AAA");
        Assert.Equal(2, row.Cells["Count"].Value);
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", (string)row.Cells["LastHeard"].Value);

        grid.ClearSelection();
        row.Selected = true;
        TestProgram.Get<ToolStripMenuItem>(view, "copyCallMenuItem").PerformClick();
        Assert.Equal("N0AAA", Clipboard.GetText());

        AnswerYes(form);
        TestProgram.Get<ToolStripMenuItem>(view, "deleteEntryMenuItem").PerformClick();
        Assert.DoesNotContain("N0AAA", File.ReadAllText(heardDb));
        Assert.Contains("N0BBB", File.ReadAllText(heardDb));
        Assert.Single(grid.Rows.Cast<DataGridViewRow>());

        AnswerYes(form);
        TestProgram.Get<ToolStripMenuItem>(view, "clearDatabaseMenuItem").PerformClick();
        Assert.Equal("[]", File.ReadAllText(heardDb).Trim());
        Assert.Empty(grid.Rows.Cast<DataGridViewRow>());
    }

    /// <summary>Answers Yes to the confirmation the next action asks for.</summary>
    private static void AnswerYes(Form1 form)
    {
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Modal);
            if (dialog == null)
                return;
            timer.Dispose();
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Yes").PerformClick();
        };
        timer.Start();
    }

    /// <summary>A UI frame from the station to CQ, handed over as the sound card decodes it.</summary>
    private static void Hear(Form1 form, string from)
    {
        List<byte> frame = new List<byte>();
        foreach (char c in "CQ    ")
            frame.Add((byte)(c << 1));
        frame.Add(0x60);
        foreach (char c in from.PadRight(6))
            frame.Add((byte)(c << 1));
        frame.Add(0x61);
        frame.Add(0x03);
        frame.Add(0xF0);
        frame.AddRange(Encoding.ASCII.GetBytes("hello"));
        TestProgram.Call(form, "DispatchSoundcardDecodedAx25Frame", frame.ToArray());
    }
}
