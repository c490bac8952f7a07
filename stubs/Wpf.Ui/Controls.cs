// Stand-in for the WPF-UI package (Wpf.Ui.Controls), which no registry here serves.
// Only the types and members that src/ uses, as plain WPF.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Wpf.Ui.Controls;

/// <summary>The app's main window type: a plain WPF window.</summary>
public class FluentWindow : Window
{
}

/// <summary>
/// The icons src/ names. Each value is the code point of the same picture in the Segoe MDL2
/// Assets font that Windows ships, so the icon needs no font of its own.
/// </summary>
public enum SymbolRegular
{
    ArrowUp24 = 0xE74A,
    Stop24 = 0xE71A,
    ChevronRight12 = 0xE76C,
    ChevronRight24 = 0xE970,
    QuestionCircle20 = 0xE9CE,
    ShieldTask20 = 0xEA18,
}

/// <summary>A glyph of <see cref="SymbolRegular"/>, drawn as text in the system icon font.</summary>
public class SymbolIcon : TextBlock
{
    public static readonly DependencyProperty SymbolProperty = DependencyProperty.Register(
        nameof(Symbol), typeof(SymbolRegular), typeof(SymbolIcon),
        new PropertyMetadata(SymbolRegular.ArrowUp24, (d, _) => ((SymbolIcon)d).ShowGlyph()));

    public SymbolIcon()
    {
        FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets");
        ShowGlyph();
    }

    public SymbolRegular Symbol
    {
        get => (SymbolRegular)GetValue(SymbolProperty);
        set => SetValue(SymbolProperty, value);
    }

    void ShowGlyph() => Text = ((char)Symbol).ToString();
}

/// <summary>A busy indicator; here WPF's own indeterminate progress bar.</summary>
public class ProgressRing : ProgressBar
{
}

/// <summary>A message box window.</summary>
public class MessageBox : Window
{
}

/// <summary>Which button closed a <see cref="MessageBox"/>.</summary>
public enum MessageBoxResult
{
    None,
    Primary,
    Secondary,
}
