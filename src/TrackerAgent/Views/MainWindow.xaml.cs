using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using TrackerAgent.Cloud;
using TrackerAgent.Views.Pages;

namespace TrackerAgent.Views;

/// <summary>The agent's window: one tab a page, and the tracking and break buttons.</summary>
public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(2) };
    private bool _expired;

    public MainWindow()
    {
        InitializeComponent();
        _timer.Tick += (_, _) => { if (IsVisible && Tabs.SelectedItem is TabItem { Content: DashboardPage }) DashboardView.Refresh(); };
        _timer.Start();
        CloudSession.Expired += OnExpired;
        ContentRendered += async (_, _) => { if (App.Settings.AutoStartTracking) await StartTrackingAsync(); };
        Closing += (_, _) => App.Tracking.Stop();
        UpdateButtons();
    }

    private void Tabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (e.Source == Tabs && Tabs.SelectedItem is TabItem { Content: IRefreshable page }) page.Refresh();
    }

    // ------------------------------------------------------------------ tracking

    private async void Track_Click(object sender, RoutedEventArgs e)
    {
        if (!App.Tracking.IsTracking)
        {
            await StartTrackingAsync();
            return;
        }
        App.Tracking.Stop();
        CloudSession.SelectedTask = null;
        UpdateButtons();
    }

    /// <summary>Asks for the new task's note when there is no current task, then starts tracking.</summary>
    private async Task StartTrackingAsync()
    {
        if (CloudSession.SelectedTask == null)
        {
            var (ok, note) = NoteDialog.Ask(this, "New task", "What are you working toward? Describe the goal of this work session.");
            if (!ok) return;
            try
            {
                CloudSession.SelectedTask = await CloudSession.Api.CreateTaskAsync(note);
            }
            catch (Exception ex)
            {
                CloudSession.NotifyIfExpired(ex);
            }
        }
        App.Tracking.Start();
        UpdateButtons();
    }

    private void Break_Click(object sender, RoutedEventArgs e)
    {
        if (App.Tracking.IsOnBreak) App.Tracking.EndBreak();
        else App.Tracking.StartBreak();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        TrackButton.Content = App.Tracking.IsTracking ? "Stop tracking" : "Start tracking";
        BreakButton.Content = App.Tracking.IsOnBreak ? "Resume" : "Break";
        BreakButton.IsEnabled = App.Tracking.IsTracking;
    }

    // ------------------------------------------------------------------ account

    private void ReloadPages()
    {
        foreach (var page in Tabs.Items.Cast<TabItem>().Select(t => t.Content).OfType<IServerPage>()) page.ReloadFromServer();
        SettingsView.Refresh();
    }

    public void DoSignOut()
    {
        CloudSession.SignOut();
        Hide();
        if (!LoginWindow.Ask())
        {
            Application.Current.Shutdown();
            return;
        }
        Show();
        ReloadPages();
    }

    public void DoSwitchWorkspace()
    {
        var menu = new ContextMenu { Placement = PlacementMode.MousePoint };
        foreach (var company in CloudSession.Companies)
        {
            var item = new MenuItem { Header = company.Name, IsChecked = company.Id == CloudSession.SelectedCompany?.Id };
            item.Click += async (_, _) =>
            {
                try
                {
                    await CloudSession.SelectCompanyAsync(company);
                    ReloadPages();
                }
                catch (Exception ex)
                {
                    CloudSession.NotifyIfExpired(ex);
                }
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>Tells the user once, even when several pages report it together, and asks for the sign-in again.</summary>
    private void OnExpired()
    {
        if (_expired) return;
        _expired = true;
        MessageBox.Show(this, "Your session has expired. Please sign in again.", "TrackerAgent");
        DoSignOut();
        _expired = false;
    }
}
