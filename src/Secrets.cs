using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Ixvanor;

/// <summary>
/// The sign-in's secrets (the site token, the API key): one file each in the data folder,
/// encrypted for the Windows user with DPAPI. Where DPAPI is not available they live in memory
/// only, for this run.
/// </summary>
public static class Secrets
{
    static readonly Dictionary<string, string> mem = new();

    static string FileOf(string name) => Path.Combine(Directory.CreateDirectory(Path.Combine(Paths.Root, "secrets")).FullName, name + ".bin");

    /// <summary>The secret, "" when there is none or it can't be read.</summary>
    public static string Get(string name)
    {
        lock (mem)
        {
            if (mem.TryGetValue(name, out var v)) return v;
            if (!OperatingSystem.IsWindows()) return "";
            try
            {
                var f = FileOf(name);
                v = File.Exists(f) ? Encoding.UTF8.GetString(ProtectedData.Unprotect(File.ReadAllBytes(f), null, DataProtectionScope.CurrentUser)) : "";
            }
            catch (Exception ex) { Paths.Log("secret " + name + ": " + ex.Message); v = ""; }
            return mem[name] = v;
        }
    }

    public static void Set(string name, string value)
    {
        lock (mem)
        {
            mem[name] = value;
            if (OperatingSystem.IsWindows())
                File.WriteAllBytes(FileOf(name), ProtectedData.Protect(Encoding.UTF8.GetBytes(value), null, DataProtectionScope.CurrentUser));
        }
    }

    public static void Clear(params string[] names)
    {
        lock (mem)
            foreach (var n in names)
            {
                mem[n] = "";
                try { File.Delete(FileOf(n)); } catch (Exception ex) { Paths.Log("secret " + n + ": " + ex.Message); }
            }
    }
}
