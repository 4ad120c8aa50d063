using System.Text;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// FLAC, read and rewritten at the level of its container: a handful of
/// length-prefixed metadata blocks followed by the sound, which is copied
/// through untouched.
///
/// What the file says about you is in the comments of the Vorbis block
/// and in its vendor string, and in the other blocks it may carry: the
/// cover picture, the cue sheet and application blocks.
/// </summary>
public sealed class Flac : ByteHandler
{
    public override string Format => "FLAC";

    public override FileKind Kind => FileKind.Audio;

    // The block types, as the format numbers them.
    private const int BlockStreamInfo = 0;
    private const int BlockPadding = 1;
    private const int BlockApplication = 2;
    private const int BlockSeekTable = 3;
    private const int BlockVorbis = 4;
    private const int BlockCueSheet = 5;
    private const int BlockPicture = 6;

    /// <summary>
    /// The four-byte marker must sit at offset 0.
    /// </summary>
    public static bool LooksLike(ReadOnlySpan<byte> d) => Bin.StartsWith(d, 0, "fLaC");

    // One record; the position of the block and the size of its data.
    private sealed record Block(int Type, int Start, int DataLength)
    {
        /// <summary>
        /// Every block has a four-byte header: one byte of last flag and type, three of length.
        /// </summary>
        public int DataStart => Start + 4;

        public int Length => DataLength + 4;
    }

    // The blocks of the file, in order, and where the sound begins. A
    // cut-short file stops somewhere this cannot follow, and is refused
    // there: better than being copied out half read.
    private static List<Block> Parse(byte[] d, out int audio)
    {
        if (!LooksLike(d)) throw new VeilException("This is not a FLAC file, whatever its name says.");

        var blocks = new List<Block>();
        // Blocks begin right after the four-byte marker.
        var at = 4;
        bool last;

        do
        {
            if (at + 4 > d.Length) throw new VeilException("The file is cut short: it ends before the sound begins.");

            // A 24-bit big-endian length, so one block's data is at most 16 777 215 bytes.
            var length = (d[at + 1] << 16) | (d[at + 2] << 8) | d[at + 3];

            // Checked before the block is recorded, so every Block lies wholly inside d.
            if (at + 4 + length > d.Length) throw new VeilException("The file is cut short: a block runs past its end.");

            // The low seven bits are the type; the high bit marks the last metadata block.
            blocks.Add(new Block(d[at] & 0x7F, at, length));

            last = (d[at] & 0x80) != 0;
            at += 4 + length;
        } while (!last);

        // The sound starts at the first byte after the last block.
        audio = at;

        // The first block is always the one describing the sound. A file
        // without one is not FLAC under a FLAC name, whatever it is.
        if (blocks.Count == 0 || blocks[0].Type != BlockStreamInfo) throw new VeilException("The file is damaged: it does not begin with a description of the sound.");

        return blocks;
    }

    // The field names Vorbis comments are keyed by, which every tagger
    // writes in its own way. Any key not listed is still someone's work.
    private static Cat CatOf(string key) => key.ToUpperInvariant() switch
    {
        "ARTIST" or "AUTHOR" or "ALBUMARTIST" or "ALBUM ARTIST" or "ORGANIZATION"
            or "COMPOSER" or "LYRICIST" or "PERFORMER" or "CONDUCTOR"
            or "PUBLISHER" or "LABEL" => Cat.Author,
        "DESCRIPTION" or "NOTES" or "COMMENT" => Cat.Comment,
        "COPYRIGHT" or "LICENSE" => Cat.Copyright,
        "ENCODING" or "ENCODEDBY" or "ENCODER" or "ENCODED-BY" or "ENCODED_BY" or "ENCODERSETTINGS" => Cat.Software,
        "ORIGINALDATE" or "DATE" or "YEAR" => Cat.DateTaken,
        "LOCATION" => Cat.Place,
        "OWNER" or "CONTACT" => Cat.Owner,
        // The channel layout of a multichannel file describes the sound.
        "WAVEFORMATEXTENSIBLE_CHANNEL_MASK" => Cat.Structural,
        // Numbers and names about the recording itself: track, disc and
        // their totals, title, album, genre, lyrics and the like.
        "LYRICS" or "TRACKNUMBER" or "TOTALTRACKS" or "COMPILATION" or "LANGUAGE"
            or "DISCTOTAL" or "TITLE" or "ALBUM" or "GENRE" or "VERSION"
            or "TRACKTOTAL" or "DISCNUMBER" or "TOTALDISCS" or "ISRC" or "BPM" => Cat.Technical,
        _ => key.StartsWith("REPLAYGAIN_", StringComparison.OrdinalIgnoreCase) ? Cat.Technical : Cat.Other
    };

    // The vendor string and every comment in a Vorbis block.
    private static (string Vendor, List<string> Comments) Vorbis(ReadOnlySpan<byte> d)
    {
        var comments = new List<string>();

        try
        {
            // Vorbis lengths are little endian, unlike the block headers. A value above
            // int.MaxValue becomes negative and makes the slice throw, which is caught below.
            var at = (int)Bin.U32(d, 0, false);
            var vendor = Encoding.UTF8.GetString(d.Slice(4, at));

            at = 4 + at;

            var n = (int)Bin.U32(d, at, false);

            at += 4;

            for (var i = 0; i < n; i++)
            {
                var len = (int)Bin.U32(d, at, false);

                // A short block makes either the read or the slice throw
                // ArgumentOutOfRangeException, and both become the one damage error.
                comments.Add(Encoding.UTF8.GetString(d.Slice(at + 4, len)));

                at += 4 + len;
            }

            return (vendor, comments);
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new VeilException("The tag block is damaged.");
        }
    }

    // The key of a comment, the part before the first equals sign.
    private static string KeyOf(string comment)
    {
        var i = comment.IndexOf('=');

        // A comment with no equals sign, or one that starts with it, is taken whole as its key.
        return i > 0 ? comment[..i] : comment;
    }

    public override void Read(byte[] d, Report r)
    {
        // Parse throws on a damaged file, so nothing at all is reported for it rather than part.
        foreach (var b in Parse(d, out _))
            switch (b.Type)
            {
                case BlockVorbis:
                {
                    var raw = d.AsSpan(b.DataStart, b.DataLength);

                    try
                    {
                        var (vendor, comments) = Vorbis(raw);

                        if (vendor.Length > 0) r.Add(Cat.Software, "Encoder", vendor, "FLAC tags", "vendor");

                        foreach (var c in comments)
                            r.Add(CatOf(KeyOf(c)), KeyOf(c), c[Math.Min(c.Length, KeyOf(c).Length + 1)..], "FLAC tags", KeyOf(c));
                    }
                    catch (VeilException)
                    {
                        // A damaged tag block is reported, not thrown, so the other blocks are
                        // still listed.
                        r.Add(Cat.Other, "Tag block that cannot be read", Fmt.Size(b.DataLength), "FLAC tags");
                    }

                    break;
                }

                case BlockPicture:
                    // The sleeve, as any other picture; its size is
                    // recorded, its pixels are not read here.
                    r.Add(Cat.Technical, "Cover picture", Fmt.Size(b.DataLength), "FLAC", "PICTURE");
                    break;

                case BlockApplication:
                    r.Add(Cat.Other, "Application block", Bin.Blob(d.AsSpan(b.DataStart, b.DataLength)), "FLAC", "APPLICATION");
                    break;

                case BlockCueSheet:
                    r.Add(Cat.Technical, "Cue sheet", Fmt.Size(b.DataLength), "FLAC", "CUESHEET");
                    break;

                case BlockStreamInfo or BlockPadding or BlockSeekTable:
                    // The description of the sound, padding and the seek
                    // table: nothing of yours is in them, so none is shown.
                    break;

                default:
                    r.Add(Cat.Other, $"Block of type {b.Type}", Fmt.Size(b.DataLength), "FLAC", $"block {b.Type}");
                    break;
            }
    }

    public override byte[] Clean(byte[] d, Plan plan)
    {
        var blocks = Parse(d, out var audio);

        // The blocks to keep, in their original order. What goes is what
        // the plan removes: comments of the Vorbis block, the sleeve, the
        // cue sheet and other blocks.
        var kept = new List<(int Type, byte[] Data)>();

        var changed = false;

        foreach (var b in blocks)
        {
            // A copy, so a rewritten Vorbis block replaces it without touching d.
            var data = d.AsSpan(b.DataStart, b.DataLength).ToArray();

            switch (b.Type)
            {
                case BlockVorbis:
                {
                    try
                    {
                        var (vendor, comments) = Vorbis(data);
                        var keep = comments.Where(c => !plan.Removes(CatOf(KeyOf(c)))).ToList();
                        // An empty vendor string is not counted as something to remove.
                        var vendorGoes = vendor.Length > 0 && plan.Removes(Cat.Software);

                        // Nothing dropped: break keeps the block exactly as it was.
                        if (keep.Count == comments.Count && !vendorGoes) break;

                        changed = true;

                        var o = new MemoryStream();
                        // A removed vendor is written with length zero; the block itself is kept.
                        var v = vendorGoes ? Array.Empty<byte>() : Encoding.UTF8.GetBytes(vendor);

                        // Lengths are written little endian, as Vorbis reads them.
                        o.Write(Bin.B32((uint)v.Length, false));
                        o.Write(v);
                        o.Write(Bin.B32((uint)keep.Count, false));

                        foreach (var c in keep)
                        {
                            var b2 = Encoding.UTF8.GetBytes(c);

                            o.Write(Bin.B32((uint)b2.Length, false));
                            o.Write(b2);
                        }

                        data = o.ToArray();
                    }
                    catch (VeilException)
                    {
                        // Break keeps the block as it is; continue skips the Add and drops it.
                        if (!plan.Removes(Cat.Other)) break;
                        changed = true;
                        continue;
                    }

                    break;
                }

                case BlockPicture or BlockCueSheet:
                    if (!plan.Removes(Cat.Technical)) break;
                    changed = true;
                    continue;

                case BlockApplication:
                    if (!plan.Removes(Cat.Other)) break;
                    changed = true;
                    continue;

                // Always kept. Parse requires the stream info block first, so kept is never empty
                // and a last flag is always set below.
                case BlockStreamInfo or BlockPadding or BlockSeekTable:
                    break;

                default:
                    if (!plan.Removes(Cat.Other)) break;
                    changed = true;
                    continue;
            }

            kept.Add((b.Type, data));
        }

        // Nothing removed returns the same array, untouched.
        if (!changed) return d;

        // Each kept block with its type, its 24-bit length, and the last
        // flag set on the one that now comes last.
        var o2 = new MemoryStream(d.Length);

        o2.Write("fLaC"u8);

        for (var i = 0; i < kept.Count; i++)
        {
            var (type, data) = kept[i];

            // The last flag is set again because the block that carried it may have been dropped;
            // without it the sound would be read as more blocks.
            o2.Write(
            [
                (byte)(type | (i == kept.Count - 1 ? 0x80 : 0)),
                (byte)(data.Length >> 16),
                (byte)(data.Length >> 8),
                (byte)data.Length
            ]);

            o2.Write(data);
        }

        // The sound itself, every frame exactly as it was.
        o2.Write(d, audio, d.Length - audio);

        return o2.ToArray();
    }
}
