namespace PacketConsolePro.Tests;

public sealed class SerialKissReceiveTests : IDisposable
{
    // Received frames go to heard.db and the KISS RX log beside the program: put back what was there.
    private readonly KeptFiles keptFiles = KeptFiles.BesideProgram(deleteNow: false, "heard.db", "WeltaTec_RX_KISS.log", "weltatec.cfg");

    public void Dispose() => keptFiles.Dispose();

    [Fact]
    public void ReceivedKissFrameReachesPacketMonitorAndHeard()
    {
        using Form1 form = TestProgram.StartMainWindow();

        // UI frame DL2XYZ>APRS:hello as the serial port delivers it, with idle FENDs around it.
        byte[] ax25 = TestProgram.Ax25Address("APRS", 0xE0).Concat(TestProgram.Ax25Address("DL2XYZ", 0x61))
            .Concat(new byte[] { 0x03, 0xF0 }).Concat(System.Text.Encoding.ASCII.GetBytes("hello")).ToArray();
        byte[] serialBytes = new byte[] { 0xC0, 0xC0, 0x00 }.Concat(ax25).Append((byte)0xC0).ToArray();
        TestProgram.Call(form, "HandleRawKissRxBytes", serialBytes);

        DataGridViewRow monitorRow = TestProgram.Get<DataGridView>(form, "packetMonitorGrid").Rows[0];
        Assert.Equal(new object[] { "DL2XYZ", "APRS", "", "UI", "hello" }, monitorRow.Cells.Cast<DataGridViewCell>().Skip(1).Select(c => c.Value));
        Assert.Equal("DL2XYZ", TestProgram.Get<DataGridView>(form, "heardGrid").Rows[0].Cells["Callsign"].Value);
        Assert.Contains(HeardDatabase.LoadAll(), record => record.Call == "DL2XYZ");
    }
}
