using System.Reflection;
using BillingApp.Services;

namespace BillingApp.Tests.Services;

[Collection(ShopDatabaseCollection.Name)]
public class AppServicesTests
{
    [Fact]
    public void Every_repository_and_service_the_program_joins_is_created()
    {
        var members = typeof(AppServices).GetProperties(BindingFlags.Public | BindingFlags.Static);

        Assert.NotEmpty(members);
        Assert.All(members, p => Assert.True(p.GetValue(null) != null, p.Name + " is null"));
    }
}
