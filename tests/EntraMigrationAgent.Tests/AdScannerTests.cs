/*
 * Tests AdScanner against a live directory. They cover binding with several forms of user name and
 * domain, over plain LDAP and over LDAPS, and failing with the server's text on a wrong password.
 * They also check that searches are refused before any connection, and they exercise listing OUs
 * and containers and scanning chosen OUs. Connected is also used by ApiClientTests to get real
 * objects to upload.
 */
namespace EntraMigrationAgent.Tests;

/// <summary>
/// Against the seeded Samba AD DC that test.sh starts (stubs/ad-dc).
/// </summary>
public class AdScannerTests
{
    internal const string Password = "Svc-Migrati0n!";
    private const string BaseDn = "DC=ad,DC=local";

    /// <summary>
    /// Returns a scanner already bound with the service account on the default port without SSL,
    /// for tests that need to search.
    /// </summary>
    internal static AdScanner Connected()
    {
        var scanner = new AdScanner();
        scanner.Connect(new AdConnectionSettings { Server = "localhost", Username = "AD\\svc-migration", Password = Password, Domain = "ad.local" });
        return scanner;
    }

    [Theory]
    [InlineData("AD\\svc-migration", "DC=ad,DC=local", false)]
    [InlineData("svc-migration", "ad.local", false)]
    [InlineData("AD\\svc-migration", "", false)]
    [InlineData("AD\\svc-migration", "ad.local", true)]
    public void ConnectFindsTheBaseDn(string user, string domain, bool ldaps)
    {
        var scanner = new AdScanner();
        scanner.Connect(new AdConnectionSettings
        {
            Server = "localhost", Username = user, Password = Password, Domain = domain, UseSsl = ldaps, Port = ldaps ? 636 : 389
        });

        Assert.Equal(BaseDn, scanner.BaseDn);
    }

    [Fact]
    public void WrongPasswordFailsWithTheDirectorysMessage()
    {
        var scanner = new AdScanner();
        // Any exception type passes; only its message text is checked.
        var error = Assert.ThrowsAny<Exception>(() => scanner.Connect(
            new AdConnectionSettings { Server = "localhost", Username = "AD\\svc-migration", Password = "wrong", Domain = "ad.local" }));

        Assert.Contains("Invalid Credentials", error.Message);
    }

    [Fact]
    public void SearchesNeedAConnection()
    {
        var scanner = new AdScanner();

        // Both searches, called before Connect, must fail with the same exception type and
        // message.
        Assert.Equal("Not connected to Active Directory.", Assert.Throws<InvalidOperationException>(() => scanner.GetOrganizationalUnits()).Message);
        Assert.Equal("Not connected to Active Directory.", Assert.Throws<InvalidOperationException>(() => scanner.ScanObjects([BaseDn])).Message);
    }

    [Fact]
    public void ListsOusAndContainersSortedByDn()
    {
        var ous = Connected().GetOrganizationalUnits();

        Assert.Contains("OU=Sales,DC=ad,DC=local", ous);
        // A nested OU and the built-in Users container must both be listed.
        Assert.Contains("OU=Backend,OU=Engineering,DC=ad,DC=local", ous);
        Assert.Contains("CN=Users,DC=ad,DC=local", ous);
        // The list must already be in the order OrderBy with the default string comparer gives.
        Assert.Equal(ous.OrderBy(x => x).ToList(), ous);
    }

    [Fact]
    public void ScanGivesEachObjectOnceWithItsTypeAndState()
    {
        // Engineering and its child Backend are both asked for, so Backend's objects could be met
        // twice; the next line checks that each DN appears once.
        var objects = Connected().ScanObjects(["OU=Sales,DC=ad,DC=local", "OU=Engineering,DC=ad,DC=local", "OU=Backend,OU=Engineering,DC=ad,DC=local"]);

        Assert.Equal(objects.Count, objects.Select(o => o.DistinguishedName).Distinct().Count());
        var alice = objects.Single(o => o.Name == "alice");
        Assert.Equal(("user", "alice@ad.local", "alice", true), (alice.ObjectType, alice.Mail, alice.SamAccountName, alice.Enabled));
        Assert.Equal(false, objects.Single(o => o.Name == "bob").Enabled);
        Assert.Equal("user", objects.Single(o => o.Name == "carol").ObjectType);
        var group = objects.Single(o => o.Name == "Sales-Team");
        // A group has no enabled state, so Enabled is null rather than false.
        Assert.Equal(("group", null), (group.ObjectType, group.Enabled));
        Assert.Equal("computer", objects.Single(o => o.Name == "SRV01").ObjectType);
        // Six objects in all across the three OUs, with no duplicates.
        Assert.Equal(6, objects.Count);
    }
}
