using System.Security.Cryptography;
using System.Text;

namespace TorlaRo;

/// <summary>
/// An encrypted value as kept in a journal: AES-GCM nonce, ciphertext and tag, each base64.
/// </summary>
internal sealed class ProtectedInstallerValue
{
    public string Nonce { get; init; } = string.Empty;

    public string Ciphertext { get; init; } = string.Empty;

    public string Tag { get; init; } = string.Empty;
}

/// <summary>
/// Encrypts captured secret values with AES-GCM. The purpose is the associated data, so a value
/// only decrypts under the purpose it was protected with.
/// </summary>
internal sealed class InstallerSecretProtector : IInstallerSecretProtector
{
    private const string PurposeDomain = "elrolix-apm-installer-secret:v1\0";
    private const int NonceLength = 12;
    private const int TagLength = 16;
    private readonly byte[] encryptionKey;

    public InstallerSecretProtector(byte[] encryptionKey)
    {
        // Only a key of exactly InstallerKeyMaterial.KeyLength bytes is accepted.
        if (encryptionKey.Length != InstallerKeyMaterial.KeyLength)
        {
            throw new ArgumentException("The installer encryption key is invalid.", nameof(encryptionKey));
        }
        // Copied, so later changes to the caller's array do not reach this instance.
        this.encryptionKey = encryptionKey.ToArray();
    }

    public ProtectedInstallerValue Protect(string value, string purpose)
    {
        byte[] plaintext = Encoding.UTF8.GetBytes(value);
        // A fresh random 12-byte nonce for every call. Under AES-GCM, reusing a nonce with the
        // same key exposes the plaintexts.
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceLength);
        // GCM ciphertext is as long as the plaintext; an empty value yields an empty ciphertext.
        byte[] ciphertext = new byte[plaintext.Length];
        byte[] tag = new byte[TagLength];
        using (AesGcm aes = new(encryptionKey, TagLength))
        {
            aes.Encrypt(nonce, plaintext, ciphertext, tag, AssociatedData(purpose));
        }
        return new ProtectedInstallerValue
        {
            Nonce = Convert.ToBase64String(nonce),
            Ciphertext = Convert.ToBase64String(ciphertext),
            Tag = Convert.ToBase64String(tag)
        };
    }

    public string Unprotect(ProtectedInstallerValue value, string purpose)
    {
        try
        {
            byte[] nonce = Convert.FromBase64String(value.Nonce);
            byte[] ciphertext = Convert.FromBase64String(value.Ciphertext);
            byte[] tag = Convert.FromBase64String(value.Tag);
            byte[] plaintext = new byte[ciphertext.Length];
            using AesGcm aes = new(encryptionKey, TagLength);
            // Throws on a tag mismatch, which includes a wrong purpose, so no plaintext is
            // returned.
            aes.Decrypt(nonce, ciphertext, tag, plaintext, AssociatedData(purpose));
            return Encoding.UTF8.GetString(plaintext);
        }
        catch (Exception exception) when (exception is FormatException or ArgumentException or CryptographicException)
        {
            throw new InvalidDataException("A protected installer value is invalid for its purpose.", exception);
        }
    }

    /// <summary>
    /// Purpose "x" authenticates as the UTF-8 bytes of PurposeDomain followed by "x".
    /// </summary>
    private static byte[] AssociatedData(string purpose) => Encoding.UTF8.GetBytes(PurposeDomain + purpose);
}
