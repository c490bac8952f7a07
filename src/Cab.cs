/*
 * Reads JSON from the site's app endpoints and maps it into view objects for the network, library,
 * apps, dashboard, shop, wall and schedule screens, and sends the actions those screens start. The
 * readers rely on the small accessors at the top (S, I, B, L, Strs, Ints, Arr, Each), which give
 * empty text, zero, null or an empty list when a property is missing or of another kind, so a
 * partial reply still yields a partly filled view. Most display text goes through HTML decoding (H
 * or Decoded), while codes, ids and URLs are kept raw. The .php endpoints go through the Account
 * helpers, and a non-object reply becomes a null view or a not-ok result. The /proxies, /network
 * and /schedules routes go through Api.Request: Get throws on failure, and the write calls return
 * Api.Resp unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanor;

public static class Cab
{
    static string S(JsonElement e, string n) => Api.J(e, n);

    /// <summary>
    /// Reads an int leniently: a JSON number that fits Int32 is used directly, and anything else is
    /// parsed from its text. For example {"n":"42"} gives 42, while {"n":3.5}, {"n":"x"}, a missing
    /// key or a non-object element all give 0.
    /// </summary>
    static int I(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
           ? v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i
             : int.TryParse(v.ToString(), out var p) ? p : 0
           : 0;

    /// <summary>
    /// Only real JSON true/false count, so "true" as a string or 1 gives null; callers pick the
    /// default with ?? false.
    /// </summary>
    static bool? B(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
           ? v.ValueKind switch { JsonValueKind.True => true, JsonValueKind.False => false, _ => null }
           : null;

    /// <summary>
    /// Keeps string items as their value and other items as their raw JSON text, then drops empty
    /// results; for example ["a", 5, ""] becomes ["a", "5"].
    /// </summary>
    internal static List<string> Strs(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
           ? v.EnumerateArray().Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : x.ToString()).Where(x => x.Length > 0).ToList()
           : new List<string>();

    /// <summary>
    /// Non-number items are skipped, but each number must be a whole value within Int32 range,
    /// since GetInt32 throws otherwise.
    /// </summary>
    internal static List<int> Ints(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array
           ? v.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.Number).Select(x => x.GetInt32()).ToList()
           : new List<int>();

    /// <summary>
    /// On a miss this returns default(JsonElement), whose ValueKind is Undefined, so callers test
    /// for Array before enumerating.
    /// </summary>
    static JsonElement Arr(JsonElement root, string n)
        => root.ValueKind == JsonValueKind.Object && root.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v : default;

    const string Demo = "";

    /// <summary>
    /// Turns a failed or non-JSON response into an exception, so the callers of Get
    /// (NetworkOptions, Schedules) throw rather than return null.
    /// </summary>
    static async Task<JsonElement> Get(string path, CancellationToken ct)
    {
        var r = await Api.Request("GET", path, null, ct, 60);
        if (!r.Ok) throw new Exception(r.Err);
        return r.Json ?? throw new Exception("not JSON");
    }

    /// <summary>
    /// Builds the network screen from network.php: cards with their buttons, proxy rows with nested
    /// status and devices, the summary with its usage block, and the choices for adding a proxy.
    /// Returns null when the reply is not a JSON object; a section that is absent leaves its part
    /// of the view empty or zero.
    /// </summary>
    public static async Task<NetView?> Network(CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/network.php", ct);
        if (j is not { ValueKind: JsonValueKind.Object } root) return null;
        var o = new NetView();
        foreach (var p in Arr(root, "cards").ValueKind == JsonValueKind.Array
                     ? Arr(root, "cards").EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var card = new NetCard
            {
                On = B(p, "on") ?? false,
                SubBad = B(p, "sub_bad") ?? false,
                Title = Decoded(p, "title"),
                Chip = Decoded(p, "chip"),
                Big = Decoded(p, "big"),
                Unit = Decoded(p, "unit"),
                Sub = Decoded(p, "sub"),
                Note = Decoded(p, "note"),
            };
            foreach (var b in Arr(p, "buttons").ValueKind == JsonValueKind.Array
                         ? Arr(p, "buttons").EnumerateArray() : Enumerable.Empty<JsonElement>())
                card.Buttons.Add((Decoded(b, "label"), S(b, "url"), B(b, "primary") ?? false));
            o.Cards.Add(card);
        }
        foreach (var r in Arr(root, "rows").ValueKind == JsonValueKind.Array
                     ? Arr(root, "rows").EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            var row = new NetRow
            {
                Id = I(r, "id"),
                DevicesCount = I(r, "devices_count"),
                Source = S(r, "source"),
                Kind = Decoded(r, "kind"),
                Name = Decoded(r, "name"),
                Type = S(r, "type"),
                TypeLabel = Decoded(r, "type_label"),
                Country = S(r, "country"),
                CountryName = Decoded(r, "country_name"),
                Address = S(r, "address"),
                Proto = S(r, "proto"),
                Group = Decoded(r, "group"),
                TrafficText = S(r, "traffic_text"),
                PriceText = Decoded(r, "price_text"),
                RotateHint = Decoded(r, "rotate_hint"),
                Added = S(r, "added"),
                Actions = Strs(r, "actions"),
            };
            // Status is optional; without it StatusCode, StatusWord, StatusTip and Rank keep their
            // NetRow defaults.
            if (r.TryGetProperty("status", out var st) && st.ValueKind == JsonValueKind.Object)
            {
                row.StatusCode = S(st, "code");
                row.StatusWord = Decoded(st, "word");
                row.StatusTip = Decoded(st, "tip");
                row.Rank = I(st, "rank");
            }
            foreach (var d in Arr(r, "devices").ValueKind == JsonValueKind.Array
                         ? Arr(r, "devices").EnumerateArray() : Enumerable.Empty<JsonElement>())
            {
                row.Devices.Add((S(d, "name"), Decoded(d, "label")));
            }
            o.Rows.Add(row);
        }
        if (root.TryGetProperty("summary", out var su) && su.ValueKind == JsonValueKind.Object)
        {
            o.Count = I(su, "count");
            o.InUse = I(su, "in_use");
            o.Custom = I(su, "custom");
            // Uses the Int64 reader because a remaining-bytes figure can exceed Int32; unlike I, L
            // does not parse numbers given as strings.
            o.GbLeftBytes = L(su, "gb_left_bytes");
            o.BuyUrl = S(su, "buy_url");
            if (su.TryGetProperty("usage", out var us) && us.ValueKind == JsonValueKind.Object)
            {
                o.UseLeft = Decoded(us, "left_text");
                o.UseUsed = Decoded(us, "used_text");
                o.UsePct = I(us, "pct");
            }
        }
        if (root.TryGetProperty("add", out var ad) && ad.ValueKind == JsonValueKind.Object)
        {
            foreach (var t in Arr(ad, "types").ValueKind == JsonValueKind.Array
                         ? Arr(ad, "types").EnumerateArray() : Enumerable.Empty<JsonElement>())
            {
                o.AddTypes.Add((S(t, "code"), Decoded(t, "label")));
            }
            foreach (var c in Arr(ad, "countries").ValueKind == JsonValueKind.Array
                         ? Arr(ad, "countries").EnumerateArray() : Enumerable.Empty<JsonElement>())
            {
                o.AddCountries.Add((S(c, "code"), Decoded(c, "name")));
            }
        }
        return o;
    }

    /// <summary>
    /// Sends the bulk action a on the proxy ids as "pids". The group key is sent only when grp is
    /// non-null, so an empty string is still sent as an empty group. The answer's ok flag is read,
    /// and its message is HTML-decoded.
    /// </summary>
    public static async Task<(bool ok, string message)> NetBulk(string a, List<int> ids, string? grp,
                                                                CancellationToken ct = default)
    {
        var body = new Dictionary<string, object?> { ["a"] = a, ["pids"] = ids.ToArray() };
        if (grp is not null) body["grp"] = grp;
        var j = await Account.PostJson("/api/app/network.php", body, ct);
        if (j is not { ValueKind: JsonValueKind.Object } obj)
            return (false, Ixvanor.L.T("The site did not answer - try again in a moment."));
        return (B(obj, "ok") ?? false, H(obj, "message"));
    }

    public static async Task<(List<(string code, string name)> countries, List<string> types)>
        NetworkOptions(CancellationToken ct = default)
    {
        // Get throws on a failed request, so callers must catch; a reply that has no countries
        // array just gives an empty list.
        var root = await Get("/network/options", ct);
        var countries = new List<(string, string)>();
        foreach (var x in Arr(root, "countries").ValueKind == JsonValueKind.Array
                     ? Arr(root, "countries").EnumerateArray() : Enumerable.Empty<JsonElement>())
        {
            // Codes are upper-cased here so later comparisons need not care how the server cased
            // them.
            countries.Add((S(x, "code").ToUpperInvariant(), S(x, "name")));
        }
        return (countries, Strs(root, "types"));
    }

    /// <summary>
    /// Optional fields left empty are serialized as JSON null instead of empty text; line and
    /// ipType are always sent as given.
    /// </summary>
    public static Task<Api.Resp> ProxyAddOwn(string line, string ipType, string rotateUrl,
                                             string name, string proto = "", CancellationToken ct = default)
        => Api.Request("POST", "/proxies",
            JsonSerializer.Serialize(new { line, ip_type = ipType,
                proto = proto.Length > 0 ? proto : null,
                rotate_url = rotateUrl.Length > 0 ? rotateUrl : null,
                name = name.Length > 0 ? name : null }), ct, 90);

    public static Task<Api.Resp> ProxyAddExit(string type, string country, CancellationToken ct = default)
        => Api.Request("POST", "/proxies",
            JsonSerializer.Serialize(new { type, country }), ct, 60);

    /// <summary>
    /// Binds the listed devices to proxy id; the device names are materialized into an array for
    /// serialization.
    /// </summary>
    public static Task<Api.Resp> ProxyBind(int id, IEnumerable<string> devices, CancellationToken ct = default)
        => Api.Request("POST", $"/proxies/{id}/bind",
            JsonSerializer.Serialize(new { devices = devices.ToArray() }), ct, 120);

    public static Task<Api.Resp> ProxyUnbind(IEnumerable<string> devices, CancellationToken ct = default)
        => Api.Request("POST", "/proxies/unbind",
            JsonSerializer.Serialize(new { devices = devices.ToArray() }), ct, 120);

    /// <summary>
    /// Rotate and check send an empty JSON object as the body; delete sends no body at all.
    /// </summary>
    public static Task<Api.Resp> ProxyRotate(int id, CancellationToken ct = default)
        => Api.Request("POST", $"/proxies/{id}/rotate", "{}", ct, 120);

    public static Task<Api.Resp> ProxyCheck(int id, CancellationToken ct = default)
        => Api.Request("POST", $"/proxies/{id}/check", "{}", ct, 60);

    public static Task<Api.Resp> ProxyDelete(int id, CancellationToken ct = default)
        => Api.Request("DELETE", $"/proxies/{id}", null, ct, 60);

    static string H(JsonElement e, string n) => WebUtility.HtmlDecode(S(e, n));

    static IEnumerable<JsonElement> Each(JsonElement root, string n)
        => Arr(root, n).ValueKind == JsonValueKind.Array ? Arr(root, n).EnumerateArray() : Enumerable.Empty<JsonElement>();

    /// <summary>
    /// Parses with the invariant culture. A text with no zone is taken as UTC, and the result is
    /// converted to local time. Text that cannot be parsed gives DateTime.MinValue, which callers
    /// can test for.
    /// </summary>
    static DateTime When(string s)
        => DateTime.TryParse(s, System.Globalization.CultureInfo.InvariantCulture,
               System.Globalization.DateTimeStyles.AdjustToUniversal
               | System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
           ? d.ToLocalTime() : DateTime.MinValue;

    static long L(JsonElement e, string n)
        => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v)
           && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var x) ? x : 0L;

    /// <summary>
    /// Builds the media library view from library.php: the flags, files, folders, target phones,
    /// allowed kinds with their size limits, storage packs, usage with per-kind counts, and the
    /// lock notice. Returns null only when the reply is not an object.
    /// </summary>
    public static async Task<LibView?> Library(CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/library.php", ct);
        if (j is not { ValueKind: JsonValueKind.Object } root) return null;
        var o = new LibView { Locked = B(root, "locked") ?? false,
                              CanUpload = B(root, "can_upload") ?? false,
                              CanBuy = B(root, "can_buy") ?? false,
                              Accept = S(root, "accept") };
        foreach (var r in Each(root, "files"))
            o.Files.Add(new LibFile { Id = I(r, "id"), Kind = S(r, "kind"),
                KindLabel = H(r, "kind_label"), Title = H(r, "title"), Name = H(r, "name"), Ext = S(r, "ext"),
                Size = S(r, "size"), Bytes = L(r, "bytes"), Folder = I(r, "folder"),
                Prev = B(r, "prev") ?? false, On = Strs(r, "on"),
                OnText = H(r, "on_text"), SourceText = H(r, "source_text"), Created = When(S(r, "created")) });
        foreach (var r in Each(root, "folders"))
            o.Folders.Add((I(r, "id"), H(r, "name"), I(r, "n")));
        foreach (var r in Each(root, "phones"))
            o.Phones.Add((S(r, "ext"), H(r, "name"), S(r, "phone")));
        foreach (var r in Each(root, "kinds"))
            o.Kinds.Add((S(r, "k"), H(r, "label"), Strs(r, "exts"), L(r, "max"), S(r, "max_text")));
        foreach (var r in Each(root, "packs"))
            o.Packs.Add((I(r, "gb"), I(r, "cents"), H(r, "price")));
        if (root.TryGetProperty("usage", out var us) && us.ValueKind == JsonValueKind.Object)
        {
            o.UsedText = S(us, "used_text");
            o.LimitText = S(us, "limit_text");
            o.FreeText = S(us, "free_text");
            o.Pct = I(us, "pct");
            if (us.TryGetProperty("counts", out var co) && co.ValueKind == JsonValueKind.Object)
                foreach (var p in co.EnumerateObject())
                    o.Counts[p.Name] = p.Value.ValueKind == JsonValueKind.Number ? p.Value.GetInt32() : 0;
        }
        if (root.TryGetProperty("lock", out var lk) && lk.ValueKind == JsonValueKind.Object)
        {
            o.LockTitle = H(lk, "title");
            o.LockText = H(lk, "text");
            if (lk.TryGetProperty("button", out var bt) && bt.ValueKind == JsonValueKind.Object)
            {
                o.LockButton = H(bt, "label");
                o.LockUrl = S(bt, "url");
            }
        }
        return o;
    }

    /// <summary>
    /// Reads the user's own app files and the install targets from apps.php; Max is read as Int64
    /// alongside its display text.
    /// </summary>
    public static async Task<AppsView?> AppsList(CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/apps.php", ct);
        if (j is not { ValueKind: JsonValueKind.Object } root) return null;
        var o = new AppsView { Locked = B(root, "locked") ?? false,
                               CanUpload = B(root, "can_upload") ?? false,
                               MaxText = S(root, "max_text"),
                               Max = L(root, "max") };
        foreach (var r in Each(root, "mine"))
            o.Mine.Add((I(r, "id"), H(r, "t"), S(r, "size")));
        foreach (var r in Each(root, "targets"))
            o.Targets.Add((S(r, "ext"), H(r, "name"), H(r, "region"), S(r, "phone")));
        return o;
    }

    /// <summary>Outcome of an ajax media action: success plus the site's message.</summary>
    public sealed record Act(bool Ok, string Err, JsonElement? Json);

    /// <summary>
    /// Any non-object reply, including null, becomes a failed Act carrying a generic message. When
    /// ok is missing it counts as false. A non-empty error wins over message, so
    /// {"ok":false,"error":"x","message":"y"} gives Err "x".
    /// </summary>
    static Act ActOf(JsonElement? j)
    {
        if (j is not { ValueKind: JsonValueKind.Object } obj)
            return new Act(false, Ixvanor.L.T("The site did not answer - try again in a moment."), null);
        var ok = B(obj, "ok") ?? false;
        var err = H(obj, "error");
        return new Act(ok, err.Length > 0 ? err : H(obj, "message"), obj);
    }

    /// <summary>
    /// Posts a form whose first field is a=action, followed by the extra pairs in the order given;
    /// the reply is judged by ActOf.
    /// </summary>
    public static async Task<Act> LibAct(string a, params (string, string)[] f)
        => ActOf(await Account.PostForm("/api/app/library.php",
            new[] { new KeyValuePair<string, string>("a", a) }
                .Concat(f.Select(x => new KeyValuePair<string, string>(x.Item1, x.Item2)))));

    /// <summary>
    /// The form fields a=upload and folder go with the file, and progress is handed to
    /// Account.UploadFile as is.
    /// </summary>
    public static async Task<Act> LibUpload(string file, int folder, Action<double>? progress)
        => ActOf(await Account.UploadFile("/api/app/library.php", file,
            new[] { new KeyValuePair<string, string>("a", "upload"),
                    new KeyValuePair<string, string>("folder", folder.ToString()) }, progress));

    /// <summary>
    /// Adds s=l for the large preview; no cancellation token is passed through.
    /// </summary>
    public static Task<byte[]> LibPreview(int id, bool large = false)
        => Account.GetBytes("/api/app/library.php?prev=" + id + (large ? "&s=l" : ""));

    /// <summary>Install a library media file on its handset.</summary>
    public static async Task<Act> LibPush(int id, string ext, CancellationToken ct = default)
    {
        // A failed first call, or one with no JSON, is returned unchanged.
        var first = await LibAct("push", ("id", id.ToString()), ("ext", ext));
        if (!first.Ok || first.Json is not { } j) return first;
        // A reply that already has a path, or has no job number in use (0), means nothing is left
        // to wait for.
        if (S(j, "path").Length > 0 || I(j, "use") == 0) return first;
        var use = I(j, "use");
        // Polls the job up to 90 times, waiting 1.5 s before the first poll and 2 s before each
        // later one, about 180 s in all plus request time. Cancelling ct makes Task.Delay throw.
        for (var i = 0; i < 90; i++)
        {
            await Task.Delay(i == 0 ? 1500 : 2000, ct);
            var r = await Account.GetJson("/api/app/library.php?mjob=1&use=" + use, ct);
            // A missing reply, or a state other than done or failed, just leads to the next poll.
            if (r is not { } o) continue;
            var state = S(o, "state");
            if (state == "done") return new Act(true, "", o);
            if (state == "failed")
            {
                var err = H(o, "error");
                return new Act(false, err.Length > 0 ? err : Ixvanor.L.T("Could not install"), o);
            }
        }
        // Running out of polls is reported as not ok with null Json, though the job may still
        // finish on the phone.
        return new Act(false, Ixvanor.L.T("Still working - check the phone in a minute"), null);
    }

    /// <summary>
    /// Fetches the dashboard for the escaped period code. The result is null unless the reply is an
    /// object with ok true; the hero, card and overview blocks are optional.
    /// </summary>
    public static async Task<DashView?> Dashboard(string period, CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/dashboard.php?p=" + Uri.EscapeDataString(period), ct);
        if (j is not { ValueKind: JsonValueKind.Object } root || (B(root, "ok") ?? false) == false)
            return null;
        var o = new DashView { State = S(root, "state"), Period = S(root, "period") };
        if (root.TryGetProperty("hero", out var h) && h.ValueKind == JsonValueKind.Object)
        {
            o.H1 = H(h, "h1");
            o.Sub = H(h, "sub");
            foreach (var c in Each(h, "cta"))
                o.Cta.Add((H(c, "label"), S(c, "href"), B(c, "primary") ?? false, S(c, "do")));
        }
        if (root.TryGetProperty("card", out var cd) && cd.ValueKind == JsonValueKind.Object)
        {
            o.CardHead = H(cd, "head");
            o.CardSide = H(cd, "side");
        }
        foreach (var d in Each(root, "rings"))
            o.Rings.Add((L(d, "left"), L(d, "total"), H(d, "txt"), H(d, "label"), H(d, "title"), H(d, "sub")));
        foreach (var d in Each(root, "periods"))
            o.Periods.Add((S(d, "code"), H(d, "label")));
        if (root.TryGetProperty("overview", out var ov) && ov.ValueKind == JsonValueKind.Object)
        {
            o.Devices = I(ov, "devices");
            o.Cap = I(ov, "cap");
            o.MinutesText = S(ov, "minutes_text");
            o.SpentText = S(ov, "spent_text");
            var t = Strs(ov, "traffic_text");
            // traffic_text is expected as a pair of value and unit, for example ["12.4", "GB"];
            // any other length leaves both fields at their defaults.
            if (t.Count == 2) { o.TrafficText = t[0]; o.TrafficUnit = t[1]; }
        }
        return o;
    }

    public static async Task<ShopView?> Shop(CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/shop.php", ct);
        if (j is not { ValueKind: JsonValueKind.Object } root) return null;
        return ShopParse(root)!;
    }

    /// <summary>
    /// When ok is false, the view is returned only if it carries a message to show, and otherwise
    /// the result is null. When ok is true, the pay-as-you-go and "ao" cards, the item packs and
    /// the subscription plans are filled in.
    /// </summary>
    static ShopView? ShopParse(JsonElement root)
    {
        var o = new ShopView { Ok = B(root, "ok") ?? false, Message = H(root, "message"),
                               BalanceText = S(root, "balance_text") };
        if (!o.Ok) return o.Message.Length > 0 ? o : null;
        o.Payg = CardOf(root, "payg");
        o.Ao = CardOf(root, "ao");
        foreach (var p in Each(root, "packs"))
        {
            var items = new List<ShopItem>();
            foreach (var it in Each(p, "items"))
                items.Add(new ShopItem { Id = S(it, "id"), Name = H(it, "name"), Price = H(it, "price"),
                    UnitPrice = H(it, "unit_price"), Unit = H(it, "unit"), Off = H(it, "off"),
                    Best = B(it, "best") ?? false, Short = B(it, "short") ?? false, Btn = ButtonOf(it) });
            o.Packs.Add((S(p, "code"), H(p, "title"), S(p, "icon"), items));
        }
        if (root.TryGetProperty("subs", out var sb) && sb.ValueKind == JsonValueKind.Object)
        {
            o.SubsTitle = H(sb, "title");
            foreach (var it in Each(sb, "items"))
            {
                var plan = new ShopPlan { Id = S(it, "id"), Title = H(it, "title"), Chip = H(it, "chip"),
                    On = B(it, "on") ?? false, Short = B(it, "short") ?? false,
                    Price = H(it, "price"), Unit = H(it, "unit"), Btn = ButtonOf(it) };
                foreach (var k in Each(it, "inc"))
                    plan.Inc.Add((S(k, "icon"), H(k, "label"), H(k, "value")));
                o.Subs.Add(plan);
            }
        }
        return o;
    }

    /// <summary>
    /// Adds the phones to the caller's body dictionary, overwriting any "phones" key already there,
    /// so the dictionary is changed in place. Returns ok, the decoded error text, and the done and
    /// total counts from the reply.
    /// </summary>
    public static async Task<(bool ok, string msg, int done, int total)>
        WallAct(Dictionary<string, object?> body, IEnumerable<string> phones, CancellationToken ct = default)
    {
        body["phones"] = phones.ToArray();
        var j = await Account.PostJson("/api/app/wall.php", body, ct);
        if (j is not { ValueKind: JsonValueKind.Object } root)
            return (false, Ixvanor.L.T("The site did not answer - try again in a moment."), 0, 0);
        return (B(root, "ok") ?? false, H(root, "error"), I(root, "done"), I(root, "total"));
    }

    /// <summary>Takes an app off the wall's phones (act "remove").</summary>
    public static async Task<(bool ok, string message)> WallApp(string app, string act, CancellationToken ct = default)
    {
        // Posts only the app and act keys; the result pairs ok with the decoded error field, not a
        // message field.
        var j = await Account.PostJson("/api/app/wall.php", new Dictionary<string, object?> { ["app"] = app, ["act"] = act }, ct);
        if (j is not { ValueKind: JsonValueKind.Object } root)
            return (false, Ixvanor.L.T("The site did not answer - try again in a moment."));
        return (B(root, "ok") ?? false, H(root, "error"));
    }

    /// <summary>
    /// Saves an app file of the site (a site path) to path; throws when it can't be had or, with a
    /// size given, is not that size.
    /// </summary>
    public static async Task GetAppFile(string file, string path, long size, CancellationToken ct)
    {
        var bytes = await Account.GetBytes(file);
        // && binds tighter than ||, so an empty download always fails, and a length mismatch fails
        // only when size is positive. For example, size 1000 with 999 bytes throws, while size 0
        // accepts any non-empty file.
        if (bytes.Length == 0 || size > 0 && bytes.Length != size) throw new Exception(Ixvanor.L.T("That app file is no longer on the server"));
        // ct is used only for the write; the download itself is not cancellable here.
        await System.IO.File.WriteAllBytesAsync(path, bytes, ct);
    }

    /// <summary>Starts a checkout of amount dollars by the method (FundsSite.Pay); Ok is false
    /// when the site refused it or did not answer.</summary>
    public static async Task<CabFunds> Funds(string method, int amount, CancellationToken ct = default)
    {
        var j = await FundsSite.Pay(amount, method, "", ct);
        // A non-object reply gives a default CabFunds, whose Ok is false and whose Kind and Url
        // are empty.
        if (j is not { ValueKind: JsonValueKind.Object } o) return new CabFunds();
        return new CabFunds { Ok = B(o, "ok") ?? false, Kind = S(o, "kind"), Url = S(o, "url") };
    }

    /// <summary>
    /// Sends all phones as one comma-joined, escaped parameter, and adds fresh=1 when asked. The
    /// result is null unless the reply is an object with ok true.
    /// </summary>
    public static async Task<WallAppsView?> WallApps(IEnumerable<string> phones, bool fresh, CancellationToken ct = default)
    {
        var j = await Account.GetJson("/api/app/wall.php?apps=1&phones="
            + Uri.EscapeDataString(string.Join(",", phones)) + (fresh ? "&fresh=1" : ""), ct);
        if (j is not { ValueKind: JsonValueKind.Object } root || (B(root, "ok") ?? false) == false)
            return null;
        var o = new WallAppsView { Phones = I(root, "phones"), CanUpload = B(root, "can_upload") ?? false,
                                   Site = S(root, "site").TrimEnd('/') };
        foreach (var r in Each(root, "apps"))
            o.Apps.Add((S(r, "p"), H(r, "t"), S(r, "i"), I(r, "n")));
        foreach (var r in Each(root, "mine"))
            o.Mine.Add((I(r, "id"), H(r, "t"), S(r, "p"), I(r, "n"), S(r, "sz")));
        if (root.TryGetProperty("ext", out var ex) && ex.ValueKind == JsonValueKind.Object)
            foreach (var p in ex.EnumerateObject())
                o.Ext[p.Name] = p.Value.GetString() ?? "";
        return o;
    }

    internal static string Decoded(JsonElement e, string n) => WebUtility.HtmlDecode(S(e, n));

    /// <summary>
    /// Returns null when the element has no "btn" object, so cards and items without a button show
    /// none.
    /// </summary>
    internal static ShopBtn? ButtonOf(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("btn", out var b)
            || b.ValueKind != JsonValueKind.Object) return null;
        return new ShopBtn { Label = H(b, "label"), Href = S(b, "href"),
            Primary = B(b, "primary") ?? false, Disabled = B(b, "disabled") ?? false };
    }

    /// <summary>
    /// root must be a JSON object, since TryGetProperty throws on other kinds; ShopParse only calls
    /// this after Shop has checked that.
    /// </summary>
    internal static ShopCard? CardOf(JsonElement root, string n)
    {
        if (!root.TryGetProperty(n, out var c) || c.ValueKind != JsonValueKind.Object) return null;
        return new ShopCard { Title = H(c, "title"), Chip = H(c, "chip"), Price = H(c, "price"),
            Unit = H(c, "unit"), Sub = H(c, "sub"), Net = H(c, "net"), On = B(c, "on") ?? false,
            Btn = ButtonOf(c) };
    }

    // --- automations ---

    public static async Task<List<ScheduleInfo>> Schedules(CancellationToken ct = default)
    {
        // Get throws on a failed request; a reply without a schedules array gives an empty list.
        var root = await Get("/schedules", ct);
        var list = new List<ScheduleInfo>();
        var arr = Arr(root, "schedules");
        if (arr.ValueKind != JsonValueKind.Array) return list;
        foreach (var x in arr.EnumerateArray())
        {
            var si = new ScheduleInfo
            {
                Id = S(x, "id"), Name = S(x, "name"), Task = S(x, "task"), At = S(x, "at"),
                Every = S(x, "every"), Trigger = S(x, "trigger"), Tz = S(x, "tz"), Created = S(x, "created"),
                LastRun = S(x, "last_run"), Phones = Strs(x, "phones"), Days = Ints(x, "days"),
                Enabled = B(x, "enabled") ?? false,
            };
            // Extra time slots of a schedule, each with its own at, every and days.
            foreach (var m in Arr(x, "more").ValueKind == JsonValueKind.Array
                         ? Arr(x, "more").EnumerateArray() : Enumerable.Empty<JsonElement>())
                si.More.Add((S(m, "at"), S(m, "every"), Ints(m, "days")));
            list.Add(si);
        }
        // Enabled schedules come first (true sorts after false, so descending puts them on top),
        // and within each group they are ordered by the at text compared as strings.
        return list.OrderByDescending(x => x.Enabled).ThenBy(x => x.At).ToList();
    }

    /// <summary>
    /// An empty name is sent as JSON null; phones and days are materialized into arrays for
    /// serialization.
    /// </summary>
    public static Task<Api.Resp> ScheduleCreate(string name, IEnumerable<string> phones, string task,
                                                string at, string every, IEnumerable<int> days, string tz,
                                                CancellationToken ct = default)
        => Api.Request("POST", "/schedules",
            JsonSerializer.Serialize(new { name = name.Length > 0 ? name : null,
                phones = phones.ToArray(), task, at, every, days = days.ToArray(), tz }), ct, 60);

    /// <summary>
    /// The id is escaped because it is used as a path segment; toggle, run and delete all POST an
    /// empty JSON object.
    /// </summary>
    public static Task<Api.Resp> ScheduleToggle(string id, CancellationToken ct = default)
        => Api.Request("POST", "/schedules/" + Uri.EscapeDataString(id) + "/toggle", "{}", ct, 60);
    public static Task<Api.Resp> ScheduleRun(string id, CancellationToken ct = default)
        => Api.Request("POST", "/schedules/" + Uri.EscapeDataString(id) + "/run", "{}", ct, 60);
    public static Task<Api.Resp> ScheduleDelete(string id, CancellationToken ct = default)
        => Api.Request("POST", "/schedules/" + Uri.EscapeDataString(id) + "/delete", "{}", ct, 60);
}

/// <summary>A checkout the site started: its kind of payment page ("web", "stripe" ...) and address.</summary>
public sealed class CabFunds
{
    /// <summary>
    /// Stays false unless the site's reply has ok true.
    /// </summary>
    public bool Ok;
    public string Kind = "", Url = "";
}
