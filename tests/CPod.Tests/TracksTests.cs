/*
 * Tests for the pod-archive content tools: scanning and enabling or disabling tracks and trucks,
 * name-length and stem checks, animation limits, version-6 world records, height-map conversion,
 * track version reconciling and POD.INI install analysis. Each test builds a small archive in
 * memory with Pod, sometimes saves it to a temporary directory and reopens it, then asserts on
 * what the tools report.
 */
using System.Text;
using CPod.Formats.Ini;
using CPod.Formats.Naming;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;
using Hjg.Pngcs;
using Xunit;

namespace CPod.Tests;

public class TracksTests
{
    /// <summary>
    /// Builds an unsaved archive from path and text pairs, storing each text as ASCII bytes; the
    /// caller owns and disposes the result.
    /// </summary>
    private static PodArchive Pod(params (string Path, string Text)[] entries)
    {
        var a = PodArchive.Create();
        foreach (var (path, text) in entries) a.Add(path, Encoding.ASCII.GetBytes(text));
        return a;
    }

    /// <summary>
    /// A minimal track record: the line after "Race Track Name" holds "Mud Pit", which Scan reports
    /// as the track's name.
    /// </summary>
    private const string Sit = "mudlvl\r\nRace Track Name\r\nMud Pit\r\nTrack Race Type\r\n2\r\n";

    [Fact]
    public void ScanListsTracksAndTrucksAndTogglesThem()
    {
        using var dir = new TempDir();
        // The archive is saved and reopened so that the scan reads it back from disk rather than
        // from memory.
        using (var made = Pod((@"WORLD\MUDPIT.SIT", Sit), (@"TRUCK\BIGFOOT.TRK", "truckName\r\nBigfoot\r\n"), (@"ART\MUD.RAW", "x")))
            made.Save(dir.File("c.pod"));
        using var a = PodArchive.Open(dir.File("c.pod"));

        // The ART entry is absent from the result, so Scan lists only tracks and trucks, in
        // archive order here.
        Assert.Equal(["Mud Pit|Track|Enabled", "Bigfoot|Truck|Enabled"],
            PodContents.Scan(a).Select(i => $"{i.Name}|{i.Type}|{i.Status}"));

        PodEntry track = a.Find(@"WORLD\MUDPIT.SIT")!;
        // Disabling only changes the last letter of the extension (SIT to SIX); asking to disable
        // an already disabled path returns it unchanged.
        a.Rename(track, PodContents.SetEnabled(track.Path, enable: false));
        Assert.Equal(@"WORLD\MUDPIT.SIX", track.Path);
        Assert.False(PodContents.Scan(a).First().Enabled);
        Assert.Equal(track.Path, PodContents.SetEnabled(track.Path, enable: false));
        Assert.Equal(@"WORLD\MUDPIT.SIT", PodContents.SetEnabled(track.Path, enable: true));
    }

    /// <summary>
    /// Each case swaps the extension's final character (2 to y, 3 to Z, K to X) and keeps its case;
    /// a RAW asset has no disabled form and keeps its path.
    /// </summary>
    [Theory]
    [InlineData(@"WORLD\hd.si2", @"WORLD\hd.siy")]
    [InlineData(@"WORLD\V6.SI3", @"WORLD\V6.SIZ")]
    [InlineData(@"TRUCK\T.TRK", @"TRUCK\T.TRX")]
    [InlineData(@"ART\T.RAW", @"ART\T.RAW")]
    public void DisablingRenamesToTheSibling(string path, string disabled)
    {
        Assert.Equal(disabled, PodContents.SetEnabled(path, enable: false));
        Assert.Equal(path, PodContents.SetEnabled(disabled, enable: true));
    }

    [Fact]
    public void NameLimitAndStemWarningsFlagOnlyBadNames()
    {
        // The 19-letter asset name is flagged and the 18-letter one is not; MUDPIT01, MUDPIT02 and
        // MUDPIT0 share the prefix MUDPIT0, while MUDPIT stays outside that group.
        using var a = Pod((@"ART\ABCDEFGHIJKLMNOPQRS.RAW", "x"), (@"ART\ABCDEFGHIJKLMNOPQR.RAW", "x"),
            (@"WORLD\MUDPIT01.SIT", Sit), (@"WORLD\MUDPIT02.SIT", Sit), (@"WORLD\MUDPIT0.SIT", Sit), (@"WORLD\MUDPIT.SIT", Sit));

        NameLimitIssue issue = Assert.Single(NameLimits.Inspect(a));
        Assert.Equal((NameRole.Asset, "ABCDEFGHIJKLMNOPQRS"), (issue.Role, issue.Name));
        StemCollisionGroup group = Assert.Single(StemCollision.Find(a));
        Assert.Equal(("MUDPIT0", 3), (group.Prefix, group.Tracks.Count));
    }

    [Theory]
    [InlineData("1\r\nwater.raw 10\r\nwater1.raw\r\nwaterframe_long2.raw\r\n", "AnimationFrameCount,AnimationTexture")]
    [InlineData("1\r\nwater.raw 2\r\nwater1.raw\r\nwater2.raw\r\n", "")]
    [InlineData("water.raw 2\r\n", "")]
    public void AnimationReferencesAreHeldToTheAniLimits(string ani, string roles)
    {
        using var a = Pod((@"ART\WATER.ANI", ani));
        Assert.Equal(roles, string.Join(",", NameLimits.Inspect(a).Select(i => i.Role)));
    }

    [Theory]
    [InlineData(@"WORLD\HILL.SI3", "formatVersion=6\r\nworldCells=512\r\nterrainHeightMap=hill.png\r\n", WorldV6Issue.HeightMapUnusable, @"DATA\hill.png")]
    [InlineData(@"WORLD\HILL.SI3", "formatVersion=6\r\nworldCells=512\r\n", WorldV6Issue.BadKey, @"DATA\HILL.TXV")]
    [InlineData(@"WORLD\HILL.SI3", "worldCells=256\r\n", WorldV6Issue.NotDeclaredV6, @"DATA\HILL.TXV")]
    public void WorldV6RecordFaultsAreFound(string track, string record, WorldV6Issue issue, string where)
    {
        using var a = Pod((track, Sit), (@"DATA\HILL.TXV", record));
        WorldV6Finding finding = Assert.Single(WorldV6Check.Inspect(a));
        Assert.Equal((track, where, issue, true), (finding.Track, finding.Where, finding.Issue, finding.Refused));
    }

    [Fact]
    public void HeightMapRoundTripsThroughRawAndPng()
    {
        // Multiplying i by 257 spreads 0..255 over the whole ushort range, up to 255 × 257 =
        // 65535.
        var samples = Enumerable.Range(0, 16 * 16).Select(i => (ushort)(i * 257)).ToArray();
        byte[] raw = new HeightMap(16, samples).ToRaw16();

        HeightMap fromRaw = HeightMap.TryFromRaw(@"DATA\HILL.RAW", raw)!;
        HeightMap fromPng = HeightMap.FromPng(fromRaw.ToPng16());
        Assert.Equal(samples, fromPng.Samples);
        Assert.Equal(raw, fromPng.ToRaw16());
        // The same bytes give null under ART, and a 4096-byte file named TEX under DATA also gives
        // null.
        Assert.Null(HeightMap.TryFromRaw(@"ART\HILL.RAW", raw));
        Assert.Null(HeightMap.TryFromRaw(@"DATA\TEX.RAW", new byte[64 * 64]));
        Assert.Throws<InvalidDataException>(() => HeightMap.FromPng(raw));
        var grey8 = new MemoryStream();
        // Writes a 2×2 8-bit greyscale PNG, which FromPng must reject just as it rejects non-PNG
        // bytes.
        var writer = new PngWriter(grey8, new ImageInfo(2, 2, 8, false, true, false));
        writer.WriteRowInt([0, 0], 0);
        writer.WriteRowInt([0, 0], 1);
        writer.End();
        Assert.Throws<InvalidDataException>(() => HeightMap.FromPng(grey8.ToArray()));
    }

    [Fact]
    public void WorldV6ScaleIsTheRecordThatNamesTheMap()
    {
        using var a = Pod((@"DATA\HILL.TXV", "formatVersion=6\r\nterrainHeightMap=hill.raw\r\nterrainHeightStep=64\r\nterrainHeightBase=100\r\n"));
        // The record names "hill.raw" in lower case, yet it matches the upper-case path and yields
        // its step and base.
        Assert.Equal((64, 100), WorldV6Check.ScaleFor(a, @"DATA\HILL.RAW"));
        Assert.Null(WorldV6Check.ScaleFor(a, @"DATA\OTHER.RAW"));
    }

    [Fact]
    public void VersionCheckFlagsAWrongRecordAndReconcileFixesIt()
    {
        // The version-2 record sets hdTextures=1, which is the one finding; Reconcile rewrites
        // only that key to 0.
        using var a = Pod((@"WORLD\MUDPIT.SIT", Sit), (@"DATA\MUDPIT.TXV", "formatVersion=2\r\nlegacyFallback=1\r\nhdTextures=1\r\n"),
            (@"ART\MUD.RAW", "x"));

        TrackVersionReport report = Assert.Single(TrackVersionCheck.Inspect(a));
        Assert.Equal([VersionIssue.HdTexturesWrong], report.Findings.Select(f => f.Issue));

        PodEntry record = a.Find(@"DATA\MUDPIT.TXV")!;
        var (bytes, changed) = TrackVersionCheck.Reconcile(TrackVersion.Parse(a.Read(record)), report);
        Assert.Equal(["hdTextures=0"], changed);
        a.Replace(record, bytes);
        Assert.True(Assert.Single(TrackVersionCheck.Inspect(a)).Agrees);
    }

    [Fact]
    public void InstallAnalysisCountsTracksTrucksAndOverrides()
    {
        using var dir = new TempDir();
        using (var a = Pod((@"WORLD\MUDPIT.SIT", Sit), (@"TRUCK\BIGFOOT.TRK", "truckName\r\nBigfoot\r\n"))) a.Save(dir.File("A.POD"));
        using (var b = Pod((@"WORLD\MUDPIT.SIX", Sit), (@"TRUCK\BIGFOOT.TRK", "truckName\r\nBigfoot 2\r\n"))) b.Save(dir.File("B.POD"));
        // Three pods are listed, but GONE.POD is never written, so it counts as missing. The
        // disabled SIX track in B still counts toward the two tracks, and BIGFOOT.TRK appears in
        // both pods, with A.POD reported as winning and B.POD as shadowing it.
        File.WriteAllText(dir.File("POD.INI"), "3\r\nA.POD\r\nB.POD\r\nGONE.POD");

        PodIniReport report = PodIniAnalysis.Run(PodIni.Load(dir.File("POD.INI")), dir.Path);
        Assert.Equal((2, 2, 1), (report.Tracks, report.Trucks, report.MissingPods));
        Override shadowed = Assert.Single(report.Overrides);
        Assert.Equal((@"TRUCK\BIGFOOT.TRK", "A.POD", "B.POD"), (shadowed.Path, shadowed.WinningPod, shadowed.ShadowedBy.Single()));
    }
}
