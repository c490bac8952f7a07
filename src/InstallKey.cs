using System.IO;
using System.Security.Cryptography;

namespace Ixvanor;

/// <summary>
/// The key that ties a sign-in to this computer. It is made once and kept in the security chip
/// (TPM) when there is one, else in the Windows key store of the user, else in a file in the data
/// folder. Sign-in sends its public half, which the site ties the sign-in to.
/// </summary>
public static class InstallKey
{
    const string Name = "Ixvanor install key";
    static readonly object sync = new();
    static ECDsa? key;
    static string where = "";

    static string FilePath => Path.Combine(Paths.Root, "install.key");

    /// <summary>"tpm", "software store" or "file": where the key is kept.</summary>
    public static string Where { get { lock (sync) { Load(); return where; } } }

    /// <summary>The public half, as base64 of its SubjectPublicKeyInfo.</summary>
    public static string Public { get { lock (sync) return Convert.ToBase64String(Load().ExportSubjectPublicKeyInfo()); } }

    static IEnumerable<(CngProvider, string)> Stores()
    {
        yield return (new CngProvider("Microsoft Platform Crypto Provider"), "tpm");
        yield return (CngProvider.MicrosoftSoftwareKeyStorageProvider, "software store");
    }

    static ECDsa Load()
    {
        if (key != null) return key;
        if (OperatingSystem.IsWindows())
            foreach (var (provider, name) in Stores())
            {
                try
                {
                    var k = CngKey.Exists(Name, provider)
                        ? CngKey.Open(Name, provider)
                        : CngKey.Create(CngAlgorithm.ECDsaP256, Name, new CngKeyCreationParameters { Provider = provider });
                    where = name;
                    return key = new ECDsaCng(k);
                }
                catch (CryptographicException ex) { Paths.Log("install key " + name + ": " + ex.Message); }
            }
        var e = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        if (File.Exists(FilePath)) e.ImportPkcs8PrivateKey(File.ReadAllBytes(FilePath), out _);
        else File.WriteAllBytes(FilePath, e.ExportPkcs8PrivateKey());
        where = "file";
        return key = e;
    }

    /// <summary>Deletes the key wherever it is kept; the next use makes a new one.</summary>
    public static void Forget()
    {
        lock (sync)
        {
            key?.Dispose();
            key = null;
            where = "";
            if (OperatingSystem.IsWindows())
                foreach (var (provider, _) in Stores())
                    try { if (CngKey.Exists(Name, provider)) CngKey.Open(Name, provider).Delete(); }
                    catch (CryptographicException) { }
            File.Delete(FilePath);
        }
    }
}
