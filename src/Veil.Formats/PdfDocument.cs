using System.Runtime.InteropServices;
using Veil.Core;

namespace Veil.Formats;

/// <summary>
/// A loaded PDF document and the engine that holds it. Every PdfObject carries a reference to
/// one of these; close it and they all stop working. The funnel point that turns qpdf's error
/// slot into a PdfException, so we cannot forget to look.
/// </summary>
public sealed class PdfDocument : IDisposable
{
    private IntPtr _handle;
    public string Path { get; private set; } = "";
    public List<string> Warnings { get; } = new();
    Qpdf.ProgressFn? _progress;
    readonly List<uint> _live = new();

    private PdfDocument()
    {
        _handle = Qpdf.qpdf_init();
        Qpdf.qpdf_silence_errors(_handle);      // read errors through one channel, not two
        Qpdf.qpdf_set_suppress_warnings(_handle, 1);
    }
    internal IntPtr Handle => _handle;

    public static string LibraryVersion => Qpdf.ReadString(Qpdf.qpdf_get_qpdf_version());

    public static PdfDocument Open(string path, string? password = null)
    {
        if (!File.Exists(path)) throw new PdfException(path + " is no longer there.");
        // Null means no password; this first attempt uses CString's default encoding.
        var passwords = new List<byte[]?> { password == null ? null : Qpdf.CString(password) };
        // 40-bit RC4 passwords were taken as Latin-1 on both sides, and files with such users
        // are still out there. If the text was not ASCII, it is worth one more try that way.
        if (password != null && password.Any(c => c > 127 && c < 256)) passwords.Add(Qpdf.CString(password, System.Text.Encoding.Latin1));
        PdfException? last = null;
        foreach (var pw in passwords)
        {
            // Each attempt gets its own engine, and a failed one is disposed before the next try.
            var d = new PdfDocument { Path = path };
            try
            {
                d.Check(Qpdf.qpdf_read(d._handle, Qpdf.CString(path), pw));
                return d;
            }
            catch (PdfException ex) { d.Dispose(); last = ex; if (!ex.WrongPassword) break; }
        }
        // last is never null here: the list is never empty, and every attempt that does not return
        // sets it.
        throw last!;
    }

    /// <summary>A new document with no pages, for Split to fill.</summary>
    public static PdfDocument Empty()
    {
        var d = new PdfDocument();
        d.Check(Qpdf.qpdf_empty_pdf(d._handle));
        return d;
    }

    public void Dispose()
    {
        // qpdf_cleanup takes the handle by ref. Zeroing it afterwards makes a second Dispose do
        // nothing.
        if (_handle != IntPtr.Zero) Qpdf.qpdf_cleanup(ref _handle);
        _handle = IntPtr.Zero;
    }

    void Drain()
    {
        // Keep the first 40 warnings; the rest are taken off the queue and dropped.
        while (Qpdf.qpdf_more_warnings(_handle) != 0)
        {
            var e = Qpdf.qpdf_next_warning(_handle);
            var w = Qpdf.ReadString(Qpdf.qpdf_get_error_full_text(_handle, e));
            // Every warning is taken off the queue so it does not pile up, but at most 40 are
            // kept.
            if (Warnings.Count < 40) Warnings.Add(w);
        }
    }

    internal void Check(int code)
    {
        Drain();
        // Only bit 2 of the result raises an error; any other bits pass once the warnings are
        // drained.
        if ((code & 2) == 0) return;
        // The error bit with no error recorded still throws, with a fixed message.
        if (Qpdf.qpdf_has_error(_handle) == 0) throw new PdfException("The PDF library reported an error it did not describe.");
        var e = Qpdf.qpdf_get_error(_handle);
        throw new PdfException(Qpdf.ReadString(Qpdf.qpdf_get_error_full_text(_handle, e)), Qpdf.qpdf_get_error_code(_handle, e));
    }

    /// <summary>The error left behind by a qpdf_oh_* call, or null when there is none.</summary>
    public string? TakeObjectError()
    {
        Drain();
        return Qpdf.qpdf_has_error(_handle) == 0 ? null : Qpdf.ReadString(Qpdf.qpdf_get_error_full_text(_handle, Qpdf.qpdf_get_error(_handle)));
    }

    /// <summary>
    /// Every handle made through Own is recorded, so Release can free it later.
    /// </summary>
    internal PdfObject Own(uint h) { _live.Add(h); return new PdfObject(this, h); }

    /// <summary>A watermark for the handles we create: marking before and releasing after caps
    /// the handle table on a long session. Handles passed to Release as keep survive it.</summary>
    public int Mark() => _live.Count;

    public void Release(int mark, params PdfObject[] keep)
    {
        // A mark at or past the count means nothing was made since, and there is nothing to
        // release.
        if (mark >= _live.Count) return;
        List<uint>? kept = null;
        for (int i = mark; i < _live.Count; i++)
        {
            uint h = _live[i];
            // A keep object from another document never matches, even with the same handle number.
            if (keep.Length > 0 && System.Array.Exists(keep, k => k.Handle == h && ReferenceEquals(k.Document, this)))
                (kept ??= new()).Add(h);
            else
                Qpdf.qpdf_oh_release(_handle, h);
        }
        _live.RemoveRange(mark, _live.Count - mark);
        // Kept handles go back at the end of the list, so a later Release from an earlier mark
        // still frees them.
        if (kept != null) _live.AddRange(kept);
    }

    // ── document structure ───────────────────────────────────────

    public PdfObject Root => Own(Qpdf.qpdf_get_root(_handle));
    public PdfObject Trailer => Own(Qpdf.qpdf_get_trailer(_handle));
    public int PageCount => Qpdf.qpdf_get_num_pages(_handle);
    public PdfObject Page(int index) => Own(Qpdf.qpdf_get_page_n(_handle, (nuint)index));
    public PdfObject ById(int id, int gen = 0) => Own(Qpdf.qpdf_get_object_by_id(_handle, id, gen));
    /// <summary>The page holding the object with this id, so a link target or an outline
    /// destination can be checked for what it points to.</summary>
    public int FindPage(int id, int gen = 0) => Qpdf.qpdf_find_page_by_id(_handle, id, gen);

    public string Version => Qpdf.ReadString(Qpdf.qpdf_get_pdf_version(_handle));
    public bool Encrypted => Qpdf.qpdf_is_encrypted(_handle) != 0;

    // ── permissions ──
    // A document encrypted with an empty user password is why a viewer silently refuses to
    // print: the print bit is off. Reading these now means we can say so when we rewrite it.
    public bool AllowExtract => Qpdf.qpdf_allow_extract_all(_handle) != 0;
    public bool AllowPrintLow => Qpdf.qpdf_allow_print_low_res(_handle) != 0;
    public bool AllowPrintHigh => Qpdf.qpdf_allow_print_high_res(_handle) != 0;
    public bool AllowAssembly => Qpdf.qpdf_allow_modify_assembly(_handle) != 0;
    public bool AllowForm => Qpdf.qpdf_allow_modify_form(_handle) != 0;
    public bool AllowAnnotate => Qpdf.qpdf_allow_modify_annotation(_handle) != 0;
    public bool AllowModifyOther => Qpdf.qpdf_allow_modify_other(_handle) != 0;

    // ── creating objects ─────────────────────────────────────────

    public PdfObject Null() => Own(Qpdf.qpdf_oh_new_null(_handle));
    public PdfObject Bool(bool v) => Own(Qpdf.qpdf_oh_new_bool(_handle, v ? 1 : 0));
    public PdfObject Int(long v) => Own(Qpdf.qpdf_oh_new_integer(_handle, v));
    /// <summary>
    /// Goes through Num so a real is never written with a comma or an exponent.
    /// </summary>
    public PdfObject Real(double v) => Own(Qpdf.qpdf_oh_new_real_from_string(_handle, Qpdf.CString(Num(v))));
    public PdfObject Name(string name) => Own(Qpdf.qpdf_oh_new_name(_handle, Qpdf.CString(name)));
    public PdfObject Dict() => Own(Qpdf.qpdf_oh_new_dictionary(_handle));
    public PdfObject Array() => Own(Qpdf.qpdf_oh_new_array(_handle));
    public PdfObject Stream() => Own(Qpdf.qpdf_oh_new_stream(_handle));
    public PdfObject Parse(string text) => Own(Qpdf.qpdf_oh_parse(_handle, Qpdf.CString(text)));
    /// <summary>
    /// A zero-length array is swapped for a one-byte one; the length passed stays 0, so the string
    /// is still empty.
    /// </summary>
    public PdfObject Text(string s) { var b = System.Text.Encoding.UTF8.GetBytes(s); return Own(Qpdf.qpdf_oh_new_binary_unicode_string(_handle, b.Length == 0 ? new byte[1] : b, (nuint)b.Length)); }
    public PdfObject Bytes(byte[] b) => Own(Qpdf.qpdf_oh_new_binary_string(_handle, b.Length == 0 ? new byte[1] : b, (nuint)b.Length));
    public PdfObject Rect(double x0, double y0, double x1, double y1) => Parse($"[{Num(x0)} {Num(y0)} {Num(x1)} {Num(y1)}]");

    /// <summary>One place the numbers in a content stream are turned into text. Fixed-point,
    /// never exponent ("1E-05") or locale ("0,5"): a content stream is an operator sequence,
    /// and both of those read as something else.</summary>
    public static string Num(double v)
    {
        // NaN and infinity are written as 0.
        if (double.IsNaN(v) || double.IsInfinity(v)) v = 0;
        string s = v.ToString("0.#####", System.Globalization.CultureInfo.InvariantCulture);
        // At most five decimals: 0.000001 rounds to "0" and -0.000001 to "-0", which becomes "0".
        return s == "-0" ? "0" : s;
    }

    // ── cloning between documents ────────────────────────────────

    /// <summary>Bring an object from another open document into this one.</summary>
    public PdfObject Copy(PdfDocument from, PdfObject foreign)
        => Own(Qpdf.qpdf_oh_copy_foreign_object(_handle, from._handle, foreign.Handle));

    /// <summary>Splice one page from another document into the page tree at the end, updating
    /// the Pages /Kids and /Count for you.</summary>
    public void AddPage(PdfDocument from, PdfObject page)
        => Check(Qpdf.qpdf_add_page(_handle, from._handle, page.Handle, 0));

    /// <summary>Delete a page from the page tree, wherever it sits, rewiring the Pages /Kids and
    /// /Count around it.</summary>
    public void RemovePage(PdfObject page) => Check(Qpdf.qpdf_remove_page(_handle, page.Handle));

    /// <summary>Re-seat every page handle after structural page edits (AddPage/RemovePage).</summary>
    public void RefreshPages() => Check(Qpdf.qpdf_update_all_pages_cache(_handle));

    public int MaxId()
    {
        // A fresh indirect object takes the next free id; the probe is released again.
        int n = Mark();
        // The probe is the next free id, so MaxId is one more than the highest id in use.
        var probe = Null().Indirect();
        var id = probe.Id;
        Release(n);
        return id;
    }

    // ── writing ──────────────────────────────────────────────────
    public void Write(string path, WriteOptions o, Action<int>? progress = null)
    {
        Check(Qpdf.qpdf_init_write(_handle, Qpdf.CString(path)));
        Qpdf.qpdf_set_object_stream_mode(_handle, o.ObjectStreams ? 2 : 1);
        Qpdf.qpdf_set_stream_data_mode(_handle, 1);   // keep each stream's compression as it is

        if (o.UserPassword != null || o.OwnerPassword != null)
        {
            // An empty or missing owner password falls back to the user password; a missing user
            // password is empty.
            string user = o.UserPassword ?? "", owner = string.IsNullOrEmpty(o.OwnerPassword) ? user : o.OwnerPassword!;
            int ex = o.AllowCopy ? 1 : 0, mod = o.AllowEdit ? 1 : 0;
            // Revisions 2 to 4 take their passwords as Latin-1 bytes; revision 6 uses CString's
            // default encoding.
            if (o.OldRevision == 2) Qpdf.qpdf_set_r2_encryption_parameters_insecure(_handle, Qpdf.CString(user, System.Text.Encoding.Latin1), Qpdf.CString(owner, System.Text.Encoding.Latin1), o.Print == Print.None ? 0 : 1, mod, ex, mod);
            else if (o.OldRevision == 3) Qpdf.qpdf_set_r3_encryption_parameters_insecure(_handle, Qpdf.CString(user, System.Text.Encoding.Latin1), Qpdf.CString(owner, System.Text.Encoding.Latin1), 1, ex, mod, mod, mod, mod, (int)o.Print);
            else if (o.OldRevision == 4) Qpdf.qpdf_set_r4_encryption_parameters_insecure(_handle, Qpdf.CString(user, System.Text.Encoding.Latin1), Qpdf.CString(owner, System.Text.Encoding.Latin1), 1, ex, mod, mod, mod, mod, (int)o.Print, 1, 1);
            else Qpdf.qpdf_set_r6_encryption_parameters2(_handle, Qpdf.CString(user), Qpdf.CString(owner), 1,
                o.AllowCopy ? 1 : 0, o.AllowEdit ? 1 : 0, o.AllowEdit ? 1 : 0,
                o.AllowEdit ? 1 : 0, o.AllowEdit ? 1 : 0, (int)o.Print, 1);
        }
        else if (o.KeepEncryption == false) Qpdf.qpdf_set_preserve_encryption(_handle, 0);
        // A minimum version, when one is asked for, raises the version the file declares.
        if (o.MinVersion is { Length: > 0 }) Qpdf.qpdf_set_minimum_pdf_version(_handle, Qpdf.CString(o.MinVersion!));

        if (progress != null)
        {
            // The delegate is kept in a field and in GC.KeepAlive, because native code calls it
            // during qpdf_write and it must not be collected before then.
            _progress = (percent, _) => progress(percent);
            Qpdf.qpdf_register_progress_reporter(_handle, _progress, IntPtr.Zero);
        }
        Check(Qpdf.qpdf_write(_handle));
        GC.KeepAlive(_progress);
    }
}
