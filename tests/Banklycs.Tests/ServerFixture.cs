/*
 * Builds one running StudioServer for a whole test class. It fills a TestWorkspace with four
 * database songs and one txt-only song, and copies the console page and fonts from the repository.
 * It then starts a local HttpListener as the update server and points the server at the temporary
 * folders and local URLs through environment variables, before the server starts.
 * StudioServer.Start runs on a background thread, and the constructor blocks until the server
 * reports its port. Send, Json and Get then talk to it, and Served controls what the update server
 * answers.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Text;
using System.Text.Json;

namespace Banklycs.Tests;

/// <summary>Starts StudioServer once, as the desktop app does, on a temporary workspace and ProPresenter folder,
/// with the config folder, the update servers and the desktop opener pointed at this machine.</summary>
public sealed class ServerFixture : IDisposable
{
    public TestWorkspace Workspace { get; } = new();
    /// <summary>
    /// The folder is passed as XDG_DATA_HOME, so the server's config.json lands under it at
    /// ConfigPath.
    /// </summary>
    public string DataHome { get; } = Directory.CreateTempSubdirectory("banklycs-data-").FullName;
    public string ConfigPath => Path.Combine(DataHome, "Banklycs", "config.json");
    public string DatabasePath => Workspace.PathIn("database", "banklycs.db");
    /// <summary>What the test's own update server answers, by path.</summary>
    public ConcurrentDictionary<string, byte[]> Served { get; } = new();
    public string UpdateServerUrl { get; }
    public int Port { get; }
    private readonly HttpListener _updateServer = new();
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };

    public ServerFixture()
    {
        // Song filenames carry .txt while titles may differ; KJ 10 - Pujilah has the title KJ 10
        // Pujilah.
        Workspace.AddSongs(("Kasih Setia.txt", "Kasih Setia", "Dari database"), ("Lagu Baru.txt", "Lagu Baru", "VERSE\nBaris baru"),
            ("Dijaga.txt", "Dijaga", "Jangan ditimpa"), ("KJ 10 - Pujilah.txt", "KJ 10 Pujilah", "Pujilah"));
        // This song exists only as a txt file, so lyrics lookups have to fall back to
        // database/txt.
        Workspace.WriteTxt("Hanya Txt", "CHORUS\nDari berkas txt");
        // Only the top-level files of each folder are copied; CopyDirectory does not descend into
        // subfolders.
        CopyDirectory(TestWorkspace.RepoPath("002_banklycs", "src", "banklycs", "app"), Workspace.PathIn("app"));
        CopyDirectory(TestWorkspace.RepoPath("002_banklycs", "src", "banklycs", "tools", "fonts"), Workspace.PathIn("tools", "fonts"));

        // Binding to port 0 lets the OS pick a free port. The port is read and the probe released,
        // so HttpListener can take it.
        var probe = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        UpdateServerUrl = $"http://127.0.0.1:{((IPEndPoint)probe.LocalEndpoint).Port}/";
        probe.Stop();
        _updateServer.Prefixes.Add(UpdateServerUrl);
        _updateServer.Start();
        // A background thread does not keep the test process alive once the tests end.
        new Thread(ServeUpdates) { IsBackground = true }.Start();

        Environment.SetEnvironmentVariable("XDG_DATA_HOME", DataHome);
        Environment.SetEnvironmentVariable("BANKLYCS_PROPRESENTER_DIR", Workspace.ProPresenter);
        Environment.SetEnvironmentVariable("BANKLYCS_RELEASE_API_URL", UpdateServerUrl + "release");
        Environment.SetEnvironmentVariable("BANKLYCS_DB_MANIFEST_URL", UpdateServerUrl + "db_manifest.json");
        // The repository's stubs folder goes first on the colon-separated PATH, so programs the
        // server runs by name are looked up there before anywhere else.
        Environment.SetEnvironmentVariable("PATH", TestWorkspace.RepoPath("stubs") + ":" + Environment.GetEnvironmentVariable("PATH"));

        var port = new TaskCompletionSource<int>();
        // 5050 is the requested port; the callback hands over the port the server actually listens
        // on.
        new Thread(() => StudioServer.Start(Workspace.Root, 5050, false, p => port.TrySetResult(p))) { IsBackground = true }.Start();
        // If no port arrives within 30 seconds, WaitAsync throws and the fixture, and so the whole
        // class, fails.
        Port = port.Task.WaitAsync(TimeSpan.FromSeconds(30)).GetAwaiter().GetResult();
        _http.BaseAddress = new Uri($"http://127.0.0.1:{Port}/");
    }

    private void ServeUpdates()
    {
        while (_updateServer.IsListening)
        {
            HttpListenerContext context;
            // Close in Dispose makes GetContext throw HttpListenerException, which ends this loop.
            try { context = _updateServer.GetContext(); } catch (HttpListenerException) { return; }
            // The request path without its leading slash is the key, so "release" answers
            // /release; any other path gets 404.
            if (Served.TryGetValue(context.Request.Url!.AbsolutePath.TrimStart('/'), out var body))
                context.Response.OutputStream.Write(body);
            else
                context.Response.StatusCode = 404;
            context.Response.Close();
        }
    }

    private static void CopyDirectory(string from, string to)
    {
        Directory.CreateDirectory(to);
        foreach (var file in Directory.GetFiles(from)) File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
    }

    public async Task<HttpResponseMessage> Send(HttpMethod method, string path, object? json = null, params (string name, string value)[] headers)
    {
        var request = new HttpRequestMessage(method, path);
        // A string body is sent unchanged, so tests can post malformed JSON; any other object is
        // serialized.
        if (json != null) request.Content = new StringContent(json as string ?? JsonSerializer.Serialize(json), Encoding.UTF8, "application/json");
        foreach (var (name, value) in headers) request.Headers.Add(name, value);
        return await _http.SendAsync(request);
    }

    /// <summary>Sends a request and returns its status and JSON body.</summary>
    public async Task<(int status, JsonElement body)> Json(HttpMethod method, string path, object? json = null, params (string name, string value)[] headers)
    {
        using var response = await Send(method, path, json, headers);
        var text = await response.Content.ReadAsStringAsync();
        // The body must be JSON, or Parse throws; Clone gives an element that does not depend on
        // the parsed document.
        return ((int)response.StatusCode, JsonDocument.Parse(text).RootElement.Clone());
    }

    public Task<(int status, JsonElement body)> Get(string path) => Json(HttpMethod.Get, path);

    public void Dispose()
    {
        // Closing the listener first stops ServeUpdates before the folders are deleted.
        _updateServer.Close();
        Workspace.Dispose();
        // A DataHome that cannot be deleted is left behind instead of failing the test run.
        try { Directory.Delete(DataHome, true); } catch (IOException) { }
    }
}
