using System.Reflection;
using BillingApp.Forms;

namespace BillingApp.Tests.Forms;

[Collection(ShopDatabaseCollection.Name)]
public class StartTests
{
    private static T Field<T>(object form, string name) =>
        (T)form.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(form)!;

    [Fact]
    public void Sign_in_refuses_an_empty_password_and_a_sign_in_the_portal_does_not_confirm()
    {
        Ui.Run(async () =>
        {
            using var form = new LoginForm();
            form.Show();
            Field<TextBox>(form, "txtUsername").Text = "owner";
            Field<Button>(form, "btnLogin").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 1);
            Assert.Equal("Please enter your username and password.", Ui.Messages[0]);

            Field<TextBox>(form, "txtPassword").Text = "secret";
            Field<Button>(form, "btnLogin").PerformClick();
            await Ui.Until(() => Ui.Messages.Count == 2);
            Assert.Null(form.LoggedInUser);
            Assert.NotEqual(DialogResult.OK, form.DialogResult);
        });
    }
}
