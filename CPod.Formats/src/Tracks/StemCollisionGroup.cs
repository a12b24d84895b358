namespace CPod.Formats.Tracks;

/// <summary>Tracks that share one UI name prefix.</summary>
public sealed record StemCollisionGroup(string Prefix, IReadOnlyList<string> Tracks);
