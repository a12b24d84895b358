namespace CPod.Formats.Pod;

/// <summary>
/// Why a file was rejected as a pod.
/// </summary>
public enum PodRejection
{
    /// <summary>
    /// TooSmall is zero, so a default PodRejection reads as TooSmall.
    /// </summary>
    TooSmall,
    OtherFormat,
    Corrupted,
    NotData,
    Unrecognised,
}

/// <summary>How a pod file is opened.</summary>
public enum PodOpenMode
{
    Edit,

    Reference,
}

/// <summary>The comment and the entries of a pod, in on-disk order.</summary>
public sealed class PodDirectory
{
    public string Comment { get; set; } = "";

    public List<PodEntry> Entries { get; } = [];
}
