using System;
using System.Collections.Generic;
using System.Linq;
using CPod.Formats.Imaging;
using CPod.Formats.Pod;

namespace CPod.Formats.Tracks;

/// <summary>One observation from <see cref="TrackVersionCheck.Inspect"/>.</summary>
/// <param name="ActualLegacyFallback">Every HD texture has a .raw sibling: measured, not read from the record, so a pod edited by anything is judged on what is inside it.</param>
/// <param name="ActualHdTextures">Some texture is larger than <see cref="TrackVersionCheck.HdThreshold"/> px, so the record has reason to say HD.</param>
public sealed record TrackVersionReport(
    string TrackPath, string? RecordPath, bool HasRecord,
    bool ActualLegacyFallback, bool ActualHdTextures,
    bool ClaimedLegacyFallback, bool ClaimedHdTextures,
    bool IsVersionedExtension,
    IReadOnlyList<VersionFinding> Findings)
{
    /// <summary>
    /// A track with no record has no findings, so it always agrees.
    /// </summary>
    public bool Agrees => Findings.Count == 0;
}

/// <summary>
/// Measures what a track's textures actually are and sets them against what its version record
/// claims - and against the track's own extension.
/// </summary>
public static class TrackVersionCheck
{
    public const int HdThreshold = 256;

    /// <summary>Everything off its own pod, read-only.</summary>
    public static List<TrackVersionReport> Inspect(PodArchive archive)
    {
        var report = new List<TrackVersionReport>();
        foreach (PodEntry e in archive.Entries.Where(e => PodContents.IsTrackPath(e.Path)))
        {
            string recordPath = TrackVersion.PathForTrack(e.Path);
            PodEntry? record = archive.Find(recordPath);
            if (record is null)
            {
                // A track with no record is taken as legacy, so a missing one owes nothing
                report.Add(new(e.Path, null, HasRecord: false, ActualLegacyFallback: true, ActualHdTextures: false,
                    ClaimedLegacyFallback: true, ClaimedHdTextures: false, PodContents.IsVersionedTrackPath(e.Path), Array.Empty<VersionFinding>()));
                continue;
            }

            TrackVersion version;
            // A record that fails to parse produces no report, so the track is left out of the
            // list rather than flagged.
            try { version = TrackVersion.Parse(archive.Read(record)); }
            catch { continue; }                  // an unreadable record is skipped

            (bool legacyFallback, bool hdTextures) = MeasureArt(archive);
            bool versionedExtension = PodContents.IsVersionedTrackPath(e.Path);
            var findings = new List<VersionFinding>();

            if (version.LegacyFallback != legacyFallback)
                findings.Add(new(VersionIssue.LegacyFallbackWrong,
                    version.LegacyFallback
                        ? "the record says the legacy .raw/.act pair was packed, but at least one HD "
                          + $"texture has no .raw sibling"
                        : "the record says HD only, but every HD texture has its legacy pair", "legacyFallback"));

            if (version.HdTextures != hdTextures)
                findings.Add(new(VersionIssue.HdTexturesWrong,
                    version.HdTextures ? $"the record claims a texture larger than {HdThreshold}px, and none is"
                        : $"the pod has a texture larger than {HdThreshold}px and the record says none", "hdTextures"));

            // V6 track paths are exempt. Anywhere else the extension must match the record: HD-only
            // content needs a versioned name, and a packed legacy pair must not hide under one.
            if (!PodContents.IsV6TrackPath(e.Path))
            {
                // This check uses the claimed flag, not the measured one, so a wrong record can
                // also produce this finding.
                if (!version.LegacyFallback && !versionedExtension)
                    findings.Add(new(VersionIssue.ExtensionContradictsFallback,
                        "HD-only content must use a .SI2 situation file, or a 1998 install lists the "
                        + "track and renders it with no textures", "legacyFallback"));
                else if (version.LegacyFallback && versionedExtension)
                    findings.Add(new(VersionIssue.ExtensionContradictsFallback,
                        "the legacy pair is packed, so a .SI2 situation file hides the track from "
                        + "engines that could render it fine", "legacyFallback"));
            }

            report.Add(new(e.Path, recordPath, true, legacyFallback, hdTextures,
                version.LegacyFallback, version.HdTextures, versionedExtension, findings));
        }
        return report;
    }

    /// <summary>legacyFallback and hdTextures measured off the pod's own files.</summary>
    static (bool LegacyFallback, bool HdTextures) MeasureArt(PodArchive archive)
    {
        // Stems ignore folder and case, so a .raw in another directory still counts as the
        // sibling.
        var raws = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var art = new List<PodEntry>();
        foreach (PodEntry e in archive.Entries)
            if (e.Path.EndsWith(".RAW", StringComparison.OrdinalIgnoreCase)) raws.Add(Stem(e.Path));
            else if (e.Path.EndsWith(".PNG", StringComparison.OrdinalIgnoreCase)
                     || e.Path.EndsWith(".TGA", StringComparison.OrdinalIgnoreCase)) art.Add(e);

        // The legacy fallback is there when every PNG/TGA has a .raw sibling
        bool legacyFallback = art.All(e => raws.Contains(Stem(e.Path)));

        // With no PNG/TGA at all, All returns true and hd stays false, so the pod reads as legacy
        // and not HD.
        bool hd = false;
        foreach (PodEntry e in art)
        {
            try
            {
                Surface surface = TextureCodecs.Decode(archive.Read(e), e.Path);
                // Strictly greater, so a 256x256 texture is not HD but one 257 px wide is.
                if (surface.Width > HdThreshold || surface.Height > HdThreshold) { hd = true; break; }
            }
            catch { } // an undecodable texture is not evidence either way
        }
        return (legacyFallback, hd);
    }

    /// <summary>
    /// "art/ROAD.png" gives "ROAD".
    /// </summary>
    static string Stem(string path)
        => System.IO.Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// <paramref name="record"/> with its flags set to what the track's own files say, as bytes,
    /// together with the keys that changed.
    /// </summary>
    public static (byte[] Bytes, IReadOnlyList<string> Changed) Reconcile(TrackVersion record, TrackVersionReport report)
    {
        var changed = new List<string>();
        // The passed record is changed in place, and the bytes are taken from it after both edits.
        if (record.LegacyFallback != report.ActualLegacyFallback)
        {
            record.Set(TrackVersion.LegacyFallbackKey, report.ActualLegacyFallback);
            // Entries read like "legacyFallback=0".
            changed.Add($"{TrackVersion.LegacyFallbackKey}={(report.ActualLegacyFallback ? 1 : 0)}");
        }
        if (record.HdTextures != report.ActualHdTextures)
        {
            record.Set(TrackVersion.HdTexturesKey, report.ActualHdTextures);
            changed.Add($"{TrackVersion.HdTexturesKey}={(report.ActualHdTextures ? 1 : 0)}");
        }
        return (record.ToBytes(), changed);
    }
}
