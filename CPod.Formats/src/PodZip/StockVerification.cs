namespace CPod.Formats.PodZip;

/// <summary>
/// The stock-path entries of a pod compared with the game's own copies: identical ones can go,
/// modified ones are the modder's and must ship, and unverified ones have no copy in the stock pods
/// and must ship too. <see cref="ModifiedPaths"/> holds both kinds that ship.
/// </summary>
public sealed record StockVerification(int Identical, long IdenticalBytes, int Modified, long ModifiedBytes,
    int Unverified, IReadOnlyList<string> ModifiedPaths);
