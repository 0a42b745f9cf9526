using Banklycs;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Banklycs.Tests;

public class LyricRulesTests
{
    [Fact]
    public void ParseLyricContent_names_headers_defaults_to_verse_and_splits_long_slides()
    {
        var groups = Program.ParseLyricContent("Baris tanpa header\r\n\r\nverse 2\nA\nB\nC\n\n\nPre - Chorus\nD\nreff\nE");

        Assert.Equal(new[] { "Verse", "Verse 2", "Pre-Chorus", "reff" }, groups.Select(g => g.Name));
        Assert.Equal("VERSE", groups[0].RawHeader);
        Assert.Equal(new[] { "Baris tanpa header" }, groups[0].Slides.Single());
        Assert.Equal(new[] { "A|B", "C" }, groups[1].Slides.Select(s => string.Join("|", s)));
        Assert.Equal(new[] { "D" }, groups[2].Slides.Single());
        Assert.Equal("E", groups[3].Slides.Single().Single());
    }
}
