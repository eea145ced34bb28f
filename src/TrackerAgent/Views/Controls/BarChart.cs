using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TrackerAgent.Views.Controls;

/// <summary>One bar a value, scaled to the largest, with its label under it; a bar shows its value on hover.</summary>
public class BarChart : Grid
{
    public void SetData(double[] values, string[] labels, Color color, string suffix = "")
    {
        Children.Clear();
        ColumnDefinitions.Clear();
        var max = values.DefaultIfEmpty(0).Max();
        var brush = new SolidColorBrush(color);
        for (var i = 0; i < values.Length; i++)
        {
            var column = new Grid();
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(max > 0 ? max - values[i] : 1, GridUnitType.Star) });
            column.RowDefinitions.Add(new RowDefinition { Height = new GridLength(values[i], GridUnitType.Star) });
            column.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var bar = new Rectangle { Fill = brush, Margin = new Thickness(2, 0, 2, 0), RadiusX = 2, RadiusY = 2, ToolTip = $"{values[i]:N0}{suffix}" };
            var label = new TextBlock { Text = labels[i], FontSize = 11, Opacity = 0.7, HorizontalAlignment = HorizontalAlignment.Center };
            SetRow(bar, 1);
            SetRow(label, 2);
            column.Children.Add(bar);
            column.Children.Add(label);

            ColumnDefinitions.Add(new ColumnDefinition());
            SetColumn(column, i);
            Children.Add(column);
        }
    }
}
