/*
 * Sets up process-wide error handling and startup for the WPF application. The constructor hooks
 * the AppDomain and unobserved-task handlers. OnStartup adds the dispatcher handler, picks a
 * project path from the arguments and registers the file association. Each handler appends a
 * timestamped entry to crash_log.txt under the roaming AppData folder and swallows its own
 * failures.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using PeltaTix.Helpers;

namespace PeltaTix
{
    public partial class App : Application
    {
        /// <summary>A project file given on the command line (the file association's "%1"), opened in the editor at start.</summary>
        public static string? StartupProjectPath { get; private set; }

        /// <summary>
        /// Handlers are attached here, before OnStartup runs, so exceptions during startup are
        /// already covered.
        /// </summary>
        public App()
        {
            // Runs for an exception no code caught. Each step sits in its own try block, so a
            // failure in one, such as an unwritable folder, does not stop the next.
            AppDomain.CurrentDomain.UnhandledException += (s, e) =>
            {
                try
                {
                    string docPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PX Recoder");
                    if (!System.IO.Directory.Exists(docPath)) System.IO.Directory.CreateDirectory(docPath);
                    string path = System.IO.Path.Combine(docPath, "crash_log.txt");
                    string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] CRITICAL DOMAIN ERROR:\n{e.ExceptionObject}\n\n";
                    System.IO.File.AppendAllText(path, message);
                }
                catch { }

                try
                {
                    // This write overwrites rather than appends, so startup_error.txt beside the
                    // executable holds only the latest fatal error.
                    string startupLogPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "startup_error.txt");
                    string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] CRITICAL STARTUP ERROR:\n{e.ExceptionObject}\n";
                    File.WriteAllText(startupLogPath, message);
                }
                catch { }

                try
                {
                    string devId = HardwareIdHelper.GetHardwareId();
                    // The returned task is discarded, not awaited. When ExceptionObject is null,
                    // the fixed text is sent instead.
                    _ = OnlineLicenseService.ReportCrashAsync(devId, e.ExceptionObject?.ToString() ?? "Critical Domain Error", null);
                }
                catch { }
            };

            TaskScheduler.UnobservedTaskException += (s, e) =>
            {
                try
                {
                    string docPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PX Recoder");
                    if (!System.IO.Directory.Exists(docPath)) System.IO.Directory.CreateDirectory(docPath);
                    string path = System.IO.Path.Combine(docPath, "crash_log.txt");
                    string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] UNOBSERVED TASK EXCEPTION (suppressed):\n{e.Exception}\n\n";
                    System.IO.File.AppendAllText(path, message);
                }
                catch { }
                // Marks the exception observed after it has been logged, so the runtime treats it
                // as handled.
                e.SetObserved();
            };
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            // Covers exceptions thrown on the UI thread's dispatcher.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            // Takes the first argument that ends with the project extension, ignoring case, and
            // names an existing file. For example, "a.txt" or a missing project path is skipped,
            // and the result is null when nothing matches.
            StartupProjectPath = e.Args.FirstOrDefault(a => a.EndsWith(Core.RecorderSettings.ProjectFileExtension, StringComparison.OrdinalIgnoreCase) && File.Exists(a));
            base.OnStartup(e);
            try
            {
                // A failure to register is swallowed, so it never stops startup.
                FileAssociationHelper.EnsureProjectFileAssociation();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Logs the exception to the same crash_log.txt, labelled as a UI error.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            try
            {
                string docPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData), "PX Recoder");
                if (!System.IO.Directory.Exists(docPath)) System.IO.Directory.CreateDirectory(docPath);
                string path = System.IO.Path.Combine(docPath, "crash_log.txt");
                string message = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] UI ERROR (app kept running):\n{e.Exception}\n\n";
                System.IO.File.AppendAllText(path, message);
            }
            catch { }

            // Keep the app running after a UI error.
            e.Handled = true;

            // An out-of-memory condition can't be recovered from safely; shut down.
            if (e.Exception is OutOfMemoryException)
            {
                try { Application.Current?.Shutdown(); } catch { }
            }
        }
    }
}
