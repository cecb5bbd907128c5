/*
 * Builds a machine identifier by hashing the registry MachineGuid (or the machine name when that
 * is blank) joined with the first usable network adapter's MAC address. The result is a
 * 64-character lowercase hex SHA-256 string. GetMachineId drives the flow through
 * GetFirstPhysicalMac and then Sha256Hex, and any exception falls back to hashing the machine name
 * and user name.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace BillingApp.Helpers;

/// <summary>
/// Stable machine id (SHA256 of registry <c>MachineGuid</c> + first non-loopback
/// physical NIC MAC).
/// </summary>
public static class MachineIdProvider
{
    public static string GetMachineId()
    {
        try
        {
            var guid = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Cryptography",
                "MachineGuid",
                null) as string;
            if (string.IsNullOrWhiteSpace(guid))
                guid = Environment.MachineName;

            // A missing MAC still yields an id, so a machine with no active adapter gets a hash of
            // its GUID plus this fixed marker.
            var mac = GetFirstPhysicalMac() ?? "nomac";
            var raw = guid + "|" + mac;
            if (DevClientSimulation.Enabled)
                raw += "|simulated-client";
            return Sha256Hex(raw);
        }
        catch
        {
            // The fallback hashes different input, so the same machine can yield a different id
            // depending on whether the normal path throws.
            return Sha256Hex(Environment.MachineName + "|" + Environment.UserName);
        }
    }

    private static string? GetFirstPhysicalMac()
    {
        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.OperationalStatus != OperationalStatus.Up) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Tunnel) continue;
                var mac = nic.GetPhysicalAddress()?.ToString();
                if (string.IsNullOrWhiteSpace(mac)) continue;
                // All-zero addresses are skipped because they identify nothing.
                if (mac.All(c => c == '0')) continue;
                return mac;
            }
        }
        catch { }
        return null;
    }

    private static string Sha256Hex(string input)
    {
        using var sha = SHA256.Create();
        var bytes = Encoding.UTF8.GetBytes(input);
        var hash = sha.ComputeHash(bytes);
        var sb = new StringBuilder(hash.Length * 2);
        // "x2" gives two lowercase hex digits per byte, so the 32 hash bytes become 64 characters.
        foreach (var b in hash) sb.Append(b.ToString("x2"));
        return sb.ToString();
    }
}
