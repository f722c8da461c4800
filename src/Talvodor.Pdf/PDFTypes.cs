using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Talvodor.Pdf
{
/**
 * Error codes which the PdfSecureAPI library reports. 0 is success; the same numbers as the native side.
 */
public enum PDFErrorCode
{
    Success = 0,
    DocumentNotOpen = 1,
    FileNotFound = 2,
    InvalidPdf = 3,
    WrongPassword = 4,
    WriteFailed = 5,
    InvalidArgument = 6,
    IndexOutOfRange = 7,
    FieldNotFound = 8,
    CertificateNotFound = 9,
    SignatureFailed = 10,
    NotSupported = 11,
    NetworkError = 12,
    SessionError = 13,
    /** Refused in the demo mode, which a missing licence key leaves the library in. */
    LicenseError = 14
}

/**
 * Permission bits of the PDF standard security handler (ISO 32000-1, table 22).
 */
[Flags]
public enum PDFPermission
{
    /// <summary>
    /// Values are the standard's 1-based bit numbers minus one, so Print (bit 3) is 4. Print | Copy
    /// is 4 + 16 = 20, and All is 3900 (0xF3C).
    /// </summary>
    None = 0,
    Print = 1 << 2,
    ModifyContents = 1 << 3,
    Copy = 1 << 4,
    ModifyAnnotations = 1 << 5,
    FillForms = 1 << 8,
    ExtractForAccessibility = 1 << 9,
    AssembleDocument = 1 << 10,
    PrintHighQuality = 1 << 11,
    All = Print | ModifyContents | Copy | ModifyAnnotations | FillForms | ExtractForAccessibility | AssembleDocument | PrintHighQuality
}

/**
 * A block of bytes owned by the native library: data pointer and size.
 */
[StructLayout(LayoutKind.Sequential)]
public struct PDFByteArray
{
    public IntPtr data;
    /// <summary>
    /// This is pointer-sized, so it matches a native size_t in both 32- and 64-bit processes.
    /// </summary>
    public UIntPtr size;
}

/**
 * A rectangle in PDF points. PDFRect.None means no rectangle (an invisible signature).
 */
[StructLayout(LayoutKind.Sequential)]
public struct PDFRect
{
    public float Left;
    public float Bottom;
    public float Right;
    public float Top;

    public PDFRect(float left, float bottom, float right, float top)
    {
        Left = left;
        Bottom = bottom;
        Right = right;
        Top = top;
    }

    /** No rectangle. */
    public static readonly PDFRect None = new PDFRect(0, 0, 0, 0);

    public static bool operator ==(PDFRect a, PDFRect b)
    {
        // Floats are compared exactly, so a NaN edge makes a rectangle unequal even to itself.
        return a.Left == b.Left && a.Bottom == b.Bottom && a.Right == b.Right && a.Top == b.Top;
    }

    public static bool operator !=(PDFRect a, PDFRect b)
    {
        return !(a == b);
    }

    public override bool Equals(object obj)
    {
        return obj is PDFRect other && this == other;
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(Left, Bottom, Right, Top);
    }
}

/**
 * Callbacks over a System.IO.Stream which the native library reads from or writes to during one call.
 */
[StructLayout(LayoutKind.Sequential)]
public struct TPDFStreamDescriptor
{
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int ReadCallback(IntPtr buffer, int count);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    public delegate int WriteCallback(IntPtr buffer, int count);

    /// <summary>
    /// The native side calls these delegates through function pointers. The descriptor must stay
    /// reachable until that call returns, or the collector may reclaim them.
    /// </summary>
    public ReadCallback read;
    public WriteCallback write;

    /** Wraps the stream; the read and write callbacks return the number of bytes moved, -1 on failure. */
    public TPDFStreamDescriptor(Stream stream)
    {
        read = (buffer, count) =>
        {
            try
            {
                // A new buffer is made on every call. n may be less than count, and is 0 at the
                // end of the stream; only n bytes reach the native buffer.
                byte[] chunk = new byte[count];
                int n = stream.Read(chunk, 0, count);
                Marshal.Copy(chunk, 0, buffer, n);
                return n;
            }
            catch (Exception)
            {
                // Every exception, including one from a disposed stream, becomes -1 here instead
                // of crossing into native code.
                return -1;
            }
        };
        write = (buffer, count) =>
        {
            try
            {
                byte[] chunk = new byte[count];
                Marshal.Copy(buffer, chunk, 0, count);
                stream.Write(chunk, 0, count);
                return count;
            }
            catch (Exception)
            {
                return -1;
            }
        };
    }
}

}// namespace Talvodor.Pdf
