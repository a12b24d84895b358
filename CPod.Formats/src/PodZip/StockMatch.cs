/*
 * Names four match states; NotStock is 0 and so the default.
 */
namespace CPod.Formats.PodZip;

public enum StockMatch
{
    NotStock,
    Identical,
    Modified,
    Unverified,
}
