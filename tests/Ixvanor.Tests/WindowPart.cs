namespace Ixvanor;

/// <summary>
/// ScheduleInfo.Title calls MainWindow.ShortTitle, which lives in the WPF window and can't be
/// compiled here; the tests read no schedule title, so the task text is given back as it is.
/// </summary>
public partial class MainWindow
{
    internal static string ShortTitle(string task) => task;
}
