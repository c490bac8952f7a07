/*
 * Parse reads the response object section by section (header, block notice, kinds, models, name,
 * Android, network, plan, totals, pending) through five small lookup helpers, so a missing or
 * wrongly typed field becomes false, 0, a default element or an empty sequence rather than an
 * exception. Load fetches and parses in one step. Create and Boot return the raw response for the
 * caller to read. All three go through Account to the same path.
 */
using System.Text.Json;

namespace Ixvanor;

/// <summary>Reads and posts the new-device order screen at api/app/new.php.</summary>
public static class NewDevSite
{
    static string S(JsonElement e, string n) => Api.J(e, n);
    /// <summary>
    /// Only a JSON literal true counts, so a string "true" or the number 1 gives false.
    /// </summary>
    static bool B(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.True;
    /// <summary>
    /// Yields 0 when the field is missing, not a number, fractional or outside Int32 range; for
    /// example 1.5 or 3000000000 both give 0.
    /// </summary>
    static int I(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
    /// <summary>
    /// A default JsonElement has ValueKind Undefined, so chained lookups under a missing object get
    /// false, 0, default or empty from B, I, O and A.
    /// </summary>
    static JsonElement O(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Object ? v : default;
    static IEnumerable<JsonElement> A(JsonElement e, string n) => e.ValueKind == JsonValueKind.Object && e.TryGetProperty(n, out var v) && v.ValueKind == JsonValueKind.Array ? v.EnumerateArray() : Enumerable.Empty<JsonElement>();

    public static NdView? Parse(JsonElement r)
    {
        // A null return means there is nothing to show.
        if (r.ValueKind != JsonValueKind.Object) return null;
        var x = new NdView { Ok = B(r, "ok"), Title = S(r, "title") };
        // Each value under "t" must be a JSON string or null, because GetString throws on any
        // other kind.
        foreach (var p in O(r, "t").ValueKind == JsonValueKind.Object ? O(r, "t").EnumerateObject() : Enumerable.Empty<JsonProperty>())
            x.T[p.Name] = p.Value.GetString() ?? "";

        var blk = O(r, "blocked");
        if (blk.ValueKind == JsonValueKind.Object)
        {
            x.Blocked = true; x.BlockTitle = S(blk, "title"); x.BlockText = S(blk, "text");
            var b = O(blk, "button");
            if (b.ValueKind == JsonValueKind.Object) { x.BlockBtn = S(b, "label"); x.BlockUrl = S(b, "url"); }
        }
        // A failed response is still shown when it carries a block notice; the view then holds
        // only the header, the "t" texts and the block fields.
        if (!x.Ok) { if (!x.Blocked) return null; return x; }

        foreach (var o in A(r, "kinds")) x.Kinds.Add(new NdOpt { Value = S(o, "code"), Label = S(o, "title"), Price = S(o, "price"), Unit = S(o, "unit") });
        // JsonElement.ToString gives a string's value or a number's raw text, so [13, "14"]
        // becomes "13" and "14".
        foreach (var o in A(r, "real_models")) x.RealModels.Add(new NdOpt { Value = S(o, "code"), Label = S(o, "name"), Android = A(o, "android").Select(a => a.ToString()).ToList() });

        // A missing, zero or negative max keeps NameMax's default of 34 characters.
        var nm = O(r, "name"); x.NameLabel = S(nm, "label"); x.NamePh = S(nm, "placeholder"); x.NameMax = I(nm, "max") is > 0 and var max ? max : x.NameMax;
        var an = O(r, "android"); x.AndroidLabel = S(an, "label"); x.AndroidValue = S(an, "value");
        foreach (var o in A(an, "options"))
            x.Android.Add(new NdOpt { Value = S(o, "value"), Label = S(o, "label"), Locked = B(o, "locked"), Url = S(o, "locked_url") });

        var nw = O(r, "network"); x.NetLabel = S(nw, "label"); x.NetValue = S(nw, "value"); x.Region = S(nw, "region");
        foreach (var o in A(nw, "cards")) x.NetCards.Add(new NdOpt { Value = S(o, "code"), Label = S(o, "title"), Sub = S(o, "sub") });

        var ty = O(nw, "types"); x.TypeLabel = S(ty, "label"); x.TypeValue = S(ty, "value");
        foreach (var o in A(ty, "options")) x.Types.Add(new NdOpt { Value = S(o, "value"), Label = S(o, "label"), List = S(o, "list") });

        var co = O(nw, "countries"); x.CountryLabel = S(co, "label"); x.CountryValue = S(co, "value");
        var lists = O(co, "lists");
        if (lists.ValueKind == JsonValueKind.Object)
            foreach (var list in lists.EnumerateObject())
                x.Countries[list.Name] = A(lists, list.Name).Select(o => new NdOpt { Value = S(o, "value"), Label = S(o, "label"), Off = B(o, "off"), Tz = S(o, "tz") }).ToList();

        var px = O(nw, "proxy");
        x.ProtoLabel = S(px, "protocol_label"); x.ProxyLabel = S(px, "label");
        x.ProxyPh = S(px, "placeholder"); x.ProxyFormats = S(px, "formats");
        foreach (var o in A(px, "protocols")) x.Protocols.Add(new NdOpt { Value = S(o, "value"), Label = S(o, "label") });

        var pl = O(r, "plan"); x.PlanLabel = S(pl, "label"); x.PlanMode = S(pl, "mode"); x.PlanValue = S(pl, "value");
        foreach (var o in A(pl, "options"))
        {
            var ph = O(o, "phys");
            x.PlanOptions.Add(new NdOpt { Value = S(o, "value"), Label = S(o, "title"), Price = S(o, "price"), Unit = S(o, "unit"),
                Note = S(o, "note"), NoteOn = B(o, "note_on"), HasPhys = ph.ValueKind == JsonValueKind.Object,
                PhysPrice = S(ph, "price"), PhysUnit = S(ph, "unit"), PhysOff = B(ph, "off") });
        }
        var sb = O(pl, "sub");
        if (sb.ValueKind == JsonValueKind.Object)
            x.Sub = new NdOpt { Label = S(sb, "name"), Note = S(sb, "word"), Price = $"{I(sb, "used")} / {I(sb, "slots")}", Unit = $"{I(sb, "pct")}", Off = B(sb, "full"), Sub = S(sb, "text"), Value = I(sb, "slots") > 0 ? "slots" : "" };
        var ac = O(pl, "action");
        x.ActionLabel = S(ac, "label"); x.ActionUrl = S(ac, "url");

        var tot = O(r, "totals");
        if (tot.ValueKind == JsonValueKind.Object)
            foreach (var t in tot.EnumerateObject())
                x.Totals[t.Name] = new NdTotal { Label = S(t.Value, "label"), Value = S(t.Value, "value"), Unit = S(t.Value, "unit"), Button = S(t.Value, "button"), Short = B(t.Value, "short"), Disabled = B(t.Value, "disabled"), Pay = B(t.Value, "pay") };
        x.CreateLabel = S(r, "create_label");

        var pe = O(r, "pending");
        if (pe.ValueKind == JsonValueKind.Object) { x.PendingNotice = S(pe, "notice"); x.PendingOk = B(pe, "ok"); }
        return x;
    }

    public static async Task<NdView?> Load(CancellationToken ct)
    {
        var r = await Account.GetJson("/api/app/new.php", ct);
        // The JsonElement? is unwrapped only after the null check.
        return r is null ? null : Parse((JsonElement)r);
    }

    /// <summary>
    /// The reply is returned unparsed, so the caller reads whatever fields it needs.
    /// </summary>
    public static async Task<JsonElement?> Create(Dictionary<string, object> body, CancellationToken ct)
        => await Account.PostJson("/api/app/new.php", body, ct);

    /// <summary>
    /// ext is escaped before being added to the query, so "a b" is sent as "a%20b".
    /// </summary>
    public static async Task<JsonElement?> Boot(string ext, CancellationToken ct)
        => await Account.GetJson("/api/app/new.php?boot=" + Uri.EscapeDataString(ext), ct);
}
