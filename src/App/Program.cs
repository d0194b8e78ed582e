/*
 * Starts the program in one of two ways. With exactly five arguments beginning with --apply-update
 * and a numeric process id, it only applies an update through UpdateInstaller.Apply. Otherwise it
 * starts the tray app under a named mutex so only one instance runs. A later instance wakes the
 * first through a named auto-reset event and exits. Smoke tests use their own mutex and event
 * names, so they do not collide with an instance that is already running.
 */
namespace M_Transparent;

internal static class Program
{
    [STAThread]
    private static int Main(string[] args)
    {
        // This argument shape matches what UpdateService passes to the updater copy: the flag, the
        // archive path, the process id, the executable path and the hash. Any other arguments fall
        // through to normal startup.
        if (args.Length == 5 &&
            args[0].Equals("--apply-update", StringComparison.OrdinalIgnoreCase) &&
            int.TryParse(args[2], out var processId))
        {
            return UpdateInstaller.Apply(args[1], processId, args[3], args[4]);
        }

        var trayStart = args.Contains("--tray", StringComparer.OrdinalIgnoreCase);
        var smokeTest = args.Contains("--smoke-test", StringComparer.OrdinalIgnoreCase);
        var mutexName = smokeTest
            ? @"Local\M_Transparent_SmokeTest"
            : @"Local\M_Transparent_SingleInstance";
        var activationName = smokeTest
            ? @"Local\M_Transparent_SmokeActivation"
            : @"Local\M_Transparent_ShowWindow";
        // Both the first and later instances open this same named event. Auto-reset means one Set
        // releases one wait and then clears itself.
        using var activationSignal = new EventWaitHandle(
            false,
            EventResetMode.AutoReset,
            activationName);
        using var singleInstance = new Mutex(
            true,
            mutexName,
            out var isFirstInstance);
        // A second tray start stays silent, while a plain start asks the first instance through
        // the event. Either way this process exits with 0.
        if (!isFirstInstance)
        {
            if (!smokeTest && !trayStart)
            {
                activationSignal.Set();
            }

            return 0;
        }

        try
        {
            ApplicationConfiguration.Initialize();
            // A smoke test always starts in the tray, and only a smoke test gets the exit menu.
            Application.Run(new MainForm(
                trayStart: trayStart || smokeTest,
                allowExitMenu: smokeTest,
                activationSignal: activationSignal));
            return 0;
        }
        catch (Exception exception)
        {
            // The error dialog is skipped in smoke tests, and exit code 1 reports the failure.
            if (!smokeTest)
            {
                MessageBox.Show(
                    "M_Transparent konnte nicht gestartet werden:\n\n" +
                    exception.Message,
                    "M_Transparent",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }

            return 1;
        }
    }
}
