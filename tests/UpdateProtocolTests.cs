/*
 * Tests for ZalnorioUpdateProtocol's static checks. They cover version parsing and the IsNewer
 * comparison, the rules for setup file names, validation of SHA-256 hex strings, and the size
 * bounds of an offered package.
 */
using ObveLia.Updates;

namespace Tests;

public class UpdateProtocolTests
{
    [Fact]
    public void VersionsParseAndCompare()
    {
        Assert.True(ZalnorioUpdateProtocol.TryVersion("1.2.3", out var value));
        Assert.Equal(new Version(1, 2, 3, 0), value);
        // Refused inputs are null, blank, too few or too many parts, an empty or non-numeric part,
        // a leading sign, and a part too large to parse.
        foreach (string? bad in new[] { null, " ", "1.2", "1.2.3.4.5", "1..3", "1.a.3", "+1.2.3", "1.2.99999999999" })
            Assert.False(ZalnorioUpdateProtocol.TryVersion(bad, out _), bad);

        // Parts compare as numbers, so 10 is newer than 9. An unparsable current version makes
        // IsNewer return false.
        Assert.True(ZalnorioUpdateProtocol.IsNewer("1.2.10", "1.2.9"));
        Assert.True(ZalnorioUpdateProtocol.IsNewer("1.2.3.1", "1.2.3"));
        Assert.False(ZalnorioUpdateProtocol.IsNewer("1.2.3.0", "1.2.3"));
        Assert.False(ZalnorioUpdateProtocol.IsNewer("1.2.2", "1.2.3"));
        Assert.False(ZalnorioUpdateProtocol.IsNewer("2.0.0", "dev"));
    }

    [Fact]
    public void PackagesMustBeSafe()
    {
        Assert.True(ZalnorioUpdateProtocol.SafeSetupName("Setup_1.2.3-x64.EXE"));
        Assert.True(ZalnorioUpdateProtocol.SafeSetupName("setup.msi"));
        // A leading dot, a path part, a space and any other extension are refused. The last name
        // is 161 characters long.
        foreach (string? bad in new[] { null, ".setup.exe", "../setup.exe", "a b.exe", "setup.zip", new string('a', 157) + ".exe" })
            Assert.False(ZalnorioUpdateProtocol.SafeSetupName(bad), bad);

        // 64 mixed-case hex characters pass. 63 characters fail, and so do 64 characters ending in
        // 'g'.
        string hash = string.Concat(Enumerable.Repeat("aB09", 16));
        Assert.True(ZalnorioUpdateProtocol.ValidHash(hash));
        Assert.False(ZalnorioUpdateProtocol.ValidHash(hash[1..]));
        Assert.False(ZalnorioUpdateProtocol.ValidHash(hash[1..] + "g"));

        var offer = new ZalnorioUpdateOffer { Version = "1.0.0", FileName = "setup.exe", Sha256 = hash, SizeBytes = 1 };
        Assert.True(ZalnorioUpdateProtocol.ValidPackage(offer));
        // A package size must lie between 1 and MaxSetupBytes.
        offer.SizeBytes = ZalnorioUpdateProtocol.MaxSetupBytes + 1;
        Assert.False(ZalnorioUpdateProtocol.ValidPackage(offer));
        offer.SizeBytes = 0;
        Assert.False(ZalnorioUpdateProtocol.ValidPackage(offer));
    }
}
