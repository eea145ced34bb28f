using TrackerAgent.Core;
using TrackerAgent.Models;

namespace TrackerAgent.Tests;

public sealed class DatabaseTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tracker-db").FullName;

    private Database Open() => new(Path.Combine(_dir, "tracker.db"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void QueryWindowEvents_FiltersPagesAndCountsEveryMatch()
    {
        var db = Open();
        var day = new DateTime(2026, 12, 10, 9, 0, 0);
        void Add(int minutes, string process, string title, string? url = null) => db.AddWindowEvent(new WindowEvent
        {
            Timestamp = day.AddMinutes(minutes), ProcessName = process, WindowTitle = title,
            IsBrowser = url != null, BrowserUrl = url, BrowserDomain = url == null ? null : new Uri(url).Host,
        });
        Add(0, "WINWORD", "Report.docx");
        Add(10, "chrome", "Pull requests", "https://github.com/pulls");
        Add(20, "msedge", "Mail", "https://outlook.office.com/mail");
        Add(24 * 60, "chrome", "GitHub home", "https://github.com/");

        var (first, total) = db.QueryWindowEvents("", false, null, 0, 3);
        Assert.Equal(4, total);
        Assert.Equal(["GitHub home", "Mail", "Pull requests"], first.Select(e => e.WindowTitle));
        Assert.Equal("Report.docx", db.QueryWindowEvents("", false, null, 1, 3).items.Single().WindowTitle);

        Assert.Equal(2, db.QueryWindowEvents("GITHUB", false, null, 0, 10).total);
        Assert.Equal(1, db.QueryWindowEvents("winword", false, null, 0, 10).total);
        Assert.Equal(3, db.QueryWindowEvents("", true, null, 0, 10).total);
        var (onDay, dayTotal) = db.QueryWindowEvents("github", true, day.Date, 0, 10);
        Assert.Equal(1, dayTotal);
        Assert.Equal(("https://github.com/pulls", "github.com"), (onDay[0].BrowserUrl, onDay[0].BrowserDomain));
    }

    [Fact]
    public void QuerySessionEvents_PagesNewestFirstWithinTheBounds()
    {
        var db = Open();
        db.AddSessionEvent(SessionEventType.TrackingOn, null);
        Thread.Sleep(20);
        var middle = DateTime.Now;
        Thread.Sleep(20);
        db.AddSessionEvent(SessionEventType.BreakStart, "coffee");
        db.AddSessionEvent(SessionEventType.BreakEnd, null);
        db.AddSessionEvent(SessionEventType.TrackingOff, null);

        var (first, total) = db.QuerySessionEvents(null, null, 0, 3);
        Assert.Equal(4, total);
        Assert.Equal([SessionEventType.TrackingOff, SessionEventType.BreakEnd, SessionEventType.BreakStart], first.Select(e => e.Type));
        Assert.Equal(SessionEventType.TrackingOn, db.QuerySessionEvents(null, null, 1, 3).items.Single().Type);

        var (after, afterTotal) = db.QuerySessionEvents(middle, null, 0, 10);
        Assert.Equal(3, afterTotal);
        Assert.Equal("coffee", after[^1].Detail);
        Assert.Equal(1, db.QuerySessionEvents(null, middle, 0, 10).total);
    }

    [Fact]
    public void AdminPassword_IsAdminAtFirst_CheckedAndChanged()
    {
        var db = Open();
        Assert.True(db.ValidateUser("admin", "admin"));
        Assert.False(db.ValidateUser("admin", "wrong"));
        Assert.True(db.ChangePassword("admin", "s3cret"));
        Assert.False(db.ChangePassword("nobody", "s3cret"));

        var reopened = Open();
        Assert.False(reopened.ValidateUser("admin", "admin"));
        Assert.True(reopened.ValidateUser("admin", "s3cret"));
    }

    [Fact]
    public void EraseAllData_RemovesEventsAndScreenshots_KeepsTheAdmin()
    {
        var db = Open();
        db.AddWindowEvent(new WindowEvent { Timestamp = DateTime.Now, ProcessName = "notepad", WindowTitle = "notes" });
        db.AddSessionEvent(SessionEventType.Lock, null);
        Directory.CreateDirectory(db.ScreenshotDir);
        File.WriteAllText(Path.Combine(db.ScreenshotDir, "shot.jpg"), "jpeg");

        db.EraseAllData();

        Assert.Equal(0, db.QueryWindowEvents("", false, null, 0, 10).total);
        Assert.Equal(0, db.QuerySessionEvents(null, null, 0, 10).total);
        Assert.False(Directory.Exists(db.ScreenshotDir));
        Assert.True(db.ValidateUser("admin", "admin"));
    }
}
