/*
 * Tests how version and navdata cycle information is read and written for Fenix V3, FSL, CSS and
 * the FSS navdata.vfs file. The tests reach private members of MainWindow and FssVfs by name
 * through the Win reflection helpers. Each test builds fixture files with NavData in a temporary
 * directory, then calls a read, write or scan member. It then checks the returned strings or
 * tuples, or the update-available flags left on the window. The Fenix test sets the static
 * ScanPatches.DfdDir and resets it to null in finally, so later tests start without that
 * directory.
 */
using System.Reflection;
using App1;
using RalvoRio;
using Xunit;

/// <summary>
/// J25's version reads that are not aircraft rows (Fenix V3, FSL, CSS), the FSS navdata.vfs head,
/// and J28's SQLite header read and revision write.
/// </summary>
public class VersionReadTests
{
    /// <summary>
    /// xUnit creates a new class instance for every test, so each test gets its own window and its
    /// own manifest fields.
    /// </summary>
    readonly MainWindow w = Win.New();

    public VersionReadTests() => ScanPatches.Init();

    /// <summary>
    /// FssVfs is looked up by name and TryReadCycle is invoked as a static method with a null
    /// target; a renamed type or method fails here with a NullReferenceException, not an assertion.
    /// </summary>
    static object TryReadCycle(string path) =>
        typeof(MainWindow).Assembly.GetType("RalvoRio.FssVfs")!.GetMethod("TryReadCycle")!.Invoke(null, new object[] { path });

    static string Prop(object o, string name) => (string)o.GetType().GetProperty(name)!.GetValue(o);

    /// <summary>
    /// Builds a manifest whose current entry and single release share the cycle; for example
    /// ("2403", 3, "24033") gives current rev 3 and a file version of "24033".
    /// </summary>
    static ProductManifest Manifest(string cycle, int rev, string version) => new()
    {
        current = new CurrentInfo { cycle = cycle, rev = rev },
        releases = new() { [cycle] = new CycleRelease { cycle = cycle, revisions = new() { new Revision { rev = rev, file = new DownloadFileInfo { version = version } } } } },
    };

    [Fact]
    public void FssVfs_TryReadCycle_ReadsTheMetadataHead()
    {
        var vfs = NavData.Vfs(Path.Combine(Win.TempDir("fss"), "navdata.vfs"), "2403", "002");

        var info = TryReadCycle(vfs);

        Assert.Equal(new[] { "Navigraph", "Jeppesen", "2403", "1", "002", "190526", "160626", "DFD" },
            new[] { "Provider", "Supplier", "Cycle", "Build", "Revision", "ValidFrom", "ValidTo", "Format" }.Select(p => Prop(info, p)));
        // The key is Cycle followed by Revision: "2403" + "002" gives "2403002".
        Assert.Equal("2403002", Prop(info, "VersionKey"));
    }

    [Fact]
    public void FssVfs_TryReadCycle_TruncatedOrMissing_GivesNull()
    {
        var dir = Win.TempDir("fss-bad");
        var whole = NavData.Vfs("P", "S", "2403", "1", "002", "190526", "160626", "DFD");
        var sevenFields = NavData.Vfs("P", "S", "2403", "1", "002", "190526", "160626");
        // The first four bytes hold the length of the packed block, so cut-block keeps the prefix
        // plus half of that block.
        int packedLength = BitConverter.ToInt32(whole, 0);
        var cases = new Dictionary<string, byte[]>
        {
            ["short-prefix"] = whole[..2],
            ["cut-block"] = whole[..(4 + packedLength / 2)],
            ["seven-fields"] = sevenFields,
            ["not-deflate"] = new byte[] { 4, 0, 0, 0, 0xFF, 0xFF, 0xFF, 0xFF },
        };
        foreach (var (name, bytes) in cases)
        {
            File.WriteAllBytes(Path.Combine(dir, name), bytes);
            // The case name is the failure message, so a failing assertion names the byte layout
            // that was not rejected.
            Assert.True(TryReadCycle(Path.Combine(dir, name)) == null, name);
        }
        Assert.Null(TryReadCycle(Path.Combine(dir, "missing.vfs")));
    }

    [Fact]
    public void S3dbRevisionWrite_ThenHeaderRead()
    {
        var db = NavData.Header(Path.Combine(Win.TempDir("s3db"), "nd.db3"), "2403", "3");
        // The database is made read-only before the write, so the revision write must still
        // succeed on a file with that attribute set.
        File.SetAttributes(db, FileAttributes.ReadOnly);
        var (_, raw) = Win.Static<(string, string)>("ReadS3dbHeader", db);

        // The raw revision "3" is formatted as "503", and that string is written back.
        Win.Static("SetS3dbRevision", db, Win.Static<string>("FormatFenixRevision", raw));

        Assert.Equal(("2403", "503"), Win.Static<(string, string)>("ReadS3dbHeader", db));
    }

    [Fact]
    public void S3dbHeader_EmptyTable_ReadGivesBlankAndWriteThrows()
    {
        var db = NavData.Sql(Path.Combine(Win.TempDir("s3db"), "db.s3db"), "CREATE TABLE tbl_hdr_header(cycle TEXT, revision TEXT);");

        Assert.Equal(("", ""), Win.Static<(string, string)>("ReadS3dbHeader", db));
        // With no header row there is nothing to update, so the write throws instead of inserting
        // a row.
        Assert.ThrowsAny<Exception>(() => Win.Static("SetS3dbRevision", db, "503"));
    }

    [Fact]
    public void NormalizeFssRev_PaddedOrNot()
    {
        // Numeric input is trimmed and zero-padded to three digits, non-numeric input such as "b2"
        // is kept as is, and blank input gives "".
        foreach (var rev in new[] { "2", "002", " 2 " })
            Assert.Equal("002", Win.Static<string>("NormalizeFssRev", rev));
        Assert.Equal("b2", Win.Static<string>("NormalizeFssRev", "b2"));
        Assert.Equal("", Win.Static<string>("NormalizeFssRev", " "));
    }

    [Fact]
    public void FenixV3_ActiveDfdDatabase_AgainstIniManifest()
    {
        var dfd = Win.TempDir("NavdataDFD");
        // The install stamps FormatFenixRevision's form ("5" + two digits) into the database.
        NavData.Header(Path.Combine(dfd, "navdata-active.db3"), "2403", "503");
        ScanPatches.DfdDir = dfd;
        try
        {
            Win.Set(w, "iniManifest", Manifest("2403", 3, "24033"));
            Win.Call(w, "UpdateFenixV3CurrentVersion", "");
            // The stamped revision "503" matches manifest rev 3, so no update is flagged; rev 4 in
            // the next step flags one.
            Assert.False(Win.Get<bool>(w, "isFenixV3UpdateAvailable"));

            Win.Set(w, "iniManifest", Manifest("2403", 4, "24034"));
            Win.Call(w, "UpdateFenixV3CurrentVersion", "");
            Assert.True(Win.Get<bool>(w, "isFenixV3UpdateAvailable"));
        }
        finally { ScanPatches.DfdDir = null; }
    }

    [Fact]
    public void Fsl_CycleJsonAgainstManifestVersion()
    {
        var data = Win.TempDir("fsl");
        NavData.CycleJson(data, "2403", "2");

        Win.Set(w, "fslManifest", Manifest("2403", 2, "24032"));
        Win.Call(w, "ScanFslAircrafts", data);
        Assert.False(Win.Get<bool>(w, "isFslUpdateAvailable"));

        Win.Set(w, "fslManifest", Manifest("2403", 3, "24033"));
        Win.Call(w, "ScanFslAircrafts", data);
        Assert.True(Win.Get<bool>(w, "isFslUpdateAvailable"));

        // Once cycle.json is gone, the scan clears the flag instead of keeping the earlier true.
        File.Delete(Path.Combine(data, "cycle.json"));
        Win.Call(w, "ScanFslAircrafts", data);
        Assert.False(Win.Get<bool>(w, "isFslUpdateAvailable"));
    }

    [Fact]
    public void Css_ActiveDbVersion_FileNameFallback_AndVerdict()
    {
        var community = Win.TempDir("css");
        var active = Path.Combine(community, "css-core", "Data", "NavData", "Active");
        var db = NavData.Header(Path.Combine(active, "nav_2401.s3db"), "2403", "2");

        Assert.Equal("24032", Win.Call<string>(w, "ReadCssVersion", community));
        Assert.Equal("", Win.Call<string>(w, "ReadCssVersion", Win.TempDir("no-css")));
        File.Delete(db);
        NavData.Sql(db, "CREATE TABLE tbl_hdr_header(cycle TEXT, revision TEXT);");
        // The header now has no row, so the version falls back to the cycle in the file name,
        // nav_2401; with a header row present, "2403" + "2" took precedence.
        Assert.Equal("2401", Win.Call<string>(w, "ReadCssVersion", community));

        string Row(string version, string latest) => Win.Call<MainWindow.PmdgAircraftModel>(w, "CreateCssModel", "2020", version, latest).VersionInfo;
        // A version equal to the latest gets the "latest" label, an older one gets the "update
        // available" label, an empty latest shows the bare version, and an empty version shows the
        // css-core not-detected text.
        Assert.Equal(new[] { "24032 (最新)", "24031 (可更新)", "24032", "未检测到 css-core" },
            new[] { Row("24032", "24032"), Row("24031", "24032"), Row("24032", ""), Row("", "24032") });
    }
}
