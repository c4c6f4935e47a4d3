/*
 * Shows a splash screen while startup runs, then opens the main window and fades the splash out.
 * Three global handlers catch UI-thread, any-thread and unobserved task exceptions. Each one moves
 * onto the UI thread where needed, resets the main window so the user can keep working, logs the
 * error and shows a dialog. That dialog shows the innermost cause and can copy the full details to
 * the clipboard.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using NeuroGit.Services;
using NeuroGit.Views;

namespace NeuroGit
{
    public partial class App : Application
    {
        private async void Application_Startup(object sender, StartupEventArgs e)
        {
            // The handlers are attached before the splash is created, so failures while splash or
            // main window load are caught too.
            DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
            TaskScheduler.UnobservedTaskException += TaskScheduler_UnobservedTaskException;

            var splash = new NeuroGit.Views.SplashScreen();
            splash.Show();

            // Fixed pause that keeps the splash visible before the main window is built.
            await Task.Delay(2800);

            splash.SetStatus("Opening main window...");
            splash.SetProgress(95);

            var mainWindow = new MainWindow();
            // Setting Application.MainWindow lets ResetMainWindow find this window later through
            // the MainWindow property.
            MainWindow = mainWindow;
            mainWindow.Show();

            // The fade starts only after the main window is shown, so the screen is never empty
            // between the two windows.
            await splash.FadeOut();

            // A neurogit:// link that started the app (ProtocolHandlerService.Register) opens the
            // clone dialog for its repository.
            var link = e.Args.FirstOrDefault(a => a.StartsWith("neurogit://", StringComparison.OrdinalIgnoreCase));
            var (repoUrl, branch, sha) = link != null ? ProtocolHandlerService.ParseUri(link) : (null, null, null);
            if (repoUrl != null) mainWindow.CloneRepo(repoUrl, branch, sha);
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            // Marking the exception handled keeps the application running instead of shutting it
            // down.
            e.Handled = true;
            ResetMainWindow();
            LogService.Error(e.Exception, "UI");
            ShowError("Error", e.Exception);
        }

        private void CurrentDomain_UnhandledException(object? sender, UnhandledExceptionEventArgs e)
        {
            if (e.ExceptionObject is Exception ex)
            {
                // This event can be raised on any thread, so the reset and dialog are marshalled
                // to the UI thread with a blocking Invoke.
                Dispatcher.Invoke(() =>
                {
                    ResetMainWindow();
                    LogService.Fatal(ex.Message, "Fatal");
                    ShowError("Fatal Error", ex);
                });
            }
        }

        private void TaskScheduler_UnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
        {
            // Mark as observed so the process doesn't exit, but surface the error
            // instead of silently swallowing it.
            e.SetObserved();
            Dispatcher.Invoke(() =>
            {
                ResetMainWindow();
                LogService.Error(e.Exception, "Task");
                ShowError("Background Error", e.Exception);
            });
        }

        /// <summary>
        /// Unstick the UI after an exception so the user can retry without restarting.
        /// </summary>
        private void ResetMainWindow()
        {
            try
            {
                // The pattern match is false when no main window exists yet or it is another
                // Window type, so nothing is reset.
                if (MainWindow is NeuroGit.Views.MainWindow mw)
                    mw.ResetOnError("Error occurred — see message");
            }
            catch { }
        }

        private static void ShowError(string title, Exception ex)
        {
            // Walks to the innermost exception, so wrappers around the real cause are skipped in
            // both the dialog and the copied text.
            var inner = ex;
            while (inner.InnerException != null) inner = inner.InnerException;
            var msg = inner.Message;
            var stack = inner.StackTrace ?? "";

            // Full cause, copied to the clipboard on request
            var full = $"[{DateTime.Now:HH:mm:ss}] {title}\n{inner.GetType().Name}: {msg}\n\n{stack}";

            // Always show the MessageBox so the user never misses a crash.
            // Copy the full cause to the clipboard on demand via the "Yes" path.
            var shortStack = string.Join("\n", stack.Split('\n').Take(5));
            // The dialog shows only the first five stack lines; answering Yes copies the untrimmed
            // text built above.
            var result = MessageBox.Show(
                msg + "\n\n" + shortStack + "\n\n— Click Yes to copy full error to clipboard —",
                "NeuroGit — " + title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);
            if (result == MessageBoxResult.Yes)
            {
                // Any failure to write the clipboard is ignored, so the error dialog cannot raise
                // another error.
                try { Clipboard.SetText(full); } catch { }
            }
        }
    }
}
