/*
 * Starts the desktop app by making sure only one instance runs, setting up WinForms and crash
 * logging, and requiring acceptance of the usage terms before the main window opens. The logger
 * and settings store are created once and passed into the form together with the scanning, export,
 * recycle, privilege and cache services. A second launch only signals the running instance and
 * exits. An elevated restart instead waits for the old instance to release the single-instance
 * lock. An optional `--scan` argument gives the form a start path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using FileAgent.Core;
using FileAgent.Infrastructure.Windows;

namespace FileAgent.WinForms;

static class Program
{
    /// <summary>
    /// WinForms windows, common dialogs and clipboard access need a single-threaded apartment on
    /// the UI thread.
    /// </summary>
    [STAThread]
    static void Main(string[] args)
    {
        // The coordinator is held for the whole of Main, so this process stays primary until the
        // message loop ends. A null result means another instance was signalled, or the lock never
        // became free.
        using var singleInstance = AcquireSingleInstance(args);
        if (singleInstance is null)
        {
            return;
        }

        FileAppLogger? logger = null;
        try
        {
            ApplicationConfiguration.Initialize();
            // This must run before any window is created. It routes exceptions thrown on the UI
            // thread to the ThreadException handler registered just below.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            logger = new FileAppLogger();
            RegisterExceptionHandling(logger);
            var settings = new JsonSettingsStore();
            // If the terms are declined, Main returns before any form exists, and the process ends
            // without an error dialog.
            if (!EnsureTermsAccepted(settings, logger))
            {
                return;
            }

            var scanPath = ParseScanPath(args);
            var scanner = new ScanService(new Infrastructure.Windows.WindowsAllocatedSizeProvider());
            var form = new MainForm(
                scanner,
                new CsvExportService(),
                new Infrastructure.Windows.WindowsRecycleBinService(),
                new Infrastructure.Windows.WindowsPrivilegeService(),
                settings,
                new Infrastructure.Windows.JsonScanCacheStore(),
                logger,
                scanPath);
            // Listening starts only after the window is shown, so activation requests from later
            // launches always reach a visible form.
            form.Shown += (_, _) => singleInstance.StartListening(form.RequestActivation);
            Application.Run(form);
        }
        catch (Exception exception)
        {
            // The logger is still null if startup fails before or while it is created, which is
            // why the conditional call is used.
            logger?.Error("Startfehler", exception);
            ShowFatalError(exception);
        }
    }

    /// <summary>
    /// Returns the coordinator when this process owns the named lock. When another process owns it,
    /// a normal launch signals that process and returns null. A launch with `--admin-restart`
    /// instead polls until the previous instance has exited and released the lock.
    /// </summary>
    private static SingleInstanceCoordinator? AcquireSingleInstance(IReadOnlyList<string> args)
    {
        const string mutexName = "AllaLix.FileAgent";
        var primary = SingleInstanceCoordinator.Create(mutexName);
        if (primary.IsPrimary)
        {
            return primary;
        }

        // The comparison ignores case, so `--ADMIN-RESTART` also counts.
        var restartingAsAdministrator = args.Any(argument =>
            string.Equals(argument, "--admin-restart", StringComparison.OrdinalIgnoreCase));

        if (!restartingAsAdministrator)
        {
            primary.SignalPrimaryInstance();
            primary.Dispose();
            return null;
        }

        primary.Dispose();
        // Polling every 100 ms for 8 seconds gives roughly 80 attempts. Each failed coordinator is
        // disposed before the next try, so only one is held at a time.
        var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(8);
        while (DateTime.UtcNow < deadline)
        {
            Thread.Sleep(100);
            primary = SingleInstanceCoordinator.Create(mutexName);
            if (primary.IsPrimary)
            {
                return primary;
            }

            primary.Dispose();
        }

        return null;
    }

    private static bool EnsureTermsAccepted(ISettingsStore settingsStore, IAppLogger logger)
    {
        // Main is synchronous, so the async load and save are blocked on directly on the UI thread
        // before the message loop starts.
        var settings = settingsStore.LoadAsync().GetAwaiter().GetResult();
        if (!UsageTerms.RequiresAcceptance(settings))
        {
            return true;
        }

        using var termsDialog = new TermsDialog(acceptanceRequired: true)
        {
            Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application
        };
        if (termsDialog.ShowDialog() != DialogResult.OK)
        {
            logger.Info("TermsDeclined", "2026-08-07.2");
            return false;
        }

        // The accepted version and the local acceptance time are stored and saved together, before
        // the log entry is written.
        settings.AcceptedTermsVersion = "2026-08-07.2";
        settings.AcceptedTermsAt = DateTimeOffset.Now;
        settingsStore.SaveAsync(settings).GetAwaiter().GetResult();
        logger.Info("TermsAccepted", "2026-08-07.2");
        return true;
    }

    private static void RegisterExceptionHandling(IAppLogger logger)
    {
        // Any exception on the UI thread is logged, reported, and then ends the application
        // instead of continuing in an unknown state.
        Application.ThreadException += (_, eventArgs) =>
        {
            logger.Error("Unerwarteter Oberflächenfehler", eventArgs.Exception);
            ShowFatalError(eventArgs.Exception);
            Application.Exit();
        };

        // Exceptions from other threads are only logged here. No dialog is shown, and the
        // exception object is skipped if it is not an Exception.
        AppDomain.CurrentDomain.UnhandledException += (_, eventArgs) =>
        {
            if (eventArgs.ExceptionObject is Exception exception)
            {
                logger.Error("Unerwarteter Anwendungsfehler", exception);
            }
        };
    }

    private static void ShowFatalError(Exception exception)
    {
        MessageBox.Show(
            $"FileAgent konnte nicht gestartet oder weiter ausgeführt werden.\n\n{exception.Message}\n\n" +
            "Ein Diagnoseprotokoll wurde unter %LocalAppData%\\FileAgent\\Logs gespeichert.",
            "FileAgent – Fehler",
            MessageBoxButtons.OK,
            MessageBoxIcon.Error);
    }

    /// <summary>
    /// Only the first `--scan` counts, and it must have a following argument. For `["--scan",
    /// "D:\\Data"]` the result is `D:\\Data`. A trailing `["--scan"]` yields null, because the loop
    /// stops one element before the end.
    /// </summary>
    private static string? ParseScanPath(IReadOnlyList<string> args)
    {
        for (var index = 0; index < args.Count - 1; index++)
        {
            if (string.Equals(args[index], "--scan", StringComparison.OrdinalIgnoreCase))
            {
                return args[index + 1];
            }
        }

        return null;
    }
}
