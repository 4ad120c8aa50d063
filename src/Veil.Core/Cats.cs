namespace Veil.Core;

/// <summary>
/// What a field is <i>about</i>, not which standard it came from. This is what makes
/// removing location independent of the format: EXIF's GPSLatitude and XMP's
/// exif:GPSLatitude are the same thing to a person, and to this code.
/// </summary>
public enum Cat
{
    // Location
    Gps, Place,
    // Device
    Device, Serial, Software,
    // People
    Owner, Author, Copyright, Faces, Keywords, Caption,
    // When
    DateTaken, DateOther,
    // Extras
    Thumbnail, Maker, History, Comment, Trailer, Other,
    // Settings of the shot and facts about the file
    Technical,
    // Display settings
    Orientation, Colour,
    // The skeleton of the picture itself, or of whatever else a file is
    Structural,
}

/// <summary>
/// Every Cat falls in exactly one Group through GroupOf. Technical, Structural and any category
/// left out of that switch land in Details.
/// </summary>
public enum Group { Location, Device, People, When, Extras, Display, Details }

/// <summary>
/// The levels are the meaning. A level is a choice of which <i>categories</i> to
/// remove, and the user can change that choice whenever they like. The one thing
/// that does not change is what each level <i>means</i>, because the names are
/// what people act on.
/// </summary>
public enum Level { EditOnly, Location, Personal, Everything, Custom }

public static class Cats
{
    /// <summary>
    /// Enum.GetValues returns the values in declaration order here, because none is given an
    /// explicit number. Plan.Describe lists categories in this order.
    /// </summary>
    public static readonly Cat[] All = Enum.GetValues<Cat>();
    public static readonly Group[] Groups = Enum.GetValues<Group>();

    /// <summary>
    /// The default arm sends Technical and Structural to Details. A newly added Cat that is not
    /// listed here lands there without any error.
    /// </summary>
    public static Group GroupOf(Cat c) => c switch
    {
        Cat.Gps or Cat.Place => Group.Location,
        Cat.Device or Cat.Serial or Cat.Software => Group.Device,
        Cat.Owner or Cat.Author or Cat.Copyright or Cat.Faces
            or Cat.Keywords or Cat.Caption => Group.People,
        Cat.DateTaken or Cat.DateOther => Group.When,
        Cat.Thumbnail or Cat.Maker or Cat.History or Cat.Comment or Cat.Trailer or Cat.Other => Group.Extras,
        Cat.Orientation or Cat.Colour => Group.Display,
        _ => Group.Details,
    };

    public static string Name(Group g) => g switch
    {
        Group.Location => "Location",
        Group.Device => "Device",
        Group.People => "People",
        Group.When => "When",
        Group.Extras => "Hidden extras",
        Group.Display => "Orientation and colour",
        _ => "Details of the file",
    };

    /// <summary>
    /// The Details text promises those fields are kept unless you remove everything. That holds
    /// only while Technical appears in EverythingSet and in no other level's set.
    /// </summary>
    public static string Explain(Group g) => g switch
    {
        Group.Location => "Where it was made: coordinates, altitude, direction and place names.",
        Group.Device => "What made it: the camera or phone, the lens, serial numbers and the software used.",
        Group.People => "Who is connected with it: owner, author, copyright, tagged faces, keywords and captions.",
        Group.When => "When it was made, digitised and changed, with the time zone.",
        Group.Extras => "Things most programs never show: the small preview picture, maker-specific " +
            "blocks, editing history, comments.",
        Group.Display => "Not private. They tell programs which way up the picture goes and how " +
            "its colours should look.",
        _ => "Settings of the shot and facts about the file itself. Kept unless you remove everything.",
    };

    /// <summary>
    /// The default arm labels Structural, and any Cat not listed above, as needed to open the file.
    /// </summary>
    public static string Name(Cat c) => c switch
    {
        Cat.Gps => "Coordinates, altitude and direction",
        Cat.Place => "Place names",
        Cat.Device => "Camera, phone and lens",
        Cat.Serial => "Serial numbers",
        Cat.Software => "Software used",
        Cat.Owner => "Owner, company and manager",
        Cat.Author => "Author and other names",
        Cat.Copyright => "Copyright",
        Cat.Faces => "Tagged faces",
        Cat.Keywords => "Keywords",
        Cat.Caption => "Titles and captions",
        Cat.DateTaken => "Date taken or created",
        Cat.DateOther => "Dates digitised and modified",
        Cat.Thumbnail => "Embedded preview picture",
        Cat.Maker => "Maker-specific blocks",
        Cat.History => "Editing history and document IDs",
        Cat.Comment => "Comments",
        Cat.Trailer => "Extra data after the picture",
        Cat.Other => "Everything else Veil does not recognise",
        Cat.Technical => "Shot settings and file details",
        Cat.Orientation => "Orientation",
        Cat.Colour => "Colour profile",
        _ => "Needed to open the file",
    };

    /// <summary>
    /// Whether a category is worth the reader's attention: who made it and where.
    /// Not a size judgement.
    /// </summary>
    public static bool Sensitive(Cat c) => c is Cat.Gps or Cat.Place or Cat.Device or Cat.Serial
        or Cat.Owner or Cat.Author or Cat.Faces or Cat.Thumbnail or Cat.Maker or Cat.Trailer;

    /// <summary>
    /// EditOnly and Custom both get an empty list. A Custom choice lives in Plan.Remove, not here.
    /// Plan copies these arrays into its own set, so changing a plan never touches them.
    /// </summary>
    public static IReadOnlyList<Cat> Of(Level level) => level switch
    {
        // Location only is literally those two categories. Do not add to this set.
        Level.Location => LocationSet,
        Level.Personal => PersonalSet,
        Level.Everything => EverythingSet,
        _ => [],
    };

    // Write-once tables, deliberately not LINQ.
    private static readonly Cat[] LocationSet = [Cat.Gps, Cat.Place];
    /// <summary>
    /// Dates, Technical, Orientation, Colour and Structural are left out. Orientation and Colour
    /// are controlled by Plan's keep flags, never by a level.
    /// </summary>
    private static readonly Cat[] PersonalSet = [Cat.Gps, Cat.Place, Cat.Device, Cat.Serial,
        Cat.Software, Cat.Owner, Cat.Author, Cat.Copyright, Cat.Faces, Cat.Keywords,
        Cat.Caption, Cat.Thumbnail, Cat.Maker, Cat.History,
        Cat.Comment, Cat.Trailer, Cat.Other];
    /// <summary>
    /// This must be declared after PersonalSet. Static fields initialise in text order, so
    /// spreading a PersonalSet that is still null would throw.
    /// </summary>
    private static readonly Cat[] EverythingSet = [.. PersonalSet, Cat.DateTaken, Cat.DateOther, Cat.Technical];

    // The name of the level is what it means, not a description of it.
    public static string Name(Level level) => level switch
    {
        Level.Location => "Location only",
        Level.Personal => "Personal details",
        Level.Everything => "Everything",
        Level.Custom => "Custom",
        _ => "Edit only",
    };
}
