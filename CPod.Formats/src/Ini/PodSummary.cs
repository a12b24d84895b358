/*
 * Records for one listed pod and its load order, for one path's winning and shadowing pods, and
 * for analysis progress.
 */
namespace CPod.Formats.Ini;

using System.Collections.Generic;

public sealed record PodSummary(
	int Order, string FileName, string FullPath, bool Enabled, bool Exists,
	long SizeBytes, int Files, int Tracks, int Trucks, long StockBytes, string? Error)
{
	/// <summary>
	/// True only for a pod that exists and has no error.
	/// </summary>
	public bool Readable => this.Exists && this.Error == null;
}

public sealed record Override(string Path, string WinningPod, IReadOnlyList<string> ShadowedBy);

public sealed record AnalysisProgress(int Done, int Total, string Current);
