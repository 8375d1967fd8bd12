using System;
using System.IO;

namespace Morph.Media;

/// <summary>
/// DRM is treated as a red line: Morph recognises copy-protected media and refuses
/// honestly. Nothing here ever tries to get around the protection.
/// </summary>
public static class Drm
{
    /// <summary>The plain, user-facing reason shown with every refusal.</summary>
    public const string Refusal = "This file is copy-protected (DRM), so Morph cannot convert it and does not try to get around the protection.";

    /// <summary>
    /// Any one of these GUIDs appearing anywhere in an ASF file's first four megabytes marks it as
    /// protected. Each Guid is turned into its in-file byte order once so Sniff can compare spans
    /// directly.
    /// </summary>
    private static readonly byte[][] AsfGuids =
    [
        System.Guid.Parse("2211B3FB-BD23-11D2-B4B7-00A0C955FC6E").ToByteArray(),
        System.Guid.Parse("298AE614-2622-4C17-B935-DAE07EE9289C").ToByteArray(),
        System.Guid.Parse("43058533-6981-49E6-9B74-AD12CB86D58C").ToByteArray(),
        System.Guid.Parse("9A04F079-9840-4286-AB92-E65BE0885F95").ToByteArray(),
    ];
    private static readonly byte[] AsfHeader = System.Guid.Parse("75B22630-668E-11CF-A6D9-00AA0062CE6C").ToByteArray();

    /// <summary>
    /// Reads the head (and, for larger MP4-family files, the tail) of a media file for protection
    /// markers. Returns a plain, readable reason when the file is DRM-protected, or <c>null</c> when
    /// the file is unprotected or cannot be read at all. Reads at most four megabytes at a time and
    /// never writes.
    /// </summary>
    public static string? Sniff(string path)
    {
        // Only IOException and UnauthorizedAccessException are caught, so any other failure still
        // propagates to the caller.
        try
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            // The cast to int is in range because Min caps the size at 4 MiB. A zero-length file
            // gives an empty buffer and falls through to null.
            var buffer = new byte[(int)System.Math.Min(file.Length, 4 * 1024 * 1024)];
            var read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
            var s = buffer.AsSpan(0, read);
            // ASF files are checked first and never reach the MP4 checks, so an unprotected ASF
            // file returns null here.
            if (read >= 16 && s[..16].SequenceEqual(AsfHeader))
            {
                foreach (var guid in AsfGuids)
                    if (s.IndexOf(guid) >= 0)
                        return "It is a Windows Media file with digital rights management (DRM).";
                return null;
            }
            // MP4-family files carry "ftyp" at offset 4. Anything else, including files shorter
            // than 12 bytes, is treated as unprotected.
            if (read < 12 || !s.Slice(4, 4).SequenceEqual("ftyp"u8))
                return null;
            if (IsProtected(s))
                return Describe(s);
            // Protection boxes can sit after the media data, so when the head did not cover the
            // whole file, the last 4 MiB are scanned as well.
            if (file.Length > buffer.Length)
            {
                // Because file.Length is larger than buffer.Length here, this always seeks back
                // exactly buffer.Length bytes. For a 5 MiB file, the tail window is bytes 1 MiB to
                // 5 MiB and overlaps the head.
                file.Seek(-System.Math.Min(file.Length, buffer.Length), SeekOrigin.End);
                read = file.ReadAtLeast(buffer, buffer.Length, throwOnEndOfStream: false);
                s = buffer.AsSpan(0, read);
                if (IsProtected(s))
                    return Describe(s);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null; // unreadable right now - let conversion produce its own error
        }
        return null;
    }

    /// <summary>
    /// This is a plain byte search with no box parsing. It matches "sinf" together with an
    /// encrypted or store sample-entry tag, or "drms" together with "stsd".
    /// </summary>
    internal static bool IsProtected(System.ReadOnlySpan<byte> s) =>
        (s.IndexOf("sinf"u8) >= 0 && (s.IndexOf("encv"u8) >= 0 || s.IndexOf("enca"u8) >= 0 ||
             s.IndexOf("drms"u8) >= 0 || s.IndexOf("drmi"u8) >= 0)) ||
        (s.IndexOf("drms"u8) >= 0 && s.IndexOf("stsd"u8) >= 0);

    /// <summary>
    /// Store markers take precedence, so a file that has both kinds of tag is reported as a store
    /// purchase.
    /// </summary>
    internal static string Describe(System.ReadOnlySpan<byte> s)
    {
        if (s.IndexOf("drms"u8) >= 0 || s.IndexOf("drmi"u8) >= 0)
            return "It is a protected purchase from a media store (FairPlay DRM).";
        return "Its video or audio is stored encrypted (DRM).";
    }
}
