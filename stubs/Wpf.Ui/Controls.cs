// Stand-in for WPF-UI (xmlns http://schemas.lepo.co/wpfui/2022/xaml), which the package registry does not
// serve: only the controls and members that TrackerAgent's views use, each built on the plain WPF control.
using System.Globalization;
using System.Windows;
using System.Windows.Documents;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Shell;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>A window whose content may take the place of the system title bar (a TitleBar then draws it).</summary>
public class FluentWindow : Window
{
    public bool ExtendsContentIntoTitleBar
    {
        get => WindowChrome.GetWindowChrome(this) != null;
        set => WindowChrome.SetWindowChrome(this, value ? new WindowChrome { CaptionHeight = 32, GlassFrameThickness = new Thickness(0, 1, 0, 0) } : null);
    }
}

/// <summary>The title bar drawn inside a FluentWindow: its title and the minimize, maximize and close buttons.</summary>
public class TitleBar : System.Windows.Controls.DockPanel
{
    private readonly System.Windows.Controls.TextBlock _title = new() { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
    private readonly System.Windows.Controls.Button _minimize, _maximize;

    public TitleBar()
    {
        Height = 32;
        CaptionButton("✕", w => w.Close());
        _maximize = CaptionButton("☐", w => w.WindowState = w.WindowState == WindowState.Maximized ? WindowState.Normal : WindowState.Maximized);
        _minimize = CaptionButton("—", w => w.WindowState = WindowState.Minimized);
        Children.Add(_title);
    }

    public string Title { get => _title.Text; set => _title.Text = value; }
    public bool ShowMinimize { get => _minimize.IsVisible; set => _minimize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public bool ShowMaximize { get => _maximize.IsVisible; set => _maximize.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    private System.Windows.Controls.Button CaptionButton(string glyph, Action<Window> action)
    {
        var button = new System.Windows.Controls.Button { Content = glyph, Width = 46, Background = Brushes.Transparent, BorderThickness = new Thickness(0) };
        WindowChrome.SetIsHitTestVisibleInChrome(button, true);
        button.Click += (_, _) => { if (Window.GetWindow(this) is { } w) action(w); };
        SetDock(button, System.Windows.Controls.Dock.Right);
        Children.Add(button);
        return button;
    }
}

public enum ControlAppearance { Secondary, Primary, Danger }

public class Button : System.Windows.Controls.Button
{
    private ControlAppearance _appearance;

    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            if (value == ControlAppearance.Secondary) return;
            Background = new SolidColorBrush(value == ControlAppearance.Primary ? Color.FromRgb(0x25, 0x63, 0xEB) : Color.FromRgb(0xDC, 0x26, 0x26));
            Foreground = Brushes.White;
        }
    }
}

public class TextBox : System.Windows.Controls.TextBox
{
    public TextBox() => Placeholder.Attach(this, () => PlaceholderText, () => string.IsNullOrEmpty(Text), h => TextChanged += (_, _) => h());

    public string PlaceholderText { get; set; } = "";
}

/// <summary>WPF's PasswordBox is sealed, so this one wraps it.</summary>
public class PasswordBox : System.Windows.Controls.ContentControl
{
    private readonly System.Windows.Controls.PasswordBox _box = new();

    public PasswordBox()
    {
        Content = _box;
        Placeholder.Attach(_box, () => PlaceholderText, () => _box.Password.Length == 0, h => _box.PasswordChanged += (_, _) => h());
    }

    public string Password { get => _box.Password; set => _box.Password = value; }
    public string PlaceholderText { get; set; } = "";
}

public enum InfoBarSeverity { Informational, Success, Warning, Error }

/// <summary>A message bar: its Title and Message, shown while IsOpen and collapsed otherwise.</summary>
public class InfoBar : System.Windows.Controls.Border
{
    private readonly System.Windows.Controls.TextBlock _title = new() { FontWeight = FontWeights.SemiBold };
    private readonly System.Windows.Controls.TextBlock _message = new() { TextWrapping = TextWrapping.Wrap };
    private readonly System.Windows.Controls.Button _close = new() { Content = "✕", Visibility = Visibility.Collapsed, VerticalAlignment = VerticalAlignment.Top };
    private InfoBarSeverity _severity;

    public InfoBar()
    {
        Padding = new Thickness(12);
        CornerRadius = new CornerRadius(6);
        Visibility = Visibility.Collapsed;
        Severity = InfoBarSeverity.Informational;
        _close.Click += (_, _) => IsOpen = false;
        System.Windows.Controls.DockPanel.SetDock(_close, System.Windows.Controls.Dock.Right);
        Child = new System.Windows.Controls.DockPanel { Children = { _close, new System.Windows.Controls.StackPanel { Children = { _title, _message } } } };
    }

    public string Title { get => _title.Text; set => _title.Text = value; }
    public string Message { get => _message.Text; set => _message.Text = value; }
    public bool IsOpen { get => Visibility == Visibility.Visible; set => Visibility = value ? Visibility.Visible : Visibility.Collapsed; }
    public bool IsClosable { get => _close.IsVisible; set => _close.Visibility = value ? Visibility.Visible : Visibility.Collapsed; }

    public InfoBarSeverity Severity
    {
        get => _severity;
        set
        {
            _severity = value;
            Background = new SolidColorBrush(value switch
            {
                InfoBarSeverity.Success => Color.FromArgb(0x33, 0x22, 0xC5, 0x5E),
                InfoBarSeverity.Warning => Color.FromArgb(0x33, 0xF5, 0x9E, 0x0B),
                InfoBarSeverity.Error => Color.FromArgb(0x33, 0xF8, 0x71, 0x71),
                _ => Color.FromArgb(0x33, 0x25, 0x63, 0xEB),
            });
        }
    }
}

public class ToggleSwitch : System.Windows.Controls.CheckBox
{
}

/// <summary>Draws a control's placeholder text over it while it is empty.</summary>
internal sealed class Placeholder : Adorner
{
    private readonly Func<string> _text;

    private Placeholder(System.Windows.Controls.Control host, Func<string> text) : base(host)
    {
        _text = text;
        IsHitTestVisible = false;
    }

    public static void Attach(System.Windows.Controls.Control host, Func<string> text, Func<bool> isEmpty, Action<Action> onChanged)
    {
        var hint = new Placeholder(host, text);
        void Update() => hint.Visibility = isEmpty() ? Visibility.Visible : Visibility.Hidden;
        onChanged(Update);
        host.Loaded += (_, _) =>
        {
            if (VisualTreeHelper.GetParent(hint) == null) AdornerLayer.GetAdornerLayer(host)?.Add(hint);
            Update();
        };
    }

    protected override void OnRender(DrawingContext dc)
    {
        var host = (System.Windows.Controls.Control)AdornedElement;
        var text = new FormattedText(_text(), CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface(host.FontFamily.Source), host.FontSize, Brushes.Gray, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(text, new Point(host.Padding.Left + 6, host.Padding.Top + 5));
    }
}
