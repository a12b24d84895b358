namespace CPod.Formats.PodZip;

/// <summary>
/// How a run of the external PodZip tool ended: what it excluded, as its output lines tell, and
/// all it printed.
/// </summary>
public sealed record PodZipRunResult(bool Succeeded, int ExitCode, int ExcludedFiles, long ExcludedBytes, string Output);
