/*
 * Creates throwaway folders that mimic an engine workspace and a ProPresenter folder, and offers
 * the helpers the tests share. These cover paths inside them, writing txt songs, filling a SQLite
 * database from the repository's schema, reading slide RTF back from a .pro file, and running
 * Program.Main with its output captured. The theme template is copied from the repository, and the
 * cached theme is reset on creation and on Dispose so no test sees another's theme.
 */
using Microsoft.Data.Sqlite;

namespace Banklycs.Tests;

/// <summary>A temporary engine workspace (engine/ThemeTemplate, database/txt, database/pro) and a
/// temporary ProPresenter folder (Libraries/), both removed on Dispose.</summary>
public sealed class TestWorkspace : IDisposable
{
    public string Root { get; } = Directory.CreateTempSubdirectory("banklycs-ws-").FullName;
    public string ProPresenter { get; } = Directory.CreateTempSubdirectory("banklycs-pp-").FullName;
    /// <summary>
    /// Only the Libraries folder is created; Banks and Playlists appear when the engine or a test
    /// makes them.
    /// </summary>
    public string Banks => Path.Combine(ProPresenter, "Libraries", "Banks");
    public string PlaylistLibrary => Path.Combine(ProPresenter, "Playlists", "Library");

    public TestWorkspace()
    {
        Directory.CreateDirectory(Path.Combine(Root, "engine"));
        Directory.CreateDirectory(Path.Combine(Root, "database", "txt"));
        Directory.CreateDirectory(Path.Combine(Root, "database", "pro"));
        Directory.CreateDirectory(Path.Combine(ProPresenter, "Libraries"));
        // The engine expects engine/ThemeTemplate inside the workspace, so the repository's copy
        // is placed there.
        File.Copy(RepoPath("002_banklycs", "src", "banklycs", "engine", "ThemeTemplate"), Path.Combine(Root, "engine", "ThemeTemplate"));
        Program.ResetThemeCache();
    }

    public static string RepoPath(params string[] parts)
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "Banklycs.slnx"))) dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        return Path.Combine(new[] { dir }.Concat(parts).ToArray());
    }

    public string PathIn(params string[] parts) => Path.Combine(new[] { Root }.Concat(parts).ToArray());

    /// <summary>The RTF of every slide of a .pro file, one after the other.</summary>
    public static string RtfOf(string proPath) => string.Concat(
        Pro.SerializationInterop.RVProtoData.Presentation.Parser.ParseFrom(File.ReadAllBytes(proPath)).Cues
            .Select(c => c.Actions[0].Slide.Presentation.BaseSlide.Elements[0].Element_.Text.RtfData.ToStringUtf8()));

    public void WriteTxt(string name, string content) => File.WriteAllText(PathIn("database", "txt", name + ".txt"), content);

    /// <summary>Makes database/banklycs.db from database/schema.sql and adds the songs (filename, title, content).</summary>
    public void AddSongs(params (string filename, string title, string content)[] songs) => AddSongs(PathIn("database", "banklycs.db"), songs);

    /// <summary>Makes the database at the path from database/schema.sql where it is missing, and adds the songs.</summary>
    public static void AddSongs(string databasePath, params (string filename, string title, string content)[] songs)
    {
        using var conn = new SqliteConnection($"Data Source={databasePath};Pooling=False");
        conn.Open();
        using var cmd = conn.CreateCommand();
        // The schema script runs on every call, also against a database that already exists, as in
        // the reload and update tests.
        cmd.CommandText = File.ReadAllText(RepoPath("002_banklycs", "src", "banklycs", "database", "schema.sql"));
        cmd.ExecuteNonQuery();
        foreach (var (filename, title, content) in songs)
        {
            // Artist and category are always stored empty.
            cmd.CommandText = "INSERT INTO songs (filename, title, artist, category, content) VALUES ($f, $t, '', '', $c);";
            // The command is reused for each song, so the previous song's parameters are cleared
            // first.
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$f", filename);
            cmd.Parameters.AddWithValue("$t", title);
            cmd.Parameters.AddWithValue("$c", content);
            cmd.ExecuteNonQuery();
        }
    }

    /// <summary>Runs the engine's Program.Main as the console does; returns what it printed and its exit code.</summary>
    public static (string output, int exitCode) RunMain(params string[] args) =>
        Capture(() => typeof(Program).GetMethod("Main", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(null, new object[] { args }));

    public static (string output, int exitCode) Capture(Action action)
    {
        var previous = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try
        {
            action();
            // The exit code is read from Environment.ExitCode, so it reflects only what the run
            // set there.
            return (output.ToString(), Environment.ExitCode);
        }
        finally
        {
            Console.SetOut(previous);
            // Resetting to 0 means the next run starts clean and the test host does not end with a
            // failing code.
            Environment.ExitCode = 0;
        }
    }

    public void Dispose()
    {
        // The theme is reset before the folders go, so a cached theme does not point at deleted
        // files.
        Program.ResetThemeCache();
        foreach (var dir in new[] { Root, ProPresenter })
            try { Directory.Delete(dir, true); } catch (IOException) { }
    }
}
