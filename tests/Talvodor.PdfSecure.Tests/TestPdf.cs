/*
 * Builds small valid PDFs in memory, writes temporary files, runs external command-line tools, and
 * opens PDF bytes through Secure. Tests use them in sequence: Make produces the bytes, TempFile
 * writes them to disk, and Run points a tool such as qpdf or openssl at the file. Open wraps
 * Secure.OpenMem and turns a failed open into an exception that carries the library's error
 * message.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Talvodor.PdfSecure.Tests
{
/** Makes small PDFs and temporary files for the tests, and runs the command-line judges (qpdf, poppler). */
public static class TestPdf
{
    /// <summary>
    /// Numbers the objects as follows: 1 is the catalog and 2 the page tree. Page i is object 3+2i
    /// and its content stream is 4+2i. The font comes next at 3+2*pages, and the info dictionary is
    /// last. For pages=2 that gives pages 3 and 5, contents 4 and 6, font 7 and info 8.
    /// </summary>
    public static byte[] Make(int pages, string title, string text = "Page")
    {
        StringBuilder pdf = new StringBuilder("%PDF-1.4\n");
        var objects = new System.Collections.Generic.List<string>();
        objects.Add("<< /Type /Catalog /Pages 2 0 R >>");
        string kids = "";
        for (int i = 0; i < pages; i++)
        {
            kids += (3 + 2 * i) + " 0 R ";
        }
        objects.Add("<< /Type /Pages /Kids [" + kids + "] /Count " + pages + " >>");
        for (int i = 0; i < pages; i++)
        {
            string content = "BT /F1 24 Tf 72 700 Td (" + text + " " + (i + 1) + ") Tj ET";
            objects.Add("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 612 792] /Contents " + (4 + 2 * i) +
                " 0 R /Resources << /Font << /F1 " + (3 + 2 * pages) + " 0 R >> >> >>");
            // content.Length equals the stream's byte length only because the whole file is
            // ASCII-encoded at the end.
            objects.Add("<< /Length " + content.Length + " >>\nstream\n" + content + "\nendstream");
        }
        objects.Add("<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica >>");
        objects.Add("<< /Title (" + title + ") >>");
        var offsets = new System.Collections.Generic.List<int>();
        for (int i = 0; i < objects.Count; i++)
        {
            // Each offset is recorded before the append, so it is the byte position of that
            // object's "N 0 obj" header.
            offsets.Add(pdf.Length);
            pdf.Append((i + 1) + " 0 obj\n" + objects[i] + "\nendobj\n");
        }
        int xref = pdf.Length;
        // /Size and the subsection count are one more than the number of objects because entry 0
        // is the free-list head.
        pdf.Append("xref\n0 " + (objects.Count + 1) + "\n0000000000 65535 f \n");
        foreach (int offset in offsets)
        {
            // Each entry is exactly 20 bytes: ten digits, a space, five digits, a space, n, a
            // space and a newline.
            pdf.Append(offset.ToString("D10") + " 00000 n \n");
        }
        // The info dictionary was added last, so its object number equals objects.Count.
        pdf.Append("trailer\n<< /Size " + (objects.Count + 1) + " /Root 1 0 R /Info " + objects.Count +
            " 0 R >>\nstartxref\n" + xref + "\n%%EOF\n");
        return Encoding.ASCII.GetBytes(pdf.ToString());
    }

    public static string TempFile(string name, byte[] content = null)
    {
        // Files are grouped in one directory per process ID, and nothing here deletes them.
        string dir = Path.Combine(Path.GetTempPath(), "pdfsecure-tests-" + Environment.ProcessId);
        Directory.CreateDirectory(dir);
        // The GUID prefix keeps repeated names such as "plain.pdf" from overwriting each other.
        string path = Path.Combine(dir, Guid.NewGuid().ToString("N") + "-" + name);
        if (content != null)
        {
            File.WriteAllBytes(path, content);
        }
        return path;
    }

    /** Runs a command and returns what it printed on stdout and stderr; throws when it exits with an error. */
    public static string Run(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
        {
            info.ArgumentList.Add(arg);
        }
        using (Process p = Process.Start(info))
        {
            // Returns all of stdout followed by all of stderr. Stderr is read only after stdout
            // reaches its end.
            string output = p.StandardOutput.ReadToEnd() + p.StandardError.ReadToEnd();
            p.WaitForExit();
            // Exit code 3 from qpdf is accepted as well as 0.
            if (p.ExitCode != 0 && !(program == "qpdf" && p.ExitCode == 3))
            {
                throw new Exception(program + " " + string.Join(" ", args) + " failed: " + output);
            }
            return output;
        }
    }

    public static Secure Open(byte[] pdf, string password = "")
    {
        Secure secure = new Secure();
        if (!secure.OpenMem(pdf, password))
        {
            throw new Exception("OpenMem failed: " + secure.ErrorMessage);
        }
        return secure;
    }
}
}
