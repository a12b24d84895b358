/*
 * Declares two issue enums with implicit values, so each member's number is its position from zero
 * and inserting one renumbers the rest.
 */
namespace CPod.Formats.Tracks;

public enum VersionIssue
{
    LegacyFallbackWrong,
    HdTexturesWrong,
    ExtensionContradictsFallback,
}

public enum WorldV6Issue
{
    NotDeclaredV6,
    BadKey,
    ClassicOnV6Level,
    LevelSharedWithClassic,
    HeightMapUnusable,
    StepWithoutMap,
    GridSize,
    BoxPair,
    TooManyCheckpoints,
    WaterHeight,
    WaterFileWrongWorld,
    TooManyObjects,
    /// <summary>
    /// Last of thirteen, so its value is 12.
    /// </summary>
    GridMissing,
}
