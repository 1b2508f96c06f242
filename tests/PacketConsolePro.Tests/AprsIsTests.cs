using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace PacketConsolePro.Tests;

/// <summary>
/// The jobs that send to APRS-IS, each against a listener on this machine standing in for the
/// server: Form1's position and status beacons, and the repeater's iGate upload.
/// </summary>
public sealed class AprsIsTests : IDisposable
{
    private const string HeardFrame = "DL2XYZ>APRS,WIDE1-1,WIDE2-1:!4807.40N/01130.00E-test";

    // Enabling the repeater saves its settings and writes its log beside the program: put back
    // whatever was there when the test ends.
    private readonly KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: true, "weltatec-repeater.cfg", "weltatec-repeater.log", "weltatec-repeater.log.1");
    private readonly TcpListener listener = new(IPAddress.Loopback, 0);

    public AprsIsTests()
    {
        listener.Start();
    }

    private int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

    public void Dispose()
    {
        listener.Stop();
        keptFiles.Dispose();
    }

    [Fact]
    public void PositionAndStatusBeaconsArriveAsOneTnc2LineEach()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Set(form, "localCallsign", "DL1ABC-9");
        TestProgram.Set(form, "aprsIsServer", "127.0.0.1");
        TestProgram.Set(form, "aprsIsPort", Port);
        TestProgram.Set(form, "aprsManualLatitudeText", "48.1234");
        TestProgram.Set(form, "aprsManualLongitudeText", "-11.5");
        string login = "user DL1ABC-9 pass 17580 vers WeltaTec " + WeltaTecVersion.Number;

        // As the beacon dialog's "Send to APRS-IS" button, without a GPS fix.
        TestProgram.Call(form, "SendGpsPositionToAprsIs", true);
        string[] position = ReadSession(form);
        Assert.Equal(login, position[0]);
        Assert.StartsWith("DL1ABC-9>APREAL,TCPIP*:!4807.40N/01130.00WZ", position[1]);
        Assert.Equal(2, position.Length);
        Assert.Equal("APRS-IS sent", TestProgram.Get<string>(form, "lastTncAction"));

        // Position and status share a five-minute wait; start the status as if it had passed.
        TestProgram.Set(form, "lastAprsIsBeaconSentUtc", DateTime.MinValue);
        TestProgram.Call(form, "SendAprsStatusToAprsIs", "WeltaTec packet station");
        Assert.Equal(new[] { login, "DL1ABC-9>APREAL,TCPIP*:>WeltaTec packet station" }, ReadSession(form));
    }

    [Fact]
    public void RepeaterLogsInUploadsHeardFrameAndSendsOwnPosition()
    {
        List<string?> received = new();
        Task server = Task.Run(() =>
        {
            using TcpClient client = listener.AcceptTcpClient();
            client.ReceiveTimeout = 15000;
            NetworkStream stream = client.GetStream();
            StreamReader reader = new(stream, Encoding.ASCII);
            StreamWriter writer = new(stream, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
            writer.WriteLine("# test server");
            received.Add(reader.ReadLine());
            writer.WriteLine("# logresp DL1ABC-3 verified, server TEST");
            received.Add(reader.ReadLine());
            received.Add(reader.ReadLine());
        });

        using RepeaterView view = EnableWithUpload();
        Assert.True(view.ProcessReceivedTnc2Line(HeardFrame).ShouldUploadAprsIs);

        // The upload timer runs on the message loop, as it does inside Form1.
        TestProgram.PumpUntil(() => server.IsCompleted, 15000);

        Assert.Equal(new[]
        {
            "user DL1ABC-3 pass 17580 vers WeltaTec " + WeltaTecVersion.Number + " APREAL",
            "DL1ABC-3>APREAL:!4807.40N/01130.00E#WeltaTec Repeater for Windows",
            "DL2XYZ>APRS,WIDE1-1,WIDE2-1,qAO,DL1ABC-3:!4807.40N/01130.00E-test",
        }, received);
        Assert.Contains("ISUP 1", Find<Label>(view, "statusValueLabel").Text);
        Find<RepeaterSlideSwitch>(view, "repeaterEnabledSwitch").Checked = false;
    }

    [Fact]
    public void RepeaterDoesNotUploadThirdPartyNogateOrTcpipFrames()
    {
        using RepeaterView view = EnableWithUpload();

        Assert.False(view.ProcessReceivedTnc2Line("DL2XYZ>APRS,WIDE1-1:}DL3AAA>APRS,TCPIP,DL2XYZ*:>hello").ShouldUploadAprsIs);
        Assert.False(view.ProcessReceivedTnc2Line("DL2XYZ>APRS,NOGATE,WIDE1-1:!4807.40N/01130.00E-a").ShouldUploadAprsIs);
        Assert.False(view.ProcessReceivedTnc2Line("DL2XYZ>APRS,TCPIP*:!4807.40N/01130.00E-b").ShouldUploadAprsIs);
        Assert.True(view.ProcessReceivedTnc2Line(HeardFrame).ShouldUploadAprsIs);
        Find<RepeaterSlideSwitch>(view, "repeaterEnabledSwitch").Checked = false;
    }

    /// <summary>
    /// Accepts the one connection the send opens and returns its lines once the program has
    /// closed it and taken the result back on its own thread.
    /// </summary>
    private string[] ReadSession(Form1 form)
    {
        Task<TcpClient> accept = listener.AcceptTcpClientAsync();
        Assert.True(accept.Wait(10000), "no connection to the APRS-IS listener");
        string text;
        using (TcpClient client = accept.Result)
        {
            client.ReceiveTimeout = 10000;
            text = new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
        }

        TestProgram.PumpUntil(() => !TestProgram.Get<bool>(form, "aprsIsSendInProgress"), 10000);
        return text.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries);
    }

    private RepeaterView EnableWithUpload()
    {
        RepeaterView view = new RepeaterView();
        Find<TextBox>(view, "callsignTextBox").Text = "DL1ABC";
        Find<CheckBox>(view, "aprsIsUploadCheckBox").Checked = true;
        Find<TextBox>(view, "aprsIsServerTextBox").Text = "127.0.0.1";
        Find<NumericUpDown>(view, "aprsIsPortNumericUpDown").Value = Port;
        Find<TextBox>(view, "passcodeTextBox").Text = "17580";
        Find<TextBox>(view, "latitudeTextBox").Text = "48.1234";
        Find<TextBox>(view, "longitudeTextBox").Text = "11.5";
        Find<RepeaterSlideSwitch>(view, "repeaterEnabledSwitch").Checked = true;
        Assert.True(view.IsRepeaterEnabled);
        return view;
    }

    private static T Find<T>(RepeaterView view, string name) where T : Control
    {
        return (T)view.Controls.Find(name, true).Single();
    }
}
