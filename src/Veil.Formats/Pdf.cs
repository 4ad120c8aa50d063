using System;
using Veil.Core;

namespace Veil.Formats;

/// <summary>An error met while opening or reading a PDF.</summary>
public sealed class PdfException(string message, int code = 0) : Exception(message)
{
    /// <summary>The code qpdf gave for the file, zero when there is none.</summary>
    public int Code => code;

    /// <summary>Whether the file is sealed against reading until a password is typed.</summary>
    public bool WrongPassword => code == 4; // qpdf_e_password
}

/// <summary>
/// PDF, read and written through qpdf (PdfDocument). The metadata is the document information dictionary, the XMP
/// stream and the document ID; comments, other annotations and attached files are content and stay.
/// Only the author can be written into a document.
/// </summary>
public sealed class Pdf : Handler
{
    public override string Format => "PDF";
    public override FileKind Kind => FileKind.Document;
    public override bool CanEdit => true;

    /// <summary>Whether "%PDF-" comes within the first kilobyte; some writers put a little before it.</summary>
    public static bool LooksLike(ReadOnlySpan<byte> h) => Bin.IndexOf(h[..Math.Min(h.Length, 1024)], "%PDF-"u8) >= 0;

    /// <summary>What an entry of the information dictionary holds, and its name on screen.</summary>
    static (Cat, string) Classify(string key) => key switch
    {
        "Author" => (Cat.Author, "Author"),
        "Creator" => (Cat.Software, "Program that made it"),
        "Producer" => (Cat.Software, "Program that made the PDF"),
        "Title" => (Cat.Caption, "Title"),
        "Subject" => (Cat.Caption, "Subject"),
        "Keywords" => (Cat.Keywords, "Keywords"),
        "CreationDate" => (Cat.DateTaken, "Date created"),
        "ModDate" => (Cat.DateOther, "Date modified"),
        "Trapped" => (Cat.Technical, "Trapped"),
        "Company" or "Manager" => (Cat.Owner, key),
        _ => (Cat.Other, key),
    };

    /// <summary>The document, or a VeilException with a plain sentence when qpdf cannot open it.</summary>
    static void With(string path, Action<PdfDocument> work)
    {
        try
        {
            using var q = PdfDocument.Open(path);
            work(q);
        }
        catch (PdfException e)
        {
            throw new VeilException(e.WrongPassword
                ? "The PDF is locked with a password. Open it, save a copy without the password and clean that."
                // 2 is qpdf_e_system: the disk or the file system said no
                : e.Code == 2 ? "The PDF could not be read or written: " + e.Message
                : "The file is damaged or cut short, so Veil cannot read it.");
        }
    }

    public override void Read(string path, Report r) => With(path, q =>
    {
        var info = q.Trailer["/Info"];
        foreach (var key in info.Keys)
        {
            var v = info[key];
            // Names arrive with their slash; "/Author" is classified as "Author".
            var (cat, name) = Classify(key[1..]);
            // A value that is not a string, such as a name or a number, is shown as its PDF
            // syntax.
            r.Add(cat, name, v.IsString ? v.Text : v.Unparse, "PDF info", key[1..]);
        }
        var meta = q.Root["/Metadata"];
        if (meta.IsStream)
        {
            var xmp = meta.Data(1, out _);
            try { Xmp.Read(xmp, r, "XMP"); }
            catch (VeilException) { r.Add(Cat.Other, "XMP block that cannot be read", Fmt.Size(xmp.Length), "XMP"); }
        }
        // qpdf keeps the first half of the ID in every copy it writes, so it stays.
        var id = q.Trailer["/ID"];
        if (id.Count > 0) r.Add(Cat.History, "Document ID", Convert.ToHexString(id.At(0).Bytes), "PDF", "ID", true);

        int comments = 0;
        for (int i = 0; i < q.PageCount; i++)
            comments += q.Page(i)["/Annots"].Items.Count(a => a["/Subtype"].Name is not ("/Link" or "/Popup" or "/Widget"));
        if (comments > 0)
            r.Notes.Add($"Comments: the pages carry {Fmt.Count(comments, "comment or other note", "comments and other notes")}; they stay, since they are part of what the document shows.");
        // In a name tree /Names holds key and value in turn, so six items are three files. /Kids
        // nodes are followed down.
        int Files(PdfObject node) => node["/Names"].Count / 2 + node["/Kids"].Items.Sum(Files);
        int files = Files(q.Root["/Names"]["/EmbeddedFiles"]);
        if (files > 0)
            r.Notes.Add($"Attached files: {Fmt.Count(files, "file is", "files are")} attached to the document and stay; each may hold metadata of its own.");
    });

    public override void Clean(string source, string target, Plan plan) => With(source, q =>
    {
        var info = q.Trailer["/Info"];
        foreach (var key in info.Keys)
            if (plan.RemovesCopy(Classify(key[1..]).Item1)) info.Remove(key);
        if (plan.Edits?.Author is { Length: > 0 } author)
        {
            // A document with no information dictionary gets a new indirect one, fetched again so
            // info refers to the one in the trailer.
            if (!info.IsDict) { q.Trailer.Set("/Info", q.Dict().Indirect()); info = q.Trailer["/Info"]; }
            info.Set("/Author", q.Text(author));
        }

        var meta = q.Root["/Metadata"];
        if (meta.IsStream)
        {
            var xmp = meta.Data(1, out _);
            byte[]? kept;
            try { kept = Xmp.Filter(xmp, plan); }
            catch (VeilException) { kept = plan.Removes(Cat.Other) || plan.Removes(Cat.Gps) ? null : xmp; }
            // Null removes the XMP stream from the catalog; a changed packet replaces the stream's
            // data.
            if (kept == null) q.Root.Remove("/Metadata");
            else if (kept != xmp) meta.Replace(kept);
        }
        q.Write(target, new WriteOptions());
    });
}
