namespace CPod.Formats.Imaging;

/// <summary>What a decoder hands back alongside its pixels.</summary>
public enum SurfaceFormat { Indexed8, Bgr24, Bgra32 }

/// <summary>Where a surface texture came from.</summary>
public enum TextureOrigin
{
    /// <summary>
    /// Values are implicit, 0 to 2, so reordering changes any stored numbers.
    /// </summary>
    ThisPod,

    OtherPod,

    Missing,
}
