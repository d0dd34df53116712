/*
 * Connects to an LDAP directory with Negotiate authentication, works out the base DN, and then
 * runs paged searches under it. Connect must run first, because it sets the connection and base DN
 * that GetOrganizationalUnits and ScanObjects both check through EnsureConnected.
 * GetOrganizationalUnits lists OU and container DNs for the user to pick. ScanObjects searches
 * each picked DN for people, groups and computers, drops repeats, and maps each entry to an
 * AdObjectDto.
 */
using System.DirectoryServices.Protocols;
using System.Net;

namespace EntraMigrationAgent;

public sealed class AdScanner
{
    /// <summary>
    /// Null until the first Connect, and replaced on each later one.
    /// </summary>
    private LdapConnection? _connection;
    private string? _baseDn;

    public string BaseDn => _baseDn ?? "";

    public void Connect(AdConnectionSettings settings)
    {
        var directory = new LdapDirectoryIdentifier(settings.Server, settings.Port);
        // A reconnect disposes the earlier connection before replacing it.
        _connection?.Dispose();
        _connection = new LdapConnection(directory)
        {
            AuthType = AuthType.Negotiate,
            Credential = BuildCredential(settings)
        };

        if (settings.UseSsl)
        {
            _connection.SessionOptions.SecureSocketLayer = true;
        }

        _connection.SessionOptions.ProtocolVersion = 3;
        _connection.SessionOptions.ReferralChasing = ReferralChasingOptions.None;
        _connection.SessionOptions.SendTimeout = TimeSpan.FromSeconds(30);
        // Bind throws if the server can't be reached or the credentials are refused, so the base
        // DN is not looked up and the exception reaches the caller.
        _connection.Bind();

        _baseDn = DiscoverBaseDn(settings.Domain);
    }

    private static NetworkCredential BuildCredential(AdConnectionSettings settings)
    {
        // A down-level name such as CORP\svc splits at the first backslash into domain CORP and
        // user svc; any other name takes the domain field as its domain.
        if (settings.Username.Contains("\\"))
        {
            var parts = settings.Username.Split(['\\'], 2);
            return new NetworkCredential(parts[1], settings.Password, parts[0]);
        }

        return new NetworkCredential(settings.Username, settings.Password, settings.Domain);
    }

    /// <summary>
    /// A domain given as a DN is used as is, and a dotted name is turned into one: corp.example.com
    /// becomes DC=corp,DC=example,DC=com. Otherwise the root DSE is read for defaultNamingContext,
    /// and an empty result leaves the base DN empty, which EnsureConnected then rejects.
    /// </summary>
    private string DiscoverBaseDn(string domain)
    {
        if (!string.IsNullOrWhiteSpace(domain) && domain.Contains("DC=", StringComparison.OrdinalIgnoreCase))
        {
            return domain;
        }

        if (!string.IsNullOrWhiteSpace(domain) && domain.Contains('.'))
        {
            return string.Join(",", domain.Split('.').Select(x => "DC=" + x));
        }

        var request = new SearchRequest(null, "(objectClass=*)", SearchScope.Base, "defaultNamingContext");
        var response = (SearchResponse)_connection!.SendRequest(request);
        return response.Entries[0].Attributes["defaultNamingContext"]?[0]?.ToString() ?? "";
    }

    public List<string> GetOrganizationalUnits()
    {
        EnsureConnected();
        // Returns a flat, sorted list of full DNs, containers included, with no parent–child
        // nesting.
        var request = new SearchRequest(_baseDn, "(|(objectClass=organizationalUnit)(objectClass=container))", SearchScope.Subtree, "distinguishedName", "name");
        return SendPaged(request).Select(e => e.DistinguishedName).OrderBy(x => x).ToList();
    }

    public List<AdObjectDto> ScanObjects(IEnumerable<string> selectedDns)
    {
        EnsureConnected();
        var results = new List<AdObjectDto>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // Each selected DN is searched with subtree scope; an object that a parent and its checked
        // child both hold is kept once.
        foreach (var dn in selectedDns)
        {
            var request = new SearchRequest(
                dn,
                "(|(objectCategory=person)(objectCategory=group)(objectCategory=computer))",
                SearchScope.Subtree,
                "distinguishedName", "name", "objectClass", "sAMAccountName", "userPrincipalName", "mail", "userAccountControl");

            foreach (var entry in SendPaged(request))
            {
                if (!seen.Add(entry.DistinguishedName))
                {
                    continue;
                }

                var classes = GetValues(entry, "objectClass");
                // Computer is tested first because AD computer objects also carry the user class;
                // anything that is neither computer nor group counts as a user.
                var type = classes.Contains("computer") ? "computer" : classes.Contains("group") ? "group" : "user";
                var uac = GetValue(entry, "userAccountControl");

                results.Add(new AdObjectDto
                {
                    ObjectType = type,
                    DistinguishedName = entry.DistinguishedName,
                    Name = GetValue(entry, "name") ?? "",
                    SamAccountName = GetValue(entry, "sAMAccountName"),
                    UserPrincipalName = GetValue(entry, "userPrincipalName"),
                    Mail = GetValue(entry, "mail"),
                    Enabled = ParseEnabled(uac)
                });
            }
        }

        return results;
    }

    /// <summary>
    /// Asks for the results a page at a time: AD refuses an unpaged search that finds more objects
    /// than its page size limit, 1000 by default.
    /// </summary>
    private List<SearchResultEntry> SendPaged(SearchRequest request)
    {
        // The same control object carries each response's cookie into the next send of this one
        // request, so the loop repeats until the server returns an empty cookie or none at all.
        var page = new PageResultRequestControl(1000);
        request.Controls.Add(page);
        var entries = new List<SearchResultEntry>();
        while (true)
        {
            var response = (SearchResponse)_connection!.SendRequest(request);
            entries.AddRange(response.Entries.Cast<SearchResultEntry>());
            page.Cookie = response.Controls.OfType<PageResultResponseControl>().FirstOrDefault()?.Cookie ?? [];
            if (page.Cookie.Length == 0)
            {
                return entries;
            }
        }
    }

    /// <summary>
    /// Returns the attribute's first value, or null when the entry lacks the attribute or it has no
    /// values.
    /// </summary>
    private static string? GetValue(SearchResultEntry e, string attr)
        => e.Attributes.Contains(attr) && e.Attributes[attr].Count > 0 ? e.Attributes[attr][0]?.ToString() : null;

    private static List<string> GetValues(SearchResultEntry e, string attr)
        => e.Attributes.Contains(attr) ? e.Attributes[attr].Cast<object>().Select(x => x.ToString() ?? "").ToList() : [];

    /// <summary>
    /// Bit 0x0002 of userAccountControl marks a disabled account, so 514 (512 + 2) gives false and
    /// 512 gives true. Returns null when the attribute is missing, as on groups, or is not an
    /// integer.
    /// </summary>
    private static bool? ParseEnabled(string? userAccountControl)
    {
        if (!int.TryParse(userAccountControl, out var uac))
        {
            return null;
        }

        return (uac & 0x0002) == 0;
    }

    private void EnsureConnected()
    {
        if (_connection is null || string.IsNullOrWhiteSpace(_baseDn))
        {
            throw new InvalidOperationException("Not connected to Active Directory.");
        }
    }
}
