/*
 * Builds the test certificate store once per process by running the certificate script into a
 * temporary directory named after the process id. It then exports the store location and a
 * timestamp server port through the environment for the native library.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Talvodor.PdfSecure.Tests
{
/** Makes the test certificates once (stubs/make-test-certs.sh) and points the store stand-in at them. */
public static class CertStore
{
    [DllImport("libc")]
    public static extern int setenv(string name, string value, int overwrite);

    public static readonly string Root = Path.Combine(Path.GetTempPath(), "pdfsecure-store-" + Environment.ProcessId);
    /// <summary>
    /// Example: process id 45123 gives 20000 + 5123, so port 25123; ports stay between 20000 and
    /// 39999.
    /// </summary>
    public static readonly int TsaPort = 20000 + Environment.ProcessId % 20000;

    static CertStore()
    {
        string script = Path.Combine(AppContext.BaseDirectory, "../../../../../stubs/make-test-certs.sh");
        // setenv changes the native environment that the library reads, while
        // SetEnvironmentVariable updates the .NET copy that child processes inherit.
        setenv("PDFSECURE_TSA_PORT", TsaPort.ToString(), 1);
        Environment.SetEnvironmentVariable("PDFSECURE_TSA_PORT", TsaPort.ToString());
        if (!Directory.Exists(Root))
        {
            TestPdf.Run("bash", script, Root);
        }
        setenv("PDFSECURE_CERT_STORE", Root, 1);
    }

    public static string Ca(string file)
    {
        return Path.Combine(Root, "ca", file);
    }
}
}
