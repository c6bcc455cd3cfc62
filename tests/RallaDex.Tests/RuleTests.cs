/*
 * Checks the pure helpers the jobs depend on. Size formats a byte count with a unit, and
 * Catalog.Resolve turns a download url into a full address using the catalog's Source.
 */
using Xunit;

namespace RallaDex.Tests;

/// The rules the jobs rest on.
public sealed class RuleTests
{
    /// <summary>
    /// The cases imply 1024-based units: 524,288 / 1024 = 512 KB, and 3,565,158 / 1,048,576 ≈ 3.4
    /// MB.
    /// </summary>
    [Theory]
    [InlineData(524_288, "512 KB")]
    [InlineData(3_565_158, "3.4 MB")]
    [InlineData(1_288_490_189, "1.2 GB")]
    public void Size_picks_the_unit(long bytes, string text) => Assert.Equal(text, Catalogs.Size(bytes));

    [Fact]
    public void Resolve_takes_relative_urls_from_the_catalogs_own_place()
    {
        // A relative url is joined to the catalog's folder, and an absolute url is returned
        // unchanged.
        var web = new Catalog { Source = "https://tools.example.test/hub/catalog.json" };
        Assert.Equal("https://tools.example.test/hub/files/a.zip", web.Resolve("files/a.zip"));
        Assert.Equal("https://cdn.example.test/a.zip", web.Resolve("https://cdn.example.test/a.zip"));

        var file = new Catalog { Source = Path.Combine(Path.GetTempPath(), "site", "catalog.json") };
        Assert.Equal(Path.Combine(Path.GetTempPath(), "site", "files", "a.zip"), file.Resolve("files/a.zip"));
    }
}
