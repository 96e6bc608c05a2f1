/*
 * Modal sign-in window with two modes. In the main mode, the button, or auto-connect when a
 * session already exists, runs AttemptAsync, which signs in through the browser only when needed
 * and then requests a lease. In companion mode, the button row is hidden and WaitForMainAsync
 * polls until the client can lease. Either path stores Lease and closes with OK. Closing or
 * disposing cancels the shared lifetime token, which ends any pending work.
 */
using System.Drawing;
using System.Windows.Forms;
using RenviRex.Licensing;

namespace RenviRex;

internal sealed class DiscordSignInDialog : Form
{
    private readonly DiscordClient client;
    private readonly Label status;
    private readonly ModernButton signIn;
    private readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Prevents AttemptAsync from running twice, for example when auto-connect and a click overlap.
    /// </summary>
    private bool working;

    internal LicenseLease? Lease { get; private set; }

    internal DiscordSignInDialog(DiscordClient client, bool companion, bool autoConnect = true)
    {
        this.client = client;
        Text = companion ? "Contesso Companion · Waiting for Contesso" : "Contesso · Sign in";
        Icon = AppBranding.CreateIcon();
        ClientSize = new Size(520, 440);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterScreen;
        MaximizeBox = MinimizeBox = false;
        BackColor = AppTheme.Background;
        ForeColor = AppTheme.Text;
        Font = new Font("Segoe UI", 10);
        var panel = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(32), ColumnCount = 1,
            RowCount = 6 };
        panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        // The six absolute row heights match the six controls added below, in order. Companion
        // mode later sets row 4 to 0 to hide the button.
        foreach (var height in new[] { 70, 45, 56, 63, 52, 36 })
            panel.RowStyles.Add(new RowStyle(SizeType.Absolute, height));
        var icon = new PictureBox
        {
            Dock = DockStyle.Fill, SizeMode = PictureBoxSizeMode.Zoom, Image = Icon.ToBitmap()
        };
        panel.Controls.Add(icon, 0, 0);
        panel.Controls.Add(AppTheme.Label(companion ? "Waiting for Contesso" : "Welcome to Contesso",
            23, true), 0, 1);
        panel.Controls.Add(AppTheme.Label(companion
                ? "Open Contesso on PC 2 and sign in to access Companion."
                : "Sign in with Discord to connect your license. Your login is remembered securely on this PC.",
            10, false, true), 0, 2);
        status = AppTheme.Label("Your existing profiles, bindings and theme stay saved.", 10, false, true);
        panel.Controls.Add(status, 0, 3);
        signIn = new ModernButton
        {
            Name = "discordSignIn",
            Text = client.HasSession ? "Retry connection" : "Continue with Discord",
            Primary = true,
            Dock = DockStyle.Fill
        };
        // With a session, the click only re-requests the lease. Without one, it runs the browser
        // sign-in first.
        signIn.Click += async (_, _) => await AttemptAsync(!client.HasSession);
        panel.Controls.Add(signIn, 0, 4);
        panel.Controls.Add(AppTheme.Label(companion
            ? "Keep both PCs on the same private network. Access refreshes automatically."
            : "Discord sign-in opens in your browser.", 9, false, true), 0, 5);
        Controls.Add(panel);
        if (companion)
        {
            ClientSize = new Size(520, 360);
            panel.RowStyles[4].Height = 0;
            signIn.Visible = false;
            status.Text = "Waiting for the main app…";
        }
        // Connection starts only after the window is visible, so status text updates show up. With
        // autoConnect false, nothing happens until the user clicks.
        Shown += async (_, _) =>
        {
            if (!autoConnect) return;
            if (companion) await WaitForMainAsync();
            else if (client.HasSession) await AttemptAsync(false);
        };
        FormClosing += (_, _) => lifetime.Cancel();
    }

    /// <summary>
    /// Retries every 3 s until a lease arrives or the window closes. A missing session is first set
    /// up through client.WaitForMainAsync, which shows the device code.
    /// </summary>
    private async Task WaitForMainAsync()
    {
        while (!lifetime.IsCancellationRequested)
        {
            try
            {
                if (!client.HasSession)
                    await client.WaitForMainAsync(code => status.Text =
                        "Waiting for Contesso on PC 2…\nFirst-time device code: " + code, lifetime.Token);
                var lease = await client.LeaseAsync(token: lifetime.Token);
                // The window may have closed during the await, so the result is dropped instead of
                // touching a disposed form.
                if (IsDisposed || lifetime.IsCancellationRequested) return;
                Lease = lease;
                DialogResult = DialogResult.OK;
                Close();
                return;
            }
            catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
            catch (Exception exception) when (exception is IOException or HttpRequestException or
                OperationCanceledException or System.Security.Cryptography.CryptographicException or
                System.Text.Json.JsonException or ActivationRejectedException or
                System.Net.Sockets.SocketException)
            {
                if (IsDisposed) return;
                // Sign-in and license rejections show the same prompt to open the main app. Other
                // errors show their own message, and the loop tries again.
                status.Text = exception is CompanionMainSignInRequiredException or
                    ActivationRejectedException or DiscordLicenseNeededException
                    ? "Open Contesso on PC 2 and sign in to access Companion."
                    : exception.Message;
            }
            try { await Task.Delay(3000, lifetime.Token); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task AttemptAsync(bool signIn)
    {
        if (working) return;
        working = true;
        this.signIn.Enabled = false;
        try
        {
            if (signIn)
            {
                status.Text = "Finish signing in in your browser, then return here.";
                await client.SignInAsync(code => status.Text =
                    $"Browser verification code: {code}\nContinue only when both codes match.",
                    lifetime.Token);
            }
            status.Text = "Verifying Discord membership and your license…";
            var lease = await client.LeaseAsync(token: lifetime.Token);
            if (IsDisposed || lifetime.IsCancellationRequested) return;
            Lease = lease;
            DialogResult = DialogResult.OK;
            Close();
        }
        catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { return; }
        catch (DiscordLicenseNeededException exception) { if (!IsDisposed) status.Text = exception.Message; }
        catch (Exception exception)
            when (exception is IOException or HttpRequestException or OperationCanceledException
                or System.Security.Cryptography.CryptographicException or System.Text.Json.JsonException
                or ActivationRejectedException or System.ComponentModel.Win32Exception)
        {
            if (!IsDisposed)
                status.Text = exception is OperationCanceledException
                    ? "Sign-in timed out. Choose Continue with Discord to try again."
                    : exception.Message;
        }
        finally
        {
            // Runs on every path, including early returns. It restores the button only while the
            // form is alive, and picks the label from whether the attempt left a session.
            if (!IsDisposed)
            {
                working = false;
                this.signIn.Enabled = true;
                this.signIn.Text = client.HasSession ? "Retry connection" : "Continue with Discord";
            }
        }
    }

    /// <summary>
    /// Cancels before disposing, so pending awaits end and do not touch a disposed token source.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            lifetime.Cancel();
            lifetime.Dispose();
        }
        base.Dispose(disposing);
    }
}
