using System;
using System.Linq;
using System.Threading.Tasks;
using BillingApp.Forms;
using BillingApp.Helpers;
using BillingApp.Repositories;

namespace BillingApp.Services.MultiSystem;

/// <summary>
/// Signs in to the secure portal and connects this PC to the shop's database — recording this PC's own name.
/// <b>The sign-in is retried</b> whenever the portal reports that this PC still needs something from the user — it has no role yet,
/// its name is already used, or the server is not set up yet — asking the right question before trying again.
/// </summary>
public static class MultiSystemSignIn
{
    /// <summary>
    /// Attempts everything the portal requires: a role, this PC's name, and a working database connection.
    /// Gives up after a few rounds.
    /// </summary>
    public static async Task<PortalLoginResult> SignInAsync(
        string apiBase, string licenseKey, string username, string password,
        System.Windows.Forms.IWin32Window owner, IProgress<string>? progress = null)
    {
        var prompts = new MultiSystemPrompts(owner);
        string role = await MultiSystemConfig.ResolveRoleAsync();
        // Without a role no name is loaded, so the name box appears only after a role is chosen.
        string systemName = role.Length > 0 ? await SystemIdentity.GetSavedNameAsync() : "";

        // Why the last name was rejected — shown under the name box when it is asked again.
        string nameProblem = null;

        // Every prompt and retry uses a round. Choosing a role, naming the PC and one rejected
        // name already take three of the six.
        for (int attempt = 0; attempt < 6; attempt++)
        {
            // The box opens when a role is known and either no name exists yet or the portal
            // rejected the last one.
            if (role.Length > 0 && (systemName.Length == 0 || nameProblem != null))
            {
                var name = prompts.AskSystemName(
                    role, systemName.Length > 0 ? systemName : SystemIdentity.DefaultName(role), nameProblem,
                    // Asked the moment the name is typed — not only once sign-in has failed — so a name
                    // some other PC already uses is caught before the user goes any further.
                    name => CheckNameFreeAsync(apiBase, licenseKey, name));
                // A null name means the user closed the box.
                if (name == null) return PortalLoginResult.Fail("Sign-in cancelled.");
                systemName = name;
                nameProblem = null;
            }

            var result = await DorreviaPosApiClient.PortalLoginDetailedAsync(
                apiBase, licenseKey, username, password, BuildDevice(role, systemName));

            // The chosen role is stored before retrying. A client role goes into app_settings, and
            // a server role goes into multi-system.json through the elevated setup.
            if (!result.Ok && result.ErrorCode == "system_role_required")
            {
                // THIS PC does not say whether it is the server or a client — ask.
                var chosen = prompts.AskSystemRole(MariaDbServerSetup.IsBundled);
                if (chosen == null) return PortalLoginResult.Fail("Sign-in cancelled.");
                if (chosen == "client")
                {
                    await AppServices.AppSettingsRepository.SetValueAsync(MultiSystemConfig.LocalRoleSettingKey, "client");
                    role = "client";
                }
                else
                {
                    var fail = await RunElevatedServerSetupAsync();
                    if (fail != null) return PortalLoginResult.Fail(fail);
                    role = "server";
                }
                // systemName is still empty here, so the next round opens the name box before
                // signing in.
                continue;   // name the PC, then sign in again with the role now known
            }
            // Only a client is offered to become the server. A server getting this code falls
            // through to the plain failure below.
            if (!result.Ok && result.ErrorCode == "server_not_ready" && role == "client")
            {
                if (!prompts.AskBecomeServer(MariaDbServerSetup.IsBundled)) return result;
                var fail = await RunElevatedServerSetupAsync();
                if (fail != null) return PortalLoginResult.Fail(fail);
                // This PC is the server now: drop the stored client role and ask for its name again.
                await AppServices.AppSettingsRepository.SetValueAsync(MultiSystemConfig.LocalRoleSettingKey, "");
                role = "server";
                // The empty name forces the name box again, suggesting the server default.
                systemName = "";
                continue;   // re-sign in on the database the server setup just created
            }
            if (!result.Ok && result.ErrorCode == "system_name_taken")
            {
                // Another PC already uses the name.
                nameProblem = result.Error ?? "Another PC on this license already uses this name.";
                continue;   // back to the name box, with the reason
            }
            if (!result.Ok) return result;

            if (result.Database == null)
                return PortalLoginResult.Fail("This license is not set up for CB Smart POS yet. Contact support.");

            // The shared database must be open before the name and printers are written, since
            // both land in it.
            var (ok, error) = await SharedDatabaseConnector.ConnectAsync(result.Database, prompts, progress);
            if (!ok) return PortalLoginResult.Fail(error ?? "Could not connect to the server PC.");

            // The portal's role wins over the one known locally.
            string sessionRole = string.IsNullOrEmpty(result.Database.SystemRole) ? role : result.Database.SystemRole;
            if (systemName.Length == 0) systemName = SystemIdentity.DefaultName(sessionRole);
            // Name it only now that the right database is open, so the name lands next to this PC's role.
            await SystemIdentity.SaveNameAsync(systemName);
            SystemIdentity.SetMultiSystem(sessionRole, systemName);
            // Registration errors are only logged and never fail the sign-in.
            await RegisterPrintersAsync(systemName);
            return result;
        }

        // Reached only when six rounds passed without a successful sign-in.
        return PortalLoginResult.Fail("This PC's role (server / client) or name could not be set. Reinstall CB Smart POS and choose Server or Client.");
    }

    /// <summary>
    /// Asks the portal — while the name box is still open — whether a name typed there is already used in the shop.
    /// Returns the message to show right under the box, or <c>null</c> when the name is free or the check could not be made.
    /// </summary>
    private static async Task<string> CheckNameFreeAsync(string apiBase, string licenseKey, string name)
    {
        var secret = (await AppServices.AppSettingsRepository.GetValueAsync("DorreviaApiSecret")).Trim();
        // Without a stored API secret the check is skipped, and null means the name is treated as
        // free.
        if (secret.Length == 0) return null;
        var (free, error) = await DorreviaPosApiClient.CheckSystemNameAsync(apiBase, licenseKey, secret, name);
        // Only an explicit false from the portal marks the name as taken. A null result, meaning
        // the check failed, lets the name through.
        return free == false ? error ?? $"Another PC of this shop is already named \"{name}\". Choose a different name." : null;
    }

    /// <summary>
    /// Gives this PC's printers a row in the shop database, named <b>by this PC</b>, so printers of different PCs
    /// do not overwrite one another. Additive: an existing row is left alone, never wiped.
    /// </summary>
    private static async Task RegisterPrintersAsync(string systemName)
    {
        try
        {
            foreach (var role in new[] { "Bill", "Barcode" })
                if (await SystemPrinterRepository.GetAsync(systemName, role) == null)
                    await SystemPrinterRepository.SetAsync(systemName, role, "");
        }
        catch (System.Exception ex) { BillingApp.Helpers.Logger.Error("Could not register this PC's printers in the shared database", ex); }
    }

    /// <summary>
    /// This PC and its role, as the portal sees them. A <b>server</b> also reports its name on the network,
    /// the network addresses a client can reach it at, and the port it listens on. A <b>client</b> sends no addresses.
    /// </summary>
    private static PortalLoginDevice BuildDevice(string role, string systemName)
    {
        // A client, or a PC with no role yet, sends only its role and name.
        if (role != "server") return new PortalLoginDevice { SystemRole = role, SystemName = systemName };

        var config = MultiSystemConfig.Load();
        return new PortalLoginDevice
        {
            SystemRole = role,
            SystemName = systemName,
            LanHost = System.Environment.MachineName,
            LanIps = MultiSystemConfig.GetLanIPv4Addresses(),
            ServerDbPort = config.Port
        };
    }

    /// <summary>
    /// Runs the hidden <c>--setup-db-server</c> step elevated (it installs a Windows service — an administrator operation).
    /// Waits for it and checks that it wrote the config. Returns an error message, or <c>null</c> on success.
    /// </summary>
    private static async Task<string?> RunElevatedServerSetupAsync()
    {
        var exe = System.Environment.ProcessPath;
        if (string.IsNullOrEmpty(exe)) return "Could not start the server setup.";
        try
        {
            // Under Mono the process is Mono's host: the program's own file goes first.
            var args = Type.GetType("Mono.Runtime") is null ? "--setup-db-server" : $"\"{typeof(MultiSystemSignIn).Assembly.Location}\" --setup-db-server";
            // Verb "runas" takes effect only with UseShellExecute set, and that is what raises the
            // UAC prompt.
            var psi = new System.Diagnostics.ProcessStartInfo(exe, args) { UseShellExecute = true, Verb = "runas" };
            using var proc = System.Diagnostics.Process.Start(psi);
            if (proc == null) return "Could not start the server setup.";
            await proc.WaitForExitAsync();
            if (proc.ExitCode != 0)
                return "Server setup did not complete. See the message shown by the setup, or reinstall CB Smart POS and choose \"Server\".";
            // Exit code 0 is not enough on its own. The setup must also have written a server role
            // to multi-system.json.
            return MultiSystemConfig.Load().IsServer ? null : "Server setup did not complete.";
        }
        catch (System.ComponentModel.Win32Exception ex) when (ex.NativeErrorCode == 1223)
        { return "Server setup needs administrator permission."; }
        catch (System.Exception ex)
        { Logger.Error("Elevated server setup failed", ex); return "Could not start the server setup: " + ex.Message; }
    }
}
