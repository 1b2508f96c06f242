using System.IO;

namespace PacketConsolePro.Tests;

/// <summary>
/// Job 16: the Diagnostic button. The diagnostic log goes under the local application data folder,
/// which the test points at a temporary folder (XDG_DATA_HOME under Mono).
/// </summary>
public sealed class DiagnosticsTests : IDisposable
{
    private readonly string dataHome = Path.Combine(Path.GetTempPath(), "pcp-diag-" + Guid.NewGuid().ToString("N"));
    private readonly string? savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    public DiagnosticsTests()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", dataHome);
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        if (Directory.Exists(dataHome))
            Directory.Delete(dataHome, true);
    }

    [Fact]
    public void DialogShowsTheCurrentStateCopiesItAndTheLogIsWritten()
    {
        using Form1 form = TestProgram.StartMainWindow();
        string status = string.Empty;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Modal);
            if (dialog == null)
                return;
            timer.Dispose();
            status = dialog.Controls.OfType<TextBox>().Single().Text;
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Copy status").PerformClick();
            dialog.Controls.OfType<Button>().Single(b => b.Text == "Close").PerformClick();
        };
        timer.Start();
        TestProgram.Get<ToolStripButton>(form, "btnDiagnostic").PerformClick();

        string logFolder = Path.Combine(dataHome, "WeltaTec", "DiagnosticLogs");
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
