/*
 * Checks pure lyric rules of Program: how txt content splits into named groups and slides, how
 * song ids are derived and kept, and how slide text is escaped into RTF and given the theme's
 * fonts. Every test class in the assembly changes process-wide state: Console.Out,
 * Environment.ExitCode, environment variables, the current directory and the theme cache. The
 * assembly attribute below therefore turns off parallel test runs.
 */
using Banklycs;
using Google.Protobuf;
using Pro.SerializationInterop.RVProtoData;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Banklycs.Tests;

public class LyricRulesTests
{
    [Fact]
    public void ParseLyricContent_names_headers_defaults_to_verse_and_splits_long_slides()
    {
        // The input mixes CRLF and LF, starts without a header, has several blank lines in a row,
        // and writes headers as "verse 2", "Pre - Chorus" and "reff".
        var groups = Program.ParseLyricContent("Baris tanpa header\r\n\r\nverse 2\nA\nB\nC\n\n\nPre - Chorus\nD\nreff\nE");

        Assert.Equal(new[] { "Verse", "Verse 2", "Pre-Chorus", "reff" }, groups.Select(g => g.Name));
        // Text before any header falls into a Verse group whose raw header is reported as VERSE.
        Assert.Equal("VERSE", groups[0].RawHeader);
        Assert.Equal(new[] { "Baris tanpa header" }, groups[0].Slides.Single());
        // Three lines under one header become a two-line slide and a one-line slide.
        Assert.Equal(new[] { "A|B", "C" }, groups[1].Slides.Select(s => string.Join("|", s)));
        Assert.Equal(new[] { "D" }, groups[2].Slides.Single());
        Assert.Equal("E", groups[3].Slides.Single().Single());
    }

    [Fact]
    public void Song_ids_derive_from_the_name_and_a_recompiled_pro_keeps_its_old_id()
    {
        // Case and surrounding spaces are ignored, so both spellings give one id.
        Assert.Equal(Program.DeterministicSongUuid("KJ 1 - Haleluya"), Program.DeterministicSongUuid("  kj 1 - haleluya "));
        Assert.NotEqual(Program.DeterministicSongUuid("KJ 1"), Program.DeterministicSongUuid("KJ 2"));
        // Index 14 is the version digit of a UUID string; '5' is the name-based version-5 layout.
        Assert.Equal('5', Program.DeterministicSongUuid("KJ 1")[14]);

        using var ws = new TestWorkspace();
        var target = ws.PathIn("database", "pro", "Lagu.pro");
        // A successful compile returns true and writes the id derived from the song name.
        Assert.True(Program.CompileAndSaveSong("Lagu", "Baris", target, ws.Root));
        Assert.Equal(Program.DeterministicSongUuid("Lagu"), Presentation.Parser.ParseFrom(File.ReadAllBytes(target)).Uuid.String);

        // A .pro that already exists at the target keeps its id when recompiled, whatever that id
        // looks like.
        File.WriteAllBytes(target, new Presentation { Uuid = new UUID { String = "id-lama" } }.ToByteArray());
        Program.CompileAndSaveSong("Lagu", "Baris", target, ws.Root);
        Assert.Equal("id-lama", Presentation.Parser.ParseFrom(File.ReadAllBytes(target)).Uuid.String);
    }

    [Fact]
    public void Rtf_escapes_braces_backslashes_and_non_ascii_and_takes_the_theme_typography()
    {
        using var ws = new TestWorkspace();
        var praise = ws.PathIn("praise.pro");
        var worship = ws.PathIn("worship.pro");

        Program.CompileAndSaveSong("Lagu", "{a}\\b ê ő", praise, ws.Root);
        Program.CompileAndSaveSong("Lagu", "Baris", worship, ws.Root, style: "worship");

        string praiseRtf = TestWorkspace.RtfOf(praise), worshipRtf = TestWorkspace.RtfOf(worship);
        Assert.EndsWith(@"\{a\}\\b \'ea \u337?}", praiseRtf);
        // The default praise style uses CMGSans-Bold at \fs134 in bold, while the worship style
        // uses TimesNewNormal-Regular at \fs150 without bold.
        Assert.Contains(@"\fnil CMGSans-Bold;", praiseRtf);
        Assert.Contains(@"\b\i0\ul0\strike0\fs134\", praiseRtf);
        Assert.Contains(@"\fnil TimesNewNormal-Regular;", worshipRtf);
        Assert.Contains(@"\b0\i0\ul0\strike0\fs150\", worshipRtf);
    }
}
