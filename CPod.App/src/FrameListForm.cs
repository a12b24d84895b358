/*
 * Shows a list of already-resolved animation frames in a read-only details view, with a one-line
 * summary strip beneath it. The constructor builds the columns, writes the summary from the
 * animation's timing and the frames' sources, fills one row per frame, then applies dark colours
 * if asked. A frame's Source decides how its row looks: null means missing, the exact text "this
 * pod" means local, and any other text means another pod.
 */
using CPod.Formats.Models;

namespace CPod.App;

/// <summary>
/// Lists the frames of a keyframe animation: frame number, model identity, and where each model
/// resolves from. A frame naming a model the game cannot find is shown flagged.
/// </summary>
public sealed class FrameListForm : Form
{
    /// <summary>
    /// Decides between the light and dark variants of the warning colours in Populate, and whether
    /// ApplyTheme does anything.
    /// </summary>
    private readonly bool _dark;
    private readonly ListView _list = new();
    private readonly Label _summary = new();

    public FrameListForm(string entryPath, KeyframeAnimation animation, IReadOnlyList<FrameEntry> frames, bool dark)
    {
        _dark = dark;
        Text = "Animation frames — " + Path.GetFileName(entryPath);
        ClientSize = new Size(760, 380);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MinimumSize = new Size(560, 260);

        // The list is added before the summary, so docking gives the summary its bottom strip and
        // the list fills what remains; Populate relies on the columns that BuildList creates.
        BuildList();
        BuildSummary(animation, frames);
        Populate(frames);
        ApplyTheme();
    }

    private void BuildList()
    {
        _list.Dock = DockStyle.Fill;
        _list.View = View.Details;
        _list.FullRowSelect = true;
        _list.MultiSelect = false;
        _list.HideSelection = false;
        // Populate adds sub-items in this same column order, so a column added, removed or moved
        // here must be matched there.
        _list.Columns.Add("Frame", 55, HorizontalAlignment.Right);
        _list.Columns.Add("Model", 170);
        _list.Columns.Add("Resolves from", 220);
        _list.Columns.Add("Vertices", 70, HorizontalAlignment.Right);
        _list.Columns.Add("Faces", 60, HorizontalAlignment.Right);
        _list.Columns.Add("Textures", 65, HorizontalAlignment.Right);
        _list.Columns.Add("Size", 80, HorizontalAlignment.Right);
        Controls.Add(_list);
    }

    private void BuildSummary(KeyframeAnimation animation, IReadOnlyList<FrameEntry> frames)
    {
        // These counts use the same Source tests as Populate, so the summary and the coloured rows
        // agree.
        var missing = frames.Count(f => f.Source == null);
        var fromOtherPod = frames.Count(f => f.Source is not null && !f.Source.Equals("this pod", StringComparison.Ordinal));
        // Uses the animation's own frame count rather than the resolved list; for example, 0.1 s a
        // frame over 12 frames gives 1.20s a loop.
        var loopSeconds = animation.SecondsPerFrame * animation.Frames.Count;
        var parts = new List<string>
        {
            $"{animation.Frames.Count} frames",
            animation.SecondsPerFrame > 0
                ? $"{animation.SecondsPerFrame:N2}s each, {loopSeconds:N2}s a loop"
                : "no frame time set",
        };
        // Parts that would read zero are left out, so an animation whose frames are all local and
        // all found shows only its frame count and timing.
        if (fromOtherPod > 0) parts.Add($"{fromOtherPod} from another pod");
        if (missing > 0) parts.Add($"⚠ {missing} MISSING");

        _summary.Text = string.Join("   •   ", parts);
        _summary.Dock = DockStyle.Bottom;
        _summary.Height = 30;
        _summary.TextAlign = ContentAlignment.MiddleLeft;
        _summary.Padding = new Padding(8, 0, 8, 0);
        Controls.Add(_summary);
    }

    private void Populate(IReadOnlyList<FrameEntry> frames)
    {
        // BeginUpdate and EndUpdate keep the list from redrawing after every added row.
        _list.BeginUpdate();
        foreach (var frame in frames)
        {
            var item = new ListViewItem(frame.Number.ToString());
            item.SubItems.Add(frame.Name);
            // A missing frame still shows its model name; only the source column says why nothing
            // else can be filled in.
            item.SubItems.Add(frame.Source ?? "NOT FOUND in this pod or your load order");
            if (frame.Source == null)
            {
                // Placeholders keep the row's cells under their columns, since an unresolved model
                // has no counts to show.
                item.SubItems.Add("—");
                item.SubItems.Add("—");
                item.SubItems.Add("—");
                item.SubItems.Add("—");
                item.ForeColor = _dark ? Color.FromArgb(240, 140, 130) : Color.FromArgb(170, 30, 20);
            }
            else
            {
                item.SubItems.Add($"{frame.Vertices:N0}");
                item.SubItems.Add($"{frame.Faces:N0}");
                item.SubItems.Add($"{frame.Textures:N0}");
                item.SubItems.Add($"{frame.Bytes:N0}");
                if (!frame.Source.Equals("this pod", StringComparison.Ordinal))
                {
                    // From another pod: real, but worth knowing, because editing the entry here
                    // will not change what those frames show.
                    item.ForeColor = _dark ? Color.FromArgb(240, 190, 90) : Color.FromArgb(150, 95, 0);
                }
            }
            _list.Items.Add(item);
        }
        _list.EndUpdate();
    }

    private void ApplyTheme()
    {
        // In light mode the system colours stay as they are; the row warning colours were already
        // chosen for light backgrounds in Populate.
        if (!_dark)
        {
            return;
        }
        BackColor = Color.FromArgb(32, 32, 32);
        ForeColor = Color.Gainsboro;
        _list.BackColor = Color.FromArgb(24, 24, 24);
        _list.ForeColor = Color.Gainsboro;
    }
}
