using System.IO.Compression;
using System.Xml;
using System.Xml.Linq;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// Word, Excel and PowerPoint documents: a zip of XML parts. What the file says about its makers is in
/// three of them, the core, app and custom properties, and in the preview picture beside them; everything
/// else is the document itself and is copied through as it was.
/// </summary>
public sealed class Office(string what) : Handler
{
    private const string CorePart = "docProps/core.xml", AppPart = "docProps/app.xml", CustomPart = "docProps/custom.xml";
    /// <summary>
    /// Read lists the parts in this order, and Clean rewrites only these three.
    /// </summary>
    private static readonly string[] Parts = [CorePart, AppPart, CustomPart];
    private static readonly XNamespace Dc = "http://purl.org/dc/elements/1.1/";
    private static readonly XNamespace Cp = "http://schemas.openxmlformats.org/package/2006/metadata/core-properties";
    private static readonly XNamespace W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main";

    public override string Format => what;
    public override FileKind Kind => FileKind.Document;
    /// <summary>The author only: it is the one edit a document has a place for.</summary>
    public override bool CanEdit => true;

    /// <summary>Whether the bytes begin with a zip's local-file signature.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> d) => Bin.StartsWith(d, 0, "PK\x03\x04");

    /// <summary>What a property is called and what it is about. A property of the app part that is not named
    /// here is a count or a setting of the document; one of the core part is not known.</summary>
    private static (string Name, Cat Cat) Classify(string part, XElement e) => part == CustomPart
        ? ((string?)e.Attribute("name") ?? "Custom property", Cat.Other)
        : e.Name.LocalName switch
        {
            "creator" => ("Author", Cat.Author),
            "lastModifiedBy" => ("Last saved by", Cat.Author),
            "created" => ("Created", Cat.DateTaken),
            "modified" => ("Last saved", Cat.DateOther),
            "lastPrinted" => ("Last printed", Cat.DateOther),
            "title" => ("Title", Cat.Caption),
            "subject" => ("Subject", Cat.Caption),
            "description" => ("Description", Cat.Caption),
            "keywords" => ("Keywords", Cat.Keywords),
            "category" => ("Category", Cat.Keywords),
            "revision" => ("Revision number", Cat.History),
            "version" => ("Version", Cat.History),
            "identifier" => ("Identifier", Cat.History),
            "language" => ("Language", Cat.Technical),
            "Application" => ("Program", Cat.Software),
            "AppVersion" => ("Program version", Cat.Software),
            "Company" => ("Company", Cat.Owner),
            "Manager" => ("Manager", Cat.Owner),
            "Template" => ("Template", Cat.History),
            "TotalTime" => ("Total editing time, in minutes", Cat.History),
            "HyperlinkBase" => ("Hyperlink base", Cat.History),
            var n => (n, part == AppPart ? Cat.Technical : Cat.Other),
        };

    /// <summary>Opens the zip, refusing one without the parts every Office document has.</summary>
    private static ZipArchive Open(string path)
    {
        var zip = ZipFile.OpenRead(path);
        // A zip lacking either part is refused here, before any part is read.
        if (zip.GetEntry("[Content_Types].xml") == null || zip.GetEntry("_rels/.rels") == null)
        {
            // Disposed before throwing, since the caller never gets the archive to close.
            zip.Dispose();
            throw new VeilException("It is a zip file, not a Word, Excel or PowerPoint document: it lacks the parts every such document has.");
        }
        return zip;
    }

    private static XDocument Xml(ZipArchiveEntry e)
    {
        try
        {
            using var s = e.Open();
            return XDocument.Load(s);
        }
        catch (XmlException)
        {
            // Any part that fails to parse surfaces as one VeilException naming that part.
            throw new VeilException($"The document is damaged: its part {e.FullName} is not readable XML.");
        }
    }

    private static ZipArchiveEntry? Thumbnail(ZipArchive zip) =>
        zip.Entries.FirstOrDefault(e => e.FullName.StartsWith("docProps/thumbnail.", StringComparison.OrdinalIgnoreCase));

    /// <summary>The properties of a part, with their names and categories.</summary>
    private static List<(XElement E, (string Name, Cat Cat) What)> Properties(string part, XDocument doc) =>
        doc.Root?.Elements().Select(e => (e, Classify(part, e))).ToList() ?? [];

    public override void Read(string path, Report r)
    {
        using var zip = Open(path);
        foreach (var part in Parts)
            if (zip.GetEntry(part) is { } entry)
                foreach (var (e, (name, cat)) in Properties(part, Xml(entry)))
                {
                    // Nested values are flattened: every leaf text is trimmed and the non-empty
                    // ones joined. Two keywords in child elements read "a, b". A property with
                    // only whitespace is skipped.
                    var value = string.Join(", ", e.DescendantsAndSelf().Where(d => !d.HasElements)
                        .Select(d => d.Value.Trim()).Where(v => v.Length > 0));
                    if (value.Length > 0) r.Add(cat, name, value, part, e.Name.LocalName);
                }
        if (Thumbnail(zip) is { } t)
        {
            using (var s = t.Open()) { var m = new MemoryStream(); s.CopyTo(m); r.Thumbnail = m.ToArray(); }
            r.Add(Cat.Thumbnail, "Preview picture", Fmt.Size(t.Length), t.FullName);
        }

        // Comments and tracked changes are in the document itself: they stay, and the user is told.
        int comments = 0, changes = 0;
        foreach (var e in zip.Entries.Where(e => e.FullName.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
        {
            // c picks any XML part with "comment" in its path, whatever the program; w picks the
            // Word parts, where tracked changes are w:ins and w:del.
            bool c = e.FullName.Contains("comment", StringComparison.OrdinalIgnoreCase), w = e.FullName.StartsWith("word/", StringComparison.Ordinal);
            if (!c && !w) continue;
            var doc = Xml(e);
            if (c) comments += doc.Descendants().Count(x => x.Name.LocalName is "comment" or "cm");
            if (w) changes += doc.Descendants().Count(x => x.Name == W + "ins" || x.Name == W + "del");
        }
        if (comments > 0)
            r.Notes.Add($"Comments: {Fmt.Count(comments, "comment", "comments")}, with the names of who wrote them. They are part of the document and stay; delete them in the document if they should not go with it.");
        // An Excel workbook keeps tracked changes as parts under xl/revisions/, so their presence
        // alone is enough for the note.
        if (changes > 0 || zip.Entries.Any(e => e.FullName.StartsWith("xl/revisions/", StringComparison.Ordinal)))
            r.Notes.Add("Tracked changes: the document keeps changes with the names of who made them. They are part of the document and stay; accept or reject them in the document if they should not go with it.");
    }

    public override void Clean(string source, string target, Plan plan)
    {
        using var zip = Open(source);
        // thumb stays null unless the plan drops the preview, so the relationships and content
        // types are then copied byte for byte.
        var thumb = plan.RemovesCopy(Cat.Thumbnail) ? Thumbnail(zip) : null;
        using var o = new ZipArchive(File.Create(target), ZipArchiveMode.Create);
        foreach (var e in zip.Entries)
        {
            if (e == thumb) continue;
            var doc = Parts.Contains(e.FullName) ? Filter(e, plan)
                : thumb != null && e.FullName is "_rels/.rels" or "[Content_Types].xml" ? Unlink(Xml(e), zip, thumb)
                : null;
            var n = o.CreateEntry(e.FullName);
            // Keeps each part's time stamp rather than the time of cleaning.
            n.LastWriteTime = e.LastWriteTime;
            using var s = n.Open();
            // DisableFormatting writes no added whitespace, so text in the parts is not changed.
            if (doc != null) doc.Save(s, SaveOptions.DisableFormatting);
            else { using var i = e.Open(); i.CopyTo(s); }
        }
    }

    /// <summary>The part without the properties the plan takes out, and with the author the user set.</summary>
    private static XDocument Filter(ZipArchiveEntry e, Plan plan)
    {
        var doc = Xml(e);
        foreach (var (x, (_, cat)) in Properties(e.FullName, doc))
            if (plan.RemovesCopy(cat)) x.Remove();
        // The author is set after the removals, so an edited author is written even when the plan
        // removes the Author category. SetElementValue adds the element when it is missing.
        if (e.FullName == CorePart && doc.Root != null && plan.Edits?.Author is { Length: > 0 } a)
        {
            doc.Root.SetElementValue(Dc + "creator", a);
            doc.Root.SetElementValue(Cp + "lastModifiedBy", a);
        }
        return doc;
    }

    /// <summary>The relationships or content types without those of the dropped thumbnail. A default for its
    /// extension stays while another part still has that extension.</summary>
    private static XDocument Unlink(XDocument doc, ZipArchive zip, ZipArchiveEntry thumb)
    {
        var ext = Path.GetExtension(thumb.FullName);
        // A relationship is matched by its Target without a leading slash, an override by "/" plus
        // the path. Extension attributes have no dot, so "jpeg" becomes ".jpeg" before comparing.
        // That default goes only when no other entry ends with the extension; an image1.jpeg in
        // word/media keeps it.
        doc.Root?.Elements().Where(x => ((string?)x.Attribute("Target"))?.TrimStart('/') == thumb.FullName
            || (string?)x.Attribute("PartName") == "/" + thumb.FullName
            || ("." + (string?)x.Attribute("Extension")).Equals(ext, StringComparison.OrdinalIgnoreCase)
               && !zip.Entries.Any(o => o != thumb && o.FullName.EndsWith(ext, StringComparison.OrdinalIgnoreCase))).Remove();
        return doc;
    }
}
