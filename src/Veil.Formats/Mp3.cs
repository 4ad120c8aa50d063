/*
 * Recognises MP3 data by its header, splits it into leading ID3v2 tags, the sound, and trailing
 * Lyrics3, APE and ID3v1 blocks, then reports or strips the metadata found there. Parse locates
 * every block and gathers ID3v2 frames through Frames, while Lookup, CatOf and Text turn each
 * frame into a label, category and readable value. Read feeds these into the report. Clean checks
 * the same categories against the plan and rebuilds the file from the kept frames, the unchanged
 * sound bytes and whichever trailing blocks survive. Both public methods call Parse afresh, so
 * nothing is shared between calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Veil.Core;

namespace Veil.Formats
{
    public sealed class Mp3 : ByteHandler
    {
        public override string Format => "MP3";
        public override FileKind Kind => FileKind.Audio;

        /// <summary>
        /// Matches either an ID3v2 tag or an MPEG frame sync: 0xFF, then a byte whose top three
        /// bits are set and whose layer bits (0x06) are not both zero. Data of fewer than four
        /// bytes never matches.
        /// </summary>
        public static bool LooksLike(ReadOnlySpan<byte> d) =>
            d.Length >= 4 && (Bin.StartsWith(d, 0, "ID3")
                || (d[0] == 0xFF && (d[1] & 0xE0) == 0xE0 && (d[1] & 0x06) != 0));

        /// <summary>
        /// Each entry holds a name, an offset inside the 128-byte ID3v1 block, a field width and a
        /// category. The fields run back to back after the three-byte TAG marker, so Title covers
        /// bytes 3 to 32.
        /// </summary>
        static readonly (string, int, int, Cat)[] V1Fields =
        [
            ("Title", 3, 30, Cat.Technical), ("Artist", 33, 30, Cat.Author),
            ("Album", 63, 30, Cat.Technical), ("Year", 93, 4, Cat.DateTaken),
            ("Comment", 97, 30, Cat.Comment),
        ];

        /// <summary>
        /// Joins four 7-bit groups into one 28-bit value and ignores each byte's top bit; for
        /// example 00 00 02 2C gives 2 × 128 + 44 = 300.
        /// </summary>
        static int Synchsafe(ReadOnlySpan<byte> b) =>
            ((b[0] & 0x7F) << 21) | ((b[1] & 0x7F) << 14) | ((b[2] & 0x7F) << 7) | (b[3] & 0x7F);

        /// <summary>
        /// Holds the file offsets found by Parse, where -1 marks an absent trailing block.
        /// AudioStart and AudioEnd bound the bytes between the last leading tag and the first
        /// trailing block.
        /// </summary>
        sealed class Layout
        {
            public int AudioStart, AudioEnd, Version;
            public bool V2Broken;
            public List<Frame> Frames = [];
            public int V1 = -1, Ape = -1, Ape2 = -1, Lyrics = -1;
            public int ApeLength, LyricsLength;
        }

        /// <summary>
        /// Raw holds the whole frame with its header, so Clean can write it back unchanged;
        /// HeaderLength tells Text where the value starts.
        /// </summary>
        sealed record Frame(string Id, byte[] Raw, int HeaderLength);

        static Layout Parse(byte[] d)
        {
            var l = new Layout { AudioEnd = d.Length };
            int p = 0;
            // Any number of ID3v2 tags at the start.
            while (p + 10 <= d.Length && Bin.StartsWith(d, p, "ID3") && d[p + 3] != 0xFF)
            {
                // Byte 3 is the major version and byte 5 the flags. A version byte of 0xFF ends
                // the loop instead of being read as a tag.
                int ver = d[p + 3], flags = d[p + 5];
                int size = Synchsafe(d.AsSpan(p + 6, 4));
                // Flag 0x10 adds a 10-byte footer, so a tag with body size 300 and a footer spans
                // 10 + 300 + 10 = 320 bytes.
                int footer = (flags & 0x10) != 0 ? 10 : 0;
                int total = 10 + size + footer;
                if (p + total > d.Length)
                    throw new VeilException("The file is cut short: its tag runs past its end.");
                if (p == 0) l.Version = ver;
                // a later tag joins the first one's frames; one of another version cannot, so it is read as damaged
                if (ver != l.Version) l.V2Broken = true;
                else
                {
                    // An index error while walking the frames marks the block damaged and drops
                    // every frame gathered so far, including those of earlier tags.
                    try { Frames(d.AsSpan(p + 10, size), ver, flags, l); }
                    catch (Exception e) when (e is ArgumentOutOfRangeException or IndexOutOfRangeException)
                    { l.V2Broken = true; l.Frames.Clear(); }
                }
                p += total;
            }
            // Trailing blocks are peeled off from the end inward: ID3v1 is last, an APE tag before
            // it, then Lyrics3. Each check also keeps a block from reaching back into the leading
            // tags.
            l.AudioStart = p;
            int end = d.Length;
            if (end - p >= 128 && Bin.StartsWith(d, end - 128, "TAG"))
            { l.V1 = end - 128; end -= 128; }
            if (end - p >= 32 && Bin.StartsWith(d, end - 32, "APETAGEX"))
            {
                // The field at footer offset 12 is the APE tag size, which counts the footer but
                // not the header, so flag bit 31 adds the 32-byte header.
                uint n = Bin.U32(d, end - 32 + 12, false);
                bool hasHeader = (Bin.U32(d, end - 32 + 20, false) & 0x80000000u) != 0;
                int apeLength = (int)n + (hasHeader ? 32 : 0);
                // A length under 32, or one reaching before AudioStart, leaves the bytes counted
                // as sound.
                if (apeLength >= 32 && end - apeLength >= p)
                { l.Ape = end - apeLength; l.ApeLength = apeLength; end -= apeLength; }
            }
            // Lyrics3 v2 ends with a six-digit ASCII length and the nine-byte LYRICS200 marker.
            // The length excludes those 15 bytes, so 000100 gives a 115-byte block.
            if (end - p >= 15 && Bin.StartsWith(d, end - 9, "LYRICS200")
                && int.TryParse(Bin.Ascii(d.AsSpan(end - 15, 6)), out int lz) && end - 15 - lz >= p)
            { l.Lyrics = end - 15 - lz; l.LyricsLength = lz + 15; end = l.Lyrics; }
            l.AudioEnd = end;
            // A file made only of tags, or one whose trailing blocks meet the leading ones, is
            // rejected.
            if (l.AudioEnd <= l.AudioStart) throw new VeilException("The file holds no sound.");
            return l;
        }

        /// <summary>
        /// Appends one tag body's frames to l.Frames and stops at the first zero byte, where
        /// padding begins. An unsupported version or a malformed frame marks the block damaged and
        /// returns, but frames already added are kept.
        /// </summary>
        static void Frames(ReadOnlySpan<byte> body, int version, int flags, Layout l)
        {
            if (version is < 2 or > 4) { l.V2Broken = true; return; }
            var b = body.ToArray();
            // Unsynchronisation placed a zero after each 0xFF. Removing it, so that FF 00 E0
            // becomes FF E0, restores the real frame bytes before any size is read.
            if ((flags & 0x80) != 0 && version < 4)
            {   // whole-tag unsynchronisation: undo it
                var ms = new MemoryStream();
                for (int i = 0; i < b.Length; i++)
                {
                    ms.WriteByte(b[i]);
                    if (b[i] == 0xFF && i + 1 < b.Length && b[i + 1] == 0) i++;
                }
                b = ms.ToArray();
            }
            int p = 0;
            // Skips the extended header. In version 4 its synchsafe size counts itself, while in
            // version 3 the size excludes its own four bytes, hence the added 4.
            if ((flags & 0x40) != 0 && version >= 3)
                p = version == 4 ? Synchsafe(b.AsSpan(0, 4)) : (int)(4 + Bin.U32(b, 0, true));
            // Version 2.2 frames have a 3-byte ID and a 3-byte size. Later versions use a 4-byte
            // ID, a 4-byte size and 2 flag bytes.
            int hdr = version == 2 ? 6 : 10;
            while (p + hdr <= b.Length && b[p] != 0)
            {
                string id = Bin.Ascii(b.AsSpan(p, version == 2 ? 3 : 4));
                int sz = version switch
                {
                    2 => (b[p + 3] << 16) | (b[p + 4] << 8) | b[p + 5],
                    4 => Synchsafe(b.AsSpan(p + 4, 4)),
                    _ => (int)Bin.U32(b, p + 4, true),
                };
                // Accepting only uppercase letters and digits in an ID stops the walk once a bad
                // size has led it off a frame boundary.
                if (sz < 0 || p + hdr + sz > b.Length || !id.All(c => c is >= 'A' and <= 'Z' or >= '0' and <= '9'))
                { l.V2Broken = true; return; }
                l.Frames.Add(new Frame(id, b.AsSpan(p, hdr + sz).ToArray(), hdr));
                p += hdr + sz;
            }
        }

        static (string, Cat) Lookup(Frame f)
        {
            string id = f.Id;
            // Three-letter IDs are renamed to their four-letter forms so one table serves every
            // version. An unlisted one gets a ? prefix that no case matches, so it reaches the
            // default, which still shows the original ID.
            if (id.Length == 3) // ID3v2.2 frame IDs
                id = id switch
                {
                    "TT2" => "TIT2", "TP1" => "TPE1", "TAL" => "TALB", "COM" => "COMM",
                    "TEN" => "TENC", "TSS" => "TSSE", "TCR" => "TCOP", "TYE" => "TYER",
                    "PIC" => "APIC", "TRK" => "TRCK", "TCO" => "TCON", "TP2" => "TPE2",
                    "TCM" => "TCOM", "ULT" => "USLT", _ => "?" + id,
                };
            return id switch
            {
                "TIT2" => ("Title", Cat.Technical),
                "TALB" => ("Album", Cat.Technical),
                "TRCK" => ("Track number", Cat.Technical),
                "TPOS" => ("Disc number", Cat.Technical),
                "TCON" => ("Genre", Cat.Technical),
                "APIC" => ("Cover picture", Cat.Technical),
                "USLT" or "SYLT" => ("Lyrics", Cat.Technical),
                "TBPM" or "TKEY" or "TLEN" or "TIT1" or "TIT3" or "TCMP" or "TFLT" or "TMED" or "TLAN"
                    or "TSRC" or "MCDI" or "RVA2" or "RVAD" or "EQU2" or "EQUA" or "CHAP" or "CTOC"
                    or "TSOA" or "TSOP" or "TSOT" or "TSO2" or "TSOC" or "TMOO" or "TSST" or "ETCO"
                    or "MLLT" or "SEEK" => ("Details of the recording", Cat.Technical),
                "TPE1" or "TPE2" or "TPE3" or "TPE4" or "TCOM" or "TEXT" or "TOLY" or "TOPE"
                    or "TIPL" or "TMCL" or "IPLS" or "TPUB" or "TRSO" => ("Artist or author", Cat.Author),
                "TCOP" or "WCOP" or "USER" or "TPRO" => ("Copyright", Cat.Copyright),
                "TOWN" or "OWNE" or "POPM" => ("Owner", Cat.Owner),
                "COMM" => ("Comment", Cat.Comment),
                "TSSE" or "TENC" => ("Software", Cat.Software),
                "TDRC" or "TYER" or "TDAT" or "TIME" or "TDOR" or "TDRL" or "TORY" or "TRDA" => ("Date", Cat.DateTaken),
                "TDTG" or "TDEN" => ("Date tagged", Cat.DateOther),
                "TXXX" => ("Custom text", Cat.Other),
                _ => ("Tag " + f.Id, Cat.Other),
            };
        }

        /// <summary>
        /// The first byte names the encoding: 0 Latin-1, 1 UTF-16 with a byte-order mark, 2 UTF-16
        /// big-endian, 3 UTF-8. Any other value is read as Latin-1.
        /// </summary>
        static string Decode(ReadOnlySpan<byte> v)
        {
            if (v.Length == 0) return "";
            Encoding enc = v[0] switch { 1 => Encoding.Unicode, 2 => Encoding.BigEndianUnicode, 3 => Encoding.UTF8, _ => Encoding.Latin1 };
            var rest = v[1..];
            // For encoding 1, FE FF switches to big-endian, while FF FE is only stripped; text
            // with no mark is read little-endian.
            if (v[0] == 1 && rest.Length >= 2)
            {
                if (rest[0] == 0xFE && rest[1] == 0xFF) { enc = Encoding.BigEndianUnicode; rest = rest[2..]; }
                else if (rest[0] == 0xFF && rest[1] == 0xFE) rest = rest[2..];
            }
            // Zero bytes become spaces so that values separated by them stay apart when shown.
            return enc.GetString(rest).Replace('\0', ' ').Trim();
        }

        static string Text(Frame f)
        {
            var v = f.Raw.AsSpan(f.HeaderLength);
            string id = f.Id;
            if (id is "APIC" or "PIC") return "Picture, " + Fmt.Size(v.Length);
            // Text frames are decoded only when the first byte is a known encoding; any other
            // value falls through to the blob form.
            if (id.StartsWith('T') && v.Length > 0 && v[0] <= 3) return Decode(v);
            if ((id is "COMM" or "COM" or "USLT" or "ULT") && v.Length > 4 && v[0] <= 3)
            {   // encoding + language + description + text
                // Drops the three language bytes but keeps the encoding byte in front, so a
                // 20-byte value yields a 17-byte buffer holding the encoding and then bytes 4 to
                // 19. The zero between description and text becomes a space in Decode.
                var j = new byte[v.Length - 3];
                j[0] = v[0];
                v[4..].CopyTo(j.AsSpan(1));
                return Decode(j);
            }
            if (id.StartsWith('W')) return Bin.Text(v);
            if (id is "PRIV" or "UFID" or "POPM")
            {
                // The owner string runs up to the first zero. With no zero, IndexOf gives -1, the
                // slice is empty and the whole value is shown as a blob.
                var i = v.IndexOf((byte)0);
                string o = Bin.Text(v[..Math.Max(0, i)]);
                return o.Length > 0 ? o : Bin.Blob(v);
            }
            return Bin.Blob(v);
        }

        static Cat CatOf(Frame f)
        {
            var (_, cat) = Lookup(f);
            // ReplayGain lives in TXXX frames but is not identifying.
            if (f.Id is "TXXX" or "TXX" && Text(f).Contains("replaygain", StringComparison.OrdinalIgnoreCase))
                return Cat.Technical;
            return cat;
        }

        public override void Read(byte[] d, Report r)
        {
            var l = Parse(d);
            // A damaged block is reported once as a whole, and any frames read before the damage
            // are still listed.
            if (l.V2Broken) r.Add(Cat.Other, "Tag block that cannot be read",
                "It is removed whole when anything private is removed.", "ID3v2", "", false);
            foreach (var f in l.Frames) r.Add(CatOf(f), Lookup(f).Item1, Text(f), "ID3v2", f.Id, false);
            if (l.V1 >= 0)
                foreach (var (name, off, n, cat) in V1Fields)
                {
                    // Fixed-width fields are padded with zeros or spaces, so trimming both keeps
                    // empty fields out of the report.
                    string s = Encoding.Latin1.GetString(d, l.V1 + off, n).Trim('\0', ' ');
                    if (s.Length > 0) r.Add(cat, name, s, "ID3v1", name, false);
                }
            if (l.Ape >= 0) r.Add(Cat.Other, "APE tag block",
                Bin.Blob(d.AsSpan(l.Ape, l.ApeLength)), "APE", "APETAGEX", false);
            if (l.Lyrics >= 0) r.Add(Cat.Other, "Lyrics block", Fmt.Size(l.LyricsLength), "Lyrics3", "LYRICS200", false);
        }

        public override byte[] Clean(byte[] d, Plan plan)
        {
            var l = Parse(d);
            bool changed = false;
            var o = new MemoryStream(d.Length);

            // The ID3v2 block: the frames we are keeping, or - if those are all of them
            // and no damaged tag block has to go - the original bytes.
            var keep = l.Frames.Where(f => !plan.Removes(CatOf(f))).ToList();
            // When the block is damaged, a plan that removes Other or Gps forces a rewrite, which
            // drops the unreadable remainder.
            bool v2Edited = l.V2Broken && (plan.Removes(Cat.Other) || plan.Removes(Cat.Gps));
            if (keep.Count != l.Frames.Count || v2Edited)
            {
                changed = true;
                // With no frames kept, no ID3v2 tag is written. Otherwise one tag replaces all the
                // leading tags, with zero flags, since the kept frames are already free of
                // unsynchronisation and no extended header or footer is written. The size is
                // synchsafe, so 300 becomes 00 00 02 2C.
                if (keep.Count > 0)
                {
                    int size = keep.Sum(f => f.Raw.Length);
                    o.Write("ID3"u8); o.Write([(byte)l.Version, 0, 0,
                        (byte)((size >> 21) & 0x7F), (byte)((size >> 14) & 0x7F),
                        (byte)((size >> 7) & 0x7F), (byte)(size & 0x7F)]);
                    foreach (var f in keep) o.Write(f.Raw);
                }
            }
            else o.Write(d, 0, l.AudioStart);
            o.Write(d, l.AudioStart, l.AudioEnd - l.AudioStart);

            // The tag blocks after the sound, in the order they run through the file.
            foreach (var (p, n, kind) in new[] { (l.Lyrics, l.LyricsLength, 0), (l.Ape, l.ApeLength, 1), (l.V1, 128, 2) }
                .Where(x => x.Item1 >= 0).OrderBy(x => x.Item1))
            {
                // Blocks arrive sorted by offset, so they are written back in file order. APE and
                // Lyrics3 are kept or dropped whole, decided by the Other category alone.
                if (kind < 2)  // APE and Lyrics3 are tag blocks
                {
                    if (plan.Removes(Cat.Other)) changed = true; else o.Write(d, p, n);
                    continue;
                }
                // ID3v1 is edited on a copy. Each field whose category the plan removes is zeroed,
                // and this counts as a change only if the field held something besides zeros and
                // spaces.
                var v1 = d.AsSpan(p, 128).ToArray();
                foreach (var (_, off, len, cat) in V1Fields)
                    if (plan.Removes(cat) && v1.AsSpan(off, len).IndexOfAnyExcept((byte)0, (byte)0x20) >= 0)
                    { Array.Clear(v1, off, len); changed = true; }
                // All 128 bytes are dropped when Technical is removed or when bytes 3 to 126 are
                // blank after clearing; the last byte is not checked. A block that was already
                // blank is therefore dropped too and counts as a change.
                if (plan.Removes(Cat.Technical) || v1.AsSpan(3, 124).IndexOfAnyExcept((byte)0, (byte)0x20) < 0)
                    changed = true; else o.Write(v1);
            }

            // When nothing changed, the input array itself is returned rather than a copy.
            return changed ? o.ToArray() : d;
        }
    }
}
