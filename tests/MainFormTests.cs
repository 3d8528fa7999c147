/*
 * Drives the main window the way a user would and checks what it shows, what it writes and what it
 * answers. Open builds the window, replaces its message boxes with a recorder that answers Yes,
 * and waits until startup has settled. Pushes then travel through the loopback client in
 * ReceiverTest to the window's receiver. Settings, the language and the autorun value live outside
 * the window in the current user's registry, so Dispose removes the settings key and resets the
 * language. Tests don't run in parallel because these are shared.
 */
using System.Net;
using System.Net.Sockets;
using Microsoft.Win32;

namespace BluetoothReceiver.Tests;

public class MainFormTests : ReceiverTest
{
    /// <summary>
    /// Every window opened by Open, so Dispose can close it.
    /// </summary>
    private readonly List<MainForm> _windows = [];
    /// <summary>
    /// Text of each message box, in the order shown.
    /// </summary>
    private readonly List<string> _messages = [];

    /// <summary>
    /// Looks up the key in whatever language is current when it is called.
    /// </summary>
    private static string T(string key) => Localizer.Translate(key);

    /// <summary>Opens the window as Program does; its message boxes are recorded and answered Yes.</summary>
    private MainForm Open(MainForm? window = null)
    {
        window ??= new MainForm(false);
        // Records the message text and answers Yes instead of showing a modal box that would block
        // the test.
        window.ShowMessage = (text, _, _, _) => { _messages.Add(text); return DialogResult.Yes; };
        _windows.Add(window);
        window.Show();
        // Returns once starting has finished, whether the receiver ended up running or stopped.
        WaitFor(() => window.btnSwitch.Text != T("state.starting"));
        return window;
    }

    public override void Dispose()
    {
        _windows.ForEach(window => window.Close());
        // Removes saved settings so each test opens with defaults; false means no error if the key
        // is absent.
        Registry.CurrentUser.DeleteSubKeyTree(@"Software\BluetoothReceiver", false);
        Localizer.Current = UiLanguage.Portuguese;
        base.Dispose();
    }

    [Fact]
    public void PushedFileLandsInTheChosenFolderAndShowsInHistoryAndLog()
    {
        var window = Open();
        Assert.Equal(T("state.running"), window.btnSwitch.Text);
        window.SetSaveDirectory(Dir);
        Push("a.jpg", null, [1]);
        WaitFor(() => window.lstHistory.Items.Count == 1);
        Assert.True(File.Exists(Path.Combine(Dir, "a.jpg")));
        // The fifth column holds the status text.
        Assert.Equal(T("status.saved"), window.lstHistory.Items[0].SubItems[4].Text);
        Assert.Contains(Localizer.Format("log.done", Path.Combine(Dir, "a.jpg")), window.txtLog.Text);
        window.btnSwitch.PerformClick();
        Assert.Equal(T("state.stopped"), window.btnSwitch.Text);
    }

    [Fact]
    public void StartWhileThePortIsTakenOffersRetry()
    {
        // Holding the receiver's port makes the window's start attempt fail.
        var holder = new TcpListener(IPAddress.Loopback, Port);
        holder.Start();
        try
        {
            var window = Open();
            // Exactly one message box is expected, and only the first line of its text is
            // compared.
            Assert.StartsWith(T("msg.startfail").Split('\n')[0], Assert.Single(_messages));
            Assert.True(window.btnRetry.Visible);
            Assert.Equal(T("state.stopped"), window.btnSwitch.Text);
        }
        finally { holder.Stop(); }
    }

    [Fact]
    public void FormatBoxesDecideWhatIsAccepted()
    {
        var window = Open();
        window.SetSaveDirectory(Dir);
        // With images off, a jpg is refused with 0xCF while PDF stays accepted; the other-formats
        // box matches ".DOCX" and "odt" in either case, with or without a dot, split at the
        // semicolon.
        window.chkImages.Checked = false;
        window.txtOther.Text = ".DOCX; odt";
        Assert.Equal(0xCF, Push("a.jpg", null, [1]));
        Assert.Equal(0xA0, Push("b.pdf", null, [1]));
        Assert.Equal(0xA0, Push("c.docx", null, [1]));
        Assert.Equal(0xA0, Push("d.odt", null, [1]));
    }

    [Fact]
    public void LanguageSwitchRetextsTheWindowAndSettingsAreKept()
    {
        var window = Open();
        window.SetSaveDirectory(Dir);
        window.chkPdf.Checked = false;
        window.txtOther.Text = "docx";
        // Index 1 selects Chinese, as the assertions below show.
        window.cmbLanguage.SelectedIndex = 1;
        Assert.Equal(Localizer.TranslateIn("state.running", UiLanguage.Chinese), window.btnSwitch.Text);
        Assert.Equal(Localizer.TranslateIn("col.file", UiLanguage.Chinese), window.lstHistory.Columns[2].Text);
        window.Close();
        // Resetting to Portuguese means the next window can only show Chinese if the choice was
        // saved.
        Localizer.Current = UiLanguage.Portuguese;

        var next = Open();
        Assert.Equal(UiLanguage.Chinese, Localizer.Current);
        Assert.Equal((Dir, false, "docx"), (next.txtDir.Text, next.chkPdf.Checked, next.txtOther.Text));
    }

    [Fact]
    public void AutorunButtonAddsAndRemovesTheRunValue()
    {
        using var run = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run");
        // Starts from a known state with no Run value.
        run.DeleteValue("BluetoothReceiver", false);
        var window = Open();
        window.btnAutorun.PerformClick();
        // Registry.GetValue takes the full key name, including the HKEY_CURRENT_USER root, from
        // run.Name.
        Assert.EndsWith("--autorun", (string)Registry.GetValue(run.Name, "BluetoothReceiver", null));
        Assert.Equal(T("btn.autorun.on"), window.btnAutorun.Text);
        window.btnAutorun.PerformClick();
        Assert.Null(Registry.GetValue(run.Name, "BluetoothReceiver", null));
        Assert.Equal(T("btn.autorun.off"), window.btnAutorun.Text);
    }

    [Fact]
    public void AutorunStartOpensMinimizedAndReceives()
    {
        // true takes the autorun path.
        var window = new MainForm(true);
        Assert.Equal(FormWindowState.Minimized, window.WindowState); // read before Xvfb, which has no window manager, shows it
        Open(window);
        Assert.Contains(T("log.autorun.boot"), window.txtLog.Text);
        Assert.Equal(T("state.running"), window.btnSwitch.Text);
    }

    [Fact]
    public void ShortcutPointsAtTheExecutable()
    {
        var desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        // The desktop folder may not exist on the test machine.
        Directory.CreateDirectory(desktop);
        Open().btnShortcut.PerformClick();
        var shortcut = Path.Combine(desktop, "BluetoothReceiver.url");
        // The shortcut is an internet shortcut whose URL line is the file URI of the assembly.
        Assert.Contains("URL=" + new Uri(typeof(MainForm).Assembly.Location).AbsoluteUri, File.ReadAllLines(shortcut));
        File.Delete(shortcut);
    }

    [Fact]
    public void SavingTheNameChecksItAndTellsTheElevatedRunsOutcome()
    {
        var window = Open();
        var current = window.txtName.Text;
        // Whitespace only, 249 characters (one more than the 248 the message names), and the
        // unchanged name should each be refused with a message.
        foreach (var name in new[] { " ", new string('x', 249), current })
        {
            window.txtName.Text = name;
            window.SaveNameAsync().Wait();
        }
        Assert.Equal([T("msg.name.empty"), Localizer.Format("msg.name.toolong", 248), T("msg.name.same")], _messages);

        _messages.Clear();
        // A random suffix makes the name differ from the current one.
        window.txtName.Text = "Sala " + Guid.NewGuid().ToString("N").Substring(0, 6);
        var save = window.SaveNameAsync();
        // WaitFor keeps pumping UI messages while the save is in progress.
        WaitFor(() => save.IsCompleted);
        Assert.Equal(Localizer.Format("msg.name.ok", window.txtName.Text), _messages.Last());

        // Without a radio to restart, the name is written but a reboot is needed.
        Environment.SetEnvironmentVariable("BT_STANDIN_RADIO", "none");
        Assert.Equal(3010, BluetoothNameHelper.ApplyElevated(@"STANDIN\BTH_ADAPTER\0", current));
        // Cleared so later tests run with no radio setting.
        Environment.SetEnvironmentVariable("BT_STANDIN_RADIO", null);
    }
}
