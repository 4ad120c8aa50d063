using System.Runtime.InteropServices;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// One object inside a PDF, seen through qpdf. A light handle: the underlying object belongs
/// to the document (PdfDocument) and lives exactly as long as it does.
/// </summary>
public readonly struct PdfObject
{
    public readonly PdfDocument Document; public readonly uint Handle;
    /// <summary>
    /// The handle is only meaningful inside this Document, so a PdfObject must never be used with,
    /// or outlive, another document.
    /// </summary>
    public PdfObject(PdfDocument q, uint h) { Document = q; Handle = h; }
    IntPtr DocumentHandle => Document.Handle;

    // ── kind ─────────────────────────────────────────────────────

    public bool IsNull => Qpdf.qpdf_oh_is_null(DocumentHandle, Handle) != 0 || Qpdf.qpdf_oh_is_initialized(DocumentHandle, Handle) == 0;
    public bool IsDict => Qpdf.qpdf_oh_is_dictionary(DocumentHandle, Handle) != 0;
    public bool IsStream => Qpdf.qpdf_oh_is_stream(DocumentHandle, Handle) != 0;
    /// <summary>A stream has a dictionary too. Every key and <see cref="Dict"/> reach into it.</summary>
    public bool HasKeys => IsDict || IsStream;
    public bool IsArray => Qpdf.qpdf_oh_is_array(DocumentHandle, Handle) != 0;
    public bool IsName => Qpdf.qpdf_oh_is_name(DocumentHandle, Handle) != 0;
    public bool IsString => Qpdf.qpdf_oh_is_string(DocumentHandle, Handle) != 0;
    public bool IsInt => Qpdf.qpdf_oh_is_integer(DocumentHandle, Handle) != 0;
    public bool IsReal => Qpdf.qpdf_oh_is_real(DocumentHandle, Handle) != 0;
    public bool IsNumber => Qpdf.qpdf_oh_is_number(DocumentHandle, Handle) != 0;
    public bool IsBool => Qpdf.qpdf_oh_is_bool(DocumentHandle, Handle) != 0;
    public bool IsIndirect => Qpdf.qpdf_oh_is_indirect(DocumentHandle, Handle) != 0;
    public int Id => Qpdf.qpdf_oh_get_object_id(DocumentHandle, Handle);

    /// <summary>The dictionary this object hangs off (the stream's own, or itself).</summary>
    public PdfObject Dict => IsStream ? Document.Own(Qpdf.qpdf_oh_get_dict(DocumentHandle, Handle)) : this;

    /// <summary>Null when the key is absent or this is not a dictionary, so chains read
    /// as straight lines: o["Parent"]["Kids"].</summary>
    public PdfObject this[string key]
    {
        // Going through Dict lets a stream's keys be read like a dictionary's. A non-dictionary
        // gives a null object instead of failing, so a chain of lookups never throws part way.
        get { var d = Dict; return d.IsDict ? Document.Own(Qpdf.qpdf_oh_get_key(DocumentHandle, d.Handle, Qpdf.CString(key))) : Document.Null(); }
    }

    /// <summary>
    /// Like the indexer, this looks into a stream's own dictionary. It is false for anything that
    /// has no dictionary.
    /// </summary>
    public bool Has(string key) => Dict is { IsDict: true } d && Qpdf.qpdf_oh_has_key(DocumentHandle, d.Handle, Qpdf.CString(key)) != 0;

    /// <summary>Visit the keys of a dictionary or the dictionary part of a stream, which is the
    /// part that holds the metadata worth looking for.</summary>
    public List<string> Keys
    {
        get
        {
            var keys = new List<string>();
            var d = Dict;
            if (!d.IsDict) return keys;
            // The iteration state belongs to the document, not to this object: the calls that
            // follow take only the document handle. No other key iteration on the same document
            // may start before this loop ends.
            Qpdf.qpdf_oh_begin_dict_key_iter(DocumentHandle, d.Handle);
            while (Qpdf.qpdf_oh_dict_more_keys(DocumentHandle) != 0)
                keys.Add(Qpdf.ReadString(Qpdf.qpdf_oh_dict_next_key(DocumentHandle)));
            return keys;
        }
    }

    // ── arrays ───────────────────────────────────────────────────

    public int Count => IsArray ? Qpdf.qpdf_oh_get_array_n_items(DocumentHandle, Handle) : 0;
    public PdfObject At(int i) => Document.Own(Qpdf.qpdf_oh_get_array_item(DocumentHandle, Handle, i));
    /// <summary>Every element; or, for a value that is not an array at all, just that one thing.</summary>
    public IEnumerable<PdfObject> Items
    {
        get
        {
            // A single value that is not an array yields just itself, so a key that may hold one
            // value or an array of them reads the same way. A null yields nothing.
            if (!IsArray) { if (!IsNull) yield return this; yield break; }
            // The count is read once, before the loop, not on every pass.
            int c = Count;
            for (int i = 0; i < c; i++) yield return At(i);
        }
    }

    // ── scalar values ────────────────────────────────────────────

    public long Int(long otherwise = 0) => IsInt ? Qpdf.qpdf_oh_get_int_value(DocumentHandle, Handle) : IsReal ? (long)Qpdf.qpdf_oh_get_numeric_value(DocumentHandle, Handle) : otherwise;
    /// <summary>
    /// IsNumber covers both integers and reals, so an integer comes back as a double.
    /// </summary>
    public double Num(double otherwise = 0) => IsNumber ? Qpdf.qpdf_oh_get_numeric_value(DocumentHandle, Handle) : otherwise;
    public bool Bool(bool otherwise = false) => IsBool ? Qpdf.qpdf_oh_get_bool_value(DocumentHandle, Handle) != 0 : otherwise;
    /// <summary>
    /// Anything that is not a name gives "", the same as an empty name would.
    /// </summary>
    public string Name => IsName ? Qpdf.ReadString(Qpdf.qpdf_oh_get_name(DocumentHandle, Handle)) : "";

    /// <summary>Decoded document text: UTF-16 with BOM (or a UTF-8 BOM) or, for a document
    /// that has neither, PDFDocEncoding.</summary>
    public string Text
    {
        get
        {
            if (!IsString) return "";
            // The length comes back separately because the text may hold NUL characters, so it is
            // not read up to a terminator.
            var a = Qpdf.qpdf_oh_get_binary_utf8_value(DocumentHandle, Handle, out var n);
            // A null pointer or a zero length both give "".
            return a != IntPtr.Zero && n != 0 ? Marshal.PtrToStringUTF8(a, (int)n) : "";
        }
    }
    /// <summary>The bytes as they are in the file: an ID, or image data read back out of a stream.</summary>
    public byte[] Bytes
    {
        get
        {
            if (!IsString) return [];
            var a = Qpdf.qpdf_oh_get_binary_string_value(DocumentHandle, Handle, out var n);
            var c = new byte[(int)n];
            // With zero length the pointer is never read.
            if (n > 0) Marshal.Copy(a, c, 0, c.Length);
            return c;
        }
    }
    /// <summary>A number's own text, with no reformatting.</summary>
    public string RealText => IsReal ? Qpdf.ReadString(Qpdf.qpdf_oh_get_real_value(DocumentHandle, Handle)) : "";

    /// <summary>The object back out as one line of PDF syntax, for diagnostics.</summary>
    public string Unparse => Qpdf.ReadString(Qpdf.qpdf_oh_unparse(DocumentHandle, Handle));
    /// <summary>
    /// An indirect reference is replaced by the object it points to, where Unparse would print the
    /// reference itself.
    /// </summary>
    public string UnparseResolved => Qpdf.ReadString(Qpdf.qpdf_oh_unparse_resolved(DocumentHandle, Handle));

    // ── writing ──────────────────────────────────────────────────

    public PdfObject Set(string key, PdfObject value) { Qpdf.qpdf_oh_replace_key(DocumentHandle, Dict.Handle, Qpdf.CString(key), value.Handle); return this; }
    /// <summary>
    /// The string becomes a PDF name, not a PDF string: Set("Type", "Page") stores /Page.
    /// </summary>
    public PdfObject Set(string key, string name) => Set(key, Document.Name(name));
    public PdfObject Set(string key, long value) => Set(key, Document.Int(value));
    /// <summary>
    /// Unlike the indexer, this does nothing to an object that has no dictionary.
    /// </summary>
    public void Remove(string key) { var d = Dict; if (d.IsDict) Qpdf.qpdf_oh_remove_key(DocumentHandle, d.Handle, Qpdf.CString(key)); }
    /// <summary>
    /// Returns this, so several appends can be chained.
    /// </summary>
    public PdfObject Add(PdfObject item) { Qpdf.qpdf_oh_append_item(DocumentHandle, Handle, item.Handle); return this; }
    /// <summary>
    /// Items at and after the index move up by one.
    /// </summary>
    public void Insert(int at, PdfObject item) => Qpdf.qpdf_oh_insert_item(DocumentHandle, Handle, at, item.Handle);
    public void SetAt(int at, PdfObject item) => Qpdf.qpdf_oh_set_array_item(DocumentHandle, Handle, at, item.Handle);
    /// <summary>
    /// Items after the index move down by one.
    /// </summary>
    public void Erase(int at) => Qpdf.qpdf_oh_erase_item(DocumentHandle, Handle, at);

    /// <summary>Give a direct value an object number of its own, so page content or an image
    /// can be rebuilt against it. Returns the handle that now refers to the same value.</summary>
    public PdfObject Indirect() => Document.Own(Qpdf.qpdf_make_indirect_object(DocumentHandle, Handle));

    // ── streams ──────────────────────────────────────────────────

    /// <summary>The stream's data at qpdf's decode level <paramref name="level"/>; decoded says
    /// whether the filters were undone.</summary>
    public byte[] Data(int level, out bool decoded)
    {
        // Check runs before the buffer is touched, so an error is raised before any copy is made.
        Document.Check(Qpdf.qpdf_oh_get_stream_data(DocumentHandle, Handle, level, out int was, out var b, out var n));
        // The data is copied into managed memory first and the native buffer freed after.
        // Reversing the two would read freed memory. The buffer is freed whenever one came back,
        // even with zero length.
        decoded = was != 0; var d = new byte[(long)n]; if (n > 0) Marshal.Copy(b, d, 0, d.Length); if (b != IntPtr.Zero) Qpdf.qpdf_oh_free_buffer(ref b); return d;
    }
    /// <summary>What a page actually draws: the /Contents streams joined.</summary>
    public byte[] PageContent()
    {
        Document.Check(Qpdf.qpdf_oh_get_page_content_data(DocumentHandle, Handle, out var b, out var n));
        // As in Data: copy first, then free the native buffer.
        var d = new byte[(long)n]; if (n > 0) Marshal.Copy(b, d, 0, d.Length); if (b != IntPtr.Zero) Qpdf.qpdf_oh_free_buffer(ref b); return d;
    }
    /// <summary>Replace a stream's data, raw or through a filter. Filter names are without
    /// the leading slash: "FlateDecode".</summary>
    public void Replace(byte[] data, string? filter = null, PdfObject? parms = null)
        => Qpdf.qpdf_oh_replace_stream_data(DocumentHandle, Handle, data.Length == 0 ? [(byte)0] : data, (nuint)data.Length,
               filter == null ? Document.Null().Handle : Document.Name(filter).Handle, parms is { } p ? p.Handle : Document.Null().Handle);
}
