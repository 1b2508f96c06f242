using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// The serial KISS TNC and the GPS receiver on a pseudo-terminal pair made by socat: the program
/// opens one end as its serial port, the test plays the TNC or the GPS on the other. The test host
/// preloads stubs/tiocm (see the test project) so that SerialPort can open a pseudo-terminal.
/// </summary>
public sealed class SerialPortTests : IDisposable
{
    // The program keeps its settings, heard list and KISS logs beside itself: start without them
    // and put back whatever was there when the test ends.
    private readonly KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: true, "weltatec.cfg", "weltatec.cfg.bak", "heard.db", "WeltaTec_RX_KISS.log", "WeltaTec_TX_KISS.log");
    private readonly string ptyDirectory = Path.Combine(Path.GetTempPath(), "pcp-serial-" + Guid.NewGuid().ToString("N"));
    private readonly Process socat;
    private readonly string programEnd;
    private readonly SerialPort deviceEnd;

    public SerialPortTests()
    {
        Directory.CreateDirectory(ptyDirectory);
        programEnd = Path.Combine(ptyDirectory, "program");
        string deviceEndPath = Path.Combine(ptyDirectory, "device");
        socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=" + programEnd + " pty,raw,echo=0,link=" + deviceEndPath) { UseShellExecute = false })!;
        for (int i = 0; i < 100 && !(File.Exists(programEnd) && File.Exists(deviceEndPath)); i++)
            Thread.Sleep(50);

        deviceEnd = new SerialPort(deviceEndPath, 9600);
        deviceEnd.Open();
    }

    public void Dispose()
    {
        deviceEnd.Dispose();
        socat.Kill();
        socat.WaitForExit();
        Directory.Delete(ptyDirectory, true);
        keptFiles.Dispose();
    }

    [Fact]
    public void KissTncFramesAreReceivedIntoPacketMonitorAndSentKissFramed()
    {
        File.WriteAllLines(TestProgram.BesideProgram("weltatec.cfg"),
            new[] { "LocalCallsign=N0TST", "ComPort=" + programEnd, "BaudRate=9600", "TncMode=KISS TNC" });
        using Form1 form = TestProgram.StartMainWindow();
        Assert.True((bool)TestProgram.Call(form, "IsTncSerialPortOpen")!);

        // A UI frame N0CALL-13>APRS: "A", FEND, "B". The source SSID byte 0xDB and the FEND in
        // the info travel escaped as FESC TFESC and FESC TFEND.
        var ax25 = new List<byte>();
        ax25.AddRange(Shifted("APRS  "));
        ax25.Add(0xE0);
        ax25.AddRange(Shifted("N0CALL"));
        ax25.AddRange(new byte[] { 0xDB, 0x03, 0xF0, (byte)'A', 0xC0, (byte)'B' });
        var kiss = new List<byte> { 0xC0, 0x00 };
        foreach (byte b in ax25)
            kiss.AddRange(b == 0xC0 ? new byte[] { 0xDB, 0xDC } : b == 0xDB ? new byte[] { 0xDB, 0xDD } : new[] { b });
        kiss.Add(0xC0);
        deviceEnd.Write(kiss.ToArray(), 0, kiss.Count);

        DataGridView monitor = TestProgram.Get<DataGridView>(form, "packetMonitorGrid");
        Assert.True(TestProgram.PumpUntil(() => monitor.Rows.Cast<DataGridViewRow>().Any(row => RowText(row) == "N0CALL-13|APRS||UI|A?B"), 5000),
            string.Join("\n", monitor.Rows.Cast<DataGridViewRow>().Select(RowText)));

        // Free text on the Terminal tab goes out as a UI frame N0TST>CQ, KISS-framed as data on port 0.
        DrainDeviceEnd();
        TestProgram.Get<TextBox>(form, "inputTextBox").Text = "test line";
        TestProgram.Get<Button>(form, "inputSendButton").PerformClick();
        var sent = new List<byte>();
        // Each look drains the device end after 200 ms of pumping; 15 s allow about 50 looks.
        TestProgram.PumpUntil(() =>
        {
            sent.AddRange(DrainDeviceEnd());
            return sent.Count > 0 && sent[sent.Count - 1] == 0xC0 && sent.Count > 2;
        }, 15000);
        byte[] frame = sent.ToArray();
        Assert.Equal(new byte[] { 0xC0, 0x00 }, frame.Take(2));
        Assert.Equal(Shifted("CQ    "), frame.Skip(2).Take(6));
        Assert.Equal(Shifted("N0TST "), frame.Skip(9).Take(6));
        Assert.Equal(1, frame[15] & 0x01);
        Assert.Equal(new byte[] { 0x03, 0xF0 }, frame.Skip(16).Take(2));
        Assert.Equal("test line", Encoding.ASCII.GetString(frame, 18, frame.Length - 19));
        Assert.Equal(0xC0, frame[frame.Length - 1]);
    }

    [Fact]
    public void GpsSentencesSetPositionAndFixInGpsView()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Get<ToolStripItem>(form, "btnGps").PerformClick();
        TestProgram.Set(form, "selectedGpsPort", programEnd);
        TestProgram.Call(form, "RestartGpsReceiver");

        byte[] nmea = Encoding.ASCII.GetBytes(
            Nmea("GPGGA,120000.00,4730.1234,N,01903.5678,E,1,08,0.9,123.4,M,44.0,M,,") +
            Nmea("GPRMC,120000.00,A,4730.1234,N,01903.5678,E,012.5,084.4,010125,,,A"));
        deviceEnd.Write(nmea, 0, nmea.Length);

        Label latitude = TestProgram.Get<Label>(form, "gpsLatitudeValueLabel");
        Assert.True(TestProgram.PumpUntil(() => latitude.Text == "47.502057 N", 5000), latitude.Text);
        Assert.Equal("19.059463 E", TestProgram.Get<Label>(form, "gpsLongitudeValueLabel").Text);
        Assert.Equal("Fix", TestProgram.Get<Label>(form, "gpsFixValueLabel").Text);
    }

    private static byte[] Shifted(string text) => text.Select(c => (byte)(c << 1)).ToArray();

    private static string Nmea(string body) => "$" + body + "*" + body.Aggregate(0, (sum, c) => sum ^ c).ToString("X2") + "\r\n";

    private static string RowText(DataGridViewRow row) => string.Join("|", row.Cells.Cast<DataGridViewCell>().Skip(1).Select(cell => cell.Value));

    private byte[] DrainDeviceEnd()
    {
        TestProgram.Pump(200);
        if (deviceEnd.BytesToRead == 0)
            return Array.Empty<byte>();
        byte[] bytes = new byte[deviceEnd.BytesToRead];
        int count = deviceEnd.Read(bytes, 0, bytes.Length);
        return bytes.Take(count).ToArray();
    }
}
