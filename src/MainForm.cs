/*
 * Builds a Windows Forms window entirely in code around one ObexServer. The constructor lays out
 * the controls, loads saved settings from the current user's registry key, attaches handlers and
 * starts receiving once the form loads. Server callbacks arrive on other threads and go through
 * OnUi, where they update a per-connection row map shown in the transfers list and put finished
 * files at the top of the history view. Every visible text is a Localizer key recorded when its
 * control is created, so ApplyTexts can redraw the whole window after a language change. Settings
 * are written back as soon as they change, and renaming the adapter is handed to an elevated copy
 * of the executable whose exit code decides which message is shown.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using Microsoft.Win32;
using Windows.Devices.Bluetooth;
using Windows.Devices.Enumeration;
using Windows.Devices.Radios;

namespace BluetoothReceiver;

/// <summary>
/// 主窗口：接收开关、接收设置、当前传输、接收记录和日志。控件在代码中创建，文字全部来自 Localizer。
/// </summary>
public sealed class MainForm : Form
{
    private const string SettingsKey = @"Software\BluetoothReceiver";
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "BluetoothReceiver";
    // Windows keeps at most 248 bytes of a Bluetooth local name.
    private const int MaxNameBytes = 248;
    /// <summary>
    /// Lower-case with a leading dot, the form Path.GetExtension gives; UpdateFormats puts them in
    /// a case-insensitive set, so ".JPG" matches too.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg", ".jpeg", ".png", ".bmp", ".gif", ".webp", ".heic", ".heif", ".tif", ".tiff"];
    private static readonly string ExePath = typeof(MainForm).Assembly.Location;
    /// <summary>
    /// Localizer keys of the five history columns, in column order; ApplyTexts indexes
    /// lstHistory.Columns with this array, so it must stay as long as the widths list in the
    /// constructor.
    /// </summary>
    private static readonly string[] Columns = ["col.time", "col.device", "col.file", "col.size", "col.status"];

    private readonly ObexServer _server = new();
    private readonly bool _autoRun;
    /// <summary>
    /// Each control created with a text key, so ApplyTexts can set its text again in the current
    /// language.
    /// </summary>
    private readonly List<(Control Control, string Key)> _texts = [];
    /// <summary>
    /// Live connections by the server's connection id; an entry is added on DeviceConnected and
    /// removed four seconds after DeviceDisconnected.
    /// </summary>
    private readonly Dictionary<int, TransferRow> _rows = [];
    private readonly ToolTip _tips = new();
    private readonly ToolStripMenuItem _menuOpen, _menuShow, _menuClear;
    internal readonly Button btnSwitch, btnRetry, btnAutorun, btnShortcut, btnSaveName;
    internal readonly Label lblService, lblRadio, lblAddress;
    internal readonly ComboBox cmbLanguage;
    internal readonly TextBox txtDir, txtOther, txtName, txtLog;
    internal readonly CheckBox chkImages, chkPdf;
    internal readonly ListBox lstTransfers;
    internal readonly ListView lstHistory;
    private string _saveDir;
    /// <summary>
    /// Extensions the server's file filter accepts; UpdateFormats replaces the whole set rather
    /// than changing the one in use.
    /// </summary>
    private HashSet<string> _accepted = [];
    /// <summary>
    /// Localizer key of the radio line; ShowState translates it each time, so a later language
    /// switch still applies.
    /// </summary>
    private string _radioKey = "radio.off";
    /// <summary>
    /// True while StartReceivingAsync runs; the switch button ignores clicks then, and ShowState
    /// shows the starting look.
    /// </summary>
    private bool _starting;
    private int _attempts;
    private BluetoothAdapter? _adapter;
    /// <summary>
    /// _adapterName is the name last read from Windows and is used to refuse an unchanged name;
    /// _address is the formatted Bluetooth address.
    /// </summary>
    private string _adapterName = "", _address = "";

    /// <summary>Every message box goes through here, so tests can answer it.</summary>
    internal Func<string, string, MessageBoxButtons, MessageBoxIcon, DialogResult> ShowMessage = MessageBox.Show;

    /// <summary>
    /// Holds a row's text as a key plus arguments, not a finished string, so ShowTransfers can
    /// format it again after a language switch; Files counts files saved on that connection.
    /// </summary>
    private sealed class TransferRow(string device)
    {
        public readonly string Device = device;
        public string Key = "row.waiting";
        public object[] Args = [];
        public int Files;
    }

    public MainForm(bool autoRun)
    {
        _autoRun = autoRun;
        Size = new Size(960, 760);
        StartPosition = FormStartPosition.CenterScreen;
        if (autoRun) WindowState = FormWindowState.Minimized;

        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1 };
        // Five rows, filled in the order controls are added: switch group, settings group,
        // transfers group, then history and log sharing the rest 60/40.
        foreach (var height in new[] { 80, 150, 110 }) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 60));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 40));
        Controls.Add(layout);

        var state = Group(layout, "grp.switch");
        btnSwitch = Add(state, new Button { AutoSize = true, Font = new Font(Font.FontFamily, 11, FontStyle.Bold) });
        btnRetry = Add(state, new Button { AutoSize = true, Visible = false }, "btn.retry");
        lblService = Add(state, new Label { AutoSize = true });
        state.SetFlowBreak(lblService, true);
        lblRadio = Add(state, new Label { AutoSize = true });
        Add(state, new Label { AutoSize = true }, "lang.label");
        cmbLanguage = Add(state, new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList });
        // The item order must follow the UiLanguage values, because the selected index and the
        // language are cast into each other in both directions.
        cmbLanguage.Items.AddRange([Localizer.TranslateIn("lang.name", UiLanguage.Portuguese), Localizer.TranslateIn("lang.name", UiLanguage.Chinese)]);

        var settings = Group(layout, "grp.settings");
        Add(settings, new Label { AutoSize = true }, "lbl.dir");
        txtDir = Add(settings, new TextBox { Width = 420 });
        var browse = Add(settings, new Button { AutoSize = true }, "btn.browse");
        var openDir = Add(settings, new Button { AutoSize = true }, "btn.opendir");
        settings.SetFlowBreak(openDir, true);
        Add(settings, new Label { AutoSize = true }, "lbl.formats");
        chkImages = Add(settings, new CheckBox { AutoSize = true }, "chk.images");
        chkPdf = Add(settings, new CheckBox { AutoSize = true }, "chk.pdf");
        Add(settings, new Label { AutoSize = true }, "lbl.other");
        settings.SetFlowBreak(txtOther = Add(settings, new TextBox { Width = 160 }), true);
        Add(settings, new Label { AutoSize = true }, "lbl.btname");
        txtName = Add(settings, new TextBox { Width = 220 });
        btnSaveName = Add(settings, new Button { AutoSize = true, Enabled = false }, "btn.savename");
        settings.SetFlowBreak(lblAddress = Add(settings, new Label { AutoSize = true }), true);
        btnAutorun = Add(settings, new Button { AutoSize = true });
        btnShortcut = Add(settings, new Button { AutoSize = true }, "btn.shortcut");

        // The group box carries the text key; the list inside it fills the box.
        lstTransfers = Add(Add(layout, new GroupBox { Dock = DockStyle.Fill }, "grp.transfers"), new ListBox { Dock = DockStyle.Fill });

        lstHistory = Add(layout, new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true });
        // Headers are set later by ApplyTexts; the fifth column holds the status text, which
        // ApplyTexts also rewrites for each item.
        foreach (var width in new[] { 80, 160, 300, 90, 240 }) lstHistory.Columns.Add("", width);
        lstHistory.ContextMenuStrip = new ContextMenuStrip();
        // Explorer given a file path opens the file with its default program; the /select form
        // below opens the folder with the file highlighted.
        _menuOpen = new ToolStripMenuItem("", null, (_, _) => Shell($"\"{SelectedRecord()?.SavedPath}\""));
        _menuShow = new ToolStripMenuItem("", null, (_, _) => Shell($"/select,\"{SelectedRecord()?.SavedPath}\""));
        _menuClear = new ToolStripMenuItem("", null, (_, _) => lstHistory.Items.Clear());
        lstHistory.ContextMenuStrip.Items.AddRange([_menuOpen, _menuShow, _menuClear]);
        // Open and show are disabled when nothing is selected or the selected record has no
        // SavedPath; clear stays enabled.
        lstHistory.ContextMenuStrip.Opening += (_, _) => _menuOpen.Enabled = _menuShow.Enabled = SelectedRecord()?.SavedPath != null;
        txtLog = Add(layout, new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical });

        // Kept settings are read before the handlers below are attached, so loading saves nothing.
        using (var key = Registry.CurrentUser.OpenSubKey(SettingsKey))
        {
            txtDir.Text = _saveDir = key?.GetValue("SaveDirectory") as string
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "Bluetooth");
            // A missing key or value gives null, which is not 0, so both boxes start checked; only
            // a stored 0 unchecks them.
            chkImages.Checked = !Equals(key?.GetValue("Images"), 0);
            chkPdf.Checked = !Equals(key?.GetValue("Pdf"), 0);
            txtOther.Text = key?.GetValue("OtherFormats") as string ?? "";
            // A missing or unknown language name leaves Localizer.Current as it was.
            if (Enum.TryParse(key?.GetValue("Language") as string, out UiLanguage language)) Localizer.Current = language;
        }
        cmbLanguage.SelectedIndex = (int)Localizer.Current;
        // Called directly because txtOther's TextChanged handler is not attached yet.
        UpdateFormats();
        ApplyTexts();

        // A click during a start does nothing, so two starts cannot overlap.
        btnSwitch.Click += (_, _) => { if (_server.IsRunning) StopReceiving(); else if (!_starting) _ = StartReceivingAsync(); };
        btnRetry.Click += (_, _) => _ = StartReceivingAsync();
        cmbLanguage.SelectedIndexChanged += (_, _) => { Localizer.Current = (UiLanguage)cmbLanguage.SelectedIndex; ApplyTexts(); SaveSettings(); };
        // Acts only when the text was edited, so merely moving focus through the box saves
        // nothing.
        txtDir.Leave += (_, _) => { if (txtDir.Text != _saveDir) SetSaveDirectory(txtDir.Text); };
        browse.Click += (_, _) => BrowseFolder();
        openDir.Click += (_, _) => Shell($"\"{_saveDir}\"");
        chkImages.CheckedChanged += OnFormatChecked;
        chkPdf.CheckedChanged += OnFormatChecked;
        txtOther.TextChanged += (_, _) => { UpdateFormats(); SaveSettings(); };
        btnSaveName.Click += async (_, _) => await SaveNameAsync();
        btnAutorun.Click += (_, _) => SetAutorun(!IsAutorun);
        btnShortcut.Click += (_, _) => CreateShortcut();

        // Server events arrive on socket threads and are handed to the UI thread.
        _server.GetSaveDirectory = () => _saveDir;
        // Reads _accepted on each call, so a format change applies to the next file without
        // restarting the server.
        _server.FileFilter = name => _accepted.Contains(Path.GetExtension(name));
        _server.Log += line => OnUi(() => AppendLog(line));
        // A reused id replaces its old row.
        _server.DeviceConnected += (id, device) => OnUi(() => { _rows[id] = new TransferRow(device); ShowTransfers(); });
        // A negative total selects the progress text without a total.
        _server.Progress += (id, file, received, total) => OnUi(() =>
            SetRow(id, total < 0 ? "row.progress.nototal" : "row.progress", file, FormatSize(received), FormatSize(total)));
        _server.Completed += (id, record) => OnUi(() => OnCompleted(id, record));
        _server.DeviceDisconnected += id => OnUi(() => OnDisconnected(id));

        // Starting in Load rather than in the constructor means the window handle exists, so OnUi
        // does not drop the first server events.
        Load += async (_, _) =>
        {
            if (_autoRun) AppendLog(T("log.autorun.boot"));
            await StartReceivingAsync();
        };
        FormClosing += (_, _) => _server.Stop();
    }

    private static string T(string key) => Localizer.Translate(key);

    /// <summary>
    /// Adds the control to its parent, records its text key when one is given, and returns the
    /// control so calls can be nested.
    /// </summary>
    private TControl Add<TControl>(Control parent, TControl control, string? key = null) where TControl : Control
    {
        parent.Controls.Add(control);
        if (key != null) _texts.Add((control, key));
        return control;
    }

    /// <summary>
    /// Returns the flow panel inside a new group box; the key titles the group box.
    /// </summary>
    private FlowLayoutPanel Group(Control parent, string key)
        => Add(Add(parent, new GroupBox { Dock = DockStyle.Fill }, key), new FlowLayoutPanel { Dock = DockStyle.Fill });

    private void OnUi(Action action)
    {
        // BeginInvoke needs a window handle, so actions arriving before the handle exists or after
        // disposal are dropped; the caller does not wait for the UI thread.
        if (IsHandleCreated && !IsDisposed) BeginInvoke(action);
    }

    /// <summary>
    /// The text is already translated; only the caption is passed as a key.
    /// </summary>
    private DialogResult Message(string text, string captionKey, MessageBoxIcon icon, MessageBoxButtons buttons = MessageBoxButtons.OK)
        => ShowMessage(text, T(captionKey), buttons, icon);

    private static void Shell(string arguments) => Process.Start("explorer.exe", arguments);

    /// <summary>Sets every text of the window from Localizer, again after a language switch.</summary>
    internal void ApplyTexts()
    {
        Text = T("app.title");
        foreach (var (control, key) in _texts) control.Text = T(key);
        for (int i = 0; i < Columns.Length; i++) lstHistory.Columns[i].Text = T(Columns[i]);
        // Rewrites each history item's status column from the record kept in its Tag.
        foreach (ListViewItem item in lstHistory.Items) item.SubItems[4].Text = StatusText((ReceiveRecord)item.Tag);
        _menuOpen.Text = T("menu.open");
        _menuShow.Text = T("menu.show");
        _menuClear.Text = T("menu.clear");
        _tips.SetToolTip(btnAutorun, T("tip.autorun"));
        _tips.SetToolTip(btnShortcut, T("tip.shortcut"));
        _tips.SetToolTip(txtName, T("tip.btname"));
        btnAutorun.Text = T(IsAutorun ? "btn.autorun.on" : "btn.autorun.off");
        lblAddress.Text = Localizer.Format("lbl.btaddr", _address);
        ShowState();
        ShowTransfers();
    }

    private void ShowState()
    {
        // Starting is checked before running, so the button keeps the starting look until
        // StartReceivingAsync ends.
        btnSwitch.Text = T(_starting ? "state.starting" : _server.IsRunning ? "state.running" : "state.stopped");
        btnSwitch.ForeColor = _starting ? Color.DarkOrange : _server.IsRunning ? Color.ForestGreen : Color.Firebrick;
        lblService.Text = T(_server.IsRunning ? "svc.on" : "svc.off");
        lblRadio.Text = T(_radioKey);
    }

    internal void AppendLog(string line) => txtLog.AppendText($"{DateTime.Now:HH:mm:ss}  {line}{Environment.NewLine}");

    /// <summary>Checks the adapter, turns its radio on if needed, then starts the OBEX server.</summary>
    internal async Task StartReceivingAsync()
    {
        // The starting state is shown and retry hidden before any await, so the change is visible
        // at once.
        _starting = true;
        btnRetry.Visible = false;
        ShowState();
        try
        {
            await ReadAdapterAsync();
            if (_adapter is null)
            {
                _radioKey = "radio.none";
                AppendLog(T("log.noadapter"));
                Message(T("msg.noadapter"), "msg.error", MessageBoxIcon.Error);
                return;
            }
            var radio = await _adapter.GetRadioAsync();
            if (radio.State != RadioState.On)
            {
                AppendLog(T("log.turningon"));
                // If Windows refuses to turn the radio on, the start ends without showing the
                // retry button.
                if (await radio.SetStateAsync(RadioState.On) != RadioAccessStatus.Allowed)
                {
                    _radioKey = "radio.off";
                    Message(T("msg.radiofail"), "msg.error", MessageBoxIcon.Error);
                    return;
                }
            }
            _radioKey = "radio.on";
            // Counted just before StartAsync, so the failure log shows which attempt failed, e.g.
            // 1 and then 2 after a retry; only a successful start resets it.
            _attempts++;
            await _server.StartAsync();
            _attempts = 0;
        }
        catch (Exception ex)
        {
            // Any exception from reading the adapter, from the radio or from the server start
            // lands here and offers a retry.
            AppendLog(Localizer.Format("log.startfail", _attempts, ex.Message));
            btnRetry.Visible = true;
            Message(Localizer.Format("msg.startfail", ex.Message), "msg.error", MessageBoxIcon.Error);
        }
        finally
        {
            // Reset in finally, so the switch works again whatever the outcome.
            _starting = false;
            ShowState();
        }
    }

    private void StopReceiving()
    {
        _server.Stop();
        ShowState();
    }

    private async Task ReadAdapterAsync()
    {
        _adapter = await BluetoothAdapter.GetDefaultAsync();
        // The save-name button is only usable with an adapter present.
        btnSaveName.Enabled = _adapter != null;
        if (_adapter is null) return;
        // Replaces any unsaved edit in the name box with the name Windows reports now.
        _adapterName = txtName.Text = (await DeviceInformation.CreateFromIdAsync(_adapter.DeviceId)).Name;
        var address = _adapter.BluetoothAddress;
        // Takes the low 48 bits as six bytes, most significant first: 0x0123456789AB gives
        // 01:23:45:67:89:AB.
        _address = string.Join(":", Enumerable.Range(0, 6).Select(i => (address >> (40 - 8 * i) & 0xFF).ToString("X2")));
        lblAddress.Text = Localizer.Format("lbl.btaddr", _address);
    }

    private void ShowTransfers()
    {
        // BeginUpdate and EndUpdate stop the list from redrawing for each item while it is rebuilt
        // from _rows.
        lstTransfers.BeginUpdate();
        lstTransfers.Items.Clear();
        if (_rows.Count == 0) lstTransfers.Items.Add(T("transfers.idle"));
        foreach (var row in _rows.Values) lstTransfers.Items.Add($"{row.Device}    {Localizer.Format(row.Key, row.Args)}");
        lstTransfers.EndUpdate();
    }

    private void SetRow(int id, string key, params object[] args)
    {
        // Events for a row already removed, for instance by the disconnect timer, are ignored.
        if (!_rows.TryGetValue(id, out var row)) return;
        row.Key = key;
        row.Args = args;
        ShowTransfers();
    }

    private void OnCompleted(int id, ReceiveRecord record)
    {
        // Newest first; the record goes in Tag for the context menu and for ApplyTexts.
        lstHistory.Items.Insert(0, new ListViewItem([record.Time.ToString("HH:mm:ss"), record.Device, record.FileName,
            record.Size < 0 ? "" : FormatSize(record.Size), StatusText(record)]) { Tag = record });
        // A saved file adds one to the row's count, so the third saved file passes 3; any other
        // outcome shows the rejected or failed text, and SetRow ignores a row that is gone.
        if (record.Status == ReceiveStatus.Saved && _rows.TryGetValue(id, out var row))
            SetRow(id, "row.done", record.FileName, ++row.Files);
        else
            SetRow(id, record.Status == ReceiveStatus.Rejected ? "row.rejected" : "row.failed", record.FileName);
    }

    private void OnDisconnected(int id)
    {
        SetRow(id, "row.disconnected");
        // The row stays a few seconds so the outcome can still be read.
        var timer = new System.Windows.Forms.Timer { Interval = 4000 };
        // The timer disposes itself in its first tick, so it fires once; as a Forms timer it ticks
        // on the UI thread like the other row changes.
        timer.Tick += (_, _) =>
        {
            timer.Dispose();
            _rows.Remove(id);
            ShowTransfers();
        };
        timer.Start();
    }

    private static string StatusText(ReceiveRecord record) => record.Status switch
    {
        ReceiveStatus.Saved => T("status.saved"),
        ReceiveStatus.Rejected => Localizer.Format("status.rejected", record.ReasonText),
        _ => Localizer.Format("status.failed", record.ReasonText),
    };

    /// <summary>
    /// Binary units with at most one decimal: 500 gives "500 B", 1536 gives "1.5 KB" and 3145728
    /// gives "3 MB".
    /// </summary>
    private static string FormatSize(long bytes) => bytes < 1024 ? $"{bytes} B"
        : bytes < 1024 * 1024 ? $"{bytes / 1024.0:0.#} KB" : $"{bytes / (1024.0 * 1024):0.#} MB";

    /// <summary>
    /// First selected item's record, or null when nothing is selected.
    /// </summary>
    private ReceiveRecord? SelectedRecord() => lstHistory.SelectedItems.Count > 0 ? (ReceiveRecord)lstHistory.SelectedItems[0].Tag : null;

    private void SaveSettings()
    {
        // All five values are written each time, so any single change stores the whole current
        // state.
        using var key = Registry.CurrentUser.CreateSubKey(SettingsKey);
        key.SetValue("SaveDirectory", _saveDir);
        key.SetValue("Images", chkImages.Checked ? 1 : 0);
        key.SetValue("Pdf", chkPdf.Checked ? 1 : 0);
        key.SetValue("OtherFormats", txtOther.Text);
        key.SetValue("Language", Localizer.Current.ToString());
    }

    /// <summary>Uses the folder if it is a valid path that can be created; else says so and keeps the old one.</summary>
    internal void SetSaveDirectory(string path)
    {
        try
        {
            // A relative path is resolved against the current directory; CreateDirectory also
            // succeeds when the folder already exists.
            path = Path.GetFullPath(path);
            Directory.CreateDirectory(path);
            txtDir.Text = _saveDir = path;
            SaveSettings();
        }
        catch (Exception)
        {
            // Puts the last good folder back in the box; the message shows the path as far as it
            // was resolved.
            txtDir.Text = _saveDir;
            Message(Localizer.Format("msg.baddir", path), "msg.error", MessageBoxIcon.Error);
        }
    }

    private void BrowseFolder()
    {
        using var dialog = new FolderBrowserDialog { Description = T("dlg.dir"), SelectedPath = _saveDir };
        if (dialog.ShowDialog(this) == DialogResult.OK) SetSaveDirectory(dialog.SelectedPath);
    }

    private void OnFormatChecked(object? sender, EventArgs e)
    {
        // At least one format must stay checked: the box just unchecked is checked again, which
        // raises CheckedChanged once more with a box checked, and that nested call updates and
        // saves.
        if (!chkImages.Checked && !chkPdf.Checked)
        {
            Message(T("msg.noformat"), "msg.info", MessageBoxIcon.Information);
            ((CheckBox)sender!).Checked = true;
            return;
        }
        UpdateFormats();
        SaveSettings();
    }

    /// <summary>The extensions that the server accepts, from the format boxes.</summary>
    private void UpdateFormats()
    {
        var accepted = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        if (chkImages.Checked) accepted.UnionWith(ImageExtensions);
        if (chkPdf.Checked) accepted.Add(".pdf");
        // Extensions may be separated by spaces, commas or semicolons, with or without leading
        // dots: "jpg, .PNG;raw" adds .jpg, .PNG and .raw, matched without regard to case.
        foreach (var ext in txtOther.Text.Split([' ', ',', ';'], StringSplitOptions.RemoveEmptyEntries))
            accepted.Add("." + ext.TrimStart('.'));
        _accepted = accepted;
    }

    /// <summary>
    /// Read from the registry on each access, so it also reflects changes made outside the program.
    /// </summary>
    internal static bool IsAutorun
    {
        get
        {
            using var key = Registry.CurrentUser.OpenSubKey(RunKey);
            return key?.GetValue(RunValue) != null;
        }
    }

    internal void SetAutorun(bool enable)
    {
        try
        {
            using var key = Registry.CurrentUser.CreateSubKey(RunKey);
            // The Run value starts this executable with --autorun when the user logs on.
            if (enable) key.SetValue(RunValue, $"\"{ExePath}\" --autorun");
            else key.DeleteValue(RunValue, false);
            AppendLog(T(enable ? "log.autorun.on" : "log.autorun.off"));
        }
        catch (Exception ex)
        {
            Message(Localizer.Format("msg.autorunfail", ex.Message), "msg.error", MessageBoxIcon.Error);
        }
        // Read back after the try, so the button matches the registry even when writing failed.
        btnAutorun.Text = T(IsAutorun ? "btn.autorun.on" : "btn.autorun.off");
    }

    /// <summary>Puts an Internet Shortcut to the executable on the desktop; it needs no COM.</summary>
    internal void CreateShortcut()
    {
        try
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.GetFileNameWithoutExtension(ExePath) + ".url");
            // The .url file points at the executable's file URI and takes its icon; an existing
            // file of the same name is overwritten.
            File.WriteAllLines(path, ["[InternetShortcut]", "URL=" + new Uri(ExePath).AbsoluteUri, "IconFile=" + ExePath, "IconIndex=0"]);
            AppendLog(Localizer.Format("log.shortcut", path));
            Message(Localizer.Format("msg.shortcut.ok", path), "msg.info", MessageBoxIcon.Information);
        }
        catch (Exception ex)
        {
            Message(Localizer.Format("msg.shortcut.fail", ex.Message), "msg.error", MessageBoxIcon.Error);
        }
    }

    /// <summary>Checks the new name, then lets the program's elevated copy apply it and tells the outcome.</summary>
    internal async Task SaveNameAsync()
    {
        var name = txtName.Text.Trim();
        // Checked in order: empty, more than MaxNameBytes UTF-8 bytes (100 characters of three
        // bytes each make 300), then unchanged; the first match is shown and nothing is run.
        var refusal = name.Length == 0 ? T("msg.name.empty")
            : Encoding.UTF8.GetByteCount(name) > MaxNameBytes ? Localizer.Format("msg.name.toolong", MaxNameBytes)
            : name == _adapterName ? T("msg.name.same") : null;
        if (refusal != null)
        {
            Message(refusal, "msg.info", MessageBoxIcon.Information);
            return;
        }
        if (Message(Localizer.Format("msg.name.confirm", name), "msg.confirm", MessageBoxIcon.Question, MessageBoxButtons.YesNo) != DialogResult.Yes)
            return;
        int code;
        try
        {
            // The runas verb asks for elevation and needs UseShellExecute; _adapter is set here
            // because the button is only enabled when an adapter was found.
            var start = new ProcessStartInfo(ExePath,
                $"--set-bt-name \"{BluetoothNameHelper.InstanceId(_adapter!.DeviceId)}\" \"{name}\"") { Verb = "runas", UseShellExecute = true };
            using var process = Process.Start(start)!;
            // Waits on a pool thread, so the window stays responsive while the elevated copy runs.
            await Task.Run(process.WaitForExit);
            code = process.ExitCode;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223) // ERROR_CANCELLED: elevation refused
        {
            Message(T("msg.name.cancelled"), "msg.info", MessageBoxIcon.Information);
            return;
        }
        var oldName = _adapterName;
        // The name is read back from Windows, so success is reported only when the adapter really
        // carries the new name; exit code Applied with another name gives the warning instead.
        await ReadAdapterAsync();
        if (code == BluetoothNameHelper.Applied && _adapterName == name)
        {
            AppendLog(Localizer.Format("log.name.changed", oldName, name));
            Message(Localizer.Format("msg.name.ok", name), "msg.info", MessageBoxIcon.Information);
        }
        else if (code == BluetoothNameHelper.Applied)
            Message(Localizer.Format("msg.name.notapplied", _adapterName), "msg.info", MessageBoxIcon.Warning);
        else if (code == BluetoothNameHelper.RebootRequired)
            Message(T("msg.name.reboot"), "msg.info", MessageBoxIcon.Information);
        else
            Message(Localizer.Format("msg.name.fail", code), "msg.error", MessageBoxIcon.Error);
    }
}
