using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TrackerAgent.Cloud;
using TrackerAgent.Core;
using TrackerAgent.Models;
using TrackerAgent.Services;

namespace TrackerAgent.Views.Pages;

/// <summary>
/// The dashboard tab: live status, the current app, today's work summary and the most used apps.
/// </summary>
public partial class DashboardPage : UserControl, IRefreshable, IServerPage
{
    private int _tick;

    public DashboardPage()
    {
        InitializeComponent();
    }

    public void Refresh()
    {
        var svc = App.Tracking;

        StatusText.Text = svc.StatusText;
        ClockText.Text = DateTime.Now.ToString("dddd, MMM d  ·  HH:mm");

        // Status dot colour.
        StatusDot.Fill = new SolidColorBrush(StatusColor(svc));

        // Clock-in pill.
        ClockedChip.Visibility = CloudSession.Me?.ClockedIn == true ? Visibility.Visible : Visibility.Collapsed;

        // Current work task – shown while actively tracking so the employee
        // always sees what they're currently logging time against.
        var task = CloudSession.SelectedTask;
        if (svc.IsTracking && task != null)
        {
            TaskChipText.Text = task.Heading;
            TaskChip.Visibility = Visibility.Visible;
        }
        else
        {
            TaskChip.Visibility = Visibility.Collapsed;
        }

        // Current app panel.
        var current = svc.CurrentWindow;
        if (current != null && !string.IsNullOrEmpty(current.ProcessName))
        {
            CurrentApp.Text = Analytics.FriendlyApp(current.ProcessName);
            var title = Analytics.CleanTitle(current.WindowTitle);
            CurrentDetail.Text = current.IsBrowser && !string.IsNullOrEmpty(current.BrowserDomain)
                ? $"🌐 {current.BrowserDomain}  ·  {title}"
                : title;
        }
        else
        {
            CurrentApp.Text = svc.IsCapturing ? "Waiting for activity…" : "—";
            CurrentDetail.Text = svc.StatusText;
        }

        IdleBadge.Visibility = svc.IsUserIdle ? Visibility.Visible : Visibility.Collapsed;

        // Aggregates come from the cloud; refresh them every 15th refresh rather than every time.
        if (_tick++ % 15 == 0) ReloadFromServer();
    }

    public async void ReloadFromServer()
    {
        if (string.IsNullOrEmpty(CloudSession.Api.Token)) return;
        try
        {
            var stats = await CloudSession.Api.GetStatsAsync();
            WorkedValue.Text = Analytics.FormatDuration((int)stats.WorkedSeconds);
            ActiveValue.Text = Analytics.FormatDuration((int)stats.ActiveSeconds);
            IdleValue.Text = Analytics.FormatDuration((int)stats.IdleSeconds);
            ActivityValue.Text = $"{Math.Round(stats.AvgActivity)}%";
            ClicksValue.Text = stats.Clicks.ToString("N0");
            KeysValue.Text = stats.Keys.ToString("N0");
            ShotsValue.Text = stats.Screenshots.ToString();
            BreaksValue.Text = Analytics.FormatDuration((int)stats.BreakSeconds);

            // Activity-by-hour chart.
            var values = new double[24];
            var labels = new string[24];
            for (var h = 0; h < 24; h++)
            {
                values[h] = h < stats.Hourly.Count ? stats.Hourly[h] : 0;
                labels[h] = h % 3 == 0 ? h.ToString("00") : "";
            }
            HourChart.SetData(values, labels, Color.FromRgb(0x63, 0x66, 0xF1), suffix: " inputs");

            var rows = stats.TopApps.Select(a => new AppRow
            {
                Name = Analytics.FriendlyApp(a.Name),
                Percent = a.Percent,
                Duration = Analytics.FormatDuration(a.Seconds),
            }).ToList();
            TopApps.ItemsSource = rows;
            NoApps.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            CloudSession.NotifyIfExpired(ex);
        }
    }

    // ------------------------------------------------------------------ helpers

    private static Color StatusColor(TrackingService t)
    {
        if (!t.IsTracking) return Color.FromRgb(0x9C, 0xA3, 0xAF); // gray
        if (t.IsOnBreak) return Color.FromRgb(0xF9, 0x73, 0x16);   // orange
        if (!t.IsCapturing) return Color.FromRgb(0xF5, 0x9E, 0x0B); // amber
        return Color.FromRgb(0x22, 0xC5, 0x5E);                    // green
    }

    public class AppRow
    {
        public string Name { get; set; } = "";
        public double Percent { get; set; }
        public string Duration { get; set; } = "";
    }
}
