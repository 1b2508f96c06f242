using System.IO;

namespace PacketConsolePro.Tests;

public sealed class SetupSettingsTests : IDisposable
{
    private readonly Dictionary<string, byte[]?> savedFiles = new();

    public SetupSettingsTests()
    {
        // The settings and their backup lie beside the program: start without them, put back what was there.
        foreach (string name in new[] { "weltatec.cfg", "weltatec.cfg.bak" })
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
    public void SetupSavedToWeltatecCfgIsReadBackByANewMainWindow()
    {
        using (Form1 form = TestProgram.StartMainWindow())
        {
            // What the Setup dialog's OK does with its fields.
            TestProgram.Call(form, "BeginSetupBatchSave");
            TestProgram.Call(form, "ApplySetupValues", "dl1abc-2", "COM3", "9600", "Sound Card", 300, 80, false);
            TestProgram.Call(form, "ApplyConnectionSetupValues", 5, 7, 2, 3, 4, 6, 120, 90, 60, 20);
            TestProgram.Call(form, "EndSetupBatchSave", "Setup saved");
        }

        using Form1 restarted = TestProgram.StartMainWindow();

        Assert.Equal("DL1ABC-2", TestProgram.Get<string>(restarted, "localCallsign"));
        Assert.Equal(9600, TestProgram.Get<int>(restarted, "selectedBaudRate"));
        Assert.Equal(300, TestProgram.Get<int>(restarted, "txDelayMs"));
        Assert.Equal(80, TestProgram.Get<int>(restarted, "txTailMs"));
        Assert.False(TestProgram.Get<bool>(restarted, "ccaEnabled"));
        Assert.Equal(5, TestProgram.Get<int>(restarted, "ConnectRetryMaxAttempts"));
        Assert.Equal(120000, TestProgram.Get<int>(restarted, "LinkSupervisionIdleMilliseconds"));
        Assert.Equal(20, TestProgram.Get<int>(restarted, "InformationQueueMaxMessages"));
    }
}
