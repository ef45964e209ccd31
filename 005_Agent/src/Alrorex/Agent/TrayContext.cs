/*
 * Runs the system-tray user interface on top of an AgentRuntime. The tray menu opens one reusable
 * status window, which rebuilds its session list and log tail from the hub every 2 seconds. The
 * menu also opens a modal pairing dialog that calls AgentPairing.PairAsync, with the user
 * confirming the certificate fingerprint. On success the dialog hands the result to
 * runtime.AddPairedManager, which saves it and starts the link. Plain exit only ends the message
 * loop. The stop-all item first asks for confirmation and awaits StopEverythingAsync before
 * exiting.
 */
using System.Diagnostics;
using Alrorex.Agent.Core;
using Alrorex.Shared;
using Alrorex.Shared.Ipc;
using Alrorex.Shared.Remote;

namespace Alrorex.Agent;

/// <summary>
/// Sistem tepsisi menüsü. Çıkış, oyun oturumlarını durdurmaz;
/// oturum durdurma yalnızca Manager'ın uzak komutuyla veya buradaki açık onayla yapılır.
/// </summary>
internal sealed class TrayContext : ApplicationContext
{
    private readonly AgentRuntime _runtime;
    private readonly NotifyIcon _icon;
    /// <summary>
    /// Null until the status window is first opened. It is kept so that repeated requests reuse one
    /// window.
    /// </summary>
    private StatusForm? _status;

    public TrayContext(AgentRuntime runtime)
    {
        _runtime = runtime;

        var menu = new ContextMenuStrip();
        menu.Items.Add("Durum ve oturumlar", null, (_, _) => ShowStatus());
        menu.Items.Add("Manager ile eşleştir…", null, (_, _) => Pair());
        menu.Items.Add("Log klasörünü aç", null, (_, _) => Process.Start(
            new ProcessStartInfo("explorer.exe", AppPaths.AgentLogs) { UseShellExecute = true }));
        menu.Items.Add(new ToolStripSeparator());
        menu.Items.Add("Çıkış (oyun oturumları sürer)", null, (_, _) => ExitThread());
        // Any answer other than Yes returns here and leaves the sessions and the tray running.
        menu.Items.Add("Tüm oturumları durdur ve çık", null, async (_, _) =>
        {
            if (MessageBox.Show(
                    "Tüm oyun oturumları durdurulup karakterler oyundan çıkarılacak. Emin misiniz?",
                    "ALROREX Agent", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes)
            {
                return;
            }
            // Awaited before ExitThread, so the message loop ends only after the hub has stopped
            // the sessions.
            await _runtime.Hub.StopEverythingAsync();
            ExitThread();
        });

        _icon = new NotifyIcon
        {
            Icon = SystemIcons.Application,
            Text = $"ALROREX Agent — {runtime.Hub.DisplayName}",
            Visible = true,
            ContextMenuStrip = menu,
        };
        // Double-clicking the icon does the same as the first menu item.
        _icon.DoubleClick += (_, _) => ShowStatus();
    }

    private void ShowStatus()
    {
        // A form shown with Show is disposed when it is closed, so a closed window is recreated
        // here.
        if (_status is null || _status.IsDisposed)
        {
            _status = new StatusForm(_runtime);
        }

        _status.Show();
        // Brings an already-open window to the front.
        _status.Activate();
    }

    private void Pair()
    {
        // A form shown with ShowDialog is not disposed on close, so `using` disposes it here.
        using var form = new PairForm(_runtime);
        form.ShowDialog();
    }

    protected override void ExitThreadCore()
    {
        // Hiding the icon before disposing it removes it from the tray right away.
        _icon.Visible = false;
        _icon.Dispose();
        // Null if the status window was never opened.
        _status?.Dispose();
        base.ExitThreadCore();
    }
}

internal sealed class StatusForm : Form
{
    private readonly AgentRuntime _runtime;
    private readonly ListView _list;
    private readonly TextBox _log;
    private readonly Label _header;
    private readonly System.Windows.Forms.Timer _timer;

    public StatusForm(AgentRuntime runtime)
    {
        _runtime = runtime;
        Text = $"ALROREX Agent — {runtime.Hub.DisplayName}";
        Width = 900;
        Height = 520;
        StartPosition = FormStartPosition.CenterScreen;

        _list = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        // The column order must match the order in which RefreshView adds sub-items.
        foreach (var (text, width) in new[] { ("Profil", 140), ("Durum", 160), ("Karakter", 120), ("Sunucu", 100), ("Son sunucu verisi", 130), ("Worker", 80), ("Son hata", 260) })
        {
            _list.Columns.Add(text, width);
        }

        _log = new TextBox
        {
            Dock = DockStyle.Bottom, Height = 160, Multiline = true, ReadOnly = true,
            ScrollBars = ScrollBars.Vertical, Font = new Font("Consolas", 9),
        };
        _header = new Label { Dock = DockStyle.Top, Height = 44, Padding = new Padding(8) };

        // Docked controls are laid out in reverse order of addition. The header and the log
        // therefore take their edges first, and the Fill list gets the space that is left.
        Controls.Add(_list);
        Controls.Add(_log);
        Controls.Add(_header);

        // The WinForms timer ticks on the UI thread, so RefreshView can update the controls
        // directly.
        _timer = new System.Windows.Forms.Timer { Interval = 2000 };
        _timer.Tick += (_, _) => RefreshView();
        _timer.Start();
        RefreshView();
    }

    private void RefreshView()
    {
        // With no links the joined text is empty, which the header shows as not paired.
        var linkText = string.Join(", ", _runtime.Links.Select(l => $"{l.Endpoint}: {l.State}"));
        _header.Text = $"Agent kimliği: {_runtime.Options.Config.AgentId}   Bağlı Manager: {_runtime.Hub.ConnectedManagers}\n" +
                       $"Uzak Manager: {(linkText.Length == 0 ? "eşleştirilmedi" : linkText)}   Worker: {_runtime.Options.WorkerExecutable}";

        // Redrawing is suspended while the list is cleared and refilled from the hub on every
        // tick.
        _list.BeginUpdate();
        _list.Items.Clear();
        foreach (var s in _runtime.Hub.Sessions)
        {
            var item = new ListViewItem(s.ProfileName);
            // A non-empty StateDetail is appended in parentheses after the translated state.
            item.SubItems.Add(SessionStateText.ToTurkish(s.State) + (string.IsNullOrEmpty(s.StateDetail) ? string.Empty : $" ({s.StateDetail})"));
            item.SubItems.Add(s.CharacterName ?? "-");
            item.SubItems.Add(s.ServerName ?? "-");
            // The UTC timestamp is shown in local time, or "-" when there is none.
            item.SubItems.Add(s.LastServerDataUtc?.ToLocalTime().ToString("HH:mm:ss") ?? "-");
            item.SubItems.Add(s.WorkerRunning ? $"PID {s.WorkerPid}" : "çalışmıyor");
            item.SubItems.Add(s.LastError ?? string.Empty);
            _list.Items.Add(item);
        }
        _list.EndUpdate();

        // The whole text is replaced with the newest 200 entries. The caret is then moved to the
        // end so the view scrolls to the latest line.
        _log.Lines = _runtime.Hub.RecentLogs(200).Select(e => e.Format()).ToArray();
        _log.SelectionStart = _log.TextLength;
        _log.ScrollToCaret();
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // Stopping the timer first keeps a tick from running against the form after it closes.
        _timer.Stop();
        base.OnFormClosing(e);
    }
}

/// <summary>Manager ile eşleştirme: Manager'daki kod ve adres girilir, parmak iziyle onay istenir.</summary>
internal sealed class PairForm : Form
{
    public PairForm(AgentRuntime runtime)
    {
        Text = "Manager ile eşleştir";
        Width = 460;
        Height = 260;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = false;

        var host = new TextBox { Left = 150, Top = 20, Width = 270 };
        // The range 1–65535 covers every valid TCP port.
        var port = new NumericUpDown { Left = 150, Top = 55, Width = 100, Minimum = 1, Maximum = 65535, Value = RemoteSecurity.DefaultPort };
        // Typed letters are upper-cased as they are entered.
        var code = new TextBox { Left = 150, Top = 90, Width = 150, CharacterCasing = CharacterCasing.Upper };
        var help = new Label
        {
            Left = 20, Top = 125, Width = 400, Height = 40,
            Text = "Manager'daki 'Bilgisayar Ekle' penceresinde gösterilen adres, port ve tek kullanımlık kodu girin.",
        };
        var ok = new Button { Text = "Eşleştir", Left = 230, Top = 175, Width = 90 };
        var cancel = new Button { Text = "Vazgeç", Left = 330, Top = 175, Width = 90, DialogResult = DialogResult.Cancel };

        Controls.AddRange(new Control[]
        {
            new Label { Text = "Manager adresi:", Left = 20, Top = 23, Width = 120 }, host,
            new Label { Text = "Port:", Left = 20, Top = 58, Width = 120 }, port,
            new Label { Text = "Eşleştirme kodu:", Left = 20, Top = 93, Width = 120 }, code,
            help, ok, cancel,
        });
        CancelButton = cancel;

        ok.Click += async (_, _) =>
        {
            // Disabled during the await so that a second click cannot start another pairing at the
            // same time.
            ok.Enabled = false;
            try
            {
                // The token passed to PairAsync requests cancellation 30 seconds after this source
                // is created.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
                // The fingerprint callback returns true only when the user answers Yes.
                var manager = await AgentPairing.PairAsync(
                    runtime.Options.Config, runtime.Options.Version,
                    host.Text.Trim(), (int)port.Value, code.Text,
                    fingerprint => MessageBox.Show(
                        $"Manager sertifika parmak izi:\n\n{fingerprint}\n\nManager ekranındaki parmak iziyle aynı mı?",
                        "Parmak izini doğrulayın", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes,
                    cts.Token);

                // The manager is saved and connected only after PairAsync returns successfully.
                runtime.AddPairedManager(manager);
                MessageBox.Show("Eşleştirme tamamlandı. Agent artık bu Manager'a otomatik bağlanacak.",
                    "ALROREX Agent");
                // Setting DialogResult on a modal form closes it.
                DialogResult = DialogResult.OK;
            }
            catch (Exception ex)
            {
                // Any failure, including cancellation, is shown to the user and re-enables the
                // button so pairing can be retried.
                MessageBox.Show($"Eşleştirme başarısız: {ex.Message}", "ALROREX Agent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                ok.Enabled = true;
            }
        };
    }
}
