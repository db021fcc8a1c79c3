/*
 * Calls the request helpers directly, with no app or server process.
 */
using System.Text;
using Xunit;
using static App.DataUtilities;

public class RuleTests
{
    [Fact]
    public void UserNamesPasswordsAndRepliesFollowTheRequestRules()
    {
        Assert.True(MatchesPattern("a_1"));
        Assert.False(MatchesPattern("1a"));
        Assert.False(MatchesPattern("a-b"));
        Assert.True(IsSafeQueryValue("pa$$w0rd"));
        Assert.False(IsSafeQueryValue("a=b"));
        Assert.False(IsSafeQueryValue("a b"));
        // The reply is split at & and then at =, so a value may contain spaces.
        var reply = ParseQueryBytes(Encoding.UTF8.GetBytes("{162}=fail&{166}=name taken"));
        Assert.Equal("fail", reply["{162}"]);
        Assert.Equal("name taken", reply["{166}"]);
    }
}
