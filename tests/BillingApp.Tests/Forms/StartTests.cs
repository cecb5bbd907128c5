/*
 * Tests the sign-in window and the main window. Sign-in must refuse an empty password and must
 * fail when the portal cannot be reached, leaving no session or licence behind. Registering a new
 * business is then tried and must stop at the portal with its own message. A second test opens
 * screens from the main window's navigation buttons, checks that a SuperAdmin-only screen does not
 * come forward for an Admin, and signs out through the day-closing prompt.
 */
using BillingApp.Forms;
using BillingApp.Models;
using BillingApp.Services;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class StartTests
{

    [Fact]
    public void Sign_in_refuses_an_empty_password_and_a_sign_in_the_portal_does_not_confirm()
    {
        Ui.Run(async () =>
        {
            using var form = new LoginForm();
            form.Show();
            // Only the username is filled, so the first click must give the empty-fields message.
            FormParts.Get<TextBox>(form, "txtUsername").Text = "owner";
            FormParts.Get<Button>(form, "btnLogin").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 1);
            Assert.Equal("Please enter your username and password.", Ui.Messages[0]);

            FormParts.Get<TextBox>(form, "txtPassword").Text = "secret";
            FormParts.Get<Button>(form, "btnLogin").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 2);
            // With a password given, sign-in tries the portal and reports that it cannot be
            // reached; no user is signed in and the dialog result is not OK.
            Assert.StartsWith("Cannot reach portal API", Ui.Messages[1]);
            Assert.Null(form.LoggedInUser);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
            // No session and no licence are left behind.
            Assert.Null(PortalSessionStore.GetSessionToken());
            // Licence validation must then report the missing session and no day count.
            Assert.Equal((false, "Portal session missing. Please sign in again.", (int?)null), await AppServices.LicenseService.ValidateLicenseAsync());

            // Register new business: the form opens and the registration stops at the portal with its own message.
            string? refusal = null;
            Ui.OnOpen<BusinessRegistrationForm>(async register =>
            {
                foreach (var (field, text) in new[] { ("_txtShop", "Sri Murugan Stores"), ("_txtOwner", "Murugan"), ("_txtPhone", "9876543210"),
                             ("_txtUsername", "murugan"), ("_txtPassword", "secret1"), ("_txtConfirm", "secret1") })
                    FormParts.Get<TextBox>(register, field).Text = text;
                FormParts.Get<Button>(register, "_btnRegister").PerformClick();
                var error = FormParts.Get<Label>(register, "_lblError");
                // The registration waits longer here, 60 instead of the default, because it has to
                // wait for the portal call to fail.
                await Ui.Until(() => error.Visible, 60);
                refusal = error.Text;
                register.Close();
            });
            // Clicking the link opens the registration form; the refusal is read after the handler
            // above has closed it.
            FormParts.Click(FormParts.All<LinkLabel>(form).First(l => l.Text.StartsWith("Register new business")));
            Assert.StartsWith("Cannot reach the DorreVia server", refusal);
        });
    }

    [Fact]
    public void The_main_window_opens_each_screen_keeps_a_super_admin_screen_shut_and_signs_out()
    {
        var name = "admin" + Shop.Tag();
        // The test method is not async, so the user is inserted and read back by blocking on the
        // tasks.
        AppServices.UserRepository.InsertAsync(new User { Username = name, PasswordHash = "-", Role = "Admin", IsActive = true, IsApproved = true })
            .GetAwaiter().GetResult();
        var user = AppServices.UserRepository.GetByUsernameAsync(name).GetAwaiter().GetResult()!;
        var opened = new Dictionary<string, string?>();
        MainForm? main = null;
        Ui.Run(async () =>
        {
            main = new MainForm(user);
            main.Show();
            // Gives the main window time to finish loading before its navigation is used.
            await Task.Delay(500);
            // Maps each navigation button to the key of the screen it opens; the button for a key
            // is looked up through this private dictionary.
            var nav = FormParts.Get<Dictionary<Button, string>>(main, "_navScreenKeys");
            foreach (var (key, form) in new[] { ("Customers", "CustomerForm"), ("Hsn", "HsnForm"), ("Settings", "SettingsForm"),
                         ("Database", "DatabaseForm"), ("BizPurchaseBill", "TradeWorkspaceForm"), ("DatabaseSqlConsole", "TradeWorkspaceForm"),
                         ("Billing", "BillingForm") })
            {
                FormParts.Click(nav.First(n => n.Value == key).Key);
                // For DatabaseSqlConsole the expected type is TradeWorkspaceForm, the screen
                // already in front, so this wait returns at once. The delay after it gives a
                // wrongly opened screen time to come forward.
                await Ui.Until(() => main.ActiveMdiChild?.GetType().Name == form);
                await Task.Delay(300);
                // A screen only a SuperAdmin may see stays shut: the screen before it stays in front.
                opened[key] = main.ActiveMdiChild?.GetType().Name;
            }
            // No screen may have shown a message while opening.
            Assert.Empty(Ui.Messages);

            // Sign out: the day-closing screen opens first; signing out without closing it asks twice.
            Ui.OnOpen<DayClosingForm>(f => FormParts.Descendants(f).OfType<Button>()
                .First(b => b.Text == "Sign out without closing").PerformClick());
            // The exit button is clicked as a plain control click. The day-closing handler above
            // answers the form that opens.
            FormParts.Click(FormParts.Get<Button>(main, "btnExit"));
            await Ui.Until(() => main.RequestedSignOut);
        });

        Assert.Equal("TradeWorkspaceForm", opened["DatabaseSqlConsole"]);
        Assert.True(main!.RequestedSignOut);
    }
}
