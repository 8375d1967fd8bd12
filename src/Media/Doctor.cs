/*
 * Turns a probed media file into a plain-language report on why it may not play, and whether
 * converting would help. Examine stops early for protected or unreadable files. Otherwise it lists
 * what the file contains, then adds findings in a fixed order: container, picture, sound,
 * subtitles and web structure. Each finding is marked as fixable or not. Only when at least one is
 * fixable does Examine build a fix target and ask Planner for a plan. FastStart walks the
 * top-level boxes of an MP4 or MOV file to see whether the index comes before the media data.
 */
using System.IO;
using Morph.Core;

namespace Morph.Media;

/// <summary>
/// Plain-language account of why a file fails to play somewhere, and the fix. The things listed
/// are the genuine, commonly reported causes: codec/container combinations that a given player
/// rejects, HDR rendering as washed-out colour, interlacing, and sideways (rotated) video.
/// </summary>
public static class Doctor
{
    /// <summary>
    /// Builds the report in one pass. The Inside lines and the findings keep the order in which
    /// they are added, so reordering the checks reorders what the user reads.
    /// </summary>
    public static Report Examine(MediaFile f, Capabilities caps)
    {
        var report = new Report { File = f };

        // Protection is checked before read errors, so a protected file that also failed to read
        // only reports the protection. It returns with no Inside lines and no fix.
        if (f.Drm != null)
        {
            report.Verdict = "This file is copy-protected.";
            report.Findings.Add(new Finding("Protection", f.Drm,
                "A protected file plays only in the apps of the store or service it came from. " + Drm.Refusal, false));
            return report;
        }

        // An unreadable file likewise returns with no description and no fix, because nothing
        // below could give a reliable answer.
        if (f.Error != null)
        {
            report.Verdict = "This file cannot be read.";
            report.Findings.Add(new Finding("File", f.Error,
                "A file that cannot be read cannot be played or repaired by converting it. If it was copied or downloaded, the copy may be incomplete.", false));
            return report;
        }

        // What is in the file.
        report.Inside.Add($"Container: {f.Container}{(f.FormatLong.Length > 0 ? " (" + f.FormatLong + ")" : "")}, {Fmt.Duration(f.Duration, false)}, {Fmt.Size(f.Size)}.");
        // Streams of kind Other are skipped. Audio streams are numbered only when there is more
        // than one, from the zero-based Ordinal, so two tracks read "Audio 1" and "Audio 2".
        // Subtitle descriptions get their first letter capitalised. Any remaining kind is labelled
        // as a cover picture.
        foreach (var s in f.Streams.Where(s => s.Kind != Kind.Other))
            report.Inside.Add(s.Kind switch
            {
                Kind.Video => "Video: " + s.Describe() + ".",
                Kind.Audio => $"Audio{(f.Of(Kind.Audio).Count() > 1 ? " " + (s.Ordinal + 1) : "")}: {s.Describe()}.",
                Kind.Subtitle => char.ToUpperInvariant(s.Describe()[0]) + s.Describe()[1..] + ".",
                _ => "Cover picture: " + s.Describe() + ".",
            });
        if (f.Chapters.Count > 0) report.Inside.Add($"Chapters: {f.Chapters.Count}.");

        // A file with no video stream is treated as audio-only from here on. maxHeight stays 0
        // unless the size check below raises it, and it is copied into the fix target at the end.
        var v = f.Video;
        bool audioOnly = v is null;
        var facts = report.Findings;
        var maxHeight = 0;

        // The container.
        if (!audioOnly)
            switch (f.Container)
            {
                // Containers not named here, such as MP4 and M4V, add no container finding for
                // video.
                case "MKV":
                    facts.Add(new Finding("Container", "MKV", "Many phones, some TVs and all web browsers do not open MKV files, whatever is inside them.", true));
                    break;
                case "AVI":
                    facts.Add(new Finding("Container", "AVI", "An old format: phones and web browsers generally do not play it, and newer TVs are dropping it.", true));
                    break;
                case "WMV":
                    facts.Add(new Finding("Container", "Windows Media (WMV/ASF)", "Plays on Windows; phones, most TVs and web browsers generally do not play it.", true));
                    break;
                case "FLV":
                    facts.Add(new Finding("Container", "Flash Video", "Flash is gone: almost nothing plays FLV directly any more.", true));
                    break;
                case "MOV":
                    facts.Add(new Finding("Container", "QuickTime MOV", "At home on Apple devices; some TVs, Android phones and web browsers refuse MOV even when its contents are ordinary.", true));
                    break;
                case "3GP":
                    facts.Add(new Finding("Container", "3GP", "An old phone format that many current players have dropped.", true));
                    break;
                case "WebM":
                    facts.Add(new Finding("Container", "WebM", "Made for web browsers; many TVs and older Apple devices do not play it.", true));
                    break;
                case "MPEG":
                    facts.Add(new Finding("Container", "MPEG program stream", "A DVD-era format: phones and web browsers generally do not play it.", true));
                    break;
                case "MPEG-TS":
                    facts.Add(new Finding("Container", "MPEG transport stream", "A broadcast and camcorder format: TVs often play it, phones and web browsers generally do not.", true));
                    break;
            }
        else if (f.Container is "M4A" or "MKA" or "WMA" or "OGG" or "WAV" or "AIFF" or "FLAC" or "Opus" or "DTS" or "AC-3")
        {
            // A sound file by itself: only a few formats reach beyond a computer and a few phones.
            string detail = f.Container switch
            {
                "M4A" => "Plays on phones and computers; some car stereos and older players only take MP3.",
                "FLAC" => "Lossless and widely supported on computers and current phones, but many car stereos and older players only take MP3.",
                "WAV" or "AIFF" => "Plays nearly everywhere but is very large, and it carries tags poorly.",
                "WMA" => "Plays on Windows; phones and most other players do not play it.",
                "OGG" or "Opus" => "Plays in web browsers and on Android; Apple devices, car stereos and many other players do not play it.",
                _ => "Few players outside a computer open this as a file of its own.",
            };
            facts.Add(new Finding("Container", f.Container, detail, true));
        }

        // The picture.
        if (v is not null)
        {
            // H.264 is the only codec that passes without a finding. Every other codec, including
            // ones not named here, adds a fixable one.
            switch (v.Codec)
            {
                case "h264":
                    break;
                case "hevc":
                    facts.Add(new Finding("Video", "HEVC (H.265)", "Newer phones and TVs play it; older ones, and web browsers on PCs without HEVC support, show a black picture or refuse the file.", true));
                    break;
                case "av1":
                    facts.Add(new Finding("Video", "AV1", "Very new: only recent phones, TVs and browsers play it, and older devices cannot decode it at all.", true));
                    break;
                case "vp9" or "vp8":
                    facts.Add(new Finding("Video", Names.Codec(v.Codec), "Plays in web browsers and on Android; older Apple devices and many TVs do not play it.", true));
                    break;
                case "wmv1" or "wmv2" or "wmv3" or "vc1":
                    facts.Add(new Finding("Video", Names.Codec(v.Codec), "A Windows format: phones, most TVs and web browsers do not play it.", true));
                    break;
                case "mpeg4" or "msmpeg4v2" or "msmpeg4v3":
                    facts.Add(new Finding("Video", Names.Codec(v.Codec) + " (DivX/Xvid era)", "Old DVD players and some TVs play it; phones and web browsers generally do not.", true));
                    break;
                case "mpeg1video" or "mpeg2video":
                    facts.Add(new Finding("Video", Names.Codec(v.Codec), "A DVD and broadcast format: TVs play it, phones and web browsers generally do not.", true));
                    break;
                case "prores" or "dnxhd" or "ffv1" or "cfhd" or "dvvideo" or "rawvideo":
                    facts.Add(new Finding("Video", Names.Codec(v.Codec), "An editing or archive format with enormous files: editing programs open it, ordinary players, phones and TVs do not.", true));
                    break;
                default:
                    facts.Add(new Finding("Video", Names.Codec(v.Codec), "An uncommon video format that most phones, TVs and web browsers do not play.", true));
                    break;
            }

            // Even H.264 is flagged when it is deeper than 8 bits or uses a colour format outside
            // the three common ones. For example, 10-bit gives "10-bit H.264", while an 8-bit
            // yuv422p file names the colour format instead.
            if (v.Codec == "h264" && (v.BitDepth > 8 || (v.PixFmt is not ("yuv420p" or "yuvj420p" or "nv12"))))
                facts.Add(new Finding("Video", v.BitDepth > 8 ? $"{v.BitDepth}-bit H.264" : $"H.264 in the {v.PixFmt} colour format",
                    "Phones, TVs and graphics cards are built to decode ordinary 8-bit H.264; this variant plays only in software players on a computer.", true));

            if (v.Hdr)
                facts.Add(new Finding("Video", v.DolbyVision ? "HDR (Dolby Vision)" : "HDR", "On a screen or player without HDR the colours look grey and washed out, or far too dark.", true));

            // The limits are tested on the shown width and height, but the finding text prints the
            // stored Width×Height. Example: 6144×3456 has a larger side of 6144, above 4096, so
            // maxHeight becomes 2160. A square frame also gets 2160, since its height is not
            // greater than its width. Exactly 4096 counts as 4K, not above it.
            int shownH = Planner.ShownHeight(v), shownW = Planner.ShownWidth(v);
            // Above 4096 on the larger side is marked fixable; between 3840 and 4096 is only a
            // note, since the plan keeps the size.
            if (Math.Max(shownH, shownW) > 4096)
            {
                facts.Add(new Finding("Video", $"{v.Width}×{v.Height} (above 4K)", "Larger than nearly every phone and TV can decode.", true));
                // The fix brings it down to 4K: 2160 high when it is wider than tall, 3840 when taller.
                maxHeight = shownH > shownW ? 3840 : 2160;
            }
            else if (Math.Max(shownH, shownW) >= 3840)
                facts.Add(new Finding("Video", $"{v.Width}×{v.Height} (4K)", "Older phones, older TVs and slow computers stutter on 4K or refuse it. Morph keeps the size unless you ask for a smaller one.", false));
            // The threshold is 61, so 59.94 and 60 frames a second pass and 120 is noted. The
            // "0.#" format shows 119.88 as "119.9". This is not fixable.
            if (v.Fps > 61)
                facts.Add(new Finding("Video", $"{v.Fps:0.#} frames a second", "Many TVs and older phones cannot play more than 60 frames a second smoothly.", false));

            // An empty field order, "progressive" or "unknown" counts as not interlaced. Any other
            // value is reported.
            if (v.FieldOrder.Length > 0 && v.FieldOrder is not ("progressive" or "unknown"))
                facts.Add(new Finding("Video", "Interlaced picture", "Made for old TVs: on phones and computers moving edges show comb-like lines unless the player corrects for it.", false));

            // Any non-zero rotation is reported with its stored number of degrees, as a note only.
            if (v.Rotation != 0)
                facts.Add(new Finding("Video", $"Stored sideways, with a note to turn it {v.Rotation}°", "Phones record this way. Some TVs, editing programs and web sites ignore the note and show the picture on its side.", false));

            if (v.Vfr)
                facts.Add(new Finding("Video", "Variable frame rate", "Normal for phone and screen recordings and fine for playing, but editing programs can let the sound drift out of step with it.", false));
        }

        // The sound.
        var audio = f.Of(Kind.Audio).ToList();
        foreach (var a in audio)
        {
            string where = audio.Count > 1 ? $"Audio {a.Ordinal + 1}" : "Audio";

            if (audioOnly)
            {
                // For sound-only files, the codec is flagged only when it is not MP3, not AAC in
                // M4A, MP4 or AAC, and the container is not one already handled above. For
                // example, ALAC in M4A gets only the container finding, and an MP3 file gets no
                // finding at all.
                if (a.Codec != "mp3" && !(a.Codec == "aac" && f.Container is "M4A" or "MP4" or "AAC")
                    && f.Container is not ("M4A" or "WAV" or "FLAC" or "OGG" or "WMA" or "MKA" or "AIFF" or "Opus" or "DTS" or "AC-3"))
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "Not a sound format every player takes; MP3 is the one that plays everywhere.", true));
                // Skips the video-file codec checks below, which judge sound inside a video.
                continue;
            }

            switch (a.Codec)
            {
                // AAC and MP3 are the only codecs in a video that pass without a finding.
                case "aac" or "mp3":
                    break;
                case "dts" or "mlp" or "truehd":
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "A home-cinema format: without a matching receiver, phones, web browsers and many TVs play the picture with no sound at all.", true));
                    break;
                case "ac3" or "eac3":
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "TVs usually play it; phones and web browsers often play the picture in silence.", true));
                    break;
                case "opus" or "vorbis":
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "Plays in web browsers and on Android; Apple devices and many TVs give no sound, especially inside MP4 or MKV.", true));
                    break;
                case "flac" or "alac":
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "Lossless sound inside a video is rarely supported: many players show the picture in silence.", true));
                    break;
                case "wmav1" or "wmav2" or "wmapro" or "wmalossless":
                    facts.Add(new Finding(where, Names.Codec(a.Codec), "A Windows format: phones, TVs and web browsers generally give no sound.", true));
                    break;
                default:
                    // All codecs whose name starts with "pcm_" share one finding, whatever their
                    // sample format.
                    if (a.Codec.StartsWith("pcm_"))
                        facts.Add(new Finding(where, "Uncompressed PCM", "Common from cameras and in MOV files; many phones, TVs and web browsers give no sound for it inside a video.", true));
                    else
                        facts.Add(new Finding(where, Names.Codec(a.Codec), "An uncommon sound format that most phones, TVs and web browsers do not play.", true));
                    break;
            }
        }
        // Several soundtracks are only a note for video files. Audio-only files never get this
        // finding.
        if (!audioOnly && audio.Count > 1)
            facts.Add(new Finding("Audio", $"{audio.Count} soundtracks", "Web browsers and simple players play only the first one and offer no way to choose another.", false));

        // Subtitles.
        var subs = f.Of(Kind.Subtitle).ToList();
        // Both subtitle findings are notes and do not by themselves trigger a fix.
        if (subs.Any(s => s.PictureSubtitle))
            facts.Add(new Finding("Subtitles", "Picture-based subtitles (from a disc)", "Only some players can show them, and MP4 cannot hold them. They cannot be turned into text; they can be burned into the picture.", false));
        if (subs.Any(s => s.TextSubtitle) && f.Container == "MKV")
            facts.Add(new Finding("Subtitles", "Subtitles inside the MKV", "Players that do open MKV usually show these, but they are lost on anything that needs MP4 unless converted, which Morph does.", false));

        // Web playback needs the index at the front.
        if (!audioOnly && (f.Container is "MP4" or "MOV" or "M4V") && !FastStart(f.Path))
            facts.Add(new Finding("Structure", "The index is at the end of the file", "Fine from a disk. On a web page the whole file must download before it starts playing.", true));

        // With no fixable finding, the report returns without a fix or plan. The verdict then
        // depends on whether there were no findings at all or only notes.
        if (!facts.Any(x => x.Fixable))
        {
            report.Verdict = facts.Count == 0
                ? (audioOnly ? "Nothing here should cause trouble: this is a kind of audio file nearly everything plays."
                             : "Nothing here should cause trouble: this is the most widely playable combination there is (MP4, H.264, AAC).")
                : "The format itself is widely playable. The points below are worth knowing but are not fixed by changing the format.";
            return report;
        }

        // Audio-only files are fixed towards MP3. Video files are fixed towards the "any" goal,
        // with maxHeight 0 unless the size check set it.
        report.Fix = audioOnly ? Target.ForFormat("mp3") : Target.ForGoal("any");
        report.Fix.MaxHeight = maxHeight;
        // The plan is built from the file, the fix target and the capabilities passed in, after
        // MaxHeight has been set, so the plan sees the size limit.
        report.FixPlan = Planner.Make(f, report.Fix, caps);
        // "s" is appended to "cause" only when exactly one finding is fixable, so the verb agrees
        // with the count.
        report.Verdict = $"{Fmt.Count(facts.Count(x => x.Fixable), "thing", "things")} about this file commonly cause" +
                         (facts.Count(x => x.Fixable) == 1 ? "s" : "") + " trouble.";
        return report;
    }

    /// <summary>Whether an MP4/MOV has its index at the front (plays on the web while downloading).</summary>
    public static bool FastStart(string path)
    {
        // Only I/O and access errors are caught; either way the method falls through to answering
        // true.
        try
        {
            // FileShare.ReadWrite lets the file be opened while another program still has it open
            // for writing.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // 16 bytes hold the 8-byte box header plus the 8-byte extended size that follows it
            // when the 32-bit size is 1.
            var box = new byte[16];
            long pos = 0;
            // The loop continues while a full 8-byte header fits before the end of the file.
            while (pos + 8 <= fs.Length)
            {
                fs.Position = pos;
                if (fs.Read(box, 0, 16) < 8) break;
                // The size is the first four bytes, big-endian, cast through uint so values of
                // 2^31 and above stay positive. Example: bytes 00 00 00 20 followed by "ftyp" give
                // size 32 and type ftyp, so the next box is read at position 32.
                long size = (uint)((box[0] << 24) | (box[1] << 16) | (box[2] << 8) | box[3]);
                string type = System.Text.Encoding.ASCII.GetString(box, 4, 4);
                if (size == 1)   // 64-bit size follows
                    size = ((long)box[8] << 56) | ((long)box[9] << 48) | ((long)box[10] << 40) | ((long)box[11] << 32) | ((long)box[12] << 24) | ((long)box[13] << 16) | ((long)box[14] << 8) | box[15];
                else if (size == 0)
                    size = fs.Length - pos;   // runs to the end
                // Only top-level boxes are visited, and whichever of moov or mdat comes first
                // decides the answer.
                if (type == "moov") return true;
                if (type == "mdat") return false;   // media data first: index is at the end
                // A size under 8 would leave pos where it is or move it backwards, so the walk
                // stops instead.
                if (size < 8) break;
                pos += size;
            }
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
        // Reached when the walk ends without meeting moov or mdat, or after a caught error.
        return true;   // cannot tell: say nothing alarming
    }
}
