// Stand-in for AvalonDock's themes and its VS2013 theme package: each theme gives the manager its
// background and text brushes.
using System.Windows;
using System.Windows.Media;

namespace AvalonDock.Themes;

public abstract class Theme : DependencyObject
{
    public abstract Brush Background { get; }
    public abstract Brush Foreground { get; }
}

public class Vs2013LightTheme : Theme
{
    public override Brush Background { get; } = new SolidColorBrush(Color.FromRgb(0xEE, 0xEE, 0xF2));
    public override Brush Foreground { get; } = new SolidColorBrush(Color.FromRgb(0x1E, 0x1E, 0x1E));
}

public class Vs2013DarkTheme : Theme
{
    public override Brush Background { get; } = new SolidColorBrush(Color.FromRgb(0x2D, 0x2D, 0x30));
    public override Brush Foreground { get; } = new SolidColorBrush(Color.FromRgb(0xF1, 0xF1, 0xF1));
}

