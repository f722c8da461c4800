using System;
using Talvodor.Pdf;
using Talvodor.PdfSecure;

/**
 * Example: opens a PDF, prints its page count and Title, and saves it secured with a user and an owner password
 * and print-only permissions.
 * With a certificate name it also signs the saved document visibly with that certificate of the store.
 * Usage: SecureExample input.pdf output.pdf [password] [certificate name]
 */
public static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: SecureExample input.pdf output.pdf [password] [certificate name]");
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
            if (args.Length > 3)
            {
                Signature signature = new Signature { Name = args[3], Reason = "Example", Rect = new PDFRect(40, 40, 240, 100) };
                if (!secure.AddSignature(signature))
                {
                    return Failed(secure, "AddSignature");
                }
                Console.WriteLine("Signing with the certificate of " + args[3] + " issued by " + signature.Issuer);
            }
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
