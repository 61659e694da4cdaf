// Stand-in for Windows DPAPI (System.Security.Cryptography.ProtectedData), which throws on other
// systems. Only what SecretProtector calls. One machine-wide key file, readable only by its owner,
// is created on first use; blobs are AES-GCM with the entropy as associated data, so a blob made
// with another key or another entropy fails with CryptographicException, as DPAPI does.
// The key file lies at $TASKPIER_DPAPI_KEY, else under the common application data folder.
namespace System.Security.Cryptography;

public enum DataProtectionScope { CurrentUser, LocalMachine }

public static class ProtectedData
{
    const int NonceSize = 12, TagSize = 16;
    static readonly object Gate = new();

    static string KeyFile => Environment.GetEnvironmentVariable("TASKPIER_DPAPI_KEY") is { Length: > 0 } p
        ? p
        : IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "dpapi-standin", "machine.key");

    public static byte[] Protect(byte[] userData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        var nonce = RandomNumberGenerator.GetBytes(NonceSize);
        var blob = new byte[NonceSize + TagSize + userData.Length];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Encrypt(nonce, userData, blob.AsSpan(NonceSize + TagSize), blob.AsSpan(NonceSize, TagSize), optionalEntropy);
        nonce.CopyTo(blob, 0);
        return blob;
    }

    public static byte[] Unprotect(byte[] encryptedData, byte[]? optionalEntropy, DataProtectionScope scope)
    {
        if (encryptedData.Length < NonceSize + TagSize) throw new CryptographicException("The data is invalid.");
        var plain = new byte[encryptedData.Length - NonceSize - TagSize];
        using var aes = new AesGcm(Key(), TagSize);
        aes.Decrypt(encryptedData.AsSpan(0, NonceSize), encryptedData.AsSpan(NonceSize + TagSize),
            encryptedData.AsSpan(NonceSize, TagSize), plain, optionalEntropy);
        return plain;
    }

    static byte[] Key()
    {
        lock (Gate)
        {
            var file = KeyFile;
            if (IO.File.Exists(file)) return IO.File.ReadAllBytes(file);
            IO.Directory.CreateDirectory(IO.Path.GetDirectoryName(file)!);
            var key = RandomNumberGenerator.GetBytes(32);
            using (var fs = new IO.FileStream(file, new IO.FileStreamOptions
            {
                Mode = IO.FileMode.CreateNew, Access = IO.FileAccess.Write,
                UnixCreateMode = OperatingSystem.IsWindows() ? null : IO.UnixFileMode.UserRead | IO.UnixFileMode.UserWrite
            }))
                fs.Write(key);
            return key;
        }
    }
}
