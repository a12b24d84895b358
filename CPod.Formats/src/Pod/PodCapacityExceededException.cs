/*
 * Reports an archive whose computed size exceeds its format's byte limit, giving both numbers in
 * the message and as properties.
 */
namespace CPod.Formats.Pod;

/// <summary>Thrown when an archive would exceed its format’s filesystem capacity.</summary>
public sealed class PodCapacityExceededException : Exception
{
    public PodCapacityExceededException(long required, long max, string formatName)
        : base($"Archive would be {required:N0} bytes, exceeding the {max:N0}-byte limit of {formatName}. " +
            $"Split the content across multiple pods (MTM2 chains them via POD.INI load order), " +
            $"or move to a 64-bit archive format.")
    {
        Required = required;
        Max = max;
    }

    /// <summary>
    /// Pod1Format.Write passes its full computed total, header and directory records included, not
    /// just the payload bytes.
    /// </summary>
    public long Required { get; }
    public long Max { get; }
}
