// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which does not exist on
// Linux: the same two static calls, doing AES-GCM with a random 256-bit key kept in a file only the
// current user can read (~/.local/share/ProtectedData/user.key, mode 0600). The optional entropy is
// bound in as associated data, so a blob only opens with the entropy it was made with.
namespace System.Security.Cryptography;

/// <summary>Whose key protects the data: the current user's, the one scope the callers use.</summary>
public enum DataProtectionScope { CurrentUser }

public static class ProtectedData
{
    private const int NonceSize = 12, TagSize = 16;

    private static readonly Lazy<byte[]> Key = new(LoadKey);

    private static string KeyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create),
        "ProtectedData", "user.key");

    /// <summary>Encrypts <paramref name="userData"/>: nonce, tag, then ciphertext.</summary>
    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(userData);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        var nonce = blob.AsSpan(0, NonceSize);
        RandomNumberGenerator.Fill(nonce);
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        return blob;
    }

    /// <summary>Decrypts a blob made by <see cref="Protect"/>; throws <see cref="CryptographicException"/>
    /// when it was made with another key or entropy, or was changed.</summary>
    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        ArgumentNullException.ThrowIfNull(encryptedData);
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is not a protected blob.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key.Value, TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    // The key is made once per user, written aside and moved in whole: a second process racing to
    // make it reads the winner's.
    private static byte[] LoadKey()
    {
        var path = KeyPath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (File.Exists(path)) return File.ReadAllBytes(path);
        var key = RandomNumberGenerator.GetBytes(32);
        var temp = path + "." + Environment.ProcessId + ".tmp";
        using (var file = new FileStream(temp, new FileStreamOptions
        {
            Mode = FileMode.Create, Access = FileAccess.Write,
            UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite,
        }))
            file.Write(key);
        try { File.Move(temp, path); return key; }
        catch (IOException) when (File.Exists(path)) { File.Delete(temp); return File.ReadAllBytes(path); }
    }
}
