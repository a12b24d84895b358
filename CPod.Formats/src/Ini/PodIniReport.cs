/*
 * Holds the per-pod summaries and file overrides from one analysis, with totals recomputed from
 * those lists on every property read.
 */
namespace CPod.Formats.Ini;

using System;
using System.Collections.Generic;
using System.Linq;

public sealed record PodIniReport(
	IReadOnlyList<PodSummary> Pods,
	IReadOnlyList<Override> Overrides,
	TimeSpan Elapsed)
{
	public int PodCount      => this.Pods.Count;
	public int EnabledPods   => this.Pods.Count(p => p.Enabled);
	public int MissingPods   => this.Pods.Count(p => !p.Exists);
	/// <summary>
	/// Missing pods are left out even if they carry an error, so the missing and unreadable counts
	/// never overlap.
	/// </summary>
	public int UnreadablePods => this.Pods.Count(p => p.Exists && p.Error != null);

	public long TotalBytes => this.Pods.Sum(p => p.SizeBytes);
	public int TotalFiles  => this.Pods.Sum(p => p.Files);
	public int Tracks      => this.Pods.Sum(p => p.Tracks);
	public int Trucks      => this.Pods.Sum(p => p.Trucks);
	public int EnabledTracks => this.Pods.Where(p => p.Enabled).Sum(p => p.Tracks);
	public int EnabledTrucks => this.Pods.Where(p => p.Enabled).Sum(p => p.Trucks);
	public long StockBytes => this.Pods.Sum(p => p.StockBytes);
	/// <summary>
	/// Counts every shadowing entry across all overrides.
	/// </summary>
	public int ShadowedFiles => this.Overrides.Sum(o => o.ShadowedBy.Count);
}
