using System;
using Talvodor.Pdf;
using Talvodor.PdfSecure;

/**
 * Example: opens a PDF, prints its page count and Title, and saves it secured with a user and an owner password
 * and print-only permissions.
 * Usage: SecureExample input.pdf output.pdf [password]
 */
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SecureExample input.pdf output.pdf [password]");
            return 2;
        }
        Console.WriteLine("PdfSecure " + Secure.ProductVersion);
        using (Secure secure = new Secure())
        {
            if (!secure.Open(args[0], args.Length > 2 ? args[2] : ""))
            {
                return Failed(secure, "Open");
            }
            Console.WriteLine("Pages: " + secure.PageCount);
            Console.WriteLine("Title: " + (secure.GetInfoEntry("Title") ?? "(none)"));
            if (!secure.SaveAs(args[1], "user", "owner", PDFPermission.Print, 128, "", ""))
            {
                return Failed(secure, "SaveAs");
            }
            Console.WriteLine("Saved " + args[1] + " (user password \"user\", owner password \"owner\", print only)");
        }
        Secure.Terminate();
        return 0;
    }

    private static int Failed(Secure secure, string call)
    {
        Console.Error.WriteLine(call + " failed: " + secure.ErrorCode + " " + secure.ErrorMessage);
        return 1;
    }
}
