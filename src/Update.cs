using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;

namespace Ixvanor
{
    /// <summary>
    /// The in-app updater.
    ///
    /// We download our own setup .exe and run it silently, but only after
    /// proving that it is the build we published:
    ///
    ///   1. SHA-256 of the file against the `sha256` field the update check
    ///      returned.
    ///   2. Authenticode signature, checked by WinVerifyTrust on the handle
    ///      the file is held through, with the signer's subject and EKU
    ///      matched against our publisher identity.
    ///   3. Nothing in the certificate table but the signature and zero
    ///      padding, and nothing after it.
    ///   4. The version resource names our installer and the offered version.
    ///
    /// All must pass before the file may be run, and a failure is logged and
    /// leaves the install untouched.
    /// </summary>
    public static class Update
    {
        /// <summary>Never larger than this.</summary>
        public const long MaxBytes = 300L * 1024 * 1024;

        // What the installer's signing certificate is checked to be.
        private const string Publisher = "Example Publisher Inc";
        private const string PublisherCity = "Springfield";
        private const string PublisherState = "Example State";
        private const string PublisherCountry = "US";
        private const string PublisherEku = "PLACEHOLDER_PUBLISHER_EKU_OID";

        private const string SetupDescription = "Ixvanor Setup";
        private const string ProductName = "Ixvanor";

        private const uint WTD_UI_NONE = 2;
        private const uint WTD_REVOKE_WHOLECHAIN = 1;
        private const uint WTD_CHOICE_FILE = 1;
        private const uint WTD_STATEACTION_VERIFY = 1;
        private const uint WTD_STATEACTION_CLOSE = 2;
        private const uint WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT = 0x80;
        private const uint WTD_DISABLE_MD2_MD4 = 0x2000;

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern int WinVerifyTrust(nint hwnd, ref Guid action, ref WINTRUST_DATA data);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern nint WTHelperProvDataFromStateData(nint hStateData);

        [DllImport("wintrust.dll", ExactSpelling = true)]
        private static extern nint WTHelperGetProvSignerFromChain(
            nint pProvData, uint idxSigner, [MarshalAs(UnmanagedType.Bool)] bool fCounterSigner, uint idxCounterSigner);

        private static readonly Guid ActionGenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        /// <summary>
        /// The version we actually are, which is what the server is asked to
        /// compare us against. Dotted versions with numeric parts, compared
        /// part-wise - no string comparison anywhere, see <see cref="Cmp"/>.
        /// </summary>
        public static string Current { get => Paths.Version; }

        public static event Action? Changed;

        /// <summary>The newest update anyone has told us about, or null.</summary>
        public static Info? Available { get; private set; }

        /// <summary>When <see cref="Available"/> was last asked for.</summary>
        public static DateTime CheckedAt { get; private set; }

        // PooledConnectionLifetime recycles connections so a changed network
        // is picked up.
        //
        // Two clients rather than one: the check wants to give up fast, the
        // download wants much longer.
        private static readonly HttpClient Http = MakeHttp(TimeSpan.FromSeconds(30));
        private static readonly HttpClient Dl = MakeHttp(TimeSpan.FromMinutes(30));

        private static HttpClient MakeHttp(TimeSpan timeout)
        {
            // Redirects are followed automatically, at most five. Where they end is judged
            // afterwards by FinalBad.
            var c = new HttpClient(new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(5),
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5,
            })
            { Timeout = timeout };
            c.DefaultRequestHeaders.UserAgent.ParseAdd(
                $"Ixvanor/{Paths.Version} ({Account.OsName})");
            return c;
        }

        public static string Dir => Directory.CreateDirectory(
            Path.Combine(Paths.Root, "updates")).FullName;
        public static bool Dry => false;
        public static bool Now => false;

        // IXVANOR_SERVER, when set, points the check at that server.
        private static string Endpoint =>
            Environment.GetEnvironmentVariable("IXVANOR_SERVER") is { Length: > 0 } s ? s.TrimEnd('/') + "/api/app/update.php?" :
            "https://updates.example/api/app/update.php?";

        // A bare dotted version, 1-4 parts of digits.
        public static int[]? Ver(string? s)
        {
            // At most five digits per part keeps int.Parse well inside int range (99999 at most),
            // so it cannot throw on a string that passed the pattern.
            if (s == null || !Regex.IsMatch(s.Trim(), @"^\d{1,5}(\.\d{1,5}){0,3}$")) return null;
            var p = s.Trim().Split('.').Select(int.Parse).ToList();
            while (p.Count < 4) p.Add(0);
            return p.ToArray();
        }

        /// <summary>&lt;0 if a is older than b, 0 if equal, &gt;0 if newer. An unreadable version sorts below every readable one.</summary>
        public static int Cmp(string? a, string? b)
        {
            var x = Ver(a);
            var y = Ver(b);
            // An unreadable side counts as 0 and a readable one as 1, so Cmp("x", "1.0") is 0 - 1
            // = -1 and two unreadable versions compare equal.
            if (x == null || y == null) return (x == null ? 0 : 1) - (y == null ? 0 : 1);
            for (var i = 0; i < 4; i++) if (x[i] != y[i]) return x[i].CompareTo(y[i]);
            return 0;
        }

        /// <summary>
        /// Where an update may be fetched from: our own HTTPS, or our release
        /// folder on GitHub. Anything else is refused before it opens.
        /// </summary>
        private static string? UrlBad(string url)
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var u)) return "not a url";
            if (u.Scheme != Uri.UriSchemeHttps) return $"scheme {u.Scheme}";
            // Only the scheme's default port, 443 for HTTPS, is allowed.
            if (!u.IsDefaultPort) return $"port {u.Port}";
            if (u.UserInfo.Length > 0) return "userinfo";
            // IdnHost gives the punycode form, so comparisons are plain ASCII.
            var host = u.IdnHost.ToLowerInvariant();
            // The domain itself and any subdomain are accepted. The leading dot stops look-alike
            // hosts that merely end in the name.
            if (host == "updates.example" || host.EndsWith(".updates.example")) return null;
            // The path test is ordinal and case-sensitive.
            if (host == "github.com" && u.AbsolutePath.StartsWith(
                    "/Ixvanor-Android/", StringComparison.Ordinal)) return null;
            return $"host {host}";
        }

        /// <summary>
        /// Where a requested download ended up after redirects, or why it was
        /// refused. A GitHub release may hand over to its content host.
        /// </summary>
        private static string? FinalBad(Uri start, Uri? final)
        {
            // No redirect happened, or none was reported. The start URL already passed UrlBad in
            // Download.
            if (final == null || final == start) return null;
            if (UrlBad(final.AbsoluteUri) == null) return null;
            var host = final.IdnHost.ToLowerInvariant();
            // A content-host hop is accepted only when the download began at github.com, and only
            // over HTTPS on the default port.
            if (start.IdnHost.Equals("github.com", StringComparison.OrdinalIgnoreCase)
                && final.Scheme == Uri.UriSchemeHttps
                && final.IsDefaultPort
                && host.EndsWith(".githubusercontent.com")) return null;
            return $"redirected to {final.Scheme}://{host}";
        }

        /// <summary>
        /// Ask the server whether there is something newer. Never throws -
        /// being unable to look is not worth anyone's startup.
        /// </summary>
        public static async Task<Info?> Check(CancellationToken ct = default)
        {
            try
            {
                var url = Endpoint + "v=" + Uri.EscapeDataString(Current)
                    + "&os=" + Account.Os;
                using var r = await Http.GetAsync(url, ct);
                var raw = await r.Content.ReadAsStringAsync(ct);
                // Set on any response, even a failed status, but not when the request throws.
                CheckedAt = DateTime.Now;
                if (!r.IsSuccessStatusCode)
                {
                    Paths.Log($"update check: HTTP {(int)r.StatusCode}");
                    // On failure the previous offer stays. A valid reply offering nothing clears
                    // it through Set(null).
                    return Available;
                }

                using var doc = JsonDocument.Parse(raw);
                var el = doc.RootElement;
                Info? got = null;
                if (Bool(el, "ok") && Bool(el, "update"))
                {
                    var u = new Info(
                        Str(el, "version"),
                        Str(el, "url"),
                        Str(el, "sha256").ToLowerInvariant(),
                        el.TryGetProperty("size", out var sz) && sz.TryGetInt64(out var n) ? n : 0,
                        Str(el, "notes"),
                        Ver(Str(el, "min_version")) != null
                            && Cmp(Current, Str(el, "min_version")) < 0);
                    // Logged even when unusable: "no update" and "the site
                    // offered one we could not use" look identical otherwise.
                    if (Cmp(u.Version, Current) <= 0)
                        Paths.Log($"update check: site offers {u.Version}, we are {Current} - ignored");
                    else if (!Regex.IsMatch(u.Sha256, "^[0-9a-f]{64}$") || u.Size <= 0 || u.Size > MaxBytes)
                        Paths.Log($"update check: bad sha256/size for {u.Version} ({u.Size})");
                    else
                    {
                        var why = UrlBad(u.Url);
                        if (why != null) Paths.Log($"update check: url refused ({why})");
                        else got = u;
                    }
                }
                Set(got);
                if (got != null) Paths.Log($"update check: {Current} -> {got.Version} available");
                return got;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return Available; }
            catch (Exception e)
            {
                Paths.Log($"update check: {e.GetType().Name} {e.Message}");
                return Available;
            }
        }

        private static void Set(Info? u)
        {
            var was = Available;
            Available = u;
            // Subscribers hear only of a change in version or URL, not of a repeated identical
            // offer.
            if (was?.Version != u?.Version || was?.Url != u?.Url) Changed?.Invoke();
        }

        private static string Str(JsonElement e, string k) =>
            e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

        private static bool Bool(JsonElement e, string k) =>
            e.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.True;

        // ---- download + verify -------------------------------------------

        public sealed record Info(string Version, string Url, string Sha256, long Size, string Notes, bool Required);

        public enum Result { Started, DryRun, DownloadFailed, VerifyFailed }

        /// <summary>
        /// Download, prove, and (unless dry) run. Reports the download as
        /// 0..1; verification is quick and has no progress.
        /// </summary>
        public static async Task<Result> Install(Info u, IProgress<double> progress, CancellationToken ct = default)
        {
            // Cancellation by the caller is not a failure, so it propagates instead of becoming
            // DownloadFailed.
            string path;
            try { path = await Download(u, progress, ct); }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { throw; }
            catch (Exception e)
            {
                Paths.Log($"update download: {e.Message}");
                return Result.DownloadFailed;
            }

            // Hold the file open before hashing anything and until the
            // installer has started, so no one can write or delete it between
            // the checks and the run.
            FileStream hold;
            try
            {
                // FileShare.Read lets the installer itself be opened for execution, while nobody
                // may write or delete the file until hold is disposed.
                hold = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            }
            catch (Exception e)
            {
                Paths.Log($"update verify: open {e.Message}");
                TryDelete(path);
                return Result.VerifyFailed;
            }

            string? why;
            try { why = Verify(hold, path, u); }
            catch (Exception e) { why = $"exception {e.GetType().Name} {e.Message}"; }
            if (why != null)
            {
                Paths.Log($"update verify: REJECTED {Path.GetFileName(path)} ({u.Version}): {why}");
                hold.Dispose();
                TryDelete(path);
                return Result.VerifyFailed;
            }

            Paths.Log($"update verify: ok {Path.GetFileName(path)} {u.Version} sha256={u.Sha256} signer=\"{Publisher}\"");

            var log = Path.Combine(Dir, "install.log");
            string[] args = { "/VERYSILENT", "/SUPPRESSMSGBOXES", "/NORESTART", "/CLOSEAPPLICATIONS", "/RELAUNCH=1", "/LOG=" + log };

            if (Dry)
            {
                Paths.Log($"update: would run \"{path}\" {string.Join(" ", args)}");
                hold.Dispose();
                return Result.DryRun;
            }

            try
            {
                var psi = new ProcessStartInfo(path)
                {
                    UseShellExecute = false,
                    WorkingDirectory = Dir,
                };
                foreach (var a in args) psi.ArgumentList.Add(a);
                // The installer starts while the file is still held. The hold is released only
                // after Start returns.
                Process.Start(psi);
                Paths.Log($"update: started installer {u.Version}");
                hold.Dispose();
                return Result.Started;
            }
            catch (Exception e)
            {
                Paths.Log($"update: start {e.Message}");
                hold.Dispose();
                // A start failure leaves the verified file in place. Sweep removes it later.
                return Result.VerifyFailed;
            }
        }

        /// <summary>
        /// The installer, downloaded to a .part file and moved into its
        /// final name only once it has exactly the promised size.
        /// </summary>
        private static async Task<string> Download(Info u, IProgress<double> progress, CancellationToken ct)
        {
            var why = UrlBad(u.Url);
            if (why != null) throw new InvalidOperationException($"url refused: {why}");
            if (Ver(u.Version) == null) throw new InvalidOperationException("bad version");
            if (u.Size <= 0 || u.Size > MaxBytes) throw new InvalidOperationException($"bad size {u.Size}");

            var start = new Uri(u.Url);
            var dst = Path.Combine(Dir, $"Ixvanor-Setup-{u.Version}.exe");
            var part = dst + ".part";

            // Both the partial and the final file are removed first, so a stale file cannot pass
            // for this download.
            TryDelete(part);
            TryDelete(dst);

            // ResponseHeadersRead so the body is streamed, not buffered whole.
            var r = await Dl.GetAsync(start, HttpCompletionOption.ResponseHeadersRead, ct);
            try
            {
                var why2 = FinalBad(start, r.RequestMessage?.RequestUri);
                if (why2 != null) throw new InvalidOperationException(why2);
                if (!r.IsSuccessStatusCode)
                    throw new InvalidOperationException($"HTTP {(int)r.StatusCode}");
                // A declared length that differs is refused before any byte is written. Without
                // the header, the byte count below decides.
                if (r.Content.Headers.ContentLength is long len && len != u.Size)
                    throw new InvalidOperationException($"length {len} != {u.Size}");
                try
                {
                    await using (var src = await r.Content.ReadAsStreamAsync(ct))
                    await using (var f = new FileStream(part, new FileStreamOptions
                               {
                                   Mode = FileMode.Create,
                                   Access = FileAccess.Write,
                                   Share = FileShare.None,
                                   BufferSize = 65536,
                                   Options = FileOptions.Asynchronous,
                               }))
                    {
                        var buf = new byte[65536];
                        long got = 0;
                        var lastMs = DateTime.MinValue;
                        int n;
                        while ((n = await src.ReadAsync(buf, ct)) > 0)
                        {
                            got += n;
                            // Checked before writing, so the .part file never grows beyond Size.
                            if (got > u.Size) throw new InvalidOperationException("more bytes than promised");
                            await f.WriteAsync(buf.AsMemory(0, n), ct);
                            // Progress is reported at most every 200 ms. DateTime.MinValue makes
                            // the first chunk report at once.
                            if ((DateTime.Now - lastMs).TotalMilliseconds > 200)
                            {
                                lastMs = DateTime.Now;
                                progress?.Report((double)got / u.Size);
                            }
                        }
                        // A short body throws here, and the catch deletes the .part file.
                        if (got != u.Size) throw new InvalidOperationException($"got {got} of {u.Size} bytes");
                    }
                    progress?.Report(1);
                    // Overwrite is allowed because dst was deleted above but may have reappeared
                    // since.
                    File.Move(part, dst, true);
                    return dst;
                }
                catch
                {
                    // A half-written installer is worse than none.
                    TryDelete(part);
                    throw;
                }
            }
            finally
            {
                r.Dispose();
            }
        }

        /// <summary>
        /// All the checks on the downloaded file, using the handle it is held
        /// through. null when it is safe to run.
        /// </summary>
        private static string? Verify(FileStream hold, string path, Info u)
        {
            // Size is checked again through the held handle, since the file could change between
            // the move and the open.
            if (hold.Length != u.Size) return $"size {hold.Length} != {u.Size}";

            // 1. Is it our file (SHA-256).
            hold.Position = 0;
            // Lowercase hex matches Sha256, which Check lowercased. FixedTimeEquals returns false
            // when the lengths differ.
            var got = Convert.ToHexString(SHA256.HashData(hold)).ToLowerInvariant();
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.ASCII.GetBytes(got),
                    System.Text.Encoding.ASCII.GetBytes(u.Sha256)))
                return $"sha256 mismatch: file {got}, site {u.Sha256}";

            // 2. Is it signed by us (Authenticode).
            var why = Signature(hold, path);
            if (why != null) return why;

            // 2b. Nothing but the signature and its zero padding may follow
            // the image.
            why = CertTail(hold);
            if (why != null) return why;

            // 3. Is it our installer (version resource), and a newer one.
            var fv = FileVersionInfo.GetVersionInfo(path);
            if ((fv.ProductName ?? "").Trim() != ProductName)
                return $"product \"{(fv.ProductName ?? "").Trim()}\" is not Ixvanor";
            if ((fv.FileDescription ?? "").Trim() != SetupDescription)
                return "the file is not the Ixvanor installer";
            var fileVer = FileVer(fv);
            if (fileVer == null) return "no version in the file";
            // The file must be newer than us and also exactly the version offered. A version that
            // parses but differs fails the second test.
            if (Cmp(fileVer, Current) <= 0)
                return $"file version {fileVer} is not newer than {Current}";
            if (Cmp(fileVer, u.Version) != 0)
                return $"file version {fileVer} != offered {u.Version}";
            return null;
        }

        /// <summary>
        /// The numeric file version; falls back to ProductVersion when the
        /// numeric parts are all zero.
        /// </summary>
        private static string? FileVer(FileVersionInfo fv)
        {
            // A sum above zero means at least one numeric part is set. Otherwise the
            // ProductVersion string is used, if it parses.
            if (fv.FileMajorPart + fv.FileMinorPart + fv.FileBuildPart + fv.FilePrivatePart > 0)
                return $"{fv.FileMajorPart}.{fv.FileMinorPart}.{fv.FileBuildPart}.{fv.FilePrivatePart}";
            var pv = (fv.ProductVersion ?? "").Trim();
            return Ver(pv) != null ? pv : null;
        }

        // ---- Authenticode -------------------------------------------------

        /// <summary>
        /// WinVerifyTrust on the held handle, revocation checked over the
        /// whole chain except the root, then the signer certificate matched
        /// against our publisher identity.
        /// </summary>
        private static string? Signature(FileStream hold, string path)
        {
            var pinned = Marshal.StringToHGlobalUni(path);
            var fi = new WINTRUST_FILE_INFO
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_FILE_INFO>(),
                pcwszFilePath = pinned,
                hFile = hold.SafeFileHandle.DangerousGetHandle(),
            };
            var file = Marshal.AllocHGlobal(Marshal.SizeOf<WINTRUST_FILE_INFO>());
            // The block is freshly allocated, so there is no old structure to delete.
            Marshal.StructureToPtr(fi, file, false);

            var wd = new WINTRUST_DATA
            {
                cbStruct = (uint)Marshal.SizeOf<WINTRUST_DATA>(),
                dwUIChoice = WTD_UI_NONE,
                fdwRevocationChecks = WTD_REVOKE_WHOLECHAIN,
                dwUnionChoice = WTD_CHOICE_FILE,
                pFile = file,
                dwStateAction = WTD_STATEACTION_VERIFY,
                dwProvFlags = WTD_REVOCATION_CHECK_CHAIN_EXCLUDE_ROOT | WTD_DISABLE_MD2_MD4,
            };
            var action = ActionGenericVerifyV2;
            // -1 as the window handle tells WinVerifyTrust there is no interactive user, so it
            // never prompts.
            var hwnd = new IntPtr(-1);
            try
            {
                var rc = WinVerifyTrust(hwnd, ref action, ref wd);
                if (rc != 0) return $"signature not valid: WinVerifyTrust 0x{rc:X8}{TrustName(rc)}";

                var prov = WTHelperProvDataFromStateData(wd.hWVTStateData);
                var signer = prov == IntPtr.Zero ? IntPtr.Zero : WTHelperGetProvSignerFromChain(prov, 0, false, 0);
                if (signer == IntPtr.Zero) return "signature: no signer in the verified state";
                // CRYPT_PROVIDER_SGNR: csCertChain at 12, pasCertChain at 16.
                if (Marshal.ReadInt32(signer, 12) < 1) return "signature: empty signer chain";
                var chain = Marshal.ReadIntPtr(signer, 16);
                // CRYPT_PROVIDER_CERT: pCert after cbStruct.
                var certCtx = chain == IntPtr.Zero ? IntPtr.Zero : Marshal.ReadIntPtr(chain, IntPtr.Size);
                if (certCtx == IntPtr.Zero) return "signature: no signer certificate";
                // The certificate is built from the context while the verify state is still open,
                // before the finally closes it.
                using var cert = new X509Certificate2(certCtx);
                return Signer(cert);
            }
            finally
            {
                // The close call frees the state the verify call left in hWVTStateData. It runs
                // even when verification failed or returned early.
                wd.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(hwnd, ref action, ref wd);
                Marshal.FreeHGlobal(file);
                Marshal.FreeHGlobal(pinned);
                // Keeps the stream and its handle alive until the native calls that use the raw
                // handle are done.
                GC.KeepAlive(hold);
            }
        }

        /// <summary>
        /// The certificate table must end the file, and every entry in it must
        /// be a DER block followed by nothing but zero padding to the next
        /// 8-byte boundary.
        /// </summary>
        private static string? CertTail(FileStream hold)
        {
            var length = hold.Length;
            var head = new byte[4096];
            var read = RandomAccess.Read(hold.SafeFileHandle, head, 0);
            if (read < 64 || head[0] != (byte)'M' || head[1] != (byte)'Z') return "not a PE file";
            var pe = BitConverter.ToInt32(head, 60);
            // The bound reaches past all 16 data directories of either header kind, so every read
            // below stays inside the bytes actually read.
            if (pe < 0 || pe + 24 + 96 + 128 > read || BitConverter.ToUInt32(head, pe) != 0x4550) return "not a PE file";
            var optional = pe + 24;
            // The optional header's magic 0x20B marks PE32+, whose data directories start 112
            // bytes in rather than 96. The certificate table is directory 4, 8 bytes each, hence
            // the +32.
            var dirs = optional + (BitConverter.ToUInt16(head, optional) == 0x20B ? 112 : 96);
            // This directory entry holds a file offset, not an RVA, so it is compared directly
            // with the file length.
            long tableAt = BitConverter.ToUInt32(head, dirs + 32);
            long tableSize = BitConverter.ToUInt32(head, dirs + 32 + 4);
            if (tableAt == 0 || tableSize == 0) return "no certificate table";
            // The table must end exactly at end of file. Any appended bytes are refused here,
            // before the entries are walked.
            if (tableAt + tableSize != length) return $"data after the certificate table ({length - tableAt - tableSize} bytes)";

            for (var pos = tableAt; pos < length;)
            {
                var entry = new byte[16];
                if (length - pos < 16 || RandomAccess.Read(hold.SafeFileHandle, entry, pos) != 16)
                    return "truncated certificate entry";
                long entryLength = BitConverter.ToUInt32(entry, 0);
                if (entryLength < 16 || pos + entryLength > length) return "bad certificate entry length";
                if (entry[8] != 0x30) return "certificate entry is not DER";

                long derLength, derHeader;
                if (entry[9] < 0x80)
                {
                    derLength = entry[9];
                    derHeader = 2;
                }
                else
                {
                    var count = entry[9] & 0x7F;
                    if (count < 1 || count > 4) return "bad DER length";
                    derLength = 0;
                    // At most four length bytes keeps derLength within 32 bits, so the sums below
                    // cannot overflow a long.
                    for (var i = 0; i < count; i++) derLength = derLength << 8 | entry[10 + i];
                    derHeader = 2 + count;
                }

                // The 8 skips the entry header (length, revision, type). entry[8] is the first
                // byte of the signature blob, and 0x30 is a DER SEQUENCE.
                var derEnd = pos + 8 + derHeader + derLength;
                // Entries are aligned to 8 bytes. An entry of length 1234 is followed by the next
                // one at pos + 1240.
                var next = pos + ((entryLength + 7) & ~7L);
                if (derEnd > pos + entryLength || next > length) return "DER block longer than its entry";

                // Everything from the end of the DER block to the aligned next entry must be zero.
                // That leaves no room to hide data inside the table.
                var pad = new byte[next - derEnd];
                if (pad.Length != 0
                    && (RandomAccess.Read(hold.SafeFileHandle, pad, derEnd) != pad.Length || pad.Any(b => b != 0)))
                    return "non-zero bytes in the signature padding";
                pos = next;
            }
            return null;
        }

        /// <summary>
        /// The signer's subject must name our publisher exactly once in each
        /// of O, CN, L, ST and C, and the certificate must carry our EKU.
        /// </summary>
        private static string? Signer(X509Certificate2 cert)
        {
            var org = new List<string>();
            var common = new List<string>();
            var city = new List<string>();
            var state = new List<string>();
            var country = new List<string>();
            foreach (var rdn in cert.SubjectName.EnumerateRelativeDistinguishedNames(true))
            {
                // Multi-valued RDNs are ignored, so they never count toward a name or the
                // exactly-once rule.
                if (rdn.HasMultipleElements) continue;
                var type = rdn.GetSingleElementType().Value;
                var value = rdn.GetSingleElementValue() ?? "";
                if (type == "2.5.4.10") org.Add(value);
                else if (type == "2.5.4.3") common.Add(value);
                else if (type == "2.5.4.7") city.Add(value);
                else if (type == "2.5.4.8") state.Add(value);
                else if (type == "2.5.4.6") country.Add(value);
            }
            // Each attribute must occur exactly once with an exact, case-sensitive value. A second
            // O or CN fails even when both match.
            var named = org.Count == 1 && org[0] == Publisher
                && common.Count == 1 && common[0] == Publisher
                && city.Count == 1 && city[0] == PublisherCity
                && state.Count == 1 && state[0] == PublisherState
                && country.Count == 1 && country[0] == PublisherCountry;

            var eku = false;
            foreach (X509Extension ext in cert.Extensions)
            {
                if (ext is X509EnhancedKeyUsageExtension usage)
                    foreach (Oid oid in usage.EnhancedKeyUsages)
                        if (oid.Value == PublisherEku) eku = true;
            }

            // The wording differs so the log tells a wrong name apart from a right name without
            // the EKU.
            if (named && eku) return null;
            if (named) return "the certificate does not carry our publisher identity";
            return $"publisher \"{cert.Subject}\" is not {Publisher}";
        }

        /// <summary>
        /// Cast unchecked so the negative HRESULT matches the hex constants below.
        /// </summary>
        private static string TrustName(int rc) => unchecked((uint)rc) switch
        {
            0x800B0100 => " (no signature)",
            0x80096010 => " (bad digest: file changed after signing)",
            0x800B0109 => " (untrusted root)",
            0x800B0101 => " (certificate expired, no timestamp)",
            0x800B010C => " (certificate revoked)",
            0x800B010E => " (revocation check failed)",
            0x800B0111 => " (explicitly distrusted)",
            0x800B0004 => " (subject not trusted)",
            0x80092009 => " (not a signed file)",
            _ => "",
        };

        /// <summary>Removes leftover installers and partial downloads.</summary>
        public static void Sweep()
        {
            try
            {
                // Every .exe and .part in the updates folder is removed, whatever its version.
                foreach (var f in Directory.GetFiles(Dir))
                    if (f.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)
                        || f.EndsWith(".part", StringComparison.OrdinalIgnoreCase))
                        TryDelete(f);
            }
            catch (Exception e)
            {
                Paths.Log($"update sweep: {e.Message}");
            }
        }

        private static void TryDelete(string f)
        {
            try
            {
                // Failures are only logged, so cleanup never turns into an exception for the
                // caller.
                if (File.Exists(f)) File.Delete(f);
            }
            catch (Exception e)
            {
                Paths.Log($"update: delete {Path.GetFileName(f)}: {e.Message}");
            }
        }

        private struct WINTRUST_DATA
        {
            public uint cbStruct;
            public nint pPolicyCallbackData;
            public nint pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public nint pFile;
            public uint dwStateAction;
            public nint hWVTStateData;
            public nint pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public nint pSignatureSettings;
        }

        private struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            public nint pcwszFilePath;
            public nint hFile;
            public nint pgKnownSubject;
        }
    }
}
