using System.Text.Json;

namespace TorlaRo;

/// <summary>
/// The outcome files as they stood before a transaction, base64, or null where none existed.
/// </summary>
internal sealed record PreviousOutcome(string? DetailedBase64, string? SummaryBase64);

/// <summary>
/// The public view of an outcome: the detailed outcome without the journal's integrity tag, signed
/// on its own.
/// </summary>
internal sealed record SanitizedInstallerOutcome
{
    public int SchemaVersion { get; init; } = 1;
    public string ProductCode { get; init; } = string.Empty;
    public string ProductVersion { get; init; } = string.Empty;
    public string Operation { get; init; } = string.Empty;
    public DateTimeOffset TimestampUtc { get; init; }
    public string AttemptId { get; init; } = string.Empty;
    public InstallerOverallState OverallState { get; init; }
    public IReadOnlyList<InstallerSubsystemOutcome> Subsystems { get; init; } = [];
    public string Authentication { get; init; } = string.Empty;
}

internal sealed class InstallerOutcomeException : Exception
{
    public InstallerOutcomeException(string message)
        : base(message)
    {
    }

    public InstallerOutcomeException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}

/// <summary>
/// Publishes the current outcome twice: the detailed outcome in the private root and its sanitized
/// summary in the public-read root, each with its own Authentication tag. Reading the current
/// outcome checks the detailed file's tag and product identity.
/// </summary>
internal sealed class InstallerOutcomeStore
{
    private const string FileName = "installer-outcome.json";
    /// <summary>
    /// The two domains differ, so a tag made for the detailed file never verifies as a summary tag,
    /// and the reverse.
    /// </summary>
    private const string DetailedDomain = "elrolix-apm-installer-outcome-detailed:v1\0";
    private const string SummaryDomain = "elrolix-apm-installer-outcome-summary:v1\0";
    private readonly ProtectedAtomicFileStore detailedStore;
    private readonly ProtectedAtomicFileStore summaryStore;
    private readonly InstallerIntegrityService integrity;

    public InstallerOutcomeStore(
        ProtectedAtomicFileStore detailedStore,
        ProtectedAtomicFileStore summaryStore,
        InstallerIntegrityService integrity)
    {
        this.detailedStore = detailedStore;
        this.summaryStore = summaryStore;
        this.integrity = integrity;
    }

    /// <summary>
    /// Keeps the raw bytes rather than parsed outcomes, so Restore writes back exactly what was
    /// there, even a file that would fail verification.
    /// </summary>
    public PreviousOutcome CapturePrevious()
    {
        try
        {
            byte[]? detailed = detailedStore.TryRead(FileName);
            byte[]? summary = summaryStore.TryRead(FileName);
            return new PreviousOutcome(
                detailed == null ? null : Convert.ToBase64String(detailed),
                summary == null ? null : Convert.ToBase64String(summary));
        }
        catch (Exception exception) when (exception is not InstallerOutcomeException)
        {
            throw new InstallerOutcomeException("The previous installer outcome could not be captured.", exception);
        }
    }

    /// <summary>
    /// Puts both files back exactly as captured; a file that did not exist is removed.
    /// </summary>
    public void Restore(PreviousOutcome previous)
    {
        try
        {
            // The detailed file is restored first. If the summary then fails, the detailed file is
            // already back as captured.
            RestoreFile(detailedStore, previous.DetailedBase64);
            RestoreFile(summaryStore, previous.SummaryBase64);
        }
        catch (Exception exception) when (exception is not InstallerOutcomeException)
        {
            throw new InstallerOutcomeException("The previous installer outcome could not be restored.", exception);
        }
    }

    public SanitizedInstallerOutcome ReadCurrent()
    {
        DetailedInstallerOutcome? outcome;
        try
        {
            byte[] content = detailedStore.TryRead(FileName)
                ?? throw new InstallerOutcomeException("No installer outcome has been published.");
            outcome = JsonSerializer.Deserialize<DetailedInstallerOutcome>(content, ProtectedAtomicFileStore.JsonOptions);
        }
        catch (Exception exception) when (exception is not InstallerOutcomeException)
        {
            throw new InstallerOutcomeException("The installer outcome cannot be read.", exception);
        }
        if (outcome == null ||
            !integrity.Verify(DetailedDomain, Serialize(outcome with { Authentication = string.Empty }), outcome.Authentication) ||
            !InstallerProductIdentity.IsSupportedOutcomeIdentity(outcome.ProductCode, outcome.ProductVersion))
        {
            throw new InstallerOutcomeException("The installer outcome failed its integrity check.");
        }
        // Callers get the sanitized view, signed under the summary domain; the detailed tag is
        // never returned.
        return Sanitize(outcome);
    }

    /// <summary>
    /// Signs and writes the detailed outcome, then its summary.
    /// </summary>
    public void Publish(DetailedInstallerOutcome outcome)
    {
        try
        {
            // Clears any incoming tag so it does not feed into the new one; the signed bytes match
            // what ReadCurrent rebuilds.
            DetailedInstallerOutcome unsigned = outcome with { Authentication = string.Empty };
            DetailedInstallerOutcome detailed = unsigned with
            {
                Authentication = integrity.Authenticate(DetailedDomain, Serialize(unsigned))
            };
            // The detailed file is written before the summary. If the summary write fails, the new
            // detailed file stands beside the old summary until Restore is run with a captured
            // PreviousOutcome.
            detailedStore.Write(FileName, Serialize(detailed));
            summaryStore.Write(FileName, Serialize(Sanitize(detailed)));
        }
        catch (Exception exception) when (exception is not InstallerOutcomeException)
        {
            throw new InstallerOutcomeException("The installer outcome could not be published.", exception);
        }
    }

    private SanitizedInstallerOutcome Sanitize(DetailedInstallerOutcome outcome)
    {
        SanitizedInstallerOutcome summary = new()
        {
            SchemaVersion = outcome.SchemaVersion,
            ProductCode = outcome.ProductCode,
            ProductVersion = outcome.ProductVersion,
            Operation = outcome.Operation,
            TimestampUtc = outcome.TimestampUtc,
            AttemptId = outcome.AttemptId,
            OverallState = outcome.OverallState,
            Subsystems = outcome.Subsystems
        };
        // The summary is serialized while Authentication is still empty, the same form a verifier
        // has to rebuild.
        return summary with { Authentication = integrity.Authenticate(SummaryDomain, Serialize(summary)) };
    }

    private static void RestoreFile(ProtectedAtomicFileStore store, string? base64)
    {
        // Null means the file did not exist when captured, so restoring removes it.
        if (base64 == null)
        {
            store.Delete(FileName);
        }
        else
        {
            store.Write(FileName, Convert.FromBase64String(base64));
        }
    }

    private static byte[] Serialize<T>(T value) =>
        JsonSerializer.SerializeToUtf8Bytes(value, ProtectedAtomicFileStore.JsonOptions);
}
