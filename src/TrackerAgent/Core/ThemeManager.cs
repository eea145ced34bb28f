using System.Windows;

namespace TrackerAgent.Core;

public static class ThemeManager
{
    /// <summary>Applies "System", "Light" or "Dark" through WPF's own Fluent theme.</summary>
#pragma warning disable WPF0001 // ThemeMode is experimental in .NET 9 and 10
    public static void Apply(string theme) => Application.Current.ThemeMode = new ThemeMode(theme);
#pragma warning restore WPF0001
}
