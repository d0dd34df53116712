/*
 * Posts to the backend under BackendBaseUrl and records each result in the AgentConfig it shares
 * with the form. Sign-in stores the API key, and binding stores the key, the project name and a
 * new agent id. The scan upload sends these back as headers and body, so the calls are meant to
 * run in that order.
 */
using System.Net.Http.Json;

namespace EntraMigrationAgent;

public sealed class ApiClient
{
    private readonly HttpClient _http;
    private readonly AgentConfig _config;

    public ApiClient(AgentConfig config)
    {
        // Uses the system proxy settings; the 60-second timeout applies to each request.
        _http = new HttpClient(new HttpClientHandler
        {
            UseProxy = true
        });
        _http.Timeout = TimeSpan.FromSeconds(60);
        _config = config;
    }

    public async Task<bool> SignInAsync(string apiKey)
    {
        var url = _config.BackendBaseUrl.TrimEnd('/') + "/api/agent/signin";

        // Any exception, such as an unreachable host or a malformed URL, returns false, and the
        // config changes only on success.
        try
        {
            var response = await _http.PostAsJsonAsync(url, new { apiKey });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            _config.ApiKey = apiKey;
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> BindProjectAsync(string apiKey, string projectName)
    {
        var url = _config.BackendBaseUrl.TrimEnd('/') + "/api/agent/bind";

        try
        {
            var response = await _http.PostAsJsonAsync(url, new { apiKey, projectName });

            if (!response.IsSuccessStatusCode)
            {
                return false;
            }

            _config.ApiKey = apiKey;
            _config.ProjectName = projectName;
            // Each successful bind makes a new agent id, so binding again changes the id sent with
            // later uploads.
            _config.AgentId = Guid.NewGuid().ToString();
            return true;
        }
        catch
        {
            return false;
        }
    }

    public async Task<bool> UploadScanAsync(IEnumerable<AdObjectDto> objects)
    {
        var url = _config.BackendBaseUrl.TrimEnd('/') + "/api/agent/ad-scan";

        using var req = new HttpRequestMessage(HttpMethod.Post, url);
        // If sign-in and bind haven't succeeded, these headers go out as empty strings; failures
        // in this method are not caught, so they reach the caller.
        req.Headers.Add("X-Agent-Api-Key", _config.ApiKey ?? "");
        req.Headers.Add("X-Agent-Id", _config.AgentId ?? "");
        req.Content = JsonContent.Create(new
        {
            projectName = _config.ProjectName,
            scannedAt = DateTimeOffset.UtcNow,
            objects
        });

        var response = await _http.SendAsync(req);
        return response.IsSuccessStatusCode;
    }
}
