using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanor
{
    /// <summary>
    /// When Ok is false, Parse sets only Ok and Message, so every other field keeps the defaults
    /// below.
    /// </summary>
    public sealed class FnView
    {
        public bool Ok;
        public int BalanceCents;
        public string Message = "";
        public int Min = 10;
        public int Max = 1000;
        public int Amount = 10;
        public string BalanceText = "";
        public List<int> Presets = new();
        public List<(string Code, string Title, string Sub)> Methods = new();
        /// <summary>
        /// Tuple order is code, asset, name, unit and pd; unit is 0 when missing or not a number,
        /// and pd is 0 when missing.
        /// </summary>
        public List<(string, string, string, double, int)> Coins = new();
        public Dictionary<string, string> T = new();
    }

    public static class FundsSite
    {
        private static string S(JsonElement e, string n) => Api.J(e, n);

        /// <summary>
        /// Returns 0 when e is not an object, the property is missing or not a number, or the
        /// number does not fit an Int32, for example 2.5 or 3000000000.
        /// </summary>
        private static int I(JsonElement e, string n)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out JsonElement v)
                || v.ValueKind != JsonValueKind.Number || !v.TryGetInt32(out int i))
            {
                return 0;
            }
            return i;
        }

        private static IEnumerable<JsonElement> A(JsonElement e, string n)
        {
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty(n, out JsonElement v) || v.ValueKind != JsonValueKind.Array)
            {
                return Enumerable.Empty<JsonElement>();
            }
            return v.EnumerateArray();
        }

        public static FnView? Parse(JsonElement r)
        {
            // Gives null only for a non-object or an answer without "ok"; Ok is true only for the
            // JSON literal true, so "true" as a string or 1 both count as false.
            if (r.ValueKind != JsonValueKind.Object || !r.TryGetProperty("ok", out JsonElement ok))
            {
                return null;
            }
            var v = new FnView { Ok = ok.ValueKind == JsonValueKind.True, Message = S(r, "message") };
            if (!v.Ok)
            {
                return v;
            }
            v.BalanceCents = I(r, "balance_cents");
            v.BalanceText = S(r, "balance_text");
            // Min is at least 1, Max is at least Min, and Amount is clamped into that range; min
            // 0, max 50 and amount 80 give 1, 50 and 50. Math.Clamp needs Min <= Max, which the
            // previous line guarantees.
            v.Min = Math.Max(1, I(r, "min"));
            v.Max = Math.Max(v.Min, I(r, "max"));
            v.Amount = Math.Clamp(I(r, "amount"), v.Min, v.Max);
            foreach (JsonElement p in A(r, "presets"))
            {
                // A number that is not a whole Int32 is skipped instead of added.
                if (p.TryGetInt32(out int n))
                {
                    v.Presets.Add(n);
                }
            }
            foreach (JsonElement m in A(r, "methods"))
            {
                v.Methods.Add((S(m, "code"), S(m, "title"), S(m, "sub")));
            }
            foreach (JsonElement c in A(r, "coins"))
            {
                v.Coins.Add((S(c, "code"), S(c, "asset"), S(c, "name"),
                    c.TryGetProperty("unit", out JsonElement unit) && unit.ValueKind == JsonValueKind.Number ? unit.GetDouble() : 0d,
                    I(c, "pd")));
            }
            if (r.TryGetProperty("t", out JsonElement t) && t.ValueKind == JsonValueKind.Object)
            {
                foreach (JsonProperty p in t.EnumerateObject())
                {
                    // A null value becomes an empty string; a repeated name keeps its last value.
                    v.T[p.Name] = p.Value.GetString() ?? "";
                }
            }
            return v;
        }

        public static async Task<FnView?> Load(string from, CancellationToken ct)
        {
            JsonElement? r = await Account.GetJson("/api/app/funds.php?from=" + Uri.EscapeDataString(from), ct);
            return r is { } j ? Parse(j) : null;
        }

        public static Task<JsonElement?> Pay(int amount, string via, string coin, CancellationToken ct)
        {
            // Same URL as Done; the two requests differ only by their body, where Done carries
            // a="done".
            return Account.PostJson("/api/app/funds.php", new Dictionary<string, object>
            {
                ["amount"] = amount,
                ["via"] = via,
                ["coin"] = coin
            }, ct);
        }

        public static Task<JsonElement?> Done(string cs, CancellationToken ct)
        {
            return Account.PostJson("/api/app/funds.php", new Dictionary<string, object>
            {
                ["a"] = "done",
                ["cs"] = cs
            }, ct);
        }
    }
}
