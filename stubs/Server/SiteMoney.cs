// Stand-in for the Ixvanor site: money and what it buys (add funds, the shop, the new-device
// order). Billing answers unpaid: a checkout never completes by itself; only a test's own call to
// POST /test/pay marks one paid. The trial and the balance gate what can be made.
using System.Net;

namespace Ixvanor.Stub;

public static partial class Site
{
    const int FundsMin = 5, FundsMax = 1000, PaygMinCents = 100;
    static readonly int[] Presets = { 10, 25, 50, 100 };
    static readonly (string Code, string Title, string Sub)[] Methods =
        { ("card", "Card", "Visa, Mastercard, Amex"), ("crypto", "Crypto", "USDT, BTC, ETH") };
    static readonly (string Code, string Name, string Android)[] RealModels =
        { ("pixel7", "Pixel 7", "13,14"), ("s23", "Galaxy S23", "13,14") };
    static readonly string[] AndroidVersions = { "12", "13", "14", "15" };

    static void MapMoney(WebApplication app, State st)
    {
        app.MapGet("/api/app/funds.php", (string? from, int? amount) =>
        {
            lock (st.Sync)
                return J(new
                {
                    ok = true, balance_cents = st.BalanceCents, balance_text = Money(st.BalanceCents),
                    min = FundsMin, max = FundsMax, amount = amount ?? 25, presets = Presets,
                    methods = Methods.Select(m => new { code = m.Code, title = m.Title, sub = m.Sub }),
                    coins = new[] { new { code = "usdt_trc20", asset = "USDT", name = "Tether (TRC-20)", unit = 1.0, pd = 2 } },
                    t = new Dictionary<string, string> { ["title"] = "Add funds", ["amount"] = "Amount" },
                });
        });

        app.MapPost("/api/app/funds.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync)
            {
                if (i["a"] == "done")
                {
                    var p = st.Payments.FirstOrDefault(x => x.Cs == i["cs"]);
                    return J(new { ok = p != null, paid = p?.Paid ?? false, balance_cents = st.BalanceCents });
                }
                var amount = i.Int("amount") > 0 ? i.Int("amount") : 25;
                if (amount is < FundsMin or > FundsMax)
                    return J(new { ok = false, message = $"Amount must be between ${FundsMin} and ${FundsMax}." });
                var pay = new Payment { Id = st.Next(), Cents = amount * 100, Via = i["via"], Cs = "cs_" + State.Token() };
                st.Payments.Add(pay);
                var url = Here(c) + "/pay/" + pay.Cs;
                return J(pay.Via switch
                {
                    "card" => new { ok = true, kind = "stripe", url, id = pay.Id, client_secret = "pi_" + pay.Id + "_secret_" + pay.Cs, pk = "pk_test_stand_in" },
                    "crypto" => new { ok = true, kind = "crypto", url, id = pay.Id, client_secret = "", pk = "" },
                    _ => new { ok = true, kind = "web", url, id = pay.Id, client_secret = "", pk = "" },
                });
            }
        });

        // The checkout page a payment opens: it takes no payment.
        app.MapGet("/pay/{cs}", (string cs) =>
        {
            lock (st.Sync)
                return st.Payments.FirstOrDefault(x => x.Cs == cs) is { } p
                    ? Results.Content($"<!doctype html><title>Checkout</title><p>{Money(p.Cents)} by {WebUtility.HtmlEncode(p.Via)}: " +
                        (p.Paid ? "paid." : "not paid. This stand-in takes no payment.") + "</p>", "text/html")
                    : Results.NotFound();
        });

        app.MapPost("/test/pay", (string cs) =>
        {
            lock (st.Sync)
            {
                var p = st.Payments.FirstOrDefault(x => x.Cs == cs);
                if (p == null) return J(new { ok = false }, 404);
                if (!p.Paid) { p.Paid = true; st.BalanceCents += p.Cents; }
                return J(new { ok = true, balance_cents = st.BalanceCents });
            }
        });

        app.MapGet("/api/app/shop.php", () =>
        {
            lock (st.Sync)
            {
                object Btn(int cents, string what) => st.BalanceCents >= cents
                    ? new { label = "Buy", href = "/app/shop.php?buy=" + what, primary = true, disabled = false }
                    : new { label = "Add funds", href = $"/app/funds.php?from=shop&amount={Math.Max(FundsMin, (cents - st.BalanceCents + 99) / 100)}", primary = false, disabled = false };
                return J(new
                {
                    ok = true, message = "", balance_text = Money(st.BalanceCents),
                    payg = new { title = "Pay as you go", chip = st.Trial ? "" : "Current", price = "$0.02", unit = "/ min", sub = "A phone costs while it runs",
                                 net = "Network traffic from the packs", on = !st.Trial, btn = Btn(PaygMinCents, "payg") },
                    ao = new { title = "Always on", chip = "", price = "$19", unit = "/ month", sub = "One phone that never stops",
                               net = "1 GB traffic included", on = false, btn = Btn(1900, "ao") },
                    packs = new[]
                    {
                        new { code = "gb", title = "Network traffic", icon = "globe", items = new[] { (5, 500), (20, 1500) }.Select(x => new
                        {
                            id = "gb" + x.Item1, name = x.Item1 + " GB", price = Money(x.Item2), unit_price = Money(x.Item2 / x.Item1), unit = "/ GB",
                            off = x.Item1 == 20 ? "25% off" : "", best = x.Item1 == 20, @short = st.BalanceCents < x.Item2, btn = Btn(x.Item2, "gb" + x.Item1),
                        }) },
                    },
                    subs = new
                    {
                        title = "Plans",
                        items = new[] { ("starter", "Starter", 900, 3), ("team", "Team", 4900, 10) }.Select(x => new
                        {
                            id = x.Item1, title = x.Item2, chip = st.PlanName == x.Item2 ? "Current" : "", on = st.PlanName == x.Item2,
                            @short = st.BalanceCents < x.Item3, price = Money(x.Item3), unit = "/ month", btn = Btn(x.Item3, x.Item1),
                            inc = new[] { new { icon = "phone", label = "Phones", value = x.Item4.ToString() } },
                        }),
                    },
                });
            }
        });

        app.MapGet("/api/app/new.php", (string? boot) =>
        {
            lock (st.Sync) return J(boot != null ? Boot(st, boot) : NewView(st));
        });
        app.MapPost("/api/app/new.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync) return J(NewDevice(st, i));
        });
    }

    /// <summary>Why no device can be made now, or null.</summary>
    static string? Blocked(State st) => st.Phones.Count >= st.Cap ? $"The account has {st.Cap} phones, as many as its plan allows." : null;

    static object NewView(State st)
    {
        if (Blocked(st) is { } why)
            return new { ok = false, blocked = new { title = "Device limit reached", text = why, button = new { label = "See plans", url = "/app/shop.php" } } };
        var trialOk = st.Trial && st.MinutesLeft > 0;
        var shortPay = st.BalanceCents < PaygMinCents;
        return new
        {
            ok = true, title = "New device", t = new Dictionary<string, string> { ["create"] = "Create" },
            kinds = new[] { new { code = "cloud", title = "Cloud phone", price = "$0.02", unit = "/ min" }, new { code = "phys", title = "Physical phone", price = "$0.05", unit = "/ min" } },
            real_models = RealModels.Select(m => new { code = m.Code, name = m.Name, android = m.Android.Split(',') }),
            name = new { label = "Name", placeholder = "My phone", max = 34 },
            android = new
            {
                label = "Android", value = "14",
                // The newest Android comes with a paid plan.
                options = AndroidVersions.Select(v => new { value = v, label = "Android " + v, locked = st.Trial && v == "15", locked_url = "/app/shop.php" }),
            },
            network = new
            {
                label = "Network", value = "cn", region = "us",
                cards = new[] { new { code = "cn", title = "Ixvanor Network", sub = "An exit in the country you pick" },
                                new { code = "custom", title = "Your proxy", sub = "host:port:user:password" },
                                new { code = "off", title = "No proxy", sub = "The data center's own address" } },
                types = new { label = "Type", value = "residential", options = State.ExitTypes.Select(t => new { value = t, label = t, list = "all" }) },
                countries = new { label = "Country", value = "US", lists = new { all = State.ExitCountries.Select(c => new { value = c.Key, label = c.Value.Name, off = false, tz = c.Value.Tz }) } },
                proxy = new { protocol_label = "Protocol", label = "Proxy", placeholder = "host:port:user:password", formats = "host:port or host:port:user:password",
                              protocols = new[] { new { value = "socks5", label = "SOCKS5" }, new { value = "http", label = "HTTP" } } },
            },
            plan = new
            {
                label = "Billing", mode = "payg", value = trialOk ? "trial" : "payg",
                options = new object[]
                {
                    new { value = "trial", title = "Trial", price = "$0", unit = "", note = $"{st.MinutesLeft} minutes left", note_on = trialOk },
                    new { value = "payg", title = "Pay as you go", price = "$0.02", unit = "/ min", note = "Balance " + Money(st.BalanceCents), note_on = shortPay,
                          phys = new { price = "$0.05", unit = "/ min", off = false } },
                },
                action = new { label = "Add funds", url = "/app/funds.php?from=new_device" },
            },
            totals = new
            {
                trial = new { label = "Today", value = "$0", unit = "", button = "Create", @short = false, disabled = !trialOk, pay = false },
                payg = new { label = "Per minute", value = "$0.02", unit = "", button = shortPay ? "Add funds" : "Create", @short = shortPay, disabled = false, pay = shortPay },
            },
            create_label = "Create device",
        };
    }

    static object NewDevice(State st, In i)
    {
        if (st.Rids.TryGetValue(i["rid"], out var made) && st.Phones.FirstOrDefault(p => p.Name == made) is { } again)
            return new { ok = true, devices = new[] { new { name = Phones.Title(again), ext = again.Ext } }, notice = "", warn = Array.Empty<string>() };
        if (Blocked(st) is { } why) return new { ok = false, message = why };
        var phys = i["kind"] == "phys";
        (string Code, string Name, string Android) model = phys ? RealModels.FirstOrDefault(m => m.Code == i["real_model"])
            : ("", "Pixel 8", string.Join(",", AndroidVersions));
        if (model.Name == null) return new { ok = false, message = "Pick a phone model." };
        if (!model.Android.Split(',').Contains(i["android"])) return new { ok = false, message = $"Android {i["android"]} is not offered for {model.Name}." };
        if (st.Trial && i["android"] == "15") return new { ok = false, message = "Android 15 comes with a paid plan." };
        if (i["billing_mode"] == "trial")
        {
            if (!st.Trial || st.MinutesLeft == 0) return new { ok = false, message = "The trial is over - pick pay as you go." };
        }
        else if (i["billing_mode"] != "payg") return new { ok = false, message = "Pick how to pay." };
        else if (st.BalanceCents < PaygMinCents)
            return new { ok = false, message = $"Add at least {Money(PaygMinCents)} to run a phone by the minute.", funds_url = "/app/funds.php?from=new_device&amount=" + FundsMin };
        var net = i["net"];
        var proxy = i["proxy"].Trim();
        if (net == "custom" && proxy.Split(':').Length is not (2 or 4)) return new { ok = false, message = "Write the proxy as host:port or host:port:user:password." };
        if (net == "cn" && !State.ExitCountries.ContainsKey(i["ncountry"])) return new { ok = false, message = "Pick a country." };
        var p = new Phone
        {
            Name = "ph-" + st.NextId(), Label = i["label"].Trim(), Model = model.Name, Android = i["android"],
            Kind = phys ? "physical" : "cloud", Country = net == "cn" ? i["ncountry"] : "",
            NetType = net == "cn" ? i["ntype"] : net, Ip = net == "off" ? "" : State.NewAddress(),
        };
        st.Phones.Add(p);
        // Its own proxy, or an exit of the Ixvanor network as one bought on the Network page.
        var host = proxy.Split(':')[0];
        var x = net == "custom" ? new Proxy { Source = "own", Type = "static", Name = host, Address = host + ":" + proxy.Split(':')[1], Proto = i["proto"], Ip = host }
              : net == "cn" ? Phones.Exit(i["ntype"], i["ncountry"]) : null;
        if (x != null)
        {
            x.Id = int.Parse(st.NextId());
            st.Proxies.Add(x);
            Phones.Bind(x, p);
        }
        Phones.Boot(st, p);
        st.Rids[i["rid"]] = p.Name;
        return new { ok = true, devices = new[] { new { name = Phones.Title(p), ext = p.Ext } }, notice = "", warn = Array.Empty<string>() };
    }

    /// <summary>A new phone's boot (Phones.Boot: running three steps after it starts): boot, check, ready.</summary>
    static object Boot(State st, string ext)
    {
        var p = st.PhoneByExt(ext);
        if (p == null) return new { ok = false, error = "No such phone." };
        var stage = p.State == "running" ? "ready" : (DateTime.UtcNow - p.Started).TotalMilliseconds < 2 * st.StepMs ? "boot" : "check";
        return new { ok = true, name = Phones.Title(p), ext, state = p.State, stage, done = p.State == "running" };
    }
}
