namespace CPod.Formats.PodZip;

/// <summary>
/// What dropping the stock-path entries of a pod takes away: their count and bytes, and the
/// pod's size before and after.
/// </summary>
public sealed record PodZipEstimate(int TotalEntries, int StockEntries, long StockBytes, long CurrentSize, long ReducedSize)
{
    /// <summary>True when there is at least one entry to drop.</summary>
    public bool WorthDoing => StockEntries > 0;

    /// <summary>The share of the current size saved, 0 to 1.</summary>
    public double ReductionFraction => CurrentSize > 0 ? 1 - (double)ReducedSize / CurrentSize : 0;
}
