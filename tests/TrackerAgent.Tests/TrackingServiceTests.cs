using TrackerAgent.Core;
using TrackerAgent.Models;
using TrackerAgent.Services;

namespace TrackerAgent.Tests;

public sealed class TrackingServiceTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("tracker-svc").FullName;
    private readonly AppSettings _settings = new() { ActivitySampleSeconds = 3600 };
    private readonly Database _db;

    public TrackingServiceTests() => _db = new Database(Path.Combine(_dir, "tracker.db"));

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void StartBreakResumeStop_RecordTheirEventsAndSetTheFlags()
    {
        var tracking = new TrackingService(_db, _settings);
        Assert.Equal("Not tracking", tracking.StatusText);

        tracking.Start();
        Assert.True(tracking.IsTracking && tracking.IsCapturing);
        Assert.Equal("Tracking", tracking.StatusText);
        tracking.StartBreak();
        Assert.True(tracking.IsOnBreak);
        Assert.False(tracking.IsCapturing);
        Assert.Equal("On a break", tracking.StatusText);
        tracking.EndBreak();
        Assert.True(tracking.IsCapturing);
        tracking.StartBreak();
        tracking.Stop(); // a stop on a break ends the break too

        Assert.False(tracking.IsTracking || tracking.IsOnBreak || tracking.IsCapturing);
        Assert.Equal(
            [SessionEventType.TrackingOn, SessionEventType.BreakStart, SessionEventType.BreakEnd,
             SessionEventType.BreakStart, SessionEventType.BreakEnd, SessionEventType.TrackingOff],
            _db.QuerySessionEvents(null, null, 0, 10).items.Select(e => e.Type).Reverse());
    }

    [Fact]
    public void WorkingHours_InsideOutsideAndSwitchedOff()
    {
        var tracking = new TrackingService(_db, _settings);
        var day = new DateTime(2026, 12, 11);
        Assert.True(tracking.InWorkingHours(day.AddHours(22)));

        _settings.WorkingHoursEnabled = true;
        Assert.True(tracking.InWorkingHours(day.AddHours(9)));
        Assert.True(tracking.InWorkingHours(day.AddHours(16.9)));
        Assert.False(tracking.InWorkingHours(day.AddHours(17)));
        Assert.False(tracking.InWorkingHours(day.AddHours(8.5)));

        _settings.WorkStart = _settings.WorkEnd = DateTime.Now.ToString("HH:mm"); // no time is within
        tracking.Start();
        Assert.False(tracking.IsCapturing);
        Assert.StartsWith("Outside working hours", tracking.StatusText);
        tracking.Stop();
    }
}
