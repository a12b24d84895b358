namespace CPod.Formats.Pod;

/// <summary>
/// One saving/loading progress report. A struct, not an EventArgs class,
/// so the progress callback allocates nothing per tick.
/// </summary>
public readonly record struct PodProgress(string Stage, long Current, long Total)
{
    /// <summary>
    /// Zero rather than a division by zero when Total is zero or negative.
    /// </summary>
    public double Fraction => Total > 0 ? (double)Current / Total : 0;
}
