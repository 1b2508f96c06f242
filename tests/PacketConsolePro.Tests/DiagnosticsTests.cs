using System.IO;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 16: the Diagnostic button. The diagnostic log goes under the local application data folder,
/// which the test points at a temporary folder (XDG_DATA_HOME under Mono).
/// </summary>
public sealed class DiagnosticsTests : IDisposable
{
    private readonly TemporaryDataFolder dataFolder = new("pcp-diag-");

    public void Dispose() => dataFolder.Dispose();

    [Fact]
    public void DialogShowsTheCurrentStateCopiesItAndTheLogIsWritten()
    {
        using Form1 form = TestProgram.StartMainWindow();
        string status = string.Empty;
        TestProgram.WhenDialogOpens(form, dialog =>
        {
            status = dialog.Controls.OfType<TextBox>().Single().Text;
            TestProgram.Press(dialog, "Copy status");
            TestProgram.Press(dialog, "Close");
        });
        TestProgram.Get<ToolStripButton>(form, "btnDiagnostic").PerformClick();

        string logFolder = Path.Combine(dataFolder.WeltaTecFolder, "DiagnosticLogs");
        Assert.Contains("Status: active", status);
        Assert.Contains("Folder: " + logFolder, status);
        Assert.Contains("Mode: " + TestProgram.Get<string>(form, "selectedTncMode"), status);
        Assert.Contains("Open: " + ((bool)TestProgram.Call(form, "IsCurrentTncInterfaceOpen")! ? "yes" : "no"), status);
        Assert.Equal(status, Clipboard.GetText());
        // The program keeps the log open for writing while it runs.
        using FileStream log = new FileStream(Directory.GetFiles(logFolder, "*.log").Single(), FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        Assert.Contains("Diagnostic dialog opened", new StreamReader(log).ReadToEnd());
    }
}
