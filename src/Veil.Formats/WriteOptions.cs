namespace Veil.Formats;

/// <summary>How PdfDocument.Write writes a document. The defaults leave its encryption and settings as they were.</summary>
public sealed class WriteOptions
{
    /// <summary>Pack the objects into object streams; otherwise those the file had are kept.</summary>
    public bool ObjectStreams;
    /// <summary>A password to encrypt the copy with; with neither password the encryption is left alone.</summary>
    public string? UserPassword, OwnerPassword;
    /// <summary>
    /// Both default to allowed.
    /// </summary>
    public bool AllowCopy = true, AllowEdit = true;
    public Print Print = Print.Full;
    /// <summary>An older encryption (revision 2, 3 or 4) for old readers; otherwise AES-256 (revision 6).</summary>
    public int OldRevision;
    /// <summary>False writes the copy without the encryption the document had.</summary>
    public bool KeepEncryption = true;
    /// <summary>The lowest PDF version the copy declares, such as "1.7".</summary>
    public string? MinVersion;
}

/// <summary>What printing an encrypted copy allows, as qpdf numbers it.</summary>
public enum Print { Full = 0, Low = 1, None = 2 }
