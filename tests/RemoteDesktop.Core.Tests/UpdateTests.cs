/*
 * Checks that UpdateInfo.Parse reads a JSON manifest into a version, a minimum version and one
 * file per architecture. It also checks that ForThisMachine picks the entry keyed by
 * UpdateInfo.Architecture and that FileUrl builds the download address. Broken manifests must give
 * null, and VersionComparer.IsNewer must order version strings by number.
 */
using RemoteDesktop.Core.Update;

namespace RemoteDesktop.Core.Tests;

public class UpdateTests
{
    /// <summary>
    /// The raw string uses three dollar signs so single braces stay literal JSON. The file name has
    /// spaces around it, the hash is upper case and there is an unknown field, so Parse must trim,
    /// lower-case and ignore extras.
    /// </summary>
    private static string Manifest(string arch) => $$$"""
        {"surum":"5.1.0.3","enDusuk":"4.0","taban":"https://updates.example.test/5.1/",
         "dosyalar":{"{{{arch}}}":{"ad":" setup.exe ","ozet":"ABCDEF"}},"yeniAlan":1}
        """;

    [Fact]
    public void Manifest_gives_the_file_for_this_machine()
    {
        var info = UpdateInfo.Parse(Manifest(UpdateInfo.Architecture));

        Assert.NotNull(info);
        Assert.Equal(new Version(5, 1, 0, 3), info.Version);
        Assert.Equal(new Version(4, 0), info.Minimum);
        var file = info.ForThisMachine();
        Assert.Equal(new UpdateFile("setup.exe", "abcdef"), file);
        Assert.Equal("https://updates.example.test/5.1/setup.exe", info.FileUrl(file!.Value));
        // Here 5.1 beats 5.0 at the second part, even though 99 is larger than 3 at the last part.
        Assert.True(VersionComparer.IsNewer(info.Version.ToString(), "5.0.9.99"));
    }

    [Fact]
    public void Manifest_for_another_architecture_has_no_file_here()
    {
        // Picks an architecture that always differs from the current machine's.
        var other = UpdateInfo.Architecture == "win-arm64" ? "win-x86" : "win-arm64";
        Assert.Null(UpdateInfo.Parse(Manifest(other))!.ForThisMachine());
    }

    /// <summary>
    /// Each case breaks one thing: no fields, a non-numeric version, no base address, no hash, or
    /// text that is not JSON.
    /// </summary>
    [Theory]
    [InlineData("{}")]
    [InlineData("""{"surum":"x","taban":"b","dosyalar":{"win-x64":{"ad":"a","ozet":"h"}}}""")]
    [InlineData("""{"surum":"1.0","dosyalar":{"win-x64":{"ad":"a","ozet":"h"}}}""")]
    [InlineData("""{"surum":"1.0","taban":"b","dosyalar":{"win-x64":{"ad":"a"}}}""")]
    [InlineData("not json")]
    public void Broken_manifest_is_null(string json) => Assert.Null(UpdateInfo.Parse(json));

    /// <summary>
    /// A plain string compare would rank 9 above 47. Trailing zeros count as equal. When the
    /// versions match, the part after the plus sign decides. A bad suffix still loses to a newer
    /// version. Unparsable, negative or empty input never counts as newer.
    /// </summary>
    [Theory]
    [InlineData("5.0.0.47", "5.0.0.9", true)]
    [InlineData("1.1", "1.1.0.0", false)]
    [InlineData("1.1.0.73+2024.1530", "1.1.0.73+2024.1529", true)]
    [InlineData("2.0.0+2026.010209", "2.0.0+2025.123117", true)]
    [InlineData("2.0.0+2025.123117", "2.0.0+2026.010209", false)]
    [InlineData("1.2+bad", "1.1", true)]
    [InlineData("1.2.x", "1.1", false)]
    [InlineData("2.0", "-1.0", false)]
    [InlineData("", "1.0", false)]
    public void Versions_compare_numerically(string latest, string current, bool newer) =>
        Assert.Equal(newer, VersionComparer.IsNewer(latest, current));
}
