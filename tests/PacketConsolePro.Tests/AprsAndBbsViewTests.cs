/*
 * Drives Form1's APRS and BBS views through TestProgram's reflection helpers, which reach private
 * fields and methods by name. A toolbar click plus a pump of the message loop swaps the chosen
 * view into mainContentHost. Each modal dialog is answered by a handler registered with
 * WhenDialogOpens before the click that opens it, because the click does not come back until that
 * dialog is closed. Results are read where the program leaves them: the outgoing frame queue, the
 * BBS database file, the message grid and the editor's text.
 */
using System.Reflection;

namespace PacketConsolePro.Tests;

/// <summary>
/// The APRS view (job 10) and the sysop side of the local BBS (job 12), opened from their toolbar
/// buttons and driven through their own buttons and dialogs.
/// </summary>
public class AprsAndBbsViewTests
{
    [Fact]
    public void AprsButtonOpensViewAndMessageTabQueuesAprsMessageToStation()
    {
        using Form1 form = TestProgram.StartMainWindow();
        // The sender of the queued frame comes from this field, as the expected From part N0TEST
        // shows.
        TestProgram.Set(form, "localCallsign", "N0TEST");

        ClickToolbar(form, "APRS");
        Assert.Same(TestProgram.Get<Control>(form, "aprsViewControl"), TestProgram.Get<Panel>(form, "mainContentHost").Controls[0]);

        // Registered ahead of the button click below, because the dialog is modal and the click
        // only returns once this handler has pressed Open.
        WhenDialogOpens("Direct RF APRS message", dialog =>
        {
            Find<TextBox>(dialog).First().Text = "n0dst-7";
            Find<Button>(dialog).First(b => b.Text == "Open").PerformClick();
        });
        TestProgram.Get<Button>(form, "aprsDirectMessageButton").PerformClick();

        TabPage tab = TestProgram.Get<TabControl>(form, "aprsMessageTabs").SelectedTab;
        // The station was typed as n0dst-7, so the tab title shows that the view upper-cases the
        // callsign.
        Assert.Equal("N0DST-7", tab.Text);
        Find<TextBox>(tab).Single(t => t.Name == "aprsOutgoingMessageTextBox").Text = "hello from test";
        Find<Button>(tab).Single(b => b.Name == "aprsSendMessageToRfButton").PerformClick();

        // Assert.Single fails if the send queued no frame or more than one.
        object frame = Assert.Single(TestProgram.QueuedFrames(form));
        // The info part is an APRS message: a colon, the addressee padded to nine characters
        // (N0DST-7 has seven, so two spaces follow), a colon, then the text.
        Assert.Equal("N0TEST>APREAL,WIDE1-1,WIDE2-1 UI :N0DST-7  :hello from test",
            $"{Property(frame, "From")}>{Property(frame, "To")},{Property(frame, "ViaPath")} {Property(frame, "Type")} {Property(frame, "Info")}");
    }

    [Fact]
    public void BbsButtonOpensViewListsNewMessageAndDeleteRemovesItFromDatabase()
    {
        // The BBS keeps bbs.db, its settings and texts in a temporary data folder.
        using TemporaryDataFolder dataFolder = new("pcp-bbsview-");
        // A GUID in the subject makes the plain-text searches of the database file and of the grid
        // match only this message.
        string subject = "Test " + Guid.NewGuid().ToString("N");
        using Form1 form = TestProgram.StartMainWindow();
        ClickToolbar(form, "BBS");
        Assert.Same(TestProgram.Get<Control>(form, "bbsViewControl"), TestProgram.Get<Panel>(form, "mainContentHost").Controls[0]);

        WhenDialogOpens("New BBS message", dialog =>
        {
            List<TextBox> boxes = Find<TextBox>(dialog).ToList(); // To, @BBS, Subject, Message
            boxes[0].Text = "N0DST";
            boxes[2].Text = subject;
            boxes[3].Text = "Hello BBS";
            Find<Button>(dialog).First(b => b.Text == "Store").PerformClick();
        });
        TestProgram.Get<Button>(form, "bbsNewMessageButton").PerformClick();

        // The path is asked of the program itself, so it follows the temporary data folder set up
        // above.
        string database = (string)TestProgram.Call(form, "ResolveBbsDatabasePath")!;
        // The file is read as text, so the check only needs the subject's characters to appear
        // somewhere in it.
        Assert.Contains(subject, File.ReadAllText(database));
        SelectMessage(form, subject);
        TestProgram.Get<Button>(form, "bbsDeleteButton").PerformClick(); // moves it to Trash

        ListBox folders = TestProgram.Get<ListBox>(form, "bbsFolderList");
        // The Trash entry is matched by the start of its text, so anything shown after the name
        // does not matter.
        folders.SelectedIndex = folders.Items.Cast<object>().ToList().FindIndex(item => item.ToString()!.StartsWith("Trash"));
        // The row is looked up again in the Trash folder's list, where the first delete put it.
        SelectMessage(form, subject);
        // A delete inside Trash asks for confirmation in a box titled BBS; ampersands are stripped
        // because a button text may carry a mnemonic marker, as in &Yes.
        WhenDialogOpens("BBS", box => Find<Button>(box).First(b => b.Text.Replace("&", "") == "Yes").PerformClick());
        TestProgram.Get<Button>(form, "bbsDeleteButton").PerformClick();

        // After the confirmed delete the subject must be gone from both the file and the grid
        // rows.
        Assert.DoesNotContain(subject, File.ReadAllText(database));
        Assert.DoesNotContain(TestProgram.Get<DataGridView>(form, "bbsMessageGrid").Rows.Cast<DataGridViewRow>(), row => (string)row.Cells["BbsSubject"].Value == subject);
    }

    [Fact]
    public void TextsFolderEditorTakesTypingAfterTerminalInputAndDialogHadFocus()
    {
        using TemporaryDataFolder dataFolder = new("pcp-bbstexts-");
        using Form1 form = TestProgram.StartMainWindow();
        // Keyboard focus starts in the terminal input, so the editor has to take it over from
        // another control.
        TestProgram.Get<TextBox>(form, "inputTextBox").Focus();
        ClickToolbar(form, "BBS");
        ListBox folders = TestProgram.Get<ListBox>(form, "bbsFolderList");
        folders.SelectedIndex = folders.Items.Count - 1; // the texts folder
        WhenDialogOpens("BBS settings", dialog => dialog.Close()); // the window has no keyboard focus after it
        Find<Button>(TestProgram.Get<Control>(form, "bbsViewControl")).Single(b => b.Text == "Settings").PerformClick();
        RichTextBox editor = TestProgram.Get<RichTextBox>(form, "bbsTextEditorBox");
        // WndProc is protected, so it is reached through reflection to feed the editor raw mouse
        // messages as if the user clicked it.
        MethodInfo windowProcedure = typeof(Control).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance)!;
        // wParam 1 marks the left button as down, and lParam packs y into the high word and x into
        // the low one: (10 << 16) | 10 is 655370, the point 10,10.
        foreach (int mouseMessage in new[] { 0x0201, 0x0202 }) // a click into it: WM_LBUTTONDOWN, WM_LBUTTONUP
            windowProcedure.Invoke(editor, new object[] { Message.Create(editor.Handle, mouseMessage, (IntPtr)1, (IntPtr)((10 << 16) | 10)) });

        // SendKeys.SendWait's own path, aimed at the main window: under Xvfb no window manager names an
        // active window for SendKeys. Mono hands the keys to the control that holds the keyboard focus.
        typeof(SendKeys).GetMethod("Parse", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { "typed" });
        // Parse leaves the parsed key events in SendKeys' private static queue, which is taken out
        // here.
        var keys = (System.Collections.Queue)typeof(SendKeys).GetField("keys", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!;
        // XplatUI.SendInput delivers the queued keys for the main form's handle, so no active
        // window has to be found first.
        typeof(Form).Assembly.GetType("System.Windows.Forms.XplatUI")!.GetMethod("SendInput", BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, new object[] { form.Handle, keys });
        // Emptied so that these events do not stay in the shared static queue for a later SendKeys
        // call.
        keys.Clear();
        // Pumping lets the injected key messages reach the focused editor before the check.
        TestProgram.Pump(300);

        // Only containment is checked, so other text already in the editor does not fail the test.
        Assert.Contains("typed", editor.Text);
    }

    private static void ClickToolbar(Form1 form, string text)
    {
        // Single throws unless exactly one toolbar item has this exact text.
        TestProgram.Get<ToolStrip>(form, "mainToolStrip").Items.Cast<ToolStripItem>().Single(item => item.Text == text).PerformClick();
        // The pause gives the message loop time to swap in and load the chosen view.
        TestProgram.Pump(300);
    }

    private static void SelectMessage(Form1 form, string subject)
    {
        DataGridView grid = TestProgram.Get<DataGridView>(form, "bbsMessageGrid");
        // Single fails if the subject is in no row or in several; making a cell of the row current
        // selects the message that the delete button acts on.
        DataGridViewRow row = grid.Rows.Cast<DataGridViewRow>().Single(r => (string)r.Cells["BbsSubject"].Value == subject);
        grid.CurrentCell = row.Cells["BbsSubject"];
    }

    /// <summary>Acts on the modal dialog with this title once the next button click opens it.</summary>
    private static void WhenDialogOpens(string title, Action<Form> act) => TestProgram.WhenFormOpens(f => f.Text == title && f.Visible, act);

    /// <summary>
    /// Descendants searches every level below the parent, so controls inside panels and tab pages
    /// are found.
    /// </summary>
    private static IEnumerable<T> Find<T>(Control parent) where T : Control => TestProgram.Descendants(parent).OfType<T>();

    /// <summary>
    /// Frames are handled as object and read by property name; if the property does not exist, the
    /// null-forgiving lookup throws a NullReferenceException.
    /// </summary>
    private static object? Property(object target, string name) => target.GetType().GetProperty(name)!.GetValue(target);
}
