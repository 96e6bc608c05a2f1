/*
 * Checks a release feed for a newer version, asks the user, then downloads the package in
 * fixed-size parts, checks its size and SHA-256, and extracts it into its own version folder
 * before restarting into it. CheckAsync drives this flow. It reads a bounded manifest, validates
 * it through Verify, shows themed dialogs from CreateDialog, and runs DownloadAsync inside the
 * cancellable progress window of DownloadWithProgressAsync. The busy flag stops overlapping
 * checks, and UpdateStageChanged reports each stage, ending with an empty string. The new
 * executable starts only from the owner form's FormClosed handler: directly, through a
 * caller-supplied launcher, or through an in-place installer.
 */
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO.Compression;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
namespace RenviRex;

sealed partial class AppUpdater(string channel, string executable, Action<Action>? launchAfterExit = null, Action<string>? installInPlace = null) {
    string _channel = channel, _executable = executable;
    /// <summary>
    /// Receives an action that starts the new build, so the host decides when to run it after the
    /// owner form has closed.
    /// </summary>
    Action<Action>? _launchAfterExit = launchAfterExit;
    /// <summary>
    /// When set, Launch passes the new executable path here and starts no process itself.
    /// </summary>
    Action<string>? _installInPlace = installInPlace;
    internal event Action<string>? UpdateStageChanged;
    internal bool Enabled { get; init; } = true;
    /// <summary>
    /// Only major.minor is kept, so manifests are compared on two parts. Falls back to "1.0" when
    /// the entry assembly or its version is unavailable.
    /// </summary>
    internal static string CurrentVersion => Assembly.GetEntryAssembly()?.GetName().Version?.ToString(2) ?? "1.0";
    internal static string CurrentDisplayVersion => FormatDisplayVersion(Version.Parse(CurrentVersion));
    /// <summary>
    /// From 2.2 on, the minor part is padded to two digits: 2.2 gives "2.02" and 2.15 gives "2.15",
    /// while 2.1 stays "2.1" and 1.7 stays "1.7".
    /// </summary>
    internal static string FormatDisplayVersion(Version version) => version.Major > 2 || (version.Major == 2 && version.Minor >= 2) ? FormattableString.Invariant($"{version.Major}.{version.Minor:00}") : version.ToString(2);
    /// <summary>
    /// Per-channel folder under local application data that holds staging folders and extracted
    /// versions.
    /// </summary>
    internal static string VersionsRoot(string channel) => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Citadel", "Versions", channel);
    internal async Task CheckAsync(Form owner, bool interactive = false, Func<bool>? canRestart = null, Func<Task>? updateOlderFolder = null) {
        // The private tuner build can neither see a release nor apply one over itself
        if (!Enabled) {
            if (interactive) ShowDialog(owner, "Private tuner", "Update this build using the private tuner release ZIP.");
            return;
        }
        // A second call while a check or download is running returns at once, as does a call for
        // an owner that is already gone.
        if (busy || owner.IsDisposed) return;
        busy = true;
        UpdateStageChanged?.Invoke("Checking for updates…");
        try {
            // The token bounds the manifest alone, so the prompt's wait does not count against a
            // download. The client's 5-minute timeout applies per request, and Cancel ends a download.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(6));
            // The manifest's relative path is resolved against Feed, so the feed base needs a
            // trailing slash to keep its last path segment.
            using var response = await Http.GetAsync(new Uri(Feed, $"{_channel}/latest.json"), HttpCompletionOption.ResponseHeadersRead, timeout.Token); response.EnsureSuccessStatusCode();
            using var feedStream = await response.Content.ReadAsStreamAsync(timeout.Token);
            // Caps the manifest at 64 KiB. A longer body throws IOException before it is parsed.
            using var manifest = new MemoryStream(); await CopyBoundedAsync(feedStream, manifest, 65536, timeout.Token);
            var release = Verify(manifest.ToArray()); var available = Version.Parse(release.Version);
            // The owner may have closed during the awaits, and a dialog must not be shown on a
            // disposed form.
            if (owner.IsDisposed) return;
            // An equal version counts as up to date, so only a strictly newer release is offered.
            if (available <= Version.Parse(CurrentVersion)) {
                if (interactive) {
                    var current = $"Version {CurrentDisplayVersion} is installed.";
                    if (updateOlderFolder == null) ShowDialog(owner, "You’re up to date", current);
                    else if (ShowDialog(owner, "You’re up to date", current + "\n\nUpdate the app in another installation folder to keep using that path.", "Update older folder")) await updateOlderFolder();
                }
                return;
            }
            // Later, Escape or closing the dialog ends the check without downloading.
            if (!ShowDialog(owner, "Version " + FormatDisplayVersion(available) + " is available", release.Notes, "Update and restart")) return;
            UpdateStageChanged?.Invoke("Downloading the update…");
            // The app name is used only in progress text. The "rendafen" channel or any channel
            // starting with "companion" picks one name, and every other channel picks the other.
            var appName = _channel == "rendafen" || _channel.StartsWith("companion", StringComparison.Ordinal) ? "RendaFen" : "Fenlalio";
            // Passes CancellationToken.None so only the window's Cancel button stops the transfer.
            // The wrapper forwards each percentage to the window and also raises a stage text,
            // where 100 means downloaded but not yet hash-checked.
            var path = await DownloadWithProgressAsync(owner, available, CancellationToken.None, (token, progress) => DownloadAsync(release, token, new Progress<int>(percent => { progress.Report(percent); UpdateStageChanged?.Invoke(percent == 100 ? "Verifying the signed update…" : $"Downloading · {percent}%"); })), appName);
            // Null means the user cancelled or the transfer never started. A failed transfer
            // rethrows here instead and lands in the catch below.
            if (path == null || owner.IsDisposed) return;
            // Deferring leaves the extracted version folder on disk, and no launch handler is
            // attached.
            if (canRestart?.Invoke() == false) { ShowDialog(owner, "Restart deferred", "Finish the active operation before restarting."); return; }
            UpdateStageChanged?.Invoke("Verified · restarting…");
            // Start only after Citadel has really closed; otherwise the new app can exit seeing the old running copy
            // and leave the user without a rollback-capable updater identity.
            FormClosedEventHandler launch = (_, _) => { if (_launchAfterExit == null) Launch(path); else _launchAfterExit(() => Launch(path)); };
            // If closing was cancelled, the form is still alive, so the handler is removed to keep
            // a later close from launching the update.
            owner.FormClosed += launch; owner.Close(); if (!owner.IsDisposed) owner.FormClosed -= launch;
        } catch (Exception exception) when (exception is HttpRequestException or IOException or UnauthorizedAccessException or CryptographicException or FormatException or JsonException or OperationCanceledException) {
            if (interactive && !owner.IsDisposed) ShowDialog(owner, "Update unavailable", exception is OperationCanceledException ? "The update request timed out." : exception.Message);
        } finally { busy = false; UpdateStageChanged?.Invoke(""); }
    }
    /// <summary>
    /// Shows a modal progress window and returns the downloaded executable path. Returns null on
    /// Cancel, and rethrows the transfer's exception when it fails.
    /// </summary>
    internal static async Task<string?> DownloadWithProgressAsync(Form owner, Version version, CancellationToken token,
        Func<CancellationToken, IProgress<int>, Task<string>> downloadUpdate, string appName = "Fenlalio") {
        // Linked to the caller's token so either that token or the window's Cancel stops the
        // transfer.
        using var cancellation = CancellationTokenSource.CreateLinkedTokenSource(token);
        using var window = CreateDialog(owner, "Downloading version " + FormatDisplayVersion(version), appName + " will restart after it verifies the update.", null);
        ((Button)window.CancelButton).Text = "Cancel"; // ESC/the visible item cancels the in-flight transfer, not just the notice
        // Finds the notes label that ReleaseNotesPanel names "updateNotes" and reuses it as the
        // status line.
        var status = window.Controls.Find("updateNotes", true).OfType<Label>().Single();
        var progress = new Progress<int>(percent => { if (!window.IsDisposed) status.Text = percent == 100 ? "Download complete. Verifying the signed package…" : $"Downloading · {percent}%\n\n{appName} will restart after verification."; });
        Task<string>? transfer = null;
        // The transfer starts only once the window is visible. Its outcome closes the modal loop
        // as OK or Abort, unless the user has already set a result by cancelling.
        window.Shown += async (_, _) => { var result = DialogResult.Abort; try { await (transfer = downloadUpdate(cancellation.Token, progress)); result = DialogResult.OK; } catch { } if (!window.IsDisposed && window.DialogResult == DialogResult.None) window.DialogResult = result; };
        var choice = window.ShowDialog(owner);
        // Null here means the window closed before Shown ran, so no transfer exists.
        if (transfer == null) return null;
        // For OK this yields the finished path. For Abort, awaiting rethrows the transfer's
        // failure.
        if (choice != DialogResult.Cancel) return await transfer;
        cancellation.Cancel();
        // Waits for the cancelled transfer so its cleanup finishes before returning. Only the
        // cancellation this method requested is swallowed.
        try { await transfer; } catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { }
        return null;

    }
    /// <summary>
    /// Checks the parsed manifest against the expected channel and shape. "2.3" passes, while
    /// "2.3.0" fails on Build and "02.3" fails because ToString(2) gives "2.3". The hash must be 64
    /// hex characters, the size from 1 byte to 512 MiB, and the notes at most 4000 characters.
    /// </summary>
    Release Verify(byte[] bytes) {
        var release = UpdateTrust.Verify<Release>(bytes);
        // Canonical shape is a 2-part version, so the recorded and download/name form are one string
        if (release.Channel != _channel || !Version.TryParse(release.Version, out var version) || version.Build != -1 || version.Revision != -1 || release.Version != version.ToString(2) || release.Sha256 == null || release.Sha256.Length != 64 || !release.Sha256.All(Uri.IsHexDigit) || release.Size is <= 0 or > 512L * 1024 * 1024 || release.Notes == null || release.Notes.Length > 4000) throw new IOException("The signed update metadata is invalid.");
        return release;
    }
    /// <summary>
    /// Downloads into a fresh random staging folder, fetching part-0, part-1 and so on until Size
    /// bytes arrive. A 20 MiB release takes parts of 8, 8 and 4 MiB and reports 40, 80 and 100
    /// percent.
    /// </summary>
    async Task<string> DownloadAsync(Release release, CancellationToken token, IProgress<int> progress) {
        var root = VersionsRoot(_channel); var staged = Path.Combine(root, Guid.NewGuid().ToString("N")); Directory.CreateDirectory(staged);
        // The finally block deletes the staging folder on every path. On success the extracted app
        // has already been moved out of it.
        try {
            var archive = Path.Combine(staged, "package.zip");
            using (var destination = new FileStream(archive, FileMode.CreateNew, FileAccess.Write, FileShare.None, 65536, true)) {
                var remaining = release.Size; var part = 0;
                while (remaining > 0) {
                    var expected = Math.Min(remaining, PartSize);
                    using var response = await Http.GetAsync(new Uri(Feed, $"{_channel}/{release.Version}/part-{part}"), HttpCompletionOption.ResponseHeadersRead, token); response.EnsureSuccessStatusCode();
                    using var source = await response.Content.ReadAsStreamAsync(token);
                    // CopyBoundedAsync rejects extra bytes, and this check rejects a short part,
                    // so each part must be exactly the expected length.
                    var start = destination.Position; await CopyBoundedAsync(source, destination, expected, token); if (destination.Position - start != expected) throw new IOException("An update part was incomplete.");
                    // The percentage is computed in long arithmetic before the cast, so sizes near
                    // the 512 MiB cap do not overflow.
                    remaining -= expected; progress.Report((int)((release.Size - remaining) * 100 / release.Size)); part++;
                }
            }
            using (var package = File.OpenRead(archive)) {
                // Reopens the finished archive and checks both its length and its hash. The hashes
                // are compared in constant time.
                if (package.Length != release.Size || !CryptographicOperations.FixedTimeEquals(await SHA256.HashDataAsync(package, token), Convert.FromHexString(release.Sha256!))) throw new CryptographicException("The downloaded update did not match its signed checksum.");
            }
            var extracted = Path.Combine(staged, "app"); await Task.Run(() => ZipFile.ExtractToDirectory(archive, extracted), token);
            // If the configured executable is absent, it falls back to a channel-specific name.
            // The returned path keeps whichever name was found.
            var executable = Path.Combine(extracted, _executable); if (!File.Exists(executable)) { var companionExecutable = Path.Combine(extracted, _channel == "rendafen" || _channel.StartsWith("companion", StringComparison.Ordinal) ? "CitadelMediaPlayer.exe" : "Citadel.exe"); if (File.Exists(companionExecutable)) executable = companionExecutable; }
            if (!File.Exists(executable)) throw new IOException("The update package is missing its executable.");
            // VersionsRoot names the version folder, so one older install can self update without colliding with another
            var versionFolder = Path.Combine(root, release.Version + "-" + Path.GetFileName(staged)); Directory.Move(extracted, versionFolder); return Path.Combine(versionFolder, Path.GetFileName(executable));
        } finally { Directory.Delete(staged, true); }
    }
    /// <summary>
    /// Counts bytes as they arrive and throws as soon as the total passes the maximum, before the
    /// overflowing chunk is written. Ending short is not an error here, so callers must check the
    /// length themselves.
    /// </summary>
    static async Task CopyBoundedAsync(Stream source, Stream destination, long maximum, CancellationToken token) {
        var buffer = new byte[65536]; long written = 0;
        while (true) { var read = await source.ReadAsync(buffer, token); if (read <= 0) break; written += read; if (written > maximum) throw new IOException("The update exceeded its expected size."); await destination.WriteAsync(buffer.AsMemory(0, read), token); }
    }
    // Shows release notes as an in-card scroll area with the card's own scroll line, arrow/page/home/end keys and
    // mouse wheel, so a longer changelog scrolls instead of clipping (the line only appears when the text really overflows).
    sealed class ReleaseNotesPanel : Panel {
        readonly Label body;
        /// <summary>
        /// Content height plus 5 px above and below, minus the visible height, and 0 when
        /// everything fits. A 400 px body in a 200 px panel gives 210.
        /// </summary>
        int offset; int Maximum => Math.Max(0, body.Height + 10 - ClientSize.Height);
        Rectangle Track => new(ClientSize.Width - 8, 5, 5, Math.Max(0, ClientSize.Height - 10));
        /// <summary>
        /// The thumb is proportional to the visible share, at least 18 px and at most the track. A
        /// 190 px track in a 200 px panel with a 400 px body gives 190*200/410 = 92.
        /// </summary>
        int ThumbHeight => Math.Min(Track.Height, Math.Max(18, Track.Height * ClientSize.Height / Math.Max(1, body.Height + 10)));
        /// <summary>
        /// The pointer Y and scroll offset recorded when a drag begins, so moves are measured from
        /// that start.
        /// </summary>
        int dragOrigin, dragOffset;
        internal ReleaseNotesPanel(string message) {
            DoubleBuffered = true; BackColor = Color.Transparent;
            AccessibleName = "Release notes"; SetStyle(ControlStyles.Selectable, true); TabStop = true;
            // The label name is what DownloadWithProgressAsync looks up. UseMnemonic off makes
            // ampersands in the notes show literally.
            body = new Label { Name = "updateNotes", Text = message, AutoSize = true, UseMnemonic = false, BackColor = Color.Transparent, ForeColor = AppTheme.Muted, Font = new Font("Segoe UI", 11), Location = new Point(1, 5) };
            // Wheel input over the label is forwarded, and a size change re-clamps the offset
            // because Maximum changes with it.
            body.MouseWheel += (_, e) => ScrollTo(offset - e.Delta / 3); body.SizeChanged += (_, _) => ScrollTo(offset); Controls.Add(body);
        }
        /// <summary>
        /// Skips resizes that arrive before body is assigned. The width limit leaves room for the
        /// track, and a height of 0 lets the label grow as it wraps.
        /// </summary>
        protected override void OnResize(EventArgs e) { base.OnResize(e); if (body == null) return; body.MaximumSize = new Size(Math.Max(1, ClientSize.Width - 22), 0); ScrollTo(offset); }
        protected override void OnPaint(PaintEventArgs e) {
            base.OnPaint(e); if (Maximum == 0 || Track.Height < 5) return;
            e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
            using var track = AppTheme.Rounded(Track, 2.5f); using (var b = new SolidBrush(AppTheme.Border)) e.Graphics.FillPath(b, track);
            // Maps the offset linearly onto the free track length: offset 0 puts the thumb at the
            // top, and offset Maximum puts it at the bottom.
            var top = Track.Top + offset * (Track.Height - ThumbHeight) / Maximum;
            using var thumb = AppTheme.Rounded(new Rectangle(Track.X, top, Track.Width, ThumbHeight), 2.5f); using var a = new SolidBrush(AppTheme.Accent); e.Graphics.FillPath(a, thumb);
        }
        /// <summary>
        /// One standard wheel notch (Delta 120) scrolls 40 px.
        /// </summary>
        protected override void OnMouseWheel(MouseEventArgs e) => ScrollTo(offset - e.Delta / 3);
        protected override void OnMouseDown(MouseEventArgs e) {
            base.OnMouseDown(e); Focus();
            // The hit area is the track widened by 4 px on each side, which makes the thin line
            // easier to grab.
            if (e.Button != MouseButtons.Left || Maximum == 0 || !Rectangle.Inflate(Track, 4, 0).Contains(e.Location)) return;
            var top = Track.Top + offset * (Track.Height - ThumbHeight) / Maximum;
            // A click outside the thumb first jumps so the thumb centre sits under the pointer,
            // then the drag starts from there.
            if (e.Y < top || e.Y >= top + ThumbHeight) ScrollTo((e.Y - Track.Top - ThumbHeight / 2) * Maximum / Math.Max(1, Track.Height - ThumbHeight));
            dragOrigin = e.Y; dragOffset = offset; Capture = true;
        }
        /// <summary>
        /// Converts pointer movement since the drag began into content offset with the same ratio
        /// used for painting.
        /// </summary>
        protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) ScrollTo(dragOffset + (e.Y - dragOrigin) * Maximum / Math.Max(1, Track.Height - ThumbHeight)); }
        protected override void OnMouseUp(MouseEventArgs e) { Capture = false; base.OnMouseUp(e); }
        protected override bool ProcessCmdKey(ref Message msg, Keys keyData) {
            if (Maximum == 0) return base.ProcessCmdKey(ref msg, keyData); // nothing to scroll, so Tab/Enter keep their normal job
            switch (keyData) {
                case Keys.Down: ScrollTo(offset + 30); return true;
                case Keys.Up: ScrollTo(offset - 30); return true;
                // Page keys scroll by one full visible height.
                case Keys.PageDown: ScrollTo(offset + ClientSize.Height); return true;
                case Keys.PageUp: ScrollTo(offset - ClientSize.Height); return true;
                case Keys.Home: ScrollTo(0); return true;
                case Keys.End: ScrollTo(Maximum); return true;
                default: return base.ProcessCmdKey(ref msg, keyData);
            }
        }
        /// <summary>
        /// Every scroll path ends here. It clamps to 0..Maximum and shifts the label up by the
        /// offset from its 5 px top margin.
        /// </summary>
        void ScrollTo(int next) { offset = Math.Clamp(next, 0, Maximum); body.Top = 5 - offset; Invalidate(); }
    }
    /// <summary>
    /// Returns true only when the action button closed the window. Close, Later and Escape all give
    /// Cancel.
    /// </summary>
    static bool ShowDialog(Form owner, string title, string message, string? action = null) { using var window = CreateDialog(owner, title, message, action); return window.ShowDialog(owner) == DialogResult.OK; }
    /// <summary>
    /// Builds a borderless 520x328 themed window. The caller owns it and must dispose it. A null
    /// action leaves only a Close button.
    /// </summary>
    static Form CreateDialog(Form owner, string title, string message, string? action) {
        var window = new Form { Text = "Fenlalio Updates", StartPosition = FormStartPosition.CenterParent, ClientSize = new Size(520, 328), FormBorderStyle = FormBorderStyle.None, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, BackColor = AppTheme.Background, ForeColor = AppTheme.Text };
        window.AutoScaleMode = AutoScaleMode.Dpi;
        var card = new CardPanel { Dock = DockStyle.Fill, Padding = new Padding(28), Floating = true };
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, RowCount = 4, BackColor = Color.Transparent };
        // Rows hold the logo, the title, the notes panel taking the rest, and the buttons.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 38)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 56)); layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100)); layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 58));
        var logoRow = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false, Padding = Padding.Empty };
        // The icon is disposed right after its bitmap copy is made, and that bitmap is disposed
        // with the picture box.
        using var icon = AppBranding.CreateIcon(); var logo = new PictureBox { Size = new Size(30, 30), SizeMode = PictureBoxSizeMode.Zoom, Image = icon.ToBitmap(), Margin = new Padding(0, 1, 9, 0) }; logo.Disposed += (_, _) => logo.Image?.Dispose(); logoRow.Controls.Add(logo);
        var brand = AppTheme.Label("UPDATES", 9.5f, true); brand.ForeColor = AppTheme.Accent; brand.Size = new Size(80, 30); logoRow.Controls.Add(brand);
        // The window has no solid edge outline, and the update page follows the app's layered backgrounds
        layout.Controls.Add(logoRow, 0, 0);
        layout.Controls.Add(AppTheme.Label(title, 21, true), 0, 1);
        layout.Controls.Add(new ReleaseNotesPanel(message) { Dock = DockStyle.Fill }, 0, 2);
        var buttons = new FlowLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(0, 9, 0, 0), FlowDirection = FlowDirection.RightToLeft };
        var close = new ModernButton { Text = action == null ? "Close" : "Later", Width = 100, Height = 36, DialogResult = DialogResult.Cancel };
        window.CancelButton = close;
        // The flow runs right to left, so the action button, added first, sits at the right edge
        // with Later or Close to its left.
        if (action != null) { var update = new ModernButton { Text = action, Width = 152, Height = 36, Primary = true, DialogResult = DialogResult.OK }; buttons.Controls.Add(update); window.AcceptButton = update; }
        buttons.Controls.Add(close);
        layout.Controls.Add(buttons, 0, 3); card.Controls.Add(layout); window.Controls.Add(card);
        // Rebuilds the rounded clip region on every resize and disposes the previous one.
        window.SizeChanged += (_, _) => { using var path = AppTheme.Rounded(window.ClientRectangle, 27); window.Region?.Dispose(); window.Region = new Region(path); };
        window.Load += (_, _) => { using var path = AppTheme.Rounded(window.ClientRectangle, 27); window.Region = new Region(path); };
        return window;
    }
    /// <summary>
    /// Either hands the path to the in-place installer, or starts the executable from its version
    /// folder.
    /// </summary>
    void Launch(string? executable) {
        if (_installInPlace != null) { _installInPlace(executable!); return; }  // Rotates the pinned app folder instead of running from a side folder
        // For the "fenlalio" channel, UpdateCitadelShortcut is called with the new path before the
        // process starts.
        if (_channel == "fenlalio") UpdateCitadelShortcut(executable);
        // The using releases only the Process handle. The started app keeps running, with its own
        // folder as its working directory.
        using var _ = Process.Start(new ProcessStartInfo(executable!) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(executable) })!;
    }
    const int PartSize = 8 * 1024 * 1024;
    /// <summary>
    /// Redirects are not followed, so a 3xx reply fails EnsureSuccessStatusCode. The 5-minute
    /// timeout applies to each request.
    /// </summary>
    static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(5) };
    bool busy;
    /// <summary>
    /// An environment variable can replace the default feed base. It is read once, when the type is
    /// first used.
    /// </summary>
    static readonly Uri Feed = new(Environment.GetEnvironmentVariable("RENDAFEN_UPDATE_FEED") ?? "https://updates.companion-host.example/");
    sealed record Release(string Channel, string Version, string? Notes, string? Sha256, long Size);
}
