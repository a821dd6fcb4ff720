using MelnoVel.Account;
using Xunit;

namespace MelnoVel.Tests;

public class AccountRulesTests
{
    [Fact]
    public void EmailAndPasswordRules()
    {
        Assert.True(AccountRules.IsEmail("eleve@exemple.fr"));
        Assert.False(AccountRules.IsEmail("eleve@localhost"));
        Assert.False(AccountRules.IsEmail("Nom <eleve@exemple.fr>"));
        Assert.Null(AccountRules.CheckPassword("abcdefghi!"));
        Assert.NotNull(AccountRules.CheckPassword("abcdefghij"));
        Assert.NotNull(AccountRules.CheckPassword("court1"));
    }
}
