using System.Windows;
using System.Windows.Controls;
using TrackerAgent.Cloud;
using TrackerAgent.Core;

namespace TrackerAgent.Views.Pages;

/// <summary>
/// The "Pages" tab – a paginated, filterable grid of the app/window usage
/// log (cloud or local): which app was open, its window title, and the URL for browser pages.
/// </summary>
public partial class ActivityPage : UserControl, IRefreshable, IServerPage
{
    private bool _ready;
    private int _page;
    private int _pageSize = 100;
    private int _total;

    public ActivityPage()
    {
        InitializeComponent();
        _cloud = SourceCombo.SelectedIndex == 0;
        _ready = true;
        LoadPage();
    }

    public void ReloadFromServer()
    {
        _page = 0;
        LoadPage();
    }

    // ------------------------------------------------------------------ filters

    private string Search => SearchBox?.Text ?? "";
    private bool BrowsersOnlyChecked => BrowsersOnly?.IsChecked == true;
    private DateTime? Day => DayPicker?.SelectedDate;

    private void Filter_Changed(object sender, EventArgs e)
    {
        if (!_ready) return;
        _page = 0;
        LoadPage();
    }

    private bool _cloud = true;

    private void Source_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        _cloud = SourceCombo.SelectedIndex == 0;
        _page = 0;
        LoadPage();
    }

    /// <summary>The selected day as yyyy-MM-dd, or null for any day.</summary>
    private string? DayIso => Day?.ToString("yyyy-MM-dd");

    private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
    {
        if (!_ready) return;
        if (PageSizeCombo.SelectedItem is ComboBoxItem item &&
            int.TryParse(item.Content?.ToString(), out var size))
        {
            _pageSize = size;
        }
        _page = 0;
        LoadPage();
    }

    private void Clear_Click(object sender, RoutedEventArgs e)
    {
        _ready = false;
        SearchBox.Text = "";
        DayPicker.SelectedDate = null;
        BrowsersOnly.IsChecked = false;
        _ready = true;
        _page = 0;
        LoadPage();
    }

    // ------------------------------------------------------------------ paging

    private int PageCount => Math.Max(1, (int)Math.Ceiling(_total / (double)_pageSize));

    private void First_Click(object sender, RoutedEventArgs e) { _page = 0; LoadPage(); }

    private void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 0) { _page--; LoadPage(); }
    }

    private void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page < PageCount - 1) { _page++; LoadPage(); }
    }

    private void Last_Click(object sender, RoutedEventArgs e)
    {
        _page = PageCount - 1;
        LoadPage();
    }

    // ------------------------------------------------------------------ loading

    private void LoadPage()
    {
        if (_cloud)
        {
            _ = LoadCloudAsync();
            return;
        }

        var (items, total) = App.Db.QueryWindowEvents(Search, BrowsersOnlyChecked, Day, _page, _pageSize);
        _total = total;
        if (_page > PageCount - 1) _page = PageCount - 1;

        var rows = new List<Row>(items.Count);
        foreach (var ev in items)
            rows.Add(new Row
            {
                Time = ev.Timestamp.ToString("MMM d  HH:mm:ss"),
                App = Analytics.FriendlyApp(ev.ProcessName),
                Title = Analytics.CleanTitle(ev.WindowTitle),
                Url = ev.IsBrowser ? (string.IsNullOrEmpty(ev.BrowserUrl) ? ev.BrowserDomain : ev.BrowserUrl) : "",
            });

        Grid.ItemsSource = rows;
        UpdateFooter();
    }

    private async Task LoadCloudAsync()
    {
        RangeLabel.Text = "Loading from cloud…";
        try
        {
            var page = await CloudSession.Api.GetAppUsageAsync(_page + 1, _pageSize, Search, DayIso, BrowsersOnlyChecked);
            _total = page.Total;
            var rows = page.Items.Select(i => new Row
            {
                Time = FormatCloudTime(i.StartedAt),
                App = Analytics.FriendlyApp(i.AppName),
                Title = Analytics.CleanTitle(i.WindowTitle),
                Url = i.IsBrowser ? (string.IsNullOrEmpty(i.BrowserUrl) ? i.BrowserDomain : i.BrowserUrl) : "",
            }).ToList();

            Grid.ItemsSource = rows;
            UpdateFooter();
        }
        catch (Exception ex)
        {
            Grid.ItemsSource = new List<Row> { new Row { App = "Could not load cloud history", Title = ex.Message } };
            RangeLabel.Text = "Cloud unavailable";
            CloudSession.NotifyIfExpired(ex);
        }
    }

    private static string FormatCloudTime(string? iso) =>
        DateTime.TryParse(iso, out var dt) ? dt.ToString("MMM d  HH:mm:ss") : iso ?? "";

    private void UpdateFooter()
    {
        if (_total == 0)
        {
            RangeLabel.Text = "No records";
            PageLabel.Text = "Page 1 / 1";
        }
        else
        {
            var first = _page * _pageSize + 1;
            var last = Math.Min(_total, (_page + 1) * _pageSize);
            RangeLabel.Text = $"Showing {first:N0}–{last:N0} of {_total:N0}";
            PageLabel.Text = $"Page {_page + 1:N0} / {PageCount:N0}";
        }
        FirstButton.IsEnabled = PrevButton.IsEnabled = _page > 0;
        NextButton.IsEnabled = LastButton.IsEnabled = _page < PageCount - 1;
    }

    /// <summary>Reloads when the Pages tab is shown, keeping the current filters.</summary>
    public void Refresh()
    {
        if (!_cloud && _page == 0) LoadPage(); // only refresh live page 1
    }

    // ------------------------------------------------------------------ rows

    public class Row
    {
        public string Time { get; set; } = "";
        public string App { get; set; } = "";
        public string Title { get; set; } = "";
        public string Url { get; set; } = "";
    }
}
