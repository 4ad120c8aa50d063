/*
 * Binds the qpdf native library for use from C#. The fixed order is qpdf_init to get a document
 * handle, then qpdf_read or qpdf_empty_pdf, then object and page calls, then qpdf_init_write, the
 * write settings and qpdf_write, and last qpdf_cleanup. Every call after qpdf_init takes that
 * handle first. An object handle only has meaning together with the document handle that gave it.
 * Text pointers that qpdf returns are read at once with ReadString. Stream and page-content
 * buffers are the only results handed to qpdf_oh_free_buffer.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Veil.Formats;

/// <summary>
/// qpdf's C API (qpdf-c.h), as PdfDocument and PdfObject call it. qpdf.dll sits beside the program on Windows;
/// elsewhere the runtime finds libqpdf.so. Handles are qpdf_data (IntPtr) and qpdf_oh (uint);
/// every text goes in as NUL-terminated bytes (<see cref="CString"/>) and comes out through <see cref="ReadString"/>.
/// </summary>
internal static class Qpdf
{
    /// <summary>
    /// Every DllImport below names this constant, so changing it rebinds all of them together; the
    /// runtime adds the platform's file prefix and extension when probing.
    /// </summary>
    const string Library = "qpdf";

    /// <summary>What qpdf calls while it writes, with how far it has got.</summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate void ProgressFn(int percent, IntPtr data);

    /// <summary>The text as NUL-terminated bytes, UTF-8 unless another encoding is given.</summary>
    public static byte[] CString(string s, Encoding? encoding = null) => [.. (encoding ?? Encoding.UTF8).GetBytes(s), 0];

    /// <summary>A UTF-8 string qpdf hands back; empty for none.</summary>
    public static string ReadString(IntPtr p) => Marshal.PtrToStringUTF8(p) ?? "";

    /// <summary>qpdf has no call of its own for this: the buffers qpdf_oh_get_stream_data and
    /// qpdf_oh_get_page_content_data give are malloc'd for the caller, so they go back through the
    /// C runtime.</summary>
    public static unsafe void qpdf_oh_free_buffer(ref IntPtr buffer)
    {
        // NativeMemory.Free passes the pointer to the C runtime's free, the same allocator that
        // made it. Marshal.FreeHGlobal on Windows pairs with a different allocator.
        NativeMemory.Free((void*)buffer);
        // Clearing the caller's variable means a second call hands null to free, which does
        // nothing, and no stale pointer is left to read.
        buffer = IntPtr.Zero;
    }

    // ── the document ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_get_qpdf_version();
    /// <summary>
    /// The returned handle is the first argument of every later call, until qpdf_cleanup.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_init();
    /// <summary>
    /// The handle is taken by reference so the native side can clear the caller's copy as it frees
    /// the document.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_cleanup(ref IntPtr qpdf);
    /// <summary>
    /// Only stops qpdf printing errors itself; they can still be collected through the error calls
    /// below.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_silence_errors(IntPtr qpdf);
    /// <summary>
    /// The flag is an int, nonzero for true, as are all yes-or-no arguments and results in this
    /// API.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_set_suppress_warnings(IntPtr qpdf, int value);
    /// <summary>
    /// Both texts must come from CString so they end in a NUL. A null password is marshalled as a
    /// null pointer. The result is qpdf's status, zero on success and nonzero when warnings or
    /// errors were recorded.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_read(IntPtr qpdf, byte[] filename, byte[]? password);
    /// <summary>
    /// Starts a document with no pages instead of reading one. Pages can then be brought in from
    /// another handle with qpdf_add_page.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_empty_pdf(IntPtr qpdf);
    /// <summary>
    /// The text belongs to qpdf, so read it with ReadString and do not free it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_get_pdf_version(IntPtr qpdf);
    /// <summary>
    /// Nonzero when the file read was encrypted; the permission calls below then tell what it
    /// allows.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_is_encrypted(IntPtr qpdf);

    // ── errors and warnings ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_has_error(IntPtr qpdf);
    /// <summary>
    /// Call only after qpdf_has_error is nonzero. The pointer returned is an error handle, not
    /// text; pass it with the document handle to the two calls below.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_get_error(IntPtr qpdf);
    /// <summary>
    /// Loop while this is nonzero, taking each warning with qpdf_next_warning.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_more_warnings(IntPtr qpdf);
    /// <summary>
    /// Returns an error handle like qpdf_get_error, to be read through the same two calls.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_next_warning(IntPtr qpdf);
    /// <summary>
    /// e is a handle from qpdf_get_error or qpdf_next_warning, not from this document's objects.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_get_error_full_text(IntPtr qpdf, IntPtr e);
    /// <summary>
    /// The code is qpdf's number for the kind of error, not a status like the result of qpdf_read.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_get_error_code(IntPtr qpdf, IntPtr e);

    // ── permissions ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_extract_all(IntPtr qpdf);
    /// <summary>
    /// Each permission call answers with an int, nonzero meaning the action is allowed.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_print_low_res(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_print_high_res(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_modify_assembly(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_modify_form(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_modify_annotation(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_allow_modify_other(IntPtr qpdf);

    // ── writing ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_init_write(IntPtr qpdf, byte[] filename);
    /// <summary>
    /// The mode is qpdf's int value for how objects are packed into object streams in the output.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_set_object_stream_mode(IntPtr qpdf, int mode);
    /// <summary>
    /// The mode is qpdf's int value for whether stream data is kept, compressed or uncompressed on
    /// write.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_set_stream_data_mode(IntPtr qpdf, int mode);
    /// <summary>
    /// Nonzero keeps the input's encryption in the output; zero writes it unencrypted unless
    /// parameters are set below.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_set_preserve_encryption(IntPtr qpdf, int value);
    /// <summary>
    /// The version goes in as text through CString, the same as filenames.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_set_minimum_pdf_version(IntPtr qpdf, byte[] version);
    /// <summary>
    /// Like all the encryption setters, this takes passwords as NUL-terminated bytes and each
    /// permission as an int flag. It must be called between qpdf_init_write and qpdf_write.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qpdf_set_r2_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password,
        int allow_print, int allow_modify, int allow_extract, int allow_annotate);
    /// <summary>
    /// Same pattern as r2, with finer permissions; print is an int value, not a yes-or-no flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qpdf_set_r3_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password,
        int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling,
        int allow_modify_other, int print);
    /// <summary>
    /// Adds two int flags over r3: whether metadata is encrypted too, and whether AES is used.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qpdf_set_r4_encryption_parameters_insecure(IntPtr qpdf, byte[] user_password, byte[] owner_password,
        int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling,
        int allow_modify_other, int print, int encrypt_metadata, int use_aes);
    /// <summary>
    /// The r6 setter takes no use_aes argument; its last flag is encrypt_metadata.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qpdf_set_r6_encryption_parameters2(IntPtr qpdf, byte[] user_password, byte[] owner_password,
        int allow_accessibility, int allow_extract, int allow_assemble, int allow_annotate_and_form, int allow_form_filling,
        int allow_modify_other, int print, int encrypt_metadata);
    /// <summary>
    /// The marshaller keeps the delegate alive only for this call. The caller must hold a managed
    /// reference until qpdf_write returns, or a later callback may reach a collected delegate.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_register_progress_reporter(IntPtr qpdf, ProgressFn report_progress, IntPtr data);
    /// <summary>
    /// Writes to the file named in qpdf_init_write, with every setting made since then.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_write(IntPtr qpdf);

    // ── structure and pages ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_get_root(IntPtr qpdf);
    /// <summary>
    /// Object handles like these are uints that name an object within this document handle only.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_get_trailer(IntPtr qpdf);
    /// <summary>
    /// Looks an object up by its object number and generation, as written in the file.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_get_object_by_id(IntPtr qpdf, int objid, int generation);
    /// <summary>
    /// Gives a direct object its own object number and returns the handle of the indirect one.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_make_indirect_object(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_get_num_pages(IntPtr qpdf);
    /// <summary>
    /// The index counts from zero, while qpdf_get_num_pages gives the count.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_get_page_n(IntPtr qpdf, nuint zero_based_index);
    /// <summary>
    /// Turns a page object's number and generation into its page index.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_find_page_by_id(IntPtr qpdf, int objid, int generation);
    /// <summary>
    /// Rebuilds qpdf's list of pages; needed after the page tree is changed through dictionary
    /// calls instead of the page calls here.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_update_all_pages_cache(IntPtr qpdf);
    /// <summary>
    /// newpage belongs to newpage_qpdf, which may be another document. A nonzero first puts the
    /// page at the front, zero at the end.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_add_page(IntPtr qpdf, IntPtr newpage_qpdf, uint newpage, int first);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_remove_page(IntPtr qpdf, uint page);
    /// <summary>
    /// foreign_oh is a handle in other_qpdf. The result is a handle in qpdf to the copy, which can
    /// be used there.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_copy_foreign_object(IntPtr qpdf, IntPtr other_qpdf, uint foreign_oh);
    /// <summary>
    /// Lets qpdf forget a handle that is no longer needed; the object itself stays in the document.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_release(IntPtr qpdf, uint oh);

    // ── objects: kind ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_initialized(IntPtr qpdf, uint oh);
    /// <summary>
    /// Like every kind test here, this returns an int flag, nonzero for true.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_null(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_bool(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_integer(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_real(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_number(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_name(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_string(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_array(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_dictionary(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_stream(IntPtr qpdf, uint oh);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_is_indirect(IntPtr qpdf, uint oh);
    /// <summary>
    /// Direct objects have no object number, so the id is nonzero only for indirect ones.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_get_object_id(IntPtr qpdf, uint oh);

    // ── objects: values ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_get_bool_value(IntPtr qpdf, uint oh);
    /// <summary>
    /// Integers are 64-bit on the managed side.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern long qpdf_oh_get_int_value(IntPtr qpdf, uint oh);
    /// <summary>
    /// Gives a double for an integer or a real, so callers need not test which it is.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern double qpdf_oh_get_numeric_value(IntPtr qpdf, uint oh);
    /// <summary>
    /// Returns the real's text as the file spells it, read with ReadString, so no digits are lost
    /// to a double.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_get_real_value(IntPtr qpdf, uint oh);
    /// <summary>
    /// A name comes back as text that starts with its slash.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_get_name(IntPtr qpdf, uint oh);
    /// <summary>
    /// The length comes back separately because a PDF string may hold NUL bytes. Copy exactly that
    /// many bytes instead of using ReadString.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_get_binary_string_value(IntPtr qpdf, uint oh, out nuint length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_get_binary_utf8_value(IntPtr qpdf, uint oh, out nuint length);
    /// <summary>
    /// Returns the object as PDF syntax text; indirect references stay as references.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_unparse(IntPtr qpdf, uint oh);
    /// <summary>
    /// Like qpdf_oh_unparse, but with references replaced by the objects they point to.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_unparse_resolved(IntPtr qpdf, uint oh);

    // ── objects: new ones ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_null(IntPtr qpdf);
    /// <summary>
    /// The new bool is given as an int flag.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_bool(IntPtr qpdf, int value);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_integer(IntPtr qpdf, long value);
    /// <summary>
    /// The real is given as text, so its digits are kept exactly as written.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_real_from_string(IntPtr qpdf, byte[] value);
    /// <summary>
    /// The name is passed with its leading slash, the same form qpdf_oh_get_name returns.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_name(IntPtr qpdf, byte[] name);
    /// <summary>
    /// The length is explicit so the bytes may hold NULs; these need no trailing NUL from CString.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_binary_string(IntPtr qpdf, byte[] str, nuint length);
    /// <summary>
    /// Takes UTF-8 bytes and a length; qpdf picks the string's encoding in the file.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_binary_unicode_string(IntPtr qpdf, byte[] str, nuint length);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_array(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_dictionary(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_new_stream(IntPtr qpdf);
    /// <summary>
    /// Builds an object from PDF syntax text passed through CString.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_parse(IntPtr qpdf, byte[] object_str);

    // ── dictionaries ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_get_dict(IntPtr qpdf, uint oh);
    /// <summary>
    /// Keys, like names, are given with their leading slash. A missing key gives a handle to a null
    /// object, not an error.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_get_key(IntPtr qpdf, uint oh, byte[] key);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_has_key(IntPtr qpdf, uint oh, byte[] key);
    /// <summary>
    /// The iterator's state is kept in the document handle, since the two calls below take nothing
    /// else. Starting on another dictionary part way through replaces it.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_begin_dict_key_iter(IntPtr qpdf, uint dict);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_dict_more_keys(IntPtr qpdf);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern IntPtr qpdf_oh_dict_next_key(IntPtr qpdf);
    /// <summary>
    /// item must be a handle in the same document as oh.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_replace_key(IntPtr qpdf, uint oh, byte[] key, uint item);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_remove_key(IntPtr qpdf, uint oh, byte[] key);

    // ── arrays ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_get_array_n_items(IntPtr qpdf, uint oh);
    /// <summary>
    /// Indices count from zero up to qpdf_oh_get_array_n_items minus one.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern uint qpdf_oh_get_array_item(IntPtr qpdf, uint oh, int n);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_append_item(IntPtr qpdf, uint oh, uint item);
    /// <summary>
    /// The new item goes in before the one at index at.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_insert_item(IntPtr qpdf, uint oh, int at, uint item);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_set_array_item(IntPtr qpdf, uint oh, int at, uint item);
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern void qpdf_oh_erase_item(IntPtr qpdf, uint oh, int at);

    // ── streams ──
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern int qpdf_oh_get_stream_data(IntPtr qpdf, uint stream_oh, int decode_level, out int filtered, out IntPtr bufp, out nuint len);
    /// <summary>
    /// Gives the page's content as a single buffer of len bytes, which may hold NULs. Copy it
    /// before handing bufp to qpdf_oh_free_buffer.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)] public static extern int qpdf_oh_get_page_content_data(IntPtr qpdf, uint page_oh, out IntPtr bufp, out nuint len);
    /// <summary>
    /// buf is raw stream data with its length, so it is not built with CString. filter and
    /// decode_parms are object handles, such as a name for the filter.
    /// </summary>
    [DllImport(Library, CallingConvention = CallingConvention.Cdecl)]
    public static extern void qpdf_oh_replace_stream_data(IntPtr qpdf, uint stream_oh, byte[] buf, nuint len, uint filter, uint decode_parms);
}
