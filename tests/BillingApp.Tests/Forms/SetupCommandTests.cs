/*
 * Runs the built program as a separate process with one setup argument and checks its exit code
 * and its effect. The commands set the saved system role, then install, stop and remove a local
 * database server service. Each command's result is read back through MultiSystemConfig and the
 * server's service status. Removal runs in a finally block, so the service is removed even when a
 * middle step fails.
 */
using System.Diagnostics;
using BillingApp.Services.MultiSystem;

namespace BillingApp.Tests.Forms;

/// <summary>The command-line setup jobs, run as the installer runs them: the built program with one argument.</summary>
public class SetupCommandTests
{
    private static int RunProgram(string argument)
    {
        // The program is expected next to the test assembly in the build output folder.
        var exe = Path.Combine(AppContext.BaseDirectory, "BillingApp.exe");
        using var process = Process.Start(new ProcessStartInfo("mono", $"\"{exe}\" {argument}") { UseShellExecute = false })!;
        // Waits up to 120 seconds; a command still running after that fails the test with its
        // argument in the message.
        Assert.True(process.WaitForExit(120_000), argument + " did not finish");
        return process.ExitCode;
    }

    [Fact]
    public void The_setup_commands_save_the_role_and_set_up_then_stop_and_remove_the_database_server()
    {
        Assert.Equal(0, RunProgram("--set-system-role=client"));
        Assert.Equal("client", MultiSystemConfig.Load().Role);

        try
        {
            // Setting up the server also switches the saved role to server.
            Assert.Equal(0, RunProgram("--setup-db-server --quiet"));
            Assert.Equal("server", MultiSystemConfig.Load().Role);
            Assert.Equal(MariaDbServerSetup.ServiceStatus.Running, MariaDbServerSetup.GetServiceStatus());

            Assert.Equal(0, RunProgram("--stop-db-server"));
            Assert.Equal(MariaDbServerSetup.ServiceStatus.Stopped, MariaDbServerSetup.GetServiceStatus());
        }
        finally
        {
            Assert.Equal(0, RunProgram("--remove-db-server"));
        }
        // Removing the server clears the saved role to an empty string.
        Assert.Equal("", MultiSystemConfig.Load().Role);
    }
}
