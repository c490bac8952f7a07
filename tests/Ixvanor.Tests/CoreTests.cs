namespace Ixvanor.Tests;

/// <summary>
/// xUnit runs the tests of one collection one after another, and Paths keeps one current account
/// that all of them share.
/// </summary>
[Collection("paths")]
public class CoreTests
{
    [Fact]
    public void Secrets_are_kept_until_cleared()
    {
        Secrets.Set("test-a", "one");
        Secrets.Set("test-b", "two");
        Assert.Equal("one", Secrets.Get("test-a"));
        Secrets.Clear("test-a");
        Assert.Equal("", Secrets.Get("test-a"));
        Assert.Equal("two", Secrets.Get("test-b"));
        Assert.Equal("", Secrets.Get("never-set"));
    }

    [Fact]
    public void Each_account_has_a_chat_home_of_its_own()
    {
        // Case and trailing spaces do not change the key.
        Assert.Equal(Paths.AccountKey("Ann@Example.com "), Paths.AccountKey("ann@example.com"));
        Assert.NotEqual(Paths.AccountKey("ann@example.com"), Paths.AccountKey("bob@example.com"));
        Paths.UseAccount(Paths.AccountKey("ann@example.com"));
        var ann = Paths.Chats;
        File.WriteAllText(Path.Combine(ann, "x.json"), "{}");
        Paths.UseAccount(Paths.AccountKey("bob@example.com"));
        Assert.NotEqual(ann, Paths.Chats);
        Assert.Empty(Directory.GetFiles(Paths.Chats));
        // Only Bob's home is wiped, so Ann's file stays.
        Paths.WipeAccount();
        Assert.True(File.Exists(Path.Combine(ann, "x.json")));
    }
}
