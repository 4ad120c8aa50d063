/*
 * Builds small Word packages in memory and checks how Registry reads, cleans and edits them. Zip
 * writes named UTF-8 entries into an archive, Temp.File puts those bytes on disk, Registry.Inspect
 * reports fields, notes and problems, and the handler from Registry.For writes a cleaned copy that
 * Part reads back one entry at a time. Docx is the shared fixture, with core, app and custom
 * properties, a thumbnail, a comment and a tracked insertion.
 */
using System.IO.Compression;
using System.Text;

namespace Veil.Tests;

public class OfficeTests
{
    /// <summary>
    /// W is the WordprocessingML namespace; Ox is the common prefix from which the package,
    /// relationship and property namespaces in Docx are built.
    /// </summary>
    const string W = "http://schemas.openxmlformats.org/wordprocessingml/2006/main", Ox = "http://schemas.openxmlformats.org/";

    /// <summary>
    /// Entries are written in the order given, and the cleaning test compares entry order, so the
    /// order of the parts matters.
    /// </summary>
    static byte[] Zip(params (string Name, string Text)[] parts)
    {
        var m = new MemoryStream();
        // leaveOpen is true and the archive is disposed before ToArray, because the central
        // directory is only written on dispose; reading the stream any earlier would give a
        // cut-short zip.
        using (var z = new ZipArchive(m, ZipArchiveMode.Create, true))
            foreach (var (n, t) in parts)
                using (var s = z.CreateEntry(n).Open()) s.Write(Encoding.UTF8.GetBytes(t));
        return m.ToArray();
    }

    /// <summary>
    /// GetEntry is followed by "!", so asking for an entry that is not there throws instead of
    /// returning empty text.
    /// </summary>
    static string Part(string path, string name)
    {
        using var z = ZipFile.OpenRead(path);
        using var s = new StreamReader(z.GetEntry(name)!.Open());
        return s.ReadToEnd();
    }

    /// <summary>
    /// The thumbnail is kept last so that SkipLast(1) gives the entries expected after cleaning.
    /// </summary>
    static readonly (string, string)[] Docx =
    [
        ("[Content_Types].xml", $"""<Types xmlns="{Ox}package/2006/content-types"><Default Extension="xml" ContentType="application/xml"/><Default Extension="jpeg" ContentType="image/jpeg"/></Types>"""),
        ("_rels/.rels", $"""<Relationships xmlns="{Ox}package/2006/relationships"><Relationship Id="r1" Type="{Ox}officeDocument/2006/relationships/officeDocument" Target="word/document.xml"/><Relationship Id="r2" Type="{Ox}package/2006/relationships/metadata/thumbnail" Target="docProps/thumbnail.jpeg"/></Relationships>"""),
        ("word/document.xml", $"""<w:document xmlns:w="{W}"><w:body><w:p><w:ins w:author="Ann"><w:r><w:t>Hello</w:t></w:r></w:ins></w:p></w:body></w:document>"""),
        ("word/comments.xml", $"""<w:comments xmlns:w="{W}"><w:comment w:id="0" w:author="Ann"><w:p/></w:comment></w:comments>"""),
        ("docProps/core.xml", $"""<cp:coreProperties xmlns:cp="{Ox}package/2006/metadata/core-properties" xmlns:dc="http://purl.org/dc/elements/1.1/" xmlns:dcterms="http://purl.org/dc/terms/"><dc:creator>Ann Smith</dc:creator><cp:lastModifiedBy>Bob</cp:lastModifiedBy><dcterms:created>2024-01-02T10:00:00Z</dcterms:created><dc:title>Plans</dc:title></cp:coreProperties>"""),
        ("docProps/app.xml", $"""<Properties xmlns="{Ox}officeDocument/2006/extended-properties"><Application>Microsoft Office Word</Application><Company>Acme</Company><Pages>1</Pages></Properties>"""),
        ("docProps/custom.xml", $"""<Properties xmlns="{Ox}officeDocument/2006/custom-properties" xmlns:vt="{Ox}officeDocument/2006/docPropsVTypes"><property pid="2" name="Client"><vt:lpwstr>Globex</vt:lpwstr></property></Properties>"""),
        ("docProps/thumbnail.jpeg", "not really a picture"),
    ];

    [Fact]
    public void A_word_document_is_read_and_cleaned_at_each_level()
    {
        using var t = new Temp();
        var path = t.File("a.docx", Zip(Docx));
        var r = Registry.Inspect(path);
        Assert.Null(r.Problem);
        Assert.Equal("Word document", r.Format);
        Assert.True(r.CanEdit);
        // Fields come in part order: core, then app, then custom, then the thumbnail, whose "20 B"
        // is the byte count of its 20-character ASCII text.
        Assert.Equal(
            [(Cat.Author, "Ann Smith"), (Cat.Author, "Bob"), (Cat.DateTaken, "2024-01-02T10:00:00Z"), (Cat.Caption, "Plans"),
             (Cat.Software, "Microsoft Office Word"), (Cat.Owner, "Acme"), (Cat.Technical, "1"), (Cat.Other, "Globex"), (Cat.Thumbnail, "20 B")],
            r.Fields.Select(f => (f.Cat, f.Value)));
        // Notes are compared only by the text before the first colon, so the wording after it may
        // change; a note with no colon would make the range throw.
        Assert.Equal(["Comments", "Tracked changes"], r.Notes.Select(n => n[..n.IndexOf(':')]));

        // Personal keeps the created date and the page count, while Everything leaves no field at
        // all.
        foreach (var (level, left) in new[] { (Level.Personal, new[] { "2024-01-02T10:00:00Z", "1" }), (Level.Everything, []) })
        {
            var dst = Path.Combine(t.Dir, level + ".docx");
            Registry.For(path, out _)!.Clean(path, dst, Plan.For(level));
            var after = Registry.Inspect(dst);
            Assert.Null(after.Problem);
            Assert.Equal(left, after.Fields.Select(f => f.Value));
            // At both levels the comment and the tracked change are still reported, and
            // document.xml stays byte for byte as it was, so the body is never rewritten.
            Assert.Equal(2, after.Notes.Count);
            using (var z = ZipFile.OpenRead(dst))
                Assert.Equal(Docx.Select(p => p.Item1).SkipLast(1), z.Entries.Select(e => e.FullName));
            // The thumbnail relationship and the jpeg content type go too, so the package never
            // points at a part it no longer has.
            Assert.DoesNotContain("thumbnail", Part(dst, "_rels/.rels"));
            Assert.DoesNotContain("jpeg", Part(dst, "[Content_Types].xml"));
            Assert.Equal(Docx[2].Item2, Part(dst, "word/document.xml"));
        }
    }

    [Fact]
    public void The_author_is_set_or_cleared_by_an_edit()
    {
        using var t = new Temp();
        var path = t.File("a.docx", Zip(Docx));
        // A non-empty author replaces both the creator and the last-modified-by values; an empty
        // one removes both.
        foreach (var (author, expected) in new[] { ("Eve", new[] { "Eve", "Eve" }), ("", []) })
        {
            var plan = Plan.For(Level.EditOnly);
            plan.Edits = new Edits { Author = author };
            // The author goes into the output name so each pass writes its own file; the empty
            // author gives "b.docx".
            var dst = Path.Combine(t.Dir, author + "b.docx");
            Registry.For(path, out _)!.Clean(path, dst, plan);
            var after = Registry.Inspect(dst);
            Assert.Equal(expected, after.Fields.Where(f => f.Cat == Cat.Author).Select(f => f.Value));
            // Seven is the nine fixture fields minus the two authors, so an EditOnly run leaves
            // every other field, the thumbnail included.
            Assert.Equal(7, after.Fields.Count(f => f.Cat != Cat.Author));
        }
    }

    [Fact]
    public void Zips_that_are_not_sound_office_documents_are_problems()
    {
        using var t = new Temp();
        // A zip with no Office parts and a docx with malformed core properties must each give a
        // problem naming the cause and must not be cleanable.
        foreach (var (zip, why) in new[]
        {
            (Zip(("hello.txt", "hi")), "not a Word, Excel or PowerPoint document"),
            (Zip([.. Docx.Where(p => p.Item1 != "docProps/core.xml"), ("docProps/core.xml", "<broken")]), "docProps/core.xml is not readable XML"),
        })
        {
            var r = Registry.Inspect(t.File("x.docx", zip));
            Assert.Contains(why, r.Problem);
            Assert.False(r.CanClean);
        }
    }
}
