using System.Diagnostics;
using System.Reflection;
using System.Text;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PacketConsolePro.Tests;

/// <summary>
/// Starts the main window as Program.Main does, and reaches Form1's private members for the tests.
/// </summary>
internal static class TestProgram
{
    private const BindingFlags Members = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

    static TestProgram()
    {
        try
        {
            ApplicationConfiguration.Initialize();
        }
        catch (InvalidOperationException)
        {
            // Another test created a window first; text rendering is then already fixed.
        }
    }

    internal static Form1 StartMainWindow()
    {
        var form = new Form1();
        form.Show();
        Pump(1000);
        return form;
    }

    internal static void Pump(int milliseconds)
    {
        DateTime until = DateTime.UtcNow.AddMilliseconds(milliseconds);
        do
        {
            Application.DoEvents();
            Thread.Sleep(10);
        }
        while (DateTime.UtcNow < until);
    }

    /// <summary>Pumps the message loop until the condition holds or the time is up; returns whether it holds.</summary>
    internal static bool PumpUntil(Func<bool> condition, int milliseconds)
    {
        Stopwatch watch = Stopwatch.StartNew();
        while (watch.ElapsedMilliseconds < milliseconds)
        {
            if (condition())
                return true;
            Pump(10);
        }
        return condition();
    }

    internal static T Get<T>(object target, string name)
    {
        Type type = target.GetType();
        FieldInfo? field = type.GetField(name, Members);
        return (T)(field != null ? field.GetValue(target) : type.GetProperty(name, Members)!.GetValue(target))!;
    }

    internal static void Set(object target, string name, object? value) => target.GetType().GetField(name, Members)!.SetValue(target, value);

    internal static object? Call(object target, string name, params object?[] arguments)
    {
        MethodInfo method = target.GetType().GetMethods(Members).Single(m => m.Name == name && m.GetParameters().Length == arguments.Length);
        return method.Invoke(target, arguments);
    }

    /// <summary>The file of this name beside the program, where it keeps its settings, heard.db and logs.</summary>
    internal static string BesideProgram(string name) => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name);

    /// <summary>
    /// A timer that is never wired stands in for the transmit timer, so queued frames stay in the
    /// outgoing queue, which every frame passes, where the test reads them.
    /// </summary>
    internal static void HoldTransmitTimer(Form1 form) => Set(form, "transmitTimer", new System.Windows.Forms.Timer());

    /// <summary>The frames in the outgoing transmit queue, oldest first.</summary>
    internal static List<object> QueuedFrames(Form1 form) => Get<System.Collections.IEnumerable>(form, "outgoingTransmitQueue").Cast<object>().ToList();

    /// <summary>Takes the frames queued so far, each as describe writes it, and empties the queue.</summary>
    internal static List<string> TakeQueuedFrames(Form1 form, Func<object, string> describe)
    {
        List<string> frames = QueuedFrames(form).Select(describe).ToList();
        Call(form, "ClearOutgoingTransmitQueue");
        return frames;
    }

    /// <summary>An AX.25 address: the callsign padded to six characters, each shifted left one bit, then the SSID byte.</summary>
    internal static byte[] Ax25Address(string callsign, byte ssidByte) =>
        callsign.PadRight(6).Select(c => (byte)(c << 1)).Append(ssidByte).ToArray();

    /// <summary>
    /// An AX.25 frame as the modem hands it over: the addresses (an SSID after a dash), the control
    /// byte and, with info, PID F0 and the info text.
    /// </summary>
    internal static byte[] Ax25Frame(string from, string to, byte control, string? info = null)
    {
        var frame = new List<byte>(AddressWithSsid(to, false));
        frame.AddRange(AddressWithSsid(from, true));
        frame.Add(control);
        if (info != null)
        {
            frame.Add(0xF0);
            frame.AddRange(Encoding.ASCII.GetBytes(info));
        }
        return frame.ToArray();
    }

    private static byte[] AddressWithSsid(string call, bool last)
    {
        string[] parts = call.Split('-');
        return Ax25Address(parts[0], (byte)(0x60 | ((parts.Length > 1 ? int.Parse(parts[1]) : 0) << 1) | (last ? 1 : 0)));
    }

    /// <summary>Every control inside the parent, each followed by the controls inside it.</summary>
    internal static IEnumerable<Control> Descendants(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));

    /// <summary>Clicks the button with this text among the parent's own controls.</summary>
    internal static void Press(Control parent, string button) => parent.Controls.OfType<Button>().Single(b => b.Text == button).PerformClick();

    /// <summary>
    /// Acts on the first open window that matches once there is one; a timer on the message loop
    /// looks for it, so the click that shows a modal dialog comes after this call.
    /// </summary>
    internal static void WhenFormOpens(Func<Form, bool> match, Action<Form> act)
    {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (sender, e) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(match);
            if (dialog == null)
                return;
            timer.Dispose();
            act(dialog);
        };
        timer.Start();
    }

    /// <summary>Acts on the next modal dialog that is not one of the windows already open.</summary>
    internal static void WhenDialogOpens(Form[] openWindows, Action<Form> act) => WhenFormOpens(f => f.Modal && !openWindows.Contains(f), act);

    /// <summary>Acts on the next modal dialog the program shows over the main window.</summary>
    internal static void WhenDialogOpens(Form mainWindow, Action<Form> act) => WhenDialogOpens(new[] { mainWindow }, act);

    /// <summary>
    /// Opens a modal dialog with openDialog and acts on the dialog with this title; what fails
    /// inside the dialog closes it and is thrown once openDialog returns.
    /// </summary>
    internal static void WhileDialogOpen(Action openDialog, string title, Action<Form> act)
    {
        Exception? failure = null;
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            Form? dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Text == title);
            if (dialog == null)
                return;
            timer.Stop();
            try { act(dialog); }
            catch (Exception ex) { failure = ex; dialog.Close(); }
        };
        timer.Start();
        openDialog();
        if (failure != null)
            throw failure;
    }
}

/// <summary>
/// Files the program writes: their content (or that there is none) is taken when the test starts,
/// and on Dispose the content is put back, or the file deleted where there was none.
/// </summary>
internal sealed class KeptFiles : IDisposable
{
    private readonly Dictionary<string, byte[]?> savedFiles = new();

    /// <param name="deleteNow">Whether the test starts without the files.</param>
    internal KeptFiles(bool deleteNow, IEnumerable<string> paths)
    {
        foreach (string path in paths)
        {
            Keep(path);
            if (deleteNow)
                File.Delete(path);
        }
    }

    /// <summary>The files of these names beside the program.</summary>
    internal static KeptFiles BesideProgram(bool deleteNow, params string[] names) => new(deleteNow, names.Select(TestProgram.BesideProgram));

    /// <summary>
    /// weltatec.cfg, weltatec.cfg.bak, heard.db and the other files named beside the program, and
    /// weltatec.cfg in Application.StartupPath, where the GPS settings go under the test host; the
    /// test starts without them.
    /// </summary>
    internal static KeptFiles SettingsAndHeardDatabase(params string[] otherNames) =>
        new(deleteNow: true, new[] { "weltatec.cfg", "weltatec.cfg.bak", "heard.db" }.Concat(otherNames).Select(TestProgram.BesideProgram)
            .Append(Path.Combine(Application.StartupPath, "weltatec.cfg")).Distinct());

    /// <summary>Keeps one more file as it is now; one that does not exist yet is deleted on Dispose.</summary>
    internal void Keep(string path) => savedFiles[path] = File.Exists(path) ? File.ReadAllBytes(path) : null;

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
}

/// <summary>
/// Points the local application data folder (XDG_DATA_HOME under Mono), where the program keeps
/// bbs.db, the BBS settings and texts and its diagnostic logs, at a new temporary folder; on
/// Dispose the variable is put back and the folder deleted.
/// </summary>
internal sealed class TemporaryDataFolder : IDisposable
{
    private readonly string? savedDataHome = Environment.GetEnvironmentVariable("XDG_DATA_HOME");

    internal TemporaryDataFolder(string namePrefix)
    {
        Folder = Path.Combine(Path.GetTempPath(), namePrefix + Guid.NewGuid().ToString("N"));
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Folder);
    }

    internal string Folder { get; }

    /// <summary>The program's own folder in it.</summary>
    internal string WeltaTecFolder => Path.Combine(Folder, "WeltaTec");

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", savedDataHome);
        if (Directory.Exists(Folder))
            Directory.Delete(Folder, true);
    }
}
