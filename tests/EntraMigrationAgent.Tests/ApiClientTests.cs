using System.Text.Json;

namespace EntraMigrationAgent.Tests;

/// <summary>
/// Against the backend's stand-in that test.sh starts (stubs/MigrationApi), at MIGRATION_API_URL,
/// keeping uploads in MIGRATION_API_UPLOADS.
/// </summary>
public class ApiClientTests
{
    private const string ContosoKey = "contoso-key-1234";
    private const string Contoso = "Contoso-Migration";

    private readonly AgentConfig _config = new() { BackendBaseUrl = Environment.GetEnvironmentVariable("MIGRATION_API_URL")! };
    private readonly ApiClient _api;

    public ApiClientTests() => _api = new ApiClient(_config);

    [Fact]
    public async Task SignInStoresOnlyAKeyTheBackendKnows()
    {
        // A key the backend rejects gives false and leaves ApiKey unset.
        Assert.False(await _api.SignInAsync("no-such-key"));
        Assert.Null(_config.ApiKey);

        Assert.True(await _api.SignInAsync(ContosoKey));
        Assert.Equal(ContosoKey, _config.ApiKey);
    }

    [Fact]
    public async Task SignInFailsWhenTheBackendCantBeReached()
    {
        // Nothing listens on port 1, so the request fails; SignInAsync must return false rather
        // than throw.
        _config.BackendBaseUrl = "http://localhost:1";

        Assert.False(await _api.SignInAsync(ContosoKey));
        Assert.Null(_config.ApiKey);
    }

    [Fact]
    public async Task BindStoresTheProjectAndANewAgentIdEachTime()
    {
        // A key that does not match the project's is refused and no AgentId is stored.
        Assert.False(await _api.BindProjectAsync("fabrikam-key-5678", Contoso));
        Assert.Null(_config.AgentId);

        Assert.True(await _api.BindProjectAsync(ContosoKey, Contoso));
        var firstId = _config.AgentId;
        Assert.True(await _api.BindProjectAsync(ContosoKey, Contoso));

        Assert.Equal((ContosoKey, Contoso), (_config.ApiKey, _config.ProjectName));
        Assert.NotNull(firstId);
        // A second successful bind replaces the AgentId with a new one.
        Assert.NotEqual(firstId, _config.AgentId);
    }

    [Fact]
    public async Task ScannedObjectsReachTheProjectInOneUpload()
    {
        var objects = AdScannerTests.Connected().ScanObjects(["OU=Sales,DC=ad,DC=local"]);
        // Before any bind there is no project or agent id, so the upload is refused.
        Assert.False(await _api.UploadScanAsync(objects));

        Assert.True(await _api.BindProjectAsync(ContosoKey, Contoso));
        Assert.True(await _api.UploadScanAsync(objects));

        // The stand-in names each upload's file by the agent id it was sent with.
        var file = Directory.GetFiles(Environment.GetEnvironmentVariable("MIGRATION_API_UPLOADS")!, $"*-{_config.AgentId}.json").Single();
        var received = JsonDocument.Parse(File.ReadAllText(file)).RootElement;
        Assert.Equal(Contoso, received.GetProperty("projectName").GetString());
        // Every scanned DN must arrive in the same order.
        Assert.Equal(
            objects.Select(o => o.DistinguishedName),
            received.GetProperty("objects").EnumerateArray().Select(o => o.GetProperty("distinguishedName").GetString()));
    }
}
