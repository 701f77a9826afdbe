using System.Text.Json;

namespace TorlaRo;

/// <summary>
/// Keeps one signed journal file per transaction. Every journal read back must carry a valid
/// Integrity tag over all its other properties and name the journal it was stored as; otherwise it
/// is refused as invalid.
/// </summary>
internal sealed class InstallerJournalStore
{
    private const string IntegrityDomain = "elrolix-apm-installer-journal:v1\0";
    private const int CurrentSchemaVersion = 1;
    private readonly ProtectedAtomicFileStore store;
    private readonly InstallerIntegrityService integrity;

    public InstallerJournalStore(ProtectedAtomicFileStore store, InstallerIntegrityService integrity)
    {
        this.store = store;
        this.integrity = integrity;
    }

    /// <summary>
    /// Creates a new journal in the Created phase. An existing journal is never replaced: its
    /// JournalId is refused, so the caller can load and check it instead.
    /// </summary>
    public InstallerJournal Create(string journalId, string? previousDetailedOutcome, string? previousSummaryOutcome)
    {
        DateTimeOffset now = DateTimeOffset.UtcNow;
        InstallerJournal journal = Sign(new InstallerJournal
        {
            SchemaVersion = CurrentSchemaVersion,
            JournalId = journalId,
            CreatedUtc = now,
            UpdatedUtc = now,
            Phase = InstallerJournalPhase.Created,
            PreviousDetailedOutcome = previousDetailedOutcome,
            PreviousSummaryOutcome = previousSummaryOutcome
        });
        if (!store.TryCreate(FileName(journalId), Serialize(journal)))
        {
            throw new InstallerJournalException("The installer transaction journal already exists.");
        }
        return journal;
    }

    public InstallerJournal Load(string journalId)
    {
        InstallerJournal? journal;
        try
        {
            byte[] content = store.TryRead(FileName(journalId))
                ?? throw new InstallerJournalException("The installer transaction journal does not exist.");
            journal = JsonSerializer.Deserialize<InstallerJournal>(content, ProtectedAtomicFileStore.JsonOptions);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException or InvalidDataException or ArgumentException)
        {
            throw new InstallerJournalException("The installer transaction journal cannot be read.", exception);
        }
        if (journal == null ||
            journal.SchemaVersion != CurrentSchemaVersion ||
            !string.Equals(journal.JournalId, journalId, StringComparison.Ordinal) ||
            !integrity.Verify(IntegrityDomain, Serialize(journal with { Integrity = string.Empty }), journal.Integrity))
        {
            throw new InstallerJournalException("The installer transaction journal failed its integrity check.");
        }
        return journal;
    }

    /// <summary>
    /// Stores the journal with a new UpdatedUtc and Integrity and returns that stored copy.
    /// </summary>
    public InstallerJournal Save(InstallerJournal journal)
    {
        InstallerJournal signed = Sign(journal with { SchemaVersion = CurrentSchemaVersion, UpdatedUtc = DateTimeOffset.UtcNow });
        store.Write(FileName(signed.JournalId), Serialize(signed));
        return signed;
    }

    /// <summary>
    /// Removes a journal only once it is stored as committed; any other journal stays.
    /// </summary>
    public void DeleteCommitted(string journalId)
    {
        InstallerJournal journal = Load(journalId);
        if (!journal.IsCommitted || journal.Phase != InstallerJournalPhase.Committed)
        {
            throw new InstallerJournalException("Only a committed installer transaction journal can be deleted.");
        }
        store.Delete(FileName(journalId));
    }

    private InstallerJournal Sign(InstallerJournal journal)
    {
        InstallerJournal unsigned = journal with { Integrity = string.Empty };
        return unsigned with { Integrity = integrity.Authenticate(IntegrityDomain, Serialize(unsigned)) };
    }

    private static byte[] Serialize(InstallerJournal journal) =>
        JsonSerializer.SerializeToUtf8Bytes(journal, ProtectedAtomicFileStore.JsonOptions);

    private static string FileName(string journalId) => journalId + ".json";
}
