namespace CPod.Formats.Pod;

/// <summary>Flags so a caller can say what it changed.</summary>
[Flags]
public enum PodChange
{
    /// <summary>
    /// These are bit flags, so combine them with |. None means nothing changed.
    /// </summary>
    None = 0,
    Comment = 1 << 0,
    Names = 1 << 1,
    SameSizePayloads = 1 << 2,
    Layout = 1 << 3,
    Order = 1 << 4,
}
