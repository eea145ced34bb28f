using System.IO;

namespace TrackerAgent.Core;

public static class AppPaths
{
    public static string RootDir { get; } =
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TrackerAgent");

    /// <summary>This Windows user's folder: settings.json, tracker.db and Screenshots.</summary>
    public static string UserDir { get; } = Path.Combine(RootDir, Environment.UserName);

    public static void EnsureCreated() => Directory.CreateDirectory(UserDir);
}
