using CPod.Formats.Cockpit;
using CPod.Formats.Imaging;
using CPod.Formats.Models;
using CPod.Formats.Pod;

namespace CPod.App;

public sealed partial class MainForm : Form
{
    private void ToggleDrawVertices()
    {
        _drawVertsItem.Checked = !_drawVertsItem.Checked;
    }


    // ---- keyframe animation -----------------------------------------------------

    private void ToggleKeyframePlayback()
    {
        // With fewer than two frames there is nothing to animate, and the button legend is empty.
        if (_keyframeModels.Count < 2)
            return;

        _keyframePlaying = !_keyframePlaying;
        if (!_keyframePlaying)
        {
            _keyframeTimer?.Stop();
            SelectKeyframe(_keyframeIndex, true); // back to the plain on-screen control
        }
        else
        {
            // A non-positive seconds-per-frame falls back to 0.1 s. The interval is clamped to
            // 30–5000 ms, so 0.05 s gives 50 ms, 0.01 s gives 30 ms and 0 gives 100 ms.
            var interval = (int)Math.Clamp(
                (_keyframeSecondsPerFrame > 0 ? _keyframeSecondsPerFrame : 0.1) * 1000.0,
                30.0, 5000.0);
            _keyframeTimer ??= new System.Windows.Forms.Timer();
            _keyframeTimer.Interval = interval;
            // Removing before adding keeps exactly one handler attached however often play is
            // pressed. Removing a handler that isn't attached does nothing.
            _keyframeTimer.Tick -= OnKeyframeTick;
            _keyframeTimer.Tick += OnKeyframeTick;
            _keyframeTimer.Start();
        }
    }

    /// The play/pause button's legend, or "" when there is no animation.

    private string KeyframeButtonText =>
        _keyframeModels.Count >= 2 ? (_keyframePlaying ? "PAUSE  (A)" : "PLAY  (A)") : "";

    private void OnKeyframeTick(object? sender, EventArgs e)
    {
        // A tick can still arrive after playback was paused or the sequence cleared. It stops the
        // timer instead of advancing.
        if (!_keyframePlaying || _keyframeModels.Count < 2)
        {
            _keyframeTimer?.Stop();
            return;
        }
        // The index wraps to the first frame after the last. With 3 frames, index 2 is followed by
        // 0.
        SelectKeyframe((_keyframeIndex + 1) % _keyframeModels.Count, render: true);
    }

    /// Make one frame of the sequence the model on view.

    private void SelectKeyframe(int index, bool render)
    {
        // An out-of-range index is ignored. This includes index 0 once the lists have been
        // cleared.
        if (index < 0 || index >= _keyframeModels.Count)
            return;
        _keyframeIndex = index;
        _model = _keyframeModels[index];
        _modelTextures = _keyframeTextures[index];
        // The returned dictionary is dropped. The call re-fills _textureDetails through its out
        // argument, so the missing-texture report describes this frame rather than whichever frame
        // loaded last.
        LoadModelTextures(_model);
        var state = _keyframePlaying ? "playing" : "paused";
        _keyframeBanner = $"CONTROL BIN — animated model, {state}  •  " +
                          $"frame {index + 1} of {_keyframeModels.Count}: {_keyframeNames[index]}  •  " +
                          $"{_keyframeSecondsPerFrame:N2}s per frame";
        // Loading passes false because the surface isn't shown yet.
        if (!render)
            return;
        if (UsingGl)
            _gl.SetModel(_model, _modelTextures);
        RenderModel();
        ApplyModelInfoText();
    }

    private void StopKeyframePlayback()
    {
        _keyframePlaying = false;
        _keyframeTimer?.Stop();
        _keyframeModels.Clear();
        _keyframeTextures.Clear();
        _keyframeNames.Clear();
        _keyframeIndex = 0;
        _keyframeSecondsPerFrame = 0;
        _keyframeBanner = "";
    }

    /// Every frame of an animated control-bin control, or false when there are
    /// none that load.
    private bool LoadKeyframeSequence(BinModel control)
    {
        // Any earlier sequence is cleared first, even when this call goes on to return false.
        StopKeyframePlayback();
        // Only a control with no faces of its own and a keyframe cycle counts as an animation. A
        // model with faces is shown as itself.
        if (control.Faces.Count > 0 || control.Keyframe is not { } cycle)
            return false;

        TextureLibrary library;
        try { library = EnsureTextureLibrary(); }
        catch (Exception) { return false; }

        foreach (var frameFile in cycle.Frames)
        {
            (byte[] Data, string Source)? resolved;
            // Frames that fail to read, aren't found, fail to parse or have no faces are skipped.
            // The sequence holds only frames that loaded.
            try { resolved = library.ReadModel(frameFile); }
            catch (Exception) { continue; }
            if (resolved is not { } found)
                continue;
            var (data, source) = found;

            BinModel parsed;
            try { parsed = BinModel.Parse(data); }
            catch (Exception) { continue; }
            if (parsed.Faces.Count == 0)
                continue;

            // The three lists are appended together, so index i names, textures and shows the same
            // frame.
            _keyframeModels.Add(parsed);
            _keyframeTextures.Add(LoadModelTextures(parsed));
            _keyframeNames.Add(source == "this pod" ? frameFile : $"{frameFile} (from {source})");
        }

        if (_keyframeModels.Count == 0)
            return false;

        _keyframeSecondsPerFrame = cycle.SecondsPerFrame;
        // Show the first frame; the user chooses to play (the `A` button).
        SelectKeyframe(0, render: false);
        return true;
    }


    // ---- showing ---------------------------------------------------------------

    private void ShowModel(PodEntry entry)
    {
        var data = _archive!.Read(entry);
        // Leaving a cockpit here restores the orbit angle before the new model is drawn.
        ClearCockpit();

        var sw = System.Diagnostics.Stopwatch.StartNew();
        _model = BinModel.Parse(data);
        // When a sequence loads, SelectKeyframe has already swapped _model for frame 0 and set its
        // textures. Everything below therefore describes that frame, not the faceless control that
        // was parsed.
        if (!LoadKeyframeSequence(_model))
            _modelTextures = LoadModelTextures(_model);
        sw.Stop();
        _cockpitBanner = CockpitPartBanner(entry);

        ShowModelSurface(true);
        if (UsingGl)
            _gl.SetModel(_model, _modelTextures);
        RenderModel();

        var resolved = _modelTextures?.Count ?? 0;
        var total = _model.TextureNames.Count;
        string textureNote;
        if (total == 0)
            textureNote = "  •  no textures";
        else
        {
            // Every frame name of an animated texture cycle is excluded from the plain list. Each
            // cycle then appears once as its first frame plus a count.
            var animated = new HashSet<string>(
                _model.TextureCycles.SelectMany(c => c.Frames).Select(f => f.Name),
                StringComparer.OrdinalIgnoreCase);
            var names = _model.TextureCycles
                .Where(c => c.Frames.Count > 0)
                .Select(c => $"{c.Frames[0].Name} +{c.Frames.Count - 1} frames")
                .Concat(_model.TextureNames.Where(n => !animated.Contains(n)))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            // More than four names are cut to four plus a count. Six names show four, then "+2
            // more".
            var shown = names.Count <= 4
                ? string.Join(", ", names)
                : $"{string.Join(", ", names.Take(4))}, +{names.Count - 4} more";
            var missing = _textureDetails.Where(d => !d.Found).Select(d => d.Name).ToList();
            textureNote = "  •  " + shown;
            if (missing.Count > 0)
            {
                // The hint depends on whether a game directory is known to search.
                var why = GameDirectory() == null
                    ? "set Game → Locate MTM2 Folder to search the installed pods"
                    : "not in this pod or any installed pod";
                textureNote += $"  •  MISSING {string.Join(", ", missing)} ({why})";
            }
            else if (resolved < total)
                textureNote += $"  •  {resolved}/{total} resolved";
        }
        var warning = _model.Warnings.Count > 0 ? "  •  ⚠ " + string.Join("  •  ", _model.Warnings) : "";
        // The scene banner goes ahead of any parse warnings.
        if (SceneBanner.Length > 0)
            warning = "  •  " + SceneBanner + warning;
        _modelInfo = $"{entry.Path}\n" +
                     $"{_model.Vertices.Count:N0} vertices  •  {_model.Faces.Count:N0} faces  •  " +
                     $"{(_model.Complete ? "complete" : "PARTIAL — " + _model.ParseNote)}{textureNote}{warning}  •  " +
                     $"parsed in {sw.Elapsed.TotalMilliseconds:N1} ms";
        UpdateDependencyNote();
        ApplyModelInfoText();
        _tabs.SelectedIndex = 0; // show the 3D view
        RenderModel();
    }

    /// The banner over the model: the keyframe animation's when one plays,
    /// else the cockpit part's.
    private string SceneBanner => _keyframeBanner.Length > 0 ? _keyframeBanner : _cockpitBanner;

    private void ClearCockpit()
    {
        // Leaving the cockpit entirely hands the view back the angle of the
        // vehicle the user was looking at. Switching between two controls
        // keeps the angle they chose.
        if (_cockpit != null && _eyeView)
        {
            _yaw = _orbitYaw;
            _pitch = _orbitPitch;
        }
        _cockpit = null;
        _cockpitLayout = null;
        _cockpitBanner = "";
        _eyeView = false;
    }

    /// Assembles the cockpit a .CPT describes from its parts and shows it from
    /// the driver's seat.
    private void ShowCockpit(PodEntry entry)
    {
        // A cockpit never plays a keyframe sequence, so any running one is cleared with the
        // previous cockpit.
        StopKeyframePlayback();
        ClearCockpit();
        var sw = System.Diagnostics.Stopwatch.StartNew();

        var layout = CptLayout.Parse(_archive!.Read(entry));
        // A layout the game would reject is shown as text with its problems instead of being
        // assembled.
        if (!layout.Usable)
        {
            ShowText(entry);
            _imageInfo.Text = $"{entry.Path}\nThe game will not use this cockpit: {string.Join(" ", layout.Problems)}";
            return;
        }
        Func<string, (byte[] Data, string Source)?> read;
        try
        {
            read = EnsureTextureLibrary().ReadModel;
        }
        catch (Exception)
        {
            // Without the library, the cockpit's model files still come from
            // this pod.
            read = name =>
            {
                // Without the library, only this pod's MODELS folder is searched, and every part
                // is labelled as coming from this pod.
                var found = _archive!.Find(Path.Combine("MODELS", name));
                return found == null ? null : (_archive.Read(found), "this pod");
            };
        }

        var cockpit = CockpitAssembly.Build(layout, read);
        sw.Stop();
        _cockpit = cockpit;
        _cockpitLayout = layout;
        _model = cockpit.Model;
        // Without the library the cockpit is shown untextured, with no texture report.
        if (_textureLibrary is null) (_modelTextures, _textureDetails) = (new(), new());
        else _modelTextures = LoadModelTextures(_model);
        // Found parts are counted, leaving out the "(flat square)" pieces.
        var assembled = cockpit.Pieces.Count(p => p.Source != null && p.Model != "(flat square)");
        _cockpitBanner = cockpit.Missing > 0
            ? $"3D COCKPIT  •  {assembled} parts  •  {cockpit.Missing} MISSING (the game uses the default's)"
            : $"3D COCKPIT  •  {assembled} parts  •  0 mph, 0 rpm, in N";

        // The eye view is entered only with OpenGL. The orbit angles are saved so ClearCockpit or
        // F can hand them back.
        if (UsingGl)
        {
            _orbitYaw = _yaw;
            _orbitPitch = _pitch;
            _eyeView = true;
            _yaw = 0;
            _pitch = 0; // dead ahead
        }
        ShowModelSurface(true);
        if (UsingGl)
            _gl.SetModel(_model, _modelTextures);

        // A piece with no source was not found anywhere.
        var missingParts = cockpit.Pieces.Where(p => p.Source == null).Select(p => p.Model).ToList();
        var missingArt = _textureDetails.Where(d => !d.Found).Select(d => d.Name).ToList();
        var info = "";
        if (missingParts.Count > 0)
            info += $"  •  MISSING {string.Join(", ", missingParts)}";
        if (missingArt.Count > 0)
            info += $"  •  MISSING ART {string.Join(", ", missingArt.Take(4))}" + (missingArt.Count > 4 ? $" +{missingArt.Count - 4}" : "");
        if (layout.Problems.Count > 0)
            info += "  •  ⚠ " + string.Join("  •  ", layout.Problems);
        _modelInfo = $"{entry.Path}\n" +
                     $"{_model.Vertices.Count:N0} vertices  •  {_model.Faces.Count:N0} faces  •  " +
                     $"{_model.TextureNames.Count} textures{info}  •  assembled in {sw.Elapsed.TotalMilliseconds:N1} ms";
        UpdateDependencyNote();
        ApplyModelInfoText();
        _tabs.SelectedIndex = 0;
        RenderModel();
    }

    /// E — dead ahead from the driver's eye instead of orbiting; E again to go
    /// back to the orbit.
    private void ToggleEyeView()
    {
        if (_cockpit == null)
            return;
        if (!UsingGl)
        {
            SetStatus("The driver's-eye view needs OpenGL; the software renderer can only orbit.");
            return;
        }
        // This stores and restores the angles the same way ShowCockpit does on entry.
        _eyeView = !_eyeView;
        if (_eyeView)
        {
            _orbitYaw = _yaw;
            _orbitPitch = _pitch;
            _yaw = 0;
            _pitch = 0;
        }
        else
        {
            _yaw = _orbitYaw;
            _pitch = _orbitPitch;
        }
        RenderModel();
    }

    /// The cockpit role this .BIN plays in a .CPT of the same pod, or "" when
    /// it plays none.
    private string CockpitPartBanner(PodEntry entry)
    {
        if (_archive == null)
            return "";
        var name = Path.GetFileName(entry.Path);
        // Every .CPT in the archive is parsed on each call. Unreadable ones are skipped, and the
        // first layout that names this model decides the banner.
        foreach (var cpt in _archive.Entries)
        {
            if (!cpt.Path.EndsWith(".CPT", StringComparison.OrdinalIgnoreCase))
                continue;
            CptLayout layout;
            try { layout = CptLayout.Parse(_archive.Read(cpt)); }
            catch (Exception) { continue; }
            foreach (var (role, model) in layout.Models())
            {
                if (!model.Equals(name, StringComparison.OrdinalIgnoreCase))
                    continue;
                var cptName = Path.GetFileName(cpt.Path);
                // The cab, the lit lamp copies and every other part each get their own hint.
                return role == "cab"
                    ? $"COCKPIT CAB of {cptName}  •  select the .CPT to see it assembled"
                    : role.StartsWith("gear lamp") || role == "shift light"
                        ? $"COCKPIT {role.ToUpperInvariant()} of {cptName}  •  the lit copy, drawn over the cab"
                        : $"COCKPIT {role.ToUpperInvariant()} of {cptName}  •  shown at its pivot; select the .CPT to see it in place";
            }
        }
        // A model named like a cockpit part that no .CPT here names.
        if (!CockpitPartName.IsMatch(name))
            return "";
        return "Named like a cockpit part, but no .CPT in this pod names it";
    }

    /// The cockpit's part list and placement numbers, for checking the rebuild
    /// against the game's layout: which part came from which pod, where the
    /// eye came from, the mirror, what the configuration didn't say.
    private void ShowCockpitParts()
    {
        if (_cockpit == null || _cockpitLayout == null)
            return;
        var sb = new System.Text.StringBuilder();
        var sources = _cockpit.Pieces.Where(p => p.Source != null).Select(p => p.Source!).Distinct().ToList();
        // The source is stated once only when all parts share one source and none are missing.
        // Otherwise each line names its own source or MISSING.
        var singleSource = sources.Count == 1 && _cockpit.Missing == 0 ? sources[0] : null;
        if (singleSource != null)
            sb.AppendLine($"Every part found in {singleSource}.").AppendLine();
        foreach (var part in _cockpit.Pieces)
        {
            var where = singleSource != null ? "" : $" — {part.Source ?? "MISSING"}";
            var what = part.Note is { Length: > 0 } note ? $", {note}" : "";
            sb.AppendLine($"{part.Role}: {part.Model}{where}{what}");
        }
        var eye = _cockpitLayout.EffectiveEye;
        sb.AppendLine();
        // EffectiveEye is marked as the default when the layout gives no eye of its own.
        sb.AppendLine($"Eye: {eye} ft" + (_cockpitLayout.Eye.HasValue ? "" : " (the default)"));
        if (_cockpitLayout.Mirror is { } mirror)
            sb.AppendLine($"Mirror: centre {mirror.Centre}, {mirror.W:0.###} x {mirror.H:0.###} ft");
        if (_cockpitLayout.Problems.Count > 0)
        {
            sb.AppendLine();
            foreach (var problem in _cockpitLayout.Problems)
                sb.AppendLine("⚠ " + problem);
        }
        MessageBox.Show(this, sb.ToString(), "Cockpit parts", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }


    private void ApplyModelInfoText()
    {
        // The keys hint joins the info text only while OpenGL is in use and its overlay can't draw
        // it yet. The software picture carries its own legend.
        _imageInfo.Text = !UsingGl || _gl.OverlayReady
            ? _modelInfo
            : _modelInfo + "\n" + ModelControlsHint
                         + (_modelNote.Length > 0 ? "   •   " + _modelNote : "");
    }

    /// Says how many of the model's textures came from other pods than this one.
    private void UpdateDependencyNote()
    {
        var borrowed = _textureDetails.Count(d => d.Origin == TextureOrigin.OtherPod);
        // With no borrowed textures, or an archive with no file path, the note is empty.
        if (borrowed == 0 || _archive?.FilePath is not { } path)
        {
            _modelNote = "";
            return;
        }
        // The "looks PodZipped" note appears when the pod isn't recognised as a protected stock
        // pod.
        _modelNote = Formats.PodZip.StockFileIndex.IsProtectedPod(path)
            ? $"{borrowed} texture(s) from other pods"
            : $"{borrowed} texture(s) from other pods — looks PodZipped";
    }

    /// Textures for the model, resolved through the texture library.
    private Dictionary<string, Surface> LoadModelTextures(BinModel model)
        => EnsureTextureLibrary().ResolveAll(model.TextureNames, out _textureDetails);

    /// The texture library for the open archive, built once and kept until the archive or the game changes: fallback pods
    /// are installed files, slow to re-walk, and the library's own caches are what lets the next model's textures resolve fast.
    private TextureLibrary EnsureTextureLibrary()
    {
        if (_textureLibrary != null)
            return _textureLibrary;

        ActPalette? sharedPalette = null;
        var defaultPal = _settings.DefaultActPath;
        // A palette that fails to load is ignored, and the library is built without a shared
        // palette.
        if (defaultPal != null && File.Exists(defaultPal))
            try { sharedPalette = ActPalette.Load(defaultPal); } catch { }

        var library = new TextureLibrary(_archive, sharedPalette);
        if (GameDirectory() is { } dir)
            library.AddFallbackPods(TextureLibrary.DiscoverGamePods(dir));
        return _textureLibrary = library;
    }

    /// Drops the texture library so the next model re-resolves against the archive and game now open.
    private void InvalidateTextureLibrary()
    {
        _textureLibrary?.Dispose();
        _textureLibrary = null;
    }

    /// The MTM2 directory that holds pod.ini and the data pods: Settings, else pod.ini's own folder, else the archive's, else ours.
    private string? GameDirectory()
    {
        if (_settings.GameDirectory is { Length: > 0 } dir && Directory.Exists(dir))
            return dir;
        if (_settings.PodIniPath is { } podIni && File.Exists(podIni))
            return Path.GetDirectoryName(podIni);
        // The open archive's folder is tried before the program's own, and either must hold
        // pod.ini.
        foreach (var candidate in new[] { _archive?.FilePath is { } archivePath ? Path.GetDirectoryName(archivePath) : null, AppContext.BaseDirectory })
            if (candidate != null && File.Exists(Path.Combine(candidate, "pod.ini")))
                return candidate;
        return null;
    }

    private bool UsingGl => _gl.Available;

    private void RenderModel()
    {
        if (_model == null)
            return;

        if (UsingGl)
        {
            _gl.Yaw = _yaw;
            _gl.Pitch = _pitch;
            _gl.Mode = _drawMode;
            _gl.DrawVertices = _drawVertices;

            // A cockpit's thin shells are seen from both sides, so nothing in
            // it is culled.
            _gl.DoubleSided = _cockpit != null;

            // The cockpit's eye point; none outside a cockpit.
            _gl.EyePoint = _cockpit?.Eye;
            _gl.EyeView = _cockpit != null && _eyeView;
            // This fixed field of view is used outside a cockpit, or when the layout gives none.
            _gl.EyeFovDegrees = _cockpitLayout?.Fov ?? 106.26020470831196;
            // In the cockpit the corner lists the cockpit's keys.
            _gl.TopLeftText = _cockpit != null ? CockpitControlsHint : ModelControlsHint;
            _gl.BannerText = SceneBanner;
            _gl.ButtonText = KeyframeButtonText;     // the play/pause legend
            _gl.ButtonShowsPause = _keyframePlaying; // ...and whether the button shows pause
            _gl.BottomRightText = _modelNote;        // dependency note
            _gl.Invalidate();
            _gl.Update();              // repaint synchronously
            _capacity.Text = $"{_drawMode}  •  {_model.Faces.Count:N0} faces  •  " +
                             $"{_gl.FrameMilliseconds:N2} ms/frame " +
                             $"({(_gl.FrameMilliseconds > 0 ? 1000.0 / _gl.FrameMilliseconds : 0):N0} fps)  •  " +
                             $"{_gl.ClientSize.Width}x{_gl.ClientSize.Height}  •  OpenGL";
            ApplyModelInfoText();
            return;
        }

        // Software fallback - draw the scene off-screen, show the picture.
        var width = Math.Max(64, _image.ClientSize.Width);
        var height = Math.Max(64, _image.ClientSize.Height);
        var clock = _frameClock;
        clock.Restart();
        _renderer.DrawVertices = _drawVertices;
        // The old picture is kept so it can be released once the new one is on screen.
        var oldImage = _image.Image;
        var bitmap = SurfaceBitmap.ToBitmap(_renderer.Render(_model, width, height, _yaw, _pitch, _drawMode, _modelTextures));
        DrawModelOverlay(bitmap);
        clock.Stop();
        var frameMs = clock.Elapsed.TotalMilliseconds;
        // The first frame is taken as is. After that, each new time weighs 15%, so an average of
        // 10 ms and a 20 ms frame give 11.5 ms.
        _frameMs = _frameCount++ == 0 ? frameMs : _frameMs * 0.85 + frameMs * 0.15; // smoothed
        _image.Image = bitmap;
        // Preview images are shared with other views and are not disposed here.
        if (oldImage != null && !_previews.Contains(oldImage))
            oldImage.Dispose();
        _capacity.Text = $"{_drawMode}  •  {_model.Faces.Count:N0} faces  •  " +
                         $"{_frameMs:N1} ms/frame ({(_frameMs > 0 ? 1000.0 / _frameMs : 0):N0} fps)  •  " +
                         $"{width}x{height}  •  software";
    }

    /// Draws the keys legend on the model - software fallback path.
    private void DrawModelOverlay(Bitmap bmp)
    {
        using var g = Graphics.FromImage(bmp);
        using var font = new Font("Segoe UI", 10.5f, FontStyle.Bold);
        g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

        var size = g.MeasureString(ModelControlsHint, font);
        using (var back = new SolidBrush(Color.FromArgb(199, 204, 209)))
            g.DrawString(ModelControlsHint, font, back,
                Math.Max(4, (bmp.Width - size.Width) / 2), 6);

        // This is reset on every draw, so a click finds no button when none is drawn.
        _softButtonBounds = Rectangle.Empty;
        // The scene banner, in gold, under the keys line.
        if (SceneBanner.Length > 0)
        {
            var bannerSize = g.MeasureString(SceneBanner, font);
            float bannerTop = 6f + size.Height + 2f;
            using (var gold = new SolidBrush(Color.FromArgb(242, 199, 77)))
                g.DrawString(SceneBanner, font, gold,
                    Math.Max(4, (bmp.Width - bannerSize.Width) / 2), bannerTop);

            // A button with a play/pause icon, under the banner - the
            // mouse mirror of the `A` key.
            var text = KeyframeButtonText;
            if (text.Length > 0)
            {
                var textSize = g.MeasureString(text, font);
                const int pad = 12, gap = 9, icon = 11;
                // Button width is pad + icon + gap + text + pad. A 80-pixel legend gives
                // 12+11+9+80+12 = 124.
                int w = pad + icon + gap + (int)textSize.Width + pad;
                int h = (int)textSize.Height + 10;
                int x = Math.Max(4, (bmp.Width - w) / 2);
                // The button sits 4 pixels below the banner.
                int y = (int)(bannerTop + bannerSize.Height + 4);

                using (var fill = new SolidBrush(Color.FromArgb(41, 44, 48)))
                    g.FillRectangle(fill, x, y, w, h);
                using (var pen = new Pen(Color.FromArgb(242, 199, 77)))
                    g.DrawRectangle(pen, x, y, w, h);
                using (var glyph = new SolidBrush(Color.FromArgb(242, 199, 77)))
                {
                    var gx = x + pad;
                    var gy = y + (h - icon) / 2;
                    // Two 4-pixel bars inside the 11-pixel square mean pause; a triangle means
                    // play.
                    if (_keyframePlaying)
                    {
                        const int bar = 4;
                        g.FillRectangle(glyph, gx, gy, bar, icon);
                        g.FillRectangle(glyph, gx + icon - bar, gy, bar, icon);
                    }
                    else
                    {
                        g.FillPolygon(glyph, new[]
                        {
                            new Point(gx, gy),
                            new Point(gx, gy + icon),
                            new Point(gx + icon, gy + icon / 2),
                        });
                    }
                    g.DrawString(text, font, glyph,
                        gx + icon + gap, y + 5);
                }
                _softButtonBounds = new Rectangle(x, y, w, h);
            }
        }

        if (_modelNote.Length > 0)
        {
            var noteSize = g.MeasureString(_modelNote, font);
            using var gold = new SolidBrush(Color.FromArgb(217, 184, 89));
            g.DrawString(_modelNote, font, gold,
                Math.Max(4, bmp.Width - noteSize.Width - 10),
                bmp.Height - noteSize.Height - 6);
        }
    }

    private void ShowModelSurface(bool model)
    {
        if (UsingGl)
        {
            // The OpenGL control is visible only while a model is shown. The software path always
            // uses the picture box.
            _gl.Visible = model;
            _image.Visible = !model;
        }
        else
        {
            _gl.Visible = false;
            _image.Visible = true;
        }

        // Leaving the model view drops the model, its sequence and its notes.
        if (!model)
        {
            StopKeyframePlayback();
            _model = null;
            _modelTextures = null;
            _modelNote = "";
            _modelInfo = "";
            UpdateUi();
        }
    }

    /// 3D interaction - drag to rotate (either view), click the play/pause button, keys.
    private void WireModelInteraction()
    {
        var last = Point.Empty;
        var dragging = false;

        void BeginDrag(object? s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || _model == null)
                return;
            dragging = true;
            last = e.Location;
            if (ReferenceEquals(s, _gl))
                _gl.Focus();
        }

        void EndDrag(object? s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left || !dragging)
                return;
            // The final render happens on release.
            dragging = false;
            // One full render on release, after the throttled ones while dragging.
            RenderModel();
        }

        _image.MouseDown += BeginDrag;
        _gl.MouseDown += BeginDrag;
        _image.MouseUp += EndDrag;
        _gl.MouseUp += EndDrag;

        // While dragging, render at most once every 25 ms.
        var throttle = System.Diagnostics.Stopwatch.StartNew();

        void MaybeRender()
        {
            if (throttle.Elapsed.TotalMilliseconds >= 25)
            {
                throttle.Restart();
                RenderModel();
            }
        }

        _image.MouseMove += (s, e) =>
        {
            if (!dragging)
                return;
            _yaw += (e.X - last.X) * 0.6;
            // Rotation is 0.6 degrees per pixel, so a 50-pixel drag turns 30 degrees. Pitch stays
            // within ±89 degrees.
            _pitch = Math.Clamp(_pitch + (e.Y - last.Y) * 0.6, -89, 89);
            last = e.Location;
            MaybeRender();
        };
        _gl.MouseMove += (s, e) =>
        {
            if (!dragging)
                return;
            _yaw += (e.X - last.X) * 0.6;
            _pitch = Math.Clamp(_pitch + (e.Y - last.Y) * 0.6, -89, 89);
            last = e.Location;
            MaybeRender();
        };

        // A click on the play/pause button toggles keyframe playback.
        void OnModelClick(object? s, MouseEventArgs e)
        {
            if (e.Button != MouseButtons.Left)
                return;
            // The OpenGL control's button counts only once its overlay is ready. The picture box
            // uses the bounds from the last software draw.
            bool overButton = (s is Gl.GlModelControl)
                ? _gl.OverlayReady && _gl.ButtonBounds.Contains(e.Location)
                : !_softButtonBounds.IsEmpty && _softButtonBounds.Contains(e.Location);
            if (overButton)
                ToggleKeyframePlayback();
        }
        _image.MouseUp += OnModelClick;
        _gl.MouseUp += OnModelClick;

        KeyPreview = true;
        // The form sees keys first; leave them to a focused editor.
        KeyDown += (s, e) =>
        {
            // With no model shown, the keys stay with the list (arrows move through it); chords with
            // Alt or Ctrl stay with the menus.
            if (_text.Focused || _search.Focused || _model == null || e.Alt || e.Control)
                return;
            // Keys go to the cockpit when it's open: `E` means the driver's-eye view, and the
            // arrows and draw modes work as on a model.
            if (_cockpit != null)
            {
                switch (e.KeyCode)
                {
                    case Keys.E:
                        ToggleEyeView();
                        e.SuppressKeyPress = true;
                        return;
                    case Keys.Left: case Keys.Right: case Keys.Up: case Keys.Down:
                    case Keys.T: case Keys.F: case Keys.W:
                        break; // the default key handler below
                    // Inside a cockpit, A, Home and every other key are left alone.
                    default:
                        return;
                }
            }
            switch (e.KeyCode)
            {
                case Keys.T:
                    _drawMode = ModelDrawMode.Textured;
                    break;
                case Keys.F:
                    _drawMode = ModelDrawMode.Flat;
                    break;
                case Keys.W:
                    _drawMode = ModelDrawMode.Wireframe;
                    break;
                case Keys.V:     // redrawn by the menu item's CheckedChanged
                    ToggleDrawVertices();
                    e.SuppressKeyPress = true;
                    return;
                case Keys.A:     // keyframe animation: play / pause
                    ToggleKeyframePlayback();
                    break;
                case Keys.Left:
                    _yaw -= e.Shift ? 20 : 5;
                    break;
                case Keys.Right:
                    _yaw += e.Shift ? 20 : 5;
                    break;
                case Keys.Up:
                    _pitch = Math.Clamp(_pitch + (e.Shift ? 20 : 5), -89, 89);
                    break;
                case Keys.Down:
                    _pitch = Math.Clamp(_pitch - (e.Shift ? 20 : 5), -89, 89);
                    break;
                // Home restores the starting angle of 35 degrees yaw and 22 degrees pitch.
                case Keys.Home:
                    _yaw = 35;
                    _pitch = 22;
                    break;
                default:
                    return;
            }
            // Only handled keys render and are suppressed. Others return above and reach the rest
            // of the form.
            RenderModel();
            e.SuppressKeyPress = true;
        };
    }
}
