/*
 * Holds the data types the agent passes around: the shared agent settings that sign-in and binding
 * fill, the AD connection input built by the form, and the flat record each scanned directory
 * object becomes for upload.
 */
namespace EntraMigrationAgent;

public sealed class AgentConfig
{
    public string BackendBaseUrl { get; set; } = "https://migration-api.evtedor.example";
    public string? Username { get; set; }
    /// <summary>
    /// Set to the sign-in API key after a successful sign-in, then to the key of each successful bind.
    /// </summary>
    public string? ApiKey { get; set; }
    public string? ProjectName { get; set; }
    public string? AgentId { get; set; }
}

public sealed class AdConnectionSettings
{
    public string Server { get; set; } = "";
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Domain { get; set; } = "";
    /// <summary>
    /// 389 is the plain LDAP port; the form sets 636 along with UseSsl.
    /// </summary>
    public int Port { get; set; } = 389;
    public bool UseSsl { get; set; }
}

public sealed class AdObjectDto
{
    /// <summary>
    /// The scan sets this to user, group or computer.
    /// </summary>
    public string ObjectType { get; set; } = "";
    public string DistinguishedName { get; set; } = "";
    public string Name { get; set; } = "";
    public string? SamAccountName { get; set; }
    public string? UserPrincipalName { get; set; }
    public string? Mail { get; set; }
    /// <summary>
    /// Null when userAccountControl is missing or is not a number.
    /// </summary>
    public bool? Enabled { get; set; }
}
