/*
 * Runs the aircraft scanners of a window-less MainWindow against navdata laid out in temp folders.
 * ScanPatches holds Harmony hooks whose static constructor runs on the first Init call, so the
 * patches are applied once per process however many tests run. NavData writes the SQLite headers,
 * cycle.json files and navdata.vfs heads that the scanners read. Each test builds a product's
 * package folder under its own community folder and the sim cache under XDG_CONFIG_HOME. It then
 * calls a scanner by name through Win.Call and checks the rows' names, paths and version verdicts,
 * and Dispose puts XDG_CONFIG_HOME back afterwards.
 */
using System.IO.Compression;
using System.Reflection;
using System.Text;
using HarmonyLib;
using Microsoft.Data.Sqlite;
using RalvoRio;
using Xunit;
using Row = RalvoRio.MainWindow.PmdgAircraftModel;

/// <summary>
/// Makes the two control writers the scans end in harmless without a window: AddLog keeps its
/// update.log line but skips LogTextBox, UpdateNavDataBadges (DispatcherQueue + badges) is skipped.
/// GetFenixDfdDir (%ProgramData%\Fenix\NavdataDFD, /usr/share on Linux) follows DfdDir while a test sets it.
/// </summary>
static class ScanPatches
{
    /// <summary>
    /// While null, GetFenixDfdDir runs unchanged; a non-null value replaces its result.
    /// </summary>
    public static string DfdDir;

    static ScanPatches()
    {
        var h = new Harmony("ralvorio.tests.scan");
        // Public is not in these flags, so only non-public methods are found; a public method with
        // either name would not match.
        const BindingFlags any = BindingFlags.Instance | BindingFlags.Static | BindingFlags.NonPublic;
        // Wraps one of this class's private static methods as a Harmony prefix.
        HarmonyMethod Prefix(string name) => new(typeof(ScanPatches).GetMethod(name, BindingFlags.Static | BindingFlags.NonPublic));
        h.Patch(typeof(MainWindow).GetMethod("UpdateNavDataBadges", any), prefix: Prefix(nameof(Skip)));
        h.Patch(typeof(MainWindow).GetMethod("GetFenixDfdDir", any), prefix: Prefix(nameof(Dfd)));
    }

    /// <summary>
    /// Has no body; calling it forces the static constructor to run, and that applies the patches
    /// only once no matter how often it is called.
    /// </summary>
    public static void Init() { }

    /// <summary>
    /// A prefix that returns false makes Harmony skip the original method, so the badges are never
    /// touched.
    /// </summary>
    static bool Skip() => false;

    /// <summary>
    /// __result is Harmony's name for the patched method's return value; setting it and returning
    /// false hands DfdDir back as the folder.
    /// </summary>
    static bool Dfd(ref string __result)
    {
        if (DfdDir == null) return true;
        __result = DfdDir;
        return false;
    }
}

/// <summary>Data the scan tests make: SQLite navdata headers, cycle.json files, navdata.vfs heads.</summary>
static class NavData
{
    /// <summary>
    /// Runs one batch of SQL against a new or existing SQLite file, creating its folder first. It
    /// returns the path so callers can use the call inline.
    /// </summary>
    public static string Sql(string path, string sql)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Pooling=False really closes the file when the connection is disposed, so a test can
        // later delete or overwrite the database, as one test below does.
        using var conn = new SqliteConnection($"Data Source={path};Pooling=False;");
        conn.Open();
        using var cmd = conn.CreateCommand();
        cmd.CommandText = sql;
        // Both statements of Header's SQL run in this one call.
        cmd.ExecuteNonQuery();
        return path;
    }

    /// <summary>An iniBuilds/Navigraph style header: tbl_hdr_header(cycle, revision).</summary>
    public static string Header(string path, string cycle, string revision) =>
        Sql(path, $"CREATE TABLE tbl_hdr_header(cycle TEXT, revision TEXT); INSERT INTO tbl_hdr_header VALUES('{cycle}','{revision}');");

    public static string Write(string path, string text)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, text);
        return path;
    }

    /// <summary>
    /// Doubled braces are literal braces in the interpolated string: cycle "2403" and revision "1"
    /// give {"cycle":"2403","revision":"1"}.
    /// </summary>
    public static string CycleJson(string dir, string cycle, string revision) =>
        Write(Path.Combine(dir, "cycle.json"), $"{{\"cycle\":\"{cycle}\",\"revision\":\"{revision}\"}}");

    /// <summary>The navdata.vfs head as FssVfs documents it: u32 n, n bytes of raw Deflate of eight u32-prefixed UTF-8 strings.</summary>
    public static byte[] Vfs(params string[] fields)
    {
        // Each field is written as its UTF-8 byte count (a four-byte unsigned integer in the
        // machine's byte order) followed by the bytes. For example, "DFD" becomes 03 00 00 00
        // followed by three bytes.
        var body = new MemoryStream();
        foreach (var f in fields)
        {
            var b = Encoding.UTF8.GetBytes(f);
            body.Write(BitConverter.GetBytes((uint)b.Length));
            body.Write(b);
        }
        var packed = new MemoryStream();
        // DeflateStream writes raw Deflate with no zlib or gzip wrapper and finishes its last
        // block only on dispose. The using block must therefore end before packed.Length is read,
        // and leaveOpen keeps packed usable after that.
        using (var d = new DeflateStream(packed, CompressionLevel.Optimal, leaveOpen: true)) d.Write(body.ToArray());
        var file = new MemoryStream();
        // The length prefix counts only the compressed bytes, which tells a reader where the head
        // ends and the 64 filler bytes begin.
        file.Write(BitConverter.GetBytes((uint)packed.Length));
        file.Write(packed.ToArray());
        file.Write(new byte[64]); // the packed navdata that follows the head
        return file.ToArray();
    }

    public static string Vfs(string path, string cycle, string revision)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Cycle goes in the third field and revision in the fifth; the other six fields are fixed.
        File.WriteAllBytes(path, Vfs("Navigraph", "Jeppesen", cycle, "1", revision, "190526", "160626", "DFD"));
        return path;
    }
}

/// <summary>
/// J23/J25: finding the Community folders from UserCfg.opt, and each product's scan of its
/// installed aircraft with the installed-vs-latest verdict (the inner scanners that build the rows).
/// The Steam layout is used (is*Store false): its sim cache sits under %APPDATA%, which is
/// XDG_CONFIG_HOME here, pointed at a temp folder for each test.
/// </summary>
public class ScanTests : IDisposable
{
    /// <summary>
    /// xUnit builds a fresh ScanTests for each test, so every test gets its own uninitialized
    /// MainWindow and empty community and appdata folders.
    /// </summary>
    readonly MainWindow w = Win.New();
    readonly string community = Win.TempDir("community");
    readonly string appData = Win.TempDir("appdata");
    /// <summary>
    /// Read before the constructor changes the variable, so Dispose can restore it; a null value
    /// restores it as unset.
    /// </summary>
    readonly string oldConfigHome = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");

    public ScanTests()
    {
        ScanPatches.Init();
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
    }

    public void Dispose() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", oldConfigHome);

    /// <summary>
    /// Cache layout for the 2020 sim: appData, the sim folder, Packages, the package folder, work,
    /// then any deeper parts given in rest.
    /// </summary>
    string Sim2020(string folder, params string[] rest) =>
        Path.Combine(new[] { appData, "Microsoft Flight Simulator", "Packages", folder, "work" }.Concat(rest).ToArray());

    /// <summary>
    /// The 2024 layout adds a WASM host folder, named by wasm, before the package folder. Tests
    /// pass MSFS2020 or MSFS2024 there to pin which one a scanner reads.
    /// </summary>
    string Sim2024(string wasm, string folder, params string[] rest) =>
        Path.Combine(new[] { appData, "Microsoft Flight Simulator 2024", "WASM", wasm, folder, "work" }.Concat(rest).ToArray());

    /// <summary>
    /// Every inner scanner takes the folder, a display prefix, the version and latest. The prefix
    /// is the bracketed version plus a space, giving names such as "[2024] E19X". A null path means
    /// the test's community folder, while an explicit empty string is passed through as is.
    /// </summary>
    List<Row> Scan(string scanner, string version, string latest, string path = null) =>
        Win.Call<List<Row>>(w, scanner, path ?? community, $"[{version}] ", version, latest);

    /// <summary>The same installed data against the matching, another and no latest version.</summary>
    static void Verdicts(string installed, Func<string, Row> row)
    {
        // A matching latest adds one marker and a different latest ("99999") adds the other. An
        // empty latest leaves the bare version, so the row func is called three times against the
        // same files.
        Assert.Equal(installed + " (最新)", row(installed).VersionInfo);
        Assert.Equal(installed + " (可更新)", row("99999").VersionInfo);
        Assert.Equal(installed, row("").VersionInfo);
    }

    static string Opt(string dir, string name, params string[] lines)
    {
        // Writes each argument as one line of an .opt file and returns its path.
        var path = Path.Combine(dir, name);
        File.WriteAllLines(path, lines);
        return path;
    }

    [Fact]
    public void FindPathInOpts_CommunityOfFirstUsableEntry_SkipsMissingFileMalformedLinesAndAbsentCommunity()
    {
        var dir = Win.TempDir("opts");
        var noCommunity = Win.TempDir("msfs-empty");
        var sim = Win.TempDir("msfs");
        Directory.CreateDirectory(Path.Combine(sim, "Community"));
        var missing = Path.Combine(dir, "missing.opt");
        var bad = Opt(dir, "bad.opt", $"InstalledPackagesPath \"{noCommunity}\""); // no Community folder there
        var good = Opt(dir, "good.opt",
            $"InstalledPackagesPath {sim}",   // no quotes
            $"InstalledPackagesPath \"{sim}",  // one quote
            $"InstalledPackagesPath \"{sim}\"");

        // The (object) cast makes the array a single argument; without it, the string[] would be
        // taken as the params object[] itself and spread into two arguments. With only a missing
        // file and one pointing at a folder without Community, the result is null.
        Assert.Null(Win.Call<string>(w, "FindPathInOpts", (object)new[] { missing, bad }));
        // Both malformed lines in good.opt are passed over and its quoted line is used, giving
        // sim's Community folder.
        Assert.Equal(Path.Combine(sim, "Community"), Win.Call<string>(w, "FindPathInOpts", (object)new[] { missing, bad, good }));
    }

    [Fact]
    public void Scanners_EmptyOrMissingPath_GiveNoRows()
    {
        var missing = Path.Combine(community, "nope");
        foreach (var scanner in new[] { "ScanPmdgCommunity", "ScanIniCommunity", "ScanBlueBirdCommunity", "ScanAerosoftModels",
                     "ScanAerosoftCrjModels", "ScanFYCYCModels", "ScanIflyModels", "ScanAircraftsForTfdi", "ScanAircraftsForFss" })
        {
            // An empty path and a nonexistent path must both give empty lists.
            Assert.Empty(Scan(scanner, "2020", "24031", ""));
            Assert.Empty(Scan(scanner, "2024", "24031", missing));
        }
    }

    [Fact]
    public void Pmdg_RowsPerInstalledModel_VersionFromTblHeader()
    {
        // This product's table is tbl_header with current_airac, not tbl_hdr_header; 2403 and
        // revision 1 join to 24031.
        NavData.Sql(Path.Combine(community, "pmdg-aircraft-738", "Config", "NavData", "e_dfd_PMDG.s3db"),
            "CREATE TABLE tbl_header(current_airac TEXT, revision TEXT); INSERT INTO tbl_header VALUES('2403','1');");
        // A folder with no database still yields a row, with the no-data text.
        Directory.CreateDirectory(Path.Combine(community, "pmdg-aircraft-77w"));
        // A file that is not SQLite gives the read-error text instead of failing the scan.
        NavData.Write(Path.Combine(community, "pmdg-aircraft-77l", "Config", "NavData", "e_dfd_PMDG.s3db"), "not a database");

        var rows = Scan("ScanPmdgCommunity", "2020", "24031");

        // The asserted order is not alphabetical (77l would sort before 77w), so it follows the
        // scanner's own sequence rather than the folder listing.
        Assert.Equal(new[] { "pmdg-aircraft-738", "pmdg-aircraft-77w", "pmdg-aircraft-77l" }, rows.Select(r => r.FolderName));
        Assert.Equal("读取异常", rows[2].VersionInfo);
        Assert.Equal("[2020] PMDG 738", rows[0].DisplayName);
        Assert.Equal(Path.Combine(community, "pmdg-aircraft-738", "Config", "NavData"), rows[0].NavDataPath);
        Assert.Equal(Sim2020("pmdg-aircraft-738", "NavigationData"), rows[0].CacheDataPath);
        Assert.Equal("无数据", rows[1].VersionInfo);
        Verdicts("24031", latest => Scan("ScanPmdgCommunity", "2020", latest)[0]);
    }

    [Fact]
    public void Ini_VersionFromSimCacheDb_SingleOtherS3dbOrBrokenDb()
    {
        foreach (var f in new[] { "a340", "a350", "a220" }) Directory.CreateDirectory(Path.Combine(community, "inibuilds-aircraft-" + f));
        // Only the 2024 cache holds databases and the package folders stay empty, so versions can
        // only come from the cache.
        NavData.Header(Path.Combine(Sim2024("MSFS2024", "inibuilds-aircraft-a340", "NavigationData"), "db.s3db"), "2403", "1");
        // A database with another name is still read: 2401 and 2 give 24012, which is older than
        // 24031.
        NavData.Header(Path.Combine(Sim2024("MSFS2024", "inibuilds-aircraft-a350", "NavigationData"), "other.s3db"), "2401", "2");
        NavData.Write(Path.Combine(Sim2024("MSFS2024", "inibuilds-aircraft-a220", "NavigationData"), "db.s3db"), "not a database");

        var rows = Scan("ScanIniCommunity", "2024", "24031");

        Assert.Equal(new[] { "[2024] ini A340", "[2024] ini A350", "[2024] ini A220" }, rows.Select(r => r.DisplayName));
        Assert.Equal(Path.Combine(community, "inibuilds-aircraft-a340", "work", "NavigationData"), rows[0].NavDataPath);
        Assert.Equal(Sim2024("MSFS2024", "inibuilds-aircraft-a340", "NavigationData"), rows[0].CacheDataPath);
        Assert.Equal("24012 (可更新)", rows[1].VersionInfo);
        Assert.Equal("读取异常", rows[2].VersionInfo);
        Verdicts("24031", latest => Scan("ScanIniCommunity", "2024", latest)[0]);
    }

    [Fact]
    public void BlueBird_CacheCycleJsonBeforePackageCopy()
    {
        var pkg = Path.Combine(community, "bluebirdsim-aircraft-757-200", "Data", "NavigationData");
        NavData.CycleJson(pkg, "2401", "1");
        var cache = Sim2020("bluebirdsim-aircraft-757-200", "NavigationData");
        // The cache copy, 2403/2, gives 24032 and matches latest, while the package copy would
        // give 24011, so the first verdicts prove the cache is read first.
        var cacheJson = NavData.CycleJson(cache, "2403", "2");

        var row = Assert.Single(Scan("ScanBlueBirdCommunity", "2020", "24032"));

        Assert.Equal(("[2020] BlueBird 757", pkg, cache), (row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24032", latest => Scan("ScanBlueBirdCommunity", "2020", latest)[0]);
        File.Delete(cacheJson);
        // With the cache file gone, the package copy is read instead.
        Assert.Equal("24011 (可更新)", Scan("ScanBlueBirdCommunity", "2020", "24032")[0].VersionInfo);
    }

    [Fact]
    public void AerosoftA346_NewestCycleFolderDb_ThenCycleNameOnly()
    {
        var fms = Path.Combine(community, "aerosoft-aircraft-a346-pro", "work", "FMSData");
        NavData.Header(Path.Combine(fms, "cycle_2401", "old.s3db"), "2401", "1");
        // The newest cycle folder holds 2403/2, or 24032, which matches latest; the older folder's
        // database must be ignored.
        var newest = NavData.Header(Path.Combine(fms, "cycle_2403", "ng_jeppesen_fwdfd_2403.s3db"), "2403", "2");

        var row = Assert.Single(Scan("ScanAerosoftModels", "2020", "24032"));

        Assert.Equal(("aerosoft-aircraft-a346-pro", "[2020] Aerosoft A346 Pro", fms, Sim2020("aerosoft-aircraft-a346-pro", "FMSData")),
            (row.FolderName, row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24032", latest => Scan("ScanAerosoftModels", "2020", latest)[0]);
        File.Delete(newest);
        // With that file gone, the scanner still picks cycle_2403. Finding no database there, it
        // shows the folder name rather than falling back to cycle_2401.
        Assert.Equal("cycle_2403", Scan("ScanAerosoftModels", "2020", "24032")[0].VersionInfo);
    }

    [Fact]
    public void AerosoftCrj_WorkCycleJsonThenPackage_NonObjectIsNoData()
    {
        var nav = Path.Combine(community, "aerosoft-crj", "Data", "NavData");
        NavData.CycleJson(nav, "2401", "1");
        // This 2024 run reads its cache under the MSFS2020 WASM folder, not MSFS2024.
        var work = Sim2024("MSFS2020", "aerosoft-crj", "Data", "NavData");

        var row = Assert.Single(Scan("ScanAerosoftCrjModels", "2024", "24011"));

        Assert.Equal(("[2024] Aerosoft CRJ", nav, work), (row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24011", latest => Scan("ScanAerosoftCrjModels", "2024", latest)[0]);
        // A JSON array in the cache file shadows the valid package copy: the scanner stops at the
        // cache file and gives no data.
        NavData.Write(Path.Combine(work, "cycle.json"), "[2403]");
        Assert.Equal("无数据", Scan("ScanAerosoftCrjModels", "2024", "24011")[0].VersionInfo);
    }

    [Fact]
    public void Fycyc_VersionFromWorkDb()
    {
        Directory.CreateDirectory(Path.Combine(community, "fycyc-aircraft-c919x"));
        var work = Sim2020("fycyc-aircraft-c919x", "NavigationData");
        // Only the cache holds a database; the expected NavDataPath still names community's
        // work\NavigationData, although that folder was never created.
        NavData.Header(Path.Combine(work, "db.s3db"), "2403", "1");

        var row = Assert.Single(Scan("ScanFYCYCModels", "2020", "24031"));

        Assert.Equal(("[2020] FYCYC C919X", Path.Combine(community, "fycyc-aircraft-c919x", "work", "NavigationData"), work),
            (row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24031", latest => Scan("ScanFYCYCModels", "2020", latest)[0]);
    }

    [Fact]
    public void Ifly_VersionFromWorkCycleJsonOnly()
    {
        var nav = Path.Combine(community, "ifly-aircraft-737max8", "Data", "navdata", "Permanent");
        NavData.CycleJson(nav, "2401", "1");

        // A package cycle.json alone is not read.
        Assert.Equal("无数据", Assert.Single(Scan("ScanIflyModels", "2020", "24031")).VersionInfo);

        var work = NavData.CycleJson(Sim2020("ifly-aircraft-737max8", "navdata", "Permanent"), "2403", "1");
        var row = Scan("ScanIflyModels", "2020", "24031")[0];
        // CacheDataPath is the folder that holds the cache cycle.json.
        Assert.Equal(("[2020] iFly 737 MAX8", nav, Path.GetDirectoryName(work)), (row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24031", latest => Scan("ScanIflyModels", "2020", latest)[0]);
    }

    [Fact]
    public void Tfdi_2024WorkFolderUnderMsfs2024()
    {
        Directory.CreateDirectory(Path.Combine(community, "tfdidesign-aircraft-md11"));
        // The cache folder is Nav-Primary, while the package path is Data\Primary.
        var work = Sim2024("MSFS2024", "tfdidesign-aircraft-md11", "Nav-Primary");
        NavData.CycleJson(work, "2403", "1");

        var row = Assert.Single(Scan("ScanAircraftsForTfdi", "2024", "24031"));

        Assert.Equal(("[2024] TFDi Design MD-11", Path.Combine(community, "tfdidesign-aircraft-md11", "Data", "Primary"), work),
            (row.DisplayName, row.NavDataPath, row.CacheDataPath));
        Verdicts("24031", latest => Scan("ScanAircraftsForTfdi", "2024", latest)[0]);
    }

    [Fact]
    public void Fss_CachedVfsBeforePackaged_AgainstManifestKey()
    {
        // For e19x, the cached head (2403/002) must win over the packaged one (2401/001).
        NavData.Vfs(Path.Combine(Sim2024("MSFS2020", "fss-aircraft-e19x"), "navdata.vfs"), "2403", "002");
        NavData.Vfs(Path.Combine(community, "fss-aircraft-e19x", "fss-wasm-data", "navdata.vfs"), "2401", "001");
        var e17x = NavData.Vfs(Path.Combine(community, "fss-aircraft-e17x", "fss-wasm-data", "navdata.vfs"), "2403", "001");
        // The manifest is an instance field, so it is set on this test's window.
        // FssLatestVersionKey then builds latest from cycle 2403 and rev 2, and the asserts show
        // that 2403002 counts as matching it while 2403001 does not.
        Win.Set(w, "fssManifest", new App1.FssManifest { current = new App1.FssCurrent { cycle = "2403", rev = "2" } });
        var latest = Win.Call<string>(w, "FssLatestVersionKey");

        var rows = Scan("ScanAircraftsForFss", "2024", latest);

        Assert.Equal(new[] { "[2024] E19X", "[2024] E17X" }, rows.Select(r => r.DisplayName));
        Assert.Equal(Sim2024("MSFS2020", "fss-aircraft-e19x"), rows[0].CacheDataPath);
        // With no cache copy, NavDataPath is the packaged navdata.vfs file itself rather than a
        // folder.
        Assert.Equal(e17x, rows[1].NavDataPath);
        Assert.Equal(new[] { "2403002 (最新)", "2403001 (可更新)" }, rows.Select(r => r.VersionInfo));
        // With an empty latest, the version is the cycle and revision as stored: 2403 and 002 give
        // 2403002.
        Assert.Equal("2403002", Scan("ScanAircraftsForFss", "2024", "")[0].VersionInfo);
    }
}
