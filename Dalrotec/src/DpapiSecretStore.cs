/*
 * Keeps one string on disk encrypted with Windows DPAPI in the current-user scope, plus a fixed
 * entropy value, so only the same Windows account can read it back. Save creates the folder and
 * overwrites the file. Load returns null when no file exists. Clear deletes the file and ignores
 * any error.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Dalrotec.Core;

namespace Dalrotec;

/// <summary>
/// Encrypts the session with DPAPI, scoped to this Windows account.
/// </summary>
internal sealed class DpapiSecretStore : ISecretStore
{
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("io.gardefen.dalrotec");
    private readonly string _path;

    public DpapiSecretStore(string path)
    {
        _path = path;
    }

    public string? Load()
    {
        if (!File.Exists(_path))
        {
            return null;
        }
        // Unprotect throws if the file was written under another account or with other entropy,
        // and that exception is not caught here.
        var bytes = ProtectedData.Unprotect(File.ReadAllBytes(_path), Entropy, DataProtectionScope.CurrentUser);
        return Encoding.UTF8.GetString(bytes);
    }

    public void Save(string value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(value), Entropy, DataProtectionScope.CurrentUser);
        File.WriteAllBytes(_path, protectedBytes);
    }

    public void Clear()
    {
        try
        {
            if (File.Exists(_path))
            {
                File.Delete(_path);
            }
        }
        catch
        {
        }
    }
}
