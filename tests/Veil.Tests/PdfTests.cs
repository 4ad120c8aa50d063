/*
 * Builds a one-page PDF by hand and checks the PDF handler through Registry.Inspect and
 * Cleaner.Run. Doc writes five objects, records where each begins, then adds a cross-reference
 * table and a trailer that point at the catalog, the information dictionary and the ID, so the
 * file can be parsed as written. Run inspects a file, passes the result and its handler to Cleaner
 * with a target folder, and returns the single result. The tests cover inspection, three plans, a
 * truncated file and a password-protected one.
 */
using System.Text;

namespace Veil.Tests;

public class PdfTests
{
    /// <summary>
    /// The XMP packet is the stream of object 4; its Length is Packet.Length, and that equals the
    /// byte count because every character is ASCII and Latin1 encodes each as one byte.
    /// </summary>
    const string Packet = "<?xpacket begin=\"\" id=\"W5M0MpCehiHzreSzNTczkc9d\"?><x:xmpmeta xmlns:x=\"adobe:ns:meta/\">"
        + "<rdf:RDF xmlns:rdf=\"http://www.w3.org/1999/02/22-rdf-syntax-ns#\"><rdf:Description rdf:about=\"\""
        + " xmlns:dc=\"http://purl.org/dc/elements/1.1/\" xmlns:xmp=\"http://ns.adobe.com/xap/1.0/\""
        + " xmp:CreatorTool=\"Writer\" xmp:CreateDate=\"2024-01-02T03:04:05Z\"><dc:creator><rdf:Seq><rdf:li>Alice</rdf:li>"
        + "</rdf:Seq></dc:creator></rdf:Description></rdf:RDF></x:xmpmeta><?xpacket end=\"w\"?>";

    /// <summary>One page with a comment on it, an information dictionary, an XMP stream and an ID.</summary>
    static byte[] Doc()
    {
        // Objects are numbered by position from 1 (catalog 1, pages 2, page 3, metadata 4, info
        // 5), and references such as "2 0 R" depend on this order.
        string[] objs =
        [
            "<< /Type /Catalog /Pages 2 0 R /Metadata 4 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 200 200] /Annots [<< /Type /Annot /Subtype /Text /Rect [0 0 9 9] /Contents (Note) >>] >>",
            $"<< /Type /Metadata /Subtype /XML /Length {Packet.Length} >>\nstream\n{Packet}\nendstream",
            "<< /Author (Alice) /Producer (Writer 1.0) /CreationDate (D:20240102030405Z) /ModDate (D:20240103030405Z) >>",
        ];
        var s = new StringBuilder("%PDF-1.7\n");
        var at = new List<int>();
        // Each offset is taken before its object is appended; with Latin1, one character is one
        // byte, so these are the byte offsets the table needs.
        for (int i = 0; i < objs.Length; i++) { at.Add(s.Length); s.Append($"{i + 1} 0 obj\n{objs[i]}\nendobj\n"); }
        int xref = s.Length;
        // The table starts at object 0, the free-list head with generation 65535, so it lists
        // objs.Length + 1 = 6 entries.
        s.Append($"xref\n0 {objs.Length + 1}\n0000000000 65535 f \n");
        // Each entry is a ten-digit offset, a generation, "n" and a space plus newline, which
        // gives the fixed 20 bytes per entry.
        foreach (var a in at) s.Append($"{a:D10} 00000 n \n");
        s.Append($"trailer\n<< /Size {objs.Length + 1} /Root 1 0 R /Info 5 0 R /ID [<0102030405060708> <0102030405060708>] >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(s.ToString());
    }

    /// <summary>
    /// The handler from Inspect is passed on with its result, and only one file is run, so
    /// Results[0] is that file.
    /// </summary>
    static Result Run(string path, Plan plan, string folder)
    {
        var before = Registry.Inspect(path, out var handler);
        return Cleaner.Run([(before, handler!)], plan, new Options { Where = Dest.Folder, Folder = folder }).Results[0];
    }

    [Fact]
    public void Pdf_is_inspected_cleaned_at_each_level_and_its_author_set()
    {
        using var t = new Temp();
        var path = t.File("a.pdf", Doc());
        var r = Registry.Inspect(path);
        Assert.Null(r.Problem);
        Assert.True(r.CanEdit);
        Assert.Equal(("PDF", FileKind.Document), (r.Format, r.Kind));
        Assert.Contains(r.Fields, f => f is { Cat: Cat.Author, Value: "Alice", Source: "PDF info" });
        Assert.Contains(r.Fields, f => f is { Cat: Cat.Author, Value: "Alice", Source: "XMP" });
        Assert.Contains(r.Fields, f => f is { Cat: Cat.Software, Value: "Writer 1.0" });
        Assert.Contains(r.Fields, f => f is { Cat: Cat.DateTaken, Value: "D:20240102030405Z" });
        // The trailer ID is reported as a History field with Fixed set; below it is the one field
        // that Personal leaves.
        Assert.Contains(r.Fields, f => f is { Cat: Cat.History, Value: "0102030405060708", Fixed: true });
        Assert.StartsWith("Comments: the pages carry 1 comment", Assert.Single(r.Notes));

        // Personal: the names and programs go, the dates stay; the ID is rewritten by qpdf, never removed.
        var personal = Run(path, Plan.For(Level.Personal), Path.Combine(t.Dir, "p"));
        // Partly, because the document ID is still there after cleaning.
        Assert.Equal(Outcome.Partly, personal.Outcome);
        Assert.Equal("Document ID", Assert.Single(personal.Remaining).Name);
        var after = personal.After!.Fields;
        Assert.DoesNotContain(after, f => f.Cat is Cat.Author or Cat.Software);
        Assert.Contains(after, f => f is { Cat: Cat.DateTaken, Source: "PDF info" });
        Assert.Contains(after, f => f is { Cat: Cat.DateTaken, Source: "XMP" });

        // Everything: the information entries go and the XMP stream with them.
        var all = Run(path, Plan.For(Level.Everything), Path.Combine(t.Dir, "e"));
        // The raw bytes are checked as well, so the catalog's /Metadata entry must be gone from
        // the file, not just missing from the report.
        Assert.Equal("Document ID", Assert.Single(all.After!.Fields).Name);
        Assert.DoesNotContain("/Metadata", Encoding.Latin1.GetString(File.ReadAllBytes(all.Output!)));

        // An edit: the new author is written and the old one goes from the XMP too.
        var plan = Plan.For(Level.EditOnly);
        plan.Edits = new Edits { Author = "Bob" };
        var edited = Run(path, plan, Path.Combine(t.Dir, "a"));
        // One author field is left after the edit, while the XMP creator tool stays, so EditOnly
        // touches only the author.
        Assert.Equal("Bob", Assert.Single(edited.After!.Fields, f => f.Cat == Cat.Author).Value);
        Assert.Contains(edited.After.Fields, f => f is { Cat: Cat.Software, Source: "XMP" });
    }

    [Fact]
    public void Damaged_or_locked_pdf_is_a_problem_not_a_crash()
    {
        using var t = new Temp();
        var doc = Doc();
        // Half of the bytes cuts off the cross-reference table and trailer, which gives the
        // damaged-file message rather than an exception.
        var cut = t.File("cut.pdf", doc[..(doc.Length / 2)]);
        Assert.Equal("The file is damaged or cut short, so Veil cannot read it.", Registry.Inspect(cut).Problem);

        var locked = Path.Combine(t.Dir, "locked.pdf");
        // A copy locked with a user password must be reported with a password problem, and
        // cleaning it must throw VeilException rather than some other exception.
        using (var q = PdfDocument.Open(t.File("open.pdf", doc))) q.Write(locked, new WriteOptions { UserPassword = "secret" });
        var r = Registry.Inspect(locked);
        Assert.Contains("password", r.Problem);
        Assert.False(r.CanClean);
        Assert.Throws<VeilException>(() => new Pdf().Clean(locked, Path.Combine(t.Dir, "out.pdf"), new Plan()));
    }
}
