namespace PacketConsolePro.Tests;

/// <summary>
/// Job 13: the heard database behind the Heard button. heard.db lies beside the program; the test
/// starts without it and puts back whatever was there.
/// </summary>
public sealed class HeardDatabaseTests : IDisposable
{
    private readonly KeptFiles keptFiles = KeptFiles.SettingsAndHeardDatabase();
    private readonly string heardDb = TestProgram.BesideProgram("heard.db");

    public void Dispose() => keptFiles.Dispose();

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
    private static void AnswerYes(Form1 form) => TestProgram.WhenDialogOpens(form, dialog => TestProgram.Press(dialog, "Yes"));

    /// <summary>A UI frame from the station to CQ, handed over as the sound card decodes it.</summary>
    private static void Hear(Form1 form, string from) =>
        TestProgram.Call(form, "DispatchSoundcardDecodedAx25Frame", TestProgram.Ax25Frame(from, "CQ", 0x03, "hello"));
}
