/*
 * Decodes a BIN model file into vertices, normals, facets, texture names, texture cycles and
 * keyframe frame names, and rewrites texture-name slots in copies of the file. Parse checks the
 * length, then Walk reads 4-byte little-endian opcodes from byte 0: Advance sizes each record and
 * rejects malformed ones, Interpret fills the model's lists, Jump moves the cursor and Order
 * recurses into both branches. A visited-offset set shared by every recursive walk stops loops and
 * converging branches from being read twice. The texture chosen by Texture or TextureCycle records
 * is attached to later texture-mapped facets, so stream order matters. The rename methods parse
 * first, then overwrite the recorded name fields in a clone.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace CPod.Formats.Models;

/// <summary>An animated-texture cycle: its slot, the time each frame is shown, and its frames.</summary>
public sealed record TextureCycle(int Slot, int TimePerFrame, IReadOnlyList<TextureCycleFrame> Frames);

/// <summary>A keyframe animation: the frame models and the time each is shown, in 65536ths of a second.</summary>
public sealed record KeyframeAnimation(int TimePerFrame, IReadOnlyList<string> Frames)
{
    /// <summary>Ticks in one second.</summary>
    public const int TicksPerSecond = 65536;
    /// <summary>Seconds to hold one frame, or zero when the value is unusable, which says so rather than
    /// printing infinity.</summary>
    public double SecondsPerFrame => TimePerFrame > 0 ? TimePerFrame / (double)TicksPerSecond : 0;
}

/// <summary>A facet record: its opcode, its corner indices and, for texture-mapped facets, the texture
/// coordinates and the texture in effect.</summary>
public sealed class BinFace
{
    /// <summary>The opcode the facet was read from.</summary>
    public MrglOp Op { get; init; }
    /// <summary>Field 2 of the facet record.</summary>
    public int A { get; init; }
    /// <summary>Field 3 of the facet record.</summary>
    public int B { get; init; }
    /// <summary>Field 4 of the facet record.</summary>
    public int C { get; init; }
    /// <summary>Field 5 of the facet record.</summary>
    public int D { get; init; }
    /// <summary>Zero-based vertex indices, one per corner.</summary>
    public int[] Indices { get; init; } = [];
    /// <summary>One coordinate pair per corner; null for a facet that is not texture-mapped.</summary>
    public (int U, int V)[]? TexCoords { get; init; }
    /// <summary>The texture selected when the facet was read; null for a facet that is not texture-mapped.</summary>
    public string? TextureName { get; init; }
    /// <summary>A texture-mapped face: it carries texture coordinates and a texture name.</summary>
    public bool IsTextured => TexCoords != null;
    /// <summary>Number of corners.</summary>
    public int VertexCount => Indices.Length;
}

/// <summary>
/// A read-only decode of a BIN model's MRGL opcode stream — vertices, normals, faces, texture names, texture
/// cycles and keyframe names — walked by the opcodes' own sizes.
/// </summary>
public sealed class BinModel
{
    /// <summary>
    /// Every facet record starts with six ints (opcode, corner count, then fields 2 to 5) before
    /// its per-corner table.
    /// </summary>
    private const int FacetHeader = 24;
    /// <summary>
    /// A point is three 4-byte ints, X, Y and Z.
    /// </summary>
    private const int PointSize = 12;
    /// <summary>
    /// Frame names longer than this draw a warning during the keyframe decode.
    /// </summary>
    public const int MaxPodFrameName = 24;
    private const int TextureNameFieldSize = 16;
    private const int Texture64NameFieldSize = 64;
    private const int TextureCycleStride = 32;
    private const int TextureCycleNameFieldSize = 16;

    /// <summary>
    /// Holds every name slot read, even one whose name decoded as empty, so RenameTextureAt can
    /// still target it by offset.
    /// </summary>
    private readonly List<TextureReference> _textureReferences = new();

    /// <summary>Every texture-name slot the stream holds, in stream order, including each texture-cycle frame.</summary>
    public IReadOnlyList<TextureReference> TextureReferences => _textureReferences;

    private readonly List<TextureCycle> _textureCycles = new();

    /// <summary>The animated-texture cycles the model declares, in stream order.</summary>
    public IReadOnlyList<TextureCycle> TextureCycles => _textureCycles;

    /// <summary>The model's keyframe animation, or null when it carries none.</summary>
    public KeyframeAnimation? Keyframe { get; private set; }

    /// <summary>The last MRGL_MAGNIFY argument; <c>65536</c> is 1:1.</summary>
    public int MagnifyPower { get; private set; } = 65536;

    /// <summary><c>MagnifyPower / 65536</c> — the scale the model is drawn with.</summary>
    public double ScaleFactor => MagnifyPower / 65536.0;

    /// <summary>True when the walk read at least one face.</summary>
    public bool HasFaces => Faces.Count > 0;

    /// <summary>
    /// Points land at the start index their list record gives, so a list can fill or overwrite any
    /// part of these lists, and gaps stay default.
    /// </summary>
    public List<Vec3> Vertices { get; } = new();
    public List<Vec3> Normals { get; } = new();
    public List<BinFace> Faces { get; } = new();
    /// <summary>Distinct texture names in first-use order.</summary>
    public List<string> TextureNames { get; } = new();
    /// <summary>Distinct frame model names the keyframe opcodes carry, in first-use order.</summary>
    public List<string> ModelNames { get; } = new();

    /// <summary>How many records of each kind the walk decoded.</summary>
    public Dictionary<MrglOp, int> OpCounts { get; } = new();
    /// <summary>True once the walk reached the end-of-list opcode or walked both branches of an MRGL_ORDER.</summary>
    public bool Complete { get; private set; }
    /// <summary>Why the walk stopped, or a summary of what it read.</summary>
    public string ParseNote { get; private set; } = "";
    /// <summary>
    /// Notes that do not stop the walk; the retired-call warning is added once, while each long
    /// frame name adds its own.
    /// </summary>
    public List<string> Warnings { get; } = new();

    /// <summary>
    /// Data shorter than one opcode throws; any problem met later stops the walk and is reported
    /// through ParseNote and Complete instead.
    /// </summary>
    public static BinModel Parse(byte[] data)
    {
        if (data.Length < 4) throw new InvalidDataException("This is not a valid BIN file. Diagnosis: THERE IS NOTHING IN IT!");

        var model = new BinModel();
        model.Walk(data);
        return model;
    }

    // A file whose first word is 38 is a keyscripted model: a modelStruct, not an MRGL display list,
    // so there is no geometry to walk.
    private void Walk(byte[] data)
    {
        // The first word is read little-endian like every opcode; only the exact value 38 takes
        // this branch.
        if (data.Length >= 4
            && BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan()) == 38)
        {
            // The count is set by hand because no opcode walk happens, so callers can still see
            // what kind of file this was.
            OpCounts[MrglOp.KeyScript] = 1;
            ParseNote = "This is a keyscripted model: the file is a modelStruct, not an MRGL display list, "
                      + "so there is no geometry here to walk. Nothing was read.";
            return;
        }
        // The top-level walk starts at byte 0 with nesting depth 0; Order branches raise the
        // depth.
        Walk(data, 0, 0);
    }

    private readonly HashSet<int> _visited = new();

    // MRGL_ORDER nesting deeper than this is taken for a broken offset.
    private const int MaxOrderDepth = 64;

    /// <summary>
    /// Walks one opcode stream from start until end-of-list, an Order, a stop, or an offset already
    /// seen. Recursion comes only from Order, and every call shares _visited, so a byte offset is
    /// decoded at most once per model.
    /// </summary>
    private void Walk(byte[] data, int start, int depth)
    {
        // Each Order adds one level, so a chain of branches that keep landing on fresh offsets is
        // cut off at 65 levels.
        if (depth > MaxOrderDepth)
        {
            ParseNote = $"Stopped at byte {start:N0}: MRGL_ORDER nested more than {MaxOrderDepth} deep.";
            return;
        }

        int pos = start;
        int steps = 0;
        // Four bytes must remain so the opcode itself can be read; a shorter tail ends the loop
        // and falls to the closing note.
        while (pos + 4 <= data.Length)
        {
            // Returning here leaves ParseNote as it was, so a branch that rejoins already-read
            // code does not count as a stop.
            if (!_visited.Add(pos)) return; // A JUMP target or an ORDER fork that came back. Nothing new here.
            // The step counter is local to this call, so each recursive walk gets its own budget
            // of one million records.
            if (++steps > 1_000_000) { ParseNote = $"Aborted at byte {pos:N0}: opcode stream did not terminate."; return; }

            int raw = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos));
            // Anything outside 0..66 cannot be cast to a known opcode, so the walk stops rather
            // than guess a record size.
            if (raw is < 0 or > 66)
            {
                ParseNote = $"Stopped at byte {pos:N0}: opcode {raw} is outside the known range 0-66. "
                          + "A newer engine may have added records this build doesn't know; check engine\\3D.H.";
                return;
            }
            var op = (MrglOp)raw;
            // Counts are taken before sizing, so the stopping opcode and the end-of-list opcode
            // are counted too.
            OpCounts[op] = OpCounts.GetValueOrDefault(op) + 1;
            if (op == MrglOp.Eol)
            {
                Complete = true;
                ParseNote = $"{Vertices.Count} vertices, {Faces.Count} faces, {TextureNames.Count} texture(s); reached EOL at byte {pos:N0}.";
                return;
            }

            // Advance both sizes the record and checks it; a zero or negative size is treated as a
            // stop as well as the -1 it returns on purpose.
            int advance = Advance(data, pos, op, out string? problem);
            if (advance <= 0)
            {
                ParseNote = $"Stopped at byte {pos:N0} on {op}: {problem}";
                return;
            }
            // Interpret below reads fields without bounds checks, so a record is decoded only
            // after this proves all of it lies within the data.
            if (pos + advance > data.Length)
            {
                ParseNote = $"Stopped at byte {pos:N0}: {op} needs {advance} bytes but only {data.Length - pos} remain.";
                return;
            }

            // Decoding happens before the control-flow cases, so a Jump or Order record is also
            // counted and passed to Interpret.
            Interpret(data, pos, op);

            if (op == MrglOp.Jump)
            {
                // Field 1 is the jump offset, relative to the opcode.
                int jump = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + 4));
                // The sum is taken in long so a large offset cannot wrap; for example a Jump at
                // byte 400 with offset -100 moves to byte 300.
                long target = pos + (long)jump;
                if (target < 0 || target + 4 > data.Length)
                {
                    ParseNote = $"Stopped at byte {pos:N0}: MRGL_JUMP to {target:N0} is outside " +
                                $"the model ({data.Length:N0} bytes).";
                    return;
                }
                // A jump replaces the cursor instead of adding the record size, and _visited ends
                // the walk if it leads back to a read offset.
                pos = (int)target;
                continue;
            }

            if (op == MrglOp.Order)
            {
                // Fields 5 and 6 are branch offsets, relative to the opcode; both are walked.
                int[] branches = { BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + 20)),
                                   BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + 24)) };
                foreach (int branch in branches)
                {
                    // Each branch offset is relative to the Order record, like a jump; the first
                    // branch is walked fully before the second.
                    long at = pos + (long)branch;
                    if (at < 0 || at + 4 > data.Length)
                    {
                        ParseNote = $"Stopped at byte {pos:N0}: MRGL_ORDER branch to {at:N0} " +
                                    $"is outside the model ({data.Length:N0} bytes).";
                        return;
                    }
                    // A nested walk reports failure only through ParseNote, so the prefix check
                    // below depends on every stop message beginning with Stopped or Aborted.
                    Walk(data, (int)at, depth + 1);
                    // A branch that stopped on a bad record keeps its note, and the walk is not complete.
                    if (ParseNote.StartsWith("Stopped", StringComparison.Ordinal)
                        || ParseNote.StartsWith("Aborted", StringComparison.Ordinal))
                    {
                        Complete = false;
                        return;
                    }
                }
                // The walk never continues after an Order record; only its two branches are
                // followed, and this note replaces whatever the branches wrote.
                Complete = true;
                ParseNote = $"{Vertices.Count} vertices, {Faces.Count} faces, {TextureNames.Count} texture(s); " +
                             "both MRGL_ORDER branches walked.";
                return;
            }

            // Plain records simply step forward by their size, for example 8 bytes past a Color
            // record.
            pos += advance;
        }

        // Reached only when the data ends first; Complete is left as it was, so this on its own
        // does not mark the walk complete.
        ParseNote = $"{Vertices.Count} vertices, {Faces.Count} faces, {TextureNames.Count} texture(s); " +
                     "ran off the end without an EOL opcode.";
    }

    /// <summary>Bytes the record occupies. -1 with <paramref name="problem"/> set means the walk cannot
    /// continue: a header that runs past the end of the data, a keyscript, or a corner count outside 1..64.</summary>
    private static int Advance(byte[] data, int pos, MrglOp op, out string? problem)
    {
        // Field 0 is the opcode; field n is the int n*4 bytes into the record.
        int Field(int index) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + index * 4));
        // True when the first given number of fields all lie within the data, so variable-size
        // headers can be read safely.
        bool Room(int fields) => pos + fields * 4 <= data.Length;

        problem = null;
        switch (op)
        {
            case MrglOp.Color:
            case MrglOp.SCall:
            case MrglOp.Jump:
            case MrglOp.Magnify:
            case MrglOp.Opacity:
                // These records are the opcode plus one int argument.
                return 8;
            case MrglOp.Orgin:
                return 16;
            case MrglOp.ZBufferPoly:
                return 12;
            case MrglOp.Texture:
                return 24;
            case MrglOp.Texture64:
                return 72;
            case MrglOp.Material:
                return 48;
            case MrglOp.Material2:
                return 32;
            case MrglOp.ICall:
                return 32;
            case MrglOp.Vlist:
            case MrglOp.Ilist:
                if (!Room(3)) { problem = "truncated header"; return -1; }
                // A negative count, or more points than the remaining bytes hold, is rejected;
                // with 100 bytes after the header, at most 8 points fit.
                if (Field(2) < 0 || Field(2) > (data.Length - pos - 12) / PointSize)
                {
                    problem = $"point count {Field(2)} does not fit in the {data.Length - pos} bytes that remain";
                    return -1;
                }
                // A header of opcode, start index and count, then 12 bytes per point: 5 points
                // make 72 bytes.
                return 12 + Field(2) * PointSize;
            case MrglOp.Tlist:
                if (!Room(3)) { problem = "truncated header"; return -1; }
                // Eight bytes per entry after the three-int header.
                return 12 + Field(2) * 8;
            case MrglOp.CList:
                if (!Room(3)) { problem = "truncated header"; return -1; }
                return 12 + Field(2) * 4;
            case MrglOp.Outline:
                if (!Room(2)) { problem = "truncated header"; return -1; }
                // The count sits in field 1 here, followed by one int per entry.
                return 8 + Field(1) * 4;
            case MrglOp.TextureCycle:
                if (!Room(3)) { problem = "truncated header"; return -1; }
                // A 28-byte header, then one 32-byte name row per frame: 3 frames make 124 bytes.
                return 28 + Field(2) * TextureCycleStride;
            case MrglOp.KeyFrame:
                // Keyframe records have a fixed size whatever their frame count; Interpret derives
                // how many name slots fit from these sizes.
                return 344;
            case MrglOp.KeyFrame64:
                return 4376;
            case MrglOp.Order:
                // Seven ints: the opcode, four fields, and the two branch offsets Walk reads at
                // bytes 20 and 24.
                return 28;
            case MrglOp.TCall:
                return 20;
            case MrglOp.KeyScript:
                problem = "a keyscripted model is not an MRGL display list"; return -1;
            default:
                // Facets: a 24-byte header, then one int per corner, or three for texture-mapped facets.
                if (!Room(2)) { problem = "truncated facet header"; return -1; }
                // The count is checked here because ReadFacet allocates and loops on it without
                // checking again.
                int corners = Field(1);
                if (corners is < 1 or > 64) { problem = $"corner count {corners} is out of range"; return -1; }
                // Four corners make 24 + 4*3*4 = 72 bytes texture-mapped, or 24 + 4*4 = 40 bytes
                // otherwise.
                return FacetHeader + corners * (IsTextureMapped(op) ? 3 : 1) * 4;
        }
    }

    /// <summary>True for the texture-mapped facet family, whose tables carry three ints per corner.</summary>
    private static bool IsTextureMapped(MrglOp op) => op is MrglOp.FacetTmap or MrglOp.FacetTTmap or MrglOp.ZFacetTmap
        or MrglOp.FFacetTmap or MrglOp.ZPFacetTmap or MrglOp.ZGFacetTmap or MrglOp.UZFacetTTmap or MrglOp.UZFacetTmap
        or MrglOp.ZXFacetTmap or MrglOp.MatFacet;

    /// <summary>
    /// Decodes one record that Walk has already sized and bounds-checked, updating the model's
    /// lists and the current texture; records that need no data are passed over.
    /// </summary>
    private void Interpret(byte[] data, int pos, MrglOp op)
    {
        int Field(int index) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + index * 4));

        switch (op)
        {
            case MrglOp.Magnify:
                MagnifyPower = Field(1);
                break;
            case MrglOp.Texture:
            case MrglOp.Texture64:
                // A 16-byte or 64-byte field after the opcode and slot fields, matching the
                // 24-byte and 72-byte record sizes in Advance.
                int nameSize = op == MrglOp.Texture64 ? MaxTexture64NameLength + 1 : MaxTextureNameLength + 1;
                string name = ReadAsciiZ(data.AsSpan(pos + 8, nameSize));
                // The -1 marks a plain texture slot; cycle frames record their row index in the
                // same position.
                _textureReferences.Add(new TextureReference(name, pos, pos + 8, Field(1), nameSize, -1));
                // An empty or unreadable name is still listed as a reference but neither becomes
                // the current texture nor enters TextureNames.
                if (name.Length > 0)
                {
                    _currentTexture = name;
                    // Duplicates are matched ignoring case, so the first spelling seen is the one
                    // kept.
                    if (!TextureNames.Contains(name, StringComparer.OrdinalIgnoreCase)) TextureNames.Add(name);
                }
                break;

            case MrglOp.TextureCycle:
                // A negative frame count is read as no frames.
                int frames = Math.Max(Field(2), 0);
                var frameList = new List<TextureCycleFrame>(frames);
                // Each 32-byte row holds a 16-byte texture name and a 16-byte transition name.
                for (int i = 0; i < frames; i++)
                {
                    int at = pos + 28 + i * TextureCycleStride;
                    // Walk has already checked the whole record fits, so this only matters if the
                    // declared size and the rows disagree.
                    if (at + TextureCycleStride > data.Length) break;
                    string frame = ReadAsciiZ(data.AsSpan(at, MaxTextureNameLength + 1));
                    string transition = ReadAsciiZ(data.AsSpan(at + TextureCycleNameFieldSize, MaxTextureNameLength + 1));
                    frameList.Add(new TextureCycleFrame(frame, transition));
                    _textureReferences.Add(
                        new TextureReference(frame, pos, at, Field(1), MaxTextureNameLength + 1, i));
                    if (frame.Length > 0 && !TextureNames.Contains(frame, StringComparer.OrdinalIgnoreCase))
                        TextureNames.Add(frame);
                }
                // The cycle keeps every row, empty names included, with field 1 as its slot and
                // field 4 as its time per frame.
                _textureCycles.Add(new TextureCycle(Field(1), Field(4), frameList));
                // The first frame becomes the current texture, so facets after a cycle are tagged
                // with that name.
                if (frameList.Count > 0 && frameList[0].Name.Length > 0) _currentTexture = frameList[0].Name;
                break;

            case MrglOp.KeyFrame:
            case MrglOp.KeyFrame64:
            {
                // Field 2 is the frame count, field 3 the time per frame; the names are fixed-size slots,
                // as many as fit in the record after its header.
                bool wide = op == MrglOp.KeyFrame64;
                int width = wide ? MaxTexture64NameLength + 1 : MaxTextureNameLength + 1;
                // The count is clamped to the slots the record holds: (344-24)/16 = 20 for
                // KeyFrame and (4376-24)/64 = 68 for KeyFrame64.
                int declared = Math.Clamp(Field(2), 0, (Advance(data, pos, op, out _) - 24) / width);
                var models = new List<string>(declared);
                for (int i = 0; i < declared; i++)
                {
                    int at = pos + 24 + i * width; // The names follow a 24-byte header.
                    if (at + width > data.Length) break;
                    string frameName = ReadAsciiZ(data.AsSpan(at, width));
                    // Empty or unreadable slots are skipped, so the animation lists only real
                    // frame names.
                    if (frameName.Length == 0) continue;
                    models.Add(frameName);
                    if (!ModelNames.Contains(frameName, StringComparer.OrdinalIgnoreCase))
                    {
                        ModelNames.Add(frameName);
                        // The warning is raised once per distinct name, since repeated names never
                        // reach this branch.
                        if (frameName.Length > MaxPodFrameName)
                            Warnings.Add($"Frame \"{frameName}\" is {frameName.Length} characters; a pod entry fits {MaxPodFrameName} after MODELS\\, so it can only load from a loose file.");
                    }
                }
                // A later keyframe record replaces an earlier one, and a record with no usable
                // names leaves the previous animation in place.
                if (models.Count > 0) Keyframe = new KeyframeAnimation(Field(3), models);
                break;
            }

            case MrglOp.Vlist:
                // Field 1 is the first index to fill and field 2 the number of points.
                ReadPoints(data, pos, Field(1), Field(2), Vertices);
                break;
            case MrglOp.Ilist:
                ReadPoints(data, pos, Field(1), Field(2), Normals);
                break;

            case MrglOp.TCall:
                // The prefix check keeps repeated records from adding the same warning again.
                if (!Warnings.Any(w => w.StartsWith("MRGL_TCALL", StringComparison.Ordinal)))
                    Warnings.Add("MRGL_TCALL is a retired opcode. The engine's handler calls GTFO, so this model "
                               + "will crash the game — the sub-model it calls is not drawn here either.");
                break;

            // These records are sized by Advance and stepped over, but carry nothing this decode
            // keeps.
            case MrglOp.Orgin:
            case MrglOp.Tlist:
            case MrglOp.ICall:
            case MrglOp.Color:
            case MrglOp.SCall:
            case MrglOp.Order:
            case MrglOp.Jump:
            case MrglOp.Outline:
            case MrglOp.ZBufferPoly:
            case MrglOp.CList:
            case MrglOp.Opacity:
            case MrglOp.Material:
            case MrglOp.Material2:
                break;

            case MrglOp.Facet:
            case MrglOp.GFacet:
            case MrglOp.TFacet:
            case MrglOp.GTFacet:
            case MrglOp.FacetTmap:
            case MrglOp.TTFacet:
            case MrglOp.FacetTTmap:
            case MrglOp.PTFacet:
            case MrglOp.ZFacetTmap:
            case MrglOp.ZFacet:
            case MrglOp.ZTFacet:
            case MrglOp.ZGFacet:
            case MrglOp.FFacetTmap:
            case MrglOp.MatFacet:
            // Every opcode not named above lands here, which relies on Advance's default case
            // having already checked the corner count.
            default:
                ReadFacet(data, pos, op);
                break;
        }
    }

    /// <summary>
    /// Writes count points from the record into target starting at index start, growing target with
    /// default points as needed; bad ranges are ignored.
    /// </summary>
    private static void ReadPoints(byte[] data, int pos, int start, int count, List<Vec3> target)
    {
        // A negative start or an empty list adds nothing.
        if (start < 0 || count <= 0) return;
        // The points must lie in the record, and no index can exceed the number of points the file could hold.
        if (count > (data.Length - pos - 12) / PointSize) return;
        if (start > data.Length / PointSize - count) return;
        while (target.Count < start + count) target.Add(default);
        for (int i = 0; i < count; i++)
        {
            // The i-th point is 12 bytes past the previous one.
            int at = pos + 12 + i * PointSize; // The points follow the three-int header.
            target[start + i] = new Vec3(
                BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at)),
                BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4)),
                BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 8)));
        }
    }

    /// <summary>The texture most recently selected; texture-mapped facets take it.</summary>
    private string? _currentTexture;

    /// <summary>
    /// Builds a BinFace from a facet record already sized and bounds-checked by Advance and Walk,
    /// with corner count between 1 and 64.
    /// </summary>
    private void ReadFacet(byte[] data, int pos, MrglOp op)
    {
        int Field(int index) => BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(pos + index * 4));

        // Fields 2 to 5 are kept as A to D without interpretation.
        int count = Field(1); // Corner count; the corners follow the 24-byte header.
        bool textured = IsTextureMapped(op);
        var indices = new int[count];
        (int U, int V)[]? tex = textured ? new (int, int)[count] : null;
        for (int i = 0; i < count; i++)
        {
            // Each corner is one index int, or an index then U and V for texture-mapped facets, 12
            // bytes in all.
            int at = pos + FacetHeader + i * (textured ? 12 : 4);
            indices[i] = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at));
            if (textured)
                tex![i] = (BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4)),
                           BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 8)));
        }

        // A texture-mapped facet read before any texture record gets a null texture name even
        // though it has coordinates.
        Faces.Add(new BinFace
        {
            Op = op,
            A = Field(2),
            B = Field(3),
            C = Field(4),
            D = Field(5),
            Indices = indices,
            TexCoords = tex,
            TextureName = textured ? _currentTexture : null
        });
    }

    // Reads a NUL-terminated ASCII name from a fixed-size field; a name with a non-printable byte reads as empty.
    private static string ReadAsciiZ(ReadOnlySpan<byte> field)
    {
        // The name ends at the first NUL; bytes after it are ignored.
        int visible = field.IndexOf((byte)0);
        // An unterminated field uses all its bytes as the name.
        if (visible < 0) visible = field.Length;
        for (int i = 0; i < visible; i++)
            if (field[i] is < 32 or > 126) return "";
        return System.Text.Encoding.ASCII.GetString(field[..visible]);
    }

    // Longest names the 16-byte and 64-byte null-terminated name fields hold.
    public const int MaxTextureNameLength = 15;
    /// <summary>
    /// These lengths leave room for the terminating NUL, giving field sizes of 16 and 64 bytes.
    /// </summary>
    public const int MaxTexture64NameLength = 63;

    /// <summary>
    /// Rename every occurrence of <paramref name="oldName"/> in the model's texture stream, in a copy of the data,
    /// and return the copy with the number of slots renamed.
    /// </summary>
    public static (byte[] Data, int Count) RenameTexture(byte[] data, string oldName, string newName)
    {
        // Parse throws on data shorter than four bytes, and only slots the walk reached can be
        // found.
        var occurrences = Parse(data).TextureReferences
            .Where(r => string.Equals(r.Name, oldName, StringComparison.OrdinalIgnoreCase))
            .ToList();
        // A clone is returned even when nothing matches, so callers always get an array they may
        // change.
        if (occurrences.Count == 0) return ((byte[])data.Clone(), 0);

        // The new name must fit the smallest slot it lands in.
        var minimum = occurrences.Min(r => r.MaxNameLength);
        // Validation runs before any copy is written, so an invalid name throws and leaves the
        // data untouched.
        ValidateTextureName(newName, minimum);
        var bytes = (byte[])data.Clone();
        foreach (var occurrence in occurrences)
            WriteTextureName(bytes, occurrence.NameOffset, newName, occurrence.FieldSize);
        // The count is the number of slots rewritten, cycle frame rows included.
        return (bytes, occurrences.Count);
    }

    /// <summary>
    /// Rename one occurrence from <see cref="TextureReferences"/>, in a copy of the data, whatever name its slot holds.
    /// </summary>
    public static byte[] RenameTextureAt(byte[] data, TextureReference reference, string newName)
    {
        // The reference is trusted for its offset and size; the bounds check below only keeps the
        // write inside the data.
        ValidateTextureName(newName, reference.MaxNameLength);
        // A negative offset or a field running past the end throws before anything is copied.
        if (reference.NameOffset < 0 || reference.NameOffset + reference.FieldSize > data.Length)
            throw new ArgumentOutOfRangeException(nameof(reference), $"Offset {reference.NameOffset} is outside the model.");
        // The name slot is overwritten whatever it held, even an empty or unreadable name.
        var bytes = (byte[])data.Clone();
        WriteTextureName(bytes, reference.NameOffset, newName, reference.FieldSize);
        return bytes;
    }

    /// <summary>
    /// Without a length, the 15-character limit of the 16-byte field applies.
    /// </summary>
    public static void ValidateTextureName(string name) => ValidateTextureName(name, MaxTextureNameLength);
    public static void ValidateTextureName(string name, int maxLength)
    {
        // Whitespace-only names are rejected along with null and empty ones.
        if (string.IsNullOrWhiteSpace(name)) throw new ArgumentException("A texture name cannot be empty.", nameof(name));
        // For example, a 16-character name fails a 16-byte slot, whose limit is 15.
        if (name.Length > maxLength)
            throw new ArgumentException($"This texture slot holds at most {maxLength} characters " +
                $"(a {maxLength + 1}-byte null-terminated field); '{name}' is {name.Length}. " +
                "Nothing was renamed.", nameof(name));
        // Only characters from space to tilde pass, matching what ReadAsciiZ accepts when reading
        // names back.
        foreach (char c in name)
            if (c is < ' ' or > '~')
                throw new ArgumentException($"'{name}' contains a non-ASCII character (U+{(int)c:X4}).", nameof(name));
    }

    // Clears the whole field, then writes at most fieldSize - 1 characters, so the name always ends in a NUL.
    private static void WriteTextureName(byte[] data, int offset, string name, int fieldSize)
    {
        // The span covers exactly the slot, so the write cannot touch neighbouring fields.
        var field = data.AsSpan(offset, fieldSize);
        // Clearing first removes any tail of a longer previous name.
        field.Clear();
        // Characters are narrowed to bytes directly, which relies on ValidateTextureName having
        // allowed only printable ASCII.
        for (int i = 0; i < name.Length && i < fieldSize - 1; i++) field[i] = (byte)name[i];
    }

    /// <summary>Every vertex index is within bounds.</summary>
    public bool IndicesInRange()
    {
        // A model with no faces passes; a face index at or past Vertices.Count fails.
        return Faces.All(f => f.Indices.All(i => i >= 0 && i < Vertices.Count));
    }

    /// <summary>Axis-aligned bounds of the vertices.</summary>
    public (Vec3 Min, Vec3 Max) Bounds()
    {
        // Without vertices the bounds are both default points.
        if (Vertices.Count == 0) return (default, default);
        // The extremes start at the opposite limits so the first vertex sets every component.
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
        foreach (var v in Vertices)
        {
            if (v.X < minX) minX = v.X;
            if (v.Y < minY) minY = v.Y;
            if (v.Z < minZ) minZ = v.Z;
            if (v.X > maxX) maxX = v.X;
            if (v.Y > maxY) maxY = v.Y;
            if (v.Z > maxZ) maxZ = v.Z;
        }
        return (new Vec3(minX, minY, minZ), new Vec3(maxX, maxY, maxZ));
    }
}
