/*
 * Holds the form's nested helper types and a JSON-backed store of heard stations. A message filter
 * swallows left and right clicks that land outside the repeater view while the repeater is
 * enabled, and shows one warning at a time. The soundcard types pair pinned sample buffers and
 * unmanaged headers with the winmm wave-in and wave-out calls declared here, using structs laid
 * out like the native ones. HeardDatabase keeps one record per callsign in heard.db beside the
 * executable. Each public write takes one lock, reloads the whole file, edits the list and
 * rewrites it, normalizing and keeping at most 500 records on each load and save.
 */
using System;
using System.Globalization;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Unicode;
using System.Windows.Forms;

namespace PacketConsolePro;

public partial class Form1 : Form
{
    private sealed partial class RepeaterLeaveGuard : IMessageFilter
    {
        /// <summary>
        /// Returning true removes the click from the message loop, so the clicked control never
        /// sees it; every other case returns false and the message goes on as usual.
        /// </summary>
        public bool PreFilterMessage(ref Message m)
        {
            // MessageBox.Show runs its own message loop, so clicks on the warning pass back
            // through this filter; letting them through while it is open keeps the box usable and
            // stops a second warning from stacking on the first.
            if (warningVisible)
            {
                return false;
            }

            // Only button-down messages are checked, so mouse-up, moves and keyboard input are
            // never blocked.
            if (m.Msg != WmLButtonDown && m.Msg != WmRButtonDown)
            {
                return false;
            }

            // The guard acts only while the repeater view exists, has its repeater switched on and
            // is reported visible by the supplied callback.
            if (repeaterView == null || !repeaterView.IsRepeaterEnabled || !isRepeaterViewVisible())
            {
                return false;
            }

            var target = Control.FromHandle(m.HWnd);
            // Clicks on windows that are not WinForms controls, on other forms (dialogs such as a
            // message box, which Mono makes a WinForms form), or inside the repeater view, are let
            // through.
            if (target == null || !ReferenceEquals(target.FindForm(), owner) || IsChildOfRepeaterView(target))
            {
                return false;
            }

            // The flag is set before the box opens and cleared in finally, so an exception from
            // the dialog cannot leave the filter stuck letting every click through.
            warningVisible = true;
            try
            {
                MessageBox.Show(
                    owner,
                    "Disable the repeater before leaving this view.",
                    "WeltaTec Repeater",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            finally
            {
                warningVisible = false;
            }

            // The click that triggered the warning is swallowed, so the form stays on the repeater
            // view.
            return true;
        }

        private bool IsChildOfRepeaterView(Control control)
        {
            // Walks from the clicked control up through its parents, including the control itself,
            // so a click on the view or any nested child counts as inside it; the loop ends when a
            // control has no parent.
            for (Control? current = control; current != null; current = current.Parent!)
            {
                if (ReferenceEquals(current, repeaterView))
                {
                    return true;
                }
            }

            return false;
        }
    }

    /// <summary>
    /// Bundles a frame queued for soundcard transmit with its KISS-encoded bytes and the type and
    /// destination text kept alongside it.
    /// </summary>
    private sealed class SoundcardQueuedTxFrame
    {
        public OutgoingFrame Frame { get; set; } = null!;
        public byte[] KissFrame { get; set; } = Array.Empty<byte>();
        public string FrameType { get; set; } = string.Empty;
        public string Destination { get; set; } = string.Empty;
    }

    /// <summary>
    /// Owns one recording buffer: the sample array is pinned so its address stays fixed while
    /// native code writes into it, and the header lives in unmanaged memory for the same reason.
    /// </summary>
    private sealed class SoundcardWaveInBuffer : IDisposable
    {
        public SoundcardWaveInBuffer(int dataLength, int headerSize)
        {
            Data = new byte[dataLength];
            // A pinned handle must be freed in Dispose, or the array stays pinned and is never
            // collected.
            DataHandle = GCHandle.Alloc(Data, GCHandleType.Pinned);
            DataPointer = DataHandle.AddrOfPinnedObject();

            HeaderSize = headerSize;
            // HeaderSize should match the marshalled size of WaveHeader, which differs between
            // 32-bit and 64-bit processes because of its IntPtr fields.
            HeaderPointer = Marshal.AllocHGlobal(HeaderSize);
        }

        public byte[] Data { get; }
        public GCHandle DataHandle { get; private set; }
        public IntPtr DataPointer { get; }
        public IntPtr HeaderPointer { get; private set; }
        public int HeaderSize { get; }
        public bool Prepared { get; set; }

        /// <summary>
        /// Reads a fresh copy of the native header, so fields such as dwBytesRecorded and dwFlags
        /// reflect what the driver last wrote.
        /// </summary>
        public WaveHeader ReadHeader()
        {
            return Marshal.PtrToStructure<WaveHeader>(HeaderPointer);
        }

        public void WriteHeader(WaveHeader header)
        {
            // Passing false for the delete-old flag is enough here because WaveHeader holds only
            // plain numbers and pointers, with nothing for the marshaller to release.
            Marshal.StructureToPtr(header, HeaderPointer, false);
        }

        /// <summary>
        /// Can be called more than once: each resource is reset after release, so a second call
        /// finds nothing left to free.
        /// </summary>
        public void Dispose()
        {
            if (HeaderPointer != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(HeaderPointer);
                HeaderPointer = IntPtr.Zero;
            }

            if (DataHandle.IsAllocated)
            {
                // GCHandle is a struct, so the handle is freed through a local copy and the
                // property is then reset to default, which makes IsAllocated read false on any
                // later call.
                var handle = DataHandle;
                handle.Free();
                DataHandle = default(GCHandle);
            }
        }
    }

    private sealed class TerminalLine
    {
        public TerminalLine(string text, Color color)
        {
            Text = text;
            Color = color;
        }

        public string Text { get; }
        public Color Color { get; }
    }

    /// <summary>
    /// Draws a small translucent caption bar, hidden until shown; the caption is right-aligned and
    /// cut with an ellipsis when too long.
    /// </summary>
    private sealed class TerminalPathOverlayControl : Control
    {
        public TerminalPathOverlayControl()
        {
            // Double buffering with all painting in WM_PAINT avoids flicker, and
            // SupportsTransparentBackColor is needed before a transparent BackColor can be
            // assigned.
            SetStyle(
                ControlStyles.AllPaintingInWmPaint |
                ControlStyles.OptimizedDoubleBuffer |
                ControlStyles.UserPaint |
                ControlStyles.SupportsTransparentBackColor,
                true);
            BackColor = Color.Transparent;
            Font = new Font("Segoe UI", 8F, FontStyle.Regular);
            // Alpha 190 of 255 lets what lies beneath show faintly through the light grey fill.
            OverlayBackColor = Color.FromArgb(190, 235, 235, 235);
            OverlayTextColor = Color.DimGray;
            Height = 24;
            Visible = false;
        }

        public string Caption { get; set; } = string.Empty;

        public Color OverlayBackColor { get; set; }

        public Color OverlayTextColor { get; set; }

        protected override void OnPaint(PaintEventArgs e)
        {
            base.OnPaint(e);

            // One pixel is taken off width and height because DrawRectangle draws its right and
            // bottom edges outside the given size; Math.Max keeps the size at zero or more when
            // the control has no area, e.g. Width 0 gives 0 rather than -1.
            var rectangle = new Rectangle(0, 0, Math.Max(0, Width - 1), Math.Max(0, Height - 1));
            using (var brush = new SolidBrush(OverlayBackColor))
            using (var border = new Pen(Color.FromArgb(90, OverlayTextColor)))
            {
                e.Graphics.FillRectangle(brush, rectangle);
                e.Graphics.DrawRectangle(border, rectangle);
            }

            // Leaves 8 pixels of padding on each side, so the text area is Width - 16 wide.
            var textRectangle = new Rectangle(8, 1, Math.Max(0, Width - 16), Math.Max(0, Height - 2));
            TextRenderer.DrawText(
                e.Graphics,
                Caption,
                Font,
                textRectangle,
                OverlayTextColor,
                TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
        }
    }

    private sealed class ConnectRequest
    {
        public ConnectRequest(string callsign, string viaPath)
        {
            Callsign = callsign;
            ViaPath = viaPath;
        }

        public string Callsign { get; }
        public string ViaPath { get; }
    }

    private sealed class MacroItem
    {
        public MacroItem(string name, string text)
        {
            Name = name;
            Text = text;
        }

        public string Name { get; }
        public string Text { get; }
    }

    /// <summary>
    /// Signature of the native wave-in callback; a delegate passed to waveInOpen has to stay
    /// referenced for as long as the device can call it, or the garbage collector may free it.
    /// </summary>
    private delegate void WaveInProc(IntPtr waveInHandle, uint message, IntPtr instance, IntPtr parameter1, IntPtr parameter2);

    /// <summary>
    /// Each winmm call returns a result code, where zero means success.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Auto)] private static extern uint waveInGetDevCaps(uint deviceId, ref WaveInputDeviceCaps caps, int size);
    [DllImport("winmm.dll")] private static extern uint waveInOpen(out IntPtr handle, int deviceId, ref WaveFormatEx format, WaveInProc callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveInAddBuffer(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveInStart(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveInStop(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveInReset(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveInClose(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveOutGetNumDevs();
    [DllImport("winmm.dll", CharSet = CharSet.Auto)] private static extern uint waveOutGetDevCaps(uint deviceId, ref WaveOutputDeviceCaps caps, int size);
    /// <summary>
    /// The wave-out open takes the callback as a raw pointer, so no managed delegate is involved in
    /// playback.
    /// </summary>
    [DllImport("winmm.dll")] private static extern uint waveOutOpen(out IntPtr handle, int deviceId, ref WaveFormatEx format, IntPtr callback, IntPtr instance, uint flags);
    [DllImport("winmm.dll")] private static extern uint waveOutPrepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveOutUnprepareHeader(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveOutWrite(IntPtr handle, IntPtr header, int size);
    [DllImport("winmm.dll")] private static extern uint waveOutReset(IntPtr handle);
    [DllImport("winmm.dll")] private static extern uint waveOutClose(IntPtr handle);

    /// <summary>
    /// Immutable description of one frame to send plus the text, tab and color used to echo it in a
    /// terminal.
    /// </summary>
    private sealed class OutgoingFrame
    {
        public OutgoingFrame(
            string from,
            string to,
            string viaPath,
            string type,
            string info,
            string terminalTab,
            string terminalText,
            Color terminalColor,
            int sendSequence = -1,
            int receiveSequence = -1)
        {
            From = from;
            To = to;
            ViaPath = viaPath;
            Type = type;
            Info = info;
            TerminalTab = terminalTab;
            TerminalText = terminalText;
            TerminalColor = terminalColor;
            SendSequence = sendSequence;
            ReceiveSequence = receiveSequence;
        }

        public string From { get; }
        public string To { get; }
        public string ViaPath { get; }
        public string Type { get; }
        public string Info { get; }
        public string TerminalTab { get; }
        public string TerminalText { get; }
        public Color TerminalColor { get; }
        public int SendSequence { get; }
        public int ReceiveSequence { get; }
    }

    /// <summary>
    /// Field order and sizes mirror the native WAVEFORMATEX, so the struct can be passed by
    /// reference to the open calls.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveFormatEx
    {
        public ushort wFormatTag;
        public ushort nChannels;
        public int nSamplesPerSec;
        public int nAvgBytesPerSec;
        public ushort nBlockAlign;
        public ushort wBitsPerSample;
        public ushort cbSize;
    }

    /// <summary>
    /// Mirrors the native WAVEHDR; lpData points at the pinned sample array and dwBytesRecorded is
    /// filled in by the driver.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WaveHeader
    {
        public IntPtr lpData;
        public uint dwBufferLength;
        public uint dwBytesRecorded;
        public IntPtr dwUser;
        public uint dwFlags;
        public uint dwLoops;
        public IntPtr lpNext;
        public IntPtr reserved;
    }

    /// <summary>
    /// Mirrors WAVEINCAPS; szPname is a fixed 32-character name and CharSet.Auto must match the
    /// device-caps import so the size passed to it agrees with the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct WaveInputDeviceCaps
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
    }

    /// <summary>
    /// Same as the input caps, with the trailing dwSupport field that the output variant carries.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
    private struct WaveOutputDeviceCaps
    {
        public ushort wMid;
        public ushort wPid;
        public uint vDriverVersion;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string szPname;
        public uint dwFormats;
        public ushort wChannels;
        public ushort wReserved1;
        public uint dwSupport;
    }

    private enum BbsSessionInputMode
    {
        Command,
        Subject,
        Body
    }

    /// <summary>
    /// Possible outcomes when an incoming frame's sequence is checked: not an I-frame at all,
    /// accepted, a repeat, or refused.
    /// </summary>
    private enum IncomingInformationFrameSequenceResult
    {
        NotInformationFrame,
        Accepted,
        Duplicate,
        Rejected
    }

    private enum BbsForwardStage
    {
        None,
        Connecting,
        WaitingPrompt,
        WaitingHeaderAck,
        WaitingHeaderResponse,
        WaitingSubjectAck,
        WaitingBodyAck,
        WaitingEndAck,
        WaitingStoreResponse,
        WaitingQuitAck,
        WaitingDisconnect,
        Failed
    }

    private enum BbsFolder
    {
        Inbox,
        Bulletins,
        Outbox,
        Sent,
        ForwardQueue,
        Trash,
        Messages
    }

    private enum BbsComposeMode
    {
        New,
        Reply,
        Forward
    }

    private enum BbsRadioLinkPurpose
    {
        IncomingServer,
        OutboundForward
    }
}

/// <summary>
/// One heard station as stored in the JSON file; both timestamps are kept as text in yyyy-MM-dd
/// HH:mm:ss form.
/// </summary>
public class HeardDatabaseRecord
{
    public string Call { get; set; } = string.Empty;
    public string LastHeard { get; set; } = string.Empty;
    public string FirstHeard { get; set; } = string.Empty;
    public int Count { get; set; }
    public string Type { get; set; } = string.Empty;
    public string Mode { get; set; } = string.Empty;
    public string Via { get; set; } = string.Empty;
    public string Destination { get; set; } = string.Empty;
    public string Path { get; set; } = string.Empty;
}

public static class HeardDatabase
{
    private const string HeardDatabaseFileName = "heard.db";
    /// <summary>
    /// Saving and loading both keep only this many records, ordered by most recently heard.
    /// </summary>
    private const int MaxHeardRecords = 500;

    /// <summary>
    /// Guards every load-modify-save cycle so two threads cannot interleave reads and writes of the
    /// same file.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static readonly JsonSerializerOptions JsonOptions = new JsonSerializerOptions
    {
        WriteIndented = true
    };

    public static string DatabasePath
    {
        get
        {
            // Places the file next to the running program rather than in a per-user folder.
            return Path.Combine(AppContext.BaseDirectory, HeardDatabaseFileName);
        }
    }

    public static List<HeardDatabaseRecord> LoadAll()
    {
        lock (SyncRoot)
        {
            // The Unsafe helpers take no lock themselves; each caller shown here holds SyncRoot
            // around them.
            return LoadAllUnsafe();
        }
    }

    public static HeardDatabaseRecord? UpsertFromPacket(string? from, string? to, string? via, string? type, string? info)
    {
        var callsign = NormalizeCallsign(from);
        // Packets with no usable source callsign are ignored and nothing is written.
        if (callsign.Length == 0)
        {
            return null;
        }

        lock (SyncRoot)
        {
            var records = LoadAllUnsafe();
            // Matching ignores case, although stored calls are already upper case after
            // normalization.
            var record = records.FirstOrDefault(item => string.Equals(item.Call, callsign, StringComparison.OrdinalIgnoreCase));

            // Invariant culture with a fixed zero-padded pattern makes the text sort in time
            // order, which the ordering by LastHeard relies on.
            var nowText = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            if (record == null)
            {
                record = new HeardDatabaseRecord
                {
                    Call = callsign,
                    FirstHeard = nowText,
                    Count = 0
                };
                records.Add(record);
            }

            record.LastHeard = nowText;
            if (string.IsNullOrWhiteSpace(record.FirstHeard))
            {
                record.FirstHeard = nowText;
            }

            // A new record starts at 0 and becomes 1 here; a negative count read from the file is
            // treated as 0, so -3 also becomes 1.
            record.Count = Math.Max(0, record.Count) + 1;
            record.Type = NormalizeType(type);
            record.Destination = NormalizeCallsign(to);
            record.Path = NormalizeViaPath(via);
            // Via is derived from the normalized path: an empty path gives Direct, anything else
            // gives Via.
            record.Via = record.Path.Length == 0 ? "Direct" : "Via";
            record.Mode = DetectMode(record.Destination, record.Path, record.Type, info);

            SaveAllUnsafe(records);
            // Returns a normalized copy, so changes the caller makes do not touch the list just
            // saved.
            return Clone(record);
        }
    }

    public static void DeleteCalls(IEnumerable<string>? callsigns)
    {
        if (callsigns == null)
        {
            return;
        }

        // Blank entries are dropped and the rest trimmed and upper-cased before comparison.
        var callsignSet = new HashSet<string>(
            callsigns
                .Where(item => !string.IsNullOrWhiteSpace(item))
                .Select(item => item.Trim().ToUpperInvariant()),
            StringComparer.OrdinalIgnoreCase);

        if (callsignSet.Count == 0)
        {
            return;
        }

        lock (SyncRoot)
        {
            var records = LoadAllUnsafe();
            // Stored calls are normalized before lookup, so a stored entry with odd case or
            // padding is still matched.
            records.RemoveAll(item => callsignSet.Contains(NormalizeCallsign(item.Call)));
            SaveAllUnsafe(records);
        }
    }

    public static void Clear()
    {
        lock (SyncRoot)
        {
            // Writes an empty JSON array, which later loads back as an empty list.
            SaveAllUnsafe(new List<HeardDatabaseRecord>());
        }
    }

    /// <summary>
    /// A missing file, empty text, a null result or any read or parse error all give an empty list;
    /// after a parse failure the next save replaces the file with only the records then in memory.
    /// </summary>
    private static List<HeardDatabaseRecord> LoadAllUnsafe()
    {
        try
        {
            if (!File.Exists(DatabasePath))
            {
                return new List<HeardDatabaseRecord>();
            }

            var text = File.ReadAllText(DatabasePath, Encoding.UTF8);
            if (string.IsNullOrWhiteSpace(text))
            {
                return new List<HeardDatabaseRecord>();
            }

            var records = JsonSerializer.Deserialize<List<HeardDatabaseRecord>>(text, JsonOptions);
            if (records == null)
            {
                return new List<HeardDatabaseRecord>();
            }

            // Loaded records pass through the same normalization and 500-record limit as saved
            // ones.
            return NormalizeAndLimitRecords(records);
        }
        catch
        {
            return new List<HeardDatabaseRecord>();
        }
    }

    private static void SaveAllUnsafe(List<HeardDatabaseRecord> records)
    {
        try
        {
            var folder = Path.GetDirectoryName(DatabasePath);
            if (!string.IsNullOrWhiteSpace(folder))
            {
                Directory.CreateDirectory(folder);
            }

            var normalized = NormalizeAndLimitRecords(records);
            var json = JsonSerializer.Serialize(normalized, JsonOptions);
            // The JSON is written to a side file first, so a write that fails part way leaves the
            // existing database untouched.
            var tempPath = DatabasePath + ".tmp";
            File.WriteAllText(tempPath, json, Encoding.UTF8);

            if (File.Exists(DatabasePath))
            {
                // File.Move without an overwrite flag throws when the target exists, so the old
                // file is removed first.
                File.Delete(DatabasePath);
            }

            File.Move(tempPath, DatabasePath);
        }
        catch
        {
        }
    }

    private static List<HeardDatabaseRecord> NormalizeAndLimitRecords(IEnumerable<HeardDatabaseRecord> records)
    {
        if (records == null)
        {
            return new List<HeardDatabaseRecord>();
        }

        // Drops null and call-less entries, copies and normalizes the rest, orders newest first
        // with ties broken by call, then keeps the first 500; a list of 501 loses its least
        // recently heard entry.
        return records
            .Where(item => item != null && !string.IsNullOrWhiteSpace(item.Call))
            .Select(Clone)
            .OrderByDescending(item => item.LastHeard)
            .ThenBy(item => item.Call)
            .Take(MaxHeardRecords)
            .ToList();
    }

    private static HeardDatabaseRecord Clone(HeardDatabaseRecord source)
    {
        if (source == null)
        {
            return new HeardDatabaseRecord();
        }

        return new HeardDatabaseRecord
        {
            Call = NormalizeCallsign(source.Call),
            LastHeard = NormalizeText(source.LastHeard),
            FirstHeard = NormalizeText(source.FirstHeard),
            Count = Math.Max(0, source.Count),
            Type = NormalizeType(source.Type),
            Mode = NormalizeText(source.Mode),
            Via = NormalizeText(source.Via),
            Destination = NormalizeCallsign(source.Destination),
            Path = NormalizeViaPath(source.Path)
        };
    }

    /// <summary>
    /// Checks run in a fixed order and the first hit wins: BBS or MAILBOX anywhere, then NODE
    /// anywhere, then APRS clues in destination or path, so a destination of APRS with NODE in the
    /// info text yields Node.
    /// </summary>
    private static string DetectMode(string? destination, string? path, string? type, string? info)
    {
        var dest = NormalizeCallsign(destination);
        var cleanPath = NormalizeViaPath(path).ToUpperInvariant();
        var cleanType = NormalizeType(type);
        var cleanInfo = NormalizeText(info).ToUpperInvariant();
        var combined = dest + " " + cleanPath + " " + cleanType + " " + cleanInfo;

        if (combined.Contains("BBS") || combined.Contains("MAILBOX"))
        {
            return "BBS";
        }

        if (combined.Contains("NODE"))
        {
            return "Node";
        }

        // Destinations starting with AP and common APRS path aliases mark the packet as APRS; e.g.
        // destination BEACON with path WIDE1-1,WIDE2-1 returns APRS.
        if (dest == "APRS" ||
            dest.StartsWith("AP", StringComparison.OrdinalIgnoreCase) ||
            cleanPath.Contains("WIDE") ||
            cleanPath.Contains("TRACE") ||
            cleanPath.Contains("TCPIP") ||
            cleanPath.Contains("NOGATE"))
        {
            return "APRS";
        }

        // Unknown only when neither destination nor type is known and no earlier keyword matched.
        if (dest.Length == 0 && cleanType.Length == 0)
        {
            return "Unknown";
        }

        return "Packet";
    }

    private static string NormalizeCallsign(string? value)
    {
        var text = NormalizeText(value).ToUpperInvariant();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // Cuts at the first space or address separator, so abc-7>apdw becomes ABC-7.
        var separator = text.IndexOfAny(new[] { ' ', '>', '<', ',', ':', ';' });
        if (separator >= 0)
        {
            text = text.Substring(0, separator);
        }

        return text.Trim();
    }

    private static string NormalizeViaPath(string? value)
    {
        var text = NormalizeText(value).ToUpperInvariant();
        if (text.Length == 0)
        {
            return string.Empty;
        }

        // Splits on commas and spaces and drops empties, so wide1-1, wide2-1 becomes
        // WIDE1-1,WIDE2-1.
        var parts = text
            .Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(item => item.Trim())
            .Where(item => item.Length > 0)
            .ToArray();

        return string.Join(",", parts);
    }

    private static string NormalizeType(string? value)
    {
        return NormalizeText(value).ToUpperInvariant();
    }

    private static string NormalizeText(string? value)
    {
        // Null, empty and whitespace-only input all collapse to an empty string, so every later
        // normalizer can skip null checks.
        return string.IsNullOrWhiteSpace(value) ? string.Empty : value.Trim();
    }
}
