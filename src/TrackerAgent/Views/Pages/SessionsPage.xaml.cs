/*
 * Shows session events in a paged grid, read either from the cloud API or from the local database
 * depending on the source combo. Every navigation, source or page-size change updates the shared
 * paging state (_cloud, _page, _pageSize) and calls LoadPage. LoadPage branches to a synchronous
 * local query or an asynchronous cloud fetch. Both paths map their results into Row objects for
 * the grid and then call UpdateFooter, which uses the _total set by the load to fill the range and
 * page labels and to enable the navigation buttons.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using TrackerAgent.Cloud;
using TrackerAgent.Models;

namespace TrackerAgent.Views.Pages
{
    public partial class SessionsPage : UserControl, IRefreshable, IServerPage
    {
        /// <summary>
        /// Stays false until the constructor finishes, so the combo handlers ignore any
        /// SelectionChanged raised while InitializeComponent loads the XAML.
        /// </summary>
        private bool _ready;
        private bool _cloud = true;        // default → fetch from the server DB
        private int _page;                 // 0-based
        private int _pageSize = 100;
        /// <summary>
        /// Total record count reported by the last load; PageCount and UpdateFooter derive
        /// everything from it.
        /// </summary>
        private int _total;

        public SessionsPage()
        {
            InitializeComponent();
            // The first source entry means cloud; reading the combo here keeps _cloud in step with
            // whatever the XAML preselected.
            _cloud = SourceCombo.SelectedIndex == 0;
            _ready = true;
            LoadPage();
        }

        /// <summary>The server database was switched — reload this page from the new one.</summary>
        public void ReloadFromServer()
        {
            _page = 0;
            LoadPage();
        }

        /// <summary>Refresh from the current database (page 1). Local mode only.</summary>
        public void Refresh()
        {
            // Only reloads when local data on the first page is showing, so a refresh request
            // neither hits the cloud API nor pulls the user off a later page.
            if (!_cloud && _page == 0)
            {
                LoadPage();
            }
        }

        private void Source_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            _cloud = SourceCombo.SelectedIndex == 0;
            _page = 0;
            LoadPage();
        }

        private void PageSize_Changed(object sender, SelectionChangedEventArgs e)
        {
            if (!_ready) return;
            if (PageSizeCombo.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Content?.ToString(), out var size))
            {
                // A non-numeric item leaves the previous size in place, but the page still resets
                // to the first one.
                _pageSize = size;
            }
            _page = 0;
            LoadPage();
        }

        /// <summary>
        /// Ceiling of total over page size, at least 1: 250 records at 100 per page give 3 pages,
        /// and 0 records still give 1.
        /// </summary>
        private int PageCount => Math.Max(1, (int)Math.Ceiling((double)_total / _pageSize));

        private void First_Click(object sender, RoutedEventArgs e) { _page = 0; LoadPage(); }
        private void Prev_Click(object sender, RoutedEventArgs e) { if (_page > 0) { _page--; LoadPage(); } }
        private void Next_Click(object sender, RoutedEventArgs e) { if (_page < PageCount - 1) { _page++; LoadPage(); } }
        private void Last_Click(object sender, RoutedEventArgs e) { _page = PageCount - 1; LoadPage(); }

        // ---------------------------------------------------------------- loading

        private void LoadPage()
        {
            // The cloud load is started without awaiting; LoadCloudAsync catches its own errors
            // and fills the grid when it completes.
            if (_cloud) { _ = LoadCloudAsync(); return; }

            var (items, total) = App.Db.QuerySessionEvents(null, null, _page, _pageSize);
            _total = total;
            // If the total has shrunk below the current page, _page is pulled back to the last
            // page so the footer and buttons stay in range.
            if (_page > PageCount - 1) _page = PageCount - 1;

            Grid.ItemsSource = items.Select(e => new Row
            {
                Time = e.Timestamp.ToString("ddd MMM d  HH:mm:ss"),
                Event = FriendlyLocal(e.Type),
                Detail = e.Detail ?? ""
            }).ToList();
            UpdateFooter();
        }

        private async Task LoadCloudAsync()
        {
            RangeLabel.Text = "Loading from cloud…";
            try
            {
                // The API's page number is 1-based, while _page is 0-based.
                var res = await CloudSession.Api.GetSessionsAsync(_page + 1, _pageSize);
                _total = res.Total;
                Grid.ItemsSource = res.Items.Select(i => new Row
                {
                    Time = FormatTime(i.Time),
                    Event = FriendlyCloud(i.Type),
                    Detail = i.Detail ?? ""
                }).ToList();
                UpdateFooter();
            }
            catch (Exception ex)
            {
                // On failure the grid shows one row carrying the error message, with Time left
                // null.
                Grid.ItemsSource = new List<Row>
                {
                    new Row { Event = "Could not load cloud sessions", Detail = ex.Message }
                };
                RangeLabel.Text = "Cloud unavailable";
                CloudSession.NotifyIfExpired(ex);
            }
        }

        private void UpdateFooter()
        {
            if (_total == 0)
            {
                RangeLabel.Text = "No records";
                PageLabel.Text = "Page 1 / 1";
            }
            else
            {
                // Worked example: _page 2, _pageSize 100 and _total 250 give "Showing 201–250 of
                // 250" and "Page 3 / 3".
                var from = _page * _pageSize + 1;
                var to = Math.Min(_total, (_page + 1) * _pageSize);
                RangeLabel.Text = $"Showing {from:N0}–{to:N0} of {_total:N0}";
                PageLabel.Text = $"Page {_page + 1:N0} / {PageCount:N0}";
            }

            // First/Prev and Next/Last are enabled as pairs; with a single page all four are
            // disabled.
            bool hasPrev = _page > 0, hasNext = _page < PageCount - 1;
            FirstButton.IsEnabled = PrevButton.IsEnabled = hasPrev;
            NextButton.IsEnabled = LastButton.IsEnabled = hasNext;
        }

        // ------------------------------------------------------------- formatting

        private static string FormatTime(string iso)
            => DateTime.TryParse(iso, out var dt) ? dt.ToString("ddd MMM d  HH:mm:ss") : iso ?? "";

        /// <summary>
        /// Unknown cloud types pass through unchanged, and null becomes an empty string.
        /// </summary>
        private static string FriendlyCloud(string type) => type switch
        {
            "CheckIn" => "✅ Checked In",
            "CheckOut" => "⏹️ Checked Out",
            "BreakStart" => "☕ Break Started",
            "BreakEnd" => "🔄 Resumed Work",
            _ => type ?? ""
        };

        /// <summary>
        /// Local events have more kinds than the cloud mapping; any enum value without a label
        /// falls back to its name.
        /// </summary>
        private static string FriendlyLocal(SessionEventType t) => t switch
        {
            SessionEventType.CheckIn => "✅ Checked In",
            SessionEventType.CheckOut => "⏹️ Checked Out",
            SessionEventType.Login => "🔓 Windows Login",
            SessionEventType.Logout => "🔒 Windows Logout",
            SessionEventType.Lock => "🔒 Screen Locked",
            SessionEventType.Unlock => "🔓 Screen Unlocked",
            SessionEventType.TrackingOn => "▶️ Tracking Started",
            SessionEventType.TrackingOff => "⏸️ Tracking Stopped",
            SessionEventType.BreakStart => "☕ Break Started",
            SessionEventType.BreakEnd => "🔄 Resumed Work",
            _ => t.ToString()
        };

        /// <summary>
        /// Display model bound to the grid; every field is already formatted text.
        /// </summary>
        public class Row
        {
            public string Time { get; set; }
            public string Event { get; set; }
            public string Detail { get; set; }
        }
    }
}
