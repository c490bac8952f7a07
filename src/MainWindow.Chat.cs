using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Ixvanor;

// The chat's own members: the followed run's pieces on the timeline and the colours of its rail.
public partial class MainWindow
{
    /// <summary>A stopped run's reply, or its end; UpdateAssist shows it as "Stopped".</summary>
    const string StopMark = "⏹";

    StepGroup? liveGroup;         // the open chat's step group that its run's steps go into
    DispatcherTimer? runTimer;    // the run bar's spinner and clock
    string? attach;               // the draft's first picture, as a data: URL the message carries

    // ── the dots on the rail: a reply, the wait mark, a group of steps, a question
    static readonly Brush DotText = Palette.Muted, DotRun = Palette.Amber, DotOk = Palette.Green, DotAsk = Palette.Amber;
    // ── a step's tool call: its box, the box's lines, what came back
    static readonly Brush BoxBg = Palette.Make(0x14, 0x14, 0x1B), BoxStroke = Palette.Make(0x2A, 0x2A, 0x36), OutBg = Palette.Make(0x1A, 0x1A, 0x23);

    /// <summary>Runs a handler on the window's thread and waits until it is done.</summary>
    Task Dispatch(Func<Task> f) => Dispatcher.InvokeAsync(f).Task.Unwrap();

    /// <summary>The run bar shows the phase of the open chat's run at once.</summary>
    void RefreshPhase(LiveRun l) { if (LiveOf(cur) == l) RunPhase.Text = l.Phase; }

    /// <summary>Text in a step's tool call that can be selected and copied.</summary>
    TextBox SelText(string text) => new()
    {
        Style = new Style(typeof(TextBox)), Text = text, IsReadOnly = true, TextWrapping = TextWrapping.Wrap,
        Background = Brushes.Transparent, BorderThickness = new Thickness(0), Padding = new Thickness(0),
        Foreground = Muted, FontFamily = Md.Mono, FontSize = 12, SelectionBrush = Md.Select,
    };
}
