using System.Text.RegularExpressions;

namespace TrackerAgent.Core;

/// <summary>Turns raw process names, window titles and seconds into what the pages show.</summary>
public static class Analytics
{
    private static readonly Dictionary<string, string> Apps = new(StringComparer.OrdinalIgnoreCase)
    {
        ["chrome"] = "Google Chrome", ["msedge"] = "Microsoft Edge", ["firefox"] = "Firefox", ["brave"] = "Brave",
        ["opera"] = "Opera", ["winword"] = "Microsoft Word", ["excel"] = "Microsoft Excel", ["powerpnt"] = "PowerPoint",
        ["outlook"] = "Outlook", ["ms-teams"] = "Microsoft Teams", ["teams"] = "Microsoft Teams", ["slack"] = "Slack",
        ["code"] = "Visual Studio Code", ["devenv"] = "Visual Studio", ["explorer"] = "File Explorer", ["notepad"] = "Notepad",
    };

    private static readonly Regex TitleNoise =
        new(@"^\(\d+\)\s*|\s+[-–—]\s+(Google Chrome|Microsoft\u200B? Edge|Mozilla Firefox|Brave|Opera)$", RegexOptions.IgnoreCase);

    /// <summary>"chrome.exe" → "Google Chrome"; unknown names are kept as written, without ".exe".</summary>
    public static string FriendlyApp(string? processName)
    {
        var name = (processName ?? "").Trim();
        if (name.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) name = name[..^4];
        return Apps.TryGetValue(name, out var friendly) ? friendly : name;
    }

    /// <summary>The title without a browser's suffix or a leading unread count such as "(3) ".</summary>
    public static string CleanTitle(string? title) => TitleNoise.Replace((title ?? "").Trim(), "").Trim();

    /// <summary>"45s", "12m" or "1h 05m".</summary>
    public static string FormatDuration(int seconds) =>
        seconds < 60 ? $"{seconds}s" : seconds < 3600 ? $"{seconds / 60}m" : $"{seconds / 3600}h {seconds % 3600 / 60:00}m";
}
