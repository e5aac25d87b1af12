using System;
using System.IO;
using System.Text;
using GalroNia;
using Xunit;

/// <summary>Host's rules that need no stand-in.</summary>
public class HostRulesTests : HostTest {
    [Fact]
    public void TokenIsSixtyFourLowercaseHexCharacters() {
        // Only exactly 64 lowercase hex characters pass. Uppercase, one character short, a
        // trailing newline or null all fail.
        Assert.True(Host.Token(Token1));
        Assert.False(Host.Token(Token1.ToUpperInvariant()));
        Assert.False(Host.Token(Token1.Substring(1)));
        Assert.False(Host.Token(Token1 + "\n"));
        Assert.False(Host.Token(null));
    }

    /// <summary>
    /// A value is quoted when it is empty or holds a space or a quote. Backslashes are doubled only
    /// before a quote or at the end: C:\a b\ becomes "C:\a b\\" so the last backslash does not
    /// escape the closing quote, and a\"b becomes "a\\\"b".
    /// </summary>
    [Theory]
    [InlineData("plain", "plain")]
    [InlineData("", "\"\"")]
    [InlineData("two words", "\"two words\"")]
    [InlineData("say \"hi\"", "\"say \\\"hi\\\"\"")]
    [InlineData("C:\\a b\\c", "\"C:\\a b\\c\"")]
    [InlineData("C:\\a b\\", "\"C:\\a b\\\\\"")]
    [InlineData("a\\\"b", "\"a\\\\\\\"b\"")]
    public void ArgumentQuotesByTheWindowsRules(string value, string quoted) { Assert.Equal(quoted, Host.Argument(value)); }

    [Fact]
    public void DirectoryPathRefusesWhatIsNotALocalFolder() {
        // Empty, blank, null, relative, UNC in either slash style, and a bare root must all be
        // refused.
        foreach (string bad in new[] { "", "   ", null, "relative/folder", "\\\\server\\share\\host", "//server/share/host", "/" })
            Assert.Throws<InvalidOperationException>(() => Host.DirectoryPath(bad));
        // Surrounding spaces and a trailing separator are stripped, so the padded path comes back
        // as Root itself.
        Assert.Equal(Root, Host.DirectoryPath("  " + Root + "/ "));
    }

    [Fact]
    public void ReadRefusesWhatIsNotAStrictJsonObject() {
        Directory.CreateDirectory(Root); string path = Path.Combine(Root, "x.json");
        foreach (string text in new[] { "null", "[1, 2]", "{" }) { File.WriteAllText(path, text); Assert.ThrowsAny<Exception>(() => Host.Read(path)); }
        // A key whose bytes are not valid UTF-8 must raise DecoderFallbackException rather than be
        // decoded with replacement characters.
        File.WriteAllBytes(path, new byte[] { (byte)'{', (byte)'"', 0xC3, 0x28, (byte)'"', (byte)':', (byte)'1', (byte)'}' }); Assert.Throws<DecoderFallbackException>(() => Host.Read(path));
        // This file is 16,393 bytes, and Read must refuse it as too large with
        // InvalidDataException.
        File.WriteAllText(path, "{\"a\": \"" + new string('x', 16384) + "\"}"); Assert.Throws<InvalidDataException>(() => Host.Read(path));
        // Assert.Equal compares as object here, so the number must come back as a boxed int, not
        // as a long or double.
        File.WriteAllText(path, "{\"a\": 1}"); Assert.Equal(1, Host.Read(path)["a"]);
    }

    [Fact]
    public void VerifyCoreCatchesAChangedOrMissingFile() {
        Directory.CreateDirectory(Root); Host.CopyPayload(Host.Root, Root);
        Host.VerifyCore(Root);
        // Even one added space must change the hash enough for VerifyCore to name the Host file,
        // and a deleted file must fail as well.
        File.AppendAllText(Path.Combine(Root, "host-settings.json"), " ");
        Assert.Contains("Host 文件", Assert.Throws<InvalidOperationException>(() => Host.VerifyCore(Root)).Message);
        File.Delete(Path.Combine(Root, "host-settings.json"));
        Assert.Throws<InvalidOperationException>(() => Host.VerifyCore(Root));
    }
}
