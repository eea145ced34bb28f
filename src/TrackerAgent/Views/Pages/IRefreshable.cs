namespace TrackerAgent.Views.Pages;

/// <summary>A page that MainWindow refreshes when its tab is shown.</summary>
public interface IRefreshable
{
    void Refresh();
}

/// <summary>A page that shows cloud data and reloads it after a sign-in or a workspace switch.</summary>
public interface IServerPage
{
    void ReloadFromServer();
}
