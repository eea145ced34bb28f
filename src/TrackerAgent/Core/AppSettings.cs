using System.IO;
using System.Text.Json;

namespace TrackerAgent.Core;

/// <summary>The agent's settings, kept as JSON in UserDir/settings.json.</summary>
public class AppSettings
{
    private static string FilePath => Path.Combine(AppPaths.UserDir, "settings.json");

    public int ScreenshotIntervalMinutes { get; set; } = 10; // 0 = off
    public int ScreenshotQuality { get; set; } = 70;
    public int IdleThresholdSeconds { get; set; } = 300;
    public int ActivitySampleSeconds { get; set; } = 30;
    public string Theme { get; set; } = "System";
    public bool AutoStartTracking { get; set; }
    public bool WorkingHoursEnabled { get; set; }
    public string WorkStart { get; set; } = "09:00";
    public string WorkEnd { get; set; } = "17:00";
    public string CloudUrl { get; set; } = "http://127.0.0.1:5080/";

    public static AppSettings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save() => File.WriteAllText(FilePath, JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
}
