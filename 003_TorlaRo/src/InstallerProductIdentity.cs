/*
 * Determines which MSI ProductCode belongs to an installer version and checks whether a reported
 * code and version pair matches. An embedded JSON manifest is read once when the type initializes.
 * It supplies the UpgradeCode, a namespace and name prefix for deriving codes, and explicit
 * per-version overrides. The static constructor then reads the compiled ProductCode and version
 * from assembly metadata and refuses to initialize unless they agree with the derivation. Lookups
 * try overrides first and otherwise hash the prefixed version into a name-based UUID.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace TorlaRo;

internal static class InstallerProductIdentity
{
    private const string ManifestResourceName = "Elrolix.Agent.Installer.release-product-manifest.json";
    /// <summary>
    /// Field initializers run before the static constructor body, so Manifest is already populated
    /// when the constructor reads it; any exception here or in the constructor surfaces to callers
    /// as a TypeInitializationException.
    /// </summary>
    private static readonly ProductIdentityManifest Manifest = ReadManifest();

    public static readonly string ProductCode;
    public static readonly string UpgradeCode;
    public static readonly string Version;

    static InstallerProductIdentity()
    {
        UpgradeCode = Manifest.UpgradeCode;
        ProductCode = ReadBuildMetadata("ElrolixInstallerProductCode");
        Version = ReadBuildMetadata("ElrolixInstallerProductVersion");
        // Ties the compiled ProductCode to the manifest: if the manifest or the derivation changes
        // without a rebuild, the type fails to load instead of reporting a mismatched identity.
        if (!string.Equals(ProductCode, ResolveProductCode(Version), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("The compiled installer ProductCode does not match its version.");
    }

    // Uses the compiled installer version as the trusted local upper bound.
    public static bool IsSupportedOutcomeIdentity(
        string productCode,
        string productVersion) =>
        IsSupportedOutcomeIdentity(productCode, productVersion, Version);

    internal static bool IsSupportedOutcomeIdentity(
        string productCode,
        string productVersion,
        string currentProductVersion)
    {
        // An override is keyed by the exact version string and wins outright, skipping the version
        // parsing and upper-bound check below.
        if (Manifest.ProductCodeOverrides.TryGetValue(
                productVersion,
                out var overrideProductCode))
            return string.Equals(
                overrideProductCode,
                productCode,
                StringComparison.OrdinalIgnoreCase);

        // An unparseable version on either side counts as unsupported. For example, discovered
        // "2.0.0" against current "1.5.0" compares greater and returns false, while "1.5.0"
        // against itself passes on to the code comparison.
        if (!TryParseMsiVersion(productVersion, out var discoveredVersion) ||
            !TryParseMsiVersion(currentProductVersion, out var currentVersion) ||
            discoveredVersion.CompareTo(currentVersion) > 0)
            return false;

        return string.Equals(
            ResolveProductCode(productVersion),
            productCode,
            StringComparison.OrdinalIgnoreCase);
    }

    internal static string ResolveProductCode(string productVersion)
    {
        // Overrides are consulted before derivation so that listed versions keep their recorded
        // code rather than a derived one.
        if (Manifest.ProductCodeOverrides.TryGetValue(productVersion, out var productCode))
            return productCode;

        return CreateVersion5(
            Manifest.ProductCodeNamespace,
            Manifest.ProductCodeNamePrefix + productVersion);
    }

    // Rejects zero-padded and out-of-range MSI versions.
    private static bool TryParseMsiVersion(
        string value,
        out System.Version parsedVersion)
    {
        parsedVersion = new System.Version();
        // Each part must be 0 or start with a nonzero digit, so "01.2.3" and "1.2" fail the
        // pattern. "256.0.0" passes the pattern but fails the Major range check.
        if (!Regex.IsMatch(
                value,
                @"^(?:0|[1-9]\d{0,2})\.(?:0|[1-9]\d{0,2})\.(?:0|[1-9]\d{0,4})$")
            || !System.Version.TryParse(value, out var version)
            || version.Major > 255
            || version.Minor > 255
            || version.Build > 65535)
        {
            return false;
        }

        parsedVersion = version;
        return true;
    }

    private static string ReadBuildMetadata(string key)
    {
        // SingleOrDefault throws if the key appears more than once; an absent key yields null and
        // is rejected by the check below.
        var value = typeof(InstallerProductIdentity).Assembly
            .GetCustomAttributes<AssemblyMetadataAttribute>()
            .SingleOrDefault(attribute => string.Equals(
                attribute.Key,
                key,
                StringComparison.Ordinal))
            ?.Value;
        if (string.IsNullOrWhiteSpace(value))
            throw new InvalidOperationException(
                "The installer build metadata '" + key + "' is missing.");

        return value;
    }

    private static string CreateVersion5(string namespaceId, string name)
    {
        // The namespace GUID text is turned into bytes in the order it is written, with braces and
        // hyphens removed; non-hex text makes FromHexString throw.
        var namespaceBytes = Convert.FromHexString(
            namespaceId.Trim('{', '}').Replace("-", string.Empty));
        var nameBytes = Encoding.UTF8.GetBytes(name);
        var input = new byte[namespaceBytes.Length + nameBytes.Length];
        namespaceBytes.CopyTo(input, 0);
        nameBytes.CopyTo(input, namespaceBytes.Length);

        var hash = SHA1.HashData(input);
        // Sets the version nibble to 5 and the variant bits to binary 10. For example, 0xAB at
        // index 6 becomes 0x5B, and 0xFF at index 8 becomes 0xBF.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);

        // Only the first 16 of SHA-1's 20 bytes are used, formatted as uppercase hex in braced
        // 8-4-4-4-12 groups; comparisons elsewhere ignore case.
        var hex = Convert.ToHexString(hash.AsSpan(0, 16));
        return $"{{{hex[..8]}-{hex.Substring(8, 4)}-{hex.Substring(12, 4)}-" +
               $"{hex.Substring(16, 4)}-{hex.Substring(20, 12)}}}";
    }

    private static ProductIdentityManifest ReadManifest()
    {
        using var stream = typeof(InstallerProductIdentity).Assembly.GetManifestResourceStream(
            ManifestResourceName)
            ?? throw new InvalidOperationException(
                "The embedded installer product identity manifest is missing.");
        using var document = JsonDocument.Parse(stream);
        var root = document.RootElement;
        // GetProperty throws when a required property is missing, so a manifest lacking
        // schemaVersion or the generation block also fails initialization.
        if (root.GetProperty("schemaVersion").GetInt32() != 2 ||
            !string.Equals(
                root.GetProperty("productCodeGeneration").GetProperty("algorithm").GetString(),
                "UUIDv5",
                StringComparison.Ordinal))
            throw new InvalidOperationException(
                "The embedded installer product identity manifest is unsupported.");

        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in root.GetProperty("productCodeOverrides").EnumerateArray())
        {
            // JSON null strings become empty, so two null versions also count as a duplicate and
            // throw.
            var version = entry.GetProperty("version").GetString() ?? string.Empty;
            var productCode = entry.GetProperty("productCode").GetString() ?? string.Empty;
            if (!overrides.TryAdd(version, productCode))
                throw new InvalidOperationException(
                    "Duplicate installer ProductCode override for " + version + ".");
        }

        var generation = root.GetProperty("productCodeGeneration");
        return new ProductIdentityManifest(
            root.GetProperty("upgradeCode").GetString() ?? string.Empty,
            generation.GetProperty("namespace").GetString() ?? string.Empty,
            generation.GetProperty("namePrefix").GetString() ?? string.Empty,
            overrides);
    }

    /// <summary>
    /// Immutable snapshot of the parsed manifest, shared by every lookup.
    /// </summary>
    private sealed record ProductIdentityManifest(
        string UpgradeCode,
        string ProductCodeNamespace,
        string ProductCodeNamePrefix,
        IReadOnlyDictionary<string, string> ProductCodeOverrides);
}
