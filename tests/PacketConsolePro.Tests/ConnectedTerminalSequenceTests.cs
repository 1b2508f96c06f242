namespace PacketConsolePro.Tests;

public class ConnectedTerminalSequenceTests
{
    [Fact]
    public void IFramesAreAcceptedInOrderRepeatsAreDuplicatesGapsRejectedAndSequencesWrapAt8()
    {
        using Form1 form = TestProgram.StartMainWindow();
        TestProgram.Set(form, "localCallsign", "DL1ABC");

        // N(S) 0..7 in order: each accepted and the N(R) sent back advanced, 7 wrapping to 0.
        for (int sendSequence = 0; sendSequence < 8; sendSequence++)
        {
            Assert.Equal("Accepted", CheckReceivedIFrame(form, sendSequence));
            Assert.Equal((sendSequence + 1) & 7, TestProgram.Call(form, "GetAx25ReceiveSequence", "DL2XYZ"));
        }

        // After the wrap the expected N(S) is 0, so 7 repeats the last frame and 2 lies ahead of
        // it.
        Assert.Equal("Duplicate", CheckReceivedIFrame(form, 7));
        Assert.Equal("Rejected", CheckReceivedIFrame(form, 2));
        Assert.Equal(0, TestProgram.Call(form, "GetAx25ReceiveSequence", "DL2XYZ"));

        // The send counter is kept apart from the receive one, so nine calls give 0 to 7 and then
        // wrap to 0.
        int[] sent = Enumerable.Range(0, 9).Select(_ => (int)TestProgram.Call(form, "GetNextAx25SendSequence", "DL2XYZ")!).ToArray();
        Assert.Equal(new[] { 0, 1, 2, 3, 4, 5, 6, 7, 0 }, sent);
    }

    // An I frame DL2XYZ>DL1ABC with the given N(S), decoded and checked as the receive path does.
    private static string CheckReceivedIFrame(Form1 form, int sendSequence)
    {
        byte[] ax25 = TestProgram.Ax25Address("DL1ABC", 0xE0).Concat(TestProgram.Ax25Address("DL2XYZ", 0x61))
            .Concat(new[] { (byte)(sendSequence << 1), (byte)0xF0 }).Concat(System.Text.Encoding.ASCII.GetBytes("hi")).ToArray();
        object decoded = TestProgram.Call(form, "DecodeAx25Frame", ax25)!;
        return TestProgram.Call(form, "CheckIncomingInformationFrameSequence", decoded)!.ToString();
    }
}
