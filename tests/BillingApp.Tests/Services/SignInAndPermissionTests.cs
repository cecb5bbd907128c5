using BillingApp.Services;

namespace BillingApp.Tests.Services;

/// <summary>
/// Sign-in, licence and screen permissions. They come from the maker's portal, whose address does not
/// resolve here: what shows is the program's own refusal and its rules for a session the portal did not answer.
/// </summary>
[Collection(ShopDatabaseCollection.Name)]
public class SignInAndPermissionTests : IDisposable
{
    /// <summary>
    /// The session and permissions are held statically, so they are cleared for the tests that run
    /// after.
    /// </summary>
    public void Dispose()
    {
        PortalSessionStore.Clear();
        PermissionService.Clear();
    }

    [Fact]
    public async Task Sign_in_and_registration_refuse_an_empty_user_name_or_password()
    {
        // A user name of only white space counts as empty.
        Assert.Equal((false, "Please enter username and password.", null), await AppServices.AuthService.LoginAsync("  ", "secret"));
        Assert.Equal((false, "Please enter username and password.", null), await AppServices.AuthService.LoginAsync("ravi", ""));
        Assert.Equal((false, "Username is required."), await AppServices.AuthService.RegisterAsync("", "pw", "pw", "Admin"));
        Assert.Equal((false, "Passwords do not match."), await AppServices.AuthService.RegisterAsync("ravi", "pw", "pw2", "Admin"));
        // A role outside the accepted ones is refused, even when the other fields are valid.
        Assert.Equal((false, "Invalid role."), await AppServices.AuthService.RegisterAsync("ravi", "pw", "pw", "Cashier"));
    }

    [Fact]
    public async Task Without_portal_permissions_every_catalog_screen_shows_and_an_unknown_or_empty_screen_stays_hidden()
    {
        // No session: nothing is loaded and the program does not restrict screens.
        await PermissionService.LoadForCurrentSessionAsync();
        // With no session, nothing loads and the role reads as Admin.
        Assert.Equal((false, "Admin"), (PermissionService.IsLoaded, PermissionService.CurrentRole));
        Assert.True(PermissionService.CanShow("DayClosing"));
        Assert.True(PermissionService.CanShow("NoSuchScreen"));
        // An empty screen name is never shown, even when nothing is restricted.
        Assert.False(PermissionService.CanShow(""));

        // A session the portal does not answer: the rights fall back to the screen catalog, role Admin.
        PortalSessionStore.SetSession("session-not-confirmed");
        await PermissionService.LoadForCurrentSessionAsync();
        Assert.Equal((true, "Admin", false), (PermissionService.IsLoaded, PermissionService.CurrentRole, PermissionService.IsSuperAdmin));
        Assert.True(PermissionService.CanShow("DayClosing"));
        Assert.True(PermissionService.CanWrite("UserManagement"));
        // With the catalog fallback an unknown screen is hidden, unlike the no-session case above.
        Assert.False(PermissionService.CanShow("NoSuchScreen"));
        Assert.False(PermissionService.CanRead("NoSuchScreen"));
        Assert.False(PermissionService.CanWrite(" "));
        Assert.False(await PermissionService.CanShowFromApiAsync("NoSuchScreen"));
        Assert.True(await PermissionService.CanShowFromApiAsync("Billing"));
    }
}
