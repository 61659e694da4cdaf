using System.Security.Cryptography;
using System.Text;
using TaskPier.Shared;

namespace TaskPier.Core.Settings;

/// <summary>
/// Protects secrets — SMTP password, Teams webhook URL, generic webhook URL —
/// with Windows DPAPI, machine-scoped.
/// </summary>
/// <remarks>
/// Machine-scoped because TaskPier runs unattended as a service account:
/// the identity that wrote settings.json and the identity the service runs
/// as should never have to be the same. The trade-off: the file is only
/// usable on the machine that wrote it. Copying settings.json to another VM
/// leaves the secrets unreadable there, and they read back as missing rather
/// than as an empty password.
/// </remarks>
public sealed class SecretProtector
{
    /// <summary>
    /// Entropy mixed into the DPAPI blobs. Not secret — a guard against "another
    /// application on the same box decrypts these for free". Versioned so it can
    /// be rotated deliberately.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("SOLMEVIO.TaskPier.Settings.v1");

    /// <summary>
    /// Set when the settings file already holds ciphertext but the key to read
    /// it is gone. Once set, refuse to store a new secret rather than write a
    /// file whose other secrets are then unreadable.
    /// </summary>
    public string? StoreRefusal { get; set; }

    /// <summary>
    /// Throws before encrypting when StoreRefusal is set, so no new ciphertext is written next to
    /// secrets that can no longer be read.
    /// </summary>
    public string Protect(string plain)
    {
        if (StoreRefusal is { } refusal)
            throw new InvalidOperationException(refusal);

        // LocalMachine scope means any account on this machine can decrypt; the fixed Entropy is
        // also needed to read the blob back.
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plain), Entropy, DataProtectionScope.LocalMachine);
        return Convert.ToBase64String(cipher);
    }

    /// <returns>null when the value can't be decrypted on this machine.</returns>
    public string? Unprotect(string? protectedValue)
    {
        // Blank or whitespace input is treated as nothing stored, the same as a value that fails
        // to decrypt.
        if (string.IsNullOrWhiteSpace(protectedValue)) return null;
        try
        {
            // Bad base64 throws FormatException and a blob from another machine or entropy throws
            // CryptographicException; both are caught below and return null.
            var plain = ProtectedData.Unprotect(Convert.FromBase64String(protectedValue), Entropy, DataProtectionScope.LocalMachine);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Wrong machine, wrong entropy, or the file was restored from another host.
            return null;
        }
    }

    /// <summary>
    /// Reads a stored secret back out.
    ///
    /// Returns null when the value can't be read: never stored, or a
    /// settings file restored from another machine where DPAPI refuses the
    /// blob. Callers that treat null as "not set" will report a half-configured
    /// destination as misconfigured — the right answer, since nothing can be
    /// delivered with it.
    /// </summary>
    public string? Reveal(SecretField? field)
        => field is null ? null : Unprotect(field.Protected);

    /// <summary>Decides what a write is asking for — see <see cref="SecretField"/>.</summary>
    public static bool IsNewValue(SecretField? incoming)
        => !string.IsNullOrWhiteSpace(incoming?.NewValue);

    /// <summary>
    /// Empties a stored secret, returning whether anything was held to clear.
    /// </summary>
    public static bool Clear(SecretField stored)
    {
        // Reports only whether ciphertext was held; Hint and IsSet are reset regardless so the
        // field is fully empty afterwards.
        var had = stored.Protected is not null;
        stored.Protected = null;
        stored.Hint = null;
        stored.IsSet = false;
        return had;
    }

    public bool Merge(SecretField stored, SecretField? incoming, bool isUrl)
    {
        // Null NewValue leaves the stored secret untouched, while whitespace-only input trims to
        // empty and clears it.
        var value = incoming?.NewValue;
        if (value is null) return false; // untouched — keep as-is

        // Trimming before Protect means surrounding whitespace is never stored and never counts
        // toward the hint.
        value = value.Trim();
        if (value.Length == 0)
            return Clear(stored);

        stored.Protected = Protect(value);
        // Non-URL secrets get the fixed hint "(set)" so nothing of the value appears.
        stored.Hint = isUrl ? UrlHint(value) : "(set)";
        stored.IsSet = true;
        return true;
    }

    /// <summary>
    /// Builds a fresh field for display that carries only IsSet and Hint, never the Protected
    /// ciphertext; the Hint is dropped when no ciphertext is stored.
    /// </summary>
    public static SecretField Mask(SecretField? stored) => new()
    {
        IsSet = !string.IsNullOrEmpty(stored?.Protected),
        Hint = string.IsNullOrEmpty(stored?.Protected) ? null : stored!.Hint,
    };

    /// <summary>"https://teams.example.com/...3f2a" — enough to recognise, not enough to use.</summary>
    public static string UrlHint(string url)
    {
        // A string that is not an absolute URI gets "(set)" instead of a partial echo.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return "(set)";
        var tail = url.Length > 4 ? url[^4..] : "";
        return $"{uri.Scheme}://{uri.Host}/...{tail}";
    }
}
