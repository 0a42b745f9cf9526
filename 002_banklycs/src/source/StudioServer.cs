/*
 * Runs a local HTTP server that serves a static web UI from the app folder and a JSON API for
 * searching an in-memory song catalog, reading lyrics, checking and applying updates, choosing
 * slide themes and compiling songs into .pro files inside the detected presentation folder. Start
 * resolves the folders, installs the bundled theme, loads config, inject state and the catalog,
 * binds the first free port, and passes each request to ProcessRequest on the thread pool.
 * LoadCatalog swaps the catalog whole under CatalogLock, so readers work on a snapshot. InjectLock
 * serializes inject, bank cleaning and database replacement. Errors go out as problem-details JSON
 * through SendProblem, and SendJson or ServeStaticFile write and close every response they handle.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Google.Protobuf;


namespace Banklycs;

public static class StudioServer
{
    /// <summary>
    /// Current song list. LoadCatalog replaces the whole reference rather than mutating it. A
    /// request that copied the reference keeps iterating an unchanged list while a reload builds a
    /// new one.
    /// </summary>
    private static List<SongCatalogItem> Catalog = new List<SongCatalogItem>();
    /// <summary>
    /// UTC time of the last LoadCatalog. /api/status compares the database file's write time
    /// against it to flag an external change. CatalogVersion below rises by one on every load, even
    /// one that yields zero songs.
    /// </summary>
    private static DateTime CatalogLoadedAt = DateTime.MinValue;
    private static int CatalogVersion = 0;
    /// <summary>
    /// Guards only the swap of Catalog, CatalogLoadedAt and CatalogVersion; the search scan itself
    /// runs outside it.
    /// </summary>
    private static readonly object CatalogLock = new object();
    /// <summary>
    /// Held by inject, bank cleaning and database replacement, so writes to the Banks folder, the
    /// Library playlist and the database file do not interleave across concurrent requests.
    /// </summary>
    private static readonly object InjectLock = new object();
    /// <summary>
    /// Folder paths filled in by Start before any request is served. DatabaseDir and ProDir may
    /// point at a fallback location when the preferred subfolder is missing.
    /// </summary>
    private static string ProjectRoot = "";
    private static string DatabasePath = "";
    private static string DatabaseDir = "";
    private static string ProDir = "";
    private static string AppDir = "";
    /// <summary>
    /// Holds an empty string after Start when detection fails, so handlers test IsNullOrEmpty
    /// before building paths from it.
    /// </summary>
    private static string? ProPresenterDir = null;

    /// <summary>True bila path sepenuhnya berada di bawah root (pelindung path traversal).</summary>
    internal static bool IsUnder(string candidateFullPath, string rootFullPath)
    {
        // Either path empty means no containment, so callers treat the candidate as outside.
        if (string.IsNullOrEmpty(candidateFullPath) || string.IsNullOrEmpty(rootFullPath)) return false;
        var root = Path.GetFullPath(rootFullPath);
        // Appending the separator makes the prefix test folder-exact. With root C:\app the prefix
        // becomes C:\app\, so C:\apple\x fails, where a plain StartsWith would have accepted it.
        if (!root.EndsWith(Path.DirectorySeparatorChar)) root += Path.DirectorySeparatorChar;
        var candidate = Path.GetFullPath(candidateFullPath);
        // Case is ignored, as in Windows paths. The second clause accepts the root folder itself,
        // whose full path lacks the trailing separator added above.
        return candidate.StartsWith(root, StringComparison.OrdinalIgnoreCase)
            || candidate.Equals(root.TrimEnd(Path.DirectorySeparatorChar), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Sanitizes song titles for safe filesystem paths.</summary>
    public static string SanitizeDiskFileName(string name)
    {
        // Blank or whitespace-only titles map to a fixed name, so the file name is never empty.
        if (string.IsNullOrWhiteSpace(name)) return "Presentation";
        var invalid = Path.GetInvalidFileNameChars();
        var sb = new StringBuilder(name.Length);
        foreach (char c in name)
        {
            // Quote, question mark, asterisk and angle brackets are dropped outright. The
            // separator-like characters on the next line become ' - ', so 'Song: Title' reads
            // 'Song - Title' on disk; other invalid characters become '_'.
            if (c == '"' || c == '?' || c == '*' || c == '<' || c == '>') continue;
            if (c == ':' || c == '/' || c == '\\' || c == '|') sb.Append(" - ");
            else if (invalid.Contains(c)) sb.Append('_');
            else sb.Append(c);
        }
        // Collapses the whitespace runs left by the replacements. For 'Song:  Title?' the builder
        // holds 'Song -   Title', which becomes 'Song - Title'.
        string final = Regex.Replace(sb.ToString(), @"\s+", " ").Trim();
        // Merges doubled separators and strips stray dashes or spaces at both ends. 'A // B'
        // becomes 'A  -  -  B', then 'A - - B', then 'A - B'. '/Intro' goes from ' - Intro' to
        // 'Intro'.
        final = Regex.Replace(final, @"\s*-\s*-\s*", " - ").Trim('-', ' ');
        // If every character was removed, for example '???', the fixed fallback name is used
        // again.
        return string.IsNullOrEmpty(final) ? "Presentation" : final;
    }

    /// <summary>Mendeteksi folder instalasi ProPresenter otomatis.</summary>
    public static string ResolveProPresenterDir()
    {
        // Any exception during probing is logged, and the method then returns an empty string,
        // which callers treat as not detected.
        try
        {
            // The environment override wins, but only when that folder exists; otherwise probing
            // continues with the usual locations.
            string? customEnv = Environment.GetEnvironmentVariable("BANKLYCS_PROPRESENTER_DIR");
            if (!string.IsNullOrWhiteSpace(customEnv) && Directory.Exists(customEnv))
            {
                return Path.GetFullPath(customEnv);
            }

            // Probe order is the Documents special folder, then Documents and the localized
            // Dokumen folder under OneDrive, then the same pair under USERPROFILE. The first
            // folder that exists is returned.
            string docs = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
            string path = Path.Combine(docs, "ProPresenter");
            if (Directory.Exists(path)) return path;

            string onedrive = Environment.GetEnvironmentVariable("OneDrive") ?? "";
            if (!string.IsNullOrEmpty(onedrive))
            {
                path = Path.Combine(onedrive, "Documents", "ProPresenter");
                if (Directory.Exists(path)) return path;
                path = Path.Combine(onedrive, "Dokumen", "ProPresenter");
                if (Directory.Exists(path)) return path;
            }

            string profile = Environment.GetEnvironmentVariable("USERPROFILE") ?? "";
            if (!string.IsNullOrEmpty(profile))
            {
                path = Path.Combine(profile, "Documents", "ProPresenter");
                if (Directory.Exists(path)) return path;
                path = Path.Combine(profile, "Dokumen", "ProPresenter");
                if (Directory.Exists(path)) return path;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Gagal mendeteksi path ProPresenter: {ex.Message}");
        }
        // Reached when no candidate exists. The result is never null, so callers only check for
        // empty.
        return "";
    }

    private static string DetermineCategory(string name)
    {
        // Matching runs on upper-cased text. The codes are tested in a fixed order, so a name
        // containing both 'KJ 5' and 'NKB 7' is classed KJ. \b keeps a code from matching inside a
        // longer word: 'PKJ 12' misses the KJ pattern and is caught as PKJ.
        string u = name.ToUpperInvariant();
        // \s* allows zero spaces, so 'KJ123' and 'KJ 123' both qualify; a code with no digits
        // after it does not.
        if (Regex.IsMatch(u, @"\bKJ\s*\d+")) return "KJ";
        if (Regex.IsMatch(u, @"\bNKB\s*\d+")) return "NKB";
        if (Regex.IsMatch(u, @"\bPKJ\s*\d+")) return "PKJ";
        if (Regex.IsMatch(u, @"\bKK\s*\d+")) return "KK";
        if (Regex.IsMatch(u, @"\bBE\s*\d+")) return "BE";
        if (Regex.IsMatch(u, @"\bKLIK\s*\d+")) return "KLIK";
        if (Regex.IsMatch(u, @"\bNNBT\s*\d+")) return "NNBT";
        // Names without a numbered code fall back to substring keywords for the JAWA and EN
        // groups. Anything else is ID.
        if (u.Contains("KIDUNG JAWA") || u.Contains("PASAMUWAN")) return "JAWA";
        if (u.Contains("HILLSONG") || u.Contains("BETHEL") || u.Contains("ELEVATION") || u.Contains("PLANETSHAKERS") || u.Contains("TOMLIN") || u.Contains("REDMAN") || u.Contains("WICKHAM") || u.Contains("GAITHER")) return "EN";
        return "ID";
    }

    private static string ResolveStyle(Dictionary<string, string>? styles, string cleanName)
    {
        // A missing or empty style map yields the default style.
        if (styles == null || styles.Count == 0) return "praise";
        // Linear scan in dictionary order. The first key that equals the bare name, or the name
        // plus .txt or .pro, wins, compared after trimming and ignoring case. For example, key
        // 'Song A.txt' matches cleanName 'Song A'.
        foreach (var kv in styles)
        {
            string k = kv.Key.Trim();
            if (k.Equals(cleanName, StringComparison.OrdinalIgnoreCase) || 
                k.Equals(cleanName + ".txt", StringComparison.OrdinalIgnoreCase) || 
                k.Equals(cleanName + ".pro", StringComparison.OrdinalIgnoreCase))
            {
                // The matched value is trimmed and lower-cased; a null value falls back to the
                // default style.
                return kv.Value?.Trim().ToLowerInvariant() ?? "praise";
            }
        }
        return "praise";
    }

    /// <summary>Memuat katalog lagu 100% dari SQLite Database (banklycs.db) atau fallback ke txt secara cepat.</summary>
    public static void LoadCatalog()
    {
        var sw = Stopwatch.StartNew();
        // A fresh list is always built, so the published catalog is never modified in place; the
        // capacity is preallocated for a large catalog.
        var list = new List<SongCatalogItem>(25000);

        // Baca dari SQLite
        if (File.Exists(DatabasePath))
        {
            Console.WriteLine($"[CATALOG] Memuat seluruh katalog dari SQLite Database: {DatabasePath}...");
            try
            {
                // Read-only mode keeps this scan from creating the database file or taking write
                // locks on it.
                var connb = new SqliteConnectionStringBuilder
                {
                    DataSource = DatabasePath,
                    Mode = SqliteOpenMode.ReadOnly
                };
                using var conn = new SqliteConnection(connb.ToString());
                conn.Open();
                using var cmd = conn.CreateCommand();
                // Rows arrive already sorted by title ignoring case, so this path needs no sort,
                // unlike the folder fallback below.
                cmd.CommandText = "SELECT id, filename, title, artist, category FROM songs ORDER BY title COLLATE NOCASE;";
                using var reader = cmd.ExecuteReader();
                while (reader.Read())
                {
                    string filename = reader.GetString(1);
                    string title = reader.GetString(2);
                    // A null artist becomes empty and a null category becomes 'ID'. An
                    // empty-string category is recomputed from the file name by DetermineCategory
                    // further down.
                    string artist = reader.IsDBNull(3) ? "" : reader.GetString(3);
                    string category = reader.IsDBNull(4) ? "ID" : reader.GetString(4);

                    string baseName = Path.GetFileNameWithoutExtension(filename);
                    // search_index joins title, artist and the bare file name in lower case.
                    // /api/songs matches every query term against this one string.
                    string searchIndex = $"{title} {artist} {baseName}".ToLowerInvariant();

                    // pro is the bare file name plus .pro, so 'Song A.txt' gives 'Song A.pro'.
                    list.Add(new SongCatalogItem
                    {
                        filename = filename,
                        pro = baseName + ".pro",
                        title = title,
                        artist = artist,
                        category = string.IsNullOrEmpty(category) ? DetermineCategory(baseName) : category,
                        search_index = searchIndex
                    });
                }
            }
            catch (Exception ex)
            {
                // Rows read before an exception stay in the list. The folder scan below runs only
                // if the list is still empty.
                Console.WriteLine($"[WARN] Gagal membaca SQLite database: {ex.Message}");
            }
        }

        // Fallback jika SQLite kosong atau tidak ditemukan
        if (list.Count == 0 && Directory.Exists(DatabaseDir))
        {
            // Reached when the database file is missing, yields no rows, or fails before the first
            // row is added. Only .txt files directly in DatabaseDir are read.
            Console.WriteLine($"[CATALOG] Fallback memindai folder database: {DatabaseDir}...");
            try
            {
                foreach (var fp in Directory.EnumerateFiles(DatabaseDir, "*.txt", SearchOption.TopDirectoryOnly))
                {
                    string fn = Path.GetFileName(fp);
                    string baseName = Path.GetFileNameWithoutExtension(fp);

                    string songTitle = baseName;
                    string artist = "";
                    // File names of the form 'Title - Artist' are split at the first ' - '. The
                    // dash > 0 test keeps a name that begins with the separator whole, so ' - X'
                    // stays the title with an empty artist.
                    int dash = baseName.IndexOf(" - ", StringComparison.Ordinal);
                    if (dash > 0)
                    {
                        songTitle = baseName.Substring(0, dash).Trim();
                        artist = baseName.Substring(dash + 3).Trim();
                    }

                    string category = DetermineCategory(baseName);
                    string searchIndex = $"{songTitle} {artist} {baseName}".ToLowerInvariant();

                    list.Add(new SongCatalogItem
                    {
                        filename = fn,
                        pro = baseName + ".pro",
                        title = songTitle,
                        artist = artist,
                        category = category,
                        search_index = searchIndex
                    });
                }
                // Sorted only on this path, using the same case-insensitive title order the SQL
                // query produces.
                list.Sort((a, b) => string.Compare(a.title, b.title, StringComparison.OrdinalIgnoreCase));
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Gagal memindai fallback txt: {ex.Message}");
            }
        }

        // The new list, timestamp and version are published together, so a reader taking the lock
        // never pairs a new list with an old version number.
        lock (CatalogLock)
        {
            Catalog = list;
            CatalogLoadedAt = DateTime.UtcNow;
            CatalogVersion++;
        }

        sw.Stop();
        // The elapsed time covers the database read and any folder fallback.
        Console.WriteLine($"[CATALOG] Sukses memuat {Catalog.Count:N0} lagu ke RAM dalam {sw.ElapsedMilliseconds} ms!");
    }

    /// <summary>
    /// Set only after a full pass finishes. A missing presentation folder or an outer failure
    /// leaves it false, so the next call from Start or /api/themes tries again.
    /// </summary>
    private static bool ThemeEnsured = false;
    private static void EnsureProPresenterBanklycsTheme()
    {
        if (ThemeEnsured) return;
        // Without a detected presentation folder there is nothing to install into, and the flag
        // stays false for a later retry.
        if (string.IsNullOrEmpty(ProPresenterDir) || !Directory.Exists(ProPresenterDir)) return;

        try
        {
            string themeBanklycsDir = Path.Combine(ProPresenterDir, "Themes", "Banklycs");
            string themeBanklycsPath = Path.Combine(themeBanklycsDir, "Theme");
            string embeddedTheme = Path.Combine(ProjectRoot, "engine", "ThemeTemplate");
            // The stamp file records which template revision was installed. '2' is the only value
            // this code writes and accepts.
            string versionStamp = Path.Combine(themeBanklycsDir, ".theme-version");

            if (File.Exists(embeddedTheme))
            {
                // A missing Theme file means reinstall; otherwise the checks below decide.
                bool needs = !File.Exists(themeBanklycsPath);
                if (!needs)
                {
                    try
                    {
                        string installedVersion = File.Exists(versionStamp) ? File.ReadAllText(versionStamp).Trim() : "";
                        // A missing or different stamp forces reinstall without parsing either
                        // file.
                        if (installedVersion != "2")
                        {
                            needs = true;
                        }
                        else
                        {
                            byte[] installedBytes = File.ReadAllBytes(themeBanklycsPath);
                            var bDoc = Pro.SerializationInterop.RVProtoData.Template.Types.Document.Parser.ParseFrom(installedBytes);
                            byte[] sourceBytes = File.ReadAllBytes(embeddedTheme);
                            var sDoc = Pro.SerializationInterop.RVProtoData.Template.Types.Document.Parser.ParseFrom(sourceBytes);
                            // With the stamp current, reinstall happens only if the bundled
                            // template has a slide whose name, ignoring case, is absent from the
                            // installed theme. Extra slides in the installed copy do not trigger
                            // it.
                            needs = sDoc.Slides.Any(src => !bDoc.Slides.Any(s => s.Name.Equals(src.Name, StringComparison.OrdinalIgnoreCase)));
                        }
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine($"[WARN] Gagal membaca Banklycs Theme file: {ex.Message}");
                        // A file that cannot be read or parsed as a template is replaced rather
                        // than left as it is.
                        needs = true;
                    }
                }

                if (needs)
                {
                    Directory.CreateDirectory(themeBanklycsDir);
                    // The previous Theme is copied to a single .bak before the bundled file
                    // replaces it. Each reinstall overwrites that .bak.
                    if (File.Exists(themeBanklycsPath))
                    {
                        string backup = themeBanklycsPath + ".bak";
                        File.Copy(themeBanklycsPath, backup, overwrite: true);
                        Console.WriteLine($"[THEME] Backup tema lama: {backup}");
                    }
                    File.Copy(embeddedTheme, themeBanklycsPath, overwrite: true);
                    // The stamp is written after the copy, so a failed copy keeps the old stamp
                    // and the next call tries again.
                    Program.WriteAllTextAtomic(versionStamp, "2");
                    Console.WriteLine($"[THEME] Auto-injected official Banklycs Theme v2 to ProPresenter: {themeBanklycsPath}");
                }
            }

            // Bersihkan Slide Praise/Worship dari tema generik zz
            string themeZZPath = Path.Combine(ProPresenterDir, "Themes", "zz", "Theme");
            // A theme folder named zz loses every slide whose name contains 'Praise' or 'Worship'
            // (case-sensitive Contains). Its other slides keep their order.
            if (File.Exists(themeZZPath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(themeZZPath);
                    var doc = Pro.SerializationInterop.RVProtoData.Template.Types.Document.Parser.ParseFrom(bytes);
                    bool hasPraise = doc.Slides.Any(s => s.Name.Contains("Praise") || s.Name.Contains("Worship"));
                    if (hasPraise)
                    {
                        // Backup file zz asli sebelum memotong
                        string zzBackup = themeZZPath + ".bak-" + DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                        // Each prune gets its own backup named with a UTC timestamp to the second.
                        // overwrite is false, so an existing backup file is never replaced.
                        File.Copy(themeZZPath, zzBackup, overwrite: false);

                        var keep = doc.Slides.Where(s => !s.Name.Contains("Praise") && !s.Name.Contains("Worship")).ToList();
                        // Clear followed by AddRange refills the slide collection with only the
                        // kept slides, in their original order, before the document is serialized.
                        doc.Slides.Clear();
                        doc.Slides.AddRange(keep);
                        // The pruned document is written only after the backup copy above
                        // succeeded.
                        Program.WriteAllBytesAtomic(themeZZPath, doc.ToByteArray());
                        Console.WriteLine($"[THEME] Pruned duplicate Praise/Worship from zz Theme (backup: {zzBackup}).");
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARN] Gagal memangkas tema zz: {ex.Message}");
                }
            }

            ThemeEnsured = true;
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Gagal menyinkronkan tema Banklycs: {ex.Message}");
        }
    }


    // --- Pengaturan persisten & manifest database -------------------------

    private const string AppVersion = "2.7";
    /// <summary>
    /// Config and inject-state paths under the per-user local application data folder. Start sets
    /// them before LoadAppConfig and LoadInjectState run.
    /// </summary>
    private static string ConfigDir = "";
    private static string ConfigPath = "";
    private static string InjectStatePath = "";
    /// <summary>
    /// Maps each .pro file name that inject wrote into Banks to the SHA-256 hex of that file as
    /// written. Keys compare ignoring case, so 'Song.pro' and 'song.pro' share one entry. A later
    /// hash mismatch means the file changed after inject wrote it.
    /// </summary>
    private static Dictionary<string, string> InjectState =
        new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The local manifest sits beside the database file; if that path has no directory part,
    /// ProjectRoot is used instead.
    /// </summary>
    private static string DbManifestLocalPath =>
        Path.Combine(Path.GetDirectoryName(DatabasePath) ?? ProjectRoot, "db_manifest.json");
    /// <summary>
    /// Defaults used when config.json is missing or lacks a key. ProtectUserEdits makes inject skip
    /// Banks files whose content changed since inject wrote them.
    /// </summary>
    private static bool AppAutoCheck = true;
    private static bool DbAutoCheck = true;
    private static bool ProtectUserEdits = true;
    /// <summary>
    /// Both update endpoints can be overridden by an environment variable holding non-blank text;
    /// otherwise the built-in public endpoints are used. The variables are read on each access, not
    /// cached.
    /// </summary>
    private static string AppReleaseApiUrl => Environment.GetEnvironmentVariable("BANKLYCS_RELEASE_API_URL") is { } releaseUrl && !string.IsNullOrWhiteSpace(releaseUrl) ? releaseUrl :
        "https://api.github.com/repos/ixtenex/banklycs/releases/latest";
    private static string DbManifestRemoteUrl => Environment.GetEnvironmentVariable("BANKLYCS_DB_MANIFEST_URL") is { } manifestUrl && !string.IsNullOrWhiteSpace(manifestUrl) ? manifestUrl :
        "https://raw.githubusercontent.com/ixtenex/banklycs/master/database/db_manifest.json";
    /// <summary>
    /// One shared client for all update calls, with a 15-second timeout. SendAsync is called with
    /// its default completion option, so a whole response body, including a database download, must
    /// arrive within that time.
    /// </summary>
    private static readonly System.Net.Http.HttpClient UpdateHttp =
        new System.Net.Http.HttpClient { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Shape of db_manifest.json, both local and remote; readers parse it ignoring case. version,
    /// sha256 and url drive the update logic, while size is only reported to the UI.
    /// </summary>
    private sealed class DbManifest
    {
        public string version { get; set; } = "";
        public string sha256 { get; set; } = "";
        public long size { get; set; }
        public string url { get; set; } = "";
    }

    /// <summary>
    /// Applies each known key found in config.json to the static settings; a missing file keeps the
    /// defaults.
    /// </summary>
    private static void LoadAppConfig()
    {
        try
        {
            if (!File.Exists(ConfigPath)) return;
            using var doc = JsonDocument.Parse(File.ReadAllText(ConfigPath));
            // GetBoolean throws on a non-boolean value. Keys applied before the failing one keep
            // their new values, and later keys keep their defaults.
            if (doc.RootElement.TryGetProperty("app_auto_check", out var v1)) AppAutoCheck = v1.GetBoolean();
            if (doc.RootElement.TryGetProperty("db_auto_check", out var v2)) DbAutoCheck = v2.GetBoolean();
            if (doc.RootElement.TryGetProperty("protect_user_edits", out var v3)) ProtectUserEdits = v3.GetBoolean();
            if (doc.RootElement.TryGetProperty("active_theme", out var v4))
            {
                string? t = v4.GetString();
                if (!string.IsNullOrWhiteSpace(t))
                {
                    // A non-blank active_theme replaces the slide template name and clears the
                    // theme cache, so the next compile uses that template.
                    Program.ActiveSlideTemplateName = t.Trim();
                    Program.ResetThemeCache();
                }
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] config.json tidak valid, memakai default: {ex.Message}");
        }
    }

    private static void SaveAppConfig()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            // All four settings are written together, so saving after changing one keeps the
            // others as they are in memory.
            var payload = new
            {
                app_auto_check = AppAutoCheck,
                db_auto_check = DbAutoCheck,
                protect_user_edits = ProtectUserEdits,
                active_theme = Program.ActiveSlideTemplateName
            };
            Program.WriteAllTextAtomic(ConfigPath, JsonSerializer.Serialize(payload, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Gagal menyimpan config: {ex.Message}");
        }
    }

    /// <summary>
    /// Any read or parse failure is ignored and leaves the map that was in memory, which is empty
    /// at startup. Every existing Banks file then has no recorded hash for the edit check.
    /// </summary>
    private static void LoadInjectState()
    {
        try
        {
            if (!File.Exists(InjectStatePath)) return;
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(InjectStatePath));
            // Copied into a new map with a case-insensitive comparer, so lookups ignore case as
            // the field's own initializer does.
            if (dict != null) InjectState = new Dictionary<string, string>(dict, StringComparer.OrdinalIgnoreCase);
        }
        catch { }
    }

    private static void SaveInjectState()
    {
        try
        {
            Directory.CreateDirectory(ConfigDir);
            Program.WriteAllTextAtomic(InjectStatePath, JsonSerializer.Serialize(InjectState));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Gagal menyimpan inject state: {ex.Message}");
        }
    }

    /// <summary>
    /// Streams the whole file through SHA-256 and returns 64 lower-case hex characters. Inject and
    /// the database update compare these strings ignoring case.
    /// </summary>
    private static string Sha256File(string path)
    {
        using var fs = File.OpenRead(path);
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(fs)).ToLowerInvariant();
    }

    /// <summary>
    /// Returns null when the manifest is absent or unparseable; callers read that as no local
    /// version.
    /// </summary>
    private static DbManifest? ReadLocalDbManifest()
    {
        try
        {
            if (!File.Exists(DbManifestLocalPath)) return null;
            return JsonSerializer.Deserialize<DbManifest>(File.ReadAllText(DbManifestLocalPath),
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// Blocking GET of the remote manifest on the calling request's thread. A non-success status, a
    /// timeout or bad JSON all return null.
    /// </summary>
    private static DbManifest? FetchRemoteDbManifest()
    {
        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, DbManifestRemoteUrl);
            req.Headers.UserAgent.ParseAdd("Banklycs-Engine");
            using var resp = UpdateHttp.SendAsync(req).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode) return null;
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            return JsonSerializer.Deserialize<DbManifest>(body,
                new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        }
        catch { return null; }
    }

    /// <summary>
    /// Returns the raw tag, whether it is newer than AppVersion, and an error text. Either the tag
    /// is set and the error empty, or the tag is empty and the error explains why.
    /// </summary>
    private static (string latest, bool hasUpdate, string error) CheckLatestAppRelease()
    {
        try
        {
            using var req = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, AppReleaseApiUrl);
            req.Headers.UserAgent.ParseAdd("Banklycs-Engine");
            using var resp = UpdateHttp.SendAsync(req).GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
                return ("", false, $"GitHub API HTTP {(int)resp.StatusCode}");
            var body = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            using var doc = JsonDocument.Parse(body);
            var tagStr = doc.RootElement.GetProperty("tag_name").GetString();
            if (string.IsNullOrWhiteSpace(tagStr))
                return ("", false, "Tag rilis tidak terbaca");
            // One or more leading v characters are trimmed, so tag 'v2.8' parses as 2.8 and beats
            // the local 2.7. Version.TryParse needs at least major.minor, so a bare '3' is
            // reported as unrecognized.
            if (!Version.TryParse(tagStr.TrimStart('v', 'V'), out var remote))
                return ("", false, $"Tag tidak dikenali: {tagStr}");
            // An unparseable local version counts as 0.0, so any valid remote tag reads as newer.
            if (!Version.TryParse(AppVersion, out var local)) local = new Version(0, 0);
            return (tagStr, remote > local, "");
        }
        catch (Exception ex)
        {
            return ("", false, ex.Message);
        }
    }

    /// <summary>Menjalankan kernel BANKLYCS Native C# fully-portable menggunakan HttpListener dengan pemilihan port dinamis.</summary>
    public static void Start(string rootPath, int preferredPort = 5050, bool openBrowser = true, Action<int>? onListeningPort = null)
    {
        // The database file path is fixed at database/banklycs.db. The text fallback uses
        // database/txt when present, else database itself.
        ProjectRoot = rootPath;
        DatabasePath = Path.Combine(ProjectRoot, "database", "banklycs.db");
        DatabaseDir = Path.Combine(ProjectRoot, "database", "txt");
        if (!Directory.Exists(DatabaseDir))
        {
            DatabaseDir = Path.Combine(ProjectRoot, "database");
        }

        // ProDir holds prebuilt .pro files that inject copies as its last resort; engine/PRO is
        // used when database/pro is missing.
        ProDir = Path.Combine(ProjectRoot, "database", "pro");
        if (!Directory.Exists(ProDir))
        {
            ProDir = Path.Combine(ProjectRoot, "engine", "PRO");
        }

        AppDir = Path.Combine(ProjectRoot, "app");

        try
        {
            // last_port.txt is reset to 0 before binding, so a reader does not pick up a port from
            // an earlier run. The reset only happens if the engine folder already exists.
            string lastPortFile = Path.Combine(ProjectRoot, "engine", "last_port.txt");
            if (Directory.Exists(Path.GetDirectoryName(lastPortFile)))
            {
                File.WriteAllText(lastPortFile, "0");
            }
        }
        catch { }

        ProPresenterDir = ResolveProPresenterDir();
        // Detection and theme installation run before config is loaded, so they do not depend on
        // any saved setting.
        EnsureProPresenterBanklycsTheme();

        // Persistensi: folder config + baca state & manifest lokal
        ConfigDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Banklycs");
        ConfigPath = Path.Combine(ConfigDir, "config.json");
        InjectStatePath = Path.Combine(ConfigDir, "inject_state.json");
        // Config and inject state load before the catalog and before the listener starts, so even
        // the first request sees the persisted values.
        LoadAppConfig();
        LoadInjectState();

        // Muat katalog lagu ke RAM
        LoadCatalog();

        int activePort = preferredPort;
        HttpListener? listener = null;

        // Port dynamic fallback loop
        while (activePort <= preferredPort + 5)
        {
            try
            {
                listener = new HttpListener();
                listener.Prefixes.Add($"http://127.0.0.1:{activePort}/");
                listener.Start();
                break; // Berhasil terikat ke port ini
            }
            catch (HttpListenerException)
            {
                // A listener whose Start failed is closed, and a fresh one is created for the next
                // port on the following pass.
                listener?.Close();
                activePort++; // Coba port kosong berikutnya
            }
        }

        // After a failed last attempt the listener is closed but not null, so IsListening is what
        // tells success apart.
        if (listener == null || !listener.IsListening)
        {
            Console.WriteLine("[ERROR] Tidak dapat membuka port HTTP untuk Studio Console!");
            try
            {
                File.WriteAllText(Path.Combine(ProjectRoot, "engine", "last_port.txt"), "0");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Tidak dapat menulis last_port.txt: {ex.Message}");
            }

            if (onListeningPort != null)
            {
                // -1 tells the caller that no port was bound, and ExitCode 1 marks the failure for
                // the process.
                onListeningPort(-1);
            }
            Environment.ExitCode = 1;
            return;
        }

        try
        {
            string lastPortFile = Path.Combine(ProjectRoot, "engine", "last_port.txt");
            // Unlike the startup reset, this creates the engine folder if needed, so the real port
            // is recorded even on a first run.
            Directory.CreateDirectory(Path.GetDirectoryName(lastPortFile)!);
            File.WriteAllText(lastPortFile, activePort.ToString());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Tidak dapat menulis last_port.txt: {ex.Message}");
        }

        if (onListeningPort != null)
        {
            // The callback receives the bound port only after last_port.txt has been written, or
            // the write failure logged.
            onListeningPort(activePort);
        }

        string serverUrl = $"http://127.0.0.1:{activePort}";
        Console.WriteLine("==============================================================================");
        Console.WriteLine("  BANKLYCS NATIVE STUDIO CONSOLE (C# .NET 10 / ZERO-DEPENDENCY)");
        Console.WriteLine($"  URL              : {serverUrl}");
        Console.WriteLine($"  ProPresenter Dir : {(string.IsNullOrEmpty(ProPresenterDir) ? "[TIDAK TERDETEKSI]" : ProPresenterDir)}");
        Console.WriteLine($"  Database Vault   : {(File.Exists(DatabasePath) ? DatabasePath : DatabaseDir)} ({Catalog.Count:N0} lagu)");
        Console.WriteLine("==============================================================================");
        Console.WriteLine("[INFO] Tekan Ctrl+C untuk menutup server.");

        // Browser app-mode (Edge Kiosk tanpa barisan URL)
        if (openBrowser)
            Task.Run(() =>
            {
                // The short delay gives the accept loop below time to start before the browser
                // asks for the page. If the app-mode launch throws, the URL is opened through the
                // shell's default handler instead.
                Thread.Sleep(400);
                try
                {
                    Process.Start(new ProcessStartInfo
                    {
                        FileName = "msedge",
                        Arguments = $"--app={serverUrl} --start-maximized",
                        UseShellExecute = true
                    });
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARN] Edge app-mode launch failed: {ex.Message}");
                    try
                    {
                        Process.Start(new ProcessStartInfo { FileName = serverUrl, UseShellExecute = true });
                    }
                    catch (Exception ex2)
                    {
                        Console.WriteLine($"[WARN] Browser launch fallback failed: {ex2.Message}");
                    }
                }
            });

        // Main event accept thread loop
        while (listener.IsListening)
        {
            try
            {
                // GetContext blocks until a request arrives. Each context goes to the thread pool,
                // so a slow handler such as a database download does not hold up new requests.
                HttpListenerContext context = listener.GetContext();
                Task.Run(() => ProcessRequest(context));
            }
            catch (HttpListenerException)
            {
                // HttpListenerException here means the listener was stopped, which ends the loop
                // and Start.
                break; // Listener dihentikan karena shutdown
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Request listener error: {ex.Message}");
            }
        }
    }

    /// <summary>Membaca body request dengan batas ukuran byte keras (Anti-DoS).</summary>
    private static string? ReadBodyWithLimit(HttpListenerRequest req, int maxBytes = 1_000_000)
    {
        // ContentLength64 is -1 when no length is declared, so this check only rejects bodies that
        // announce an oversize length. Undeclared or chunked bodies are caught by the running
        // total.
        if (req.ContentLength64 > maxBytes) return null;
        try
        {
            using var ms = new MemoryStream();
            byte[] buffer = new byte[8192];
            int total = 0;
            int read;
            while ((read = req.InputStream.Read(buffer, 0, buffer.Length)) > 0)
            {
                total += read;
                // With the default 1,000,000-byte limit, a body of 1,000,001 bytes returns null as
                // soon as the running total passes the limit, before that chunk is buffered.
                if (total > maxBytes) return null;
                ms.Write(buffer, 0, read);
            }
            // Decoded with the request's declared encoding. Null is returned both for oversize
            // bodies and for read failures, and callers answer either case with 413.
            return req.ContentEncoding.GetString(ms.ToArray());
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Gagal membaca body request: {ex.Message}");
            return null;
        }
    }

    /// <summary>Mengirim respons error standar RFC 7807 (Problem Details for HTTP APIs).</summary>
    private static void SendProblem(HttpListenerRequest req, HttpListenerResponse res, int status, string title, string detail)
    {
        // Builds a problem-details body whose status field equals the HTTP status and whose
        // instance is the request path. SendJson sends it with the problem+json content type.
        var body = new
        {
            type = $"https://httpstatuses.io/{status}",
            title,
            status,
            detail,
            instance = req.Url?.AbsolutePath ?? "/"
        };
        SendJson(req, res, body, status, "application/problem+json; charset=utf-8");
    }

    private static void ProcessRequest(HttpListenerContext context)
    {
        // Handles one request on a pool thread: an origin check, then CORS preflight, then routing
        // by method and exact path ignoring case. Each API branch returns right after sending its
        // response.
        var req = context.Request;
        var res = context.Response;

        // Origin Filtering (Anti cross-origin dari luar aplikasi)
        string origin = req.Headers["Origin"] ?? "";
        if (!string.IsNullOrEmpty(origin) &&
            !(Uri.TryCreate(origin, UriKind.Absolute, out var originUri) && originUri.Scheme == Uri.UriSchemeHttp &&
              originUri.Host is "127.0.0.1" or "localhost"))
        {
            try
            {
                SendProblem(req, res, 403, "Forbidden", "Cross-origin requests from external origins are blocked.");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[WARN] Gagal mengirim 403: {ex.Message}");
            }
            return;
        }

        // Tambahan CORS minimal untuk origin lokal
        if (!string.IsNullOrEmpty(origin))
        {
            // Only an origin that passed the check above is echoed back, letting pages served from
            // another local port read the responses.
            res.Headers.Add("Access-Control-Allow-Origin", origin);
            res.Headers.Add("Access-Control-Allow-Methods", "GET, POST, OPTIONS");
            res.Headers.Add("Access-Control-Allow-Headers", "Content-Type");
        }

        // An OPTIONS preflight gets an empty 204 with the CORS headers above and never reaches
        // routing.
        if (req.HttpMethod.Equals("OPTIONS", StringComparison.OrdinalIgnoreCase))
        {
            res.StatusCode = 204;
            res.Close();
            return;
        }

        string urlPath = req.Url?.AbsolutePath ?? "/";

        try
        {
            // HEAD shares the GET routes; SendJson and ServeStaticFile set the headers but skip
            // the body for HEAD.
            if (req.HttpMethod.Equals("GET", StringComparison.OrdinalIgnoreCase) ||
                req.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
            {
                // --- API Endpoints (GET) ---
                if (urlPath.Equals("/api/status", StringComparison.OrdinalIgnoreCase))
                {
                    // DateTime.MinValue stands for a missing database file, and the payload turns
                    // it into an empty string.
                    DateTime dbModified = File.Exists(DatabasePath) ? File.GetLastWriteTimeUtc(DatabasePath) : DateTime.MinValue;

                    int proCount = 0;
                    if (!string.IsNullOrEmpty(ProPresenterDir))
                    {
                        string banksDir = Path.Combine(ProPresenterDir, "Libraries", "Banks");
                        if (Directory.Exists(banksDir))
                        {
                            // Counts .pro files directly in Banks. A scan error is logged and the
                            // count stays 0.
                            try { proCount = Directory.GetFiles(banksDir, "*.pro").Length; } catch (Exception ex) { Console.WriteLine($"[WARN] Banks scan error: {ex.Message}"); }
                        }
                    }

                    long dbSize = 0;
                    try
                    {
                        if (File.Exists(DatabasePath))
                            dbSize = new FileInfo(DatabasePath).Length;
                    }
                    catch (Exception ex) { Console.WriteLine($"[WARN] DB size read error: {ex.Message}"); }

                    // updated_externally compares two UTC times. A database file written after the
                    // last LoadCatalog reports true until the next reload. local_db_version reads
                    // the manifest file on each call.
                    var info = new
                    {
                        song_count = Catalog.Count,
                        db_size = dbSize,
                        catalog_loaded_at = CatalogLoadedAt == DateTime.MinValue ? "" : CatalogLoadedAt.ToString("o"),
                        db_modified_at = dbModified == DateTime.MinValue ? "" : dbModified.ToString("o"),
                        updated_externally = dbModified > CatalogLoadedAt,
                        catalog_version = CatalogVersion,
                        propresenter_dir = ProPresenterDir,
                        pro_count = proCount,
                        project_root = ProjectRoot,
                        database_dir = DatabasePath,
                        app_version = AppVersion,
                        local_db_version = ReadLocalDbManifest()?.version ?? "",
                        protect_user_edits = ProtectUserEdits
                    };
                    SendJson(req, res, info, 200);
                    return;
                }
                if (urlPath.Equals("/api/settings", StringComparison.OrdinalIgnoreCase))
                {
                    // Reports the persisted toggles and the local database version from the
                    // manifest, with no network access.
                    var local = ReadLocalDbManifest();
                    SendJson(req, res, new
                    {
                        app_version = AppVersion,
                        db_version = local?.version ?? "",
                        app_auto_check = AppAutoCheck,
                        db_auto_check = DbAutoCheck,
                        protect_user_edits = ProtectUserEdits
                    });
                    return;
                }
                if (urlPath.Equals("/api/update/app", StringComparison.OrdinalIgnoreCase))
                {
                    // Runs a blocking release check on every call and passes its tuple through,
                    // alongside fixed release and download page links.
                    var (latest, hasUpdate, error) = CheckLatestAppRelease();
                    SendJson(req, res, new
                    {
                        current = AppVersion,
                        latest,
                        has_update = hasUpdate,
                        release_url = "https://github.com/ixtenex/banklycs/releases/latest",
                        download_url = "https://selbetra.example/banklycs/#download",
                        error
                    });
                    return;
                }
                if (urlPath.Equals("/api/update/db", StringComparison.OrdinalIgnoreCase))
                {
                    // Both manifests are read on every call. An unreachable remote or a missing
                    // local version is reported as an error with has_update false.
                    var local = ReadLocalDbManifest();
                    var remote = FetchRemoteDbManifest();
                    bool hasUpdate = false;
                    string dbError = "";
                    if (remote == null)
                    {
                        dbError = "Tidak dapat mengambil manifest database (offline?)";
                    }
                    else if (local == null || string.IsNullOrEmpty(local.version))
                    {
                        dbError = "Manifest database lokal tidak ditemukan";
                    }
                    else
                    {
                        // Versions are parsed as invariant-culture timestamps with RoundtripKind
                        // and compared in time order. If either fails to parse, has_update stays
                        // false and an error text is set.
                        if (DateTime.TryParse(local.version, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var lv) &&
                            DateTime.TryParse(remote.version, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.RoundtripKind, out var rv))
                        {
                            hasUpdate = rv > lv;
                        }
                        else
                        {
                            dbError = "Format versi database tidak valid";
                        }
                    }
                    SendJson(req, res, new
                    {
                        local = local?.version ?? "",
                        remote = remote?.version ?? "",
                        remote_size = remote?.size ?? 0,
                        has_update = hasUpdate,
                        error = dbError
                    });
                    return;
                }
                if (urlPath.Equals("/api/themes", StringComparison.OrdinalIgnoreCase))
                {
                    // The theme check also runs here, so a presentation folder that appears after
                    // startup gets the bundled theme on its first listing.
                    EnsureProPresenterBanklycsTheme();

                    var items = new List<object>();

                    // 1. Pindai file Theme yang diekspos ProPresenter
                    var themeFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                    if (!string.IsNullOrEmpty(ProPresenterDir))
                    {
                        string themesDir = Path.Combine(ProPresenterDir, "Themes");
                        if (Directory.Exists(themesDir))
                        {
                            try
                            {
                                // Every file named exactly Theme at any depth under Themes is
                                // collected, and the HashSet drops duplicate paths.
                                foreach (var f in Directory.EnumerateFiles(themesDir, "Theme", SearchOption.AllDirectories))
                                {
                                    themeFiles.Add(f);
                                }
                            }
                            catch (Exception ex) { Console.WriteLine($"[WARN] Theme scan error: {ex.Message}"); }
                        }
                    }

                    // 2. Fallback: tema bawaan Banklycs bila tidak ada tema ditemukan
                    if (themeFiles.Count == 0)
                    {
                        // The bundled template is listed only when no Theme file was found at all.
                        string embedded = Path.Combine(ProjectRoot, "engine", "ThemeTemplate");
                        if (File.Exists(embedded)) themeFiles.Add(embedded);
                    }

                    // 3. Parse semua slide dari semua tema valid
                    foreach (var f in themeFiles)
                    {
                        try
                        {
                            byte[] bytes = File.ReadAllBytes(f);
                            var doc = Pro.SerializationInterop.RVProtoData.Template.Types.Document.Parser.ParseFrom(bytes);
                            
                            // The theme label comes from the Theme file's parent folder. The
                            // bundled template sits in engine and is shown as Banklycs. A slide
                            // 'Lyrics' under Themes/Worship gets id 'Worship:Lyrics'.
                            string themeFolder = Path.GetFileName(Path.GetDirectoryName(f) ?? "");
                            if (string.IsNullOrEmpty(themeFolder) || themeFolder.Equals("engine", StringComparison.OrdinalIgnoreCase))
                            {
                                themeFolder = "Banklycs";
                            }

                            foreach (var slide in doc.Slides)
                            {
                                // resolution and mode are constants here, not values read from the
                                // parsed document.
                                items.Add(new
                                {
                                    id = themeFolder + ":" + slide.Name,
                                    theme = themeFolder,
                                    label = themeFolder + " • " + slide.Name,
                                    slide_name = slide.Name,
                                    path = f,
                                    resolution = "1920 × 1080",
                                    mode = 2
                                });
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[WARN] Gagal mengurai file tema {f}: {ex.Message}");
                        }
                    }

                    // Font checks look in the system Fonts folder and in the per-user font folder,
                    // except the times.ttf check, which looks only in the system folder.
                    string fontsDir = Environment.GetFolderPath(Environment.SpecialFolder.Fonts);
                    string userFontsDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Microsoft", "Windows", "Fonts");
                    bool FileExistsInFonts(string name) => File.Exists(Path.Combine(fontsDir, name)) || File.Exists(Path.Combine(userFontsDir, name));

                    bool hasCMGSans = FileExistsInFonts("CMGSans-Bold.ttf");
                    bool hasTimesNew = FileExistsInFonts("Times New Normal Regular.ttf") || FileExistsInFonts("TimesNewNormal-Regular.ttf");
                    bool hasTimesNormal = File.Exists(Path.Combine(fontsDir, "times.ttf"));
                    bool hasArial = FileExistsInFonts("arial.ttf");

                    SendJson(req, res, new
                    {
                        active = Program.ActiveSlideTemplateName,
                        has_cmg = hasCMGSans,
                        has_times_normal = hasTimesNormal,
                        has_times_new_normal = hasTimesNew,
                        has_arial = hasArial,
                        items = items,
                        propresenter_dir = ProPresenterDir
                    });
                    return;
                }
                if (urlPath.Equals("/api/songs", StringComparison.OrdinalIgnoreCase))
                {
                    List<SongCatalogItem> localCat;
                    lock (CatalogLock)
                    {
                        // Only the reference copy happens under the lock. The scan then runs on
                        // that snapshot, so a concurrent reload cannot change the list during the
                        // loop.
                        localCat = Catalog;
                    }

                    string query = (req.QueryString["q"] ?? "").Trim().ToLowerInvariant();
                    string cat = (req.QueryString["category"] ?? "ALL").Trim().ToUpperInvariant();
                    // limit defaults to 100, and a parseable value is clamped to 1..500: limit=0
                    // gives 1 and limit=9999 gives 500. Unparseable text keeps 100.
                    int limit = 100;
                    if (int.TryParse(req.QueryString["limit"], out int lim))
                    {
                        limit = Math.Clamp(lim, 1, 500);
                    }

                    // The query is split on single spaces with empty entries removed. A song
                    // matches only if every term occurs somewhere in its search_index, in any
                    // order, so 'grace amazing' finds the same songs as 'amazing grace'.
                    var terms = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                    var results = new List<SongCatalogItem>(Math.Min(limit, 500));
                    int filteredTotal = 0;

                    foreach (var s in localCat)
                    {
                        // Category filtering is skipped for ALL, which is also the value used when
                        // the parameter is absent.
                        if (cat != "ALL" && !s.category.Equals(cat, StringComparison.OrdinalIgnoreCase)) continue;
                        if (terms.Length > 0)
                        {
                            bool match = true;
                            for (int i = 0; i < terms.Length; i++)
                            {
                                if (!s.search_index.Contains(terms[i], StringComparison.OrdinalIgnoreCase))
                                {
                                    match = false;
                                    break;
                                }
                            }
                            if (!match) continue;
                        }

                        // filtered_total counts every match even after results is full. With limit
                        // 2 and five matching songs, count is 2 and filtered_total is 5.
                        filteredTotal++;
                        if (results.Count < limit)
                        {
                            results.Add(s);
                        }
                    }

                    var payload = new
                    {
                        count = results.Count,
                        filtered_total = filteredTotal,
                        total = localCat.Count,
                        items = results
                    };
                    SendJson(req, res, payload, 200);
                    return;
                }

                if (urlPath.Equals("/api/lyrics", StringComparison.OrdinalIgnoreCase))
                {
                    // The file parameter is required. The lookup key gets .txt appended unless it
                    // already ends that way, so 'Song A' and 'Song A.txt' hit the same row.
                    string filename = (req.QueryString["file"] ?? "").Trim();
                    if (string.IsNullOrEmpty(filename))
                    {
                        SendProblem(req, res, 400, "Bad Request", "Parameter 'file' wajib disertakan.");
                        return;
                    }

                    // Baca dari SQLite Database utama secara instan
                    string content = "";
                    string title = Path.GetFileNameWithoutExtension(filename);
                    if (File.Exists(DatabasePath))
                    {
                        try
                        {
                            var connb = new SqliteConnectionStringBuilder
                            {
                                DataSource = DatabasePath,
                                Mode = SqliteOpenMode.ReadOnly
                            };
                            using var conn = new SqliteConnection(connb.ToString());
                            conn.Open();
                            using var cmd = conn.CreateCommand();
                            cmd.CommandText = "SELECT filename, title, content FROM songs WHERE filename = @f LIMIT 1;";
                            cmd.Parameters.AddWithValue("@f", filename.EndsWith(".txt", StringComparison.OrdinalIgnoreCase) ? filename : filename + ".txt");
                            using var reader = cmd.ExecuteReader();
                            if (reader.Read())
                            {
                                // A database hit replaces filename and title with the stored
                                // values; without one, the title stays the bare requested name.
                                filename = reader.GetString(0);
                                title = reader.GetString(1);
                                content = reader.GetString(2);
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[WARN] Gagal membaca lirik dari SQLite: {ex.Message}");
                        }
                    }

                    // Fallback jika db kosong/lagu tidak ditemukan
                    if (string.IsNullOrEmpty(content) && Directory.Exists(DatabaseDir))
                    {
                        // The disk fallback runs when the database is missing, failed, or returned
                        // empty content. The requested name is sanitized, given .txt, and must
                        // resolve inside DatabaseDir before it is read.
                        try
                        {
                            string expectedFilename = SanitizeDiskFileName(Path.GetFileNameWithoutExtension(filename)) + ".txt";
                            string candidate = Path.GetFullPath(Path.Combine(DatabaseDir, expectedFilename));
                            string rootFull = Path.GetFullPath(DatabaseDir);
                            if (IsUnder(candidate, rootFull) && File.Exists(candidate))
                            {
                                content = File.ReadAllText(candidate, Encoding.UTF8);
                            }
                        }
                        catch (Exception ex) { Console.WriteLine($"[WARN] Fallback txt read error: {ex.Message}"); }
                    }

                    // No content from either source yields a 404 problem.
                    if (string.IsNullOrEmpty(content))
                    {
                        SendProblem(req, res, 404, "Not Found", "Lirik lagu tidak ditemukan dalam database.");
                    return;
                }

                    // The groups returned by Program.ParseLyricContent are mapped to LyricsGroup
                    // with upper-cased headers; raw keeps the original text.
                    var groups = Program.ParseLyricContent(content)
                        .Select(g => new LyricsGroup { header = g.Name.ToUpperInvariant(), slides = g.Slides })
                        .ToList();

                    var resp = new LyricsResponse
                    {
                        filename = filename,
                        title = title,
                        groups = groups,
                        raw = content
                    };
                    SendJson(req, res, resp, 200);
                    return;
                }

                // Endpoint mutasi tidak boleh diakses dengan GET
                if (urlPath.Equals("/api/banks/clean", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/banks/open", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/font/install", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/reload", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/themes/select", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/settings", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/update/db/apply", StringComparison.OrdinalIgnoreCase) ||
                    urlPath.Equals("/api/inject", StringComparison.OrdinalIgnoreCase))
                {
                    // Known mutation paths reached by GET or HEAD get 405 here instead of falling
                    // through to the static file lookup.
                    SendProblem(req, res, 405, "Method Not Allowed", "Endpoint mutasi wajib dipanggil menggunakan HTTP POST.");
                    return;
                }

                // --- Static UI Files ---
                ServeStaticFile(req, res, urlPath);
            }
            else if (req.HttpMethod.Equals("POST", StringComparison.OrdinalIgnoreCase))
            {
                // --- API Endpoints (POST) ---
                if (urlPath.Equals("/api/settings", StringComparison.OrdinalIgnoreCase))
                {
                    // Settings bodies are capped at 4000 bytes.
                    string? bodyJson = ReadBodyWithLimit(req, 4000);
                    if (bodyJson == null) { SendProblem(req, res, 413, "Payload Too Large", "Payload settings terlalu besar."); return; }
                    try
                    {
                        using var doc = JsonDocument.Parse(bodyJson);
                        // Each present key is applied as soon as it is read. A non-boolean value
                        // throws after earlier keys were already changed in memory, and
                        // SaveAppConfig runs only if every present key parsed.
                        if (doc.RootElement.TryGetProperty("app_auto_check", out var a1)) AppAutoCheck = a1.GetBoolean();
                        if (doc.RootElement.TryGetProperty("db_auto_check", out var a2)) DbAutoCheck = a2.GetBoolean();
                        if (doc.RootElement.TryGetProperty("protect_user_edits", out var a3)) ProtectUserEdits = a3.GetBoolean();
                        SaveAppConfig();
                    }
                    catch (Exception ex) 
                    { 
                        SendProblem(req, res, 400, "Bad Request", "JSON settings tidak valid: " + ex.Message); 
                        return; 
                    }
                    // The response echoes the in-memory values after the update.
                    SendJson(req, res, new { ok = true, app_auto_check = AppAutoCheck, db_auto_check = DbAutoCheck, protect_user_edits = ProtectUserEdits });
                    return;
                }
                if (urlPath.Equals("/api/update/db/apply", StringComparison.OrdinalIgnoreCase))
                {
                    // The manifest is fetched again at apply time, so the checksum and download
                    // URL come from the current remote file rather than an earlier check.
                    var remote = FetchRemoteDbManifest();
                    if (remote == null || string.IsNullOrEmpty(remote.url))
                    {
                        SendProblem(req, res, 502, "Bad Gateway", "Manifest database tidak dapat diambil (offline?).");
                        return;
                    }
                    // The download goes to a sibling .update-tmp file, so the live database stays
                    // untouched until the checksum passes.
                    string tmpDb = DatabasePath + ".update-tmp";
                    try
                    {
                        using (var dlReq = new System.Net.Http.HttpRequestMessage(System.Net.Http.HttpMethod.Get, remote.url))
                        {
                            dlReq.Headers.UserAgent.ParseAdd("Banklycs-Engine");
                            using var resp = UpdateHttp.SendAsync(dlReq).GetAwaiter().GetResult();
                            resp.EnsureSuccessStatusCode();
                            using var http = resp.Content.ReadAsStreamAsync().GetAwaiter().GetResult();
                            using var fs = new FileStream(tmpDb, FileMode.Create, FileAccess.Write, FileShare.None);
                            http.CopyTo(fs);
                        }
                        // A digest mismatch deletes the temporary file and stops with 502; hex
                        // letter case is ignored in the comparison.
                        if (!string.Equals(Sha256File(tmpDb), remote.sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            File.Delete(tmpDb);
                            SendProblem(req, res, 502, "Checksum Mismatch", "File database yang diunduh gagal verifikasi SHA-256. Unduhan dibatalkan, database lama tetap utuh.");
                            return;
                        }
                        // Holding InjectLock keeps inject, which opens this database, and bank
                        // cleaning from running during the swap.
                        lock (InjectLock)
                        {
                            // Releases pooled SQLite connections so no open handle keeps the
                            // database file from being replaced.
                            Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
                            string backup = DatabasePath + ".bak";
                            // The current database is copied to .bak, replacing any earlier
                            // backup, before the new file is moved over it.
                            if (File.Exists(DatabasePath)) File.Copy(DatabasePath, backup, overwrite: true);
                            File.Move(tmpDb, DatabasePath, overwrite: true);
                            // The -wal and -shm sidecar files belong to the old database, and
                            // removing them keeps SQLite from pairing them with the new file.
                            // Failures here are ignored.
                            try { File.Delete(DatabasePath + "-wal"); } catch { }
                            try { File.Delete(DatabasePath + "-shm"); } catch { }
                            // The local manifest is rewritten only after the swap, so
                            // /api/update/db then reports the new version. The catalog is then
                            // rebuilt from the new file.
                            Program.WriteAllTextAtomic(DbManifestLocalPath, JsonSerializer.Serialize(remote, new JsonSerializerOptions { WriteIndented = true }));
                            LoadCatalog();
                        }
                        SendJson(req, res, new { ok = true, version = remote.version, song_count = Catalog.Count });
                    }
                    catch (Exception ex)
                    {
                        // Any failure removes the temporary file. The live database changes only
                        // at the move, so errors before it leave the file as it was.
                        try { File.Delete(tmpDb); } catch { }
                        SendProblem(req, res, 500, "Update Failed", "Gagal memperbarui database: " + ex.Message);
                    }
                    return;
                }
                if (urlPath.Equals("/api/reload", StringComparison.OrdinalIgnoreCase))
                {
                    // Rebuilds the catalog from disk and returns the new count, load time and
                    // version.
                    LoadCatalog();
                    var info = new
                    {
                        song_count = Catalog.Count,
                        catalog_loaded_at = CatalogLoadedAt == DateTime.MinValue ? "" : CatalogLoadedAt.ToString("o"),
                        catalog_version = CatalogVersion
                    };
                    SendJson(req, res, info);
                    return;
                }
                if (urlPath.Equals("/api/font/install", StringComparison.OrdinalIgnoreCase))
                {
                    // Opens the bundled font file through the shell's default handler. ok only
                    // reports that the launch started, not that the font was installed.
                    string fontPath = Path.Combine(ProjectRoot, "tools", "fonts", "CMGSans-Bold.ttf");
                    bool ok = false;
                    if (File.Exists(fontPath))
                    {
                        try
                        {
                            Process.Start(new ProcessStartInfo { FileName = fontPath, UseShellExecute = true });
                            ok = true;
                        }
                        catch (Exception ex) { Console.WriteLine($"[WARN] Font launch error: {ex.Message}"); }
                    }
                    SendJson(req, res, new { ok = ok, font = fontPath });
                    return;
                }
                if (urlPath.Equals("/api/banks/open", StringComparison.OrdinalIgnoreCase))
                {
                    bool ok = false;
                    if (!string.IsNullOrEmpty(ProPresenterDir))
                    {
                        string banksDir = Path.Combine(ProPresenterDir, "Libraries", "Banks");
                        if (Directory.Exists(banksDir))
                        {
                            try
                            {
                                // Opens the Banks folder through the shell. ok is false when the
                                // presentation folder or Banks is missing, or the launch throws.
                                Process.Start(new ProcessStartInfo { FileName = banksDir, UseShellExecute = true });
                                ok = true;
                            }
                            catch (Exception ex) { Console.WriteLine($"[WARN] Banks open error: {ex.Message}"); }
                        }
                    }
                    SendJson(req, res, new { ok = ok });
                    return;
                }
                if (urlPath.Equals("/api/banks/clean", StringComparison.OrdinalIgnoreCase))
                {
                    // Requires an exact, case-sensitive confirmation header value before anything
                    // is deleted; otherwise the answer is 428.
                    if (!string.Equals(req.Headers["X-Banklycs-Confirm"], "clean-banks", StringComparison.Ordinal))
                    {
                        SendProblem(req, res, 428, "Precondition Required", "Header X-Banklycs-Confirm: clean-banks wajib disertakan.");
                        return;
                    }
                    // Taken so cleaning cannot interleave with an inject writing into the same
                    // folder and playlist file.
                    lock (InjectLock)
                    {
                        int deleted = 0;
                        int playlistsRemoved = 0;
                        if (!string.IsNullOrEmpty(ProPresenterDir))
                        {
                            string banksDir = Path.Combine(ProPresenterDir, "Libraries", "Banks");
                            if (Directory.Exists(banksDir))
                            {
                                // Deletes each .pro directly in Banks. A file that fails to delete
                                // is logged and not counted.
                                foreach (var f in Directory.GetFiles(banksDir, "*.pro"))
                                {
                                    try
                                    {
                                        File.Delete(f);
                                        deleted++;
                                    }
                                    catch (Exception ex) { Console.WriteLine($"[WARN] Delete .pro error: {ex.Message}"); }
                                }
                            }

                            string libraryPlaylist = Path.Combine(ProPresenterDir, "Playlists", "Library");
                            if (File.Exists(libraryPlaylist))
                            {
                                try
                                {
                                    // Every playlist under the Library document's root node is
                                    // removed, and the file is rewritten only when that collection
                                    // exists. InjectState entries are left as they are.
                                    byte[] bytes = File.ReadAllBytes(libraryPlaylist);
                                    var doc = Pro.SerializationInterop.RVProtoData.PlaylistDocument.Parser.ParseFrom(bytes);
                                    if (doc.RootNode?.Playlists?.Playlists != null)
                                    {
                                        playlistsRemoved = doc.RootNode.Playlists.Playlists.Count;
                                        doc.RootNode.Playlists.Playlists.Clear();
                                        Program.WriteAllBytesAtomic(libraryPlaylist, doc.ToByteArray());
                                    }
                                }
                                catch (Exception ex) { Console.WriteLine($"[WARN] Reset playlist error: {ex.Message}"); }
                            }
                        }

                        string msg = $"Bersih: {deleted} presentasi dihapus dari Banks, {playlistsRemoved} playlist direset.";
                        SendJson(req, res, new { ok = true, deleted = deleted, playlists_removed = playlistsRemoved, message = msg });
                    }
                    return;
                }
                if (urlPath.Equals("/api/themes/select", StringComparison.OrdinalIgnoreCase))
                {
                    // Capped at 100KB. A body without a non-blank slide_name still returns ok with
                    // the active name unchanged.
                    string? body = ReadBodyWithLimit(req, 100_000);
                    if (body == null) { SendProblem(req, res, 413, "Payload Too Large", "Ukuran payload melebihi batas 100KB."); return; }

                    try
                    {
                        using var doc = JsonDocument.Parse(body);

                        if (doc.RootElement.TryGetProperty("slide_name", out var slideNameEl))
                        {
                            string? slideName = slideNameEl.GetString();
                            if (!string.IsNullOrWhiteSpace(slideName))
                            {
                                // Setting the name, clearing the theme cache and saving config
                                // happen together, so later compiles and the next start use the
                                // same template.
                                Program.ActiveSlideTemplateName = slideName.Trim();
                                Program.ResetThemeCache();
                                SaveAppConfig();
                            }
                        }
                    }
                    catch (Exception ex) { Console.WriteLine($"[WARN] Gagal parse JSON tema: {ex.Message}"); SendProblem(req, res, 400, "Bad Request", "JSON tema tidak valid: " + ex.Message); return; }

                    SendJson(req, res, new { ok = true, slide = Program.ActiveSlideTemplateName });
                    return;
                }

                if (urlPath.Equals("/api/playlist/delete", StringComparison.OrdinalIgnoreCase))
                {
                    // Uses the same confirmation header as inject, then removes a playlist by its
                    // trimmed name from the Library playlist file.
                    if (!string.Equals(req.Headers["X-Banklycs-Inject"], "1", StringComparison.Ordinal))
                    {
                        SendProblem(req, res, 428, "Precondition Required", "Header X-Banklycs-Inject: 1 wajib disertakan.");
                        return;
                    }
                    string? body = ReadBodyWithLimit(req, 10_000);
                    if (body == null) { SendProblem(req, res, 413, "Payload Too Large", "Ukuran payload melebihi batas."); return; }

                    PlaylistDeleteRequest? parsed = null;
                    try { parsed = JsonSerializer.Deserialize<PlaylistDeleteRequest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }); }
                    catch (Exception ex) { Console.WriteLine($"[WARN] Gagal deserialize request hapus playlist: {ex.Message}"); }

                    if (parsed == null || string.IsNullOrWhiteSpace(parsed.name))
                    {
                        SendProblem(req, res, 400, "Bad Request", "Field 'name' wajib diisi.");
                        return;
                    }
                    if (string.IsNullOrEmpty(ProPresenterDir) || !Directory.Exists(ProPresenterDir))
                    {
                        SendProblem(req, res, 500, "ProPresenter Not Found", "Folder ProPresenter tidak ditemukan.");
                        return;
                    }
                    // The flag returned by Program.DeletePlaylist sets both ok and the status
                    // code: 200 when a playlist was removed, 404 otherwise.
                    bool deleted = Program.DeletePlaylist(Path.Combine(ProPresenterDir, "Playlists", "Library"), parsed.name.Trim());
                    SendJson(req, res, new { ok = deleted, name = parsed.name.Trim(), message = deleted ? $"Playlist '{parsed.name.Trim()}' dihapus." : $"Playlist '{parsed.name.Trim()}' tidak ditemukan." },
                        deleted ? 200 : 404);
                    return;
                }

                if (urlPath.Equals("/api/inject", StringComparison.OrdinalIgnoreCase))
                {

                    if (!string.Equals(req.Headers["X-Banklycs-Inject"], "1", StringComparison.Ordinal))
                    {
                        SendProblem(req, res, 428, "Precondition Required", "Header X-Banklycs-Inject: 1 wajib disertakan.");
                        return;
                    }

                    // Inject bodies are capped at 1MB.
                    string? body = ReadBodyWithLimit(req, 1_000_000);
                    if (body == null) { SendProblem(req, res, 413, "Payload Too Large", "Ukuran payload melebihi batas 1MB."); return; }

                    InjectRequest? parsedReq = null;
                    try
                    {
                        parsedReq = JsonSerializer.Deserialize<InjectRequest>(body, new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
                    }
                    catch (Exception ex) { Console.WriteLine($"[WARN] Gagal deserialize request inject: {ex.Message}"); }

                    // A missing or empty songs array is rejected before anything touches disk.
                    if (parsedReq == null || parsedReq.songs == null || parsedReq.songs.Count == 0)
                    {
                        SendProblem(req, res, 400, "Bad Request", "Daftar lagu kosong atau JSON tidak valid.");
                        return;
                    }

                    if (string.IsNullOrEmpty(ProPresenterDir) || !Directory.Exists(ProPresenterDir))
                    {
                        SendProblem(req, res, 500, "ProPresenter Not Found", "Folder ProPresenter tidak ditemukan di sistem.");
                        return;
                    }

                    // Banks is created if missing. Its full path is taken so IsUnder compares
                    // normalized forms.
                    string banksDir = Path.GetFullPath(Path.Combine(ProPresenterDir, "Libraries", "Banks"));
                    Directory.CreateDirectory(banksDir);



                    // Pra-validasi nama lagu — tolak path traversal (".." / slash) sebelum disentuh disk
                    foreach (var s in parsedReq.songs)
                    {
                        // Every name is checked before any file is written, so one bad entry
                        // rejects the whole request. Names containing '..', a slash or a
                        // backslash, or in rooted form, are refused outright.
                        string nm = (s ?? string.Empty).Trim();
                        if (string.IsNullOrEmpty(nm) || nm.Contains("..", StringComparison.Ordinal) ||
                            nm.Contains('/', StringComparison.Ordinal) || nm.Contains('\\', StringComparison.Ordinal) ||
                            Path.IsPathRooted(nm))
                        {
                            SendProblem(req, res, 400, "Invalid Song Name", $"Nama lagu tidak valid: {s}");
                            return;
                        }
                        string nmNorm = nm;
                        // One trailing .pro or .txt is stripped, just as the compile loop below
                        // derives its file name.
                        if (nmNorm.EndsWith(".pro", StringComparison.OrdinalIgnoreCase)) nmNorm = nmNorm.Substring(0, nmNorm.Length - 4);
                        else if (nmNorm.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) nmNorm = nmNorm.Substring(0, nmNorm.Length - 4);
                        string safeName = SanitizeDiskFileName(nmNorm);
                        
                        try 
                        {
                            // The sanitized name must still resolve inside Banks. GetFullPath can
                            // throw on unusual input, which is treated as an invalid name.
                            string check = Path.GetFullPath(Path.Combine(banksDir, safeName + ".pro"));
                            if (!IsUnder(check, banksDir))
                            {
                                SendProblem(req, res, 400, "Invalid Song Name", $"Nama lagu tidak valid: {s}");
                                return;
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"[WARN] Nama lagu tidak dapat diresolusi ({s}): {ex.Message}");
                            SendProblem(req, res, 400, "Invalid Song Name", $"Nama lagu tidak valid: {s}");
                            return;
                        }
                    }

                    lock (InjectLock)
                    {
                        // compiled counts files written. preserved lists protected files. The two
                        // sets decide which songs go into the playlist.
                        int compiled = 0;
                        var failed = new List<string>();
                        var preserved = new List<string>();
                        var injectedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                        var skippedFiles = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                        // Buka DB sekali untuk semua lagu (anti N+1 connection)
                        SqliteConnection? dbConn = null;
                        // One read-only connection serves every lookup in this request and is
                        // disposed in the finally block. If it cannot open, lookups skip the
                        // database step.
                        if (File.Exists(DatabasePath))
                        {
                            try
                            {
                                var cb = new SqliteConnectionStringBuilder { DataSource = DatabasePath, Mode = SqliteOpenMode.ReadOnly };
                                dbConn = new SqliteConnection(cb.ToString());
                                dbConn.Open();
                            }
                            catch (Exception ex) { Console.WriteLine($"[WARN] Gagal membuka banklycs.db untuk inject on-demand: {ex.Message}"); }
                        }
                        try
                        {
                        foreach (string songInput in parsedReq.songs)
                        {
                            // Normalized the same way as in validation, so the file name here
                            // equals the one already checked.
                            string targetTitle = songInput.Trim();
                            if (targetTitle.EndsWith(".pro", StringComparison.OrdinalIgnoreCase)) targetTitle = targetTitle.Substring(0, targetTitle.Length - 4);
                            else if (targetTitle.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) targetTitle = targetTitle.Substring(0, targetTitle.Length - 4);

                            string safeTitle = SanitizeDiskFileName(targetTitle);
                            string destPro = safeTitle + ".pro";
                            var destProPath = Path.Combine(banksDir, destPro);

                            // Lindungi suntingan pengguna di ProPresenter
                            if (ProtectUserEdits && File.Exists(destProPath))
                            {
                                // With protection on, an existing file is overwritten only if its
                                // current hash equals the one recorded when inject last wrote it.
                                // A file with no record, or one changed since, is skipped but
                                // still goes into the playlist.
                                string curHash = Sha256File(destProPath);
                                InjectState.TryGetValue(destPro, out string? recordedHash);
                                if (recordedHash == null || !recordedHash.Equals(curHash, StringComparison.OrdinalIgnoreCase))
                                {
                                    preserved.Add(destPro);
                                    skippedFiles.Add(destPro);
                                    continue; // Lewati agar editan ProPresenter tidak pernah ditimpa
                                }
                            }

                            bool injected = false;

                            // Prioritas 1: content dari GUI (allow fallback without .txt/.pro or sanitized)
                            string actualTitle = targetTitle;
                            string content = "";
                            if (parsedReq.contents != null)
                            {
                                // Request content is looked up under six key forms. For 'Song: A'
                                // they are 'Song: A', 'Song: A.txt', 'Song: A.pro', 'Song - A',
                                // 'Song - A.txt' and 'Song - A.pro'. The first non-blank value
                                // wins.
                                var vars = new[] { targetTitle, targetTitle + ".txt", targetTitle + ".pro", safeTitle, safeTitle + ".txt", safeTitle + ".pro" };
                                foreach (var v in vars)
                                {
                                    if (parsedReq.contents.TryGetValue(v, out var c) && !string.IsNullOrWhiteSpace(c))
                                    {
                                        content = c;
                                        break;
                                    }
                                }
                            }

                            // Prioritas 2: cari di SQLite banklycs.db (koneksi pooled sekali)
                            if (string.IsNullOrEmpty(content) && dbConn is not null)
                            {
                                using var cmd = dbConn.CreateCommand();
                                // Matches the raw or the sanitized .txt name. ORDER BY (filename =
                                // @f) DESC puts an exact raw match first, and id breaks ties, so
                                // one row is chosen the same way each time.
                                cmd.CommandText = "SELECT title, content, filename FROM songs WHERE filename = @f OR filename = @safeF ORDER BY (filename = @f) DESC, id LIMIT 1;";
                                cmd.Parameters.AddWithValue("@f", targetTitle + ".txt");
                                cmd.Parameters.AddWithValue("@safeF", safeTitle + ".txt");
                                using var reader = cmd.ExecuteReader();
                                if (reader.Read())
                                {
                                    // The stored title replaces the requested one for compiling;
                                    // the destination file name stays the sanitized request name.
                                    actualTitle = reader.GetString(0);
                                    content = reader.GetString(1);
                                }
                            }

                            if (!string.IsNullOrEmpty(content))
                            {
                                // Program.CompileAndSaveSong writes destProPath with the style
                                // resolved for the unsanitized title.
                                injected = Program.CompileAndSaveSong(
                                    actualTitle, content, destProPath,
                                    ProjectRoot, ProPresenterDir, ResolveStyle(parsedReq.styles, targetTitle));
                            }
                            else
                            {
                                // Prioritas 3: fallback langsung disk ke database/txt (anti edge case)
                                try
                                {
                                    // The disk step reads the sanitized .txt inside DatabaseDir.
                                    // If that file is absent, a prebuilt .pro of the same name is
                                    // copied from ProDir.
                                    string diskCandidate = Path.GetFullPath(Path.Combine(DatabaseDir, safeTitle + ".txt"));
                                    string dbFull = Path.GetFullPath(DatabaseDir);
                                    if (IsUnder(diskCandidate, dbFull) && File.Exists(diskCandidate))
                                    {
                                        content = File.ReadAllText(diskCandidate, Encoding.UTF8);
                                        injected = Program.CompileAndSaveSong(actualTitle, content, destProPath,
                                            ProjectRoot, ProPresenterDir, ResolveStyle(parsedReq.styles, targetTitle));
                                    }
                                    else
                                    {
                                        // Prioritas 4: fallback salin template statis
                                        string sourcePro = Path.Combine(ProDir, destPro);
                                        if (File.Exists(sourcePro))
                                        {
                                            File.Copy(sourcePro, destProPath, overwrite: true);
                                            injected = true;
                                        }
                                    }
                                }
                                catch (Exception ex) { Console.WriteLine($"[WARN] Fallback compile error: {ex.Message}"); }
                            }

                            // Success also requires the file to exist afterwards. Its fresh hash
                            // is recorded so the next inject recognizes the file as unchanged.
                            if (injected && File.Exists(destProPath))
                            {
                                compiled++;
                                injectedFiles.Add(destPro);
                                InjectState[destPro] = Sha256File(destProPath);
                            }
                            else
                            {
                                failed.Add(destPro);
                            }
                        }
                        }
                        finally { dbConn?.Dispose(); }
                        // State is saved once after the loop and holds hashes for everything
                        // written in this request.
                        SaveInjectState();

                        // Buat Playlist ProPresenter (playlist opsional — bila name kosong, hanya kompilasi)
                        string libraryPlaylistPath = Path.Combine(ProPresenterDir, "Playlists", "Library");
                        var playlistTargetFiles = new List<string>();
                        // playlist hanya berisi lagu yang aman di-update olehnya:
                        // terkompilasi saat ini ATAU dilindungi (tidak bisa diinjeksi tanpa merusak editan)
                        foreach (var songInput in parsedReq.songs)
                        {
                            // Playlist entries follow request order and include only compiled or
                            // preserved files; failed songs are left out.
                            string targetTitle = songInput.Trim();
                            if (targetTitle.EndsWith(".pro", StringComparison.OrdinalIgnoreCase)) targetTitle = targetTitle.Substring(0, targetTitle.Length - 4);
                            else if (targetTitle.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) targetTitle = targetTitle.Substring(0, targetTitle.Length - 4);
                            string pn = SanitizeDiskFileName(targetTitle) + ".pro";
                            if (injectedFiles.Contains(pn) || skippedFiles.Contains(pn))
                                playlistTargetFiles.Add(pn);
                        }
                        // Tulis playlist hanya jika pengguna mengisi nama (opsional / compile-only)
                        if (playlistTargetFiles.Count > 0 && !string.IsNullOrWhiteSpace(parsedReq.name))
                        {
                            // Runs only when a playlist name was given and at least one file
                            // qualifies. Otherwise the request only compiles.
                            Program.CreatePlaylistDirect(
                                libraryPlaylistPath, parsedReq.name, playlistTargetFiles, banksDir);
                        }

                        string playlistLabel = string.IsNullOrWhiteSpace(parsedReq.name)
                            ? "(compile-only, tanpa playlist)"
                            : $"'{parsedReq.name}'";
                        // With 5 requested, 3 compiled, 1 preserved and 1 failed, the message
                        // reads '3 dari 5 lagu dikompilasi, 1 dilewati (...), 1 gagal.'
                        string message = $"[OK] Playlist {playlistLabel}: {compiled} dari {parsedReq.songs.Count} lagu dikompilasi";
                        if (preserved.Count > 0) message += $", {preserved.Count} dilewati (sudah diedit di ProPresenter)";
                        if (failed.Count > 0) message += $", {failed.Count} gagal";
                        message += ".";

                        // ok means nothing failed; preserved songs do not count as failures.
                        // partial means some failed while others compiled.
                        bool ok = (failed.Count == 0);
                        bool partial = (failed.Count > 0 && compiled > 0);
                        var injectResult = new
                        {
                            ok,
                            partial,
                            playlist_name = parsedReq.name,
                            requested = parsedReq.songs.Count,
                            compiled,
                            preserved_count = preserved.Count,
                            preserved,
                            failed_count = failed.Count,
                            failed,
                            message
                        };
                        // 500 is sent only when every requested song failed. In the example above
                        // the status is 200 with ok false and partial true.
                        SendJson(req, res, injectResult, failed.Count == parsedReq.songs.Count ? 500 : 200);
                        return;
                    }
                }

                // A POST to any other path gets 404.
                SendProblem(req, res, 404, "Not Found", "Endpoint tidak ditemukan.");
            }
        }
        catch (Exception ex)
        {
            // Any exception escaping a handler is logged and answered with a generic 500. If that
            // send also fails, for example because a response was already closed, it is only
            // logged.
            Console.WriteLine($"[ERROR] Handler error: {ex.Message}");
            try
            {
                SendProblem(req, res, 500, "Internal Server Error", "Terjadi kesalahan internal pada server.");
            }
            catch (Exception ex2)
            {
                Console.WriteLine($"[WARN] Gagal mengirim 500: {ex2.Message}");
            }
        }
    }

    /// <summary>Menyajikan file index.html, styles.css, atau app.js secara snappy dengan perlindungan path traversal.</summary>
    private static void ServeStaticFile(HttpListenerRequest req, HttpListenerResponse res, string urlPath)
    {
        // An empty path serves index.html. Slashes and backslashes are turned into the platform
        // separator before joining with AppDir, so '/css/site.css' becomes css\site.css on
        // Windows.
        string cleanPath = urlPath.TrimStart('/');
        if (string.IsNullOrEmpty(cleanPath)) cleanPath = "index.html";
        cleanPath = cleanPath.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        string combined = Path.GetFullPath(Path.Combine(AppDir, cleanPath));
        string appFull = Path.GetFullPath(AppDir);
        // Paths that resolve outside AppDir get the same 404 as missing files.
        if (!IsUnder(combined, appFull) || !File.Exists(combined))
        {
            SendProblem(req, res, 404, "File Not Found", "Berkas tidak ditemukan.");
            return;
        }

        string ext = Path.GetExtension(combined).ToLowerInvariant();
        // Extensions not listed are sent as application/octet-stream.
        string mimeType = ext switch
        {
            ".html" or ".htm" => "text/html; charset=utf-8",
            ".css" => "text/css; charset=utf-8",
            ".js" => "application/javascript; charset=utf-8",
            ".json" => "application/json; charset=utf-8",
            ".png" => "image/png",
            ".jpeg" or ".jpg" => "image/jpeg",
            ".svg" => "image/svg+xml",
            ".ico" => "image/x-icon",
            ".ttf" => "font/ttf",
            _ => "application/octet-stream"
        };

        // The whole file is read into memory so the exact Content-Length is known before writing.
        byte[] buffer = File.ReadAllBytes(combined);
        res.ContentType = mimeType;
        res.ContentLength64 = buffer.Length;
        res.StatusCode = 200;

        // Header keamanan klasik
        res.Headers.Add("X-Content-Type-Options", "nosniff");
        res.Headers.Add("X-Frame-Options", "DENY");
        res.Headers.Add("Referrer-Policy", "no-referrer");
        // The policy restricts scripts, fonts and fetches to this server's own origin and forbids
        // framing. Inline styles and data: images are the only exceptions.
        res.Headers.Add("Content-Security-Policy",
            "default-src 'self'; img-src 'self' data:; style-src 'self' 'unsafe-inline'; " +
            "script-src 'self'; font-src 'self'; connect-src 'self'; " +
            "frame-ancestors 'none'; base-uri 'none'");

        // HEAD gets the headers and Content-Length but no body.
        if (!req.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            res.OutputStream.Write(buffer, 0, buffer.Length);
        }
        res.Close();
    }

    /// <summary>Helper untuk serialisasi JSON native dan pengiriman respons.</summary>
    private static void SendJson(HttpListenerRequest req, HttpListenerResponse res, object data, int statusCode = 200, string contentType = "application/json; charset=utf-8")
    {
        // Uses System.Text.Json's default naming, so anonymous-type properties such as song_count
        // appear in JSON exactly as written.
        string jsonStr = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = false });
        byte[] buffer = Encoding.UTF8.GetBytes(jsonStr);

        res.ContentType = contentType;
        res.ContentLength64 = buffer.Length;
        res.StatusCode = statusCode;

        // For HEAD the Content-Length still describes the body that GET would return.
        if (!req.HttpMethod.Equals("HEAD", StringComparison.OrdinalIgnoreCase))
        {
            res.OutputStream.Write(buffer, 0, buffer.Length);
        }
        // Close ends the response, so callers must not write anything after SendJson returns.
        res.Close();
    }
}
