/*
 * Maps a tag number to a display label and a Cat category, and holds the tag-number constants the
 * reader and writer share. The mapping depends on the kind of IFD the tag sits in and on the
 * isFile flag. Lookup first branches on IfdKind: GPS tags are named by their index into GpsNames,
 * thumbnail and interop IFDs get one fixed label each, and EXIF IFD tags come from ExifTags. Every
 * other kind checks, in order, the pointer tags, the Needed set, Main and ExifTags. If none of
 * those match, it falls back to a hex label whose category depends on isFile, the Sub kind and the
 * 32768 boundary. OrientationText turns an Orientation value into words, and all the tables are
 * static and only read.
 */
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// Tag-number constants used by the reader and writer, plus the label and category table the lister
/// shows for each tag.
/// </summary>
public static class Tags
{
    /// <summary>
    /// Tags whose values are other blocks or child IFDs; Lookup uses ExifIfd, GpsIfd and InteropIfd
    /// to label the pointer entries themselves, and Icc also appears in Main as "Colour profile".
    /// </summary>
    public const ushort Xmp = 700, Iptc = 33723, Photoshop = 34377, Icc = 34675,
        ExifIfd = 34665, GpsIfd = 34853, InteropIfd = 40965;
    /// <summary>TIFF SubIFD pointer: a TIFF's layout - full size picture, smaller copies, masks.</summary>
    public const ushort SubIfds = 330;
    /// <summary>
    /// Orientation matches Main's Orientation entry, whose numeric value OrientationText renders;
    /// MakerNote matches the "Maker note" entry in ExifTags.
    /// </summary>
    public const ushort Orientation = 274, MakerNote = 37500;
    /// <summary>
    /// These match table entries: DateTime is Main's "Date modified", DateOriginal is ExifTags'
    /// "Date taken" (Cat.DateTaken), and DateDigitized is "Date digitised" (Cat.DateOther).
    /// </summary>
    public const ushort Artist = 315, Copyright = 33432, DateTime = 306, DateOriginal = 36867,
        DateDigitized = 36868;
    /// <summary>
    /// Both numbers are in Needed, so outside the switch-handled kinds they are labelled as picture
    /// layout tags rather than from Main.
    /// </summary>
    public const ushort ThumbOffset = 513, ThumbLength = 514;
    /// <summary>Windows Explorer's Author, kept as UTF-16LE, NUL-terminated, in tag 0x9C9D.</summary>
    public const ushort XpAuthor = 0x9C9D;
    /// <summary>
    /// Same number as the ExifTags "User comment" entry, categorised as Cat.Comment.
    /// </summary>
    public const ushort UserComment = 37510;
    /// <summary>
    /// Tag 0 is index 0 of GpsNames, so Lookup labels it "GPS version".
    /// </summary>
    public const ushort GpsVersion = 0;
    /// <summary>The TIFF field types the writer uses.</summary>
    public const ushort Byte = 1, Ascii = 2, Rational = 5;

    // Image-description tags that lay the file out: dimensions, strip/tile layout, bit depth,
    // compression, photometric interpretation, plane layout, predictor, sample format and the
    // rest. They are technical detail, not the picture's content, so they belong with the layout.
    private static readonly HashSet<ushort> Needed = new()
        { 254, 255, 256, 257, 258, 259, 262, 263, 264, 265, 266, 273, 277, 278, 279, 280, 281,
          284, 290, 291, 292, 293, 297, 317, 320, 321, 322, 323, 324, 325, 330, 332, 333, 334,
          336, 338, 339, 340, 341, 342, 347, 512, 513, 514, 515, 517, 518, 519, 520, 521, 529,
          530, 531, 532, 37724 };

    /// <summary>
    /// Labels for tags found outside the EXIF, GPS, thumbnail and interop IFDs. None of its keys
    /// are in Needed, so the Needed check before it never hides an entry. 59932 and 59933 also
    /// appear in ExifTags with the same labels.
    /// </summary>
    private static readonly Dictionary<ushort, (string label, Cat cat)> Main = new()
    {
        [269] = ("Document name", Cat.Caption),
        [270] = ("Description", Cat.Caption),
        [271] = ("Camera maker", Cat.Device),
        [272] = ("Camera model", Cat.Device),
        [274] = ("Orientation", Cat.Orientation),
        [282] = ("Horizontal resolution", Cat.Technical),
        [283] = ("Vertical resolution", Cat.Technical),
        [285] = ("Page name", Cat.Caption),
        [296] = ("Resolution unit", Cat.Technical),
        [301] = ("Transfer function", Cat.Colour),
        [305] = ("Software", Cat.Software),
        [306] = ("Date modified", Cat.DateOther),
        [315] = ("Artist", Cat.Author),
        [316] = ("Computer used", Cat.Device),
        [318] = ("White point", Cat.Colour),
        [319] = ("Primary colours", Cat.Colour),
        [337] = ("Target printer", Cat.Device),
        [18246] = ("Rating", Cat.Other),
        [18249] = ("Rating (percent)", Cat.Other),
        [33432] = ("Copyright", Cat.Copyright),
        [34675] = ("Colour profile", Cat.Colour),
        // Windows Explorer property tags, UTF-16LE, NUL-terminated, in tag order.
        [40091] = ("Title (Windows)", Cat.Caption),
        [40092] = ("Comment (Windows)", Cat.Comment),
        [40093] = ("Author (Windows)", Cat.Author),
        [40094] = ("Keywords (Windows)", Cat.Keywords),
        [40095] = ("Subject (Windows)", Cat.Caption),
        [50341] = ("Print matching block", Cat.Maker),
        [59932] = ("Padding", Cat.Other),
        [59933] = ("Offset schema", Cat.Other),
        // GeoTIFF: where the picture sits on the ground.
        [33550] = ("Map scale (GeoTIFF)", Cat.Gps),
        [33922] = ("Map tie points (GeoTIFF)", Cat.Gps),
        [34264] = ("Map transformation (GeoTIFF)", Cat.Gps),
        [34735] = ("Map keys (GeoTIFF)", Cat.Gps),
        [34736] = ("Map parameters (GeoTIFF)", Cat.Gps),
        [34737] = ("Map text (GeoTIFF)", Cat.Gps),
        [50708] = ("Camera model (unique)", Cat.Device),
        [50709] = ("Camera model (local)", Cat.Device),
        [50735] = ("Camera serial number", Cat.Serial),
        [50736] = ("Lens", Cat.Device),
        // DNG raw-converter provenance: the name of the raw file an export was developed from.
        [50827] = ("Original raw file name", Cat.History),
        // The DNG version marker.
        [50706] = ("DNG version", Cat.Technical),
    };

    /// <summary>
    /// Used directly for EXIF IFD tags, and as the last table tried for other kinds. This lets
    /// EXIF-numbered tags written straight into a primary IFD still get their proper label.
    /// </summary>
    private static readonly Dictionary<ushort, (string, Cat)> ExifTags = new()
    {
        // Picture capture: exposure settings, focal length, per-tag capture timing and the
        // device's temperature, altitude and motion sensors.
        [33434] = ("Exposure time", Cat.Technical), [33437] = ("Aperture", Cat.Technical),
        [34850] = ("Exposure program", Cat.Technical), [34855] = ("ISO speed", Cat.Technical),
        [34864] = ("Sensitivity type", Cat.Technical),
        [36864] = ("EXIF version", Cat.Technical),
        [36867] = ("Date taken", Cat.DateTaken), [36868] = ("Date digitised", Cat.DateOther),
        [36880] = ("Time zone (modified)", Cat.DateOther),
        [36881] = ("Time zone (taken)", Cat.DateTaken),
        [36882] = ("Time zone (digitised)", Cat.DateOther),
        [37121] = ("Components", Cat.Technical),
        [37122] = ("Compression level", Cat.Technical),
        [37377] = ("Shutter speed", Cat.Technical), [37378] = ("Aperture value", Cat.Technical),
        [37379] = ("Brightness", Cat.Technical), [37380] = ("Exposure bias", Cat.Technical),
        [37381] = ("Widest aperture", Cat.Technical), [37382] = ("Subject distance", Cat.Technical),
        [37383] = ("Metering mode", Cat.Technical), [37384] = ("Light source", Cat.Technical),
        [37385] = ("Flash", Cat.Technical), [37386] = ("Focal length", Cat.Technical),
        [37396] = ("Subject area", Cat.Technical),
        [37500] = ("Maker note", Cat.Maker),
        [37510] = ("User comment", Cat.Comment),
        [37520] = ("Fractions of a second (modified)", Cat.DateOther),
        [37521] = ("Fractions of a second (taken)", Cat.DateTaken),
        [37522] = ("Fractions of a second (digitised)", Cat.DateOther),
        [37888] = ("Temperature", Cat.Technical), [37889] = ("Humidity", Cat.Technical),
        [37890] = ("Air pressure", Cat.Technical), [37891] = ("Water depth", Cat.Technical),
        [37892] = ("Acceleration", Cat.Technical),
        [37893] = ("Camera elevation angle", Cat.Technical),
        [40960] = ("Flashpix version", Cat.Technical),
        [40961] = ("Colour space", Cat.Colour),
        [40962] = ("Width in pixels", Cat.Technical), [40963] = ("Height in pixels", Cat.Technical),
        [40964] = ("Related sound file", Cat.Other),
        [41483] = ("Flash energy", Cat.Technical),
        [41486] = ("Focal plane X resolution", Cat.Technical),
        [41487] = ("Focal plane Y resolution", Cat.Technical),
        [41488] = ("Focal plane unit", Cat.Technical),
        [41492] = ("Subject location", Cat.Technical),
        [41493] = ("Exposure index", Cat.Technical),
        [41495] = ("Sensing method", Cat.Technical),
        [41728] = ("File source", Cat.Technical),
        [41729] = ("Scene type", Cat.Technical),
        [41730] = ("Colour filter pattern", Cat.Technical),
        [41985] = ("Custom rendering", Cat.Technical), [41986] = ("Exposure mode", Cat.Technical),
        [41987] = ("White balance", Cat.Technical), [41988] = ("Digital zoom", Cat.Technical),
        [41989] = ("Focal length (35 mm)", Cat.Technical),
        [41990] = ("Scene capture type", Cat.Technical),
        [41991] = ("Gain control", Cat.Technical), [41992] = ("Contrast", Cat.Technical),
        [41993] = ("Saturation", Cat.Technical), [41994] = ("Sharpness", Cat.Technical),
        [41995] = ("Device settings block", Cat.Maker),
        [41996] = ("Subject distance range", Cat.Technical),
        [42016] = ("Unique image ID", Cat.Serial),
        [59932] = ("Padding", Cat.Other),
        [59933] = ("Offset schema", Cat.Other),
        [42032] = ("Camera owner", Cat.Owner),
        [42033] = ("Camera serial number", Cat.Serial),
        [42034] = ("Lens specification", Cat.Device), [42035] = ("Lens maker", Cat.Device),
        [42036] = ("Lens model", Cat.Device), [42037] = ("Lens serial number", Cat.Serial),
        [42038] = ("Image title", Cat.Caption),
        [42039] = ("Photographer", Cat.Author), [42040] = ("Image editor", Cat.Author),
        [42041] = ("Camera firmware", Cat.Software),
        [42042] = ("Raw developing software", Cat.Software),
        [42043] = ("Image editing software", Cat.Software),
        [42044] = ("Metadata editing software", Cat.Software),
        [42080] = ("Composite image", Cat.Technical),
        [42240] = ("Gamma", Cat.Colour),
    };

    /// <summary>
    /// Indexed by tag number, so order matters: the 32 names cover tags 0 to 31. Inserting or
    /// removing a name shifts the label of every later tag.
    /// </summary>
    private static readonly string[] GpsNames =
    {
        "GPS version", "Latitude hemisphere", "Latitude", "Longitude hemisphere", "Longitude",
        "Altitude reference", "Altitude", "GPS time", "Satellites", "Receiver status",
        "Measure mode", "Precision", "Speed unit", "Speed", "Track reference",
        "Direction of travel", "Direction reference", "Direction the camera faced", "Map datum",
        "Destination latitude hemisphere", "Destination latitude",
        "Destination longitude hemisphere", "Destination longitude",
        "Destination bearing reference", "Destination bearing",
        "Destination distance unit", "Destination distance", "Positioning method",
        "Area name", "GPS date", "Differential correction", "Position error",
    };

    /// <summary>
    /// Always returns a label and category and never fails on an unknown tag; unknown tags get a
    /// generated label that includes the tag number.
    /// </summary>
    public static (string label, Cat cat) Lookup(IfdKind kind, ushort tag, bool isFile)
    {
        // Only GPS, thumbnail, interop and EXIF kinds are handled here; any other kind, including
        // Sub, falls through to the checks below the switch.
        switch (kind)
        {
            case IfdKind.Gps:
                // GPS IFD tag numbers run from 0, so tag 2 gives "Latitude" and tag 40 gives "GPS
                // tag 40"; the category is Cat.Gps either way.
                return (tag < GpsNames.Length ? GpsNames[tag] : $"GPS tag {tag}", Cat.Gps);
            case IfdKind.Thumb:
                // Every tag in a thumbnail IFD gets this one label, layout tags included, so the
                // whole preview is reported as a single category.
                return ("Preview picture", Cat.Thumbnail);
            case IfdKind.Interop:
                // Interop IFD tags are not told apart; each one is reported with the same label.
                return ("Compatibility tag", Cat.Technical);
            // The Needed layout check below does not run for EXIF IFD tags.
            case IfdKind.Exif:
            {
                // The interop pointer lives in the EXIF IFD and has no ExifTags entry. Without
                // this check it would fall to the generic "EXIF tag 0x9C9D"-style label with
                // Cat.Other.
                if (tag == Tags.InteropIfd) return ("Compatibility block", Cat.Technical);
                // An unlisted tag is shown in four-digit hex, so tag 4660 gives "EXIF tag 0x1234"
                // with Cat.Other.
                return ExifTags.TryGetValue(tag, out var e) ? e : ($"EXIF tag 0x{tag:X4}", Cat.Other);
            }
        }
        // Pointer entries in a primary or sub IFD are labelled before the Needed and table
        // lookups; GpsIfd goes to Cat.Gps so location data is grouped together.
        if (tag == Tags.ExifIfd) return ("EXIF block", Cat.Structural);
        if (tag == Tags.GpsIfd) return ("GPS block", Cat.Gps);
        // The file's and every SubIFD's image-description tags form the one picture layout;
        // the primary IFD's are the capture device's geometry.
        if (Needed.Contains(tag))
            return ($"Picture layout tag {tag}", isFile || kind == IfdKind.Sub ? Cat.Structural : Cat.Technical);
        // Main is consulted before ExifTags, so a number present in both takes Main's label and
        // category.
        if (Main.TryGetValue(tag, out var m)) return m;
        // Reached only for tags that are not in Needed and not in Main; a date-taken tag 36867
        // found in a primary IFD gets "Date taken" here.
        if (ExifTags.TryGetValue(tag, out var x)) return x;
        // A public TIFF-compatible tag on the picture structure (a TIFF's layout, or the SubIFD a
        // non-TIFF file carries its main picture in) is part of the picture; one on the primary
        // IFD or in a private range is the capture device.
        return ($"Tag 0x{tag:X4}", (isFile || kind == IfdKind.Sub) && tag < 32768 ? Cat.Structural : Cat.Device);
    }

    /// <summary>
    /// Values 1 to 8 get a description ending in the number itself; any other value, including 0 or
    /// negatives, is printed as the bare number, so 9 gives "9".
    /// </summary>
    public static string OrientationText(int v) => v switch
    {
        1 => "Upright (1)", 2 => "Mirrored (2)", 3 => "Upside down (3)", 4 => "Mirrored, upside down (4)",
        5 => "Mirrored, on its left side (5)", 6 => "On its right side: shown turned 90° clockwise (6)",
        7 => "Mirrored, on its right side (7)", 8 => "On its left side: shown turned 90° anticlockwise (8)",
        _ => v.ToString()
    };
}
