namespace CPod.Formats.Tracks;

public enum PodItemKind
{
    Track,

    Truck,
}

/// <summary>
/// What a world is for.
/// </summary>
public enum RaceType
{
    /// <summary>
    /// No member is zero, so default(RaceType) is an unnamed value.
    /// </summary>
    Unknown = -1,
    Drag = 1,
    Circuit = 2,
    Rally = 3,
    Rumble = 4,
}
