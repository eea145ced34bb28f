using System.IO;
using System.Windows;
using TrackerAgent.Cloud;
using TrackerAgent.Core;
using TrackerAgent.Services;
using TrackerAgent.Views;

namespace TrackerAgent;

public partial class App : Application
{
    public static Database Db { get; private set; } = null!;
    public static AppSettings Settings { get; private set; } = null!;
    public static TrackingService Tracking { get; private set; } = null!;

    /// <summary>The local admin account that Settings' password and erase act on.</summary>
    public static string CurrentUser => "admin";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        AppPaths.EnsureCreated();
        Settings = AppSettings.Load();
        ThemeManager.Apply(Settings.Theme);
        Db = new Database(Path.Combine(AppPaths.UserDir, "tracker.db"));
        Tracking = new TrackingService(Db, Settings);
        Tracking.HookSessionEvents();
        CloudSession.Api = new ApiClient(Settings.CloudUrl);

        if (!LoginWindow.Ask())
        {
            Shutdown();
            return;
        }
        MainWindow = new MainWindow();
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        MainWindow.Show();
    }
}
