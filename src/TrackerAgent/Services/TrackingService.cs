using System.Diagnostics;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Automation;
using Microsoft.Win32;
using TrackerAgent.Core;
using TrackerAgent.Models;

namespace TrackerAgent.Services;

/// <summary>
/// Tracks this computer while tracking is on: samples the window in front, notices idle time,
/// takes screenshots and records session events. Holds no WPF type; Win32 is called only in the tick.
/// </summary>
public class TrackingService(Database db, AppSettings settings)
{
    private static readonly string[] Browsers = ["chrome", "msedge", "firefox", "brave", "opera"];

    private Timer? _timer;
    private DateTime _lastScreenshot = DateTime.MinValue;

    public bool IsTracking { get; private set; }
    public bool IsOnBreak { get; private set; }
    public bool IsUserIdle { get; private set; }
    public WindowEvent? CurrentWindow { get; private set; }

    /// <summary>Tracking, not on a break and, when working hours are on, within them.</summary>
    public bool IsCapturing => IsTracking && !IsOnBreak && InWorkingHours(DateTime.Now);

    public string StatusText =>
        !IsTracking ? "Not tracking" :
        IsOnBreak ? "On a break" :
        !IsCapturing ? $"Outside working hours ({settings.WorkStart}–{settings.WorkEnd})" :
        IsUserIdle ? "Idle" : "Tracking";

    /// <summary>Whether the time falls within WorkStart to WorkEnd; always when working hours are off.</summary>
    public bool InWorkingHours(DateTime time) =>
        !settings.WorkingHoursEnabled ||
        !TimeSpan.TryParse(settings.WorkStart, out var start) || !TimeSpan.TryParse(settings.WorkEnd, out var end) ||
        (time.TimeOfDay >= start && time.TimeOfDay < end);

    public void Start()
    {
        if (IsTracking) return;
        IsTracking = true;
        db.AddSessionEvent(SessionEventType.TrackingOn, null);
        _timer = new Timer(_ => Tick(), null, SampleInterval, Timeout.InfiniteTimeSpan);
    }

    public void Stop()
    {
        if (!IsTracking) return;
        EndBreak();
        IsTracking = false;
        _timer?.Dispose();
        _timer = null;
        CurrentWindow = null;
        IsUserIdle = false;
        db.AddSessionEvent(SessionEventType.TrackingOff, null);
    }

    public void StartBreak()
    {
        if (!IsTracking || IsOnBreak) return;
        IsOnBreak = true;
        db.AddSessionEvent(SessionEventType.BreakStart, null);
    }

    public void EndBreak()
    {
        if (!IsOnBreak) return;
        IsOnBreak = false;
        db.AddSessionEvent(SessionEventType.BreakEnd, null);
    }

    /// <summary>Records Windows lock, unlock, logon and logoff; the start calls it once.</summary>
    public void HookSessionEvents() => SystemEvents.SessionSwitch += (_, e) =>
    {
        SessionEventType? type = e.Reason switch
        {
            SessionSwitchReason.SessionLock => SessionEventType.Lock,
            SessionSwitchReason.SessionUnlock => SessionEventType.Unlock,
            SessionSwitchReason.SessionLogon => SessionEventType.Login,
            SessionSwitchReason.SessionLogoff => SessionEventType.Logout,
            _ => null,
        };
        if (type != null) db.AddSessionEvent(type.Value, null);
    };

    // ------------------------------------------------------------------ the tick

    private TimeSpan SampleInterval => TimeSpan.FromSeconds(settings.ActivitySampleSeconds);

    private void Tick()
    {
        try
        {
            IsUserIdle = IdleSeconds() >= settings.IdleThresholdSeconds;
            if (IsCapturing && !IsUserIdle) SampleForegroundWindow();
            if (IsCapturing && settings.ScreenshotIntervalMinutes > 0 &&
                DateTime.Now - _lastScreenshot >= TimeSpan.FromMinutes(settings.ScreenshotIntervalMinutes))
            {
                _lastScreenshot = DateTime.Now;
                TakeScreenshot();
            }
        }
        catch (Exception ex)
        {
            Debug.WriteLine($"Tracking tick failed: {ex}");
        }
        try { _timer?.Change(SampleInterval, Timeout.InfiniteTimeSpan); }
        catch (ObjectDisposedException) { } // stopped meanwhile
    }

    private void SampleForegroundWindow()
    {
        var hwnd = GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return;
        var title = new StringBuilder(512);
        GetWindowText(hwnd, title, title.Capacity);
        GetWindowThreadProcessId(hwnd, out var pid);
        using var process = Process.GetProcessById((int)pid);

        var isBrowser = Browsers.Contains(process.ProcessName.ToLowerInvariant());
        var url = isBrowser ? BrowserUrl(hwnd) : null;
        var sample = new WindowEvent
        {
            Timestamp = DateTime.Now,
            ProcessName = process.ProcessName,
            WindowTitle = title.ToString(),
            IsBrowser = isBrowser,
            BrowserUrl = url,
            BrowserDomain = url != null && Uri.TryCreate(url.Contains("://") ? url : "https://" + url, UriKind.Absolute, out var uri)
                ? uri.Host : null,
        };
        CurrentWindow = sample;
        db.AddWindowEvent(sample);
    }

    /// <summary>The text of the browser's address bar, read through UI Automation, or null.</summary>
    private static string? BrowserUrl(IntPtr hwnd)
    {
        try
        {
            var edit = AutomationElement.FromHandle(hwnd).FindFirst(TreeScope.Descendants,
                new PropertyCondition(AutomationElement.ControlTypeProperty, ControlType.Edit));
            return edit?.TryGetCurrentPattern(ValuePattern.Pattern, out var pattern) == true
                ? ((ValuePattern)pattern).Current.Value : null;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private void TakeScreenshot()
    {
        int x = GetSystemMetrics(76), y = GetSystemMetrics(77), width = GetSystemMetrics(78), height = GetSystemMetrics(79);
        using var bitmap = new Bitmap(width, height);
        using (var graphics = Graphics.FromImage(bitmap)) graphics.CopyFromScreen(x, y, 0, 0, bitmap.Size);

        var jpeg = ImageCodecInfo.GetImageEncoders().First(c => c.FormatID == ImageFormat.Jpeg.Guid);
        using var parameters = new EncoderParameters(1);
        parameters.Param[0] = new EncoderParameter(System.Drawing.Imaging.Encoder.Quality, settings.ScreenshotQuality);
        Directory.CreateDirectory(db.ScreenshotDir);
        bitmap.Save(Path.Combine(db.ScreenshotDir, $"{DateTime.Now:yyyy-MM-dd_HH-mm-ss}.jpg"), jpeg, parameters);
    }

    private static double IdleSeconds()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        GetLastInputInfo(ref info);
        return ((uint)Environment.TickCount - info.Time) / 1000.0;
    }

    // ------------------------------------------------------------------ Win32

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo { public uint Size; public uint Time; }

    [DllImport("user32.dll")] private static extern bool GetLastInputInfo(ref LastInputInfo info);
    [DllImport("user32.dll")] private static extern IntPtr GetForegroundWindow();
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetWindowText(IntPtr hwnd, StringBuilder text, int count);
    [DllImport("user32.dll")] private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
    [DllImport("user32.dll")] private static extern int GetSystemMetrics(int index);
}
