using System;
using Veil.Core;

namespace Veil.Formats;

/// <summary>An error met while opening or reading a PDF.</summary>
public sealed class PdfException(string message, int code = 0) : Exception(message)
{
    /// <summary>The code PDFium gave for the file, zero when there is none.</summary>
    public int Code => code;

    /// <summary>Whether the file is sealed against reading until a password is typed.</summary>
    public bool WrongPassword => code == 4; // FPDF_ERR_PASSWORD
}
