using System.Security.Cryptography;
using System.Text.Json;

namespace TorlaRo;

/// <summary>
/// The machine's installer keys: one signs journals, snapshots and outcomes, the other encrypts
/// captured secret values. Both are 32 bytes.
/// </summary>
internal sealed class InstallerKeyMaterial
{
    public const int KeyLength = 32;

    public byte[] AuthenticationKey { get; init; } = [];

    public byte[] EncryptionKey { get; init; } = [];
}

/// <summary>
/// Keeps the key material in one private file, created with fresh random keys on first use and
/// never replaced afterwards, since journals and outcomes signed with it must stay verifiable.
/// </summary>
internal sealed class InstallerKeyMaterialStore
{
    private const string FileName = "installer-keys.json";
    private readonly ProtectedAtomicFileStore store;

    public InstallerKeyMaterialStore(ProtectedAtomicFileStore store)
    {
        this.store = store;
    }

    public InstallerKeyMaterial GetOrCreate()
    {
        byte[]? existing = store.TryRead(FileName);
        if (existing == null)
        {
            InstallerKeyMaterial created = new()
            {
                AuthenticationKey = RandomNumberGenerator.GetBytes(InstallerKeyMaterial.KeyLength),
                EncryptionKey = RandomNumberGenerator.GetBytes(InstallerKeyMaterial.KeyLength)
            };
            if (store.TryCreate(FileName, JsonSerializer.SerializeToUtf8Bytes(created, ProtectedAtomicFileStore.JsonOptions)))
            {
                return created;
            }
            // Another helper process created the keys first; theirs are the machine's keys.
            existing = store.TryRead(FileName)
                ?? throw new InvalidDataException("The installer key material disappeared while it was created.");
        }

        InstallerKeyMaterial? keys = JsonSerializer.Deserialize<InstallerKeyMaterial>(existing, ProtectedAtomicFileStore.JsonOptions);
        if (keys == null ||
            keys.AuthenticationKey.Length != InstallerKeyMaterial.KeyLength ||
            keys.EncryptionKey.Length != InstallerKeyMaterial.KeyLength)
        {
            throw new InvalidDataException("The installer key material is invalid.");
        }
        return keys;
    }
}
