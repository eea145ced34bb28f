namespace TrackerAgent.Models;

/// <summary>One sample of the window in front.</summary>
public class WindowEvent
{
    public DateTime Timestamp { get; set; }
    public string ProcessName { get; set; } = "";
    public string WindowTitle { get; set; } = "";
    public bool IsBrowser { get; set; }
    public string? BrowserUrl { get; set; }
    public string? BrowserDomain { get; set; }
}

public enum SessionEventType { CheckIn, CheckOut, Login, Logout, Lock, Unlock, TrackingOn, TrackingOff, BreakStart, BreakEnd }

public class SessionEvent
{
    public DateTime Timestamp { get; set; }
    public SessionEventType Type { get; set; }
    public string? Detail { get; set; }
}
