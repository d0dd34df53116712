// Stand-in for System.DirectoryServices.Protocols, whose LdapConnection under Mono only throws
// NotImplementedException. It holds just the members that AdScanner calls and hands each one on to
// Mono's Novell.Directory.Ldap.
using System.Collections;
using System.Net;
using Novell.Directory.Ldap.Asn1;
using Ldap = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols;

/// <summary>
/// Novell has no SPNEGO: every bind is a simple bind with the name a domain controller takes.
/// </summary>
public enum AuthType
{
    Negotiate = 2
}

/// <summary>
/// Referrals and continuation references are never followed.
/// </summary>
public enum ReferralChasingOptions
{
    None = 0
}

/// <summary>
/// The values are Novell's scope numbers.
/// </summary>
public enum SearchScope
{
    Base = Ldap.LdapConnection.SCOPE_BASE,
    Subtree = Ldap.LdapConnection.SCOPE_SUB
}

public sealed class LdapDirectoryIdentifier(string server, int portNumber)
{
    public string Server { get; } = server;
    public int PortNumber { get; } = portNumber;
}

public sealed class LdapSessionOptions
{
    /// <summary>
    /// With SSL Mono checks the server's certificate against its trust store and refuses an
    /// untrusted one.
    /// </summary>
    public bool SecureSocketLayer { get; set; }
    public int ProtocolVersion { get; set; } = Ldap.LdapConnection.Ldap_V3;
    public ReferralChasingOptions ReferralChasing { get; set; }
    public TimeSpan SendTimeout { get; set; }
}

public sealed class LdapConnection(LdapDirectoryIdentifier identifier) : IDisposable
{
    /// <summary>
    /// Every connection stays referenced while the process runs, as Novell's finalizer disconnects
    /// by aborting the reader thread, and that can crash Mono.
    /// </summary>
    private static readonly List<Ldap.LdapConnection> Opened = [];

    private Ldap.LdapConnection? _ldap;

    public AuthType AuthType { get; set; }
    public NetworkCredential Credential { get; set; } = new();
    public LdapSessionOptions SessionOptions { get; } = new();

    public void Bind()
    {
        var ldap = new Ldap.LdapConnection { SecureSocketLayer = SessionOptions.SecureSocketLayer };
        ldap.Constraints = new Ldap.LdapSearchConstraints { TimeLimit = (int)SessionOptions.SendTimeout.TotalMilliseconds };
        lock (Opened)
        {
            Opened.Add(ldap);
        }

        ldap.Connect(identifier.Server, identifier.PortNumber);
        // A domain controller takes user@domain; it refuses DOMAIN\user in a simple bind.
        var name = string.IsNullOrEmpty(Credential.Domain) ? Credential.UserName : Credential.UserName + "@" + Credential.Domain;
        try
        {
            ldap.Bind(SessionOptions.ProtocolVersion, name, Credential.Password);
        }
        catch
        {
            Unbind(ldap);
            throw;
        }

        _ldap = ldap;
    }

    /// <summary>
    /// The server hangs up on an unbind request, and Novell's reader thread then ends by itself.
    /// </summary>
    private static void Unbind(Ldap.LdapConnection ldap) => ldap.SendRequest(new Ldap.LdapUnbindRequest(null), null);

    /// <summary>
    /// Binds first when Bind has not succeeded yet.
    /// </summary>
    public SearchResponse SendRequest(SearchRequest request)
    {
        if (_ldap is null)
        {
            Bind();
        }

        var constraints = _ldap!.SearchConstraints;
        constraints.setControls(request.Controls.OfType<PageResultRequestControl>().Select(c => c.ToLdap()).ToArray());
        var results = _ldap.Search(request.DistinguishedName ?? "", (int)request.Scope, request.Filter, request.Attributes, false, constraints);
        var response = new SearchResponse();
        while (results.hasMore())
        {
            try
            {
                response.Entries.Add(new SearchResultEntry(results.next()));
            }
            catch (Ldap.LdapReferralException)
            {
                // A continuation reference: not followed, and the search goes on.
            }
        }

        response.Controls = (results.ResponseControls ?? []).Where(c => c.ID == PageResultRequestControl.Oid)
            .Select(c => new PageResultResponseControl(c.getValue())).ToArray();
        return response;
    }

    public void Dispose()
    {
        if (_ldap is not null)
        {
            Unbind(_ldap);
        }
    }
}

public sealed class SearchRequest(string? distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
{
    public string? DistinguishedName { get; } = distinguishedName;
    public string Filter { get; } = ldapFilter;
    public SearchScope Scope { get; } = searchScope;
    public string[] Attributes { get; } = attributeList;
    public List<DirectoryControl> Controls { get; } = [];
}

public sealed class SearchResponse
{
    public List<SearchResultEntry> Entries { get; } = [];
    public DirectoryControl[] Controls { get; internal set; } = [];
}

public abstract class DirectoryControl
{
}

/// <summary>
/// The paged results control of RFC 2696: its value is the page size and the cookie that the
/// previous page ended with, empty for the first page.
/// </summary>
public sealed class PageResultRequestControl(int pageSize) : DirectoryControl
{
    internal const string Oid = "1.2.840.113556.1.4.319";

    public byte[] Cookie { get; set; } = [];

    internal Ldap.LdapControl ToLdap()
    {
        var value = new Asn1Sequence();
        value.add(new Asn1Integer(pageSize));
        value.add(new Asn1OctetString((sbyte[])(Array)Cookie));
        return new Ldap.LdapControl(Oid, true, value.getEncoding(new LBEREncoder()));
    }
}

/// <summary>
/// The server's answer holds a page size estimate and the cookie for the next page; an empty
/// cookie means the last page.
/// </summary>
public sealed class PageResultResponseControl : DirectoryControl
{
    internal PageResultResponseControl(sbyte[] value)
    {
        var answer = (Asn1Sequence)new LBERDecoder().decode(value);
        Cookie = (byte[])(Array)((Asn1OctetString)answer.get_Renamed(1)).byteValue();
    }

    public byte[] Cookie { get; }
}

public sealed class SearchResultEntry
{
    internal SearchResultEntry(Ldap.LdapEntry entry)
    {
        DistinguishedName = entry.DN;
        foreach (Ldap.LdapAttribute attribute in entry.getAttributeSet())
        {
            Attributes.Add(attribute.Name, new DirectoryAttribute(attribute.StringValueArray));
        }
    }

    public string DistinguishedName { get; }
    public SearchResultAttributeCollection Attributes { get; } = new();
}

/// <summary>
/// Attribute names are matched without regard to case, as LDAP does.
/// </summary>
public sealed class SearchResultAttributeCollection
{
    private readonly Dictionary<string, DirectoryAttribute> _attributes = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Null for an attribute the entry does not have.
    /// </summary>
    public DirectoryAttribute this[string attributeName] => _attributes.TryGetValue(attributeName, out var attribute) ? attribute : null!;

    public bool Contains(string attributeName) => _attributes.ContainsKey(attributeName);

    internal void Add(string attributeName, DirectoryAttribute attribute) => _attributes[attributeName] = attribute;
}

public sealed class DirectoryAttribute(string[] values) : IEnumerable
{
    public int Count => values.Length;
    public object this[int index] => values[index];
    public IEnumerator GetEnumerator() => values.GetEnumerator();
}
