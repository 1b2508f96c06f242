/*
 * Holds an activity flag and six counters, all set once by the constructor and read-only
 * afterwards, with Empty as the all-false, all-zero value.
 */
using WF = System.Windows.Forms;
using DR = System.Drawing;

namespace PacketConsolePro;

internal readonly struct Ax25BitstreamDecoderBlock
{
    /// <summary>
    /// Copies each argument unchanged with no range checks, so negative counts, or HasActivity
    /// false alongside nonzero counts, are kept as given.
    /// </summary>
    public Ax25BitstreamDecoderBlock(
        bool hasActivity,
        int flagCount,
        int frameCandidateCount,
        int byteCount,
        int abortCount,
        int longOneRunCount,
        int longestOneRun)
    {
        HasActivity = hasActivity;
        FlagCount = flagCount;
        FrameCandidateCount = frameCandidateCount;
        ByteCount = byteCount;
        AbortCount = abortCount;
        LongOneRunCount = longOneRunCount;
        LongestOneRun = longestOneRun;
    }

    public bool HasActivity { get; }
    public int FlagCount { get; }
    public int FrameCandidateCount { get; }
    public int ByteCount { get; }
    public int AbortCount { get; }
    public int LongOneRunCount { get; }
    public int LongestOneRun { get; }

    /// <summary>
    /// Matches default(Ax25BitstreamDecoderBlock) field for field, since the struct holds no other
    /// state.
    /// </summary>
    public static readonly Ax25BitstreamDecoderBlock Empty =
        new Ax25BitstreamDecoderBlock(false, 0, 0, 0, 0, 0, 0);
}
