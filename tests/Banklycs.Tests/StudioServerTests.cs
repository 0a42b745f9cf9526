/*
 * Drives the running StudioServer over HTTP through the shared ServerFixture. All tests in the
 * class use one server, one workspace and one config file, so what one test compiles, saves or
 * deletes is still there for the next. Tests that change the theme or settings put the defaults
 * back afterwards. Besides the endpoints' results, the tests check the guards: the
 * X-Banklycs-Inject header and the clean-banks confirmation, each answered with 428 when absent,
 * path names refused with 400, GET refused on mutations, and foreign Origin headers refused with
 * 403.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Pro.SerializationInterop.RVProtoData;
using Xunit;

namespace Banklycs.Tests;

public class StudioServerTests : IClassFixture<ServerFixture>
{
    /// <summary>
    /// Inject and playlist deletion answer 428 unless this header is sent.
    /// </summary>
    private static readonly (string, string) Inject = ("X-Banklycs-Inject", "1");
    private readonly ServerFixture _server;
    private TestWorkspace Ws => _server.Workspace;

    public StudioServerTests(ServerFixture server) => _server = server;

    private long CountRows()
    {
        // Pooling=False closes the file handle when the connection is disposed, so no idle pooled
        // connection keeps the database open while the update test replaces it.
        using var conn = new SqliteConnection($"Data Source={_server.DatabasePath};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = "SELECT COUNT(*) FROM songs;";
        return (long)cmd.ExecuteScalar()!;
    }

    /// <summary>
    /// Before any playlist has been written the library file does not exist, which counts as no
    /// playlists.
    /// </summary>
    private string[] PlaylistNames() => File.Exists(Ws.PlaylistLibrary)
        ? PlaylistDocument.Parser.ParseFrom(File.ReadAllBytes(Ws.PlaylistLibrary)).RootNode.Playlists.Playlists.Select(p => p.Name).ToArray()
        : Array.Empty<string>();

    [Fact]
    public async Task Start_installs_the_theme_and_status_reports_the_catalog()
    {
        var (status, body) = await _server.Get("/api/status");

        Assert.Equal(200, status);
        Assert.Equal(CountRows(), body.GetProperty("song_count").GetInt32());
        Assert.Equal(Ws.ProPresenter, body.GetProperty("propresenter_dir").GetString());
        // At start the server writes its port to engine/last_port.txt as plain digits.
        Assert.Equal(_server.Port.ToString(), File.ReadAllText(Ws.PathIn("engine", "last_port.txt")));
        // The theme is installed into the ProPresenter folder at start, before any request.
        Assert.True(File.Exists(Path.Combine(Ws.ProPresenter, "Themes", "Banklycs", "Theme")));
    }

    [Fact]
    public async Task The_console_page_and_its_script_are_served_from_app_and_nothing_outside_it()
    {
        using var page = await _server.Send(HttpMethod.Get, "/");
        using var script = await _server.Send(HttpMethod.Get, "/app.js");

        Assert.Contains("<script src=\"app.js\"", await page.Content.ReadAsStringAsync());
        Assert.Equal("application/javascript", script.Content.Headers.ContentType!.MediaType);
        Assert.Contains("/api/inject", await script.Content.ReadAsStringAsync());
        // The ../ prefix percent-encoded as %2e%2e must not reach files outside the app folder,
        // such as engine/ThemeTemplate.
        Assert.Equal(404, (await _server.Get("/%2e%2e/engine/ThemeTemplate")).status);
    }

    [Fact]
    public async Task Songs_match_every_term_filter_by_category_and_honour_the_limit()
    {
        // Every term must match. "pujilah kj" finds one song, while "pujilah bukan" finds none
        // because no song contains "bukan".
        var (_, byTerms) = await _server.Get("/api/songs?q=pujilah%20kj");
        // The category column is empty for every test row, so category=kj has to be decided from
        // the song's name.
        var (_, byCategory) = await _server.Get("/api/songs?category=kj");
        var (_, limited) = await _server.Get("/api/songs?limit=1");

        Assert.Equal("KJ 10 - Pujilah.pro", byTerms.GetProperty("items").EnumerateArray().Single().GetProperty("pro").GetString());
        Assert.Equal(0, (await _server.Get("/api/songs?q=pujilah%20bukan")).body.GetProperty("count").GetInt32());
        Assert.Equal("KJ 10 Pujilah", byCategory.GetProperty("items").EnumerateArray().Single().GetProperty("title").GetString());
        Assert.Equal(1, limited.GetProperty("count").GetInt32());
        // limit trims only the returned items: count is 1 while filtered_total still counts every
        // match.
        Assert.True(limited.GetProperty("filtered_total").GetInt32() > 1);
    }

    [Fact]
    public async Task Lyrics_come_from_the_database_then_the_txt_folder_else_400_or_404()
    {
        // A name without extension finds the database row stored as "Lagu Baru.txt".
        var (_, fromDb) = await _server.Get("/api/lyrics?file=Lagu%20Baru");
        // Hanya Txt has no database row, so its groups are parsed from database/txt.
        var (_, fromTxt) = await _server.Get("/api/lyrics?file=Hanya%20Txt.txt");

        Assert.Equal("Lagu Baru", fromDb.GetProperty("title").GetString());
        Assert.Equal("VERSE", fromDb.GetProperty("groups")[0].GetProperty("header").GetString());
        Assert.Equal("Dari berkas txt", fromTxt.GetProperty("groups")[0].GetProperty("slides")[0][0].GetString());
        // A missing file parameter gives 400; an unknown name gives 404 with a JSON body that
        // repeats the status.
        Assert.Equal(400, (await _server.Get("/api/lyrics")).status);
        var (status, problem) = await _server.Get("/api/lyrics?file=Tidak%20Ada");
        Assert.Equal(404, status);
        Assert.Equal(404, problem.GetProperty("status").GetInt32());
    }

    [Fact]
    public async Task Inject_compiles_into_banks_with_page_contents_and_styles_and_writes_the_playlist()
    {
        // Styles and contents are keyed by the name without extension, yet "Kasih Setia.txt" with
        // its extension still picks up its page content.
        var (status, body) = await _server.Json(HttpMethod.Post, "/api/inject", new
        {
            songs = new[] { "Kasih Setia.txt", "Lagu Baru" },
            name = "Minggu Pagi",
            styles = new Dictionary<string, string> { ["Lagu Baru"] = "worship" },
            contents = new Dictionary<string, string> { ["Kasih Setia"] = "Dari halaman" }
        }, Inject);

        Assert.Equal(200, status);
        Assert.Equal(2, body.GetProperty("compiled").GetInt32());
        var kasih = TestWorkspace.RtfOf(Path.Combine(Ws.Banks, "Kasih Setia.pro"));
        // Page content replaces the database text ("Dari database") in the compiled slides.
        Assert.Contains("Dari halaman", kasih);
        // Without a style entry a song gets the praise font; the worship entry gives Lagu Baru the
        // other font.
        Assert.Contains("CMGSans-Bold", kasih);
        Assert.Contains("TimesNewNormal-Regular", TestWorkspace.RtfOf(Path.Combine(Ws.Banks, "Lagu Baru.pro")));
        var playlist = PlaylistDocument.Parser.ParseFrom(File.ReadAllBytes(Ws.PlaylistLibrary)).RootNode.Playlists.Playlists.Single(p => p.Name == "Minggu Pagi");
        // Playlist items keep the request's order and drop the .txt extension.
        Assert.Equal(new[] { "Kasih Setia", "Lagu Baru" }, playlist.Items.Items.Select(i => i.Name));
    }

    [Fact]
    public async Task Inject_preserves_a_pro_edited_in_propresenter()
    {
        Assert.Equal(200, (await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "Dijaga" } }, Inject)).status);
        var pro = Path.Combine(Ws.Banks, "Dijaga.pro");
        // A second inject over an untouched .pro reports nothing preserved.
        Assert.Equal(0, (await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "Dijaga" } }, Inject)).body.GetProperty("preserved_count").GetInt32());
        // Appending bytes makes the file differ from what the engine last wrote, as a change made
        // in ProPresenter would.
        File.AppendAllText(pro, "suntingan");
        var edited = File.ReadAllBytes(pro);

        var (status, body) = await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "Dijaga" }, name = "Dijaga" }, Inject);

        Assert.Equal(200, status);
        Assert.Equal("Dijaga.pro", body.GetProperty("preserved")[0].GetString());
        // The edited file is left byte for byte and listed in preserved, while the playlist is
        // still written.
        Assert.Equal(edited, File.ReadAllBytes(pro));
        Assert.Contains("Dijaga", PlaylistNames());
    }

    [Fact]
    public async Task Inject_needs_its_header_refuses_path_names_and_without_a_name_only_compiles()
    {
        Assert.Equal(428, (await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "Lagu Baru" } })).status);
        // Names containing .. or a slash are refused before anything is compiled.
        Assert.Equal(400, (await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "../Lagu Baru" } }, Inject)).status);
        Assert.Equal(400, (await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "a/b" } }, Inject)).status);
        var before = PlaylistNames();

        // Without a name the songs are compiled into Banks and the playlists stay exactly as they
        // were.
        var (status, body) = await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "KJ 10 - Pujilah" } }, Inject);

        Assert.Equal(200, status);
        Assert.Contains("compile-only", body.GetProperty("message").GetString());
        Assert.True(File.Exists(Path.Combine(Ws.Banks, "KJ 10 - Pujilah.pro")));
        Assert.Equal(before, PlaylistNames());
    }

    [Fact]
    public async Task Playlist_delete_removes_it_once_then_answers_404()
    {
        // The playlist is written straight to the library file, so only the delete endpoint is
        // under test.
        Program.CreatePlaylistDirect(Ws.PlaylistLibrary, "Dihapus", new List<string> { "Lagu" }, Ws.Banks);

        Assert.Equal(428, (await _server.Json(HttpMethod.Post, "/api/playlist/delete", new { name = "Dihapus" })).status);
        Assert.Equal(200, (await _server.Json(HttpMethod.Post, "/api/playlist/delete", new { name = "Dihapus" }, Inject)).status);
        // After the first delete the name is gone, so the same request now answers 404.
        Assert.Equal(404, (await _server.Json(HttpMethod.Post, "/api/playlist/delete", new { name = "Dihapus" }, Inject)).status);
        Assert.DoesNotContain("Dihapus", PlaylistNames());
    }

    [Fact]
    public async Task Banks_clean_needs_its_confirmation_then_empties_banks_and_playlists()
    {
        // The inject makes sure Banks and the playlists are not empty before cleaning.
        await _server.Json(HttpMethod.Post, "/api/inject", new { songs = new[] { "Kasih Setia" }, name = "Bersih" }, Inject);

        Assert.Equal(428, (await _server.Json(HttpMethod.Post, "/api/banks/clean")).status);
        Assert.NotEmpty(Directory.GetFiles(Ws.Banks));
        // Cleaning needs X-Banklycs-Confirm with the value clean-banks; without it the request
        // gets 428 and Banks is left alone.
        var (status, _) = await _server.Json(HttpMethod.Post, "/api/banks/clean", null, ("X-Banklycs-Confirm", "clean-banks"));

        Assert.Equal(200, status);
        Assert.Empty(Directory.GetFiles(Ws.Banks));
        // Every playlist is removed, not only the one this test created.
        Assert.Empty(PlaylistNames());
    }

    [Fact]
    public async Task Banks_open_and_font_install_hand_over_to_the_desktop_opener()
    {
        // Banks must exist before the open request is handed over.
        Directory.CreateDirectory(Ws.Banks);

        // Both endpoints report ok once the opener program found on PATH has run.
        Assert.True((await _server.Json(HttpMethod.Post, "/api/banks/open")).body.GetProperty("ok").GetBoolean());
        Assert.True((await _server.Json(HttpMethod.Post, "/api/font/install")).body.GetProperty("ok").GetBoolean());
    }

    [Fact]
    public async Task Themes_list_the_banklycs_slides_select_saves_the_active_one_and_invalid_json_is_400()
    {
        var (_, themes) = await _server.Get("/api/themes");
        // Theme ids take the form <theme name>:<slide name>.
        Assert.Contains("Banklycs:Lyric - Worship", themes.GetProperty("items").EnumerateArray().Select(i => i.GetProperty("id").GetString()));

        try
        {
            var (_, selected) = await _server.Json(HttpMethod.Post, "/api/themes/select", new { slide_name = "Lyric - Worship" });

            Assert.Equal("Lyric - Worship", selected.GetProperty("slide").GetString());
            Assert.Equal("Lyric - Worship", (await _server.Get("/api/themes")).body.GetProperty("active").GetString());
            // The choice is saved as active_theme in config.json under the fixture's data folder.
            Assert.Equal("Lyric - Worship", JsonDocument.Parse(File.ReadAllText(_server.ConfigPath)).RootElement.GetProperty("active_theme").GetString());
            // The string is posted raw, so the server gets malformed JSON and answers 400.
            Assert.Equal(400, (await _server.Json(HttpMethod.Post, "/api/themes/select", "{tidak valid")).status);
        }
        finally
        {
            // Praise is restored because the inject tests expect the praise font for songs without
            // a style.
            await _server.Json(HttpMethod.Post, "/api/themes/select", new { slide_name = "Lyric - Praise" });
        }
    }

    [Fact]
    public async Task Settings_are_read_saved_to_config_and_invalid_json_is_400()
    {
        // db_auto_check starts out true before anything is saved.
        Assert.True((await _server.Get("/api/settings")).body.GetProperty("db_auto_check").GetBoolean());

        var (status, _) = await _server.Json(HttpMethod.Post, "/api/settings", new { db_auto_check = false });

        Assert.Equal(200, status);
        Assert.False(JsonDocument.Parse(File.ReadAllText(_server.ConfigPath)).RootElement.GetProperty("db_auto_check").GetBoolean());
        Assert.False((await _server.Get("/api/settings")).body.GetProperty("db_auto_check").GetBoolean());
        Assert.Equal(400, (await _server.Json(HttpMethod.Post, "/api/settings", "{tidak valid")).status);
        // The default is restored for tests that run later on the same server.
        await _server.Json(HttpMethod.Post, "/api/settings", new { db_auto_check = true });
    }

    [Fact]
    public async Task Reload_picks_up_a_row_added_to_the_database()
    {
        // The row is written straight into the database file; the server sees it only after
        // /api/reload.
        TestWorkspace.AddSongs(_server.DatabasePath, ("Dimuat Ulang.txt", "Dimuat Ulang", "Baris"));

        var (_, body) = await _server.Json(HttpMethod.Post, "/api/reload");

        Assert.Equal(CountRows(), body.GetProperty("song_count").GetInt32());
        Assert.Equal(1, (await _server.Get("/api/songs?q=dimuat")).body.GetProperty("count").GetInt32());
    }

    [Fact]
    public async Task Update_app_compares_the_served_release_tag()
    {
        _server.Served["release"] = System.Text.Encoding.UTF8.GetBytes("{\"tag_name\": \"v2.6\"}");
        Assert.False((await _server.Get("/api/update/app")).body.GetProperty("has_update").GetBoolean());

        // v2.10 must count as newer where v2.6 does not. A plain string comparison would put
        // "v2.10" before "v2.6", so the parts are compared as numbers.
        _server.Served["release"] = System.Text.Encoding.UTF8.GetBytes("{\"tag_name\": \"v2.10\"}");
        var (_, body) = await _server.Get("/api/update/app");

        Assert.True(body.GetProperty("has_update").GetBoolean());
        Assert.Equal("v2.10", body.GetProperty("latest").GetString());
    }

    [Fact]
    public async Task Update_db_checks_the_manifest_and_applies_only_a_verified_download()
    {
        // The local manifest's version is older than the one the served manifest will carry, so a
        // check reports an update.
        File.WriteAllText(Ws.PathIn("database", "db_manifest.json"), "{\"version\": \"2026-01-01T00:00:00Z\"}");
        // The new database is a copy of the current one with one extra row, served from the update
        // server.
        var newDb = Ws.PathIn("baru.db");
        File.Copy(_server.DatabasePath, newDb);
        TestWorkspace.AddSongs(newDb, ("Dari Pembaruan.txt", "Dari Pembaruan", "Baris"));
        var bytes = File.ReadAllBytes(newDb);
        _server.Served["banklycs.db"] = bytes;
        string Manifest(string sha) => JsonSerializer.Serialize(new { version = "2026-06-01T00:00:00Z", sha256 = sha, size = bytes.Length, url = _server.UpdateServerUrl + "banklycs.db" });

        // A wrong sha256 still shows as an update on check, but apply answers 502 and leaves the
        // database file unchanged.
        _server.Served["db_manifest.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest("00"));
        var (_, check) = await _server.Get("/api/update/db");
        Assert.True(check.GetProperty("has_update").GetBoolean());
        Assert.Equal("2026-06-01T00:00:00Z", check.GetProperty("remote").GetString());
        var oldDb = File.ReadAllBytes(_server.DatabasePath);
        Assert.Equal(502, (await _server.Json(HttpMethod.Post, "/api/update/db/apply")).status);
        Assert.Equal(oldDb, File.ReadAllBytes(_server.DatabasePath));

        // Convert.ToHexString gives the correct digest in upper-case hex; with it the download is
        // applied.
        _server.Served["db_manifest.json"] = System.Text.Encoding.UTF8.GetBytes(Manifest(Convert.ToHexString(SHA256.HashData(bytes))));
        var (status, applied) = await _server.Json(HttpMethod.Post, "/api/update/db/apply");

        Assert.Equal(200, status);
        Assert.Equal(bytes, File.ReadAllBytes(_server.DatabasePath));
        // The song count comes from the replaced file, and search finds the added row without a
        // separate reload.
        Assert.Equal(CountRows(), applied.GetProperty("song_count").GetInt32());
        Assert.Equal(1, (await _server.Get("/api/songs?q=pembaruan")).body.GetProperty("count").GetInt32());
        // The applied version is recorded locally, so a second check finds nothing newer.
        Assert.False((await _server.Get("/api/update/db")).body.GetProperty("has_update").GetBoolean());
    }

    [Fact]
    public async Task Mutations_refuse_get_and_foreign_origins_are_forbidden()
    {
        // A mutation endpoint answers GET with 405.
        Assert.Equal(405, (await _server.Get("/api/inject")).status);
        Assert.Equal(403, (await _server.Json(HttpMethod.Get, "/api/status", null, ("Origin", "http://contoh.example"))).status);
        Assert.Equal(403, (await _server.Json(HttpMethod.Get, "/api/status", null, ("Origin", "http://127.0.0.1.contoh.example"))).status);
        Assert.Equal(200, (await _server.Json(HttpMethod.Get, "/api/status", null, ("Origin", "http://localhost:5050"))).status);
    }
}
