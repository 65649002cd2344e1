/*
 * Exercises the shared download and extract code against LocalServer and temp folders, calling
 * MainWindow members by name through Win. TestZip builds archives with chosen entry names,
 * including names that reach outside the target folder, for ExtractZipAsync. The other tests cover
 * parallel and single-stream downloads, the URL-keyed session caches and their cleanup, the mirror
 * rewrite, FSS URL resolution and the installer download.
 */
using System.IO.Compression;
using System.Text;
using Xunit;

/// <summary>Zips the tests make, entry name → text.</summary>
static class TestZip
{
    public static string Write(string path, params (string Name, string Text)[] entries)
    {
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        foreach (var (name, text) in entries)
        {
            // Disposing the writer closes the entry stream before the next CreateEntry, which a
            // create-mode archive needs because only one entry can be open at a time.
            using var s = new StreamWriter(zip.CreateEntry(name).Open());
            s.Write(text);
        }
        return path;
    }
}

/// <summary>
/// The shared download machinery used by every install (J27–J39): the downloads, the session
/// cache, the extract step, the mirror rewrite and the FSS URL resolution.
/// </summary>
public class DownloadTests
{
    static Task Extract(string zip, string dir, bool strip) => (Task)Win.Call(Win.New(), "ExtractZipAsync", zip, dir, strip);

    [Fact]
    public async Task Downloads_SingleStreamAndParallelRanges_FromTheServer()
    {
        using var server = new LocalServer();
        var small = Encoding.UTF8.GetBytes("navdata");
        // 6 MB + 3 bytes is over the 5 MB handover and not divisible by four (6291459 / 4 =
        // 1572864.75), so the ranges cannot all be equal; the fixed seed makes the bytes
        // repeatable.
        var large = new byte[6 * 1024 * 1024 + 3];
        new Random(7).NextBytes(large);
        server.Files["/small.zip"] = small;
        server.Files["/large.zip"] = large;
        string dir = Win.TempDir("dl");
        var w = Win.New();

        // Under 5 MB the parallel downloader hands over to the single-stream one.
        await (Task)Win.Call(w, "DownloadFileParallelAsync", server.BaseUrl + "small.zip", Path.Combine(dir, "s.zip"), null, null, null, CancellationToken.None, null, 4, null);
        Assert.Equal(small, File.ReadAllBytes(Path.Combine(dir, "s.zip")));

        // Larger files come in four ranges, merged in order, and the part files are removed.
        await (Task)Win.Call(w, "DownloadFileParallelAsync", server.BaseUrl + "large.zip", Path.Combine(dir, "l.zip"), null, null, null, CancellationToken.None, null, 4, null);
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(dir, "l.zip")));
        // Only the two finished files remain, so no part file is left behind.
        Assert.Equal(new[] { "l.zip", "s.zip" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());

        // A server that ignores Range gets the file in one stream, not four whole copies merged.
        server.IgnoreRange = true;
        await (Task)Win.Call(w, "DownloadFileParallelAsync", server.BaseUrl + "large.zip", Path.Combine(dir, "l.zip"), null, null, null, CancellationToken.None, null, 4, null);
        Assert.Equal(large, File.ReadAllBytes(Path.Combine(dir, "l.zip")));
        Assert.Equal(new[] { "l.zip", "s.zip" }, Directory.GetFiles(dir).Select(Path.GetFileName).Order());

        // A missing file is an HTTP error, not an empty download.
        await Assert.ThrowsAsync<HttpRequestException>(() => (Task)Win.Call(w, "DownloadFileAsync", server.BaseUrl + "none.zip", Path.Combine(dir, "n.zip"), null, null, null, CancellationToken.None, null));
    }

    [Fact]
    public void SessionCaches_KeyByUrlInSeparateFolders()
    {
        string writable = Win.Get<string>(null, "WritableDir");
        string iniDir = Win.Static<string>("GetIniCacheDir"), pmdgDir = Win.Static<string>("GetPmdgCacheDir");
        Assert.Equal((Path.Combine(writable, "ini_session_cache"), Path.Combine(writable, "pmdg_session_cache")), (iniDir, pmdgDir));

        string Key(string url) => Win.Static<string>("GetIniCacheKey", url);
        string url = "https://dl.navdata.example/navdata_sep/ini/2403-r2.zip";
        // A key is 32 uppercase hex digits plus .zip: the same for the same URL, different once
        // anything changes, even a query string. Both caches use the same key, so only the folder
        // separates them.
        Assert.Matches("^[0-9A-F]{32}\\.zip$", Key(url));
        Assert.Equal(Key(url), Key(url));
        Assert.NotEqual(Key(url), Key(url + "?v=2"));
        Assert.Equal(Key(url), Win.Static<string>("GetPmdgCacheKey", url));

        // Each cleanup removes only its own cache; a missing folder is no error.
        foreach (var d in new[] { iniDir, pmdgDir }) File.WriteAllText(Path.Combine(Directory.CreateDirectory(d).FullName, Key(url)), "zip");
        Win.Static("CleanupIniCache");
        // CleanupIniCache removes the whole ini folder and leaves the pmdg one; calling it again
        // on the missing folder must not throw.
        Assert.False(Directory.Exists(iniDir));
        Assert.True(File.Exists(Path.Combine(pmdgDir, Key(url))));
        Win.Static("CleanupPmdgCache");
        Win.Static("CleanupIniCache");
        Assert.False(Directory.Exists(pmdgDir));
    }

    [Fact]
    public async Task ExtractZip_StripsOneSharedRootFolder()
    {
        string root = Win.TempDir("extract");
        // Both entries share the NavData-2403 root, so stripping drops it: sub/nd.db3 lands in
        // out/sub and cycle.json in out.
        string zip = TestZip.Write(Path.Combine(root, "fenix.zip"), ("NavData-2403/cycle.json", "c"), ("NavData-2403/sub/nd.db3", "db"));
        await Extract(zip, Path.Combine(root, "out"), true);
        Assert.Equal("db", File.ReadAllText(Path.Combine(root, "out", "sub", "nd.db3")));
        Assert.True(File.Exists(Path.Combine(root, "out", "cycle.json")));

        // Two top folders: nothing is stripped.
        zip = TestZip.Write(Path.Combine(root, "mixed.zip"), ("a/x.txt", "x"), ("b/y.txt", "y"));
        await Extract(zip, Path.Combine(root, "mixed"), true);
        Assert.True(File.Exists(Path.Combine(root, "mixed", "a", "x.txt")));
        Assert.True(File.Exists(Path.Combine(root, "mixed", "b", "y.txt")));
    }

    [Fact]
    public async Task ExtractZip_SkipsEntriesEscapingItsFolder_AndFailsOnMissingZip()
    {
        string root = Win.TempDir("zipslip");
        string target = Path.Combine(root, "out");
        // Each bad entry escapes differently: a parent reference, a parent reached through a
        // subfolder, a backslash parent, a sibling whose name starts with "out", and an absolute
        // path.
        string zip = TestZip.Write(Path.Combine(root, "evil.zip"),
            ("../evil1.txt", "1"), ("ok/../../evil2.txt", "2"), ("..\\evil3.txt", "3"),
            ("../outX/evil4.txt", "4"), (Path.Combine(root, "evil5.txt"), "5"), ("good.txt", "g"));
        await Extract(zip, target, false);

        // Searching all of root, not just target, proves that good.txt is the only file written
        // anywhere.
        Assert.Equal(new[] { Path.Combine(target, "good.txt") }, Directory.GetFiles(root, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith(".zip")));

        // A missing zip raises FileNotFoundException and an empty path raises ArgumentException,
        // so neither passes as an empty extract.
        await Assert.ThrowsAsync<FileNotFoundException>(() => Extract(Path.Combine(root, "missing.zip"), target, false));
        await Assert.ThrowsAsync<ArgumentException>(() => Extract("", target, false));
    }

    [Fact]
    public void MirrorRewrite_MapsOnlyTheNavdataPrefix()
    {
        string mirror = Win.Get<string>(null, "MirrorBaseUrl");
        string Rewrite(string url) => Win.Static<string>("RewriteToMirrorUrl", url);
        // The navdata prefix is swapped for MirrorBaseUrl and the query dropped; percent-encoding
        // survives, and a URL on another host keeps its path but still loses its query.
        Assert.Equal(mirror + "/fenix/manifest.json", Rewrite("https://dl.navdata.example/navdata_sep/fenix/manifest.json?t=638"));
        Assert.Equal(mirror + "/ini/a%20b.zip", Rewrite("https://dl.navdata.example/navdata_sep/ini/a%20b.zip"));
        Assert.Equal("https://other.example/navdata_sep/x.zip", Rewrite("https://other.example/navdata_sep/x.zip?x=1"));
    }

    [Fact]
    public void FssUrl_ResolvesAgainstTheManifest()
    {
        string manifest = Win.Get<string>(null, "FssManifestUrl");
        string baseDir = manifest[..(manifest.LastIndexOf('/') + 1)];
        string Resolve(string url) => Win.Static<string>("ResolveFssUrl", url);
        // Spaces are trimmed and relative paths resolve against the manifest's folder by Uri
        // rules, so "../" climbs one level; absolute URLs pass through, and blank or null gives an
        // empty string.
        Assert.Equal(baseDir + "files/2403-002.vfs", Resolve(" files/2403-002.vfs "));
        Assert.Equal(new Uri(new Uri(baseDir), "../shared/a.vfs").ToString(), Resolve("../shared/a.vfs"));
        Assert.Equal("https://cdn.example/fss/a.vfs", Resolve("https://cdn.example/fss/a.vfs"));
        Assert.Equal("", Resolve("  "));
        Assert.Equal("", Resolve(null));
    }

    /// <summary>J02: the in-app installer download (DownloadUpdatesZipAsync) needs no window.</summary>
    [Fact]
    public async Task AppUpdateDownload_SavesTheInstaller()
    {
        // The static update cache is pointed at a temp folder, so the download leaves the real one
        // alone.
        Win.Set(null, "_appUpdateCacheDir", Win.TempDir("update-cache"));
        var body = new byte[300_000];
        new Random(7).NextBytes(body);
        using var server = new LocalServer();
        server.Files["/RalvoRio-setup.exe"] = body;
        var w = Win.New();
        var progress = new Sink();
        string target = Path.Combine(Win.TempDir("update"), "new", "setup.exe");

        // The target's new folder does not exist yet, so the download must create it.
        Assert.True(await Win.CallAsync<bool>(w, "DownloadUpdatesZipAsync", server.BaseUrl + "RalvoRio-setup.exe", target, progress));
        Assert.Equal(body, File.ReadAllBytes(target));
        // The last report is (300000, 300000): downloaded equals total once done.
        Assert.Equal((body.Length, body.Length), progress.Last);
        Assert.True(Win.Get<bool>(w, "IsAppUpdatePreparing"));
    }

    sealed class Sink : IProgress<(long Downloaded, long Total)>
    {
        public (long, long) Last;
        public void Report((long Downloaded, long Total) value) => Last = value;
    }
}
