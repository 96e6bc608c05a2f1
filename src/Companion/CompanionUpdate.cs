/*
 * Replaces the installed executable with a newer downloaded build, using two processes.
 * StartInstaller launches the downloaded copy with the installed path and the current process id.
 * That copy calls InstallAndRestart, which checks that it runs from the update cache, waits for
 * the old process to exit and calls ReplaceExecutable. ReplaceExecutable checks that both files
 * are regular files and that the download has a higher file version. It stages the executable and
 * its support files as SHA-256-verified copies, swaps them in with backups and restarts the app.
 * If any step before the restart succeeds throws, the old files are restored from those backups.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace RenviRex.Companion;

internal static class CompanionUpdate
{
    /// <summary>
    /// The downloaded executable starts with its own folder as working directory, and this process
    /// does not wait for it.
    /// </summary>
    internal static void StartInstaller(string source)
    {
        string current = Environment.ProcessPath ??
            throw new IOException("The current Companion executable is unavailable.");

        ProcessStartInfo info = StartInfo(source);
        info.ArgumentList.Add("--install-update");
        info.ArgumentList.Add(current);
        // The id is formatted with the invariant culture so that the child's int.TryParse in Main
        // reads it back unchanged.
        info.ArgumentList.Add(Environment.ProcessId.ToString(
            System.Globalization.CultureInfo.InvariantCulture));
        using Process installer = Process.Start(info) ??
            throw new IOException("The Companion installer did not start.");
    }

    /// <summary>
    /// Runs inside the downloaded copy. Only the listed exception kinds are logged and shown to the
    /// user; any other kind propagates.
    /// </summary>
    internal static void InstallAndRestart(string destination, int previousPid)
    {
        try
        {
            string source = Environment.ProcessPath ??
                throw new IOException("The downloaded executable is unavailable.");
            // The trailing separator is trimmed and then one is appended, so a sibling such as
            // "...\versions2\app.exe" does not pass as inside "...\versions".
            string cache = Path.TrimEndingDirectorySeparator(
                Path.GetFullPath(AppUpdater.VersionsRoot(ProductEdition.CompanionUpdateChannel)));
            if (!Path.GetFullPath(source).StartsWith(
                cache + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase))
                throw new IOException("The installer must run from Companion's verified update cache.");
            // The old process must be gone first, because Windows keeps a running executable
            // locked against replacement.
            WaitForExit(previousPid);
            ReplaceExecutable(destination, source, path =>
            {
                using Process _ = Process.Start(StartInfo(path)) ??
                    throw new IOException("The updated Companion could not start.");
            });
        }
        catch (Exception error) when (
            error is IOException or UnauthorizedAccessException or
                System.ComponentModel.Win32Exception or ArgumentException or InvalidOperationException)
        {
            Program.WriteFault(error.ToString());
            MessageBox.Show(
                error.Message,
                "Could not update RendaFen",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// If no process has this id, GetProcessById throws ArgumentException and there is nothing to
    /// wait for. Otherwise the wait is limited to 20 seconds.
    /// </summary>
    private static void WaitForExit(int pid)
    {
        Process process;
        try { process = Process.GetProcessById(pid); }
        catch (ArgumentException) { return; }
        using (process)
        {
            if (!process.WaitForExit(20_000))
                throw new IOException("Close the running Companion and retry the update.");
        }
    }

    internal static void ReplaceExecutable(string destination, string source, Action<string> restart)
    {
        destination = Path.GetFullPath(destination);
        source = Path.GetFullPath(source);
        string folder = Path.GetDirectoryName(destination)!;
        // Any reparse point on either file or either folder is refused, so that the replacements
        // cannot be redirected elsewhere.
        if (!File.Exists(destination) || !File.Exists(source) ||
            IsLink(folder) || IsLink(destination) || IsLink(source) ||
            IsLink(Path.GetDirectoryName(source)!))
            throw new IOException("The Companion update requires regular executable files and folders.");
        FileVersionInfo currentInfo = FileVersionInfo.GetVersionInfo(destination);
        FileVersionInfo updateInfo = FileVersionInfo.GetVersionInfo(source);
        if (!IsCompanion(currentInfo) || !IsCompanion(updateInfo) ||
            !Version.TryParse(currentInfo.FileVersion, out Version? currentVersion) ||
            !Version.TryParse(updateInfo.FileVersion, out Version? updateVersion) ||
            updateVersion <= currentVersion)
            throw new IOException("The update must be a newer RendaFen executable.");
        // A fresh GUID keeps the staged names unique, and File.Copy below would throw if one of
        // them already existed.
        string id = Guid.NewGuid().ToString("N");
        string staged = Path.Combine(folder, "Companion-update-" + id);
        string replacement = staged + ".tmp";
        string previous = staged + ".previous";
        string target = Path.Combine(folder, AppBranding.CompanionExecutable);
        // When the installed file has another name, it ends up as RendaFen.exe. An existing
        // RendaFen.exe in the folder is refused rather than overwritten.
        bool rename = !string.Equals(target, destination, StringComparison.OrdinalIgnoreCase);
        if (rename && File.Exists(target))
            throw new IOException("RendaFen.exe already exists in this folder.");
        var support = new List<SupportFile>();
        // Becomes true only after the restart callback returns. FinishSupport uses it to choose
        // between rolling back and cleaning up.
        bool committed = false;
        try
        {
            StageSupport(source, folder, staged, support);
            File.Copy(source, replacement);
            using (var expected = File.OpenRead(source))
            using (var actual = File.OpenRead(replacement))
                if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(expected), SHA256.HashData(actual)))
                    throw new IOException("The staged Companion executable differs from the downloaded copy.");
            // Existed is recorded before the swap so that rollback knows whether to restore a
            // backup or delete a new file. Applied is set only after the swap succeeds.
            foreach (SupportFile file in support)
            {
                file.Existed = File.Exists(file.Target);
                if (file.Existed) File.Replace(file.Staged, file.Target, file.Backup);
                else File.Move(file.Staged, file.Target);
                file.Applied = true;
            }
            // The old executable is kept as the ".previous" file in the same folder until the
            // restart succeeds.
            File.Replace(replacement, destination, previous);
            bool renamed = false;
            try
            {
                if (rename)
                {
                    File.Move(destination, target);
                    renamed = true;
                }
                restart(target);
                committed = true;
            }
            catch
            {
                // The rename is undone first so that destination exists again before the previous
                // executable is restored over it. The rethrow leaves committed false, so the
                // finally block also rolls back the support files.
                if (renamed) File.Move(target, destination);
                File.Replace(previous, destination, null);
                throw;
            }
            // The old executable's backup is removed only after a successful restart.
            DeleteTemporary(previous);
        }
        finally
        {
            // After a successful File.Replace the ".tmp" file no longer exists, so this mainly
            // clears leftovers when a step fails.
            DeleteTemporary(replacement);
            FinishSupport(support, committed);
        }
    }

    /// <summary>
    /// The two capture libraries are all-or-nothing: if one is present, both are required, and if
    /// neither is present, neither is staged. Every file under "licenses" is added by its path
    /// relative to the source folder.
    /// </summary>
    private static void StageSupport(
        string source,
        string folder,
        string prefix,
        List<SupportFile> files)
    {
        string sourceRoot = Path.GetDirectoryName(source)!;
        var optionalFiles = new[]
        {
            "ScreenCapture.NET.dll",
            "ScreenCapture.NET.DX11.dll"
        };
        bool package = optionalFiles.Any(name =>
            File.Exists(Path.Combine(sourceRoot, name)));
        if (package && optionalFiles.Any(name =>
            !File.Exists(Path.Combine(sourceRoot, name))))
            throw new IOException("The Companion update is missing a capture library.");
        var planned = package
            ? optionalFiles.ToList()
            : new List<string>();
        string licenses = Path.Combine(sourceRoot, "licenses");
        if (Directory.Exists(licenses))
        {
            if (IsLink(licenses))
                throw new IOException("The update licenses must be regular files.");
            foreach (string directory in Directory.EnumerateDirectories(
                licenses,
                "*",
                SearchOption.AllDirectories))
                if (IsLink(directory))
                    throw new IOException("The update contains a linked support folder.");
            planned.AddRange(Directory.EnumerateFiles(licenses, "*", SearchOption.AllDirectories)
                .Select(path => Path.GetRelativePath(sourceRoot, path)));
        }
        foreach (string relative in planned)
        {
            string file = Path.Combine(sourceRoot, relative);
            string target = Path.Combine(folder, relative);
            string? parent = Path.GetDirectoryName(target);
            // Walks up from the target's parent toward the install folder, stopping below the
            // folder itself, and refuses any existing linked directory on the way.
            while (parent is not null &&
                   parent.StartsWith(folder + Path.DirectorySeparatorChar,
                       StringComparison.OrdinalIgnoreCase))
            {
                if (Directory.Exists(parent) && IsLink(parent))
                    throw new IOException("The installation contains a linked support folder.");
                parent = Path.GetDirectoryName(parent);
            }
            if (IsLink(file) || File.Exists(target) && IsLink(target))
                throw new IOException("Companion support files must be regular files.");
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            var support = new SupportFile(
                target,
                prefix + ".support-" + files.Count,
                prefix + ".support-backup-" + files.Count);
            // The entry is added before copying, so a partly staged file is still deleted by
            // FinishSupport if the copy or the hash check throws. files.Count numbers each staged
            // name uniquely.
            files.Add(support);
            File.Copy(file, support.Staged);
            using var expected = File.OpenRead(file);
            using var actual = File.OpenRead(support.Staged);
            if (!CryptographicOperations.FixedTimeEquals(
                SHA256.HashData(expected),
                SHA256.HashData(actual)))
                throw new IOException("A staged Companion support file differs from the downloaded copy.");
        }
    }

    /// <summary>
    /// Walks the files in reverse order of application. When nothing was committed, each applied
    /// file is restored from its backup or deleted if it is new. A file's backup is deleted only
    /// after commit or a successful restore; failed restores keep the backup and are reported
    /// together at the end.
    /// </summary>
    private static void FinishSupport(List<SupportFile> files, bool committed)
    {
        var problems = new List<Exception>();
        foreach (SupportFile file in files.AsEnumerable().Reverse())
        {
            bool removeBackups = committed;
            try
            {
                if (!committed && file.Applied)
                {
                    if (file.Existed) File.Replace(file.Backup, file.Target, null);
                    else File.Delete(file.Target);
                }
                removeBackups = true;
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                problems.Add(error);
            }
            finally
            {
                DeleteTemporary(file.Staged);
                if (removeBackups) DeleteTemporary(file.Backup);
            }
        }
        if (problems.Count > 0)
            throw new IOException(
                "Companion could not restore all support files. Backups were retained.",
                new AggregateException(problems));
    }

    private sealed class SupportFile
    {
        internal readonly string Target;
        internal readonly string Staged;
        internal readonly string Backup;
        internal bool Applied;
        internal bool Existed;

        public SupportFile(string target, string staged, string backup)
        {
            Target = target;
            Staged = staged;
            Backup = backup;
        }
    }

    /// <summary>
    /// Both the product name (one of two values) and the original filename (one of three values)
    /// must match.
    /// </summary>
    private static bool IsCompanion(FileVersionInfo info) =>
        (info.ProductName is "Citadel Companion" or "RendaFen") &&
        info.OriginalFilename is
            "JinxKeyboardRelay.dll" or
            "CitadelMediaPlayer.dll" or
            "RendaFen.dll";

    /// <summary>
    /// Any reparse point counts as a link, including symbolic links and junctions.
    /// </summary>
    private static bool IsLink(string path) =>
        (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0;

    private static ProcessStartInfo StartInfo(string path) =>
        new(path) { WorkingDirectory = Path.GetDirectoryName(path)! };

    /// <summary>
    /// Failures are logged instead of thrown, so cleanup never hides the exception that caused the
    /// rollback.
    /// </summary>
    private static void DeleteTemporary(string path)
    {
        try { File.Delete(path); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        { Program.WriteFault(error.ToString()); }
    }
}
