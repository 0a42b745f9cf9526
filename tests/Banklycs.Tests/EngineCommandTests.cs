/*
 * Runs the engine's command-line modes against a temporary workspace and checks the files they
 * leave behind. Covered modes are --compile, --full, export-txt, clean-propresenter and
 * create-playlist. Each test calls Program.Main through TestWorkspace.RunMain, which captures
 * console text and Environment.ExitCode, then reads the produced .pro, Library and playlist files
 * back with the protobuf parsers. Some modes find the ProPresenter folder through the
 * BANKLYCS_PROPRESENTER_DIR variable rather than an argument. Tests that change the theme on disk
 * call Program.ResetThemeCache, so the next run reads the new file instead of a cached one.
 */
using Google.Protobuf;
using Pro.SerializationInterop.RVProtoData;
using Xunit;

namespace Banklycs.Tests;

public class EngineCommandTests
{
    /// <summary>
    /// Both helpers parse a whole file into a protobuf message, so a file that is not a valid
    /// message makes ParseFrom throw and fails the test.
    /// </summary>
    private static Presentation ReadPro(string path) => Presentation.Parser.ParseFrom(File.ReadAllBytes(path));
    private static PlaylistDocument ReadPlaylists(string path) => PlaylistDocument.Parser.ParseFrom(File.ReadAllBytes(path));

    /// <summary>Puts a ProPresenter theme whose "Lyric - Praise" slide holds the RTF, or no element when it is null.</summary>
    private static void WriteTheme(TestWorkspace ws, string? rtf)
    {
        // The compile test on non-bold text shows that a theme slide with this name changes the
        // typography of compiled songs.
        var slide = new Template.Types.Slide { Name = "Lyric - Praise", BaseSlide = new Slide() };
        // With a null argument the slide keeps an empty element list; the failing-song test relies
        // on that to make every compile fail.
        if (rtf != null) slide.BaseSlide.Elements.Add(new Slide.Types.Element { Element_ = new Graphic { Text = new Graphic.Types.Text { RtfData = ByteString.CopyFromUtf8(rtf) } } });
        // The theme file lives at Themes/Banklycs/Theme under the ProPresenter folder, next to the
        // Libraries folder the engine writes to.
        var theme = Directory.CreateDirectory(Path.Combine(ws.ProPresenter, "Themes", "Banklycs")).FullName;
        File.WriteAllBytes(Path.Combine(theme, "Theme"), new Template.Types.Document { Slides = { slide } }.ToByteArray());
        // Without this reset, the next compile could keep using the theme read by an earlier run.
        Program.ResetThemeCache();
    }

    [Fact]
    public void Compile_builds_pro_files_then_skips_unchanged_recompiles_changed_and_removes_orphans()
    {
        using var ws = new TestWorkspace();
        // Three lines under VERSE 1 and one under CHORUS give three cues, split 2 + 1. Two-line
        // slides turn Satu/Dua/Tiga into two cues, and headers come back title-cased.
        ws.WriteTxt("Tetap", "VERSE 1\nSatu\nDua\nTiga\n\nCHORUS\nEmpat");
        ws.WriteTxt("Diubah", "Lama");
        ws.WriteTxt("Dihapus", "Hilang");

        // The first compile writes every txt file to database/pro and to the Banks folder, and
        // registers Banks in Libraries/Library.
        var (_, exit) = TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile");

        Assert.Equal(0, exit);
        var pro = ReadPro(ws.PathIn("database", "pro", "Tetap.pro"));
        Assert.Equal(3, pro.Cues.Count);
        Assert.Equal(new[] { "Verse 1", "Chorus" }, pro.CueGroups.Select(g => g.Group.Name));
        Assert.Equal(new[] { 2, 1 }, pro.CueGroups.Select(g => g.CueIdentifiers.Count));
        // One .pro per txt file: Tetap, Diubah and Dihapus.
        Assert.Equal(3, Directory.GetFiles(ws.Banks, "*.pro").Length);
        var library = Library.Parser.ParseFrom(File.ReadAllBytes(Path.Combine(ws.ProPresenter, "Libraries", "Library")));
        // The Library file records the Banks folder as a plain absolute path in the URL's
        // AbsoluteString.
        Assert.Equal(ws.Banks, library.LibraryChildren.Libraries.Single().Url.AbsoluteString);

        // The second run sees one changed song, one untouched song and one whose txt is gone. The
        // summary line counts them separately.
        ws.WriteTxt("Diubah", "Baru");
        File.Delete(ws.PathIn("database", "txt", "Dihapus.txt"));
        var (output, _) = TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile");

        Assert.Contains("Baru/diubah: 1 | Dilewati (unchanged): 1", output);
        Assert.Contains("Baru", TestWorkspace.RtfOf(Path.Combine(ws.Banks, "Diubah.pro")));
        // An orphaned .pro is removed both from database/pro and from Banks.
        Assert.False(File.Exists(ws.PathIn("database", "pro", "Dihapus.pro")));
        Assert.False(File.Exists(Path.Combine(ws.Banks, "Dihapus.pro")));
    }

    [Fact]
    public void Compile_logs_a_failing_song_and_goes_on_with_the_others()
    {
        using var ws = new TestWorkspace();
        ws.WriteTxt("Baik", "Baris");
        ws.WriteTxt("Rusak", "Baris");
        // A directory at the target path makes writing Rusak.pro fail, while Baik.pro can still be
        // written.
        Directory.CreateDirectory(ws.PathIn("database", "pro", "Rusak.pro"));

        var (_, exit) = TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile");

        // One failing song is enough for exit code 1, but the loop still finishes the other songs.
        Assert.Equal(1, exit);
        Assert.True(File.Exists(Path.Combine(ws.Banks, "Baik.pro")));
        // Each failure is logged in engine/last_errors.txt as "<txt name> => <message>".
        Assert.StartsWith("Rusak.txt => ", File.ReadAllText(ws.PathIn("engine", "last_errors.txt")));

        // Baik is changed so it must be recompiled. The theme slide with no element then makes
        // that compile fail with exit code 1.
        ws.WriteTxt("Baik", "Sesudah");
        WriteTheme(ws, null);
        Assert.Equal(1, TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile").exitCode);
        // After the broken theme is removed and the cache reset, Baik is compiled with the new
        // text. So the failed attempt did not leave it counted as unchanged.
        Directory.Delete(Path.Combine(ws.ProPresenter, "Themes"), true);
        Program.ResetThemeCache();
        TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile");
        Assert.Contains("Sesudah", TestWorkspace.RtfOf(Path.Combine(ws.Banks, "Baik.pro")));
    }

    [Fact]
    public void Compile_reads_non_bold_from_a_theme_slide_with_a_colour_table()
    {
        using var ws = new TestWorkspace();
        // The theme RTF puts a colour table before the \b0 control word. The engine must still
        // find \b0 and emit non-bold text instead of the bold default.
        WriteTheme(ws, @"{\rtf1\ansi{\fonttbl\f0\fnil Arial;}{\colortbl;\red255\green255\blue255;}\f0\b0\fs100 Lirik}");
        ws.WriteTxt("Lagu", "Baris");

        TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--compile");

        Assert.Contains(@"\b0\i0", TestWorkspace.RtfOf(Path.Combine(ws.Banks, "Lagu.pro")));
    }

    [Fact]
    public void Full_rebuild_clears_banks_and_playlists_then_rebuilds()
    {
        using var ws = new TestWorkspace();
        ws.WriteTxt("Lagu", "Baris");
        Directory.CreateDirectory(ws.Banks);
        // An empty stale Lama.pro and a playlist pointing at it stand for output from an earlier
        // build.
        File.WriteAllText(Path.Combine(ws.Banks, "Lama.pro"), "");
        Program.CreatePlaylistDirect(ws.PlaylistLibrary, "Ibadah", new List<string> { "Lama" }, ws.Banks);

        // --full removes everything in Banks and every playlist before compiling, so only Lagu.pro
        // comes back.
        TestWorkspace.RunMain(ws.Root, ws.ProPresenter, "--full");

        Assert.Equal(new[] { "Lagu.pro" }, Directory.GetFiles(ws.Banks).Select(Path.GetFileName));
        Assert.Empty(ReadPlaylists(ws.PlaylistLibrary).RootNode.Playlists.Playlists);
    }

    [Fact]
    public void Export_txt_writes_database_rows_and_reports_a_missing_database()
    {
        using var ws = new TestWorkspace();
        // The database filename becomes the exported file name and the content column is written
        // as is, spaces included.
        ws.AddSongs(("Kasih.txt", "Kasih", "Kasih Tuhan"), ("KJ 2.txt", "KJ 2", "Puji"));
        var target = ws.PathIn("keluar");
        var cwd = Directory.GetCurrentDirectory();
        // export-txt takes no workspace argument and works from the current directory. The old
        // directory is restored in finally so later tests are not affected.
        Directory.SetCurrentDirectory(ws.Root);
        try { TestWorkspace.RunMain("export-txt", target); }
        finally { Directory.SetCurrentDirectory(cwd); }

        Assert.Equal("Kasih Tuhan", File.ReadAllText(Path.Combine(target, "Kasih.txt")));
        Assert.Equal("Puji", File.ReadAllText(Path.Combine(target, "KJ 2.txt")));

        // With the database file gone, ExportTxt only prints an error and never creates the target
        // folder.
        File.Delete(ws.PathIn("database", "banklycs.db"));
        var missingTarget = ws.PathIn("kosong");
        var (output, _) = TestWorkspace.Capture(() => Program.ExportTxt(ws.Root, missingTarget));
        Assert.Contains("[ERROR] Database tidak ditemukan", output);
        Assert.False(Directory.Exists(missingTarget));
    }

    [Fact]
    public void Clean_propresenter_empties_banks_and_resets_playlists()
    {
        using var ws = new TestWorkspace();
        Directory.CreateDirectory(ws.Banks);
        File.WriteAllText(Path.Combine(ws.Banks, "Lagu.pro"), "");
        Program.CreatePlaylistDirect(ws.PlaylistLibrary, "Ibadah", new List<string> { "Lagu" }, ws.Banks);
        // clean-propresenter finds the ProPresenter folder only through this environment variable.
        Environment.SetEnvironmentVariable("BANKLYCS_PROPRESENTER_DIR", ws.ProPresenter);

        TestWorkspace.RunMain("clean-propresenter");

        Assert.Empty(Directory.GetFiles(ws.Banks));
        Assert.Empty(ReadPlaylists(ws.PlaylistLibrary).RootNode.Playlists.Playlists);
    }

    [Fact]
    public void Create_playlist_registers_the_songs_and_fails_on_an_empty_list_or_an_unwritable_playlist()
    {
        using var ws = new TestWorkspace();
        Environment.SetEnvironmentVariable("BANKLYCS_PROPRESENTER_DIR", ws.ProPresenter);
        var json = ws.PathIn("playlist.json");
        // A playlist with an empty song list is refused before the playlist library file is
        // created.
        File.WriteAllText(json, "{\"songs\": [], \"name\": \"Kosong\"}");

        var (refused, _) = TestWorkspace.RunMain("create-playlist", json);

        Assert.Contains("[ERROR]", refused);
        Assert.False(File.Exists(ws.PlaylistLibrary));

        // Serialize keeps the PascalCase names Name, Songs and Workspace. One song is given
        // without .pro and one with it.
        File.WriteAllText(json, System.Text.Json.JsonSerializer.Serialize(new { Name = "Minggu", Songs = new[] { "Kasih", "Puji.pro" }, Workspace = ws.Root }));
        TestWorkspace.RunMain("create-playlist", json);

        var playlist = ReadPlaylists(ws.PlaylistLibrary).RootNode.Playlists.Playlists.Single();
        Assert.Equal("Minggu", playlist.Name);
        // Both forms end up as Libraries/Banks/<name>.pro in the item's local path.
        Assert.Equal(new[] { "Libraries/Banks/Kasih.pro", "Libraries/Banks/Puji.pro" },
            playlist.Items.Items.Select(i => i.Presentation.DocumentPath.Local.Path));
        // With Workspace set, the item's absolute path points at the song in the workspace's
        // database/pro folder.
        Assert.Equal(ws.PathIn("database", "pro", "Kasih.pro"), playlist.Items.Items[0].Presentation.DocumentPath.AbsoluteString);
        // The lower-case name still matches "Minggu". A second delete finds nothing and returns
        // false.
        Assert.True(Program.DeletePlaylist(ws.PlaylistLibrary, "minggu"));
        Assert.False(Program.DeletePlaylist(ws.PlaylistLibrary, "minggu"));

        // A directory in place of the playlist library file makes writing it fail, which gives
        // exit code 1.
        File.Delete(ws.PlaylistLibrary);
        Directory.CreateDirectory(ws.PlaylistLibrary);
        Assert.Equal(1, TestWorkspace.RunMain("create-playlist", json).exitCode);
    }
}
