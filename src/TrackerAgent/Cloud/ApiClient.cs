using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace TrackerAgent.Cloud;

/// <summary>The company's cloud API (../shared/cloud-api.md): snake_case JSON, a bearer token and the workspace id.</summary>
public class ApiClient(string baseUrl)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower };

    private readonly HttpClient _http = new() { BaseAddress = new Uri(baseUrl) };

    public string? Token { get; set; }

    /// <summary>The selected workspace, sent as X-Company-Id.</summary>
    public int? CompanyId { get; set; }

    public async Task LoginAsync(string email, string password) =>
        Token = (await SendAsync<LoginAnswer>(HttpMethod.Post, "api/login", new { email, password })).Token;

    public Task<List<Company>> GetCompaniesAsync() => SendAsync<List<Company>>(HttpMethod.Get, "api/companies");

    public Task<Me> GetMeAsync() => SendAsync<Me>(HttpMethod.Get, "api/me");

    public Task<Stats> GetStatsAsync() => SendAsync<Stats>(HttpMethod.Get, "api/stats");

    public Task<PageOf<AppUsageItem>> GetAppUsageAsync(int page, int perPage, string search, string? day, bool browsersOnly) =>
        SendAsync<PageOf<AppUsageItem>>(HttpMethod.Get, $"api/app-usage?page={page}&per_page={perPage}&search={Uri.EscapeDataString(search ?? "")}"
            + (day != null ? $"&date={day}" : "") + (browsersOnly ? "&browsers_only=true" : ""));

    public Task<PageOf<SessionItem>> GetSessionsAsync(int page, int perPage) =>
        SendAsync<PageOf<SessionItem>>(HttpMethod.Get, $"api/sessions?page={page}&per_page={perPage}");

    public Task<CloudTask> CreateTaskAsync(string note) => SendAsync<CloudTask>(HttpMethod.Post, "api/tasks", new { note });

    /// <summary>Sends one call; an answer that is not a success throws HttpRequestException with its StatusCode.</summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, object? body = null)
    {
        using var request = new HttpRequestMessage(method, path);
        if (Token != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        if (CompanyId != null) request.Headers.Add("X-Company-Id", CompanyId.ToString());
        if (body != null) request.Content = JsonContent.Create(body, options: Json);
        using var response = await _http.SendAsync(request);
        response.EnsureSuccessStatusCode();
        return (await response.Content.ReadFromJsonAsync<T>(Json))!;
    }

    private record LoginAnswer(string Token);
}

public class PageOf<T>
{
    public int Total { get; set; }
    public List<T> Items { get; set; } = [];
}

public class AppUsageItem
{
    public string? StartedAt { get; set; }
    public string AppName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public bool IsBrowser { get; set; }
    public string? BrowserUrl { get; set; }
    public string? BrowserDomain { get; set; }
}

public class SessionItem
{
    public string Time { get; set; } = "";
    public string Type { get; set; } = "";
    public string? Detail { get; set; }
}

public class Stats
{
    public long WorkedSeconds { get; set; }
    public long ActiveSeconds { get; set; }
    public long IdleSeconds { get; set; }
    public double AvgActivity { get; set; }
    public long Clicks { get; set; }
    public long Keys { get; set; }
    public long Screenshots { get; set; }
    public long BreakSeconds { get; set; }
    public List<long> Hourly { get; set; } = [];
    public List<TopApp> TopApps { get; set; } = [];
}

public class TopApp
{
    public string Name { get; set; } = "";
    public int Seconds { get; set; }
    public double Percent { get; set; }
}

public class Me
{
    public MeUser? User { get; set; }
    public bool IsAdmin { get; set; }
    public List<string> Roles { get; set; } = [];
    public bool ClockedIn { get; set; }
    public Dictionary<string, string> Permissions { get; set; } = [];
}

public class MeUser
{
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
}

public class Company
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
}

public class CloudTask
{
    public int Id { get; set; }
    public string Heading { get; set; } = "";
}
