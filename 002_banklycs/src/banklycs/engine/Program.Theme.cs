/*
 * Loads a slide template from theme files into shared static state and turns lyric text into
 * presentation files; it also exports lyrics from a SQLite database and clears the app's compiled
 * song library and playlists. EnsureThemeLoaded fills the cached slide, the full theme document,
 * the application info and the typography once, under a lock. CompileAndSaveSong and the batch
 * compiler then pass that slide to BuildPresentation, which clones it for each lyric slide, fills
 * in RTF text and writes the file atomically. A theme must load successfully before
 * BuildPresentation is used, because the typography statics feed GetRtfString.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Google.Protobuf;
using Microsoft.Data.Sqlite;
using Pro.SerializationInterop.RVProtoData;

namespace Banklycs;

internal partial class Program
{
    /// <summary>
    /// Assigned last by EnsureThemeLoaded and declared volatile, so a thread that passes the
    /// unlocked null check also sees the theme statics below that were set before it; null means no
    /// theme is loaded.
    /// </summary>
    private static volatile Template.Types.Slide s_baseSlideTemplate = null;
    /// <summary>
    /// Whole parsed theme document the chosen slide came from; GetSlideForStyle searches it for
    /// alternate slides.
    /// </summary>
    private static Template.Types.Document s_themeDocFull = null;
    private static ApplicationInfo s_appInfo = null;
    private static readonly object s_themeLock = new object();
    /// <summary>
    /// Typography defaults used until a template is parsed; ResetThemeCache restores these same
    /// values, which also match the starting values in ParseTemplateRtfTypo.
    /// </summary>
    private static string s_tplFont = "CMGSans-Bold";
    private static double s_tplFontPt = 67.0;
    private static bool s_tplBold = true;
    /// <summary>
    /// Path of the theme file the cached slide came from; it stays empty until a load succeeds.
    /// </summary>
    private static string s_tplFile = "";

    /// <summary>
    /// Returns true when a slide template is cached and loads one on the first call. The fast path
    /// skips the lock once s_baseSlideTemplate is set, and the second check inside the lock stops
    /// two threads from both scanning. The path arguments are only used by the call that actually
    /// loads, so later calls with other paths reuse the first result until ResetThemeCache runs.
    /// </summary>
    public static bool EnsureThemeLoaded(string rootPath = null, string proPresenterDir = null)
    {
        if (s_baseSlideTemplate != null) return true;
        lock (s_themeLock)
        {
            if (s_baseSlideTemplate != null) return true;
            var themePaths = new List<string>();
            if (!string.IsNullOrEmpty(proPresenterDir) && Directory.Exists(proPresenterDir))
            {
                string themesDir = Path.Combine(proPresenterDir, "Themes");
                if (Directory.Exists(themesDir))
                {
                    try
                    {
                        // Finds every file literally named Theme below Themes. Files whose parent
                        // folder is Banklycs come first, then the rest by parent folder name, so a
                        // Banklycs theme wins in both passes below.
                        var found = Directory.GetFiles(themesDir, "Theme", SearchOption.AllDirectories)
                            .OrderBy(f => Path.GetFileName(Path.GetDirectoryName(f) ?? "").Equals("Banklycs", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                            .ThenBy(f => Path.GetFileName(Path.GetDirectoryName(f) ?? ""), StringComparer.OrdinalIgnoreCase)
                            .ToList();
                        themePaths.AddRange(found);
                    }
                    catch (Exception ex) { Console.WriteLine($"[WARN] Gagal memindai folder Themes ProPresenter: {ex.Message}"); }
                }
            }

            if (!string.IsNullOrEmpty(rootPath))
            {
                // Workspace fallbacks rank after the app's Themes folder; both folder spellings
                // are tried because file systems can be case-sensitive.
                string repoTpl = Path.Combine(rootPath, "engine", "ThemeTemplate");
                if (File.Exists(repoTpl)) themePaths.Add(repoTpl);
                repoTpl = Path.Combine(rootPath, "Engine", "ThemeTemplate");
                if (File.Exists(repoTpl)) themePaths.Add(repoTpl);
            }

            // Files beside the executable are the last candidates.
            var exeDir = AppContext.BaseDirectory;
            string embeddedTpl = Path.Combine(exeDir, "ThemeTemplate");
            if (File.Exists(embeddedTpl)) themePaths.Add(embeddedTpl);
            embeddedTpl = Path.Combine(exeDir, "engine", "ThemeTemplate");
            if (File.Exists(embeddedTpl)) themePaths.Add(embeddedTpl);

            // Drops duplicates that differ only in case and keeps the first occurrence, so the
            // priority order holds; e.g. engine/ThemeTemplate and Engine/ThemeTemplate on a
            // case-insensitive disk are both found but appear once.
            themePaths = themePaths
                .GroupBy(p => p.ToLowerInvariant())
                .Select(g => g.First())
                .ToList();

            if (themePaths.Count == 0)
            {
                Console.WriteLine("[WARN] File Tema tidak ditemukan di ProPresenter maupun engine/ThemeTemplate fallback!");
                return false;
            }

            try
            {
                Template.Types.Slide chosen = null;
                ApplicationInfo chosenInfo = null;
                string chosenFile = "";
                Template.Types.Document chosenDoc = null;

                // First pass: the first candidate, in priority order, that has a slide whose name
                // matches the active template name case-insensitively wins.
                foreach (string themeFile in themePaths)
                {
                    // A read or parse failure of any candidate leaves through the outer catch, so
                    // the whole load returns false instead of moving on to the next file.
                    byte[] bytes = File.ReadAllBytes(themeFile);
                    var d = Template.Types.Document.Parser.ParseFrom(bytes);
                    var slide = d.Slides?.FirstOrDefault(s => s.Name.Equals(GetActiveSlideTemplateName(), StringComparison.OrdinalIgnoreCase));
                    if (slide != null)
                    {
                        chosen = slide;
                        chosenInfo = d.ApplicationInfo;
                        chosenFile = themeFile;
                        chosenDoc = d;
                        break;
                    }
                }
                if (chosen == null)
                {
                    // Second pass: the first candidate with any slides wins, using its exact
                    // 'Lyric - Praise' slide if present and otherwise its first slide; a file with
                    // no slides is skipped.
                    foreach (string themeFile in themePaths)
                    {
                        byte[] bytes = File.ReadAllBytes(themeFile);
                        var d = Template.Types.Document.Parser.ParseFrom(bytes);
                        var slide = d.Slides?.FirstOrDefault(s => s.Name == "Lyric - Praise") ?? d.Slides?.FirstOrDefault();
                        if (slide != null)
                        {
                            chosen = slide;
                            chosenInfo = d.ApplicationInfo;
                            chosenFile = themeFile;
                            chosenDoc = d;
                            break;
                        }
                    }
                }
                if (chosen == null)
                {
                    Console.WriteLine("[WARN] Slide template kosong di semua file Theme!");
                    return false;
                }

                // The other statics are set before s_baseSlideTemplate, so they already match the
                // template by the time it becomes visible to the unlocked check.
                s_appInfo = chosenInfo;
                s_themeDocFull = chosenDoc;
                var (font, pt, bold) = ParseTemplateRtfTypo(chosen);
                s_tplFont = font;
                s_tplFontPt = pt;
                s_tplBold = bold;
                s_tplFile = chosenFile;
                s_baseSlideTemplate = chosen;
                Console.WriteLine($"[THEME] Loaded slide '{chosen.Name}' from {chosenFile} | font={s_tplFont} pt={s_tplFontPt} bold={s_tplBold}");
                return true;
            }
            catch (Exception ex)
            {
                Console.WriteLine($"[ERROR] Gagal memuat tema: {ex.Message}");
                return false;
            }
        }
    }

    /// <summary>
    /// Compiles one song's lyric text into a presentation file at targetFile. It returns false only
    /// when no theme can be loaded; parse and write failures propagate as exceptions. A style of
    /// 'worship' selects the theme's Lyric - Worship slide when one exists, and any other style
    /// selects the cached default.
    /// </summary>
    public static bool CompileAndSaveSong(string songName, string lyricContent, string targetFile, string rootPath = null, string proPresenterDir = null, string style = null)
    {
        if (!EnsureThemeLoaded(rootPath, proPresenterDir) || s_baseSlideTemplate == null) return false;
        var parsedGroups = ParseLyricContent(lyricContent);
        string dir = Path.GetDirectoryName(targetFile) ?? "";
        // Creates the destination folder first; a bare file name gives an empty directory, and
        // nothing is created.
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir)) Directory.CreateDirectory(dir);
        
        var activeSlide = GetSlideForStyle(style) ?? s_baseSlideTemplate;
        // Genre is derived from the chosen slide's name, e.g. 'Lyric - Worship' gives Worship.
        // GetRtfString uses it to pick fonts only when no base template is cached.
        string genre = "Praise";
        if (activeSlide.Name.Contains("Worship", StringComparison.OrdinalIgnoreCase)) genre = "Worship";
        else if (activeSlide.Name.Contains("Bible", StringComparison.OrdinalIgnoreCase)) genre = "Bible";

        return BuildPresentation(activeSlide, songName, parsedGroups, genre, targetFile, s_appInfo);
    }

    /// <summary>
    /// Writes every row of the songs table to targetDir as a text file named by its filename
    /// column, overwriting files with the same name. The database is opened read-only, and a
    /// missing database only logs an error.
    /// </summary>
    public static void ExportTxt(string rootPath, string targetDir)
    {
        string dbPath = Path.Combine(rootPath, "database", "banklycs.db");
        if (!File.Exists(dbPath))
        {
            Console.WriteLine($"[ERROR] Database tidak ditemukan di: {dbPath}");
            return;
        }
        if (!Directory.Exists(targetDir)) Directory.CreateDirectory(targetDir);
        Console.WriteLine($"[EXPORT] Mengekspor lirik dari {dbPath} ke {targetDir}...");
        var swEx = Stopwatch.StartNew();
        var builder = new SqliteConnectionStringBuilder { DataSource = dbPath, Mode = SqliteOpenMode.ReadOnly };
        int count = 0;
        using (var conn = new SqliteConnection(builder.ToString()))
        {
            conn.Open();
            using (var cmd = conn.CreateCommand())
            {
                cmd.CommandText = "SELECT filename, content FROM songs;";
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        string filename = r.GetString(0);
                        string content = r.GetString(1);
                        // File.WriteAllText with Encoding.UTF8 also writes a byte order mark at
                        // the start of each file.
                        File.WriteAllText(Path.Combine(targetDir, filename), content, System.Text.Encoding.UTF8);
                        count++;
                    }
                }
            }
        }
        swEx.Stop();
        Console.WriteLine($"[OK] Sukses mengekspor {count:N0} lagu ke '{targetDir}' dalam {swEx.ElapsedMilliseconds} ms ({swEx.Elapsed.TotalSeconds:F2} detik)!");
    }
    
    /// <summary>
    /// Deletes the .pro files directly inside Libraries/Banks and empties the child playlist list
    /// of the Playlists/Library document, keeping its root node. A failed delete is logged and not
    /// counted, so the summary reports only the files actually removed.
    /// </summary>
    public static void CleanProPresenter(string rootPath)
    {
        string proDir = StudioServer.ResolveProPresenterDir();
        if (string.IsNullOrEmpty(proDir) || !Directory.Exists(proDir))
        {
            Console.WriteLine("[WARN] Folder ProPresenter tidak ditemukan di sistem.");
            return;
        }

        // 1. Bersihkan folder Libraries\Banks
        string banksDir = Path.Combine(proDir, "Libraries", "Banks");
        int cleanedPro = 0;
        if (Directory.Exists(banksDir))
        {
            var proFiles = Directory.GetFiles(banksDir, "*.pro");
            foreach (var f in proFiles)
            {
                try { File.Delete(f); cleanedPro++; }
                catch (Exception ex) { Console.WriteLine($"[WARN] Tidak dapat menghapus {f}: {ex.Message}"); }
            }
        }

        // 2. Bersihkan isi library di Playlists\Library
        string libraryPlaylist = Path.Combine(proDir, "Playlists", "Library");
        int resetPlaylists = 0;
        if (File.Exists(libraryPlaylist))
        {
            try
            {
                byte[] bytes = File.ReadAllBytes(libraryPlaylist);
                var doc = PlaylistDocument.Parser.ParseFrom(bytes);
                if (doc.RootNode?.Playlists?.Playlists != null)
                {
                    resetPlaylists = doc.RootNode.Playlists.Playlists.Count;
                    doc.RootNode.Playlists.Playlists.Clear();
                    // The document is rewritten only when a playlist list exists; the logged count
                    // is the number of entries dropped.
                    WriteAllBytesAtomic(libraryPlaylist, doc.ToByteArray());
                }
            }
            catch (Exception ex) { Console.WriteLine($"[WARN] Reset playlist gagal: {ex.Message}"); }
        }

        Console.WriteLine($"[CLEAN] Selesai: {cleanedPro} file .pro dibersihkan dari Libraries/Banks, {resetPlaylists} playlist direset dari Playlists/Library.");
    }

    // ==== PRIVATE HELPERS ====
    
    private static bool BuildPresentation(Template.Types.Slide baseSlideTemplate, string songName, List<ParsedGroup> parsedGroups, string genre, string targetFile, ApplicationInfo appInfo)
    {
        // UUID DETERMINISTIK per lagu + persist antar-compile.
        // Prioritas: (1) UUID di file .pro lama → pertahankan (referensi cue PP tidak putus),
        //            (2) kalau baru: turunkan DARI NAMA FILE → sama di semua komputer/waktu.
        string stableUuid = null;
        // A missing or unreadable old file, or one without a UUID, falls through to the
        // name-derived UUID; read errors are only logged.
        try
        {
            if (System.IO.File.Exists(targetFile))
            {
                var oldDoc = Pro.SerializationInterop.RVProtoData.Presentation.Parser
                    .ParseFrom(System.IO.File.ReadAllBytes(targetFile));
                stableUuid = oldDoc?.Uuid?.String;
            }
        } catch (Exception ex) { Console.WriteLine($"[WARN] UUID lama tidak terbaca ({System.IO.Path.GetFileName(targetFile)}): {ex.Message}"); }
        // The name is the target file name without its extension, so recompiling song.pro on any
        // machine gives the same UUID.
        if (string.IsNullOrEmpty(stableUuid))
            stableUuid = DeterministicSongUuid(System.IO.Path.GetFileNameWithoutExtension(targetFile));

        // Only the presentation UUID stays stable between compiles; groups, cues, actions and
        // slide elements below all get fresh random GUIDs every time.
        var presentation = new Presentation()
        {
            Name = songName,
            Uuid = new UUID() { String = stableUuid },
            LastModifiedDate = new Timestamp() { Seconds = System.DateTimeOffset.UtcNow.ToUnixTimeSeconds() }
        };

        if (appInfo != null)
        {
            // Cloned so the cached theme ApplicationInfo is not attached to this presentation and
            // cannot be changed through it.
            presentation.ApplicationInfo = appInfo.Clone();
        }

        // Numbers the non-Blank cues across the whole song, not per group: Verse 1 with two
        // slides, Blank with one and Chorus with one give cue names ' 1', ' 2', '', ' 3'.
        int bagianCounter = 0;

        foreach (var grp in parsedGroups)
        {
            var groupObj = new Group()
            {
                Name = grp.Name,
                Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                Color = GetGroupColor(grp.Name)
            };

            var cueGroup = new Presentation.Types.CueGroup() { Group = groupObj };

            foreach (var slideText in grp.Slides)
            {
                var cue = new Cue()
                {
                    Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                    IsEnabled = true
                };

                // Blank group cues stay unnamed and do not advance the counter.
                if (grp.Name == "Blank")
                {
                    cue.Name = "";
                }
                else
                {
                    bagianCounter++;
                    cue.Name = $" {bagianCounter}";
                }

                // Each cue carries one presentation-slide action whose slide is a deep clone of
                // the template, so the edits below never touch the cached template shared by other
                // compiles.
                var action = new Pro.SerializationInterop.RVProtoData.Action()
                {
                    Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                    Type = Pro.SerializationInterop.RVProtoData.Action.Types.ActionType.PresentationSlide,
                    IsEnabled = true,
                    Slide = new Pro.SerializationInterop.RVProtoData.Action.Types.SlideType()
                    {
                        Presentation = new PresentationSlide()
                        {
                            BaseSlide = baseSlideTemplate.BaseSlide.Clone()
                        }
                    }
                };

                var actionSlide = action.Slide.Presentation.BaseSlide;
                actionSlide.Uuid = new UUID() { String = Guid.NewGuid().ToString() };
                
                // The template's first element is treated as the text box. A template with no
                // elements throws here, and the batch compiler records that as a per-song error.
                var slideElement = actionSlide.Elements[0].Element_;
                slideElement.Uuid = new UUID() { String = Guid.NewGuid().ToString() };

                string rtfStr = GetRtfString(slideText, genre, baseSlideTemplate);
                // The RTF is stored as UTF-8 bytes; EscapeRtf has already turned the non-ASCII
                // lyric characters into RTF escapes.
                slideElement.Text.RtfData = Google.Protobuf.ByteString.CopyFrom(System.Text.Encoding.UTF8.GetBytes(rtfStr));

                cue.Actions.Add(action);
                presentation.Cues.Add(cue);
                // The group refers to each cue by its UUID value through a new UUID message rather
                // than reusing the cue's own.
                cueGroup.CueIdentifiers.Add(new UUID() { String = cue.Uuid.String });
            }

            presentation.CueGroups.Add(cueGroup);
        }

        byte[] docBytes = presentation.ToByteArray();
        // Written through a temporary file, so a failure while writing leaves the previous
        // targetFile in place.
        WriteAllBytesAtomic(targetFile, docBytes);
        return true;
    }
}
