// Stand-in for the EvteDor cloud migration backend, which these machines can't reach. It serves
// only what the agent's ApiClient calls; its projects and their API keys are in appsettings.json,
// and each upload it accepts is kept as one JSON file in its UploadFolder.
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
var projects = builder.Configuration.GetSection("Projects").Get<Dictionary<string, string>>() ?? [];
var uploads = Path.Combine(builder.Environment.ContentRootPath, builder.Configuration["UploadFolder"] ?? "uploads");
Directory.CreateDirectory(uploads);

var app = builder.Build();

app.MapPost("/api/agent/signin", (SignIn request)
    => projects.ContainsValue(request.ApiKey ?? "") ? Results.Ok() : Results.Unauthorized());

app.MapPost("/api/agent/bind", (Bind request) =>
{
    if (!projects.TryGetValue(request.ProjectName ?? "", out var key))
    {
        return Results.NotFound();
    }

    return key == request.ApiKey ? Results.Ok() : Results.Unauthorized();
});

app.MapPost("/api/agent/ad-scan", (
    [FromHeader(Name = "X-Agent-Api-Key")] string? apiKey,
    [FromHeader(Name = "X-Agent-Id")] string? agentId,
    AdScan scan) =>
{
    if (string.IsNullOrEmpty(agentId) || !projects.TryGetValue(scan.ProjectName ?? "", out var key) || key != apiKey)
    {
        return Results.Unauthorized();
    }

    // The file is named by the upload's time and the agent that sent it.
    var file = Path.Combine(uploads, $"{DateTime.UtcNow:yyyyMMddHHmmssfff}-{agentId}.json");
    File.WriteAllText(file, JsonSerializer.Serialize(scan, JsonSerializerOptions.Web));
    var counts = string.Join(", ", scan.Objects.GroupBy(o => o.ObjectType).Select(g => $"{g.Key}: {g.Count()}"));
    app.Logger.LogInformation("Upload for project {Project} from agent {AgentId}: {Counts}", scan.ProjectName, agentId, counts);
    return Results.Ok();
});

app.Run();

internal sealed record SignIn(string? ApiKey);

internal sealed record Bind(string? ApiKey, string? ProjectName);

internal sealed record AdScan(string? ProjectName, DateTimeOffset ScannedAt, List<AdObject> Objects);

internal sealed record AdObject(
    string ObjectType,
    string DistinguishedName,
    string Name,
    string? SamAccountName,
    string? UserPrincipalName,
    string? Mail,
    bool? Enabled);
