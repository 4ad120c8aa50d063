using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// XMP read and edited with System.Xml.Linq, nothing else.
///
/// The document is parsed as-is, the refused properties are removed, and the document is written back out.
/// The rest is left as it was: the other properties, the wrappers and the prefixes the writer used.
/// </summary>
public static class Xmp
{
    /// <summary>
    /// The identifiers end in a NUL, which is part of what a JPEG segment carries before the
    /// packet.
    /// </summary>
    public const string JpegHeader = "http://ns.adobe.com/xap/1.0/\0";
    public const string JpegExtension = "http://ns.adobe.com/xmp/extension/\0";
    static readonly XNamespace Rdf = "http://www.w3.org/1999/02/22-rdf-syntax-ns#";

    /// <summary>
    /// Keyed by namespace URI, so classification holds whatever prefix a file declares for a known
    /// namespace.
    /// </summary>
    static readonly Dictionary<string, string> Prefixes = new()
    {
        ["http://purl.org/dc/elements/1.1/"] = "dc",
        ["http://ns.adobe.com/xap/1.0/"] = "xmp",
        ["http://ns.adobe.com/xap/1.0/mm/"] = "xmpMM",
        ["http://ns.adobe.com/xap/1.0/rights/"] = "xmpRights",
        ["http://ns.adobe.com/photoshop/1.0/"] = "photoshop",
        ["http://ns.adobe.com/tiff/1.0/"] = "tiff",
        ["http://ns.adobe.com/exif/1.0/"] = "exif",
        ["http://cipa.jp/exif/1.0/"] = "exifEX",
        ["http://ns.adobe.com/exif/1.0/aux/"] = "aux",
        ["http://iptc.org/std/Iptc4xmpCore/1.0/xmlns/"] = "Iptc4xmpCore",
        ["http://iptc.org/std/Iptc4xmpExt/2008-02-29/"] = "Iptc4xmpExt",
        ["http://www.metadataworkinggroup.com/schemas/regions/"] = "mwg-rs",
        ["http://ns.microsoft.com/photo/1.2/"] = "MP",
        ["http://ns.microsoft.com/photo/1.2/t/RegionInfo#"] = "MPRI",
        ["http://ns.apple.com/faceinfo/1.0/"] = "apple-fi",
        ["http://ns.adobe.com/camera-raw-settings/1.0/"] = "crs",
        ["http://ns.adobe.com/lightroom/1.0/"] = "lr",
        ["http://ns.adobe.com/pdf/1.3/"] = "pdf",
        ["http://ns.adobe.com/pdfx/1.3/"] = "pdfx",
        ["http://ns.adobe.com/xmp/note/"] = "xmpNote",
        ["http://ns.google.com/photos/1.0/panorama/"] = "GPano",
        ["http://ns.adobe.com/hdr-gain-map/1.0/"] = "hdrgm",
        ["http://ns.apple.com/HDRGainMap/1.0/"] = "HDRGainMap",
        ["http://ns.google.com/photos/1.0/container/"] = "GContainer",
        ["http://ns.google.com/photos/1.0/container/item/"] = "Item",
        ["http://ns.google.com/photos/1.0/camera/"] = "GCamera",
        ["http://ns.useplus.org/ldf/xmp/1.0/"] = "plus",
        ["http://creativecommons.org/ns#"] = "cc",
        ["http://www.aiim.org/pdfa/ns/id/"] = "pdfaid",
        ["http://ns.adobe.com/xap/1.0/t/pg/"] = "xmpTPg",
        ["http://ns.adobe.com/xmp/1.0/DynamicMedia/"] = "xmpDM",
        ["http://ns.microsoft.com/photo/1.0/"] = "MicrosoftPhoto",
        ["http://ns.adobe.com/xap/1.0/bj/"] = "xmpBJ",
        ["http://ns.adobe.com/illustrator/1.0/"] = "illustrator",
    };

    /// <summary>
    /// The BOM inside is three bytes in UTF-8, so byte counts use GetByteCount. Close is ASCII, so
    /// its Length is its byte count.
    /// </summary>
    const string Open = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n";
    const string Close = "<?xpacket end=\"w\"?>";
    static bool In(string s, params string[] any) => any.Contains(s);

    public static Cat Classify(string prefix, string name) => prefix switch
    {
        "dc" => name switch
        {
            "creator" or "contributor" or "publisher" => Cat.Author,
            "rights" => Cat.Copyright,
            "subject" => Cat.Keywords,
            "description" or "title" => Cat.Caption,
            "date" => Cat.DateTaken,
            "format" or "type" or "language" => Cat.Technical,
            "coverage" => Cat.Place,
            _ => Cat.History,
        },
        "xmp" => name switch
        {
            "CreatorTool" => Cat.Software,
            "CreateDate" => Cat.DateTaken,
            "ModifyDate" or "MetadataDate" => Cat.DateOther,
            "Nickname" or "Title" => Cat.Caption,
            "Thumbnails" => Cat.Thumbnail,
            "Author" => Cat.Author,
            "Identifier" or "BaseURL" => Cat.History,  // document ids, not cameras
            _ => Cat.Other,
        },
        "x" => Cat.Software,                                    // the xmptk
        "crs" or "xmpMM" or "xmpBJ" or "illustrator" => Cat.History,  // lineage
        "xmpRights" => name == "Owner" ? Cat.Owner : Cat.Copyright,
        "cc" or "plus" => Cat.Copyright,
        "photoshop" => name switch
        {
            "City" or "State" or "Country" or "Location" => Cat.Place,
            "DateCreated" => Cat.DateTaken,
            "AuthorsPosition" or "CaptionWriter" or "Credit" or "Source" => Cat.Author,
            "Headline" or "Instructions" or "TransmissionReference" => Cat.Caption,
            "History" or "DocumentAncestors" or "TextLayers" => Cat.History,
            "ICCProfile" or "ColorMode" => Cat.Colour,
            "Urgency" or "Category" or "SupplementalCategories" => Cat.Keywords,
            _ => Cat.Other,
        },
        "tiff" => name switch
        {
            "Make" or "Model" or "HostComputer" => Cat.Device,
            "Software" => Cat.Software,
            "Artist" => Cat.Author,
            "Copyright" => Cat.Copyright,
            "DateTime" => Cat.DateOther,
            "ImageDescription" => Cat.Caption,
            "Orientation" => Cat.Orientation,
            _ => Cat.Technical,
        },
        "exif" => name.StartsWith("GPS", StringComparison.Ordinal) ? Cat.Gps : name switch
        {
            "DateTimeOriginal" => Cat.DateTaken,
            "DateTimeDigitized" => Cat.DateOther,
            "UserComment" => Cat.Comment,
            "ColorSpace" => Cat.Colour,
            "MakerNote" => Cat.Maker,
            "ImageUniqueID" => Cat.Serial,
            _ => Cat.Technical,
        },
        "exifEX" => name switch
        {
            "BodySerialNumber" or "LensSerialNumber" => Cat.Serial,
            "LensModel" or "LensMake" or "LensSpecification" => Cat.Device,
            "CameraOwnerName" => Cat.Owner,
            _ => Cat.Technical,
        },
        "aux" => name switch
        {
            "SerialNumber" or "LensSerialNumber" or "ImageNumber" => Cat.Serial,
            "OwnerName" => Cat.Owner,
            "Lens" or "LensInfo" or "LensID" => Cat.Device,
            "Firmware" => Cat.Software,
            _ => Cat.Technical,
        },
        "Iptc4xmpCore" => name switch
        {
            "Location" or "CountryCode" => Cat.Place,
            "CreatorContactInfo" => Cat.Owner,
            "SubjectCode" or "Scene" or "IntellectualGenre" => Cat.Keywords,
            _ => Cat.Other,
        },
        "Iptc4xmpExt" => name.StartsWith("Location", StringComparison.Ordinal) || In(name, "City", "CountryName", "CountryCode", "ProvinceState", "Sublocation", "WorldRegion") ? Cat.Place
                       : name.StartsWith("Person", StringComparison.Ordinal) ? Cat.Faces
                       : Cat.Other,
        "MP" or "MPRI" or "mwg-rs" or "apple-fi" => Cat.Faces,
        "lr" => Cat.Keywords,
        "pdf" => name switch
        {
            "Producer" => Cat.Software,
            "Keywords" => Cat.Keywords,
            _ => Cat.Technical,
        },
        "pdfx" => In(name, "Company", "Manager") ? Cat.Owner : Cat.Other,
        "GPano" => Cat.Orientation, // the whole namespace is what the panorama does to the projection

        // Whole namespaces written for colour.
        "hdrgm" or "Item" or "HDRGainMap" or "GContainer" => Cat.Colour,

        // Machine-assigned bookkeeping.
        "pdfaid" or "xmpTPg" or "GCamera" => Cat.Technical,

        // Dynamic media: the people, places and notes are named, the rest is technical.
        "xmpDM" => name switch
        {
            "artist" or "composer" or "engineer" or "director" => Cat.Author,
            "shotLocation" => Cat.Place,
            "logComment" or "comment" => Cat.Comment,
            "copyright" => Cat.Copyright,
            _ => Cat.Technical,
        },

        // Windows Photo Gallery.
        "MicrosoftPhoto" => name switch
        {
            "CameraSerialNumber" => Cat.Serial,
            "LensModel" or "LensManufacturer" => Cat.Device,
            "LastKeywordXMP" or "LastKeywordIPTC" => Cat.Keywords,
            "DateAcquired" => Cat.DateOther,
            _ => Cat.Other,
        },

        _ => Cat.Other,
    };

    static string Human(string name)
    {
        // Splits camel case, keeping acronyms whole. "GPSLatitude" becomes "GPS Latitude",
        // "DateTimeOriginal" becomes "Date Time Original".
        var a = Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])|(?<=[A-Z])(?=[A-Z][a-z])", " ");
        return a.Length > 0 ? char.ToUpperInvariant(a[0]) + a[1..] : name;
    }

    sealed record Parsed(XDocument Doc, XElement Root);

    /// <summary>
    /// The packet is UTF-8 unless the NULs in its first bytes say it is UTF-16: mostly at odd offsets for
    /// little endian, at even offsets for big endian.
    /// </summary>
    static Parsed Parse(byte[] packet)
    {
        var enc = Encoding.UTF8;
        if (packet.Length >= 4)
        {
            // Only the first 400 bytes are sampled. ASCII-range text in UTF-16 has a NUL in every
            // other byte, about half, well over the quarter needed.
            int evens = 0, odds = 0, n = Math.Min(packet.Length, 400);
            for (int i = 0; i < n; i++)
                if (packet[i] == 0)
                {
                    if ((i & 1) == 0) {
                        evens++;
                    } else {
                        odds++;
                    }
                }
            if (odds > n / 4) {
                enc = Encoding.Unicode;
            } else if (evens > n / 4) {
                enc = Encoding.BigEndianUnicode;
            }
        }
        var text = enc.GetString(packet);
        // Only the span from the outermost wrapper is parsed. The xpacket instructions and padding
        // around it are dropped.
        var start = text.IndexOf("<x:xmpmeta", StringComparison.Ordinal);
        if (start < 0) {
            start = text.IndexOf("<rdf:RDF", StringComparison.Ordinal);
        }
        var end = text.LastIndexOf("</x:xmpmeta>", StringComparison.Ordinal);
        if (end >= 0) {
            end += "</x:xmpmeta>".Length;
        } else if ((end = text.LastIndexOf("</rdf:RDF>", StringComparison.Ordinal)) >= 0) {
            end += "</rdf:RDF>".Length;
        }
        // Also fails when an opening tag is found but no closing one follows it.
        if (start < 0 || end <= start) {
            throw new VeilException("The XMP block is not readable XML.");
        }
        try
        {
            // Whitespace is preserved so a filtered packet is written back in the layout it had.
            var doc = XDocument.Parse(text[start..end], LoadOptions.PreserveWhitespace);
            // The root is either rdf:RDF itself or x:xmpmeta with rdf:RDF as a direct child.
            var rdf = doc.Root!.Name == Rdf + "RDF" ? doc.Root! : doc.Root!.Element(Rdf + "RDF");
            return new Parsed(doc, rdf ?? throw new VeilException("The XMP block has no RDF part."));
        }
        catch (System.Xml.XmlException)
        {
            throw new VeilException("The XMP block is not readable XML.");
        }
    }

    /// <summary>
    /// Namespace declarations, xml: attributes and rdf: attributes such as rdf:about are never
    /// properties.
    /// </summary>
    static bool Housekeeping(XName n) =>
        n.Namespace == XNamespace.Xmlns || n.Namespace == XNamespace.Xml || n.Namespace == Rdf
        || (n.Namespace == XNamespace.None && n.LocalName == "xmlns");

    /// <summary>
    /// Who owns a node: the usual prefix of a known namespace, otherwise the prefix the document declares for
    /// it, otherwise "?".
    /// </summary>
    static string Prefix(XElement scope, XName n) =>
        Prefixes.TryGetValue(n.NamespaceName, out var p) ? p : scope.GetPrefixOfNamespace(n.Namespace) ?? "?";

    /// <summary>
    /// What an element says, lifted out so it can be read and shown. An rdf:resource attribute wins over the
    /// element content; a list joins its items.
    /// </summary>
    static string ValueOf(XElement e)
    {
        var res = e.Attribute(Rdf + "resource");
        if (res != null) {
            return res.Value;
        }
        // Every text node below, trimmed and non-empty, so list items are joined. At most 60 are
        // shown.
        var items = e.DescendantNodes().OfType<XText>().Select(t => t.Value.Trim()).Where(t => t.Length > 0).ToList();
        if (items.Count == 0) {
            // Without any text, the values are those of the attributes below it.
            items = e.DescendantsAndSelf().Attributes().Where(a => !Housekeeping(a.Name)).Select(a => a.Value.Trim()).Where(t => t.Length > 0).ToList();
        }
        return items.Count == 0 ? "(empty)" : string.Join(", ", items.Take(60));
    }

    /// <summary>
    /// Every property that is something rather than a wrapper: attributes of a description and element children
    /// that are not rdf bookkeeping. The xmptk is included, even though it is not in any rdf:Description.
    /// </summary>
    static IEnumerable<(XObject Node, string Prefix, string Name, string Value)> Properties(Parsed p)
    {
        // Only when x:xmpmeta wraps the RDF does a root separate from it exist.
        if (p.Doc.Root is { } root && root != p.Root) {
            // Lists are snapshotted so Filter can remove nodes while walking them.
            foreach (var a in root.Attributes().Where(a => a.Name.LocalName == "xmptk").ToList()) {
                yield return (a, "x", "xmptk", a.Value);
            }
        }
        // Only direct rdf:Description children. Nested descriptions count as the value of the
        // element holding them.
        foreach (var desc in p.Root.Elements(Rdf + "Description").ToList())
        {
            foreach (var a in desc.Attributes().ToList())
                if (!Housekeeping(a.Name)) {
                    yield return (a, Prefix(desc, a.Name), a.Name.LocalName, a.Value);
                }
            foreach (var c in desc.Elements().ToList()) {
                yield return (c, Prefix(c, c.Name), c.Name.LocalName, ValueOf(c));
            }
        }
    }

    /// <summary>
    /// A coordinate as XMP writes it: degrees, optional minutes and seconds split by commas, and an optional
    /// hemisphere letter, as in "48,51.3456N". Null when the text is not one.
    /// </summary>
    static double? Coordinate(string text)
    {
        double P(System.Text.RegularExpressions.Group g) => g.Success ? double.Parse(g.Value, System.Globalization.CultureInfo.InvariantCulture) : 0;
        // "48,51.3456N" gives 48 + 51.3456/60 = 48.85576. A plain decimal such as "48.8558"
        // matches too.
        var m = Regex.Match(text.Trim(), @"^(\d+(?:\.\d+)?)(?:,(\d+(?:\.\d+)?))?(?:,(\d+(?:\.\d+)?))?\s*([NSEW])?$");
        if (!m.Success)
            return null;
        var v = P(m.Groups[1]) + P(m.Groups[2]) / 60 + P(m.Groups[3]) / 3600;
        // South and west are negative.
        return m.Groups[4].Value is "S" or "W" ? -v : v;
    }

    public static void Read(byte[] packet, Report r, string source)
    {
        var p = Parse(packet);
        double? lat = null, lon = null;
        foreach (var (_, prefix, name, value) in Properties(p))
        {
            var cat = Classify(prefix, name);
            r.Add(cat, prefix == "x" ? "Program that wrote the XMP block" : Human(name),
                  prefix == "tiff" && name == "Orientation" && int.TryParse(value, out var o) ? Tags.OrientationText(o) : value,
                  source, prefix + ":" + name);

            if (prefix == "exif" && name == "GPSLatitude") {
                lat = Coordinate(value);
            }

            if (prefix == "exif" && name == "GPSLongitude") {
                lon = Coordinate(value);
            }
        }
        // Both coordinates have to parse and be valid. A position already in the report is not
        // overwritten.
        if (lat is { } la && lon is { } lo && Geo.Valid(la, lo)) {
            r.Lat ??= la;
            r.Lon ??= lo;
        }
    }

    /// <summary>
    /// An empty packet, padded to <paramref name="length"/> bytes, for a block that has a fixed size.
    /// </summary>
    public static byte[] Minimal(int length)
    {
        var s = "<?xpacket begin=\"\uFEFF\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?>\n<x:xmpmeta xmlns:x=\"adobe:ns:meta/\"/>";
        var fixedBytes = Encoding.UTF8.GetByteCount(s) + Close.Length;
        // fixedBytes counts the BOM as three bytes. Below it, the result is all spaces of the
        // given length.
        if (length < fixedBytes)
        {
            // Not enough room to say anything in; blank it.
            return Encoding.ASCII.GetBytes(new string(' ', length));
        }
        // The padding is ASCII spaces, so the result is exactly length bytes.
        return Encoding.UTF8.GetBytes(s + new string(' ', length - fixedBytes) + Close);
    }

    /// <summary>
    /// True when the packet says the JPEG's XMP continues in extended segments (xmpNote:HasExtendedXMP).
    /// </summary>
    public static bool HasExtension(byte[] packet)
    {
        try
        {
            // The property's presence is enough. Its value is not looked at.
            return Properties(Parse(packet)).Any(x => x.Prefix == "xmpNote" && x.Name == "HasExtendedXMP");
        }
        catch (VeilException) { return false; }
    }

    /// <summary>
    /// The packet with every property in a category the user refused removed and the rest written back out
    /// untouched. If that empties every description, the packet itself goes and the result is null.
    /// </summary>
    public static byte[]? Filter(byte[] packet, Plan plan, int padTo = 0)
    {
        var p = Parse(packet);
        bool changed = false;
        // Materialised first, since removing nodes mid-enumeration would disturb the lazy walk.
        foreach (var prop in Properties(p).ToList())
        {
            // Properties are judged by prefix and name; anything not known counts as Other.
            if (plan.RemovesCopy(Classify(prop.Prefix, prop.Name)))
            {
                if (prop.Node is XAttribute a) {
                    a.Remove();
                } else {
                    ((XElement)prop.Node).Remove();
                }
                changed = true;
            }
        }
        if (!changed) {
            // The same array is returned, which Webp.Clean relies on by comparing references.
            return packet;
        }

        // Descriptions left empty are dropped too.
        foreach (var d in p.Root.Elements(Rdf + "Description").ToList())
            if (!d.Elements().Any() && !d.Attributes().Any(a => !Housekeeping(a.Name))) {
                d.Remove();
            }
        if (!p.Root.Elements(Rdf + "Description").Any()) {
            // Null tells the caller to drop the block.
            return null; // the whole packet goes
        }

        var xml = p.Doc.ToString(SaveOptions.DisableFormatting);
        // The +1 is the newline before the close. The output is UTF-8 whatever encoding the input
        // used.
        var total = Encoding.UTF8.GetByteCount(Open) + Encoding.UTF8.GetByteCount(xml) + 1 + Close.Length;
        // With padding, the packet has to fit the room it had.
        if (padTo > 0 && total > padTo) {
            throw new VeilException("The XMP block could not be rewritten in the room it has.");
        }
        // With padTo zero there is no padding. Otherwise the result is exactly padTo bytes.
        return Encoding.UTF8.GetBytes(Open + xml + "\n" + new string(' ', padTo > 0 ? padTo - total : 0) + Close);
    }
}
