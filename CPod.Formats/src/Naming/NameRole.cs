namespace CPod.Formats.Naming;

/// <summary>
/// Asset is zero, so a default NameRole reads as a normal asset name.
/// </summary>
public enum NameRole
{
    /// <summary>A normal asset name.</summary>
    Asset,

    TireModelBase,

    AnimationTexture,

    AnimationFrameCount,

    /// <summary>The same name twice.</summary>
    DuplicateEntry,

    ShortEntry,

    DotInStem,

    TrackFieldTooLong,

    TrackFieldSpace,

    TrackFieldEmpty,

    TrackLabelTooLong,

    TrackFieldNoDot,

    RetailFieldTooLong,
}
