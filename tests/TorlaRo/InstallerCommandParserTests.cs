/*
 * Tests that InstallerCommandParser accepts exactly two arguments: a lower-case operation name and
 * a 32-character lower-case hex journal id. The rejected cases include a capitalized operation, an
 * unknown operation, upper-case hex, a 31-character id, a non-hex character, an empty operation
 * and a third argument.
 */
using TorlaRo;
using Xunit;

namespace Elrolix.Tests.TorlaRoTests;

public class InstallerCommandParserTests
{
    [Fact]
    public void ParsesAnOperationAndJournalId()
    {
        Assert.True(InstallerCommandParser.TryParse(new[] { "uninstall-deregister", TorlaRoTestHost.JournalId }, out InstallerCommand command));
        Assert.Equal(new InstallerCommand(InstallerOperation.UninstallDeregister, TorlaRoTestHost.JournalId), command);
    }

    [Theory]
    [InlineData("Commit", "0123456789abcdef0123456789abcdef")]
    [InlineData("uninstall-rollback", "0123456789abcdef0123456789abcdef")]
    [InlineData("commit", "0123456789ABCDEF0123456789ABCDEF")]
    [InlineData("commit", "0123456789abcdef0123456789abcde")]
    [InlineData("commit", "0123456789abcdef0123456789abcdeg")]
    [InlineData("", "0123456789abcdef0123456789abcdef")]
    public void RejectsAnythingElse(string operation, string journalId)
    {
        Assert.False(InstallerCommandParser.TryParse(new[] { operation, journalId }, out InstallerCommand command));
        // When parsing fails, the out command is null.
        Assert.Null(command);
        // An extra third argument is refused even when the first two are valid.
        Assert.False(InstallerCommandParser.TryParse(new[] { "commit", TorlaRoTestHost.JournalId, "extra" }, out _));
    }
}
