using System.Windows;
using TrackerAgent.Cloud;

namespace TrackerAgent.Views;

/// <summary>Asks the employee for a working-toward note before a new task is created.</summary>
public partial class NoteDialog : Wpf.Ui.Controls.FluentWindow
{
    /// <summary>The note entered, or empty when skipped.</summary>
    public string Note { get; private set; } = "";

    public NoteDialog(string title, string prompt)
    {
        InitializeComponent();
        TitleText.Text = title;
        TitleBarCtl.Title = title;
        Title = title;
        PromptText.Text = prompt;

        Loaded += (_, _) => NoteBox.Focus();
    }

    private void Skip_Click(object sender, RoutedEventArgs e)
    {
        Note = "";
        DialogResult = true;
        Close();
    }

    private void Ok_Click(object sender, RoutedEventArgs e)
    {
        Note = NoteBox.Text?.Trim() ?? "";
        DialogResult = true;
        Close();
    }

    /// <summary>Shows the note dialog and returns whether the user confirmed + the note.</summary>
    public static (bool ok, string note) Ask(Window? owner, string title, string prompt)
    {
        var dialog = new NoteDialog(title, prompt) { Owner = owner };
        var ok = dialog.ShowDialog() == true;
        return (ok, dialog.Note);
    }
}
