/*
 * Tests the installer's stores and keys. The journal store refuses a second Create, a file copied
 * under another id, an edited file and an unknown id. The outcome store refuses to read before
 * anything is published, leaves the journal integrity out of the summary file, and refuses an
 * edited detailed outcome. Protected secrets and integrity tags verify only under the purpose
 * string they were made with. The keys are created once and read back unchanged.
 */
using System.Text;
using TorlaRo;
using Xunit;

namespace Elrolix.Tests.TorlaRoTests;

public class InstallerStoreTests
{
    [Fact]
    public void JournalRefusesDuplicatesTamperingAndAnotherJournalsFile()
    {
        using TorlaRoTestHost host = new();
        InstallerJournal created = host.Journals.Create(TorlaRoTestHost.JournalId, null, null);
        // A second Create with the same id is refused, even with other arguments.
        Assert.Throws<InstallerJournalException>(() => host.Journals.Create(TorlaRoTestHost.JournalId, "x", null));
        InstallerJournal saved = host.Journals.Save(created with { Phase = InstallerJournalPhase.Suspended });
        // Saving returns the journal with a new integrity tag, and Load reads back that same tag.
        Assert.NotEqual(created.Integrity, saved.Integrity);
        Assert.Equal(saved.Integrity, host.Journals.Load(TorlaRoTestHost.JournalId).Integrity);

        string otherId = new string('a', 32);
        // The same bytes placed under another id's file name do not load, so a journal is accepted
        // only under its own id.
        File.Copy(host.JournalPath, Path.Combine(host.Roots.TransactionRoot, otherId + ".json"));
        Assert.Throws<InstallerJournalException>(() => host.Journals.Load(otherId));
        // Changing only the phase text in the file is enough to make Load refuse it.
        File.WriteAllText(host.JournalPath, File.ReadAllText(host.JournalPath).Replace("\"Suspended\"", "\"Resumed\""));
        Assert.Throws<InstallerJournalException>(() => host.Journals.Load(TorlaRoTestHost.JournalId));
        // An id that has no file also throws InstallerJournalException.
        Assert.Throws<InstallerJournalException>(() => host.Journals.Load(new string('b', 32)));
    }

    [Fact]
    public void OutcomeIsSignedAndRefusedWhenMissingOrTampered()
    {
        using TorlaRoTestHost host = new();
        // Before anything is published, ReadCurrent throws.
        Assert.Throws<InstallerOutcomeException>(() => host.Outcomes.ReadCurrent());
        host.Outcomes.Publish(new DetailedInstallerOutcome
        {
            AttemptId = TorlaRoTestHost.JournalId,
            OverallState = InstallerOverallState.Configured,
            JournalIntegrity = "journal-tag"
        });
        Assert.Equal(TorlaRoTestHost.JournalId, host.Outcomes.ReadCurrent().AttemptId);
        // The summary outcome file does not contain the journal integrity value.
        Assert.DoesNotContain("journal-tag", File.ReadAllText(Path.Combine(host.Roots.SummaryOutcomeRoot, "installer-outcome.json")));

        // Editing the state in the detailed outcome file makes ReadCurrent refuse it.
        File.WriteAllText(host.DetailedOutcomePath, File.ReadAllText(host.DetailedOutcomePath).Replace("\"Configured\"", "\"NeedsAttention\""));
        Assert.Throws<InstallerOutcomeException>(() => host.Outcomes.ReadCurrent());
    }

    [Fact]
    public void SecretsAndTagsAreBoundToTheirPurposeAndKey()
    {
        using TorlaRoTestHost host = new();
        // The purpose string passed to Protect must be given again to Unprotect. A different
        // purpose throws InvalidDataException.
        ProtectedInstallerValue value = host.Secrets.Protect("api-key", "iis:pool:PROTON_API_KEY:0");
        Assert.Equal("api-key", host.Secrets.Unprotect(value, "iis:pool:PROTON_API_KEY:0"));
        Assert.Throws<InvalidDataException>(() => host.Secrets.Unprotect(value, "iis:pool:PROTON_API_KEY:1"));

        byte[] data = Encoding.UTF8.GetBytes("data");
        // The tag is 64 characters long and verifies only under the same purpose string, so
        // "two\0" fails where "one\0" succeeded.
        string tag = host.Integrity.Authenticate("one\0", data);
        Assert.Equal(64, tag.Length);
        Assert.True(host.Integrity.Verify("one\0", data, tag));
        Assert.False(host.Integrity.Verify("two\0", data, tag));

        // The keys are created once and read back unchanged, so earlier tags stay verifiable.
        InstallerKeyMaterial keys = new InstallerKeyMaterialStore(host.Store(host.Roots.KeyRoot)).GetOrCreate();
        // Services built fresh from the stored keys still verify the earlier tag and decrypt the
        // earlier value.
        Assert.True(new InstallerIntegrityService(keys.AuthenticationKey).Verify("one\0", data, tag));
        Assert.Equal("api-key", new InstallerSecretProtector(keys.EncryptionKey).Unprotect(value, "iis:pool:PROTON_API_KEY:0"));
    }
}
