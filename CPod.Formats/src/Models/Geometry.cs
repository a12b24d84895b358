namespace CPod.Formats.Models;

/// <summary>
/// A position in what the engine calls object space, before the vehicle moves
/// and rotates it into the world the wheels touch.
/// </summary>
/// <remarks>
/// An integer triple and nothing else.
/// </remarks>
public readonly record struct Vec3(int X, int Y, int Z);

/// <summary>
/// A pointer to one of a model's texture-name fields.
/// </summary>
/// <remarks>
/// This is not a name — it is where one lives, because rewriting a texture is not
/// writing a string. Two offsets ride along so that a rename can work without
/// decoding the geometry around the textured triangles: <see cref="Offset"/>
/// points at the triangles' flags byte, and writing that byte raw from a candidate
/// model would clobber a triangle's own material state. Only the name's sixteen
/// bytes are exchangeable.
///
/// Animation frames have no such byte — they are the model's own pointer table —
/// so they are locators only and cannot be renamed in bulk.
/// </remarks>
public readonly record struct TextureReference(string Name, int Offset, int NameOffset, int Slot, int FieldSize = 16, int CycleFrame = -1)
{
    /// <summary>The name as the engine reads it — up to its NUL, or the whole field.</summary>
    public string Name { get; init; } = Name;

    /// <summary>
    /// Where this model's name for the texture lives: the triangles' flags byte for
    /// a renameable reference, the pointer table for a cycle frame.
    /// </summary>
    public int Offset { get; init; } = Offset;

    /// <summary>
    /// Where the name's sixteen bytes lie — <see cref="Offset"/> plus one for a
    /// renameable slot, the table entry for a cycle frame.
    /// </summary>
    public int NameOffset { get; init; } = NameOffset;

    /// <summary>
    /// Which texture slot this reference draws from — the value the triangle's
    /// slot bits carry, 0–4.
    /// </summary>
    public int Slot { get; init; } = Slot;

    /// <summary>The field's full size — 16 for a model's name fields.</summary>
    public int FieldSize { get; init; } = FieldSize;

    /// <summary>
    /// The frame of the texture cycle this names, or −1 for the model's own slot.
    /// </summary>
    public int CycleFrame { get; init; } = CycleFrame;

    /// <summary>How long a name may be before the engine truncates it: 15.</summary>
    public int MaxNameLength => FieldSize - 1;

    /// <summary>True for an animation frame, false for a renameable slot.</summary>
    public bool IsAnimationFrame => CycleFrame >= 0;
}

/// <summary>
/// One frame of an animated texture: the texture to draw, and the sound the
/// engine plays when that frame comes up.
/// </summary>
public sealed record TextureCycleFrame(string Name, string Sound);
