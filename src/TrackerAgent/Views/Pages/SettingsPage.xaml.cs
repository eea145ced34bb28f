/*
 * Edits the tracker's application settings and runs account actions from a settings page. The
 * constructor fills the combos with fixed options, selects the saved values (snapping out-of-range
 * ones to the nearest option), and then locks the tracker controls for users without admin rights.
 * This order matters because selection needs the items to exist. Choices live only in the controls
 * until Save copies each selected item's Tag back into App.Settings and persists it, while theme
 * picks are previewed at once. Password change and data erase go straight to App.Db and report
 * results in colored inline messages.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TrackerAgent.Cloud;
using TrackerAgent.Core;

namespace TrackerAgent.Views.Pages
{
    public partial class SettingsPage : UserControl, IRefreshable
    {
        /// <summary>
        /// Guards Theme_Changed; set only once the constructor has filled and selected the combos.
        /// </summary>
        private bool _loaded;

        public SettingsPage()
        {
            InitializeComponent();
            DataPathText.Text = AppPaths.UserDir;
            BuildCombos();
            LoadFromSettings();
            ApplyRole();
            _loaded = true;  // theme selection changes before this point are ignored
        }

        // ---------------------------------------------------------- identity + role

        /// <summary>
        /// Show who's signed in and company/admin for the selected workspace, and lock the
        /// tracker settings for anyone without the <c>manage_tracker_settings</c> permission.
        /// </summary>
        private void ApplyRole()
        {
            var me = CloudSession.Me;
            IdentityName.Text = me?.User?.Name ?? "Signed in";
            IdentityEmail.Text = me?.User?.Email ?? CloudSession.Email;
            IdentityCompany.Text = CloudSession.SelectedCompany?.Name ?? "";

            // Admins and users granted the permission can administer the tracker;
            // everyone else gets the controls locked.
            bool canAdmin = me?.IsAdmin == true ||
                            CloudSession.Permission("manage_tracker_settings") == "all";

            string role;
            // A non-empty role list takes precedence over the admin flag: roles "admin" and
            // "viewer" display as "Admin, Viewer".
            if (me?.Roles is { Count: > 0 })
            {
                // Show the whole list of roles.
                role = string.Join(", ", me.Roles.Select(Capitalize));
            }
            else
            {
                role = canAdmin ? "Administrator" : "Member";
            }
            RoleText.Text = role;

            // The note is shown exactly when the controls below are locked; the theme combo and
            // auto-start are not in the list and stay editable.
            AdminNote.IsOpen = !canAdmin;
            foreach (var control in new Control[]
            {
                IntervalCombo, QualityCombo, IdleCombo, SampleCombo,
                WorkHoursToggle, WorkStartBox, WorkEndBox
            })
            {
                control.IsEnabled = canAdmin;
            }
        }

        /// <summary>
        /// Uppercases only the first character; null and empty strings are returned as they are.
        /// </summary>
        private static string Capitalize(string s) =>
            string.IsNullOrEmpty(s) ? s : char.ToUpper(s[0]) + s.Substring(1);

        public void Refresh() => ApplyRole();

        /// <summary>
        /// Null when the page isn't hosted in a MainWindow, in which case the sign-out and
        /// workspace buttons do nothing.
        /// </summary>
        private MainWindow Host => Window.GetWindow(this) as MainWindow;

        private void SignOut_Click(object sender, RoutedEventArgs e) => Host?.DoSignOut();

        private void SwitchWorkspace_Click(object sender, RoutedEventArgs e) => Host?.DoSwitchWorkspace();

        private void BuildCombos()
        {
            // Theme
            AddItem(ThemeCombo, "Follow Windows (System)", "System");
            AddItem(ThemeCombo, "Light", "Light");
            AddItem(ThemeCombo, "Dark", "Dark");

            // Screenshot interval: 0 = OFF
            AddItem(IntervalCombo, "Off (no screenshots)", 0);
            // Interval tags are boxed ints in minutes, with 0 meaning off; 60 gets its own "1
            // hour" label.
            foreach (var m in new[] { 5, 10, 15, 20, 30, 60 })
            {
                AddItem(IntervalCombo, m == 60 ? "Every 1 hour" : $"Every {m} minutes", m);
            }

            // Tags are the values written to ScreenshotQuality.
            AddItem(QualityCombo, "Low", 50);
            AddItem(QualityCombo, "Medium", 70);
            AddItem(QualityCombo, "High", 90);

            foreach (var m in new[] { 5, 10, 15, 20, 30 })
            {
                // Labels are in minutes but tags are in seconds, matching IdleThresholdSeconds:
                // "10 minutes" carries tag 600.
                AddItem(IdleCombo, $"{m} minutes", m * 60);
            }

            AddItem(SampleCombo, "Every 30 seconds", 30);
            AddItem(SampleCombo, "Every 60 seconds", 60);
            AddItem(SampleCombo, "Every 2 minutes", 120);
        }

        private static void AddItem(ComboBox combo, string text, object tag)
        {
            combo.Items.Add(new ComboBoxItem { Content = text, Tag = tag });
        }

        private static void SelectByTag(ComboBox combo, object tag)
        {
            foreach (ComboBoxItem item in combo.Items)
            {
                // Object.Equals compares the boxed values, so a string tag never matches an int
                // and vice versa.
                if (Equals(item.Tag, tag))
                {
                    combo.SelectedItem = item;
                    return;
                }
            }
            // With no match the first item is selected, so an unrecognised theme shows as the
            // system option.
            if (combo.Items.Count > 0) combo.SelectedIndex = 0;
        }

        /// <summary>
        /// Null when nothing is selected; Save's type patterns then leave that setting unchanged.
        /// </summary>
        private static object TagOf(ComboBox combo) => (combo.SelectedItem as ComboBoxItem)?.Tag;

        private void LoadFromSettings()
        {
            var s = App.Settings;

            SelectByTag(ThemeCombo, s.Theme);
            // Numeric settings go through the Nearest helpers first so SelectByTag finds an exact
            // tag.
            SelectByTag(IntervalCombo, NearestInterval(s.ScreenshotIntervalMinutes));
            SelectByTag(QualityCombo, NearestQuality(s.ScreenshotQuality));
            SelectByTag(IdleCombo, NearestIdle(s.IdleThresholdSeconds));
            SelectByTag(SampleCombo, NearestSample(s.ActivitySampleSeconds));

            AutoStart.IsChecked = s.AutoStartTracking;
            WorkHoursToggle.IsChecked = s.WorkingHoursEnabled;
            WorkStartBox.Text = s.WorkStart;
            WorkEndBox.Text = s.WorkEnd;
        }

        /// <summary>
        /// Existing settings files may contain values outside the available options, which
        /// would leave the combo with nothing selected when the Settings page opens. Snap
        /// such values to the nearest available option so every setting always shows a
        /// valid, savable selection.
        /// </summary>
        private static int NearestQuality(int q) => q switch { <= 60 => 50, <= 80 => 70, _ => 90 };

        /// <summary>
        /// Each bound sits between two options: 8 minutes snaps to 10, 18 to 20, anything above 45
        /// to 60, and zero or negative to off.
        /// </summary>
        private static int NearestInterval(int m) => m switch { <= 0 => 0, <= 7 => 5, <= 12 => 10, <= 17 => 15, <= 25 => 20, <= 45 => 30, _ => 60 };

        /// <summary>
        /// 40 seconds snaps to 30, 75 to 60, and anything over 90 to 120.
        /// </summary>
        private static int NearestSample(int sec) => sec switch { <= 45 => 30, <= 90 => 60, _ => 120 };

        private static int NearestIdle(int sec)
        {
            // Integer division truncates, so 359 seconds counts as 5 minutes, while 400 seconds
            // counts as 6 and then snaps up to 10 minutes (600).
            int minutes = sec / 60;
            foreach (var m in new[] { 5, 10, 15, 20, 30 })
            {
                if (minutes <= m) return m * 60;
            }
            // Reached only above 30 whole minutes.
            return 1800;  // 30 minutes
        }

        // -------------------------------------------------------------- actions

        private void Theme_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Skips the selection made while the constructor loads settings, so opening the page
            // does not reapply the theme.
            if (!_loaded) return;
            if (TagOf(ThemeCombo) is string theme)
            {
                ThemeManager.Apply(theme); // preview immediately; persisted on Save
            }
        }

        private void Save_Click(object sender, RoutedEventArgs e)
        {
            var s = App.Settings;

            // Each setting is written only if its combo holds a tag of the expected type.
            if (TagOf(ThemeCombo) is string theme) s.Theme = theme;

            if (TagOf(IntervalCombo) is int interval) s.ScreenshotIntervalMinutes = interval;
            if (TagOf(QualityCombo) is int quality) s.ScreenshotQuality = quality;
            if (TagOf(IdleCombo) is int idle) s.IdleThresholdSeconds = idle;
            if (TagOf(SampleCombo) is int sample) s.ActivitySampleSeconds = sample;

            s.AutoStartTracking = AutoStart.IsChecked == true;
            s.WorkingHoursEnabled = WorkHoursToggle.IsChecked == true;
            // Invalid times fall back to the default hours, and the boxes are rewritten so the
            // user sees what was actually stored.
            s.WorkStart = NormalizeTime(WorkStartBox.Text, "09:00");
            s.WorkEnd = NormalizeTime(WorkEndBox.Text, "17:00");
            WorkStartBox.Text = s.WorkStart;
            WorkEndBox.Text = s.WorkEnd;

            s.Save();
            // Applies the persisted theme, which matches any preview already made through
            // Theme_Changed.
            ThemeManager.Apply(s.Theme);
            SavedText.Visibility = Visibility.Visible;
        }

        private static string NormalizeTime(string input, string fallback)
        {
            // Accepts exactly one colon with an hour of 0–23 and a minute of 0–59: " 7:5 " becomes
            // "07:05", while "24:00", "9" and "9:00:00" all return the fallback.
            var parts = (input ?? "").Trim().Split(':');
            if (parts.Length == 2 &&
                int.TryParse(parts[0], out var h) && int.TryParse(parts[1], out var m) &&
                h >= 0 && h < 24 && m >= 0 && m < 60)
            {
                return $"{h:00}:{m:00}";
            }
            return fallback;
        }

        private void ChangePassword_Click(object sender, RoutedEventArgs e)
        {
            var pw = NewPassword.Password ?? "";
            var confirm = ConfirmPassword.Password ?? "";

            // Length is checked before the confirmation match, so a short password reports that
            // error even if the two fields differ.
            if (pw.Length < 4)
            {
                ShowMsg(PasswordMsg, "Password must be at least 4 characters.", false);
                return;
            }
            if (pw != confirm)
            {
                ShowMsg(PasswordMsg, "Passwords do not match.", false);
                return;
            }
            if (App.Db.ChangePassword(App.CurrentUser, pw))
            {
                // The fields are cleared only on success, so a failed attempt keeps what was
                // typed.
                NewPassword.Password = "";
                ConfirmPassword.Password = "";
                ShowMsg(PasswordMsg, "Password updated ✓", true);
            }
            else
            {
                ShowMsg(PasswordMsg, "Could not update password.", false);
            }
        }

        private void Erase_Click(object sender, RoutedEventArgs e)
        {
            var pw = ErasePassword.Password ?? "";
            // The current user's password must validate before anything is erased; on failure the
            // entered text stays in the box.
            if (!App.Db.ValidateUser(App.CurrentUser, pw))
            {
                ShowMsg(EraseMsg, "Incorrect admin password — data was NOT deleted.", false);
                return;
            }

            App.Db.EraseAllData();
            ErasePassword.Password = "";
            ShowMsg(EraseMsg, "All tracked data has been erased.", true);
        }

        private static void ShowMsg(TextBlock target, string msg, bool ok)
        {
            target.Text = msg;
            // Success and failure get two fixed colors; the message stays visible until a later
            // call replaces it.
            target.Foreground = new SolidColorBrush(
                ok ? Color.FromRgb(34, 197, 94) : Color.FromRgb(248, 113, 113));
            target.Visibility = Visibility.Visible;
        }

        private void OpenFolder_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // The folder is created first so the shell has something to open; any exception is
                // caught and the click does nothing.
                AppPaths.EnsureCreated();
                Process.Start(new ProcessStartInfo { FileName = AppPaths.RootDir, UseShellExecute = true });
            }
            catch { }
        }
    }
}
