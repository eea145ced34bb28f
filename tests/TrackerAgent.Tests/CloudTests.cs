using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using TrackerAgent.Cloud;

namespace TrackerAgent.Tests;

/// <summary>Starts the cloud stand-in on a free loopback port with a small data file dated today.</summary>
public sealed class CloudServerFixture : IDisposable
{
    private readonly string _dataFile = Path.GetTempFileName();
    private readonly Process _server;

    public string Url { get; }

    public CloudServerFixture()
    {
        File.WriteAllText(_dataFile, Data.Replace("TODAY", DateTime.Today.ToString("yyyy-MM-dd")));
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Url = $"http://127.0.0.1:{((IPEndPoint)listener.LocalEndpoint).Port}/";
        listener.Stop();

        var dll = typeof(CloudServerFixture).Assembly.GetCustomAttributes<AssemblyMetadataAttribute>().Single(a => a.Key == "CloudServer").Value!;
        _server = Process.Start("dotnet", [dll, "--urls", Url, "--data", _dataFile, "--Logging:LogLevel:Default=Warning"]);
        using var http = new HttpClient();
        for (var attempt = 0; ; attempt++)
        {
            try { http.GetAsync(Url + "api/companies").Wait(); break; }
            catch (AggregateException) when (attempt < 150) { Thread.Sleep(200); }
        }
    }

    public void Dispose()
    {
        _server.Kill();
        _server.WaitForExit();
        File.Delete(_dataFile);
    }

    private const string Data = """
        {
          "companies": [{ "id": 7, "name": "Corp" }, { "id": 9, "name": "Side" }, { "id": 11, "name": "Other" }],
          "users": [
            { "email": "ann@corp.test", "password": "pw-ann", "name": "Ann Admin", "memberships": [
              { "company": 7, "is_admin": true, "roles": ["admin"], "permissions": { "manage_tracker_settings": "all" } },
              { "company": 9, "is_admin": false, "roles": [], "permissions": {} } ] },
            { "email": "bo@corp.test", "password": "pw-bo", "name": "Bo", "memberships": [
              { "company": 7, "is_admin": false, "roles": [], "permissions": {} } ] }
          ],
          "activity": [
            { "email": "ann@corp.test", "company": 7, "started_at": "TODAYT09:00:00", "seconds": 600, "app_name": "chrome",
              "window_title": "Pull requests", "is_browser": true, "browser_url": "https://github.com/pulls", "browser_domain": "github.com",
              "clicks": 10, "keys": 20, "activity": 50, "idle": false, "screenshots": 1 },
            { "email": "ann@corp.test", "company": 7, "started_at": "TODAYT09:30:00", "seconds": 300, "app_name": "WINWORD",
              "window_title": "Report", "is_browser": false, "clicks": 5, "keys": 100, "activity": 80, "idle": false, "screenshots": 1 },
            { "email": "ann@corp.test", "company": 7, "started_at": "TODAYT10:00:00", "seconds": 300, "app_name": "WINWORD",
              "window_title": "Report", "is_browser": false, "clicks": 0, "keys": 0, "activity": 0, "idle": true, "screenshots": 0 },
            { "email": "ann@corp.test", "company": 7, "started_at": "2020-01-02T09:00:00", "seconds": 900, "app_name": "msedge",
              "window_title": "Docs", "is_browser": true, "browser_url": "https://docs.example.com/", "browser_domain": "docs.example.com",
              "clicks": 1, "keys": 1, "activity": 10, "idle": false, "screenshots": 1 },
            { "email": "ann@corp.test", "company": 9, "started_at": "TODAYT11:00:00", "seconds": 100, "app_name": "slack",
              "window_title": "general", "is_browser": false, "clicks": 1, "keys": 1, "activity": 10, "idle": false, "screenshots": 1 },
            { "email": "bo@corp.test", "company": 7, "started_at": "TODAYT09:00:00", "seconds": 500, "app_name": "chrome",
              "window_title": "Mail", "is_browser": true, "clicks": 1, "keys": 1, "activity": 10, "idle": false, "screenshots": 1 }
          ],
          "sessions": [
            { "email": "ann@corp.test", "company": 7, "time": "TODAYT08:55:00", "type": "CheckIn", "detail": "Office" },
            { "email": "ann@corp.test", "company": 7, "time": "TODAYT10:00:00", "type": "BreakStart", "detail": "Coffee" },
            { "email": "ann@corp.test", "company": 7, "time": "TODAYT10:15:00", "type": "BreakEnd", "detail": null },
            { "email": "ann@corp.test", "company": 9, "time": "TODAYT08:00:00", "type": "CheckIn", "detail": null },
            { "email": "ann@corp.test", "company": 9, "time": "TODAYT08:30:00", "type": "CheckOut", "detail": null },
            { "email": "bo@corp.test", "company": 7, "time": "TODAYT09:00:00", "type": "CheckIn", "detail": null }
          ]
        }
        """;
}

/// <summary>Drives the stand-in through CloudSession and ApiClient as the sign-in and the pages do.</summary>
public class CloudTests(CloudServerFixture server) : IClassFixture<CloudServerFixture>
{
    private async Task SignInAsync()
    {
        CloudSession.Api = new ApiClient(server.Url);
        await CloudSession.SignInAsync("ann@corp.test", "pw-ann");
    }

    [Fact]
    public async Task SignIn_SelectsTheFirstWorkspace_WrongPasswordIsRefused()
    {
        await SignInAsync();
        Assert.Equal(["Corp", "Side"], CloudSession.Companies.Select(c => c.Name));
        Assert.Equal("Corp", CloudSession.SelectedCompany!.Name);
        Assert.Equal(("Ann Admin", "ann@corp.test"), (CloudSession.Me!.User!.Name, CloudSession.Me.User.Email));
        CloudSession.SignOut();
        Assert.Null(CloudSession.Api.Token);
        Assert.Null(CloudSession.Me);

        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => CloudSession.SignInAsync("ann@corp.test", "wrong"));
        Assert.Equal(HttpStatusCode.Unauthorized, ex.StatusCode);
    }

    [Fact]
    public async Task MeAndPermission_FollowTheSelectedWorkspace()
    {
        await SignInAsync();
        Assert.True(CloudSession.Me!.IsAdmin);
        Assert.True(CloudSession.Me.ClockedIn);
        Assert.Equal(["admin"], CloudSession.Me.Roles);
        Assert.Equal("all", CloudSession.Permission("manage_tracker_settings"));

        await CloudSession.SelectCompanyAsync(CloudSession.Companies[1]);
        Assert.False(CloudSession.Me!.IsAdmin);
        Assert.False(CloudSession.Me.ClockedIn);
        Assert.Equal("", CloudSession.Permission("manage_tracker_settings"));
    }

    [Fact]
    public async Task Stats_AreTodaysFiguresOfTheUserInTheWorkspace()
    {
        await SignInAsync();
        var stats = await CloudSession.Api.GetStatsAsync();
        Assert.Equal((1200, 900, 300), (stats.WorkedSeconds, stats.ActiveSeconds, stats.IdleSeconds));
        Assert.Equal(60, stats.AvgActivity, 3);
        Assert.Equal((15, 120, 2, 900), (stats.Clicks, stats.Keys, stats.Screenshots, stats.BreakSeconds));
        Assert.Equal(24, stats.Hourly.Count);
        Assert.Equal((135, 0), (stats.Hourly[9], stats.Hourly[10]));
        Assert.Equal(["chrome", "WINWORD"], stats.TopApps.Select(a => a.Name));
        Assert.Equal(600, stats.TopApps[0].Seconds);
        Assert.Equal(66.67, stats.TopApps[0].Percent, 2);
    }

    [Fact]
    public async Task AppUsage_SearchDateBrowsersOnlyAndPaging()
    {
        await SignInAsync();
        var api = CloudSession.Api;
        var today = DateTime.Today.ToString("yyyy-MM-dd");

        var first = await api.GetAppUsageAsync(1, 3, "", null, false);
        Assert.Equal(4, first.Total);
        Assert.Equal(["WINWORD", "WINWORD", "chrome"], first.Items.Select(i => i.AppName));
        Assert.Equal("Docs", (await api.GetAppUsageAsync(2, 3, "", null, false)).Items.Single().WindowTitle);

        var github = await api.GetAppUsageAsync(1, 10, "GITHUB", null, false);
        Assert.Equal(("github.com", "https://github.com/pulls"), (github.Items.Single().BrowserDomain, github.Items.Single().BrowserUrl));
        Assert.Equal(3, (await api.GetAppUsageAsync(1, 10, "", today, false)).Total);
        Assert.Equal(2, (await api.GetAppUsageAsync(1, 10, "", null, true)).Total);
        Assert.Equal(1, (await api.GetAppUsageAsync(1, 10, "", today, true)).Total);
    }

    [Fact]
    public async Task Sessions_PageNewestFirst()
    {
        await SignInAsync();
        var first = await CloudSession.Api.GetSessionsAsync(1, 2);
        Assert.Equal(3, first.Total);
        Assert.Equal(["BreakEnd", "BreakStart"], first.Items.Select(i => i.Type));
        Assert.Equal("Office", (await CloudSession.Api.GetSessionsAsync(2, 2)).Items.Single().Detail);
    }

    [Fact]
    public async Task CreateTask_HeadingIsTheNoteOrItsNumber()
    {
        await SignInAsync();
        Assert.Equal("Ship the report", (await CloudSession.Api.CreateTaskAsync("Ship the report")).Heading);
        var unnamed = await CloudSession.Api.CreateTaskAsync("");
        Assert.Equal($"Task {unnamed.Id}", unnamed.Heading);
    }

    [Fact]
    public async Task UnknownToken_ReachesExpired_OtherErrorsDoNot()
    {
        await SignInAsync();
        var expired = 0;
        Action onExpired = () => expired++;
        CloudSession.Expired += onExpired;
        try
        {
            CloudSession.Api.CompanyId = 11; // not one of hers: 403
            CloudSession.NotifyIfExpired(await Assert.ThrowsAsync<HttpRequestException>(() => CloudSession.Api.GetStatsAsync()));
            CloudSession.NotifyIfExpired(new HttpRequestException("unreachable"));
            Assert.Equal(0, expired);

            CloudSession.Api.Token = "stale";
            CloudSession.NotifyIfExpired(await Assert.ThrowsAsync<HttpRequestException>(() => CloudSession.Api.GetStatsAsync()));
            Assert.Equal(1, expired);
        }
        finally
        {
            CloudSession.Expired -= onExpired;
        }
    }
}
