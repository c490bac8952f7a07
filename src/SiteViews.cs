/*
 * Data holders for site pages: proxy cards and rows, library files and folders, app lists,
 * schedules, the dashboard and the shop. Every string field has a non-null default and every list
 * or dictionary starts empty, so a view can read them before they are filled. The ShopBtn and
 * ShopCard references start as null. Only NetRow and ScheduleInfo compute anything, and they read
 * just their own fields: NetRow answers from Source and Actions, and ScheduleInfo turns its times
 * and weekday numbers, plus each entry of More, into one line joined by " · ".
 */
namespace Ixvanor;

public sealed class NetCard
{
    public bool On;
    public bool SubBad;
    public string Title = "", Chip = "", Big = "", Unit = "", Sub = "", Note = "";
    public List<(string label, string href, bool primary)> Buttons = new();
}

public sealed class NetRow
{
    /// <summary>
    /// True only when Source is exactly "own", compared case-sensitively. An empty or any other
    /// source counts as not own.
    /// </summary>
    public bool Own => Source == "own";
    /// <summary>
    /// An exact, case-sensitive membership test on Actions, so a row whose Actions list is empty
    /// allows nothing.
    /// </summary>
    public bool Can(string a) => Actions.Contains(a);
    public int Id, DevicesCount, Rank;
    public string Source = "", Kind = "";
    public string Name = "", Type = "", TypeLabel = "";
    public string Country = "", CountryName = "";
    public string Address = "", Proto = "", Group = "";
    public string TrafficText = "", PriceText = "";
    public string StatusCode = "", StatusWord = "", StatusTip = "";
    public string RotateHint = "";
    public string Added = "";
    public List<(string Id, string Title)> Devices = new();
    public List<string> Actions = new();
}

public sealed class NetView
{
    public int Count, InUse, Custom;
    public long GbLeftBytes;
    public int UsePct;
    public List<NetCard> Cards = new();
    public List<NetRow> Rows = new();
    public string BuyUrl = "", UseLeft = "", UseUsed = "";
    public List<(string code, string name)> AddTypes = new(), AddCountries = new();
}

public sealed class LibFile
{
    public int Id, Folder;
    public string Kind = "", KindLabel = "", Title = "", Name = "", Ext = "";
    public long Bytes;
    public string Size = "", OnText = "", SourceText = "";
    public List<string> On = new();
    public bool Prev;
    public DateTime Created = DateTime.MinValue;
}

public sealed class LibView
{
    public int Pct;
    public bool Locked, CanUpload, CanBuy;
    public List<LibFile> Files = new();
    public List<(int Id, string Name, int Count)> Folders = new();
    public List<(string Serial, string Model, string Phone)> Phones = new();
    public List<(string Kind, string Label, List<string> Exts, long Max, string MaxText)> Kinds = new();
    public Dictionary<string, int> Counts = new();
    public List<(int id, int tags, string name)> Packs = new();
    public string Accept = "", UsedText = "", LimitText = "", FreeText = "";
    public string LockTitle = "", LockText = "", LockButton = "", LockUrl = "";
}

public sealed class AppsView
{
    public bool Locked, CanUpload;
    public long Max;
    public List<(int Id, string Name, string SizeText)> Mine = new();
    public List<(string token, string Sub, string Tag, string box)> Targets = new();
    public string MaxText = "";
}

public sealed class WallAppsView
{
    public int Phones;
    public bool CanUpload;
    public string Site = "";
    public List<(string id, string name, string icon, int n)> Apps = new();
    public List<(int id, string name, string file, int n, string info)> Mine = new();
    public Dictionary<string, string> Ext = new();
}

public sealed class ScheduleInfo
{
    public bool Enabled;
    public string Id = "", Name = "", Task = "", At = "", Every = "", Trigger = "", Tz = "", Created = "", LastRun = "";
    public List<string> Phones = new();
    public List<int> Days = new();
    // extra times for the same task
    public List<(string at, string every, List<int> days)> More = new();

    /// <summary>
    /// An empty Name falls back to MainWindow.ShortTitle of the task text, so a schedule always has
    /// something to show as its title.
    /// </summary>
    public string Title => Name.Length > 0 ? Name : MainWindow.ShortTitle(Task);

    /// <summary>
    /// A static initialiser fills this once, the first time the type is used, with the L.T results
    /// of that moment, and they are not built again afterwards. Index 0 is Monday, so the day
    /// numbers 1 to 7 map through (x - 1) % 7 to Mon through Sun.
    /// </summary>
    static readonly string[] DayNames = { L.T("Mon"), L.T("Tue"), L.T("Wed"), L.T("Thu"), L.T("Fri"), L.T("Sat"), L.T("Sun") };
    public string When
    {
        get
        {
            string one(string at, string every, List<int> days)
            {
                // An hourly entry shows only the minutes, taken from characters 3 and 4 of an
                // "HH:mm" time. For example, "08:15" gives ":15", and a time shorter than five
                // characters gives ":00".
                if (every == "hour")
                    return L.T("Every hour at :{0}", at.Length >= 5 ? at.Substring(3, 2) : "00");
                // No days or all seven gives "Every day". Five days that include neither 6 nor 7
                // gives "Weekdays". Otherwise the days are sorted and named, so [3, 1] becomes
                // "Mon, Wed".
                string d = days.Count == 0 || days.Count == 7 ? L.T("Every day")
                    : days.Count == 5 && !days.Contains(6) && !days.Contains(7) ? L.T("Weekdays")
                    : string.Join(", ", days.OrderBy(x => x).Select(x => DayNames[(x - 1) % 7]));
                return L.T("{0} at {1}", d, at);
            }
            // An "api" trigger replaces the whole text, so At, Every, Days and More are not shown
            // at all.
            if (Trigger == "api") return L.T("On request (API)");
            // The main time comes first and each entry of More follows in list order. For example,
            // a daily 09:00 plus an hourly :30 gives "Every day at 09:00 · Every hour at :30".
            var all = new List<string> { one(At, Every, Days) };
            foreach (var (a, e, dd) in More) all.Add(one(a, e, dd));
            return string.Join(" · ", all);
        }
    }
}

public sealed class DashView
{
    public int Devices, Cap;
    public string State = "", Period = "";
    public string H1 = "", Sub = "";
    public string CardHead = "", CardSide = "";
    public List<(string label, string href, bool primary, string code)> Cta = new();
    public List<(long used, long left, string main, string unit, string label, string sub)> Rings = new();
    public List<(string id, string label)> Periods = new();
    public string MinutesText = "0", TrafficText = "0", TrafficUnit = "MB", SpentText = "—";
}

public sealed class ShopBtn
{
    public string Label = "", Href = "";
    public bool Primary, Disabled;
}

public sealed class ShopCard
{
    public bool On;
    public string Title = "", Chip = "", Price = "", Unit = "", Sub = "", Net = "";
    public ShopBtn Btn;
}

public sealed class ShopItem
{
    public string Id = "", Name = "", Price = "", UnitPrice = "", Unit = "", Off = "";
    public bool Best, Short;
    public ShopBtn Btn;
}

public sealed class ShopPlan
{
    public bool On, Short;
    public string Id = "", Title = "", Chip = "", Price = "", Unit = "";
    public List<(string code, string label, string value)> Inc = new();
    public ShopBtn Btn;
}

public sealed class ShopView
{
    public bool Ok;
    public ShopCard Payg, Ao;
    public string Message = "", BalanceText = "";
    public List<(string id, string title, string count, List<ShopItem> items)> Packs = new();
    public List<ShopPlan> Subs = new();
    public string SubsTitle = "";
}
