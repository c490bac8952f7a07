/*
 * Builds parts of the settings window in code: groups of link rows, a mode picker and a usage
 * card. Link rows and radio rows share one layout, with a glyph badge or ring on the left, a title
 * and an optional hint, and hairlines only between rows; each row runs a callback when clicked.
 * The usage card fetches the account's usage page, cuts out the JSON object that follows a marker
 * in the page text, and paints it. Tolerant readers turn missing or mistyped fields into empty
 * strings, zero or null. Any fetch or parse failure instead shows a short message with a link to
 * the full usage page.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Web;
using Microsoft.Web.WebView2.Core;
using Microsoft.Win32;
using WebView2 = Microsoft.Web.WebView2.Wpf.WebView2;

namespace Ixvanor;

public partial class MainWindow : Wpf.Ui.Controls.FluentWindow
{
  /// <summary>
  /// Each of the three panels is cleared before it is refilled, so calling this again rebuilds the
  /// rows instead of appending a second copy.
  /// </summary>
  private void SettingsLinks()
  {
    AccLinks.Children.Clear();
    SecLinks.Children.Clear();
    AboutLinks.Children.Clear();

    // Each tuple is (automation id, glyph, title, hint, action); the title and hint go through L.T
    // before they are shown.
    AddLinks(AccLinks,
      ("SetLinkBilling", "\uE8C7", L.T("Billing and invoices"),
        L.T("Plan, payments, invoices and receipts"), () => OpenBilling_Click(this, new())),
      ("SetLinkTeam", "\uE716", L.T("Team"),
        L.T("Invite people and choose what they can do"), () => OpenTeam_Click(this, new())));

    AddLinks(SecLinks,
      ("SetLinkPassword", "\uE8D7", L.T("Password and two-step sign-in"),
        L.T("Change the password, turn on the authenticator app, see browser sessions"),
        () => OpenUrl(SiteApp + "devices.php#settings/account")),
      ("SetLinkApi", "\uE71B", L.T("Connections"),
        L.T("API keys, MCP and webhooks"), () => OpenConnections_Click(this, new())),
      ("SetAdbBtn", "\uE756", L.T("ADB"),
        L.T("Remote ADB for a phone: Settings → Connections → Access"),
        () => OpenAdb_Click(this, new())));

    // These rows pass an empty hint, so LinkRow shows only the title line for them.
    AddLinks(AboutLinks,
      ("SetLinkDocs", "\uE8A5", L.T("Documentation"), "",
        () => OpenUrl("https://ixvanor.com/docs/")),
      ("SetLinkStatus", "\uE9D2", L.T("Service status"), "",
        () => OpenUrl("https://ixvanor.com/status/")),
      ("SetLinkSite", "\uE774", L.T("Open ixvanor.com"), "",
        () => OpenSite_Click(this, new())));
  }

  // The site's pages these rows and buttons open in the browser.
  private void OpenBilling_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "devices.php#settings/billing");
  private void OpenTeam_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "devices.php#settings/team");
  private void OpenConnections_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "devices.php#settings/connections");
  private void OpenAdb_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "devices.php#settings/connections/access");
  /// <summary>
  /// Also used by the link row that UsageMessage adds under its message.
  /// </summary>
  private void OpenUsage_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "usage.php");
  private void OpenSupport_Click(object sender, RoutedEventArgs e) => OpenUrl(SiteApp + "support.php");

  /// <summary>
  /// Puts a hairline before every row except the first, so three rows give five children: row,
  /// line, row, line, row. An empty array adds nothing.
  /// </summary>
  private void AddLinks(Panel box, params (string id, string glyph, string title, string hint, Action go)[] rows)
  {
    for (int i = 0; i < rows.Length; i++)
    {
      if (i > 0) box.Children.Add(SetLine());
      box.Children.Add(LinkRow(rows[i].id, rows[i].glyph, rows[i].title, rows[i].hint, rows[i].go));
    }
  }

  // glyph badge, text, and a trailing chevron; runs go when clicked
  private Button LinkRow(string id, string glyph, string title, string hint, Action go)
  {
    // Children are added in a set order: the chevron is docked right, the badge is docked left,
    // and the text is added last. The text therefore fills the space in between, because DockPanel
    // stretches its last child by default.
    var dock = new DockPanel();

    // right chevron signals these rows leave the app
    var go2 = new TextBlock
    {
      Text = "\uE8A7",
      FontFamily = (FontFamily)FindResource("Glyphs"),
      FontSize = 11,
      Foreground = Faint,
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(16, 0, 0, 0),
    };
    DockPanel.SetDock(go2, Dock.Right);
    dock.Children.Add(go2);

    var badge = SetGlyph(glyph);
    DockPanel.SetDock(badge, Dock.Left);
    dock.Children.Add(badge);

    var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    text.Children.Add(new TextBlock { Text = title, FontSize = 14, FontWeight = FontWeights.Medium, Foreground = TextBrush });
    // The hint must not be null, because its Length is read; an empty hint leaves out the second
    // line and its top margin.
    if (hint.Length > 0)
      text.Children.Add(new TextBlock
      {
        Text = hint,
        FontSize = 12,
        Foreground = Faint,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
      });
    dock.Children.Add(text);

    // FindResource throws if the "Subtle" style or the "Glyphs" font resource cannot be found, so
    // both must exist before any row is built.
    var b = new Button { Style = (Style)FindResource("Subtle"), Content = dock };
    b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    b.Padding = new Thickness(PopPad + 6, 12, PopPad + 6, 12);
    b.MinHeight = 56;
    // Every link row gets this same tooltip, whatever its action does.
    b.ToolTip = L.T("Opens ixvanor.com in your browser");
    // The automation id comes from the caller's id and the accessible name from the title, so UI
    // automation can find each row by either one.
    AutomationProperties.SetAutomationId(b, id);
    AutomationProperties.SetName(b, title);
    b.Click += (_, _) => go();
    return b;
  }

  // 36px rounded badge holding a glyph
  private Border SetGlyph(string glyph) => new()
  {
    Width = 36,
    Height = 36,
    CornerRadius = new CornerRadius(9),
    Background = new SolidColorBrush(Color.FromRgb(0x26, 0x26, 0x32)),
    VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(0, 0, 14, 0),
    Child = new TextBlock
    {
      Text = glyph,
      FontFamily = (FontFamily)FindResource("Glyphs"),
      FontSize = 15,
      Foreground = Muted,
      HorizontalAlignment = HorizontalAlignment.Center,
      VerticalAlignment = VerticalAlignment.Center,
    },
  };

  // hairline between rows, inset on both sides
  private Border SetLine() => new()
  {
    Height = 1,
    Margin = new Thickness(22, 0, 22, 0),
    Background = (Brush)FindResource("Hair"),
  };

  // section title above a card
  private TextBlock SetHeadText(string text, double top = 0) => new()
  {
    Text = text,
    FontSize = 15,
    FontWeight = FontWeights.SemiBold,
    Foreground = TextBrush,
    Margin = new Thickness(4, 8 + top, 0, 12),
  };

  // rounded card around the given content
  private Border SetGroupBox(UIElement child) => new()
  {
    Background = (Brush)FindResource("CardBg"),
    BorderBrush = (Brush)FindResource("PaneStroke"),
    BorderThickness = new Thickness(1),
    CornerRadius = new CornerRadius(14),
    Margin = new Thickness(0, 0, 0, PopPad),
    Child = child,
  };

  // one selectable row: a ring radio (filled dot when picked) then title and hint
  private Button RadioRow(string id, string title, string hint, bool on, Action pick)
  {
    // When on, the 16px ring gets a text-coloured border and a centred 8px dot; when off, it gets
    // the pane stroke colour and no child. The title is also drawn semibold only when on.
    var ring = new Border
    {
      Width = 16,
      Height = 16,
      CornerRadius = new CornerRadius(8),
      BorderBrush = on ? TextBrush : (Brush)FindResource("PaneStroke"),
      BorderThickness = new Thickness(1.5),
      VerticalAlignment = VerticalAlignment.Center,
      Margin = new Thickness(2, 0, 14, 0),
      Child = on
                ? new Border
                {
                  Width = 8,
                  Height = 8,
                  CornerRadius = new CornerRadius(4),
                  Background = TextBrush,
                }
                : null,
    };

    var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
    text.Children.Add(new TextBlock
    {
      Text = title,
      FontSize = 13.5,
      FontWeight = on ? FontWeights.SemiBold : FontWeights.Normal,
      Foreground = TextBrush,
    });
    // As in LinkRow, a non-null hint is required, and an empty one skips the second line.
    if (hint.Length > 0)
      text.Children.Add(new TextBlock
      {
        Text = hint,
        FontSize = 12,
        Foreground = Faint,
        TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 4, 0, 0),
      });

    // The ring is docked left and the text is added last, so the text takes the remaining width.
    var dock = new DockPanel();
    DockPanel.SetDock(ring, Dock.Left);
    dock.Children.Add(ring);
    dock.Children.Add(text);

    var b = new Button { Style = (Style)FindResource("Subtle"), Content = dock };
    b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
    b.Padding = new Thickness(PopPad + 6, 12, PopPad + 6, 12);
    b.MinHeight = 56;
    b.Cursor = Cursors.Hand;
    AutomationProperties.SetAutomationId(b, id);
    AutomationProperties.SetName(b, title);
    b.Click += (_, _) => pick();
    return b;
  }

  // rebuild Modes as one radio row each, a row separator between them
  private void FillModeCards()
  {
    // Rebuilt from scratch on every call, so after a pick the selected state is redrawn on a fresh
    // set of rows.
    ModeCards.Children.Clear();

    int i = 0;
    foreach ((string key, string title, string hint) in Modes.All)
    {
      // The counter puts a hairline before every mode except the first.
      if (i++ > 0) ModeCards.Children.Add(SetLine());
      // Only the row whose key equals S.Mode is drawn as picked. Clicking a row stores its key,
      // saves, and then rebuilds the list from inside the clicked button's own handler, which
      // replaces that button.
      ModeCards.Children.Add(RadioRow("SetMode_" + key, title, hint, key == S.Mode, () =>
      {
        S.Mode = key;
        SaveSettings();
        FillModeCards();
      }));
    }
  }

  // fill the Usage submenu from the provider's own usage page; it reads the account cookies,
  // so it only renders while the submenu is in its normal state
  private async Task RenderUsage()
  {
    // Network errors, a missing marker and malformed JSON all end in the same "Could not reach
    // your account" message, through the early return or the catch.
    try
    {
      using var http = AccountHttp();
      // The status code is not checked; a failed response only reaches PaintUsage if its body
      // still contains the marker.
      using var res = await http.GetAsync(SiteApp + "usage.php?panel=1");
      string body = await res.Content.ReadAsStringAsync();
      string start = "const IXVANOR_USAGE = ";
      // Ordinal search finds the exact marker text wherever it appears in the page.
      int at = body.IndexOf(start, StringComparison.Ordinal);
      if (at < 0)
      {
        UsageMessage(L.T("Could not reach your account."), true);
        return;
      }

      at += start.Length;
      // Takes the text from just after the marker up to the first semicolon followed by a newline.
      // For `const IXVANOR_USAGE = {"overview":{}};\n`, that is `{"overview":{}}`. With no such
      // terminator, the rest of the body is taken, and any trailing non-JSON text makes Parse
      // throw into the catch.
      int end = body.IndexOf(";\n", at, StringComparison.Ordinal);
      PaintUsage(JsonDocument.Parse(body.Substring(at, end < 0 ? body.Length - at : end - at)).RootElement);
    }
    catch
    {
      UsageMessage(L.T("Could not reach your account."), true);
    }
  }

  // a client that carries the site session, as Account's requests do
  private static HttpClient AccountHttp() => new() { DefaultRequestHeaders = { Authorization = new("Bearer", Secrets.Get("site-token")) } };

  // a short line filling the card, with the full page one click away
  private void UsageMessage(string text, bool link)
  {
    // The card is cleared first, so only the message card remains.
    UsageRoot.Children.Clear();
    var stack = new StackPanel();
    stack.Children.Add(new TextBlock
    {
      Text = text,
      FontSize = 13.5,
      Foreground = Muted,
      Margin = new Thickness(PopPad, PopPad, PopPad, link ? 4 : PopPad),
      TextWrapping = TextWrapping.Wrap,
    });
    if (link)
    {
      stack.Children.Add(SetLine());
      stack.Children.Add(LinkRow("SetLinkUsage", "\uE9D9", L.T("Usage"),
        L.T("Minutes, traffic and spend by device"), () => OpenUsage_Click(this, new())));
    }
    UsageRoot.Children.Add(SetGroupBox(stack));
  }

  #region usage json

  /// <summary>
  /// Reads a string property and HTML-decodes it, so entities in the page's data show as their
  /// characters. A missing property, a non-string value or a non-object element gives "".
  /// </summary>
  private static string Str(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.String
         ? WebUtility.HtmlDecode(v.GetString() ?? "") : "";
  /// <summary>
  /// Accepts only integral JSON numbers and clamps them into int range, so 5000000000 becomes
  /// int.MaxValue. Fractions such as 2.5 fail TryGetInt64 and give 0.
  /// </summary>
  private static int Int(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long x)
         ? (int)Math.Clamp(x, int.MinValue, int.MaxValue) : 0;
  /// <summary>
  /// Same rules as Int without the clamp; 0 doubles as "absent", which callers test with &gt; 0.
  /// </summary>
  private static long Long(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out long x) ? x : 0;
  /// <summary>
  /// Three-valued: JSON true or false map to themselves, and anything else, including a missing
  /// property, gives null.
  /// </summary>
  private static bool? B(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v)
       ? (v.ValueKind == JsonValueKind.True ? true : v.ValueKind == JsonValueKind.False ? false : (bool?)null) : null;
  /// <summary>
  /// Returns default(JsonElement) when the property is not an object. Its ValueKind is Undefined,
  /// so the readers above return their empty values for it instead of throwing, and lookups can be
  /// chained through absent objects.
  /// </summary>
  private static JsonElement Obj(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Object
         ? v : default;
  /// <summary>
  /// Yields nothing unless the property is an array, so a missing list renders no rows.
  /// </summary>
  private static IEnumerable<JsonElement> Items(JsonElement e, string n)
    => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out JsonElement v) && v.ValueKind == JsonValueKind.Array
         ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

  // time in the reader's own language, for stamps rendered in the app
  private static string LocalWhen(long unix, bool time = true)
  {
    // Zero or negative stamps mean "no time" and render as an empty string.
    if (unix <= 0) return "";
    CultureInfo c;
    // GetCultureInfo throws on an unknown or null culture name, so such names fall back to the
    // invariant culture.
    try { c = CultureInfo.GetCultureInfo(L.Lang); }
    catch { c = CultureInfo.InvariantCulture; }

    var t = DateTimeOffset.FromUnixTimeSeconds(unix).ToLocalTime();
    // The year is appended only when the local stamp falls in a different year from now. Stamps
    // from this year show the culture's month-day form, plus ", " and the short time when time is
    // true.
    string pattern = c.DateTimeFormat.MonthDayPattern + (t.Year != DateTime.Now.Year ? " yyyy" : "");
    return t.ToString(pattern, c) + (time ? ", " + t.ToString("t", c) : "");
  }

  private void SiteOpen(string href) => OpenSite(href);

  // the provider's Usage pane: overview with resets and extra details, rows, then the plan
  private void PaintUsage(JsonElement root)
  {
    // Every value is read through the tolerant readers, so a root without "overview" still paints
    // a card, with an empty title and no rows or plan.
    UsageRoot.Children.Clear();

    JsonElement ov = Obj(root, "overview");
    var header = new DockPanel { Margin = new Thickness(22, 14, 16, 12), MinHeight = 28 };

    long resets = Long(ov, "resets_at");
    JsonElement more = Obj(ov, "more");
    // The header's right slot shows either the reset label and time, or, when there is no reset
    // stamp, the "more" link if it has an href; it never shows both.
    if (resets > 0)
    {
      var r = new TextBlock
      {
        Text = Str(ov, "resets_label") + " " + LocalWhen(resets),
        FontSize = 12.5,
        Foreground = Faint,
        VerticalAlignment = VerticalAlignment.Center,
      };
      DockPanel.SetDock(r, Dock.Right);
      header.Children.Add(r);
    }
    else if (Str(more, "href").Length > 0)
    {
      var go = SmallLink("UsageMore", Str(more, "label"), Str(more, "href"), false);
      DockPanel.SetDock(go, Dock.Right);
      header.Children.Add(go);
    }

    // The title is added after the right-docked item so it fills the rest of the header.
    header.Children.Add(new TextBlock
    {
      Text = Str(ov, "title"),
      FontSize = 15,
      FontWeight = FontWeights.SemiBold,
      Foreground = TextBrush,
      VerticalAlignment = VerticalAlignment.Center,
    });

    var card = new StackPanel();
    card.Children.Add(header);

    // Starting at 1 makes the test true from the first pass, so every row, the first one included,
    // gets a hairline above it, separating the rows from the header.
    int i = 1;
    foreach (JsonElement r in Items(ov, "rows"))
    {
      if (i++ > 0) card.Children.Add(SetLine());
      card.Children.Add(UsageMeter(r));
    }

    JsonElement plan = Obj(ov, "plan");
    // The plan row appears only when the plan has a name, and its button only when the button
    // object has an href.
    if (Str(plan, "name").Length > 0)
    {
      card.Children.Add(SetLine());
      var planRow = new DockPanel { Margin = new Thickness(22, 12, 22, 12), MinHeight = 32 };
      JsonElement btn = Obj(plan, "btn");
      if (Str(btn, "href").Length > 0)
      {
        var manage = SmallLink("UsagePlanBtn", Str(btn, "label"), Str(btn, "href"), true);
        DockPanel.SetDock(manage, Dock.Right);
        planRow.Children.Add(manage);
      }
      var name = new TextBlock { FontSize = 13.5, VerticalAlignment = VerticalAlignment.Center };
      // The plan label is drawn in muted text and followed by a space, then the plan name in
      // semibold, within one TextBlock.
      name.Inlines.Add(new Run(Str(plan, "label") + " ") { Foreground = Muted });
      name.Inlines.Add(new Run(Str(plan, "name")) { FontWeight = FontWeights.SemiBold });
      planRow.Children.Add(name);
      card.Children.Add(planRow);
    }

    UsageRoot.Children.Add(SetGroupBox(card));
  }

  /// <summary>
  /// Star-sized columns with relative weights; money adds a sixth column of weight 0.8 after the
  /// five shared ones.
  /// </summary>
  private static Grid UsageGrid(bool money)
  {
    var g = new Grid();
    double[] w = money ? [1.5, 1.4, 0.8, 1.3, 1.0, 0.8] : [1.5, 1.4, 0.8, 1.3, 1.0];
    foreach (double v in w) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(v, GridUnitType.Star) });
    return g;
  }

  /// <summary>
  /// Places an element in the given column of the grid; the row is left at its default.
  /// </summary>
  private static void Cell(Grid g, int col, UIElement e)
  {
    Grid.SetColumn(e, col);
    g.Children.Add(e);
  }

  /// <summary>
  /// Monospaced text that trims with an ellipsis; strong switches it to the main text colour and
  /// semibold.
  /// </summary>
  private TextBlock UMono(string text, bool strong = false) => new()
  {
    Text = text,
    FontFamily = (FontFamily)FindResource("Mono"),
    FontSize = 12.5,
    Foreground = strong ? TextBrush : Muted,
    FontWeight = strong ? FontWeights.SemiBold : FontWeights.Normal,
    VerticalAlignment = VerticalAlignment.Center,
    TextTrimming = TextTrimming.CharacterEllipsis,
  };

  /// <summary>
  /// The top line is monospaced or plain, as chosen; an empty bottom string leaves out the smaller,
  /// fainter second line.
  /// </summary>
  private StackPanel Two(string top, string bottom, bool mono)
  {
    var s = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
    s.Children.Add(mono ? UMono(top)
      : new TextBlock { Text = top, FontSize = 12.5, Foreground = Muted, TextTrimming = TextTrimming.CharacterEllipsis });
    if (bottom.Length > 0)
    {
      var t = UMono(bottom);
      t.FontSize = 11.5;
      t.Foreground = Faint;
      t.Margin = new Thickness(0, 2, 0, 0);
      s.Children.Add(t);
    }
    return s;
  }

  private Grid Bar(int pct, bool full, double h)
  {
    // Clamping keeps the two column weights non-negative: 140 draws as 100, and -5 as 0, which
    // adds no fill at all.
    pct = Math.Clamp(pct, 0, 100);
    var grid = new Grid { Height = h, VerticalAlignment = VerticalAlignment.Center };
    // The filled part and the rest are star columns weighted pct and 100 - pct, so 30 gives 30*
    // against 70*. The .0001 floor keeps each weight positive at 0 or 100.
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(pct, .0001), GridUnitType.Star) });
    grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(Math.Max(100 - pct, .0001), GridUnitType.Star) });
    // The track spans both columns, and the fill sits only in column 0 on top of it; both use half
    // the height as the corner radius, which gives rounded ends.
    var track = new Border { Background = (Brush)FindResource("Control"), CornerRadius = new CornerRadius(h / 2) };
    Grid.SetColumnSpan(track, 2);
    grid.Children.Add(track);
    if (pct > 0)
      // a row with a warning reads red; everything else uses the one accent
      grid.Children.Add(new Border { Background = full ? Palette.Red : IconBrush, CornerRadius = new CornerRadius(h / 2) });
    return grid;
  }

  // one limit, spend or statistic row
  private DockPanel UsageMeter(JsonElement r)
  {
    // The three known icon names map to their glyphs; any other value, or a missing one, gets the
    // fallback glyph.
    string glyph = Str(r, "icon") switch { "globe" => "\uE774", "spark" => "\uE945", "folder" => "\uE8B7", _ => "\uE916" };
    string warn = Str(r, "warn");

    var row = new DockPanel { Margin = new Thickness(22, 14, 22, 14) };
    var badge = SetGlyph(glyph);
    badge.VerticalAlignment = VerticalAlignment.Top;
    badge.Margin = new Thickness(0, 1, 12, 0);
    DockPanel.SetDock(badge, Dock.Left);
    row.Children.Add(badge);

    var stack = new StackPanel();
    var head = new DockPanel();
    // The percent text comes from "pct_text" and is docked right, while the bar length comes from
    // the separate "bar" number.
    var pct = new TextBlock { Text = Str(r, "pct_text"), FontSize = 12.5, Foreground = Muted, VerticalAlignment = VerticalAlignment.Center };
    DockPanel.SetDock(pct, Dock.Right);
    head.Children.Add(pct);
    head.Children.Add(new TextBlock
    {
      Text = Str(r, "label"),
      FontSize = 13.5,
      FontWeight = FontWeights.SemiBold,
      VerticalAlignment = VerticalAlignment.Center,
    });
    stack.Children.Add(head);

    // Only a JSON true shows the bar; false, null or a missing flag hide it, and the usage line
    // then sits 4 instead of 6 below the header.
    bool hasPct = B(r, "pct") == true;
    if (hasPct)
    {
      // Any non-empty warning draws the bar fill in red and adds the red warning line below.
      var bar = Bar(Int(r, "bar"), warn.Length > 0, 6);
      bar.Margin = new Thickness(0, 8, 0, 0);
      stack.Children.Add(bar);
    }

    stack.Children.Add(new TextBlock
    {
      Text = Str(r, "used"),
      FontSize = 12,
      Foreground = Faint,
      Margin = new Thickness(0, hasPct ? 6 : 4, 0, 0),
      TextWrapping = TextWrapping.Wrap,
    });

    if (warn.Length > 0)
      stack.Children.Add(new TextBlock
      {
        Text = warn,
        FontSize = 12,
        Foreground = Palette.Red,
        Margin = new Thickness(0, 4, 0, 0),
      });

    // The tooltip is set only for a non-empty tip, so rows without one get none.
    if (Str(r, "tip").Length > 0) row.ToolTip = Str(r, "tip");
    row.Children.Add(stack);
    return row;
  }

  #endregion

}
