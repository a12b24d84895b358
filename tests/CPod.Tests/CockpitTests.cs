/*
 * Checks how cockpit layout text is parsed, how its parts are assembled into one model, and how a
 * truck file names its cockpit. The layout's lines name parts with model files and numeric
 * placement; Build loads each named model through a callback that returns the bytes and a source
 * label, or null when the file is absent. Every part uses the same one-vertex model, so each
 * vertex in the result shows exactly where that part was placed.
 */
using System.Text;
using CPod.Formats.Cockpit;
using CPod.Formats.Models;
using Xunit;

namespace CPod.Tests;

public class CockpitTests
{
    // A model of one vertex at the origin and one face: VLIST, FACET, EOL.
    private static readonly byte[] Point = new[] { 2, 0, 1, 0, 0, 0, 5, 1, 0, 0, 0, 0, 0, 0 }
        .SelectMany(BitConverter.GetBytes).ToArray();

    /// <summary>
    /// Layouts are read as Latin-1 bytes, the same way a file on disk would be.
    /// </summary>
    private static CptLayout Layout(string text) => CptLayout.Parse(Encoding.Latin1.GetBytes(text));

    [Fact]
    public void FullLayoutIsAssembledAtThePivotsWithTheEye()
    {
        using var dir = new TempDir();
        // All seven named files exist, so nothing should be counted as missing.
        foreach (var name in new[] { "CAB.BIN", "N1.BIN", "N2.BIN", "W.BIN", "S.BIN", "LN.BIN", "LS.BIN" })
            File.WriteAllBytes(dir.File(name), Point);
        var layout = Layout("""
            ; a whole panel
            cab CAB.BIN
            speedo N1.BIN 1 2 3  0 0 1  -120 2
            tach   N2.BIN 2 2 3  0 0 1  -90 0.03
            wheel  W.BIN  0 1 2  0 0 1  1
            shifter S.BIN 1 0 1  1 0 0  -20 -10 0 10 20 30
            lamp N LN.BIN
            lamp R
            shiftlight LS.BIN
            eye 0 3.5 1
            fov 75
            mirror 0 4 2 1.5 0.5
            """);
        Assert.True(layout.Usable);
        Assert.Empty(layout.Problems);
        Assert.Equal(75, layout.Fov);
        Assert.Equal((new CptVec(0, 4, 2), 1.5, 0.5), layout.Mirror);

        var cockpit = CockpitAssembly.Build(layout,
            name => File.Exists(dir.File(name)) ? (File.ReadAllBytes(dir.File(name)), "disk") : null);

        // The cab, the four moving parts at their pivots, and the lit lamp (N, the rest gear).
        Assert.Equal(new Vec3[] { new(0, 0, 0), new(256, 512, 768), new(512, 512, 768), new(0, 256, 512),
                                  new(256, 0, 256), new(0, 0, 0) }, cockpit.Model.Vertices);
        // Layout units are scaled by 256: eye 0 3.5 1 becomes (0, 896, 256), just as the speedo
        // pivot 1 2 3 became (256, 512, 768).
        Assert.Equal((0, 896, 256), cockpit.Eye);
        Assert.Equal(0, cockpit.Missing);
        // Lamp R names no model, yet it still appears as a piece built from a flat square.
        Assert.Contains(cockpit.Pieces, p => p.Role == "gear lamp R" && p.Model == "(flat square)");
        // The shift light is loaded but not drawn.
        Assert.Contains(cockpit.Pieces, p => p.Role == "shift light" && !p.Drawn);
        // Seven model files are named: the cab, four moving parts, lamp N and the shift light.
        Assert.Equal(7, layout.Models().Count());
    }

    [Fact]
    public void LayoutWithoutCabIsUnusable()
    {
        // There is no cab line, and the speedo line is one number short of the full form above;
        // the eye gives only two numbers.
        var layout = Layout("speedo N1.BIN 1 2 3 0 0 1 -120\neye 0 3.5\n");
        Assert.False(layout.Usable);
        Assert.Null(layout.Speedo);
        // The missing third eye coordinate becomes 0.
        Assert.Equal(new CptVec(0, 3.5, 0), layout.EffectiveEye);
        // Three problems are reported, the first of them about the cab.
        Assert.Equal(3, layout.Problems.Count);
        Assert.Contains("cab", layout.Problems[0]);
    }

    /// <summary>
    /// A Cockpit section gives its file name; a truck file with only an Instrument Cluster section
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("truckName\r\nBig One\r\nCockpit\r\nBIG.CPT\r\n", "BIG.CPT")]
    [InlineData("truckName\r\nBig One\r\nInstrument Cluster\r\nBIG\r\n", null)]
    public void TrkNamesItsCockpitOrNone(string trk, string? expected)
        => Assert.Equal(expected, TrkCockpitSection.ReadName(Encoding.Latin1.GetBytes(trk)));
}
