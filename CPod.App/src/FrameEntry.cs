namespace CPod.App;

/// <summary>
/// One frame of an animation, resolved: which model it uses and where that model comes from.
/// </summary>
/// <param name="Source">The pod file that supplies the model, or null when the game cannot find it.</param>
public sealed record FrameEntry(int Number, string Name, string? Source, int Vertices, int Faces, int Textures, long Bytes);
