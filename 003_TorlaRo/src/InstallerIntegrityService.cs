using System.Security.Cryptography;
using System.Text;

namespace TorlaRo;

/// <summary>
/// Keyed tags (HMAC-SHA256, 64 lowercase hex characters) over data within a named domain. The
/// domain is length-prefixed into the MAC input, so a tag made for one domain never verifies in
/// another.
/// </summary>
internal sealed class InstallerIntegrityService
{
    private readonly byte[] authenticationKey;

    public InstallerIntegrityService(byte[] authenticationKey)
    {
        if (authenticationKey.Length != InstallerKeyMaterial.KeyLength)
        {
            throw new ArgumentException("The installer authentication key is invalid.", nameof(authenticationKey));
        }
        this.authenticationKey = authenticationKey.ToArray();
    }

    public string Authenticate(string domain, byte[] data)
    {
        byte[] domainBytes = Encoding.UTF8.GetBytes(domain);
        byte[] input = new byte[sizeof(int) + domainBytes.Length + data.Length];
        System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(input, domainBytes.Length);
        domainBytes.CopyTo(input, sizeof(int));
        data.CopyTo(input, sizeof(int) + domainBytes.Length);
        return Convert.ToHexStringLower(HMACSHA256.HashData(authenticationKey, input));
    }

    public bool Verify(string domain, byte[] data, string authentication)
    {
        byte[] expected = Encoding.ASCII.GetBytes(Authenticate(domain, data));
        byte[] actual = Encoding.UTF8.GetBytes(authentication ?? string.Empty);
        return CryptographicOperations.FixedTimeEquals(expected, actual);
    }
}
