namespace CPod.App;

internal static class Program
{
    /// <summary>Running under Mono, whose Windows Forms differs in what it draws.</summary>
    internal static readonly bool OnMono = Type.GetType("Mono.Runtime") is not null;

    [STAThread]
    private static void Main(string[] args)
    {
        // High-DPI must be set before any window exists.
        ApplicationConfiguration.Initialize();

        // Has to run before MainForm is built, because SetUnhandledExceptionMode throws once any
        // window has been created.
        InstallCrashGuards();

        var settings = AppSettings.Load();
        var form = new MainForm(settings);

        // A path on the command line opens the pod immediately — shell context menu, "open with",
        // or shortcut all pass the file this way.
        // An option's value, such as the --capture target, is not a file to open.
        var initial = args.Where((_, i) => i == 0 || args[i - 1] is not ("--capture" or "--select" or "--dialog" or "--mode"))
            .FirstOrDefault(File.Exists);
        if (initial is not null)
        {
            // Deferred to Shown so the pod opens into a window that is already on screen.
            form.Shown += (_, _) => form.OpenOnStartup(initial);
        }

        // Automated capture for verifying the UI without interaction:
        //   CPod.App.exe [podfile] --capture out.png                              [--select entry] [--mode model] [--listen]
        //   CPod.App.exe [podfile] --capture out.png --dialog name
        var captureIndex = Array.IndexOf(args, "--capture");
        // A --capture with nothing after it is ignored, and the app runs normally.
        if (captureIndex >= 0 && captureIndex + 1 < args.Length)
        {
            var target = args[captureIndex + 1];
            var selectIndex = Array.IndexOf(args, "--select");
            // Each option takes the argument after it; a flag given last, with no value, counts as
            // absent.
            var selectPath = selectIndex >= 0 && selectIndex + 1 < args.Length ? args[selectIndex + 1] : null;
            var dialogIndex = Array.IndexOf(args, "--dialog");
            var dialog = dialogIndex >= 0 && dialogIndex + 1 < args.Length ? args[dialogIndex + 1] : null;
            var modeIndex = Array.IndexOf(args, "--mode");
            var mode = modeIndex >= 0 && modeIndex + 1 < args.Length ? args[modeIndex + 1] : null;
            form.Shown += async (_, _) =>
            {
                if (selectPath is not null)
                {
                    form.SelectEntryByPath(selectPath);
                }
                if (mode is not null)
                {
                    form.SetDrawMode(mode);
                }
                if (args.Contains("--listen"))
                {
                    form.PlaySelection();
                }
                // Gives the selection, draw mode and playback time to settle and paint before the
                // picture is taken.
                await Task.Delay(1200);
                if (dialog is not null)
                {
                    form.CaptureDialog(dialog, target);
                }
                else
                {
                    form.CaptureTo(target);
                }
                // Closes the app afterwards so a capture run needs no interaction.
                form.ForceClose();
            };
        }

        Application.Run(form);
    }

    /// <summary>
    /// Without these, any exception that escapes a click handler kills the process with no
    /// message. Now the crash is caught, written to a log with its full detail, and the app
    /// keeps running. An error that cannot be caught is still reported before the process dies.
    /// </summary>
    private static void InstallCrashGuards()
    {
        // Routes UI-thread exceptions to ThreadException instead of ending the process.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        Application.ThreadException += (_, e) => Report(e.Exception, "Unexpected error", fatal: false);
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Report(e.ExceptionObject as Exception,
            "Fatal error", fatal: true);
    }

    private static void Report(Exception? ex, string title, bool fatal)
    {
        var detail = ex?.ToString() ?? "Unknown error.";
        try
        {
            var log = Path.Combine(AppSettings.ConfigDirectory, "crash.log");
            // The folder may not exist yet if settings were never saved.
            Directory.CreateDirectory(AppSettings.ConfigDirectory);
            File.AppendAllText(log, $"[{DateTime.Now:u}] {title}{Environment.NewLine}{detail}{Environment.NewLine}{Environment.NewLine}");
            var lead = fatal ? "C-POD has to close.\n\n" : "Something went wrong, but C-POD can carry on.\n\n";
            MessageBox.Show(lead + (ex?.Message ?? "Unknown error.") + "\n\nDetails written to:\n" + log,
                title, MessageBoxButtons.OK, fatal ? MessageBoxIcon.Error : MessageBoxIcon.Warning);
        }
        catch
        {
            // Nothing more to do; never let the crash handler itself throw.
        }
    }
}
