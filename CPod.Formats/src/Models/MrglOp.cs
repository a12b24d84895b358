/*
 * Numbers each command explicitly from 0 to 66, so members can be reordered without effect, but
 * changing a value changes what that number means; 19 and 28 have no member.
 */
namespace CPod.Formats.Models;

/// <summary>
/// The polygon commands of MECHOS.MRG.
/// </summary>
public enum MrglOp
{
    /// <summary>
    /// Eol is 0, so default(MrglOp) and a zero-filled field both read as Eol.
    /// </summary>
    Eol = 0,
    Orgin = 1,
    Vlist = 2,
    Ilist = 3,
    Tlist = 4,
    Facet = 5,
    GFacet = 6,
    TFacet = 7,
    GTFacet = 8,
    ICall = 9,
    Color = 10,
    SCall = 11,
    Order = 12,
    Texture = 13,
    FacetTmap = 14,
    TTFacet = 15,
    TCall = 16,
    FacetTTmap = 17,
    Jump = 18,
    /// <summary>
    /// 19 is skipped, so casting 19 gives an unnamed value that Enum.IsDefined rejects.
    /// </summary>
    Magnify = 20,
    PTFacet = 21,
    Outline = 22,
    ZBufferPoly = 23,
    ZFacetTmap = 24,
    ZFacet = 25,
    ZTFacet = 26,
    ZGFacet = 27,
    /// <summary>
    /// 28 is skipped in the same way.
    /// </summary>
    TextureCycle = 29,
    FFacetTmap = 30,
    CList = 31,
    KeyFrame = 32,
    XTFacet = 33,
    ZPFacetTmap = 34,
    ZPTFacetT = 35,
    FGTFacet = 36,
    PFGTFacet = 37,
    KeyScript = 38,
    PGTFacet = 39,
    BTFacet = 40,
    ZGFacetTmap = 41,
    ZGTFacet = 42,
    TCutFacet = 43,
    GTCutFacet = 44,
    UBTFacet = 45,
    UTFacet = 46,
    UTCutFacet = 47,
    UZTTFacet = 48,
    UZTFacet = 49,
    UPTFacet = 50,
    UZFacetTTmap = 51,
    UZFacetTmap = 52,
    BTTFacet = 53,
    FFacet = 54,
    ZXTFacet = 55,
    ZXFacetTmap = 56,
    ZATFacet = 57,
    FGTCutFacet = 58,
    PFGTCutFacet = 59,
    ZRATFacet = 60,
    Opacity = 61,
    Texture64 = 62,
    Material = 63,
    MatFacet = 64,
    KeyFrame64 = 65,
    Material2 = 66,
}
