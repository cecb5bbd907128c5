using System;
using System.Threading.Tasks;
using static BillingApp.Services.AppServices;

namespace BillingApp.Services.MultiSystem;

/// <summary>
/// Which system this PC is in a multi-system (shop) space, and its name.
/// </summary>
public static class SystemIdentity
{
    public const string NameSettingKey = "MultiSystemSystemName";
    public const int MaxNameLength = 40;

    /// <summary>Whether this PC is multi-system (server or client) at all.</summary>
    public static bool IsMultiSystem => Role.Length > 0;

    /// <summary>
    /// Set <see cref="Role"/> and <see cref="Name"/> from a multi-system portal connection
    /// (<see cref="SharedDatabaseInfo"/>). Pass empty role/name to erase the identity.
    /// </summary>
    public static void SetMultiSystem(string role, string name)
    {
        // No check is made here. A role other than "server" or "client" gives an empty TitleLabel
        // while IsMultiSystem is still true.
        Role = role;
        Name = name;
    }

    /// <summary>The default name: "Server" for the space's server, this PC's name for a client.</summary>
    public static string DefaultName(string role) =>
        role == "server"
            ? "Server"
            : Environment.MachineName;

    /// <summary>Collapse whitespace, trim and cap to <see cref="MaxNameLength"/>.</summary>
    public static string Clean(string? name)
    {
        // A null separator splits on any whitespace. For example, "  Till   2 " becomes "Till 2".
        var trimmed = string.Join(' ', (name ?? "").Split((char[])null!, StringSplitOptions.RemoveEmptyEntries));
        // The cut happens after collapsing, so at most 40 characters are kept.
        return trimmed.Length <= MaxNameLength ? trimmed : trimmed[..MaxNameLength];
    }

    /// <summary>The saved name; "" when nothing is saved.</summary>
    public static async Task<string> GetSavedNameAsync()
    {
        var name = Clean(await AppSettingsRepository.GetValueAsync(NameSettingKey));
        // A stored "0" counts as nothing saved.
        return name == "0" ? "" : name;
    }

    public static Task SaveNameAsync(string name) => AppSettingsRepository.SetValueAsync(NameSettingKey, Clean(name));

    /// <summary>Title-bar label, "" when this PC is not multi-system.</summary>
    public static string TitleLabel =>
        Role switch
        {
            "server" => $"Server: {Name}",
            "client" => $"Client: {Name}",
            _ => "",
        };

    /// <summary>"server", "client", or "" when this PC is not multi-system.</summary>
    public static string Role { get; private set; } = "";

    /// <summary>This PC's name in the multi-system space.</summary>
    public static string Name { get; private set; } = "";
}
