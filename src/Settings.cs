namespace Ixvanor;

/// <summary>
/// The app's own settings, kept in settings.json in the data folder (Store.SettingsFile). Each
/// field is saved under its own name, so L.Saved finds the language under "Lang".
/// </summary>
public sealed class Settings
{
    // The account as the site last told it; emptied on sign-out.
    public string Email = "", UserName = "", PlanName = "", SystemPrompt = "";
    public int BalanceCents, MinutesLeft;
    public long GbLeftBytes;
    public bool Trial;

    /// <summary>null or "" follows the system language.</summary>
    public string? Lang;
    /// <summary>The chat open last; null when none should reopen.</summary>
    public string? LastChat;
    public string LastDevice = "";

    // Agent behaviour: the mode new chats start in, deeper thinking, the live phone view.
    public string Mode = "ask";
    public bool Think, PhoneAuto = true;

    // Layout. Sizes below the minimums the window enforces mean "not saved yet".
    public double WinW, WinH, SideWidth = 260, RightWidth;
    public bool WinMax, RightOpen = true;
    /// <summary>"list", else the tiles of the wall.</summary>
    public string DevicesView = "tiles";
    /// <summary>"schedule", else the runs.</summary>
    public string TasksTab = "runs";
    /// <summary>The network table's columns, comma-separated; "" for the default ones.</summary>
    public string NetCols = "";

    // The wall: tile width, shot refresh in seconds (0 = off) and synced input.
    public int WallSize = 200, WallRate = 5;
    public bool WallSync;
}
