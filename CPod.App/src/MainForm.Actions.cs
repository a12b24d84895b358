using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Windows.Forms;
using CPod.Formats.Audio;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;
using CPod.Formats.Tracks;

namespace CPod.App
{
  public sealed partial class MainForm
  {
    /// <summary>The control that has input focus, descending through any docked or nested containers.</summary>
    /// <remarks>
    /// <c>Form.ActiveControl</c> is only the focused top-level control, so this follows each
    /// container's own active control down to the one that really has focus.
    /// </remarks>
    private Control? FocusedControl()
    {
      Control? focused = this;
      // The loop stops at the first control that is not a container or has no active child. With
      // nothing focused, it returns the form itself.
      while ( focused is ContainerControl container && container.ActiveControl is { } next )
        focused = next;
      return focused;
    }

    /// <summary>Draws an .ACT palette as a 16x16 grid of its 256 colours.</summary>
    private void ShowPalette( PodEntry entry )
    {
      ShowModelSurface( model: false );
      _enlarge = () => DecodeEntryToSurface( entry );

      var bytes = _archive!.Read( entry );
      // An .ACT palette is 256 colours of 3 bytes, 768 bytes in all; any other size is reported,
      // not drawn.
      if ( bytes.Length != ActPalette.FileSize )
      {
        _imageInfo.Text = $"{entry.Path} — expected 768 bytes, found {bytes.Length:N0}.";
        _image.Image = null;
        _tabs.SelectedIndex = 0;
        return;
      }

      var palette = new ActPalette( bytes );
      const int cell = 24;
      // 16 cells of 24 pixels give 384 pixels per side, at 3 bytes per pixel.
      var pixels = new byte[ 384 * 384 * 3 ];
      var surface = new Surface( 384, 384, SurfaceFormat.Bgr24, pixels );

      for ( int j = 0; j < ActPalette.ColorCount; j++ )
      {
        var (r, g, b) = palette[ j ];
        // For example, index 37 lands in column 5, row 2, at pixel (120, 48).
        int x0 = ( j % 16 ) * cell,  y0 = ( j / 16 ) * cell;
        for ( int y = 0; y < cell; y++ )
        {
          var row = surface.Row( y0 + y );
          for ( int x = 0; x < cell; x++ )
          {
            int o = ( x0 + x ) * 3;
            // Bgr24 stores blue first, so the bytes are written in the reverse of the palette's r,
            // g, b order.
            row[ o ] = b;  row[ o + 1 ] = g;  row[ o + 2 ] = r;
          }
        }
      }
      _image.Image = SurfaceBitmap.ToBitmap( surface );

      // A ReservedStart of 256 means no index is reserved, since indices run 0 to 255.
      _imageInfo.Text = $"{entry.Path}\n{palette.DistinctColorCount} distinct colours  •  " +
                        ( palette.ReservedStart < ActPalette.ColorCount
                            ? $"indices {palette.ReservedStart}-255 are a reserved block (MTM2 owns these)"
                            : "no reserved block detected" );
      _tabs.SelectedIndex = 0;
    }

    /// <summary>The palette an entry is coloured with: the pod's sibling .ACT, else the default palette file, else none.</summary>
    private ActPalette? FindPaletteFor( PodEntry entry )
    {
      var sibling = System.IO.Path.ChangeExtension( entry.Path, ".ACT" );
      var fromPod = _archive!.Find( sibling );

      // The sibling is used only when it is exactly 768 bytes; otherwise the default file is
      // tried.
      if ( fromPod is { Size: ActPalette.FileSize } )
        return new ActPalette( _archive.Read( fromPod ) );

      var external = _settings.DefaultActPath;
      // A default file that fails to load is ignored, and null is returned.
      if ( external is not null && System.IO.File.Exists( external ) )
        try { return ActPalette.Load( external ); }
        catch { /* fall through to greyscale */ }

      return null;
    }

    /// <summary>Where <see cref="FindPaletteFor"/> found the colours, for the image's caption.</summary>
    private string PaletteSourceLabel( PodEntry entry )
    {
      var sibling = System.IO.Path.ChangeExtension( entry.Path, ".ACT" );
      if ( _archive!.Find( sibling ) is { Size: ActPalette.FileSize } ) return sibling;

      var external = _settings.DefaultActPath;
      if ( external is not null && System.IO.File.Exists( external ) )
        return System.IO.Path.GetFileName( external );

      return "greyscale fallback (no .ACT found)";
    }

    /// <summary>The 16x16 colour grid of a palette, in image space, as ShowPalette draws it.</summary>
    private static Surface PaletteSwatches( ActPalette palette )
    {
      const int cell = 24;
      var pixels = new byte[ 384 * 384 * 3 ];
      // This uses the same 384 by 384 layout as ShowPalette: 16 cells of 24 pixels a side.
      var surface = new Surface( 384, 384, SurfaceFormat.Bgr24, pixels );
      for ( int j = 0; j < ActPalette.ColorCount; j++ )
      {
        var (r, g, b) = palette[ j ];
        int x0 = ( j % 16 ) * cell,  y0 = ( j / 16 ) * cell;
        for ( int y = 0; y < cell; y++ )
        {
          var row = surface.Row( y0 + y );
          for ( int x = 0; x < cell; x++ )
          {
            int o = ( x0 + x ) * 3;
            // Blue first, as Bgr24 stores it.
            row[ o ] = b;
            row[ o + 1 ] = g;
            row[ o + 2 ] = r;
          }
        }
      }
      return surface;
    }

    /// <summary>A 256-level grey ramp.</summary>
    private static ActPalette Grayscale()
    {
      var grey = new byte[ ActPalette.FileSize ];
      for ( int i = 0; i < ActPalette.ColorCount; i++ )
        grey[ i * 3 ] = grey[ i * 3 + 1 ] = grey[ i * 3 + 2 ] = (byte) i;
      return new ActPalette( grey );
    }

    private void NewArchive()
    {
      if ( !ConfirmDiscard() ) return;
      // The old archive is disposed, and its textures and previews dropped, before the new archive
      // takes its place.
      _archive?.Dispose();
      InvalidateTextureLibrary();
      _previews.Clear();
      _archive = PodArchive.Create();
      // In a custom format, '/' and 'tt' come from the current culture, so the date separator and
      // the AM/PM text vary by machine.
      _archive.Comment = $"Made by C-POD {DateTime.Now:M/d/yyyy h:mm:ss tt}";
      RefreshList();
    }

    /// <summary>Opens an archive named on the command line.</summary>
    public void OpenOnStartup( string path ) => LoadArchive( path );

    /// <summary>Selects the first listed entry whose path contains the fragment.</summary>
    public void SelectEntryByPath( string fragment )
    {
      int at = _visible!.FindIndex( e => e.Path.Contains( fragment, StringComparison.OrdinalIgnoreCase ) );
      // With no match, the current selection is left as it was.
      if ( at < 0 ) return;
      _list.SelectedIndices.Clear();
      // The index into _visible is used as the list row, so _visible must stay in the list's row
      // order.
      _list.SelectedIndices.Add( at );
      _list.EnsureVisible( at );
      UpdatePreview();
    }

    /// <summary>Plays the selected sound.</summary>
    public void PlaySelection() => ListenToSelection();

    /// <summary>Draws the selected model in one of the three ways the tri-mode button offers.</summary>
    /// <remarks>Anything it does not recognise is textured.</remarks>
    public void SetDrawMode( string mode )
    {
      // The match ignores case; anything unrecognised, including an empty string, gives Textured.
      _drawMode = mode.ToLowerInvariant() switch
      {
        "wireframe" or "wire" or "w" => ModelDrawMode.Wireframe,
        "flat" or "f"                => ModelDrawMode.Flat,
        _                            => ModelDrawMode.Textured,
      };
      RenderModel();
    }

    /// <summary>Writes the whole window as a PNG.</summary>
    public void CaptureTo( string path )
    {
      using var bitmap = new Bitmap( Width, Height );
      DrawWindow( this, bitmap );

      // The model view's last frame is captured separately and laid over its place.
      if ( _gl.Visible && _gl.Available )
      {
        // With no frame, the window is saved without the overlay.
        var frame = _gl.CaptureFrame();
        if ( frame is not null )
        {
          using var rendered = SurfaceBitmap.ToBitmap( frame );
          // The overlay offset is the view's screen origin minus the bitmap's: the form's client
          // origin under Mono, else its outer corner, as DrawToBitmap includes the frame.
          var viewOrigin = _gl.PointToScreen( Point.Empty );
          var formOrigin = Program.OnMono ? PointToScreen( Point.Empty ) : Location;
          using var graphics = Graphics.FromImage( bitmap );
          graphics.DrawImageUnscaled( rendered, viewOrigin.X - formOrigin.X, viewOrigin.Y - formOrigin.Y );
        }
      }

      // The target folder is created when it is missing.
      Directory.CreateDirectory( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( path ) )! );
      // The file is always PNG-encoded, whatever its extension.
      bitmap.Save( path, System.Drawing.Imaging.ImageFormat.Png );
    }

    /// <summary>
    /// Writes one of the app's dialogs to a PNG: <c>podzip</c>, <c>integration</c>,
    /// <c>podini</c> or <c>settings</c>.
    /// </summary>
    /// <remarks>
    /// The dialog is shown, drawn to a bitmap once it is on screen, and closed again.
    /// </remarks>
    public void CaptureDialog( string which, string path )
    {
      // podzip needs an open archive; without one, or for an unknown name, nothing is shown or
      // written.
      Form? dialog = which.ToLowerInvariant() switch
      {
        "podzip"      when _archive is not null => new PodZipForm( _settings, _archive ),
        "integration"                           => new IntegrationForm(),
        "podini"                                => new PodIniForm( _settings ),
        "settings" or "prefs"                   => new SettingsForm( _settings ),
        _                                       => null,
      };
      if ( dialog is null ) return;

      try
      {
        dialog.Shown += ( _, _ ) =>
        {
          using var bitmap = new Bitmap( dialog.Width, dialog.Height );
          DrawWindow( dialog, bitmap );
          Directory.CreateDirectory( System.IO.Path.GetDirectoryName( System.IO.Path.GetFullPath( path ) )! );
          bitmap.Save( path, System.Drawing.Imaging.ImageFormat.Png );
          // Closing ends the modal loop, so ShowDialog below returns and the finally block runs.
          dialog.Close();
        };
        dialog.ShowDialog( this );
      }
      finally { dialog?.Dispose(); }
    }

    /// <summary>Draws a window into the bitmap.</summary>
    /// <remarks>Mono's DrawToBitmap paints the window alone, without its controls, so there the
    /// window is copied from the screen once it has painted.</remarks>
    private static void DrawWindow( Form window, Bitmap bitmap )
    {
      if ( !Program.OnMono )
      {
        window.DrawToBitmap( bitmap, new Rectangle( 0, 0, window.Width, window.Height ) );
        return;
      }
      // The window is mapped and painted by the X server's round trip, not at once.
      for ( int i = 0; i < 10; i++ ) { Application.DoEvents(); System.Threading.Thread.Sleep( 30 ); }
      window.Refresh();
      using var graphics = Graphics.FromImage( bitmap );
      graphics.CopyFromScreen( window.PointToScreen( Point.Empty ), Point.Empty, window.ClientSize );
    }

    /// <summary>Disposes the open archive and closes the window.</summary>
    public void ForceClose()
    {
      _archive?.Dispose();
      // Cleared so nothing after closing reaches the disposed archive.
      _archive = null;
      Close();
    }

    private void OpenArchive()
    {
      using var dialog = new OpenFileDialog
      {
        Filter = "POD archives, build lists and trucks (*.pod;*.lst;*.trk)|*.pod;*.lst;*.trk|" +
                 "POD Files (*.pod)|*.pod|Create POD from list (*.lst)|*.lst|Create truck POD from definition (*.trk)|*.trk|" +
                 "All Files (*.*)|*.*",
        InitialDirectory = _settings.LastOpenDirectory ?? ""
      };
      if ( dialog.ShowDialog( this ) == DialogResult.OK ) LoadArchive( dialog.FileName );
    }

    private void LoadArchive( string path )
    {
      // A build list or a truck definition is built into a new pod rather than opened.
      var extension = System.IO.Path.GetExtension( path );
      if ( extension.Equals( ".lst", StringComparison.OrdinalIgnoreCase ) )
      {
        BuildFromList( path );
        return;
      }
      if ( extension.Equals( ".trk", StringComparison.OrdinalIgnoreCase ) )
      {
        BuildFromTruck( path );
        return;
      }

      // When ShowLooseFile takes the path, the open archive is kept and no discard prompt appears.
      if ( ShowLooseFile( path ) ) return;

      if ( !ConfirmDiscard() ) return;
      try
      {
        // The timing also covers disposing the old archive and clearing the caches, not just the
        // Open call.
        var stopwatch = System.Diagnostics.Stopwatch.StartNew();
        // Opened first, so a pod that can't be opened leaves the current one in place.
        var opened = PodArchive.Open( path );
        _archive?.Dispose();
        InvalidateTextureLibrary();
        _previews.Clear();
        _archive = opened;
        stopwatch.Stop();
        // The directory and recent list are updated only after Open succeeds.
        _settings.LastOpenDirectory = System.IO.Path.GetDirectoryName( path );
        _settings.AddRecent( path );
        _search.Clear();
        RefreshList();
        SetStatus( $"Opened {System.IO.Path.GetFileName( path )} — {_archive.Entries.Count:N0} entries " +
                   $"in {stopwatch.Elapsed.TotalMilliseconds:N1} ms" );
      }
      catch ( Exception ex ) { Error( "Could not open archive", ex ); }
    }

    private void AddFiles()
    {
      if ( _archive is null )
      {
        NewArchive();
        // NewArchive returns without creating an archive when ConfirmDiscard declines, so this is
        // checked again.
        if ( _archive is null ) return;
      }

      using var dialog = new OpenFileDialog { Multiselect = true, Filter = "All Files (*.*)|*.*" };
      if ( dialog.ShowDialog( this ) != DialogResult.OK ) return;
      AddPaths( dialog.FileNames );
    }

    private void AddPaths( IEnumerable<string> paths )
    {
      var files = paths.ToList();
      // An empty selection returns before any folder dialog is shown.
      if ( files.Count == 0 ) return;

      var folder = "";
      if ( _settings.AskFolderOnAdd )
      {
        using var dialog = new AddFolderForm( files, _settings.LastAddFolder );
        if ( dialog.ShowDialog( this ) != DialogResult.OK ) return;
        folder = dialog.Folder;
        _settings.LastAddFolder = folder;
        // The choice is saved at once, not only when the archive is saved.
        if ( dialog.StopAsking ) _settings.AskFolderOnAdd = false;
        _settings.Save();
      }

      if ( _archive is null ) NewArchive();

      string ArchiveName( string file )
      {
        var name = System.IO.Path.GetFileName( file );
        // Archive names use a backslash. For example, folder DATA\ART and file C:\x\SKY.RAW give
        // DATA\ART\SKY.RAW; an empty folder places the file at the root.
        return folder.Length == 0 ? name : folder + "\\" + name;
      }

      var collisions = files
          .Select( ArchiveName )
          .Where( p => _archive!.Find( p ) is not null ).ToList();

      // Twelve names are listed, the rest counted.
      bool keepExisting = false;
      if ( collisions.Count > 0 )
      {
        // For example, 15 collisions list 12 names followed by "… and 3 more".
        var names = string.Join( Environment.NewLine, collisions.Take( 12 ).Select( n => "    " + n ) ) +
                    ( collisions.Count > 12 ? $"{Environment.NewLine}    … and {collisions.Count - 12} more" : "" );
        var reply = MessageBox.Show( this,
            $"{collisions.Count} of these {( collisions.Count == 1 ? "is" : "are" )} already in the pod:" +
            $"{Environment.NewLine}{Environment.NewLine}{names}{Environment.NewLine}{Environment.NewLine}" +
            "Yes — replace them with the new files\n" +
            "No — keep the ones in the pod, and add only the new names\n" +
            "Cancel — add nothing\n\n" +
            "Nothing is written until you save, and File → Reopen discards it all.",
            "Replace files already in the pod?", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2 );
        if ( reply == DialogResult.Cancel ) return;
        keepExisting = reply == DialogResult.No;
      }

      var rejected  = new List<string>();
      int added     = 0, replaced = 0, kept = 0;
      foreach ( var file in files )
      {
        var arcName = ArchiveName( file );

        // This rechecks the pod for each file rather than using the collision list. Two chosen
        // files with the same name both map to one entry: with keep on, the first is added and the
        // second kept out; with keep off, the second replaces the first and counts as replaced.
        if ( keepExisting && _archive!.Find( arcName ) is not null ) { kept++; continue; }

        try
        {
          // AddOrReplace returns true when an entry of that name was replaced.
          if ( _archive!.AddOrReplace( arcName, file ) ) replaced++;
          else                                           added++;
        }
        catch ( Exception ex ) { rejected.Add( arcName + ": " + ex.Message ); }
      }
      RefreshList();
      var placed = folder.Length == 0 ? "" : " to " + folder + "\\";
      SetStatus( $"Added {added} file(s){placed}" +
                 ( replaced    > 0 ? $", replaced {replaced} already in the pod" : "" ) +
                 ( kept        > 0 ? $", kept {kept} already in the pod" : "" ) +
                 ( rejected.Count > 0 ? $", {rejected.Count} rejected" : "" ) + " — not yet saved" );

      if ( rejected.Count > 0 )
        MessageBox.Show( this, string.Join( Environment.NewLine + Environment.NewLine, rejected ),
            "Some files could not be added", MessageBoxButtons.OK, MessageBoxIcon.Warning );
    }

    private void DeleteSelected()
    {
      // The selection is copied once, so the prompt, the removals and the status all use the same
      // set.
      var selection = SelectedEntries().ToList();
      if ( selection.Count == 0 || _archive is null ) return;
      if ( MessageBox.Show( this, $"Delete {selection.Count} entr{( selection.Count == 1 ? "y" : "ies" )}?",
                            "Confirm", MessageBoxButtons.YesNo, MessageBoxIcon.Question ) != DialogResult.Yes )
        return;
      foreach ( var entry in selection ) _archive.Remove( entry );
      RefreshList();
      SetStatus( $"Removed {selection.Count} entr{( selection.Count == 1 ? "y" : "ies" )} — not yet saved" );
    }

    private void RenameSelected()
    {
      var entry = SelectedEntries().FirstOrDefault();
      if ( entry is null || _archive is null ) return;
      var name = Prompt( "Rename entry", "New name:", entry.Path, Pod1Format.MaxPath );
      // Null means the prompt was cancelled.
      if ( name is null ) return;
      try
      {
        _archive.Rename( entry, name );
        RefreshList();
        SetStatus( "Renamed to " + name + " — not yet saved" );
      }
      catch ( Exception ex ) { Error( "Cannot rename", ex ); }
    }

    /// <summary>Plays the selected sound; a music track is decoded to WAV first.</summary>
    /// <remarks>
    /// Whatever was playing is stopped first, so pressing Listen on another entry replaces the
    /// track rather than overlapping it.
    /// </remarks>
    private void ListenToSelection()
    {
      var entry = SelectedEntries().FirstOrDefault();
      if ( entry is null || _archive is null ) return;
      StopSound();

      var music = GameAudio.IsMusicOnly( entry.Path );
      try
      {
        // Non-music entries are played as stored, so they must be WAV data SoundPlayer can read.
        var wav = music ? DecodeAudio( entry ).ToWav() : _archive.Read( entry );
        // The stream is kept in a field because the player reads from it while playing; StopSound
        // disposes it.
        _soundStream = new MemoryStream( wav );
        _soundPlayer = new SoundPlayer( _soundStream );
        _soundPlayer.Load();
        _soundPlayer.Play();

        var info     = GameAudio.ReadWav( wav );
        // The escaped colon gives m:ss, so 83 seconds shows as 1:23. When the header is
        // unreadable, the byte count is shown instead.
        var duration = info is not null ? $"{info.Duration:m\\:ss}" : $"{wav.Length:N0} bytes";
        SetStatus( $"Playing {entry.Path} ({duration}) — right-click → Stop to end it" );
      }
      catch ( Exception ex )
      {
        // This releases the player and stream if construction or playback failed partway.
        StopSound();
        var hint = music ? "The game would not play this file either." :
                        "Windows only plays uncompressed PCM WAV files; MTM2 sounds using another encoding will need an external player.";
        MessageBox.Show( this, $"{entry.Path} could not be played.\n\n{ex.Message}\n\n{hint}",
            "Could not play sound", MessageBoxButtons.OK, MessageBoxIcon.Warning );
      }
    }

    /// <summary>Decodes a music entry.</summary>
    /// <remarks>
    /// The last decoded track is kept, keyed on the entry's path, size and payload, so a
    /// repeated Listen does not decode it again.
    /// </remarks>
    private DecodedAudio DecodeAudio( PodEntry entry )
    {
      var key = $"{entry.Path}|{entry.Size}|{entry.Payload.GetHashCode()}";
      // Only one decoded track is kept. The lock is needed because ShowAudio calls this from a
      // worker thread while Listen calls it on the UI thread.
      lock ( _decodedLock ) if ( _decoded is { } c && c.Key == key ) return c.Audio;

      // Decoding happens outside the lock, so two calls for the same entry may both decode; the
      // later one's result is the one kept.
      var audio = GameAudio.Decode( _archive!.Read( entry ), entry.Path );
      lock ( _decodedLock ) _decoded = (key, audio);
      return audio;
    }

    private void ShowAudio( PodEntry entry )
    {
      ShowModelSurface( model: false );
      _image.Image  = null;
      _enlarge     = null;
      _tabs.SelectedIndex = 0;

      byte[]? wav = null;
      if ( !GameAudio.IsMusicOnly( entry.Path ) )
      {
        wav = _archive!.Read( entry );
        var info = GameAudio.ReadWav( wav );
        _imageInfo.Text = info is not null
            ? $"{entry.Path}\n{info.Describe()}  •  {entry.Size:N0} bytes  •  double-click or right-click → Listen to play it"
            : $"{entry.Path}\nNot a WAV file Windows can read  •  {entry.Size:N0} bytes";
        return;
      }

      // Decoding runs off the UI thread; the result is shown only if the entry is still selected.
      var musicNote = "game music only: the game refuses an .mp3 or .ogg as a sound effect";
      const string LABEL = "A game music track";
      _imageInfo.Text = $"{entry.Path}\nDecoding…  •  {entry.Size:N0} bytes  •  {musicNote}";

      var selected = entry;

      // ContinueWith runs on the UI synchronisation context captured here, which it needs because
      // it writes to _imageInfo.
      Task.Run( () => { var audio = DecodeAudio( selected ); return (audio: audio, description: audio.Describe()); } )
          .ContinueWith( t =>
          {
            // The reply is dropped when another entry (or none) has been selected since decoding
            // began. The comparison is by reference.
            if ( selected != SelectedEntries().FirstOrDefault() ) return;
            var label = musicNote is not null ? LABEL : "";
            // A faulted task wraps the error in an AggregateException, so the inner message is
            // preferred.
            _imageInfo.Text = t.IsFaulted
                ? $"{selected.Path}\nUnreadable: {t.Exception!.InnerException?.Message ?? t.Exception.Message}  •  {selected.Size:N0} bytes" + ( label.Length == 0 ? "" : $"  •  {label}" )
                : $"{selected.Path}\n{t.Result.description}  •  {selected.Size:N0} bytes" + ( label.Length == 0 ? "" : $"  •  {label}" );
          }, TaskScheduler.FromCurrentSynchronizationContext() );
    }

    /// <summary>Stops whatever the listen control is playing, if it is playing anything.</summary>
    private void StopSound()
    {
      // Stop's exceptions are ignored. The player is disposed before the stream it reads from.
      // Nulling both fields makes a second call do nothing.
      try { _soundPlayer?.Stop(); } catch { }
      _soundPlayer?.Dispose();
      _soundPlayer = null;
      _soundStream?.Dispose();
      _soundStream = null;
    }

    private void OpenInTextEditor()
    {
      var entry = SelectedEntries().FirstOrDefault();
      if ( entry is null || _archive is null ) return;
      try
      {
        // The temp file is named after the entry's file name only, so entries with the same name
        // in different folders share one temp file.
        var temporary = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "CPod",
            System.IO.Path.GetFileName( entry.Path ) );
        Directory.CreateDirectory( System.IO.Path.GetDirectoryName( temporary )! );
        File.WriteAllBytes( temporary, _archive.Read( entry ) );

        // Notepad is used when no editor is set or the set path does not exist.
        var editor = _settings.TextEditorPath is { Length: > 0 } p && File.Exists( p ) ? p : "notepad.exe";
        // The path is quoted so spaces in the temp folder keep it one argument.
        System.Diagnostics.Process.Start( new System.Diagnostics.ProcessStartInfo( editor, $"\"{temporary}\"" ) { UseShellExecute = false } )?.Dispose();
        SetStatus( $"Opened {entry.Path} in {System.IO.Path.GetFileName( editor )} (a temp copy — edits don't save back)" );
      }
      catch ( Exception ex ) { Error( "Could not open in text editor", ex ); }
    }

    /// <summary>
    /// Saves the selection's decoded picture as a PNG, BMP or TGA; a height map is saved in its own forms.
    /// </summary>
    private void SaveSelectionAsImage()
    {
      var entry = SelectedEntries().FirstOrDefault();
      if ( entry is null || _archive is null ) return;
      try
      {
        // Height maps are checked first, so a DATA\ PNG that holds heights is not saved as a flat
        // picture.
        var heights = HeightMapOf( entry );
        if ( heights is not null ) { SaveHeightMap( entry, heights ); return; }

        // The entry is decoded before the dialog, so an undecodable entry fails before a file name
        // is asked for.
        var surface = DecodeEntryToSurface( entry );

        using var dialog = new SaveFileDialog
        {
          Filter = "PNG (*.png)|*.png|Windows Bitmap (*.bmp)|*.bmp|Truevision TGA (*.tga)|*.tga",
          FileName = System.IO.Path.ChangeExtension( System.IO.Path.GetFileName( entry.Path ), ".png" ),
          InitialDirectory = _settings.LastExtractDirectory ?? ""
        };
        if ( dialog.ShowDialog( this ) != DialogResult.OK ) return;

        // The chosen file's extension picks the encoder; anything else is written as PNG.
        var bytes = System.IO.Path.GetExtension( dialog.FileName ).ToLowerInvariant() switch
        {
          ".bmp" => BmpCodec.Encode( surface ),
          ".tga" => new TgaCodec().Encode( surface ),
          _      => new PngCodec().Encode( surface ),
        };
        File.WriteAllBytes( dialog.FileName, bytes );
        SetStatus( $"Saved {System.IO.Path.GetFileName( dialog.FileName )} ({surface.Width}x{surface.Height})" );
      }
      catch ( Exception ex ) { Error( "Could not save image", ex ); }
    }

    /// <summary>Whether an entry under DATA\ with a .PNG or .RAW extension reads as a height map.</summary>
    private bool IsHeightMapEntry( PodEntry entry )
    {
      // The path checks run before the entry is read, so most entries are rejected without I/O.
      if ( !entry.Path.StartsWith( "DATA\\", StringComparison.OrdinalIgnoreCase ) ) return false;
      if ( !entry.Path.EndsWith( ".PNG", StringComparison.OrdinalIgnoreCase ) &&
           !entry.Path.EndsWith( ".RAW", StringComparison.OrdinalIgnoreCase ) ) return false;
      // Any failure to read the entry as heights counts as not a height map.
      try { return HeightMapOf( entry ) is not null; }
      catch { return false; }
    }

    private HeightMap? HeightMapOf( PodEntry entry )
    {
      if ( _archive is null || !entry.Path.StartsWith( "DATA\\", StringComparison.OrdinalIgnoreCase ) ) return null;
      var bytes = _archive.Read( entry );
      // Only InvalidDataException is turned into null; other exceptions from FromPng reach the
      // caller.
      if ( entry.Path.EndsWith( ".PNG", StringComparison.OrdinalIgnoreCase ) )
        try { return HeightMap.FromPng( bytes ); }
        // A PNG that does not hold heights.
        catch ( InvalidDataException ) { return null; }
      // Every non-PNG entry under DATA\ is tried as RAW. IsHeightMapEntry limits this to .RAW
      // before calling.
      return HeightMap.TryFromRaw( entry.Path, bytes );
    }

    /// <summary>
    /// Saves a height map as a 16-bit grey PNG, a 16-bit RAW, or a stretched 8-bit picture.
    /// </summary>
    private void SaveHeightMap( PodEntry entry, HeightMap heights )
    {
      using var dialog = new SaveFileDialog
      {
        Filter = "Height map, 16-bit grey PNG (*.png)|*.png|Height map, 16-bit RAW (*.raw)|*.raw|" +
                 "Picture, stretched 8-bit PNG — not usable as heights (*.png)|*.png",
        FileName = System.IO.Path.ChangeExtension( System.IO.Path.GetFileName( entry.Path ), ".png" ),
        InitialDirectory = _settings.LastExtractDirectory ?? ""
      };
      if ( dialog.ShowDialog( this ) != DialogResult.OK ) return;

      // FilterIndex is 1-based. Two filters share the .png extension, so the index, not the
      // extension, decides the format; 1 or any other value gives the 16-bit PNG.
      var bytes = dialog.FilterIndex switch
      {
        2 => heights.ToRaw16(),
        3 => new PngCodec().Encode( heights.ToSurface() ),
        _ => heights.ToPng16(),
      };
      File.WriteAllBytes( dialog.FileName, bytes );
      SetStatus( $"Saved {System.IO.Path.GetFileName( dialog.FileName )} ({heights.Side}x{heights.Side}" +
                 ( dialog.FilterIndex == 3 ? ", stretched picture)" : ", 16-bit heights)" ) );
    }
  }
}
