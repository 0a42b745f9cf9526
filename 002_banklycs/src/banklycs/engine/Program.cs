/*
 * Holds the command-line entry point and the lyric-to-presentation pipeline. Main dispatches to
 * playlist creation, text export, cleanup, the HTTP studio server or a batch compile. The batch
 * compile resolves the workspace and app data folders and loads the theme through
 * EnsureThemeLoaded. It then hashes each lyric .txt against a JSON manifest and, in parallel,
 * parses changed files with ParseLyricContent, writes them through BuildPresentation, GetRtfString
 * and EscapeRtf, and copies them into the app's Banks library. Playlist and library metadata are
 * protobuf documents that are read, edited and rewritten with WriteAllBytesAtomic, and
 * ResetThemeCache clears the shared theme statics so the next load rescans.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Text.RegularExpressions;
using Pro.SerializationInterop.RVProtoData;
using Google.Protobuf;
using Microsoft.Data.Sqlite;

namespace Banklycs;

/// <summary>
/// Escrita transacional: grava em temporário no mesmo diretório e renomeia.
/// </summary>
internal partial class Program
{
    /// <summary>
    /// Writes the bytes to a uniquely named temporary file beside the target, then moves it over
    /// the target, so a failed write leaves the existing target untouched. The finally block
    /// deletes the temporary file only when a failed write or move left it behind; a cleanup error
    /// is logged while the original exception still propagates.
    /// </summary>
    internal static void WriteAllBytesAtomic(string targetPath, byte[] bytes)
    {
        var dir = Path.GetDirectoryName(targetPath) ?? "";
        if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            Directory.CreateDirectory(dir);
        // The random suffix gives each parallel writer to the same target its own temporary file.
        var tmp = targetPath + ".tmp-" + Guid.NewGuid().ToString("N");
        try
        {
            File.WriteAllBytes(tmp, bytes);
            File.Move(tmp, targetPath, overwrite: true);
        }
        finally
        {
            if (File.Exists(tmp))
            {
                try { File.Delete(tmp); } catch (Exception ex) { Console.WriteLine($"[WARN] Temp cleanup failed for {tmp}: {ex.Message}"); }
            }
        }
    }

    /// <summary>
    /// Encoding.GetBytes adds no byte order mark, unlike File.WriteAllText with Encoding.UTF8.
    /// </summary>
    internal static void WriteAllTextAtomic(string targetPath, string contents)
    {
        WriteAllBytesAtomic(targetPath, System.Text.Encoding.UTF8.GetBytes(contents));
    }

    /// <summary>
    /// A section header must fill the whole trimmed line, in any case, with an optional number.
    /// 'verse 2' and 'Pre-Chorus' match, while 'Verse 2:' and 'Chorus x2' do not and are read as
    /// lyric lines.
    /// </summary>
    private static readonly Regex HeaderRegex = new Regex(@"^(BLANK|INTRO|VERSE(\s+\d+)?|PRE[\s\-]*CHORUS(\s+\d+)?|CHORUS(\s+\d+)?|BRIDGE(\s+\d+)?|TAG|INTERLUDE|ENDING|OUTRO|BAIT(\s+\d+)?|REFF(\s+\d+)?)$", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Fixed namespace for the name-based song UUIDs; changing it changes the UUID of every song
    /// whose .pro file is rebuilt from scratch.
    /// </summary>
    private static readonly Guid UuidNamespace = new Guid("a3f5c8d2-7b1e-4f6a-9c2d-5e8b1a4f7c03");

    /// <summary>
    /// Builds an RFC 4122 version 5 UUID. It takes SHA-1 over the namespace bytes in network order
    /// followed by the UTF-8 of the trimmed, lowercased name, keeps the first 16 bytes and sets the
    /// version and variant bits. Trimming and lowercasing make ' Song ' and 'song' give the same
    /// UUID, and the result depends on nothing but the name. stableName must not be null.
    /// </summary>
    public static string DeterministicSongUuid(string stableName)
    {
        var nsBytes = UuidNamespace.ToByteArray();
        // Guid.ToByteArray stores the first three fields little-endian; swapping puts them in the
        // big-endian order the standard hashes.
        SwapGuidEndian(nsBytes);
        var nameBytes = System.Text.Encoding.UTF8.GetBytes(stableName.Trim().ToLowerInvariant());
        var combined = new byte[nsBytes.Length + nameBytes.Length];
        nsBytes.CopyTo(combined, 0);
        nameBytes.CopyTo(combined, nsBytes.Length);
        using var sha = System.Security.Cryptography.SHA1.Create();
        var hash = sha.ComputeHash(combined);
        Array.Resize(ref hash, 16);
        // The top nibble of byte 6 becomes the version 5 and the top two bits of byte 8 become
        // binary 10 for the variant; e.g. 0xAB at byte 6 becomes 0x5B, and 0xFF at byte 8 becomes
        // 0xBF.
        hash[6] = (byte)((hash[6] & 0x0F) | 0x50);
        hash[8] = (byte)((hash[8] & 0x3F) | 0x80);
        // Swaps back because the Guid constructor reads those fields little-endian; after this
        // swap the string form shows the bytes in hash order.
        SwapGuidEndian(hash);
        return new Guid(hash).ToString();
    }

    /// <summary>
    /// Reverses bytes 0-3, 4-5 and 6-7 in place, converting between Guid's mixed-endian layout and
    /// big-endian order; applying it twice restores the input.
    /// </summary>
    private static void SwapGuidEndian(byte[] b)
    {
        var t = b[0]; b[0] = b[3]; b[3] = t;
        t = b[1]; b[1] = b[2]; b[2] = t;
        t = b[4]; b[4] = b[5]; b[5] = t;
        t = b[6]; b[6] = b[7]; b[7] = t;
    }

    /// <summary>
    /// One lyric section. Name is the display name normalized by ParseLyricContent, RawHeader is
    /// the trimmed header as written, and Slides holds each slide's lines in order.
    /// </summary>
    public class ParsedGroup
    {
        public string Name { get; set; } = "";
        public string RawHeader { get; set; } = "";
        public List<List<string>> Slides { get; set; } = new List<List<string>>();
    }

    /// <summary>
    /// Public entry to CreatePlaylist; exceptions that CreatePlaylist rethrows reach the caller.
    /// </summary>
    public static void CreatePlaylistDirect(string playlistDocPath, string playlistName, List<string> songFileNames, string proBanksDir)
    {
        CreatePlaylist(playlistDocPath, playlistName, songFileNames, proBanksDir);
    }

    /// <summary>
    /// Removes the first playlist whose name matches case-insensitively and rewrites the document.
    /// It returns false without writing when the file is missing or unparsable, has no playlist
    /// list, or has no such playlist.
    /// </summary>
    public static bool DeletePlaylist(string playlistDocPath, string playlistName)
    {
        if (!File.Exists(playlistDocPath)) return false;

        PlaylistDocument doc;
        try
        {
            doc = PlaylistDocument.Parser.ParseFrom(File.ReadAllBytes(playlistDocPath));
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Playlist tidak valid: {ex.Message}");
            return false;
        }

        var playlists = doc?.RootNode?.Playlists?.Playlists;
        if (playlists == null) return false;

        var target = playlists.FirstOrDefault(p => p.Name.Equals(playlistName, StringComparison.OrdinalIgnoreCase));
        if (target == null) return false;

        playlists.Remove(target);
        WriteAllBytesAtomic(playlistDocPath, doc.ToByteArray());
        return true;
    }

    /// <summary>
    /// Picks the workspace root. An existing directory given as the first argument wins if it does
    /// not start with '-'. Otherwise the first of the current directory, the executable's folder
    /// and the folders above it that contains a database or TXT subfolder is used, and failing all
    /// of those the current directory.
    /// </summary>
    private static string ResolveWorkspaceRoot(string[] args)
    {
        if (args.Length != 0 && !string.IsNullOrWhiteSpace(args[0]) && Directory.Exists(args[0]) && !args[0].StartsWith("-"))
            return Path.GetFullPath(args[0]);

        static bool IsWorkspace(string dir) =>
            Directory.Exists(Path.Combine(dir, "database")) || Directory.Exists(Path.Combine(dir, "TXT"));

        string cwd = Directory.GetCurrentDirectory();
        if (IsWorkspace(cwd)) return cwd;

        string exeDir = AppContext.BaseDirectory;
        if (IsWorkspace(exeDir)) return exeDir;

        string parent = Directory.GetParent(exeDir)?.FullName;
        if (parent != null && IsWorkspace(parent)) return parent;

        string grandParent = Directory.GetParent(parent ?? "")?.FullName;
        if (grandParent != null && IsWorkspace(grandParent)) return grandParent;

        return Directory.GetCurrentDirectory();
    }

    /// <summary>
    /// Dispatches on the first argument; create-playlist is handled before the workspace is
    /// resolved because it finds its own workspace. Without a --compile, --full or -Full flag the
    /// program serves the studio over HTTP. Otherwise it runs a three-step batch: prepare the app
    /// library, compile the lyrics, then clear playlists on a full rebuild. Failures set
    /// Environment.ExitCode to 1.
    /// </summary>
    static void Main(string[] args)
    {
        // UTF-8 console output lets non-ASCII song names and messages print intact.
        Console.OutputEncoding = System.Text.Encoding.UTF8;

        // Subcommand khusus playlist: create-playlist <jsonPath>
        if (args.Length >= 2 && args[0].Equals("create-playlist", StringComparison.OrdinalIgnoreCase))
        {
            HandleCreatePlaylistCommand(args[1]);
            return;
        }

        string rootPath = ResolveWorkspaceRoot(args);

        // Subcommand: export-txt
        if (args.Length >= 1 && args[0].Equals("export-txt", StringComparison.OrdinalIgnoreCase))
        {
            // Defaults to database/txt inside the workspace when no target folder is given.
            string targetDir = args.Length >= 2 ? args[1] : Path.Combine(rootPath, "database", "txt");
            ExportTxt(rootPath, targetDir);
            return;
        }

        // Subcommand: clean-propresenter
        if (args.Length >= 1 && (args[0].Equals("clean-propresenter", StringComparison.OrdinalIgnoreCase) || 
                                 args[0].Equals("clean", StringComparison.OrdinalIgnoreCase)))
        {
            CleanProPresenter(rootPath);
            return;
        }

        // Jika tidak ada flag kompilasi spesifik, anggap mode HTTP Studio Web Server
        bool isServerMode = !args.Any(a => a.Equals("--compile", StringComparison.OrdinalIgnoreCase) || 
                                          a.Equals("--full", StringComparison.OrdinalIgnoreCase) || 
                                          a.Equals("-Full", StringComparison.OrdinalIgnoreCase));

        // -Full only leaves server mode; the rebuild check below looks for --full alone, so -Full
        // runs an incremental compile.
        if (isServerMode)
        {
            // The port defaults to 5050 and is replaced by the integer after --server; a
            // non-numeric value keeps the current port, and a later --server overrides an earlier
            // one.
            int port = 5050;
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i].Equals("--server", StringComparison.OrdinalIgnoreCase) && i + 1 < args.Length)
                {
                    if (int.TryParse(args[i + 1], out int p))
                        port = p;
                }
            }
            bool noBrowser = args.Any(a => a.Equals("--no-browser", StringComparison.OrdinalIgnoreCase));
            StudioServer.Start(rootPath, port, openBrowser: !noBrowser);
            return;
        }

        Console.WriteLine("==============================================================================");
        Console.WriteLine("BANKLYCS MASTER ENGINE - PROPRESENTER 7 BATCH COMPILER");
        Console.WriteLine("==============================================================================");
        Console.WriteLine($"[INFO] Workspace Path : {rootPath}");

        // The app data folder comes from an existing second argument, otherwise from the default
        // folder under Documents, otherwise from the Documents or Dokumen folder under the path in
        // the OneDrive environment variable. If it stays null, the library and playlist steps are
        // skipped.
        string proRootDir = null;
        if (args.Length > 1 && !string.IsNullOrWhiteSpace(args[1]) && Directory.Exists(args[1]))
        {
            proRootDir = Path.GetFullPath(args[1]);
        }
        else
        {
            string defaultLoc = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "ProPresenter");
            if (Directory.Exists(defaultLoc)) proRootDir = defaultLoc;
            else
            {
                string odPath = Environment.GetEnvironmentVariable("OneDrive");
                if (!string.IsNullOrEmpty(odPath))
                {
                    defaultLoc = Path.Combine(odPath, "Documents", "ProPresenter");
                    if (Directory.Exists(defaultLoc)) proRootDir = defaultLoc;
                    else
                    {
                        defaultLoc = Path.Combine(odPath, "Dokumen", "ProPresenter");
                        if (Directory.Exists(defaultLoc)) proRootDir = defaultLoc;
                    }
                }
            }
        }

        // The full theme document is required as well as the slide, because it supplies the
        // ApplicationInfo and the slide count used below.
        if (!EnsureThemeLoaded(rootPath, proRootDir) || s_baseSlideTemplate == null || s_themeDocFull == null)
        {
            Console.WriteLine("[ERROR] File Tema tidak ditemukan di ProPresenter maupun Engine local fallback!");
            Environment.ExitCode = 1;
            return;
        }

        Template.Types.Slide slidePraise = s_baseSlideTemplate;
        Template.Types.Document themeDoc = s_themeDocFull;

        Console.WriteLine($"[OK] Tema berhasil dimuat ({s_tplFile}):");
        Console.WriteLine($"     - Total slide dalam tema : {themeDoc.Slides.Count}");
        Console.WriteLine($"     - Default Template Slide : {slidePraise.Name} (Canvas 1920x1080)");

        // 1. Bersihkan Library ProPresenter (jika rootDir ditemukan)
        string libBanks = null;
        // Only --full, in any case, selects a full rebuild; it also turns off manifest-based
        // skipping.
        bool fullRebuild = args.Any(a => a.Equals("--full", StringComparison.OrdinalIgnoreCase));
        if (proRootDir != null && Directory.Exists(Path.Combine(proRootDir, "Libraries")))
        {
            string libDir = Path.Combine(proRootDir, "Libraries");
            // A full rebuild recursively deletes a fixed list of library folders and every .pro in
            // Banks; delete failures are logged and the run continues.
            if (fullRebuild)
            {
                Console.WriteLine("\n[1/3] Membersihkan & Mengatur ProPresenter Libraries (REBUILD Penuh)...");
                var oldConfigs = new[] { "A - IP26", "B - IP26", "A - Statics", "B - Statics", "X - Jordan", "Sesi 1", "Sesi 2", "Temp" };
                foreach (string cfg in oldConfigs)
                {
                    string d = Path.Combine(libDir, cfg);
                    if (Directory.Exists(d))
                    {
                        try { Directory.Delete(d, true); Console.WriteLine($"  -> Menghapus library lama/sesi: {cfg}"); } catch (Exception ex) { Console.WriteLine($"  [WARN] Tidak dapat menghapus {cfg}: {ex.Message}"); }
                    }
                }
                libBanks = Path.Combine(libDir, "Banks");
                Directory.CreateDirectory(libBanks);
                string[] oldBank = Directory.GetFiles(libBanks, "*.pro");
                foreach (string old in oldBank)
                {
                    try { File.Delete(old); } catch (Exception ex) { Console.WriteLine($"  [WARN] Tidak dapat menghapus {old}: {ex.Message}"); }
                }
                Console.WriteLine($"  -> Folder ProPresenter Library 'Banks' dibersihkan total.");
            }
            else
            {
                // MODE INCREMENTAL (default): library lain & file .pro existing
                // TIDAK dihapus — yang dikompilasi ulang hanya yang berubah/baru.
                Console.WriteLine("\n[1/3] Mode Incremental: library lain & file .pro existing DIAMANKAN (tidak dibersihkan).");
                libBanks = Path.Combine(libDir, "Banks");
                Directory.CreateDirectory(libBanks);
            }
            // Banks is registered in the app's library metadata in both modes, once the folder
            // exists.
            RegisterLibraries(libDir);
        }
        else
        {
            Console.WriteLine("\n[1/3] Skip library ProPresenter (tidak ada folder Libraries aktif), fokus ke direktori output workspace...");
        }

        // 2. Kompilasi semua lagu (parallel + incremental)
        string bankDir = Path.Combine(rootPath, "database", "txt");
        // The lyric source falls back from database/txt to database to TXT, and the compiled
        // output from database/pro to engine/PRO to PRO; the output folder is created if it is
        // still missing.
        if (!Directory.Exists(bankDir)) bankDir = Path.Combine(rootPath, "database");
        if (!Directory.Exists(bankDir)) bankDir = Path.Combine(rootPath, "TXT");
        string proBanksDir = Path.Combine(rootPath, "database", "pro");
        if (!Directory.Exists(proBanksDir)) proBanksDir = Path.Combine(rootPath, "engine", "PRO");
        if (!Directory.Exists(proBanksDir)) proBanksDir = Path.Combine(rootPath, "PRO");
        Directory.CreateDirectory(proBanksDir);
        // The manifest maps each lyric base name to the SHA-256 of its file. The Engine spelling
        // is used only when the engine file is missing and the Engine one exists.
        string manifestPath = Path.Combine(rootPath, "engine", "compile_manifest.json");
        if (!File.Exists(manifestPath) && File.Exists(Path.Combine(rootPath, "Engine", "compile_manifest.json")))
            manifestPath = Path.Combine(rootPath, "Engine", "compile_manifest.json");

        // --full = rebuild total, abaikan manifest lama
        if (fullRebuild)
        {
            // Bersihkan juga file .pro yang TXT-nya sudah tidak ada (fix orphan .pro)
            foreach (var stale in Directory.GetFiles(proBanksDir, "*.pro"))
            {
                // A full rebuild clears every compiled .pro, so songs whose text was removed do
                // not survive.
                try { File.Delete(stale); } catch (Exception ex) { Console.WriteLine($"[WARN] Tidak dapat menghapus {stale}: {ex.Message}"); }
            }
        }

        // Lyrics are collected recursively, but the output is flat: each .pro is named only by its
        // text file's base name.
        string[] bankFiles = Directory.GetFiles(bankDir, "*.txt", SearchOption.AllDirectories);

        var oldManifest = LoadManifest(manifestPath);
        var newManifest = new Dictionary<string, string>();
        long skipCount = 0;
        // An empty or unreadable manifest also turns off skipping, so such a run compiles
        // everything and skips the orphan cleanup below.
        bool incremental = !fullRebuild && oldManifest.Count > 0;

        Console.WriteLine($"\n[2/3] Mengompilasi Master BANKS ({bankFiles.Length} Lagu menggunakan '{slidePraise.Name}')...");
        if (incremental) Console.WriteLine("     Mode INCREMENTAL: lagu yang tidak berubah dilewati (pakai --full untuk rebuild total).");

        var sw = System.Diagnostics.Stopwatch.StartNew();
        int processedCount = 0, copiedCount = 0;
        var errorQueue = new System.Collections.Concurrent.ConcurrentQueue<string>();
        // Guards newManifest, a plain Dictionary written by parallel workers; the counters use
        // Interlocked and the errors go to a ConcurrentQueue.
        object manifestLock = new object();

        System.Threading.Tasks.Parallel.ForEach(bankFiles, new System.Threading.Tasks.ParallelOptions() { MaxDegreeOfParallelism = Environment.ProcessorCount }, f =>
        {
            try
            {
                string baseName = Path.GetFileNameWithoutExtension(f);
                string currentHash = ComputeFileHash(f);
                string proTargetFile = Path.Combine(proBanksDir, baseName + ".pro");

                // A song is skipped only when the run is incremental, its hash equals the old
                // manifest entry, its .pro exists in the output folder and, when a library is in
                // use, its library copy exists too. E.g. a deleted library copy forces a recompile
                // even though the hash is unchanged.
                bool needsCompile = true;
                lock(manifestLock)
                {
                    // The new hash is recorded up front; the catch below removes it again if this
                    // song fails.
                    newManifest[baseName] = currentHash;
                    if (incremental && oldManifest.TryGetValue(baseName, out var oldHash) && oldHash == currentHash && File.Exists(proTargetFile))
                    {
                        // MUST ALSO CHECK IF TARGET LIBRARY FILE EXISTS BEFORE SKIPPING
                        if (libBanks == null || File.Exists(Path.Combine(libBanks, baseName + ".pro")))
                        {
                            needsCompile = false;
                        }
                        else
                        {
                            needsCompile = true;
                        }
                    }
                }

                if (needsCompile)
                {
                    var groups = ParseLyricFile(f);
                    BuildPresentation(slidePraise, baseName, groups, "Praise", proTargetFile, themeDoc.ApplicationInfo);
                    Interlocked.Increment(ref processedCount);
                }
                else
                {
                    Interlocked.Increment(ref skipCount);
                }

                if (libBanks != null)
                {
                    string libCopyFile = Path.Combine(libBanks, baseName + ".pro");
                    // Copies into the library when the song was just compiled, when the copy is
                    // missing, or when its size differs from the output file, so a stale copy of
                    // another size is refreshed even for a skipped song.
                    if (needsCompile || !File.Exists(libCopyFile) || new FileInfo(libCopyFile).Length != new FileInfo(proTargetFile).Length)
                    {
                        File.Copy(proTargetFile, libCopyFile, overwrite: true);
                        Interlocked.Increment(ref copiedCount);
                    }
                }
            }
            catch (Exception ex)
            {
                // Isolasi per-lagu: satu file rusak TIDAK menghentikan kompilasi yang lain
                lock (manifestLock) newManifest.Remove(Path.GetFileNameWithoutExtension(f));
                // Failed songs are dropped from the new manifest so the next incremental run
                // retries them, and each is reported with its file name.
                errorQueue.Enqueue($"{Path.GetFileName(f)} => {ex.Message}");
            }

            // Approximate number of finished songs; a progress line is printed whenever it is a
            // multiple of 2000.
            int p = processedCount + (int)skipCount + errorQueue.Count;
            if (p % 2000 == 0) Console.WriteLine($"     Progress: {p} / {bankFiles.Length} lagu diproses ({sw.ElapsedMilliseconds} ms)");
        });

        sw.Stop();
        var errors = errorQueue.ToList();
        if (errors.Count > 0)
        {
            // The full error list goes to engine/last_errors.txt, and only the first ten are
            // echoed.
            string errLog = Path.Combine(rootPath, "engine", "last_errors.txt");
            File.WriteAllLines(errLog, errors, System.Text.Encoding.UTF8);
            Console.WriteLine($"  [WARNING] {errors.Count} file GAGAL dikompilasi (yang lain tetap diproses). Detail: {errLog}");
            foreach (var e in errors.Take(10)) Console.WriteLine($"    - {e}");
        }
        Console.WriteLine($"  -> Baru/diubah: {processedCount} | Dilewati (unchanged): {skipCount} | Disalin ke library: {copiedCount} | Waktu: {sw.ElapsedMilliseconds / 1000.0:F1} detik.");

        // Cleanup INCREMENTAL: hapus .pro yatim (TXT-nya sudah tidak ada) supaya
        // library komputer ini tetap selaras dengan folder lagu.
        // AMAN antar komputer: library lain TIDAK disentuh —
        // hanya .pro di proBanksDir + Libraries/Banks yang namanya tidak ada di TXT.
        if (incremental)
        {
            // Orphans are matched by base name, case-insensitively, against the current lyric
            // files. This runs only in incremental mode, because a full rebuild has already
            // emptied the output folder.
            var currentNames = new HashSet<string>(bankFiles.Select(f => Path.GetFileNameWithoutExtension(f)), StringComparer.OrdinalIgnoreCase);
            int orphanCount = 0;
            foreach (var stale in Directory.GetFiles(proBanksDir, "*.pro"))
            {
                if (!currentNames.Contains(Path.GetFileNameWithoutExtension(stale)))
                {
                    try
                    {
                        File.Delete(stale);
                        // The library copy is removed only after the output file is deleted, and
                        // the orphan is counted only when both deletes succeed.
                        if (libBanks != null)
                        {
                            string staleLib = Path.Combine(libBanks, Path.GetFileName(stale));
                            if (File.Exists(staleLib)) File.Delete(staleLib);
                        }
                        orphanCount++;
                    }
                    catch (Exception ex) { Console.WriteLine($"[WARN] Tidak dapat menghapus {stale}: {ex.Message}"); }
                }
            }
            if (orphanCount > 0) Console.WriteLine($"  -> {orphanCount} file .pro yatim (TXT sudah dihapus) ikut dibersihkan.");
        }

        // The manifest is rewritten when something compiled, on every non-incremental run, or when
        // errors removed entries; an incremental run where nothing changed keeps the old file.
        if (processedCount > 0 || !incremental || errors.Count > 0)
            SaveManifest(manifestPath, newManifest);

        // 3. Bersihkan Playlist ProPresenter HANYA pada FULL REBUILD (--full).
        //    Incremental TIDAK menyentuh playlist hasil export .ppl — playlist komputer ini
        //    tetap apa adanya dan aman antar mesin.
        if (proRootDir != null && fullRebuild)
        {
            // Playlists are replaced by an empty document only on a full rebuild, and only when
            // the Library file or its Playlists folder exists.
            Console.WriteLine("\n[3/3] Membersihkan Playlist ProPresenter (HANYA pada REBUILD Penuh)...");
            string playlistLibrary = Path.Combine(proRootDir, "Playlists", "Library");
            if (File.Exists(playlistLibrary) || Directory.Exists(Path.GetDirectoryName(playlistLibrary)))
                ClearPlaylists(playlistLibrary);
        }
        else if (proRootDir != null)
        {
            Console.WriteLine("\n[3/3] Playlist ibadah existing DIAMANKAN (mode incremental).");
        }

        Console.WriteLine("\n==============================================================================");
        // Any per-song error makes the process exit with code 1, even though the other songs
        // compiled.
        if (errors.Count > 0)
        {
            Console.WriteLine($"SELESAI DENGAN {errors.Count} ERROR — periksa Engine\\last_errors.txt sebelum tayang!");
            Environment.ExitCode = 1;
        }
        else
        {
            Console.WriteLine("SUKSES! BANK LAGU TERKOMPILASI & TERSENTRYASI (playlist/library lain aman).");
        }
        Console.WriteLine("==============================================================================");
    }

    /// <summary>
    /// Rewrites the app's library list so it holds the kept existing libraries plus one fresh Banks
    /// entry. Only the first of LibraryData and Library that exists and parses is merged; a file
    /// that throws is logged and the next one is tried. The same bytes go to both files, so they
    /// stay identical.
    /// </summary>
    private static void RegisterLibraries(string proLibDir)
    {
        string targetLibPath = Path.Combine(proLibDir, "Library");
        string targetLibDataPath = Path.Combine(proLibDir, "LibraryData");

        // MERGE: baca konfigurasi library LAIN yang sudah ada (preservasi multi-komputer/legacy)
        var merged = new Library() { LibraryChildren = new Library.Types.LibraryArray() };
        foreach (var path in new[] { targetLibDataPath, targetLibPath })
        {
            try
            {
                if (File.Exists(path))
                {
                    var existing = Library.Parser.ParseFrom(File.ReadAllBytes(path));
                    if (existing?.LibraryChildren != null)
                        foreach (var lib in existing.LibraryChildren.Libraries)
                        {
                            string url = lib.Url?.AbsoluteString ?? "";
                            // JANGAN ikutsertakan Banks BA bekas (kita daftarkan ulang yang baru di bawah)
                            if (url.EndsWith("Banks", StringComparison.OrdinalIgnoreCase) || string.IsNullOrEmpty(url)) continue;
                            // Hanya pertahankan jika foldernya MASIH ADA di komputer ini
                            if (Directory.Exists(url) || url.Contains("Libraries"))
                                merged.LibraryChildren.Libraries.Add(lib);
                        }
                    // Stops after the first existing file that parsed, even if it held no
                    // libraries; a parse failure skips this break and falls through to the next
                    // path.
                    break;
                }
            }
            catch (Exception ex) { Console.WriteLine($"[WARN] Gagal membaca metadata Library ({path}): {ex.Message}"); }
        }

        string proBanksDirPath = Path.Combine(proLibDir, "Banks");
        // Banks is registered with both an absolute Windows path and a path relative to the Show
        // root, the same layout CreatePlaylist uses for its items.
        var banksLib = new Library()
        {
            Url = new URL()
            {
                AbsoluteString = proBanksDirPath,
                Platform = URL.Types.Platform.Win32,
                Local = new URL.Types.LocalRelativePath()
                {
                    Root = URL.Types.LocalRelativePath.Types.Root.Show,
                    Path = "Libraries/Banks"
                }
            }
        };
        merged.LibraryChildren.Libraries.Add(banksLib);

        byte[] libBytes = merged.ToByteArray();
        WriteAllBytesAtomic(targetLibPath, libBytes);
        WriteAllBytesAtomic(targetLibDataPath, libBytes);
        Console.WriteLine($"  -> Metadata Library terdaftar: {merged.LibraryChildren.Libraries.Count} library (termasuk 'Banks', library lain dipertahankan).");
    }

    /// <summary>
    /// Replaces the whole playlist document with a new empty root named Library. Unlike
    /// CleanProPresenter it never reads the old file, so anything else in it is lost. Failures are
    /// logged and not thrown.
    /// </summary>
    private static void ClearPlaylists(string playlistDocPath)
    {
        try
        {
            string dir = Path.GetDirectoryName(playlistDocPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            var doc = new PlaylistDocument();
            doc.RootNode = new Playlist()
            {
                Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                Name = "Library",
                Type = Playlist.Types.Type.Root,
                Playlists = new Playlist.Types.PlaylistArray()
            };
            
            byte[] bytes = doc.ToByteArray();
            WriteAllBytesAtomic(playlistDocPath, bytes);
            Console.WriteLine($"  -> Berhasil membersihkan Playlist (Playlist Kosong).");
        }
        catch (Exception ex) { Console.WriteLine($"  [WARN] Tidak dapat membersihkan playlist: {ex.Message}"); }
    }


    // --- COMMAND: PLAYLIST COMPILATION ---
    public class PlaylistRequest
    {
        /// <summary>
        /// Name falls back to this default when the JSON omits it; Songs holds file names with or
        /// without the .pro extension.
        /// </summary>
        public string Name { get; set; } = "New Playlist";
        public List<string> Songs { get; set; } = new List<string>();
        /// Workspace root dari aplikasi. Diperlukan agar path .pro di playlist
        /// menunjuk ke database/pro/ workspace yang benar.
        public string Workspace { get; set; }
    }

    /// <summary>
    /// Reads a JSON playlist request with case-insensitive property names and finds the app data
    /// folder and the workspace's compiled .pro folder. It then adds or replaces the playlist in
    /// Playlists/Library. A missing JSON file or an empty song list only prints an error, while
    /// exceptions from parsing or from CreatePlaylist also set exit code 1.
    /// </summary>
    private static void HandleCreatePlaylistCommand(string jsonPath)
    {
        if (!File.Exists(jsonPath))
        {
            Console.WriteLine($"[ERROR] File JSON playlist tidak ditemukan: {jsonPath}");
            return;
        }

        try
        {
            string json = File.ReadAllText(jsonPath, System.Text.Encoding.UTF8);
            var request = System.Text.Json.JsonSerializer.Deserialize<PlaylistRequest>(json, new System.Text.Json.JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (request == null || request.Songs == null || request.Songs.Count == 0)
            {
                Console.WriteLine("[ERROR] Playlist kosong atau format JSON tidak valid.");
                return;
            }

            string proDir = StudioServer.ResolveProPresenterDir();
            if (string.IsNullOrEmpty(proDir))
            {
                Console.WriteLine("[ERROR] Folder ProPresenter tidak ditemukan di sistem!");
                Environment.ExitCode = 1;
                return;
            }

            // Tentukan root workspace — dari JSON (Workspace) atau mundur dari exe;
            // kalau tidak ketemu, pakai direktori kerja saat ini.
            string workspaceRoot = null;
            if (!string.IsNullOrWhiteSpace(request.Workspace) && Directory.Exists(request.Workspace))
                workspaceRoot = request.Workspace;
            else
            {
                // Checks up to four directories, starting at the executable's folder and moving to
                // parents, for a database/pro or PRO folder.
                string start = AppContext.BaseDirectory;
                for (int i = 0; i < 4 && start != null; i++)
                {
                    if (Directory.Exists(Path.Combine(start, "database", "pro")) ||
                        Directory.Exists(Path.Combine(start, "PRO"))) { workspaceRoot = start; break; }
                    start = Directory.GetParent(start)?.FullName;
                }
                if (workspaceRoot == null) workspaceRoot = Directory.GetCurrentDirectory();
            }

            // database/pro is preferred; PRO is used even when it does not exist, because playlist
            // items only store the path.
            string proBanksDir = Path.Combine(workspaceRoot, "database", "pro");
            if (!Directory.Exists(proBanksDir))
                proBanksDir = Path.Combine(workspaceRoot, "PRO"); // fallback legacy terakhir

            string playlistDocPath = Path.Combine(proDir, "Playlists", "Library");
            CreatePlaylist(playlistDocPath, request.Name, request.Songs, proBanksDir);
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[ERROR] Gagal memproses perintah create-playlist: {ex.Message}");
            Environment.ExitCode = 1;
        }
    }

    /// <summary>
    /// Adds a playlist to the document at playlistDocPath, creating the folder, the document or its
    /// root node as needed. An existing playlist with the same name, in any case, is replaced, so
    /// re-running leaves one copy. An unparsable document is replaced by a new one, which drops its
    /// old playlists. Errors are logged and rethrown.
    /// </summary>
    private static void CreatePlaylist(string playlistDocPath, string playlistName, List<string> songFileNames, string proBanksDir)
    {
        try
        {
            string dir = Path.GetDirectoryName(playlistDocPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

            PlaylistDocument doc;
            if (File.Exists(playlistDocPath))
            {
                try
                {
                    byte[] bytes = File.ReadAllBytes(playlistDocPath);
                    doc = PlaylistDocument.Parser.ParseFrom(bytes);
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[WARN] Playlist tidak valid: {ex.Message}");
                    doc = new PlaylistDocument();
                }
            }
            else
            {
                doc = new PlaylistDocument();
            }

            if (doc.RootNode == null)
            {
                doc.RootNode = new Playlist()
                {
                    Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                    Name = "Library",
                    Type = Playlist.Types.Type.Root,
                    Playlists = new Playlist.Types.PlaylistArray()
                };
            }

            if (doc.RootNode.Playlists == null)
                doc.RootNode.Playlists = new Playlist.Types.PlaylistArray();

            var existingPlaylist = doc.RootNode.Playlists.Playlists.FirstOrDefault(p => p.Name.Equals(playlistName, StringComparison.OrdinalIgnoreCase));
            if (existingPlaylist != null)
            {
                doc.RootNode.Playlists.Playlists.Remove(existingPlaylist);
            }

            var newPlaylist = new Playlist()
            {
                Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                Name = playlistName,
                Type = Playlist.Types.Type.Playlist,
                Items = new Playlist.Types.PlaylistItems()
            };

            foreach (var song in songFileNames)
            {
                // Names are trimmed and get .pro appended unless they already end with it in any
                // case; e.g. ' Song A ' becomes 'Song A.pro' with the item name 'Song A'.
                string fileName = song.Trim();
                if (!fileName.EndsWith(".pro", StringComparison.OrdinalIgnoreCase))
                    fileName += ".pro";

                string songBaseName = Path.GetFileNameWithoutExtension(fileName);
                // The absolute path points into the workspace's compiled folder, while the
                // relative path points into the app's Banks library, where the batch compile
                // copies the same file.
                string absolutePath = Path.Combine(proBanksDir, fileName);

                var item = new PlaylistItem()
                {
                    Uuid = new UUID() { String = Guid.NewGuid().ToString() },
                    Name = songBaseName,
                    Presentation = new PlaylistItem.Types.Presentation()
                    {
                        DocumentPath = new URL()
                        {
                            AbsoluteString = absolutePath,
                            Platform = URL.Types.Platform.Win32,
                            Local = new URL.Types.LocalRelativePath()
                            {
                                Root = URL.Types.LocalRelativePath.Types.Root.Show,
                                Path = "Libraries/Banks/" + fileName
                            }
                        }
                    }
                };

                newPlaylist.Items.Items.Add(item);
            }

            doc.RootNode.Playlists.Playlists.Add(newPlaylist);

            byte[] docBytes = doc.ToByteArray();
            WriteAllBytesAtomic(playlistDocPath, docBytes);
            Console.WriteLine($"[OK] Playlist '{playlistName}' berhasil didaftarkan ke ProPresenter ({songFileNames.Count} lagu)!");
        }
        catch (Exception ex) { Console.WriteLine($"[ERROR] Gagal membuat playlist: {ex.Message}"); throw; }
    }

    /// <summary>
    /// Maps a group name to a fixed opaque RGB color by lowercase substring. Order matters:
    /// 'pre-chorus' is tested before 'chorus' so it gets its own color, and 'Interlude' shares the
    /// intro color. Names that match none, such as Reff and Bait headers, get 0.5 on every channel.
    /// </summary>
    private static Color GetGroupColor(string groupName)
    {
        var color = new Color() { Alpha = 1.0f };
        string g = groupName.ToLower().Trim();
        if (g.Contains("blank")) { color.Red = 0f; color.Green = 0f; color.Blue = 0f; }
        else if (g.Contains("verse")) { color.Red = 0f; color.Green = 0.4666667f; color.Blue = 0.8f; }
        else if (Regex.IsMatch(g, @"pre[\s\-]*chorus")) { color.Red = 0.96862745f; color.Green = 0.5647059f; color.Blue = 0.101960786f; }
        else if (g.Contains("chorus")) { color.Red = 0.8f; color.Green = 0f; color.Blue = 0.30588236f; }
        else if (g.Contains("bridge")) { color.Red = 0.54901963f; color.Green = 0.18039216f; color.Blue = 0.7490196f; }
        else if (g.Contains("intro") || g.Contains("interlude")) { color.Red = 0.14117648f; color.Green = 0.7019608f; color.Blue = 0.29803923f; }
        else if (g.Contains("tag")) { color.Red = 0f; color.Green = 0.7f; color.Blue = 0.7f; }
        else if (g.Contains("ending") || g.Contains("outro")) { color.Red = 0.6f; color.Green = 0.5607843f; color.Blue = 0.121568628f; }
        else { color.Red = 0.5f; color.Green = 0.5f; color.Blue = 0.5f; }
        return color;
    }

    /// <summary>
    /// Builds one RTF document that holds each line as a centered paragraph. Typography starts from
    /// the cached template values, is replaced by typoSlide's when one is given, and falls back to
    /// fixed genre defaults only when no base template is cached at all.
    /// </summary>
    private static string GetRtfString(List<string> lines, string genre, Template.Types.Slide typoSlide = null)
    {
        string fontName = s_tplFont;
        double fontPt = s_tplFontPt;
        bool bold = s_tplBold;

        if (typoSlide != null)
        {
            (fontName, fontPt, bold) = ParseTemplateRtfTypo(typoSlide);
        }
        if (s_baseSlideTemplate == null)
        {
            if (genre == "Worship") { fontName = "TimesNewNormal-Regular"; fontPt = 75.0; bold = false; }
            else if (genre == "Bible") { fontName = "ArialMT"; fontPt = 50.0; bold = false; }
            else { fontName = "CMGSans-Bold"; fontPt = 67.0; bold = true; }
        }

        // RTF \fs counts half-points, so 67 pt becomes 134 and 40.3 pt rounds to 81.
        int fsHalfPoints = (int)Math.Round(fontPt * 2.0);
        // Appended to \b: an empty string gives \b, bold on, and '0' gives \b0, bold off.
        string boldWord = bold ? "" : "0";

        string rtfHeader = "{\\rtf0\\ansi\\ansicpg1252{\\fonttbl\\f0\\fnil " + fontName + ";}{\\colortbl;\\red255\\green255\\blue255;\\red255\\green255\\blue255;}{\\*\\expandedcolortbl;\\csgenericrgb\\c100000\\c100000\\c100000\\c100000;\\csgenericrgb\\c100000\\c100000\\c100000\\c0;}{\\*\\listtable{\\list\\listid1\\listtemplateid1\\listhybrid{\\listlevel\\levelnfc23\\levelnfcn23\\leveljc0\\leveljcn0\\levelfollow0\\levelstartat1{\\leveltext\\leveltemplateid1 \\'01\\\\u9679 ?;}{\\levelnumbers;}}}}{\\*\\listoverridetable{\\listoverride\\listid1\\listoverridecount0\\ls1}}\\uc1\\paperw38400\\margl0\\margr0\\margt0\\margb0";
        string paragraphInit = $"\\pard\\li0\\fi0\\ri0\\qc\\sb0\\sa0\\sl240\\slmult1\\slleading0\\f0\\b{boldWord}\\i0\\ul0\\strike0\\fs{fsHalfPoints}\\expnd0\\expndtw0\\CocoaLigature1\\cf1\\strokewidth0\\strokec1\\nosupersub\\ulc0\\highlight2\\cb2 ";

        var parts = new List<string>();
        foreach (var line in lines)
        {
            parts.Add(paragraphInit + EscapeRtf(line));
        }

        // Paragraphs are separated by \par and each repeats the full formatting, and the final
        // brace closes the group opened in the header. An empty line list yields the header with
        // no paragraphs.
        return rtfHeader + string.Join("\\par", parts) + "}";
    }

    private static string EscapeRtf(string input)
    {
        // RTF escaping sederhana tapi AMAN: escape \ { } lalu encode karakter
        // non-ASCII sebagai \'xx (<= 255) atau \u<kode>? (decimal signed).
        // Tanpa \uN, emoji/ê/â/ő dsb jadi '??' di PP.
        var sb = new System.Text.StringBuilder(input.Length + 16);
        foreach (char c in input)
        {
            if (c == '\\' || c == '{' || c == '}')
            {
                sb.Append('\\').Append(c);
            }
            else if (c >= 32 && c < 127)
            {
                sb.Append(c);
            }
            else if (c == '\t')
            {
                sb.Append("\\tab ");
            }
            else if (c <= 255)
            {
                // Characters 128-255, DEL and control characters other than tab become \'xx hex;
                // e.g. 'é' (233) becomes \'e9.
                sb.Append("\\'").Append(((int)c).ToString("x2"));
            }
            else
            {
                sb.Append("\\u").Append((int)(short)c).Append('?');
            }
        }
        return sb.ToString();
    }


    /// <summary>
    /// Returns an empty dictionary when the file is missing or unreadable or holds JSON null, which
    /// makes Main treat the run as non-incremental.
    /// </summary>
    private static Dictionary<string, string> LoadManifest(string manifestPath)
    {
        try
        {
            if (File.Exists(manifestPath))
            {
                string json = File.ReadAllText(manifestPath, System.Text.Encoding.UTF8);
                return System.Text.Json.JsonSerializer.Deserialize<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
            }
        }
        catch (Exception ex) { Console.WriteLine($"[WARN] Manifest tidak terbaca ({manifestPath}): {ex.Message}"); }
        return new Dictionary<string, string>();
    }

    /// <summary>
    /// Serializes compactly and writes atomically. A failure is only logged, so the next run
    /// compares against the previous manifest.
    /// </summary>
    private static void SaveManifest(string manifestPath, Dictionary<string, string> manifest)
    {
        try
        {
            string json = System.Text.Json.JsonSerializer.Serialize(manifest, new System.Text.Json.JsonSerializerOptions() { WriteIndented = false });
            WriteAllTextAtomic(manifestPath, json);
        }
        catch (Exception ex) { Console.WriteLine($"  [WARN] Gagal menyimpan manifest: {ex.Message}"); }
    }

    /// <summary>
    /// Uppercase hex SHA-256 of the raw file bytes, so any byte change, including whitespace or
    /// line endings, marks the song as changed.
    /// </summary>
    private static string ComputeFileHash(string file)
    {
        using (var sha256 = System.Security.Cryptography.SHA256.Create())
        using (var stream = File.OpenRead(file))
        {
            byte[] hash = sha256.ComputeHash(stream);
            return Convert.ToHexString(hash);
        }
    }

    /// <summary>
    /// Splits lyric text into groups and slides. A header line starts a group, a blank line ends a
    /// slide, other lines are trimmed and added to the current slide, and text before any header
    /// goes into an implicit Verse group. At the end, a group with any slide longer than two lines
    /// has those slides cut into pairs. E.g. 'VERSE 1', a, b, c, '', 'chorus', d gives Verse 1
    /// [[a,b],[c]] and Chorus [[d]].
    /// </summary>
    public static List<ParsedGroup> ParseLyricContent(string content)
    {
        // All three line-ending styles are accepted, so files edited on different systems parse
        // the same way.
        string[] lines = content.Split(new[] { "\r\n", "\r", "\n" }, StringSplitOptions.None);
        var groups = new List<ParsedGroup>();
        ParsedGroup currentGroup = null;
        var currentSlide = new List<string>();

        foreach (var line in lines)
        {
            string trimmed = line.Trim();
            if (HeaderRegex.IsMatch(trimmed))
            {
                // A header closes the pending slide of the previous group; a header followed
                // directly by another header leaves a group with no slides.
                if (currentSlide.Count > 0 && currentGroup != null)
                {
                    currentGroup.Slides.Add(new List<string>(currentSlide));
                    currentSlide.Clear();
                }

                string name = trimmed;
                string upper = name.ToUpperInvariant();
                // Known headers are normalized, e.g. 'PRE-CHORUS 2' or 'pre chorus 2' becomes
                // 'Pre-Chorus 2'; BAIT and REFF headers match no case and keep their spelling as
                // typed.
                switch (upper)
                {
                    case "BLANK": name = "Blank"; break;
                    case "INTRO": name = "Intro"; break;
                    case "OUTRO": name = "Outro"; break;
                    case "ENDING": name = "Ending"; break;
                    case "INTERLUDE": name = "Interlude"; break;
                    case "TAG": name = "Tag"; break;
                    case "BRIDGE": name = "Bridge"; break;
                    default:
                        var bm = Regex.Match(upper, @"^BRIDGE\s+(\d+)$");
                        if (bm.Success) name = "Bridge " + bm.Groups[1].Value;
                        else if (upper == "VERSE") name = "Verse";
                        else if (Regex.IsMatch(upper, @"^VERSE\s+(\d+)$"))
                        {
                            var m = Regex.Match(upper, @"^VERSE\s+(\d+)$");
                            name = "Verse " + m.Groups[1].Value;
                        }
                        else if (upper == "CHORUS") name = "Chorus";
                        else if (Regex.IsMatch(upper, @"^CHORUS\s+(\d+)$"))
                        {
                            var m = Regex.Match(upper, @"^CHORUS\s+(\d+)$");
                            name = "Chorus " + m.Groups[1].Value;
                        }
                        else if (Regex.IsMatch(upper, @"^PRE[\s\-]*CHORUS$")) name = "Pre-Chorus";
                        else if (Regex.IsMatch(upper, @"^PRE[\s\-]*CHORUS\s+(\d+)$"))
                        {
                            var m = Regex.Match(upper, @"^PRE[\s\-]*CHORUS\s+(\d+)$");
                            name = "Pre-Chorus " + m.Groups[1].Value;
                        }
                        break;
                }

                currentGroup = new ParsedGroup { Name = name, RawHeader = trimmed };
                groups.Add(currentGroup);
            }
            else if (string.IsNullOrWhiteSpace(trimmed))
            {
                // Consecutive blank lines create no empty slides, because an empty pending slide
                // is never flushed.
                if (currentSlide.Count > 0 && currentGroup != null)
                {
                    currentGroup.Slides.Add(new List<string>(currentSlide));
                    currentSlide.Clear();
                }
            }
            else
            {
                if (currentGroup == null)
                {
                    currentGroup = new ParsedGroup() { Name = "Verse", RawHeader = "VERSE" };
                    groups.Add(currentGroup);
                }
                currentSlide.Add(trimmed);
            }
        }

        // Flushes the last slide; currentGroup is set whenever lines were collected, because a
        // lyric line creates the implicit group.
        if (currentSlide.Count > 0)
        {
            currentGroup?.Slides.Add(new List<string>(currentSlide));
        }

        foreach (var g in groups)
        {
            // Groups whose slides all have two or fewer lines are left alone; otherwise every
            // slide longer than two lines is chunked, e.g. five lines become 2, 2 and 1.
            if (!g.Slides.All(s => s.Count <= 2))
            {
                var newSlides = new List<List<string>>();
                foreach (var slide in g.Slides)
                {
                    if (slide.Count <= 2)
                    {
                        newSlides.Add(slide);
                        continue;
                    }
                    for (int i = 0; i < slide.Count; i += 2)
                    {
                        newSlides.Add(slide.Skip(i).Take(2).ToList());
                    }
                }
                g.Slides = newSlides;
            }
        }
        return groups;
    }

    /// <summary>
    /// Reads the whole file as UTF-8 text before parsing.
    /// </summary>
    private static List<ParsedGroup> ParseLyricFile(string path)
    {
        string text = File.ReadAllText(path, System.Text.Encoding.UTF8);
        return ParseLyricContent(text);
    }

    // Styling dinamis: nama slide template aktif ("Lyric - Worship" → font Times)
    public static string ActiveSlideTemplateName = "Lyric - Praise";
    /// <summary>
    /// Read by EnsureThemeLoaded and PickSlideFromDoc. Changing ActiveSlideTemplateName affects the
    /// cached template only after ResetThemeCache forces a reload.
    /// </summary>
    public static string GetActiveSlideTemplateName() => ActiveSlideTemplateName;

    // Typography aktif (terbaca dari template ProPresenter). Diekspos supaya
    // EditorState/Studio menulis RTF dengan font/size identik template (bukan hardcode 67pt).
    public static (string font, double pt, bool bold, string file) GetActiveTemplateTypo()
        => (s_tplFont, s_tplFontPt, s_tplBold, s_tplFile);

    // Reset cache tema (dipanggil setelah user mengganti/ mengimpor tema baru)
    public static void ResetThemeCache()
    {
        // Takes the same lock as loading, so a reset cannot interleave with a load in progress;
        // clearing s_baseSlideTemplate makes the next EnsureThemeLoaded rescan.
        lock (s_themeLock)
        {
            s_baseSlideTemplate = null;
            s_themeDocFull = null;
            s_appInfo = null;
            s_tplFont = "CMGSans-Bold";   // MUST match default literal from ParseTemplateRtfTypo
            s_tplFontPt = 67.0;
            s_tplBold = true;
            s_tplFile = "";
        }
    }
  
    /// <summary>
    /// Pilih slide template dari dokumen manapun (dipakai presentasi teks maupun lagu).
    /// </summary>
    public static Template.Types.Slide PickSlideFromDoc(Template.Types.Document doc)
    {
        // Returns null for a missing or empty document. Otherwise it returns the slide with the
        // active name, matched case-insensitively, then an exact 'Lyric - Praise' slide, then the
        // first slide.
        if (doc == null || doc.Slides == null || doc.Slides.Count == 0) return null;
        string wanted = GetActiveSlideTemplateName();
        var byName = doc.Slides.FirstOrDefault(s => s.Name.Equals(wanted, StringComparison.OrdinalIgnoreCase));
        if (byName != null) return byName;
        var byNamePraise = doc.Slides.FirstOrDefault(s => s.Name == "Lyric - Praise");
        if (byNamePraise != null) return byNamePraise;
        return doc.Slides.FirstOrDefault();
    }

    /// <summary>
    /// Only the style 'worship', in any case, looks for a 'Lyric - Worship' slide in the cached
    /// theme document. Any other style, or a theme without that slide, gets the cached default,
    /// which is null before a load.
    /// </summary>
    public static Template.Types.Slide GetSlideForStyle(string style)
    {
        if (style != null && style.Equals("worship", StringComparison.OrdinalIgnoreCase))
        {
            if (s_themeDocFull != null && s_themeDocFull.Slides != null)
            {
                var wSlide = s_themeDocFull.Slides.FirstOrDefault(s => s.Name.Equals("Lyric - Worship", StringComparison.OrdinalIgnoreCase));
                if (wSlide != null) return wSlide;
            }
        }
        return s_baseSlideTemplate;
    }

    /// <summary>
    /// Reads font, size and weight from the RTF of the slide's first element, starting from fixed
    /// defaults that remain for any missing piece. The first font-table entry names the font, the
    /// first \fs gives half-points (e.g. \fs134 is 67 pt), and the first \b control decides bold:
    /// \b or \b1 means bold, \b0 means not bold.
    /// </summary>
    private static (string font, double pt, bool bold) ParseTemplateRtfTypo(Template.Types.Slide slide)
    {
        string font = "CMGSans-Bold";
        double pt = 67.0;
        bool bold = true;

        try
        {
            if (slide?.BaseSlide?.Elements == null || slide.BaseSlide.Elements.Count == 0)
                return (font, pt, bold);
            var rtfBytes = slide.BaseSlide.Elements[0].Element_?.Text?.RtfData;
            if (rtfBytes == null || rtfBytes.Length == 0) return (font, pt, bold);

            string rtf = System.Text.Encoding.UTF8.GetString(rtfBytes.ToByteArray());
            var fontMatch = System.Text.RegularExpressions.Regex.Match(rtf, @"\\fonttbl\\f0\\fnil\s+([^;]+);");
            if (fontMatch.Success) font = fontMatch.Groups[1].Value.Trim();

            // The lookahead rejects control words such as \blue, so only a real \b control word
            // matches.
            var boldMatch = System.Text.RegularExpressions.Regex.Match(rtf, @"\\b(\d*)(?![a-z])");
            if (boldMatch.Success) bold = string.IsNullOrEmpty(boldMatch.Groups[1].Value) || boldMatch.Groups[1].Value != "0";

            var fsMatch = System.Text.RegularExpressions.Regex.Match(rtf, @"\\fs(\d+)");
            if (fsMatch.Success)
            {
                // An \fs number too large for int throws into the catch below, keeping the default
                // size while the font and bold already found are kept.
                int fsHalf = int.Parse(fsMatch.Groups[1].Value);
                pt = fsHalf / 2.0;
            }
        }
        catch (Exception ex)
        {
            Console.WriteLine($"[WARN] Tidak dapat membaca tipografi RTF dari tema: {ex.Message}");
        }

        return (font, pt, bold);
    }
}
