using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using RenviRex.Licensing;

namespace RenviRex.Companion;

sealed class CompanionForm : Form
{
    private readonly NotifyIcon tray;
    private readonly Label details;
    private readonly Label state;
    private readonly TableLayoutPanel bindingGrid;
    private readonly Label[] bindingLabels;
    private CancellationTokenSource? lifetime;
    private readonly ModernButton pause;
    private readonly AppUpdater updater = new(
        ProductEdition.CompanionUpdateChannel,
        "ContessoCompanion.exe",
        Program.LaunchAfterExit,
        CompanionUpdate.StartInstaller) { Enabled = !ProductEdition.PrivateTuner };
    private bool closing;
    private SmartAiServer? smartAi;
    private readonly SiegeSharing siegeSharing = new();
    private readonly DiscordClient? discord;
    private LicenseLease? lease;
    private System.Windows.Forms.Timer? licenseTimer;
    private bool checkingLicense;
    private readonly PictureBox brandMark;
    internal bool ReturnToSignIn { get; private set; }
    public CompanionForm() : this(null, null) { }
    public CompanionForm(DiscordClient? discord, LicenseLease? lease)
    {
        this.discord = discord;
        this.lease = lease;
        Text = "Contesso Companion";
        ClientSize = new Size(465, 373);
        MinimumSize = Size;
        MaximizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = AppTheme.Background;
        ForeColor = AppTheme.Text;
        Font = new Font("Segoe UI", 10f);
        KeyPreview = true;
        Icon = AppBranding.CreateIcon();

        // The absolute rows take 68 + 52 + 38 + 48 = 206 px. At the 373 px client height less 36
        // px of vertical padding, that leaves about 131 px for the connection card in the percent
        // row.
        var panel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(22, 19, 22, 17),
            ColumnCount = 1,
            RowCount = 5
        };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 52));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 38));
        panel.RowStyles.Add(new RowStyle(SizeType.Absolute, 48));

        var hero = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 2,
            Margin = Padding.Empty
        };
        hero.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 62));
        hero.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        hero.RowStyles.Add(new RowStyle(SizeType.Absolute, 34));
        hero.RowStyles.Add(new RowStyle(SizeType.Absolute, 22));
        brandMark = new PictureBox { Dock = DockStyle.Fill, Margin = new Padding(0, 1, 12, 5), SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap() };
        hero.Controls.Add(brandMark, 0, 0);
        hero.SetRowSpan(brandMark, 2);
        hero.Controls.Add(AppTheme.Label("Contesso Companion", 19, true, false), 1, 0);
        hero.Controls.Add(AppTheme.Label("PC 1 keyboard relay", 10, false, true), 1, 1);
        panel.Controls.Add(hero, 0, 0);

        var connection = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(16, 12, 16, 12),
            BackColor = AppTheme.Surface,
            Margin = new Padding(0, 0, 0, 12)
        };
        connection.RowStyles.Add(new RowStyle(SizeType.Absolute, 32));
        connection.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The card is clipped to a rounded region that is rebuilt on every resize. The old region
        // is disposed only after the new one is assigned, so the control always holds a live
        // region.
        connection.SizeChanged += (_, _) =>
        {
            // Sizes under 4 px are skipped, so no rounded path is built for a collapsed card.
            if (connection.Width < 4 || connection.Height < 4) return;
            using var path = AppTheme.Rounded(connection.ClientRectangle, 20);
            var previous = connection.Region;
            connection.Region = new Region(path);
            previous?.Dispose();
        };
        state = AppTheme.Label("Waiting for PC 2", 13, true, false);
        state.ForeColor = AppTheme.Accent;
        details = AppTheme.Label("Start Contesso on PC 2 and enable the keyboard relay.", 10, false, true);
        bindingGrid = new TableLayoutPanel
        {
            Name = "relayBindings",
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 2,
            Margin = Padding.Empty,
            Visible = false
        };
        bindingGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        bindingGrid.RowStyles.Add(new RowStyle(SizeType.Percent, 50));
        // The order here must match the bindings array built in SetRelayStatus, since labels are
        // filled by index.
        string[] bindingNames = ["Primary", "Secondary", "Both", "Contesso Recoil toggle"];
        bindingLabels = new Label[bindingNames.Length];
        for (int i = 0; i < bindingNames.Length; i++)
        {
            bindingGrid.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25));
            var header = AppTheme.Label(bindingNames[i], 9, false, true);
            header.TextAlign = ContentAlignment.BottomCenter;
            var value = AppTheme.Label("None", 10, true, false);
            value.TextAlign = ContentAlignment.TopCenter;
            bindingLabels[i] = value;
            bindingGrid.Controls.Add(header, i, 0);
            bindingGrid.Controls.Add(value, i, 1);
        }
        var detailPanel = new Panel { Dock = DockStyle.Fill, Margin = Padding.Empty };
        detailPanel.Controls.Add(details);
        detailPanel.Controls.Add(bindingGrid);
        connection.Controls.Add(state, 0, 0);
        connection.Controls.Add(detailPanel, 0, 1);
        panel.Controls.Add(connection, 0, 1);

        pause = new ModernButton
        {
            Name = "pauseRelay",
            Text = "Pause",
            Primary = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 4, 5, 2)
        };
        // The button toggles. With no running relay it starts one; otherwise cancelling the token
        // ends RunAsync and the finally block in StartRelay resets the button.
        pause.Click += (_, _) => { if (lifetime is null) StartRelay(); else lifetime.Cancel(); };
        var actions = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 3,
            RowCount = 1,
            Margin = Padding.Empty
        };
        // The column weights total 100 percent across the three buttons.
        foreach (var weight in new[] { 27, 35, 38 }) actions.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, weight));
        var settings = new ModernButton
        {
            Text = "Siege settings",
            Dock = DockStyle.Fill,
            Margin = new Padding(5, 4, 5, 2)
        };
        settings.Click += (_, _) => siegeSharing.Configure(this);
        var minimize = new ModernButton
        {
            Text = "Minimize to tray",
            Dock = DockStyle.Fill,
            Margin = new Padding(5, 4, 0, 2)
        };
        minimize.Click += (_, _) => MinimizeToTray();
        actions.Controls.Add(pause, 0, 0);
        actions.Controls.Add(settings, 1, 0);
        actions.Controls.Add(minimize, 2, 0);
        panel.Controls.Add(actions, 0, 2);

        var updates = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            Margin = Padding.Empty
        };
        updates.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        updates.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 166));
        var releaseStatus = AppTheme.Label("Version " + AppUpdater.CurrentDisplayVersion, 9, false, true);
        updates.Controls.Add(releaseStatus, 0, 0);
        updater.UpdateStageChanged += text => { if (!IsDisposed) releaseStatus.Text = string.IsNullOrEmpty(text) ? "Version " + AppUpdater.CurrentDisplayVersion : text; };
        var check = new ModernButton
        {
            Name = "checkUpdates",
            Text = "Check for updates",
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 3, 0, 0)
        };
        check.Click += (_, _) => updater.CheckAsync(this, interactive: true);
        updates.Controls.Add(check, 1, 0);
        panel.Controls.Add(updates, 0, 3);

        var account = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.LeftToRight, Padding = new Padding(0, 8, 0, 0) };
        var pfp = new PictureBox { Width = 30, Height = 30, SizeMode = PictureBoxSizeMode.Zoom, Margin = new Padding(0, 0, 10, 0) };
        // The avatar is treated as a data URI with a base64 payload after the comma. With no
        // comma, IndexOf returns -1, so the slice starts at 0 and the whole string is decoded.
        if (discord?.AvatarData is { } avatar)
        {
            try
            {
                var comma = avatar.IndexOf(',');
                using var bytes = new MemoryStream(Convert.FromBase64String(avatar[(comma + 1)..]));
                using var source = Image.FromStream(bytes);
                // The image is copied into a new Bitmap because Image.FromStream needs its stream
                // kept open. The copy lets the stream and source be disposed here. Decode failures
                // leave the picture empty.
                pfp.Image = new Bitmap(source);
            }
            catch (Exception ex) when (ex is ArgumentException or FormatException or ExternalException) { }
        }
        account.Controls.Add(pfp);
        account.Controls.Add(AppTheme.Label(discord?.Profile?.Username ?? "", 10, true, false));
        panel.Controls.Add(account, 0, 4);

        Controls.Add(panel);

        var menu = new ContextMenuStrip();
        // The pairing entry exists only without a lease or on the smart_ai_rcs tier. If the server
        // failed to start or was dropped later, the item only restores the window.
        if (this.lease is null || this.lease.Data.Tier is "smart_ai_rcs")
            menu.Items.Add("Contesso AI pairing", null, (_, _) =>
            {
                Restore();
                if (smartAi is not null)
                {
                    using var dialog = new Form { Text = "Contesso AI pairing", ClientSize = new Size(490, 155), StartPosition = FormStartPosition.CenterParent, BackColor = AppTheme.Background };
                    var code = new TextBox { Text = smartAi.PairingCode, ReadOnly = true, Dock = DockStyle.Top };
                    var instructions = AppTheme.Label("Enter PC 1's LAN IP and this pairing code in PC 2 Contesso AI. Allow Companion on your private network when Windows asks. Settings are selected on PC 2.", 10, false, true);
                    instructions.Dock = DockStyle.Fill;
                    var contents = new Panel { Dock = DockStyle.Fill, Padding = new Padding(16) };
                    contents.Controls.Add(instructions);
                    contents.Controls.Add(code);
                    dialog.Controls.Add(contents);
                    dialog.ShowDialog(this);
                }
            });
        menu.Items.Add("Open Companion", null, (_, _) => Restore());
        menu.Items.Add("Check for updates", null, (_, _) => { Restore(); updater.CheckAsync(this, interactive: true); });
        menu.Items.Add("Exit", null, (_, _) => Close());

        tray = new NotifyIcon
        {
            Text = "Contesso Companion",
            Icon = Icon,
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => Restore();
        Resize += (_, _) => { if (WindowState == FormWindowState.Minimized) MinimizeToTray(); };
        AppTheme.Apply(this, "Midnight");

        // If the AI server fails to start, the relay is not started and the button offers Resume
        // instead. The license poll still runs every 30 s when signed in through the client.
        Shown += (_, _) =>
        {
            bool faulted = false;
            try { if (this.lease is null || this.lease.Data.Tier == "smart_ai_rcs") smartAi = new SmartAiServer(message => Program.WriteFault(message)); }
            catch (Exception ex) when (ex is IOException or System.Security.Cryptography.CryptographicException or UnauthorizedAccessException) { ReportFault(ex); pause.Text = "Resume"; faulted = true; }
            if (discord is not null)
            {
                licenseTimer = new() { Interval = 30000 };
                licenseTimer.Tick += async (_, _) => await CheckLicenseAsync();
                licenseTimer.Start();
            }
            if (!faulted) StartRelay();
            updater.CheckAsync(this);
        };
    }
    private async Task CheckLicenseAsync()
    {
        // The timer keeps ticking while an async check is awaited, so this flag stops overlapping
        // checks. It is cleared in finally.
        if (checkingLicense || discord is null || closing) return;
        checkingLicense = true;
        try
        {
            if (lease is null || !lease.IsValid) { StopForLicense(); return; }
            lease = await discord.LeaseAsync();
            // A lease that no longer carries the smart_ai_rcs tier shuts down the AI server
            // without closing the form.
            if (lease.Data.Tier != "smart_ai_rcs") { smartAi?.Dispose(); smartAi = null; }
            if (!lease.IsValid) StopForLicense();
        }
        catch (Exception ex) when (ex is IOException or HttpRequestException or OperationCanceledException or ActivationRejectedException or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException)
        {
            // A failed refresh keeps the relay running unless the current lease is already invalid
            // or activation was rejected.
            bool terminal = lease is null || !lease.IsValid || ex is ActivationRejectedException or CompanionMainSignInRequiredException;
            if (terminal) StopForLicense();
        }
        finally { checkingLicense = false; }
    }
    private void StopForLicense()
    {
        // When closing is set, OnFormClosing is already doing this teardown, so it is not
        // repeated.
        if (closing || IsDisposed) return;
        licenseTimer?.Stop();
        lifetime?.Cancel();
        smartAi?.Dispose();
        smartAi = null;
        pause.Enabled = false;
        // This is set before Close so the caller can read it once the form has closed.
        ReturnToSignIn = true;
        Close();
    }

    private void MinimizeToTray()
    {
        ShowInTaskbar = false;
        Hide();
        // The state is reset after hiding so a later Show comes back normal rather than minimized.
        // A minimized Resize also routes here.
        WindowState = FormWindowState.Normal;
    }

    private void Restore()
    {
        ShowInTaskbar = true;
        Show();
        WindowState = FormWindowState.Normal;
        Activate();
    }

    internal void ReportFault(Exception error)
    {
        Program.WriteFault(error.ToString());
        lifetime?.Cancel();
        // Hiding the binding grid here keeps StartRelay's finally block from replacing this
        // message when the cancelled relay ends.
        ShowRelayDetails("Relay paused after an error. Details are in %LOCALAPPDATA%\\JinxCompanion\\faults.log");
        state.Text = "Paused · error recorded";
    }

    private void ShowRelayDetails(string message)
    {
        bindingGrid.Visible = false;
        details.Text = message;
        details.Visible = true;
    }

    private void SetRelayStatus(RelayServer.ConnectionStatus? status)
    {
        if (status is null)
        {
            state.Text = "Waiting for PC 2";
            ShowRelayDetails("Start Contesso on PC 2 and enable the keyboard relay.");
            return;
        }
        state.Text = $"Connected · {status.Address}";
        string[] bindings = [status.Primary, status.Secondary, status.Both, status.RcsToggle];
        for (int i = 0; i < bindingLabels.Length; i++) bindingLabels[i].Text = bindings[i];
        details.Visible = false;
        bindingGrid.Visible = true;
    }

    protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
    {
        // Shift is not in the mask, so plain and shifted letters A to Z are swallowed before any
        // control sees them. Ctrl or Alt combinations still pass through.
        const Keys modifierMask = Keys.Control | Keys.Alt;
        if ((keyData & modifierMask) == 0)
        {
            var key = keyData & Keys.KeyCode;
            if (key is >= Keys.A and <= Keys.Z) return true;
        }
        return base.ProcessCmdKey(ref msg, keyData);
    }
    /// <summary>
    /// Returning true consumes every dialog character, so mnemonics never fire on this form.
    /// </summary>
    protected override bool ProcessDialogChar(char charCode) => true;
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
        e.Handled = true;
        base.OnKeyPress(e);
    }

    private async void StartRelay()
    {
        // Only one relay runs at a time. The lifetime field stays non-null until the finally block
        // below clears it.
        if (lifetime is not null) return;
        var stop = new CancellationTokenSource();
        lifetime = stop;
        SetRelayStatus(null);
        pause.Text = "Pause";
        try
        {
            await RelayServer.RunAsync(SetRelayStatus, siegeSharing, Close, stop.Token);
        }
        catch (OperationCanceledException) when (stop.IsCancellationRequested) { return; }
        catch (ObjectDisposedException) when (stop.IsCancellationRequested) { return; }
        catch (SocketException) when (stop.IsCancellationRequested) { return; }
        catch (Exception ex) when (ex is SocketException or System.ComponentModel.Win32Exception)
        {
            Program.WriteFault(ex.ToString());
            ShowRelayDetails($"Connection unavailable\n{ex.Message}");
        }
        finally
        {
            stop.Dispose();
            lifetime = null;
            // Once closing has started, controls may already be torn down, so the UI is left
            // alone.
            if (!closing)
            {
                if (bindingGrid.Visible) ShowRelayDetails("Choose Resume to reconnect to PC 2.");
                state.Text = "Paused";
                pause.Text = "Resume";
            }
        }
    }

    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        // This is set first so the StartRelay finally block and StopForLicense skip their UI work
        // during teardown.
        closing = true;
        licenseTimer?.Stop();
        licenseTimer?.Dispose();
        smartAi?.Dispose();
        lifetime?.Cancel();
        // The tray icon is hidden before disposal so it does not linger in the notification area.
        tray.Visible = false;
        tray.ContextMenuStrip?.Dispose();
        tray.Dispose();
        // Icon.ToBitmap made this bitmap, so the form owns it and disposes it here.
        brandMark.Image?.Dispose();
        brandMark.Image = null;
        base.OnFormClosing(e);
    }
}
