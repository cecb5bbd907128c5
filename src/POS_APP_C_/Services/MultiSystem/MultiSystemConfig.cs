using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using BillingApp.Helpers;

namespace BillingApp.Services.MultiSystem;

/// <summary>
/// Where this PC keeps its <b>own</b> copy of the database settings — <c>multi-system.json</c> in the app's common data folder.
/// It records this PC's <i>role</i>: <c>server</c> (it hosts the shared database) or <c>client</c> (it connects to another PC).
/// </summary>
public sealed class MultiSystemConfig
{
    public const string DefaultServiceName = "DorreViaSmartPOSDB";
    /// <summary><c>app_settings</c> key that holds this PC's role when it is a client.</summary>
    public const string LocalRoleSettingKey = "MultiSystemRole";
    /// <summary><c>app_settings</c> key for an optional server host override.</summary>
    public const string ServerHostOverrideSettingKey = "MultiSystemServerHost";

    /// <summary>Where this PC keeps its own copy of the database settings — the app's common data folder.</summary>
    public static string ProgramDataDir => AppPaths.CommonDataRoot;
    public static string FilePath => Path.Combine(ProgramDataDir, "multi-system.json");
    public static string DefaultDataDir => Path.Combine(ProgramDataDir, "MariaDB", "data");

    /// <summary>This PC's role: <c>server</c> or <c>client</c>. Empty until the role has been chosen.</summary>
    public string Role { get; set; } = "";
    public int Port { get; set; } = 3306;                          // server: the MySQL/MariaDB port it listens on
    public string ServiceName { get; set; } = DefaultServiceName;  // server: the database service name
    public string DataDir { get; set; } = "";                      // server-only: where the server's database files are kept
    public string RootPasswordProtected { get; set; } = "";        // server-only: the server's <b>administrator</b> password, encrypted for this PC

    /// <summary>
    /// The simulated client install never reads the file. A missing, unreadable or "null" file
    /// gives a default config whose Role is empty, so Load never throws on a read failure.
    /// </summary>
    public static MultiSystemConfig Load()
    {
        // Simulated client install.
        if (DevClientSimulation.Enabled) return new MultiSystemConfig { Role = "client" };

        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<MultiSystemConfig>(File.ReadAllText(FilePath)) ?? new MultiSystemConfig();
        }
        catch (System.Exception ex) { Logger.Error("Could not read " + FilePath, ex); }
        return new MultiSystemConfig();
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };

    public void Save()
    {
        Directory.CreateDirectory(ProgramDataDir);
        // There is no catch here, so folder or write errors reach the caller. The whole file is
        // rewritten each time.
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this, JsonOptions));
    }

    // --- role convenience ---
    /// <summary>True if this PC hosts the shared database.</summary>
    public bool IsServer => Role.Equals("server", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>This PC's <strong>administrator</strong> password for the shared database, decrypted on this PC — or <c>null</c> if none is stored.</summary>
    public string? GetRootPassword()
    {
        if (string.IsNullOrEmpty(RootPasswordProtected)) return null;
        try
        {
            // The Entropy bytes and LocalMachine scope must match SetRootPassword. Any account on
            // this PC can decrypt, but another PC cannot. If either changes, stored passwords come
            // back as null.
            var plain = ProtectedData.Unprotect(System.Convert.FromBase64String(RootPasswordProtected), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (System.Exception ex) { Logger.Error("Could not read the database administrator password on this PC.", ex); return null; }
    }

    public void SetRootPassword(string password)
    {
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.LocalMachine);
        // Stored as Base64 so the encrypted bytes fit in a JSON string.
        RootPasswordProtected = System.Convert.ToBase64String(protectedBytes);
    }

    /// <summary>
    /// The role to ask the secure portal about: <c>server</c> or <c>client</c> if chosen, otherwise empty.
    /// Reads <c>multi-system.json</c> first (written for a server) and falls back to the <c>app_settings</c> value,
    /// which only counts when it says <c>client</c>.
    /// </summary>
    public static async System.Threading.Tasks.Task<string> ResolveRoleAsync()
    {
        var config = Load();
        // A role in the file wins and is normalised, so " Server" becomes "server".
        if (!string.IsNullOrWhiteSpace(config.Role)) return config.Role.Trim().ToLowerInvariant();

        // Only "client" is accepted from app_settings. Any other stored value, "server" included,
        // resolves to empty.
        var stored = (await AppServices.AppSettingsRepository.GetValueAsync(LocalRoleSettingKey).ConfigureAwait(false)).Trim().ToLowerInvariant();
        return stored == "client" ? stored : "";
    }

    // --- this PC's network addresses, so other PCs can find the server ---
    /// <summary>
    /// This PC's real local IPv4 addresses — the ones other PCs on the shop's network reach it at (this is what a client connects to).
    /// Virtual adapters (Hyper-V / vEthernet / VMware / VirtualBox / WSL / Docker), the Npcap loopback adapter and addresses
    /// nobody can reach are left out. If a physical network adapter is present, virtual adapters are not reported at all.
    /// </summary>
    public static System.Collections.Generic.List<string> GetLanIPv4Addresses()
    {
        // Priority 1 is a real card without a gateway, and 2 is a virtual adapter.
        var found = new System.Collections.Generic.List<(string ip, int priority)>();   // 0 = a real card (not virtual) that has a gateway — the one we keep
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                switch (nic.NetworkInterfaceType)
                {
                    case NetworkInterfaceType.Loopback:
                    case NetworkInterfaceType.Tunnel:
                        continue;
                }
                var props = nic.GetIPProperties();
                bool hasGateway = props.GatewayAddresses.Any(g => g.Address.AddressFamily == AddressFamily.InterNetwork && !g.Address.Equals(IPAddress.Any));
                int priority = IsVirtualAdapter(nic) ? 2 : (hasGateway ? 0 : 1);
                foreach (var addr in props.UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork) continue;    // IPv4 is what a peer can actually type in
                    var ip = addr.Address.ToString();
                    if (ip.StartsWith("169.254.", System.StringComparison.Ordinal)) continue;  // not routable — nobody can reach it
                    // A duplicate address keeps the priority of the adapter seen first.
                    if (found.Any(r => r.ip == ip)) continue;                                   // the same address on two adapters
                    found.Add((ip, priority));
                }
            }
        }
        catch (System.Exception ex) { Logger.Error("Could not list network addresses", ex); }

        var chosen = found.Where(r => r.priority < 2).ToList();
        return (chosen.Count > 0 ? chosen : found).OrderBy(r => r.priority).Select(r => r.ip).ToList();
    }

    /// <summary>True for virtual network adapters (Hyper-V / WSL / Docker / VMware / VirtualBox).</summary>
    private static bool IsVirtualAdapter(NetworkInterface nic)
    {
        string text = (nic.Name + " " + nic.Description).ToLowerInvariant();
        // This is a plain substring match on the lower-cased name and description. Any adapter
        // whose text contains one of these words counts as virtual.
        return new[] { "virtual", "vethernet", "hyper-v", "vmware", "virtualbox", "wsl", "docker", "loopback", "npcap", "tap-" }.Any(text.Contains);
    }

    /// <summary>True if <paramref name="ip"/> lies on one of this PC's own subnets — i.e. it is on the shop's local network.</summary>
    public static bool IsOnLocalSubnet(string ip)
    {
        if (!IPAddress.TryParse(ip, out var target) || target.AddressFamily != AddressFamily.InterNetwork) return false;
        try
        {
            var targetBytes = target.GetAddressBytes();
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                foreach (var addr in nic.GetIPProperties().UnicastAddresses)
                {
                    if (addr.Address.AddressFamily != AddressFamily.InterNetwork || addr.IPv4Mask == null) continue;
                    var my = addr.Address.GetAddressBytes();
                    var mask = addr.IPv4Mask.GetAddressBytes();
                    // An all-zero mask would match every address, so it is skipped.
                    if (mask.All(b => b == 0)) continue;
                    bool sameNet = true;
                    for (int i = 0; i < 4 && sameNet; i++) sameNet = (my[i] & mask[i]) == (targetBytes[i] & mask[i]);
                    if (sameNet) return true;
                }
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// These bytes must stay identical, or every stored administrator password stops decrypting.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("DorreVia SmartPOS shared database");
}
