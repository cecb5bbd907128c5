/*
 * Entry point of the desktop app. If a recognized setup switch is on the command line, it runs one
 * server-setup action and exits with that action's code, showing at most a message box. Otherwise
 * it shows a splash screen and loops through sign-in, license check and the main window.
 * RunSetupCommand returns null to mean no switch matched, and only that lets Main fall through to
 * RunApp. The sign-in loop repeats after a failed license check or a sign-out request. It ends
 * when the login dialog is dismissed or the main window closes without a sign-out request.
 */
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Models;
using BillingApp.Services;
using BillingApp.Services.MultiSystem;

namespace BillingApp
{
    static class Program
    {
        [STAThread]
        static int Main(string[] args)
        {
            // Runs before the setup commands too, because they can show message boxes.
            ApplicationConfiguration.Initialize();

            int? setupExitCode = RunSetupCommand(args);
            if (setupExitCode.HasValue)
                return setupExitCode.Value;

            RunApp();
            return 0;
        }

        /// <summary>
        /// Arguments are scanned in order and the first recognized switch wins, so each launch runs
        /// only one action. --quiet is found anywhere in the list and only suppresses the success
        /// message of --setup-db-server. Exit codes are 0 on success and 1 when server setup or
        /// removal reports an error; --stop-db-server always returns 0 and only logs a failure.
        /// </summary>
        private static int? RunSetupCommand(string[] args)
        {
            bool quiet = args.Any(a =>
                a.Equals("--quiet", StringComparison.OrdinalIgnoreCase));

            foreach (var arg in args)
            {
                if (arg.Equals("--setup-db-server", StringComparison.OrdinalIgnoreCase))
                {
                    var err = MariaDbServerSetup.SetupServer();
                    if (err != null)
                    {
                        Logger.Error(err, null);
                        MessageBox.Show(
                            err,
                            "CB Smart POS – server setup",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return 1;
                    }

                    if (!quiet)
                    {
                        MessageBox.Show(
                            "This PC is now the server.\r\n"
                            + "Sign in here first, then on the client PCs.",
                            "CB Smart POS – server setup",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Information);
                    }

                    return 0;
                }

                if (arg.Equals("--remove-db-server", StringComparison.OrdinalIgnoreCase))
                {
                    var err = MariaDbServerSetup.RemoveServer();
                    return err == null ? 0 : 1;
                }

                if (arg.Equals("--stop-db-server", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        MariaDbServerSetup.StopService(null);
                    }
                    catch (Exception ex)
                    {
                        Logger.Error("Stop database service failed", ex);
                    }
                    return 0;
                }

                if (arg.StartsWith("--set-system-role=", StringComparison.OrdinalIgnoreCase))
                {
                    // Everything after the equals sign is passed unchanged, so
                    // "--set-system-role=" with nothing after it passes an empty string.
                    var role = arg["--set-system-role=".Length..];
                    MariaDbServerSetup.SetRole(role);
                    return 0;
                }
            }

            return null;
        }

        private static void RunApp()
        {
            // Exceptions on the UI thread are logged and shown, and the app keeps running.
            // Exceptions on other threads reach only the AppDomain handler below, which logs them.
            Application.ThreadException += (_, e) =>
            {
                Logger.Error("Unhandled UI exception", e.Exception);
                MessageBox.Show($"An error occurred: {e.Exception?.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            };

            AppDomain.CurrentDomain.UnhandledException += (_, e) =>
            {
                if (e.ExceptionObject is Exception ex)
                    Logger.Error("Unhandled exception", ex);
            };

            using (var splash = new SplashForm())
            {
                splash.Show();
                Application.DoEvents();
                // Blocks the UI thread for five seconds; the DoEvents call before it lets the
                // splash paint first.
                System.Threading.Thread.Sleep(5000);
            }

            while (true)
            {
                // With the AuthService shown, this resolves to null, so every pass goes to the
                // login dialog.
                User? user = AppServices.AuthService
                    .TryResumeValidPortalSessionAsync()
                    .GetAwaiter()
                    .GetResult();

                if (user == null)
                {
                    using var loginForm = new LoginForm();
                    if (loginForm.ShowDialog() != DialogResult.OK || loginForm.LoggedInUser == null)
                        break;
                    user = loginForm.LoggedInUser;
                }

                // SuperAdmin accounts skip license validation entirely. Other users go back to the
                // top of the loop when the license is invalid, and see a warning when it is valid
                // but comes with a message.
                if (!user.Role.Equals("SuperAdmin", StringComparison.OrdinalIgnoreCase))
                {
                    var (valid, message, daysRemaining) = AppServices.LicenseService.ValidateLicenseAsync().GetAwaiter().GetResult();
                    if (!valid)
                    {
                        MessageBox.Show(message, "License", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        continue;
                    }

                    if (!string.IsNullOrEmpty(message))
                        MessageBox.Show(message, "License Reminder", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                }

                var mainForm = new MainForm(user);
                Application.Run(mainForm);

                // A sign-out request restarts the loop so the user signs in again; any other close
                // of the main window ends the app.
                if (mainForm.RequestedSignOut)
                    continue;

                break;
            }
        }
    }
}
