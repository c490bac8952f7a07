// Stand-in for the Ixvanor site: the library (files, folders, previews, pushes to phones), the
// apps (the library's APKs and the running phones they go to) and the wall of phones.
namespace Ixvanor.Stub;

public static partial class Site
{
    /// <summary>What the library takes: kind, label, extensions, largest file.</summary>
    internal static readonly (string K, string Label, string[] Exts, long Max)[] Kinds =
    {
        ("image", "Photos", ["jpg", "jpeg", "png", "gif", "webp"], 20L << 20),
        ("video", "Videos", ["mp4", "mov", "webm"], 500L << 20),
        ("doc", "Documents", ["pdf", "txt", "csv", "docx", "xlsx"], 50L << 20),
        ("apk", "Apps", ["apk"], 300L << 20),
    };

    static readonly (int Gb, int Cents)[] Packs = { (5, 500), (20, 1500) };

    static void MapFiles(WebApplication app, State st)
    {
        app.MapGet("/api/app/library.php", (HttpContext c, int? prev, int? mjob, int? use) =>
        {
            lock (st.Sync)
            {
                if (prev is { } id)
                {
                    var f = st.Files.FirstOrDefault(x => x.Id == id);
                    return f is { Kind: "image" } ? Results.Bytes(f.Bytes, "image/" + (f.Ext == "jpg" ? "jpeg" : f.Ext)) : Results.NotFound();
                }
                if (mjob != null) return Job(st, use ?? 0);
                return J(Library(st));
            }
        });

        app.MapPost("/api/app/library.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            byte[] data = [];
            if (i.File != null)
            {
                using var ms = new MemoryStream();
                await i.File.CopyToAsync(ms);
                data = ms.ToArray();
            }
            lock (st.Sync) return LibAct(st, i, data);
        });

        app.MapGet("/api/app/apps.php", () =>
        {
            lock (st.Sync)
                return J(new
                {
                    locked = false, can_upload = true, max = Kinds[3].Max, max_text = Size(Kinds[3].Max),
                    mine = st.Files.Where(f => f.Kind == "apk").Select(f => new { id = f.Id, t = f.Name, size = Size(f.Bytes.Length) }),
                    targets = st.Phones.Where(p => p.State == "running")
                        .Select(p => new { ext = p.Ext, name = Phones.Title(p), region = Country(p.Country), phone = p.Name }),
                });
        });

        app.MapGet("/api/app/wall.php", (string? phones, int? file) =>
        {
            lock (st.Sync)
            {
                if (file is { } id)
                    return st.Files.FirstOrDefault(x => x.Id == id && x.Kind == "apk") is { } f
                        ? Results.Bytes(f.Bytes, "application/vnd.android.package-archive") : Results.NotFound();
                var on = (phones ?? "").Split(',').Select(n => st.Phones.FirstOrDefault(p => p.Name == n)).OfType<Phone>().ToList();
                return J(new
                {
                    ok = true, phones = on.Count, can_upload = true, site = "",
                    apps = on.SelectMany(p => p.Packages).Distinct().Select(pk => new
                    {
                        p = pk, t = st.Files.FirstOrDefault(f => f.Package == pk)?.Name ?? pk, i = "",
                        n = on.Count(p => p.Packages.Contains(pk)),
                    }),
                    mine = st.Files.Where(f => f.Kind == "apk").Select(f => new
                    {
                        id = f.Id, t = f.Name, p = "/api/app/wall.php?file=" + f.Id,
                        n = on.Count(p => p.Packages.Contains(f.Package)), sz = Size(f.Bytes.Length),
                    }),
                    ext = st.Phones.Where(p => p.State == "running").ToDictionary(p => p.Name, p => p.Ext),
                });
            }
        });

        app.MapPost("/api/app/wall.php", async (HttpContext c) =>
        {
            var i = await In.Read(c);
            lock (st.Sync)
            {
                // An app taken off the wall: off every phone that has it.
                if (i.Has("app"))
                {
                    var n = st.Phones.Count(p => i["act"] == "remove" && p.Packages.Remove(i["app"]));
                    return J(new { ok = n > 0, error = n > 0 ? "" : "No phone has that app.", done = n, total = n });
                }
                // One command to several phones: each takes it as the phone API's input does, and is done when that says so.
                var to = i.Strs("phones");
                var said = st.Phones.Where(p => to.Contains(p.Name)).Select(p => (p, a: Phones.Input(st, p, i.Json))).ToList();
                var run = said.Where(x => x.a.Status == 200).Select(x => x.p).ToList();
                if (i["op"] == "close_app") run.ForEach(p => p.Packages.Remove(i["package"]));
                return J(new { ok = run.Count > 0, error = run.Count > 0 ? "" : said.Count > 0 ? said[0].a.Said : "None of these phones is running.", done = run.Count, total = to.Count });
            }
        });
    }

    static object Library(State st)
    {
        var used = st.StorageUsed;
        return new
        {
            locked = false, can_upload = true, can_buy = true, accept = string.Join(",", Kinds.SelectMany(k => k.Exts).Select(e => "." + e)),
            files = st.Files.Select(f => new
            {
                id = f.Id, kind = f.Kind, kind_label = Kinds.First(k => k.K == f.Kind).Label, title = Path.GetFileNameWithoutExtension(f.Name),
                name = f.Name, ext = f.Ext, size = Size(f.Bytes.Length), bytes = f.Bytes.LongLength, folder = f.Folder,
                prev = f.Kind == "image", on = f.On, on_text = f.On.Count == 0 ? "" : string.Join(", ", f.On.Select(n => TitleOf(st, n))),
                source_text = "Uploaded", created = Iso(f.Created),
            }),
            folders = st.Folders.Select(d => new { id = d.Id, name = d.Name, n = st.Files.Count(f => f.Folder == d.Id) }),
            phones = st.Phones.Where(p => p.State == "running").Select(p => new { ext = p.Ext, name = Phones.Title(p), phone = p.Name }),
            kinds = Kinds.Select(k => new { k = k.K, label = k.Label, exts = k.Exts, max = k.Max, max_text = Size(k.Max) }),
            packs = Packs.Select(p => new { gb = p.Gb, cents = p.Cents, price = Money(p.Cents) }),
            usage = new
            {
                used_text = Size(used), limit_text = Size(st.StorageLimit), free_text = Size(st.StorageLimit - used),
                pct = (int)(used * 100 / st.StorageLimit),
                counts = Kinds.ToDictionary(k => k.K, k => st.Files.Count(f => f.Kind == k.K)),
            },
        };
    }

    static IResult LibAct(State st, In i, byte[] data)
    {
        IResult No(string e) => J(new { ok = false, error = e });
        var file = st.Files.FirstOrDefault(f => f.Id == i.Int("id"));
        var folder = st.Folders.FirstOrDefault(d => d.Id == i.Int("id"));
        switch (i["a"])
        {
            case "upload":
                var name = Path.GetFileName(i.File?.FileName ?? "");
                var ext = Path.GetExtension(name).TrimStart('.').ToLowerInvariant();
                var kind = Kinds.FirstOrDefault(k => k.Exts.Contains(ext));
                if (name.Length == 0) return No("No file came with the upload.");
                if (kind.K == null) return No($"{ext} files are not taken.");
                if (data.Length > kind.Max) return No($"{kind.Label} go up to {Size(kind.Max)}.");
                if (st.StorageUsed + data.Length > st.StorageLimit) return No("The library is full.");
                var to = st.Folders.Any(d => d.Id == i.Int("folder")) ? i.Int("folder") : 0;
                var nf = new StoredFile { Id = st.Next(), Name = name, Kind = kind.K, Ext = ext, Bytes = data, Folder = to };
                if (nf.Kind == "apk")
                    nf.Package = "com.upload." + new string(Path.GetFileNameWithoutExtension(name).ToLowerInvariant().Where(char.IsLetterOrDigit).ToArray());
                st.Files.Add(nf);
                return J(new { ok = true, ids = new[] { nf.Id } });
            case "delete":
                if (file == null) return No("That file is not in the library.");
                st.Files.Remove(file);
                return J(new { ok = true });
            case "move":
                var into = i.Int("folder");
                if (into != 0 && st.Folders.All(d => d.Id != into)) return No("That folder is gone.");
                var ids = i.Strs("ids").Select(s => int.TryParse(s, out var n) ? n : 0).ToList();
                var moved = st.Files.Where(f => ids.Contains(f.Id)).ToList();
                if (moved.Count == 0) return No("Those files are not in the library.");
                moved.ForEach(f => f.Folder = into);
                return J(new { ok = true });
            case "folder_add":
                if (i["name"].Trim().Length == 0) return No("The folder needs a name.");
                var d2 = new Folder { Id = st.Next(), Name = i["name"].Trim() };
                st.Folders.Add(d2);
                return J(new { ok = true, id = d2.Id });
            case "folder_rename":
                if (folder == null) return No("That folder is gone.");
                if (i["name"].Trim().Length == 0) return No("The folder needs a name.");
                folder.Name = i["name"].Trim();
                return J(new { ok = true });
            case "folder_del":
                if (folder == null) return No("That folder is gone.");
                st.Folders.Remove(folder);
                st.Files.Where(f => f.Folder == folder.Id).ToList().ForEach(f => f.Folder = 0);
                return J(new { ok = true });
            case "buy":
                // Paid from the balance; without the money the order goes on to the funds page.
                var pack = Packs.FirstOrDefault(p => p.Gb == i.Int("pack"));
                if (pack.Gb == 0) return No("There is no such pack.");
                if (st.Nonces.Contains(i["nonce"])) return J(new { ok = true });
                if (st.BalanceCents < pack.Cents)
                    return J(new { ok = false, error = $"The balance is short of {Money(pack.Cents)} - add funds to buy it.",
                        funds = $"/app/funds.php?from=library&amount={(pack.Cents - st.BalanceCents + 99) / 100}" });
                st.Nonces.Add(i["nonce"]);
                st.BalanceCents -= pack.Cents;
                st.ExtraGb += pack.Gb;
                st.Charges.Add(new Charge(DateTime.UtcNow, pack.Cents, $"+{pack.Gb} GB library"));
                return J(new { ok = true });
            case "push":
                var ph = st.PhoneByExt(i["ext"]);
                if (file == null) return No("That file is not in the library.");
                if (ph == null || ph.State != "running") return No("The phone is not running.");
                var job = new PushJob { Id = st.Next(), File = file.Id, Phone = ph.Name };
                st.Pushes.Add(job);
                return J(new { ok = true, use = job.Id });
        }
        return No("Unknown action.");
    }

    /// <summary>A push's progress: it lands after two run steps, if the phone still runs then.</summary>
    static IResult Job(State st, int id)
    {
        var job = st.Pushes.FirstOrDefault(j => j.Id == id);
        if (job == null) return J(new { state = "failed", error = "No such job." });
        if (job.State == "running" && DateTime.UtcNow - job.Started >= TimeSpan.FromMilliseconds(2 * st.StepMs))
        {
            var ph = st.Phones.FirstOrDefault(p => p.Name == job.Phone && p.State == "running");
            var f = st.Files.FirstOrDefault(x => x.Id == job.File);
            if (ph == null || f == null) { job.State = "failed"; job.Error = ph == null ? "The phone stopped." : "The file was deleted."; }
            else
            {
                job.State = "done";
                Land(f, ph);
            }
        }
        return J(new { state = job.State, error = job.Error });
    }

    /// <summary>A library file lands on a phone (a push, or a file sent with a run): an app is installed.</summary>
    internal static void Land(StoredFile f, Phone ph)
    {
        if (!f.On.Contains(ph.Name)) f.On.Add(ph.Name);
        if (f.Package.Length > 0 && !ph.Packages.Contains(f.Package)) ph.Packages.Add(f.Package);
    }
}
