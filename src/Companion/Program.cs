/*
 * Entry point with two modes. With "--install-update", a destination and a process id, it only
 * installs an update. Otherwise it holds a named mutex so that one instance runs, shows the window
 * loop, and then runs any action registered through LaunchAfterExit.
 */
using RenviRex.Licensing;

namespace RenviRex.Companion;

static class Program
{
    private const string InstanceMutex = "Global\\Citadel.Companion.5847f845-045a-48fb-92e1-78d8b4ff91cc";
    private static Action? launchAfterExit;

    internal static void LaunchAfterExit(Action launch) => launchAfterExit = launch;

    [STAThread]
    static void Main(string[] args)
    {
        ApplicationConfiguration.Initialize();
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // The pattern needs exactly three arguments. An id that does not parse, or is zero or
        // negative, ends the program without doing anything.
        if (args is ["--install-update", var destination, var parent])
        {
            if (int.TryParse(parent, out int previousPid) && previousPid > 0)
                CompanionUpdate.InstallAndRestart(destination, previousPid);
            return;
        }
        AppDomain.CurrentDomain.UnhandledException += (_, error) =>
            WriteFault(error.ExceptionObject.ToString() ?? "Unhandled error");

        try
        {
            if (!RunSingleInstance(RunWindow))
            {
                MessageBox.Show(
                    "RendaFen is already open. Look for it in the system tray.",
                    "RendaFen",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }
        }
        catch (UnauthorizedAccessException error)
        {
            WriteFault(error.ToString());
            MessageBox.Show(
                "Windows denied access to Companion’s single-instance lock.",
                "RendaFen",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
            return;
        }
        // This runs after RunSingleInstance has released the mutex, so a newly started instance
        // can take it.
        try { launchAfterExit?.Invoke(); }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException
            or System.ComponentModel.Win32Exception)
        {
            WriteFault(error.ToString());
            MessageBox.Show(
                "The update downloaded, but Companion could not restart. " + error.Message,
                "RendaFen",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }
    }

    /// <summary>
    /// The PrivateTuner edition opens the form without signing in. Otherwise cancelling sign-in, or
    /// getting no lease, ends the loop, and a form that closes with ReturnToSignIn set shows the
    /// sign-in dialog again.
    /// </summary>
    private static void RunWindow()
    {
        if (ProductEdition.PrivateTuner)
        {
            using var tuner = new CompanionForm();
            Application.ThreadException += (_, error) => tuner.ReportFault(error.Exception);
            Application.Run(tuner);
            return;
        }

        // The RENDAFEN_LICENSE_SERVER environment variable, when set, replaces the built-in server
        // URL.
        using var client = new LicenseClient(
            new Uri(Environment.GetEnvironmentVariable("RENDAFEN_LICENSE_SERVER") ?? LicenseTrust.ServerUrl),
            LicenseTrust.PublicKeyPem,
            new ActivationStore(
                Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "JinxCompanion",
                    "Licensing"),
                null,
                true),
            true);
        using var discord = new DiscordClient(client, "companion", null);
        while (true)
        {
            using var signIn = new DiscordSignInDialog(discord, true, true);
            if (signIn.ShowDialog() != DialogResult.OK || signIn.Lease is null) return;
            using var form = new CompanionForm(discord, signIn.Lease);
            ThreadExceptionEventHandler watch = (_, error) => form.ReportFault(error.Exception);
            // The handler is removed after each round so that a disposed form never receives later
            // thread exceptions.
            Application.ThreadException += watch;
            try { Application.Run(form); }
            finally { Application.ThreadException -= watch; }
            if (!form.ReturnToSignIn) return;
        }
    }

    /// <summary>
    /// WaitOne(0) does not block. A mutex abandoned by a crashed instance counts as owned, and the
    /// mutex is released even if run throws.
    /// </summary>
    internal static bool RunSingleInstance(Action run)
    {
        using var mutex = new Mutex(false, InstanceMutex);
        bool owned;
        try { owned = mutex.WaitOne(0); }
        catch (AbandonedMutexException) { owned = true; }
        if (!owned) return false;
        try
        {
            run();
            return true;
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Appends one line stamped with the round-trip "O" timestamp. File errors are swallowed so
    /// that logging can never throw from an error path.
    /// </summary>
    internal static void WriteFault(string message)
    {
        try
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "JinxCompanion");
            Directory.CreateDirectory(folder);
            File.AppendAllText(
                Path.Combine(folder, "faults.log"),
                $"[{DateTimeOffset.Now:O}] {message}{Environment.NewLine}");
        }
        catch (Exception fileError) when (fileError is IOException or UnauthorizedAccessException)
        {
        }
    }
}
