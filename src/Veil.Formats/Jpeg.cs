using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// JPEG. The format is a chain of segments, each carrying one kind of data, and everything that is not
/// image data lives in one of the higher numbered segments (APP1..APP15 and COM). Those are easy to
/// recognise by the text they begin with, so the work is spotting what a segment contains rather than
/// understanding the picture itself.
///
/// MPO, the format phones use for 3D and HDR photographs, is the same file with more than one picture
/// glued on the end. The extra pictures sit behind this one's own end marker and carry their own
/// metadata, which is where hidden depth data and sound live. They are announced by an MPF segment, so
/// reading keeps following the announced pictures rather than only the first.
///
/// Re-encoding the pictures has an obvious appeal: it would discard everything this handler cannot
/// name, now or later. It is not acceptable. A camera's file is what its owner photographed, and a
/// tool that redraws it changes pixels the photographer never saw, so the only thing that guarantees
/// the pixels survive is leaving them alone. The work here is removing segments, never redrawing.
/// </summary>
public sealed class Jpeg : ByteHandler
{
    public override string Format => "JPEG";
    public override FileKind Kind => FileKind.Photo;
    public override bool CanEdit => true;

    /// <summary>
    /// Only the first three bytes are tested, but at least four are required, so a two- or
    /// three-byte file is never taken for a JPEG.
    /// </summary>
    public static bool LooksLike(ReadOnlySpan<byte> d)
        => d.Length >= 4 && d[0] == 0xFF && d[1] == 0xD8 && d[2] == 0xFF;

    private const string ExifHeader = "Exif\0\0";
    private const string IccHeader = "ICC_PROFILE\0";
    private const string MpfHeader = "MPF\0";

    /// <summary>How a segment is described from its marker and the first bytes of its data.</summary>
    private enum What
    {
        Structural, Jfxx, Exif, Xmp, XmpExtension, Icc, Mpf, Photoshop, Comment, Credentials, GainMap,
        Quality, Other,
    }

    /// <summary>One segment: its marker, where it starts (at the 0xFF) and its whole length.</summary>
    private sealed record Seg(byte Marker, int Start, int Length)
    {
        /// <summary>
        /// Start is at the 0xFF, and the marker and the two length bytes come before the data. A
        /// length field of 16 gives Length 18, DataStart = Start + 4 and DataLength 14.
        /// </summary>
        public int DataStart => Start + 4;
        public int DataLength => Length - 4;
    }

    /// <summary>The segments before the picture data, where the picture data starts and where it ends.</summary>
    private sealed class Layout
    {
        public int Scan;
        public int End;
        public List<Seg> Segments = new();
    }

    /// <summary>A further picture announced in the index: its number there, its place and its length.</summary>
    private sealed record Extra(int Index, int Start, int Length);

    /// <summary>
    /// Lay out the segments in the bytes from <paramref name="from"/>, up to — but not including —
    /// <paramref name="limit"/>. Both the main picture and the pictures following it on an MPO share a
    /// body with the same layout, so <see cref="Parse"/> serves for either; only where it stops differs.
    /// </summary>
    private static Layout Parse(byte[] d, int from, int limit)
    {
        // from is the first byte of this picture. For a further MPO picture it is the start
        // announced in the index, so the same checks apply to every picture.
        if (limit - from < 4 || d[from] != 0xFF || d[from + 1] != 0xD8)
            throw new VeilException("This is not a JPEG picture, whatever its name says.");
        var lay = new Layout();
        int p = from + 2;
        while (true)
        {
            if (p + 4 > limit)
                throw new VeilException("The file is cut short: it ends before the picture begins.");
            if (d[p] != 0xFF) throw new VeilException("The file is damaged: its segments do not follow one another.");
            byte m = d[p + 1];
            // 0xFF fill bytes may come before a marker. Stepping one byte lets the next 0xFF be
            // read as a marker start.
            if (m == 0xFF) { p += 1; continue; }
            if (m is >= 0xD0 and <= 0xD7 or 0x01) { p += 2; continue; }   // no length, no content
            int len = (d[p + 2] << 8) | d[p + 3];
            // The length field counts its own two bytes, so a value under 2 cannot occur. A value
            // that runs past limit would make later reads leave the picture.
            if (len < 2 || p + 2 + len > limit)
                throw new VeilException("The file is cut short or damaged: a segment runs past its end.");
            // The scan header is not added to Segments. Scan points at its 0xFF, so copying from
            // Scan in Clean brings that header along unchanged.
            if (m == 0xDA) { lay.Scan = p; break; }                        // picture data runs from here to the end
            lay.Segments.Add(new Seg(m, p, len + 2));
            p += 2 + len;
        }
        int q = lay.Scan;
        do
        {
            // Skips the scan header by its own length, so its bytes are never searched for
            // markers.
            int skip = (d[q + 2] << 8) | d[q + 3];
            q += 2 + skip;
            // Picture data is made of entropy-coded bytes: a 0xFF followed by anything but 0 or 0xFF is a
            // marker of the kind the compressor uses to delimit restart intervals and the end of the scan.
            while (true)
            {
                int ff = Array.IndexOf(d, (byte)0xFF, q, limit - q);
                if (ff < 0 || ff + 1 >= limit) throw new VeilException("The file is cut short: the picture has no end.");
                byte b = d[ff + 1];
                // 0xFF 0x00 is a stuffed data byte, and RST0..RST7 sit inside the data. A
                // following 0xFF steps by only one byte so that it can itself begin the next
                // marker.
                if (b is 0 or (>= 0xD0 and <= 0xD7) or 0xFF) { q = ff + (b == 0xFF ? 1 : 2); continue; }
                q = ff;
                break;
            }
            // End is just past the end-of-image marker, so l.End - l.Scan covers the whole scan
            // and its end marker.
            if (d[q + 1] == 0xD9) { lay.End = q + 2; return lay; }
            // An ordinary segment inside the scan (a second scan of a progressive picture, say).
            while (d[q + 1] != 0xDA)
            {
                // The check comes before the length bytes are read, so a segment cut off at limit
                // throws rather than reading the next picture's bytes.
                if (q + 4 > limit) throw new VeilException("The file is cut short: the picture has no end.");
                int l = (d[q + 2] << 8) | d[q + 3];
                q += 2 + l;
                if (q + 4 > limit || d[q] != 0xFF)
                    throw new VeilException("The file is damaged inside the picture data.");
                if (d[q + 1] == 0xD9) { lay.End = q + 2; return lay; }
            }
        } while (q + 4 <= limit);
        throw new VeilException("The file is cut short: the picture has no end.");
    }

    private static What Classify(byte[] d, Seg s)
    {
        // A match also requires the data to be at least as long as the header, so Payload never
        // gets a negative length.
        bool Is(string head) => Bin.StartsWith(d, s.DataStart, head) && s.DataLength >= head.Length;
        switch (s.Marker)
        {
            // A JFIF APP0 is Structural and always copied. Only its JFXX preview form can be
            // removed.
            case 0xE0: return Is("JFXX\0") ? What.Jfxx : What.Structural;   // JFIF
            case 0xE1:
                if (Is(ExifHeader)) return What.Exif;
                if (Is(Xmp.JpegHeader)) return What.Xmp;
                if (Is(Xmp.JpegExtension)) return What.XmpExtension;
                return What.Other;
            case 0xE2:
                if (Is(IccHeader)) return What.Icc;
                if (Is(MpfHeader)) return What.Mpf;
                if (Is("urn:iso:std:iso:ts:21496:-1\0")) return What.GainMap;
                return What.Other;
            case 0xEB: return What.Credentials;                             // C2PA content credentials
            case 0xEC: return Is("Ducky") ? What.Quality : What.Other;
            case 0xED: return Is(Irb.JpegHeader) ? What.Photoshop : What.Other;
            // Structural segments map to no category in WriteHead, so the plan can never remove
            // them.
            case 0xEE: return What.Structural;                              // Adobe application marker
            case 0xFE: return What.Comment;
        }
        // Markers outside APP0..APP15 that were not matched above (tables, frame headers) are
        // Structural. Unrecognised application segments are Other.
        return s.Marker is >= 0xE0 and <= 0xEF ? What.Other : What.Structural;
    }

    private static byte[] Payload(byte[] d, Seg s, string header)
        => d.AsSpan(s.DataStart + header.Length, s.DataLength - header.Length).ToArray();

    /// <summary>
    /// len counts the two length bytes, the header and the payload. A 1000-byte EXIF payload gives
    /// 2 + 6 + 1000 = 1008, in a 1010-byte segment.
    /// </summary>
    private static byte[] Segment(byte marker, string header, ReadOnlySpan<byte> payload, string what)
    {
        int len = 2 + header.Length + payload.Length;
        if (len > 0xFFFF) throw new VeilException("The " + what + " block would be too large to fit in a JPEG picture.");
        var o = new byte[2 + len];
        o[0] = 0xFF; o[1] = marker; o[2] = (byte)(len >> 8); o[3] = (byte)len;
        Bin.Ascii(header).CopyTo(o, 4);
        payload.CopyTo(o.AsSpan(4 + header.Length));
        return o;
    }

    /// <summary>
    /// The further pictures listed in one image's index: each one's place in the file, counted as an
    /// offset from the index rather than from the start. Entry 0 is the image being indexed.
    /// MPF is its own little TIFF, inside a JPEG segment.
    /// </summary>
    private static List<Extra> Extras(byte[] d, Seg mpf, out int header, out int entries, out bool be)
    {
        var res = new List<Extra>();
        // Skips "MPF\0". Every offset in the index counts from this byte, not from the start of
        // the file.
        header = mpf.DataStart + 4;
        entries = 0;
        be = false;
        try
        {
            var t = d.AsSpan(header, mpf.DataLength - 4);
            if (t.Length < 8) return res;
            // "MM" means big-endian and "II" little-endian. Only the first letter is tested.
            be = t[0] == 'M';
            int ifd = (int)Bin.U32(t, 4, be);
            int count = Bin.U16(t, ifd, be);
            for (int k = 0; k < count; k++)
            {
                int e = ifd + 2 + k * 12;
                if (Bin.U16(t, e, be) != 0xB002) continue;
                // The tag's count is a byte count at 16 bytes per picture, so 48 means three
                // entries.
                int n = (int)Bin.U32(t, e + 4, be) / 16;
                entries = (int)Bin.U32(t, e + 8, be);
                for (int j = 0; j < n; j++)
                {
                    int length = (int)Bin.U32(t, entries + j * 16 + 4, be);
                    int offset = (int)Bin.U32(t, entries + j * 16 + 8, be);
                    // Entry 0 is this picture itself. Entries with no offset, with a length too
                    // small for a JPEG start, or running past the file are skipped. The sum is
                    // taken as long so that large values cannot wrap.
                    if (j == 0 || offset <= 0 || length <= 4 || (long)header + offset + length > d.Length) continue;
                    res.Add(new Extra(j, header + offset, length));
                }
            }
        }
        catch (Exception ex) when (ex is ArgumentOutOfRangeException or IndexOutOfRangeException) { res.Clear(); }
        return res;
    }

    public override void Read(byte[] d, Report r)
    {
        var lay = Parse(d, 0, d.Length);
        var extras = ReadSegments(d, lay, r, "");
        int at = lay.End;
        int no = 1;
        // Only pictures after the main picture's end are followed. Sorting lets each gap between
        // them be reported in file order.
        foreach (var e in extras.Where(x => x.Start >= lay.End).OrderBy(x => x.Start))
        {
            if (e.Start > at) Trailer(d, at, e.Start - at, r);
            no++;
            try
            {
                var pic = Parse(d, e.Start, e.Start + e.Length);
                r.Add(Cat.Structural, $"Picture {no} in this file",
                    Fmt.Size(e.Length) + ": phones add these for HDR, depth or a larger preview", "JPEG", "MPF image");
                ReadSegments(d, pic, r, $"Picture {no}: ");
            }
            catch (VeilException)
            {
                r.Add(Cat.Structural, $"Picture {no} in this file", Fmt.Size(e.Length), "JPEG", "MPF image");
            }
            // Max keeps at from moving backwards when announced pictures overlap.
            at = Math.Max(at, e.Start + e.Length);
        }
        if (at < d.Length) Trailer(d, at, d.Length - at, r);
    }

    private static void Trailer(byte[] d, int at, int length, Report r)
    {
        var t = d.AsSpan(at, length);
        // A gap holding only zeros is padding and is not reported. CleanTrailer likewise always
        // keeps it.
        if (t.IndexOfAnyExcept((byte)0) < 0) return;
        // An "ftyp" box near the start marks an ISO media file, as in a motion photo.
        bool video = Bin.IndexOf(t[..Math.Min(length, 64)], "ftyp"u8) >= 0;
        r.Add(Cat.Trailer, "Extra data after the picture",
            video ? Fmt.Size(length) + ": a hidden video clip (a \"motion photo\"), which can include sound" : Bin.Blob(t),
            "JPEG", "trailer");
    }

    private static List<Extra> ReadSegments(byte[] d, Layout lay, Report r, string prefix)
    {
        var extras = new List<Extra>();
        bool gotExif = false, gotIcc = false;
        long hiddenXmp = 0;
        foreach (var s in lay.Segments)
        {
            var body = d.AsSpan(s.DataStart, s.DataLength);
            switch (Classify(d, s))
            {
                case What.Exif:
                    // Only the first EXIF block is read. For later pictures the main picture's
                    // thumbnail is put back, so their previews do not replace it.
                    if (!gotExif) { gotExif = true; var keep = r.Thumbnail; Exif.Read(Payload(d, s, ExifHeader), r, prefix + "EXIF"); if (prefix.Length > 0) r.Thumbnail = keep; }
                    else r.Add(Cat.Other, "A further EXIF block", Fmt.Size(s.DataLength), prefix + "JPEG", "APP1");
                    break;
                case What.Xmp:
                    try { Xmp.Read(Payload(d, s, Xmp.JpegHeader), r, prefix + "XMP"); }
                    catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(s.DataLength), prefix + "XMP"); }
                    break;
                case What.XmpExtension: hiddenXmp += s.DataLength; break;
                case What.Icc:
                    // After the 12-byte ICC header come a chunk number and a chunk count, so the
                    // profile proper starts at byte 14.
                    if (!gotIcc) { gotIcc = true; r.Add(Cat.Colour, "Colour profile", body.Length > 14 ? Icc.Name(body[14..]) : "Colour profile", prefix + "JPEG", "APP2 ICC_PROFILE"); }
                    break;
                case What.Photoshop:
                    try { Irb.Read(Payload(d, s, Irb.JpegHeader), r); }
                    catch (VeilException) { r.Add(Cat.Other, "Photoshop block that cannot be read", Fmt.Size(s.DataLength), prefix + "Photoshop"); }
                    break;
                case What.Comment: r.Add(Cat.Comment, "Comment", Bin.Text(body), prefix + "JPEG", "COM"); break;
                case What.Jfxx: r.Add(Cat.Thumbnail, "Preview picture (old style)", Fmt.Size(s.DataLength), prefix + "JPEG", "APP0 JFXX"); break;
                case What.Credentials: r.Add(Cat.History, "Content credentials", Fmt.Size(s.DataLength) + ": a signed record of how the picture was made and edited", prefix + "JPEG", "APP11"); break;
                case What.GainMap: r.Add(Cat.Colour, "HDR gain map details", Fmt.Size(s.DataLength), prefix + "JPEG", "APP2"); break;
                case What.Quality: r.Add(Cat.Technical, "Saved-quality note", Fmt.Size(s.DataLength), prefix + "JPEG", "APP12 Ducky"); break;
                case What.Mpf:
                    // Only the main picture's index is followed. A later picture's index is
                    // reported but lists no further pictures.
                    if (prefix.Length == 0) extras = Extras(d, s, out _, out _, out _);
                    // The count adds one for the picture that holds the index.
                    r.Add(Cat.Structural, "Index of further pictures in this file", Fmt.Count(extras.Count + 1, "picture", "pictures"), prefix + "JPEG", "APP2 MPF");
                    break;
                case What.Other:
                    r.Add(Cat.Other, $"Application block {s.Marker - 0xE0}", Bin.Blob(body), prefix + "JPEG", $"APP{s.Marker - 0xE0}");
                    break;
            }
        }
        if (hiddenXmp > 0)
            r.Add(Cat.Other, "Extended XMP", Fmt.Size(hiddenXmp) + ": overflow of the XMP block, used for large hidden items such as depth maps and sound",
                prefix + "XMP", "APP1 extension");
        return extras;
    }

    public override byte[] Clean(byte[] d, Plan plan)
    {
        var l = Parse(d, 0, d.Length);
        var ms = new MemoryStream(d.Length);
        // The head is rewritten, while the picture data from the scan header to the end marker is
        // copied byte for byte.
        bool changed = WriteHead(d, l, plan, ms, main: true, out int mpfOut, out var mpf);
        ms.Write(d, l.Scan, l.End - l.Scan);
        // The further pictures are copied the same way, with their own head treated the same way — so
        // their Exif and their XMP are cleaned too — and their picture data left untouched. Their place
        // in the file changes, so the index in the main picture is rewritten to point at them again.
        var parts = mpf is null ? new List<Extra>() : Extras(d, mpf, out _, out _, out _).Where(x => x.Start >= l.End).OrderBy(x => x.Start).ToList();
        var at = new List<(int Index, long Start, long Length)>();
        int from = l.End;
        foreach (var e in parts)
        {
            // A picture that starts inside one already written is skipped, so no bytes are written
            // twice.
            if (e.Start < from) continue;
            if (CleanTrailer(d, ms, from, e.Start - from, plan)) changed = true;
            long start = ms.Position;
            try
            {
                var pic = Parse(d, e.Start, e.Start + e.Length);
                if (WriteHead(d, pic, plan, ms, main: false, out _, out _)) changed = true;
                ms.Write(d, pic.Scan, e.Start + e.Length - pic.Scan);
            }
            catch (VeilException)
            {
                // A picture that cannot be laid out is copied whole, after discarding whatever
                // part of its head was written.
                ms.Position = start; ms.SetLength(start); ms.Write(d, e.Start, e.Length);
            }
            at.Add((e.Index, start, ms.Position - start));
            from = e.Start + e.Length;
        }
        if (CleanTrailer(d, ms, from, d.Length - from, plan)) changed = true;
        // Returning the very input array tells the caller that nothing changed.
        if (!changed) return d;

        var bytes = ms.ToArray();
        if (mpf is not null && mpfOut >= 0)
        {
            // The index segment is always copied unchanged, so its entry table sits at the same
            // offset from its header in the output.
            Extras(d, mpf, out _, out int entries, out bool be);
            // The four bytes of marker and length and the four of "MPF\0" come before the offsets'
            // base.
            int headerOut = mpfOut + 4 + 4;
            foreach (var (index, start, length) in at)
            {
                int entry = headerOut + entries + index * 16;
                Bin.W32(bytes, entry + 4, (uint)length, be);
                // Offsets are written relative to the index header, as they are read. A picture
                // now written at 5000, with its base at 40, is stored as 4960.
                Bin.W32(bytes, entry + 8, (uint)(start - headerOut), be);
            }
            // And the main picture itself, in case everything else was removed from the file.
            if (entries > 0)
                Bin.W32(bytes, headerOut + entries + 4, (uint)(at.Count > 0 ? at[0].Start : bytes.Length), be);
        }
        return bytes;
    }

    /// <summary>
    /// Everything between pictures: left out when trailing data is being removed and it holds anything
    /// but zeros. Says whether it was left out.
    /// </summary>
    private static bool CleanTrailer(byte[] d, MemoryStream ms, int at, int length, Plan plan)
    {
        if (length <= 0) return false;
        // Trailing data is dropped only when it holds something other than zeros.
        if (plan.Removes(Cat.Trailer) && d.AsSpan(at, length).IndexOfAnyExcept((byte)0) >= 0) return true;
        ms.Write(d, at, length);
        return false;
    }

    /// <summary>
    /// The head of one picture: everything up to its picture data, with EXIF, XMP and the rest taken
    /// out as asked. The first picture may be given edits, which replace what the plan says about EXIF
    /// and XMP — the pictures after it never are.
    /// </summary>
    private static bool WriteHead(byte[] d, Layout l, Plan plan, MemoryStream ms, bool main, out int mpfOut, out Seg? mpf)
    {
        mpfOut = -1; mpf = null;
        bool changed = false, inserted = false;
        // Edits apply only to the main picture, and only when there are any.
        bool special = main && plan.Edits is { Any: true };
        // Without an EXIF block a new one has to be inserted for the edits.
        bool hadExif = l.Segments.Any(s => Classify(d, s) == What.Exif);

        // The start marker and the length of the segment that follows it.
        ms.Write(d, l.Segments.Count > 0 ? l.Segments[0].Start - 2 : l.Scan - 2, 2);
        int position = 0;
        foreach (var s in l.Segments)
        {
            var w = Classify(d, s);
            // The new block goes before the first segment, or after a leading APP0 so that JFIF
            // stays first.
            if (special && !hadExif && !inserted && (position != 0 || s.Marker != 0xE0)) { inserted = true; InsertEdited(); }
            position++;
            switch (w)
            {
                case What.Exif:
                {
                    // Only the first EXIF block is cleaned or replaced. Later ones are dropped
                    // when Other is removed and otherwise copied.
                    if (!inserted)
                    {
                        inserted = true;
                        var was = Payload(d, s, ExifHeader);
                        byte[]? now = Exif.Clean(was, main ? plan : WithoutEdits(plan));
                        // Only the very input array counts as unchanged. A null result drops the
                        // block.
                        if (now == was) goto default;
                        changed = true;
                        if (now is not null) ms.Write(Segment(0xE1, ExifHeader, now, "EXIF"));
                        continue;
                    }
                    if (plan.Removes(Cat.Other)) { changed = true; continue; }
                    goto default;
                }
                case What.Xmp:
                {
                    var body = Payload(d, s, Xmp.JpegHeader);
                    byte[]? newBody;
                    try { newBody = Xmp.Filter(body, plan); }
                    catch (VeilException) { newBody = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : body; }
                    if (newBody != body)
                    {
                        changed = true;
                        if (newBody is not null) ms.Write(Segment(0xE1, Xmp.JpegHeader, newBody, "XMP"));
                        continue;
                    }
                    goto default;
                }
                case What.Photoshop:
                {
                    var body = Payload(d, s, Irb.JpegHeader);
                    byte[]? newBody;
                    try { newBody = Irb.Filter(body, plan); }
                    catch (VeilException) { newBody = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : body; }
                    if (newBody != body)
                    {
                        changed = true;
                        if (newBody is not null) ms.Write(Segment(0xED, Irb.JpegHeader, newBody, "Photoshop"));
                        continue;
                    }
                    goto default;
                }
                case What.Mpf:
                    // The output position is taken before the segment is written, so mpfOut is
                    // where its marker lands.
                    if (main) { mpfOut = (int)ms.Position; mpf = s; }
                    goto default;
                default:
                {
                    Cat? gone = w switch
                    {
                        What.XmpExtension or What.Other => Cat.Other,
                        What.Icc or What.GainMap => Cat.Colour,
                        What.Comment => Cat.Comment,
                        What.Jfxx => Cat.Thumbnail,
                        What.Credentials => Cat.History,
                        What.Quality => Cat.Technical,
                        _ => null,
                    };
                    if (gone is { } c && plan.Removes(c)) { changed = true; continue; }
                    // Nothing is known about this segment: it goes as it came. What a file is allowed
                    // to carry, a future version of the format is allowed too, and keeping it is safer
                    // than guessing that it is harmless.
                    ms.Write(d, s.Start, s.Length);
                    break;
                }
            }
        }
        if (special && !hadExif && !inserted) InsertEdited();
        return changed;

        void InsertEdited()
        {
            // With no EXIF to start from, the block is built from the edits alone. A null result
            // means there is nothing to write.
            var fresh = Exif.Clean(null, plan);
            if (fresh is null) return;
            ms.Write(Segment(0xE1, ExifHeader, fresh, "EXIF"));
            changed = true;
        }
    }

    private static Plan WithoutEdits(Plan plan)
        => plan.Edits is null ? plan : new Plan { Level = plan.Level, Remove = plan.Remove, KeepOrientation = plan.KeepOrientation, KeepColour = plan.KeepColour };
}
