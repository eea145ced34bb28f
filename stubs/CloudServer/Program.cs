// Stand-in for the tracker's cloud service, which can't be had here: serves exactly the calls of
// shared/cloud-api.md, each computed from a JSON data file (data.json, or --data PATH) read once at start.
// Tokens and the tasks created live in memory. Start: dotnet run --project stubs/CloudServer -- --urls http://127.0.0.1:5080
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Mvc;

var builder = WebApplication.CreateBuilder(args);
builder.Services.ConfigureHttpJsonOptions(o => o.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower);
var app = builder.Build();

var dataPath = app.Configuration["data"] ?? Path.Combine(AppContext.BaseDirectory, "data.json");
var data = JsonSerializer.Deserialize<Data>(File.ReadAllText(dataPath),
    new JsonSerializerOptions(JsonSerializerDefaults.Web) { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower })!;
var tokens = new ConcurrentDictionary<string, User>();
var tasks = new ConcurrentBag<CreatedTask>();
var lastTaskId = 0;

app.MapPost("api/login", (Login login) =>
{
    var user = data.Users.FirstOrDefault(u => u.Email.Equals(login.Email, StringComparison.OrdinalIgnoreCase) && u.Password == login.Password);
    if (user == null) return Results.Unauthorized();
    var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24));
    tokens[token] = user;
    return Results.Ok(new { token });
});

app.MapGet("api/companies", (HttpRequest request) => Caller(request).user is { } user
    ? Results.Ok(data.Companies.Where(c => user.Memberships.Any(m => m.Company == c.Id)))
    : Results.Unauthorized());

app.MapGet("api/me", (HttpRequest request) => Answer(request, (user, member) => new
{
    user = new { user.Name, user.Email },
    member.IsAdmin,
    member.Roles,
    ClockedIn = SessionsOf(user, member).FirstOrDefault(s => s.Type is "CheckIn" or "CheckOut")?.Type == "CheckIn",
    member.Permissions,
}));

app.MapGet("api/stats", (HttpRequest request) => Answer(request, (user, member) =>
{
    var today = RecordsOf(user, member).Where(r => r.StartedAt.Date == DateTime.Today).ToList();
    var active = today.Where(r => !r.Idle).ToList();
    var activeSeconds = active.Sum(r => r.Seconds);
    var idleSeconds = today.Where(r => r.Idle).Sum(r => r.Seconds);
    var sessions = SessionsOf(user, member).Where(s => s.Time.Date == DateTime.Today).ToList();
    var breakSeconds = sessions.Where(s => s.Type == "BreakStart").Sum(start =>
        ((sessions.Where(s => s.Type == "BreakEnd" && s.Time > start.Time).Min(s => (DateTime?)s.Time) ?? DateTime.Now) - start.Time).TotalSeconds);
    return new
    {
        WorkedSeconds = activeSeconds + idleSeconds,
        ActiveSeconds = activeSeconds,
        IdleSeconds = idleSeconds,
        AvgActivity = activeSeconds > 0 ? active.Sum(r => r.Activity * r.Seconds) / activeSeconds : 0,
        Clicks = today.Sum(r => r.Clicks),
        Keys = today.Sum(r => r.Keys),
        Screenshots = today.Sum(r => r.Screenshots),
        BreakSeconds = (long)breakSeconds,
        Hourly = Enumerable.Range(0, 24).Select(h => today.Where(r => r.StartedAt.Hour == h).Sum(r => r.Clicks + r.Keys)),
        TopApps = active.GroupBy(r => r.AppName)
            .Select(g => new { Name = g.Key, Seconds = g.Sum(r => r.Seconds), Percent = 100.0 * g.Sum(r => r.Seconds) / activeSeconds })
            .OrderByDescending(a => a.Seconds).Take(5),
    };
}));

app.MapGet("api/app-usage", (HttpRequest request, string? search, string? date, int page = 1, [FromQuery(Name = "per_page")] int perPage = 50,
    [FromQuery(Name = "browsers_only")] bool browsersOnly = false) => Answer(request, (user, member) =>
    PageOf(RecordsOf(user, member)
        .Where(r => string.IsNullOrEmpty(search) ||
                    new[] { r.AppName, r.WindowTitle, r.BrowserUrl, r.BrowserDomain }.Any(f => f?.Contains(search, StringComparison.OrdinalIgnoreCase) == true))
        .Where(r => string.IsNullOrEmpty(date) || r.StartedAt.ToString("yyyy-MM-dd") == date)
        .Where(r => !browsersOnly || r.IsBrowser)
        .OrderByDescending(r => r.StartedAt)
        .Select(r => new { r.StartedAt, r.AppName, r.WindowTitle, r.IsBrowser, r.BrowserUrl, r.BrowserDomain }), page, perPage)));

app.MapGet("api/sessions", (HttpRequest request, int page = 1, [FromQuery(Name = "per_page")] int perPage = 50) => Answer(request, (user, member) =>
    PageOf(SessionsOf(user, member).Select(s => new { s.Time, s.Type, s.Detail }), page, perPage)));

app.MapPost("api/tasks", (HttpRequest request, NewTask body) => Answer(request, (user, member) =>
{
    var id = Interlocked.Increment(ref lastTaskId);
    var task = new CreatedTask(id, string.IsNullOrEmpty(body.Note) ? $"Task {id}" : body.Note, user.Email, member.Company);
    tasks.Add(task);
    return new { task.Id, task.Heading };
}));

app.Run();

// The token's user and that user's membership of the X-Company-Id workspace, if any.
(User? user, Membership? member) Caller(HttpRequest request)
{
    var auth = request.Headers.Authorization.ToString();
    if (!auth.StartsWith("Bearer ") || !tokens.TryGetValue(auth["Bearer ".Length..], out var user)) return (null, null);
    var company = int.TryParse(request.Headers["X-Company-Id"], out var id) ? id : 0;
    return (user, user.Memberships.FirstOrDefault(m => m.Company == company));
}

// 401 for an unknown token, 403 outside the user's workspaces, else the answer.
IResult Answer(HttpRequest request, Func<User, Membership, object> answer) => Caller(request) switch
{
    (null, _) => Results.Unauthorized(),
    (_, null) => Results.StatusCode(StatusCodes.Status403Forbidden),
    var (user, member) => Results.Ok(answer(user, member)),
};

IEnumerable<ActivityRecord> RecordsOf(User user, Membership member) =>
    data.Activity.Where(r => r.Email == user.Email && r.Company == member.Company);

IEnumerable<Session> SessionsOf(User user, Membership member) =>
    data.Sessions.Where(s => s.Email == user.Email && s.Company == member.Company).OrderByDescending(s => s.Time);

static object PageOf<T>(IEnumerable<T> rows, int page, int perPage)
{
    var all = rows.ToList();
    return new { Total = all.Count, Items = all.Skip((page - 1) * perPage).Take(perPage) };
}

record Data(List<Company> Companies, List<User> Users, List<ActivityRecord> Activity, List<Session> Sessions);
record Company(int Id, string Name);
record User(string Email, string Password, string Name, List<Membership> Memberships);
record Membership(int Company, bool IsAdmin, List<string> Roles, Dictionary<string, string> Permissions);
record ActivityRecord(string Email, int Company, DateTime StartedAt, int Seconds, string AppName, string WindowTitle, bool IsBrowser,
    string? BrowserUrl, string? BrowserDomain, int Clicks, int Keys, double Activity, bool Idle, int Screenshots);
record Session(string Email, int Company, DateTime Time, string Type, string? Detail);
record Login(string Email, string Password);
record NewTask(string? Note);
record CreatedTask(int Id, string Heading, string Email, int Company);
