/*
 * Reads the command-line arguments at startup and stores two results in static properties for
 * other code to read: an after-update flag and a deep-link argument. Unless the process was
 * started with the update flag, it asks a local HTTP endpoint whether another instance is already
 * running, and shuts this process down if that instance answers. Both unhandled-exception handlers
 * write a crash.log entry through LogCrash and then show a message box.
 */
using System;
using System.Net.Http;
using System.Windows;
namespace QuanoRia
{
    public partial class App : Application
    {
        /// <summary>
        /// Holds the last argument that matches either prefix, so when several arguments match, the
        /// later one wins. It stays null when none match.
        /// </summary>
        public static string? StartupDeepLink { get; private set; }
        public static bool LaunchedAfterUpdate { get; private set; }

        private bool _isShowingCrashDialog = false;

        public App()
        {
            // Subscribing in the constructor puts both handlers in place before OnStartup runs.
            this.DispatcherUnhandledException += App_DispatcherUnhandledException;
            AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            if (e.Args != null && e.Args.Length > 0)
            {
                foreach (var arg in e.Args)
                {
                    if (arg.Equals("--updated", StringComparison.OrdinalIgnoreCase))
                    {
                        LaunchedAfterUpdate = true;
                    }
                    else if (arg.StartsWith("pelsatromc://", StringComparison.OrdinalIgnoreCase) ||
                             arg.StartsWith("discord-", StringComparison.OrdinalIgnoreCase))
                    {
                        StartupDeepLink = arg;
                    }
                }
            }

            // A launch with --updated skips the probe and always continues. Otherwise, a positive
            // probe ends the process with Shutdown before base.OnStartup runs.
            if (!LaunchedAfterUpdate && TryActivateExistingLauncherInstance())
            {
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// Returns true only for a success status whose body contains the marker text, compared
        /// case-insensitively. Any exception yields false, including a timeout or a refused
        /// connection. The port matches the one LoginWindow passes to GetWebLoginUrl.
        /// </summary>
        private static bool TryActivateExistingLauncherInstance()
        {
            try
            {
                using var http = new HttpClient
                {
                    Timeout = TimeSpan.FromMilliseconds(450)
                };

                // The request blocks the startup thread for at most the 450 ms timeout.
                var response = http.GetAsync("http://127.0.0.1:58421/show")
                    .GetAwaiter()
                    .GetResult();

                if (!response.IsSuccessStatusCode)
                {
                    return false;
                }

                var body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                return body.Contains("PelsatroMcAuth", StringComparison.OrdinalIgnoreCase);
            }
            catch
            {
                // Ignore and continue with normal launcher startup.
            }

            return false;
        }

        private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
        {
            LogCrash("DispatcherUnhandledException", e.Exception);
            // Marking the exception handled keeps the application running after the dialog instead
            // of terminating it.
            e.Handled = true;
            // MessageBox.Show runs its own message loop, so another dispatcher exception can
            // arrive while the dialog is open. The flag lets that exception be logged without
            // stacking a second dialog.
            if (!_isShowingCrashDialog)
            {
                _isShowingCrashDialog = true;
                try
                {
                    MessageBox.Show($"Başlatma Hatası:\n\n{e.Exception.Message}\n\nDetaylar crash.log dosyasına yazıldı.", "Hata", MessageBoxButton.OK, MessageBoxImage.Error);
                }
                finally
                {
                    _isShowingCrashDialog = false;
                }
            }
        }

        private void CurrentDomain_UnhandledException(object sender, System.UnhandledExceptionEventArgs e)
        {
            // An ExceptionObject that is not an Exception is neither logged nor shown.
            if (e.ExceptionObject is Exception ex)
            {
                LogCrash("CurrentDomain_UnhandledException", ex);
                MessageBox.Show($"Kritik Hata:\n\n{ex.Message}\n\nDetaylar crash.log dosyasına yazıldı.", "Kritik Hata", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The file path is relative, so crash.log lands in the current working directory. Failures
        /// while logging are swallowed so that the crash handlers themselves never throw.
        /// </summary>
        private void LogCrash(string source, Exception ex)
        {
            try
            {
                string log = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{source}]\n{ex}\n\nInnerException:\n{ex.InnerException}\n-----------------------------------\n";
                System.IO.File.AppendAllText("crash.log", log);
                Console.Error.WriteLine(log);
            }
            catch
            {
                // ignore
            }
        }
    }
}
