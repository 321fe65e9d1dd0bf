using System.Security.Cryptography;
using System.Text;

namespace lornenix.Services;

/// <summary>
/// Stores the cloud access token on disk encrypted with Windows DPAPI, scoped to
/// the current Windows user. Even if the file leaks, it cannot be decrypted by
/// another user or machine. Storage error → treated as "no cloud session".
/// </summary>
public sealed class DpapiTokenStore : ICloudTokenStore
{
    private readonly string _path;

    public DpapiTokenStore(string folder)
    {
        Directory.CreateDirectory(folder);
        _path = Path.Combine(folder, "cloud.session");
    }

    /// <summary>
    /// Save and Load must use the same entropy bytes. Changing this value makes existing files fail
    /// to decrypt, and Load then reports no session.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("com.elvito.smartserver.cloud");

    public string? Load()
    {
        if (!File.Exists(_path)) return null;
        try
        {
            var protectedBytes = File.ReadAllBytes(_path);
            var bytes = ProtectedData.Unprotect(protectedBytes, Entropy, DataProtectionScope.CurrentUser);
            var value = Encoding.UTF8.GetString(bytes);
            // A stored empty token is treated the same as having no session.
            return value.Length == 0 ? null : value;
        }
        catch (CryptographicException)
        {
            return null; // saved by another user/machine — treat as logged out
        }
    }

    public void Save(string token)
    {
        var bytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), Entropy, DataProtectionScope.CurrentUser);
        // Replaces any token file that was already there.
        File.WriteAllBytes(_path, bytes);
    }

    public void Delete()
    {
        if (File.Exists(_path)) File.Delete(_path);
    }
}
