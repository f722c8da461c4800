using System;
using System.Runtime.InteropServices;
using Talvodor.Pdf;
using System.IO;

namespace Talvodor.PdfSecure
{
/** 
 * Class which provides access to functionalities of the PdfSecure library. 
 */
public class Secure : IDisposable
{
    /* Static constructor which initializes the native library. */
    static Secure()
    {
        // A static constructor runs once per application domain, before the first instance is
        // created or any static member is used. This means even the static SetLicenseKey call sees
        // an initialised library.
        Secure.PdfSecureInitialize();
    }

    /* Constructor which creates a new Secure instance. */
    public Secure()
    {
        // Each instance owns exactly one native object, which Dispose or the finalizer destroys.
        handle = PdfSecureCreateObject();
    }

    /// <summary>
    /// Wraps an existing native handle instead of creating one. This instance becomes the owner,
    /// because Dispose and the finalizer both destroy whatever handle is stored. The same handle
    /// must therefore not be wrapped twice or destroyed anywhere else.
    /// </summary>
    internal Secure(IntPtr paramHandle)
    {
        this.handle = paramHandle;
    }

    /* Destructor. */
    ~Secure()
    {
        // Runs on the finalizer thread when Dispose was never called, so the native object is
        // still released once this wrapper becomes unreachable.
        this.internalDispose();
    }

    /* Destructor.
	 * This method performs internal cleanup ahead of garbage collection.
	 * Note: In contrast to C# design guidelines the Dispose method does NOT throw an ObjectDisposedException if it is called 
	 * after the object has been disposed. Instead the internal handles are set to zero such that all methods of the component will work silently, 
	 * however will not have any effect.
	 */
    public void Dispose()
    {
        this.internalDispose();
        // Suppressing finalization only after the native object has been destroyed means that if
        // destruction throws, the finalizer still runs and retries the cleanup.
        GC.SuppressFinalize(this);
    }
    private void internalDispose()
    {
        // The zero check makes Dispose safe to call more than once. It also keeps the finalizer
        // from destroying an object that Dispose has already destroyed.
        if (this.handle != System.IntPtr.Zero)
        {
            PdfSecureDestroyObject(this.handle);
        }
        // Clearing the handle after destruction is what makes every later call pass a zero handle
        // instead of a dangling one. The native side then decides how to treat a zero handle.
        this.handle = System.IntPtr.Zero;
    }

    /// <summary>
    /// This handle is zero after disposal. Every wrapper method below passes it to the native
    /// library without checking it first.
    /// </summary>
    internal System.IntPtr handle;

    /// <summary>
    /// StdCall with CharSet.Unicode marshals every string parameter as a UTF-16 pointer, matching
    /// the W entry points. A bool return is marshalled as a 4-byte Win32 BOOL by default.
    /// </summary>
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureInitialize();

    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureCreateObject();

    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureDestroyObject(System.IntPtr handle);
    #region Properties of the Secure class and PdfSecureAPI



    #region public static bool SetLicenseKey(string licenseKey)

    /** Sets the license key.
     * To use the commercial edition of the library the customer must set a valid license key. Without a valid license key
     * the library operates in the demo mode which is limited in the number of pages of the input file and the number of calls per session.
     * @param licenseKey is a string which is available when the commercial license of the library is bought.
     * @return true to indicate success, false to indicate failure.
     */
    public static bool SetLicenseKey(string licenseKey)
    {
        // No handle is passed, so the key applies to the library as a whole rather than to one
        // instance.
        return (PdfSecureSetLicenseKeyW(licenseKey));
    }
    #endregion

    #region public static bool LicenseIsValid { get; }

    /** Returns true if a valid license key has been set, otherwise false. */
    public static bool LicenseIsValid { get { return (PdfSecureGetLicenseIsValid()); } }

    /** Returns true if a valid license key has been set, otherwise false. */
    [Obsolete("Use property LicenseIsValid.")]
    public static bool GetLicenseIsValid()
    {
        // Calls the same native function as LicenseIsValid, so both always agree.
        return (PdfSecureGetLicenseIsValid());
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSecureSetLicenseKeyW")]
    private static extern bool PdfSecureSetLicenseKeyW(string licenseKey);

    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetLicenseIsValid();
    #endregion

    #region public static string ProductVersion { get; }

    /**
     * The version string of the wrapped native library.
     */
    public static string ProductVersion
    { 
        get 
        {
            System.IntPtr ptr = PdfSecureGetProductVersionW();
            if (ptr == System.IntPtr.Zero)
            {
                // A zero pointer gives null rather than an empty string.
                return null;
            }
            else
            {
                // PtrToStringUni copies the UTF-16 text up to its terminating null into a new
                // managed string. The native memory is not freed here, so it stays owned by the
                // library.
                return Marshal.PtrToStringUni(ptr);
            }
        } 
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetProductVersionW();
    #endregion

    #endregion

    #region Methods of the Secure class and PdfSecureAPI



    #region public static void Terminate()

    /** Invokes the global clean-up code of the wrapped native PdfSecure library once the application runs out of scope. */
    public static void Terminate()
    {
        // Calling Terminate does not make the static constructor run again, so the library is not
        // reinitialised if this class is used afterwards. Instances that are still alive keep
        // their handles until they are disposed.
        PdfSecureTerminate();
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureTerminate();
    #endregion

    #region PdfError

    #region public bool Close()

    /**
    * Explicitely releases the native resources which were allocated in the underlying native library for the current document. 
    * Behavior after the close method has been called is undefined.
    */
    public bool Close()
    {
        // Close does not clear the handle, so Dispose still destroys the native object afterwards.
        // The instance must be disposed even after a successful Close.
        return (PdfSecureClose(this.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureClose(System.IntPtr handle);
    #endregion

    #region public PDFErrorCode ErrorCode { get; }

	/**
	 * Returns the last error code. It is 0 if no error occurred in the previous call to the component. 
	 * Refer to these API calls for further documentation: GetErrorMessage.
	 */
    public PDFErrorCode ErrorCode { get { return (PdfSecureGetErrorCode(this.handle)); } }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern Talvodor.Pdf.PDFErrorCode PdfSecureGetErrorCode(System.IntPtr handle);
    #endregion

    #region public string ErrorMessage { get; }

	/**
	* Returns the last error message. It is empty if no error occurred in the previous call to the component. 
	* Refer to these API calls for further documentation: GetErrorCode.
	*/
    public string ErrorMessage 
    { 
        get 
        {
            // The error state is read from this instance's handle, so it reflects only the last
            // call made on this instance.
            System.IntPtr ptr = PdfSecureGetErrorMessageW(this.handle);
            if (ptr == System.IntPtr.Zero)
            {
                // The error message is null, not empty, when the native side returns no pointer.
                return null;
            }
            else
            {
                return Marshal.PtrToStringUni(ptr);
            }
        } 
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetErrorMessageW(System.IntPtr handle);
    #endregion

    #region public byte[] GetPdf()

    /**
     * Returns the internally used Pdf object.
     * @return the byte array which represents the PDF document in memory.
     */
    public byte[] GetPdf()
    {
        // The native call returns a pointer to a size/data pair, not the bytes themselves.
        // Marshal.Copy below copies the bytes into a new managed array, so the result does not
        // depend on the native buffer afterwards.
        System.IntPtr structPtr = PdfSecureGetPdf(this.handle);

        if (structPtr == System.IntPtr.Zero)
        {
            return null;
        }

        //The pointer points to a struct with the size as its first member. Get size and data pointer:
        PDFByteArray byteArray = (PDFByteArray)Marshal.PtrToStructure(structPtr, typeof(PDFByteArray));

        // A missing data pointer and a size of zero both return null, so callers cannot tell an
        // empty result from a failure. ErrorCode can tell them apart.
        if (byteArray.data == System.IntPtr.Zero || byteArray.size == 0)
        {
            return null;
        }

        //Create managed byte array with size of byteArray.size for output:
        byte[] result = new byte[byteArray.size];

        //Copy the data pointed to by byteArray.data into this new byte array:
        Marshal.Copy(byteArray.data, result, 0, (int)byteArray.size);

        // Each call allocates a fresh array holding the whole document, so repeated calls on large
        // documents cost a full copy each time.
        return result;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetPdf(System.IntPtr handle);
    #endregion

    #endregion

    #region Session Management

    #region public bool BeginSession(string provider)

    /**
	 * Initializes a session. Should be called before any connection is established to an external data source, such as a SAPI, PKCS#11, or key provider. 
	 * For details see the "PdfSecure Configuration Guide.pdf". 
	 * 
	 * @param provider The configuration specification for the SAPI, PKCS#11 or key provider
	 * @return true if the call was successful, false otherwise.
	 */
    public bool BeginSession(string provider)
    {
        // The provider specification is passed through unchanged as UTF-16.
        return (PdfSecureBeginSessionW(this.handle, provider));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureBeginSessionW(System.IntPtr handle, string provider);
    #endregion

    #region public bool EndSession()

    /**
	* Ends a session which has been initialized by the BeginSession call.
	* 
	* @return true if the call was successful, false otherwise.
	*/
    public bool EndSession()
    {
        // Ends the session opened by BeginSession on this same instance.
        return (PdfSecureEndSession(this.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureEndSession(System.IntPtr handle);
    #endregion

    #region public bool SetSessionPropertyString(string name, string value)

    /**
	* Sets a string session property for connection with the security sub-system.
	* 
	* @param name is the name of the option
	* @param value is the new value for the option
	*
	* @return True if successful; false otherwise.
	*/
    public bool SetSessionPropertyString(string name, string value)
    {
        return (PdfSecureSetSessionPropertyStringW(this.handle, name, value));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSetSessionPropertyStringW(System.IntPtr handle, string name, string value);
    #endregion

    #region public bool SetSessionPropertyBytes(string name, byte[] value)
    /**
	* Sets a bytes session property for connection with the security sub-system.
	* 
	* @param name is the name of the option
	* @param value is the new value for the option
	*
	* @return True if successful; false otherwise.
	*/
    public bool SetSessionPropertyBytes(string name, byte[] value)
    {
        // value.Length is read before any native call, so a null array throws a
        // NullReferenceException here. The length of an array is never negative, so the uint
        // conversion is exact. An empty array is still pinned and passed with a length of 0.
        UIntPtr length = new UIntPtr((uint)value.Length);
        // Pinning stops the garbage collector from moving the array while the native code reads
        // from its address.
        GCHandle pinnedBuffer = GCHandle.Alloc(value, GCHandleType.Pinned);
        bool retVal = PdfSecureSetSessionPropertyBytesW(this.handle, name, pinnedBuffer.AddrOfPinnedObject(), length);
        // The pin is released right after the call, so the native side must not keep the pointer
        // beyond this call.
        pinnedBuffer.Free();
        return (retVal);
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSetSessionPropertyBytesW(System.IntPtr handle, string name, System.IntPtr ptr, UIntPtr length);
    #endregion

    #region public bool TestSession()
    /**
	* Checks the status of the current session.
	* NOTE: The session must have been opened by a call to BeginSession before calling this function.
	* 
	* @return True if successful; false otherwise.
	*/
    public bool TestSession()
    {
        // Only meaningful after BeginSession on this same instance.
        return (PdfSecureTestSession(this.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureTestSession(System.IntPtr handle);
    #endregion

    #endregion
    #region Open

    #region public bool Open(string fileName, string password)

    /**
	 * Reads the PDF document from the specified file and decrypts it if password is valid. 
	 * 
	 * This method does the open and decrypt of a password-secured PDF documents in one step. 
	 * 
	 * @param fileName the name of the EncryptedPdf file. 
	 * @param password is the user or owner password of the PDF document.
	 * @return Returns true if the method succeeded and false otherwise. 
	 */
    public bool Open(string fileName, string password)
    {
        // The password is sent as UTF-16. Whether a wrong password fails is reported only through
        // the return value and ErrorCode.
        return (PdfSecureOpenW(this.handle, fileName, password));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureOpenW(System.IntPtr handle, string fileName, string password);
    #endregion
    #region public bool OpenMem(byte[] memBlock, string password)

    /**
	 * Reads the PDF document from the specified memory block and decrypts it if password is valid. 
	 * 
	 * This method does the open and decrypt of a password-secured PDF documents in one step. 
	 * 
	 * @param memBlock byte array which contains the EncryptedPdf file in memory. 
	 * @param password is the user or owner password of the PDF document.
	 * @return Returns true if the method succeeded and false otherwise. 
	 */
    public bool OpenMem(byte[] memBlock, string password)
    {
        // Same pin-call-unpin pattern as SetSessionPropertyBytes. A null memBlock throws before
        // the native open is attempted.
        UIntPtr length = new UIntPtr((uint)memBlock.Length);
        GCHandle pinnedBuffer = GCHandle.Alloc(memBlock, GCHandleType.Pinned);
        bool retVal = PdfSecureOpenMemW(this.handle, pinnedBuffer.AddrOfPinnedObject(), length, password);
        pinnedBuffer.Free();
        return (retVal);
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureOpenMemW(System.IntPtr handle, System.IntPtr ptr, UIntPtr length, string password);
    #endregion
    #region public bool OpenStream(System.IO.Stream inputStream, string password)

    /**
	 * Reads the PDF document from the specified System.IO.Stream and decrypts it if password is valid. 
	 * This method is useful to read PDFs from ASP.NET streams.
	 * 
	 * This method does the open and decrypt of a password-secured PDF documents in one step. 
	 * 
	 * @param inputStream System.IO.Stream opened for reading.
	 * @param password is the user or owner password of the PDF document.
	 * @return Returns true if the method succeeded and false otherwise. 
	 */
    public bool OpenStream(System.IO.Stream inputStream, string password)
    {
        // A new descriptor is built for each call to wrap the stream. The stream must stay open
        // and readable until the native call returns.
        TPDFStreamDescriptor sd = new TPDFStreamDescriptor(inputStream);
        // The descriptor is passed by ref, so the native side works on this local struct. It is
        // only valid for the duration of the call.
        bool retval = (PdfSecureOpenStreamW(this.handle, ref sd, password));
        return retval;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureOpenStreamW(System.IntPtr handle, ref TPDFStreamDescriptor sdInputStream, string password);
    #endregion
    #endregion
    #region public void SetInfoEntry(string key, string value)
    /**
     * Set a string in the native metadata dictionary belonging to a Pdf-object.
	 * @param key name of the entry.
	 * @param value value of the entry.
	 */
    public void SetInfoEntry(string key, string value)
    {
        // Any failure is not reported here, because the native function returns nothing.
        PdfSecureSetInfoEntryW(this.handle, key, value);
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetInfoEntryW(System.IntPtr handle, string key, string value);
    #endregion
    #region public string GetInfoEntry(string key)

    /**
	 * Get a string from the native metadata dictionary, belonging to a Pdf-object.
	 * @param key name of the entry.
	 * @return Returns the value of the entry or null if the entry could not be found.
	 */
    public string GetInfoEntry(string key)
    {
        System.IntPtr ptr = PdfSecureGetInfoEntryW(this.handle, key);
        // A zero pointer means the entry was not found, and the method returns null. An entry that
        // exists but is empty comes back as an empty string.
        if (ptr == System.IntPtr.Zero)
        {
            return null;
        }
        else
        {
            return Marshal.PtrToStringUni(ptr);
        }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetInfoEntryW(System.IntPtr handle, string key);
    #endregion
    #region public int PageCount { get; }

    /**
     * Returns the number of pages in the document.
	 * @return Returns the number of pages in the document.
	 */
    public int PageCount { get { return (PdfSecureGetPageCount(this.handle)); } }
    /// <summary>
    /// Returned as reported by the native side, with no checking here.
    /// </summary>
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern int PdfSecureGetPageCount(System.IntPtr handle);
    #endregion
    #region Write

    #region public bool SaveAs(string fileName, string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength, string strF, string stmF)

    /**
	* Secures the current PDF document with password and writes the document into the file which is 
	* specified by fileName. 
	* 
	* @param fileName the name of the file in which the secured PDF document will be saved. 
	* @param userPwd user password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param ownerPwd  owner password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param permissionFlags permissions flags of the PDF document as defined per PDF Reference Standard Security Handler version 3.  
	* @param keyLength key length for RC4 as defined per PDF Reference Standard Security Handler version 3. 
	* @param strF  string filter string. "Crypt" or empty String. 
	* @param stmF  stream filter string. "Crypt" or empty String. 
	* 
	*  @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool SaveAs(string fileName, string userPwd, string ownerPwd, PDFPermission permissionFlags,
                        int keyLength, string strF, string stmF)
    {

        // All arguments are forwarded unchanged, including the filter strings. Any validation of
        // keyLength or the filters happens in the native library.
        return (PdfSecureSaveAsW(this.handle, fileName,
            userPwd, ownerPwd, permissionFlags, keyLength,
            strF, stmF));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSaveAsW(System.IntPtr handle,
            string fileName, string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength,
            string strF, string stmF);
    #endregion

    #region public bool SaveInMemory(string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength, string strF, string stmF)

    /**
	* Secures the current PDF document with password and writes the result into memory.
	* 
	* @param userPwd user password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param ownerPwd  owner password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param permissionFlags permissions flags of the PDF document as defined per PDF Reference Standard Security Handler version 3.  
	* @param keyLength key length for RC4 as defined per PDF Reference Standard Security Handler version 3. 
	* @param strF  string filter string. "Crypt" or empty String. 
	* @param stmF  stream filter string. "Crypt" or empty String. 
	* 
	*  @return  Returns true if the method succeeded and false otherwise.
	*/
    public bool SaveInMemory(string userPwd, string ownerPwd, PDFPermission permissionFlags,
                        int keyLength, string strF, string stmF)
    {

        // Same arguments as SaveAs, but no file name, because the result is kept in memory.
        return (PdfSecureSaveInMemoryW(this.handle,
            userPwd, ownerPwd, permissionFlags, keyLength,
            strF, stmF));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSaveInMemoryW(System.IntPtr handle,
            string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength,
            string strF, string stmF);
    #endregion

    #region public bool SaveAsStream(System.IO.Stream outputStream, string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength, string strF, string stmF)

    /**
	* Secures the current PDF document with password and writes the document into the stream which is 
	* specified by outputStream. 
	* 
	* @param outputStream opened System.IO.Stream to write to
	* @param userPwd user password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param ownerPwd  owner password of the PDF document as defined per PDF Reference Standard Security Handler version 3. 
	* @param permissionFlags permissions flags of the PDF document as defined per PDF Reference Standard Security Handler version 3.  
	* @param keyLength key length for RC4 as defined per PDF Reference Standard Security Handler version 3. 
	* @param strF  string filter string. "Crypt" or empty String. 
	* @param stmF  stream filter string. "Crypt" or enpty String. 
	* 
	*  @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool SaveAsStream(System.IO.Stream outputStream, string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength, string strF, string stmF)
    {
        // The output stream must stay open and writable until the call returns, because the
        // descriptor wraps it only for this call.
        TPDFStreamDescriptor sd = new TPDFStreamDescriptor(outputStream);
        bool retval = (PdfSecureSaveAsStreamW(this.handle, ref sd, userPwd, ownerPwd, permissionFlags, keyLength,
            strF, stmF));
        return retval;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSaveAsStreamW(System.IntPtr handle, ref TPDFStreamDescriptor sdOutputStream,
        string userPwd, string ownerPwd, PDFPermission permissionFlags, int keyLength,
        string strF, string stmF);
    #endregion

    #endregion

    #region Signature

    #region public bool AddSignature(Signature signature)

    /** 
	* Adds a (regular) signature to the document.
	* The signing certificate and all child certificates will be added to the DSS.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddSignature(Signature signature)
    {
        // signature.handle is read directly, so passing a null signature throws a
        // NullReferenceException before the native call. The same holds for every signature method
        // below.
        return (PdfSecureAddSignature(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddSignature(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool AddDocMDPSignature(Signature signature, short accessPermissions)

    /** 
	* Adds a (regular) DocMDP signature to the document.
	* The signing certificate and all child certificates will be added to the DSS.
	
	* @param signature the signature object.
	* @param accessPermissions the document access permissions to be set (either 0, 1, 2 or 3). 
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddDocMDPSignature(Signature signature, short accessPermissions)
    {
        // The short widens implicitly to the int the native call expects. No range check is made
        // here, so values outside 0 to 3 are left for the native side to reject.
        return (PdfSecureAddDocMDPSignature(this.handle, signature.handle, accessPermissions));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddDocMDPSignature(System.IntPtr handle, System.IntPtr signature, int accessPermissions);
    #endregion

    #region public bool AddSignatureField(Signature signature)

    /** 
	* Adds an unilitialized signature field to the document.
	* The signing certificate and all child certificates will not be added to the DSS.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddSignatureField(Signature signature)
    {
        return (PdfSecureAddSignatureField(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddSignatureField(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool SignSignatureField(Signature signature)

    /** 
	* Signs an unilitialized signature field to of the document.
	* The signing certificate and all child certificates will be added to the DSS.
	
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool SignSignatureField(Signature signature)
    {
        return (PdfSecureSignSignatureField(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSignSignatureField(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool RemoveSignatureField(Signature signature)
    /** 
	* Removes an unilitialized signature field from the document.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool RemoveSignatureField(Signature signature)
    {
        return (PdfSecureRemoveSignatureField(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureRemoveSignatureField(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool AddPreparedSignature(Signature signature)

    /** 
	* Adds a prepared signature to the document.
	* The signing certificate and all child certificates will not be added to the DSS.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddPreparedSignature(Signature signature)
    {
        return (PdfSecureAddPreparedSignature(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddPreparedSignature(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool AddTimeStampSignature(Signature signature)

    /**
	* Adds a document time stamp to the document.
	* The signing certificate and all child certificates will be added to the DSS.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddTimeStampSignature(Signature signature)
    {
        return (PdfSecureAddTimeStampSignature(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddTimeStampSignature(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool AddValidationInformation(Signature signature)

    /**
	* Inspects a signature IN THE CURRENT OBJECT and adds validation information to the document security store (DSS).
	* Does not add a signature!
	* The signing certificate and all child certificates will be added to the DSS.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddValidationInformation(Signature signature)
    {
        return (PdfSecureAddValidationInformation(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddValidationInformation(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public int SignatureCount { get; }

    /** Returns the number of signatures within the current PDF.
	 * @return Returns the number of signatures found.
     */
    public int SignatureCount { get { return (PdfSecureGetSignatureCount(this.handle)); } }
    /// <summary>
    /// Valid indexes for GetSignature run from 0 to this count minus one.
    /// </summary>
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern int PdfSecureGetSignatureCount(System.IntPtr handle);
    #endregion

    #region public Signature GetSignature(int index)

    /** Returns the signature found at a certain index.
	 * @param index Index of the signature to be returned (between 0 and SignatureCount-1).
	 * @return Returns a Signature object.
     */
    public Signature GetSignature(int index)
    {
        // The index is passed through unchecked. A zero pointer from the native side is the only
        // failure signal.
        System.IntPtr ptrSignature = PdfSecureGetSignature(this.handle, index);
        if (ptrSignature == System.IntPtr.Zero)
        {
            return null;
        }
        // The returned Signature wraps the native pointer directly. A zero pointer gives null
        // instead, so callers must check for null before use.
        Signature result = new Signature(ptrSignature);
        return (result);
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetSignature(System.IntPtr handle, int index);
    #endregion

    #region public bool SignPreparedSignature(Signature signature)

    /**
	* Inspects a signature IN THE CURRENT OBJECT and signs the PDF document.
	* Should be used to sign the document after a AddPreparedSignature call has been called on another PdfSecure instance.
	* 
	* @param signature the signature object.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool SignPreparedSignature(Signature signature)
    {
        // Needs the signature of a document that has already been prepared. A null signature
        // throws before the native call, as in the other signature methods.
        return (PdfSecureSignPreparedSignature(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSignPreparedSignature(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #region public bool ValidateSignature(Signature signature)

    /** Validate a signature in the document.
	 * @param signature the signature object.
	 * @return Returns true if the method succeeded and false otherwise. 
	 */
    public bool ValidateSignature(Signature signature)
    {
        // Only the return value says whether validation succeeded. Details are available through
        // ErrorCode and ErrorMessage.
        return (PdfSecureValidateSignature(this.handle, signature.handle));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureValidateSignature(System.IntPtr handle, System.IntPtr signature);
    #endregion

    #endregion

    #region Document Revisions

    #region public short RevisionCount { get; }

    /** The number of document revisions in the opened document.
	 * 
	 * @return Number of revisions (0-based).  -1 indicates an error in the PDF file.
	 */
    [Obsolete("Deprecated in Version 4.7, replaced by property RevisionCount.")]
    public short GetRevisionCount()
    {
        // The native int is narrowed to short. The documented error value of -1 keeps its value
        // through the cast.
        return ((short)PdfSecureGetRevisionCount(this.handle));
    }
    /// <summary>
    /// Same narrowing as GetRevisionCount, so both report the same value, including -1 on error.
    /// </summary>
    public short RevisionCount { get { return ((short)PdfSecureGetRevisionCount(this.handle)); } }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern int PdfSecureGetRevisionCount(System.IntPtr handle);
    #endregion
    #region public bool RemoveLegacyStamps{ get; set; }

    /** If true legacy PDF stamps in signature fields will be automatically converted into appearance streams.
     * 
     * @return Returns true if legacy stamps conversion is enabled, otherwise false.
     */
    public bool RemoveLegacyStamps
    {
        // Nothing is cached here; every get and set goes straight to the native object.
        get { return (PdfSecureGetRemoveLegacyStamps(this.handle)); }
        set { PdfSecureSetRemoveLegacyStamps(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetRemoveLegacyStamps(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetRemoveLegacyStamps(System.IntPtr handle, bool removeLegacyStamps);
    #endregion
    #region public byte[] GetRevision(short iRevision)

    /** Returns the contents of a certain revision.
	 * @param iRevision The number of the revision (0-based).
	 * @return Returns the byte array which represents the the revision of the PDF document of the specified revision number.  
	 */
    public byte[] GetRevision(short iRevision)
    {
        UIntPtr length = new UIntPtr(0);
        // The first call passes no buffer and a zero length, so the native side only reports the
        // byte count the revision needs. For example, a return of 5000 leads to a 5000-byte array
        // below.
        length = PdfSecureGetRevision(this.handle, iRevision, IntPtr.Zero, length);
        // A zero size means there is nothing to copy. In that case null is returned and no array
        // is allocated or pinned.
        if (length.ToUInt64() == 0)
        {
            return null;
        }

        //Create array with size of required buffer:
        byte[] arr = new byte[length.ToUInt64()];
        GCHandle pinnedArray = GCHandle.Alloc(arr, GCHandleType.Pinned);

        // The second call writes into the pinned array, which has exactly the size reported by the
        // first call.
        length = PdfSecureGetRevision(this.handle, iRevision, pinnedArray.AddrOfPinnedObject(), length);
        // The pin is released once the native call returns. The native side must not keep the
        // buffer address after that.
        pinnedArray.Free();

        return arr;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern UIntPtr PdfSecureGetRevision(System.IntPtr handle, int iRevision, System.IntPtr retBuffer, UIntPtr retBufferLength);
    #endregion

    #region public bool GetRevisionFile(short iRevision, string fileName)

    /** 
	* Writes the revision which is specified by the revision index to a file on disk.
	* @param iRevision revision index between 0 and RevisionCount-1
	* @param fileName name of the file in which the secured PDF document will be stored on disk.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool GetRevisionFile(short iRevision, string fileName)
    {

        // The short revision index widens implicitly to the int the native function takes.
        return (PdfSecureGetRevisionFileW(this.handle, iRevision, fileName));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetRevisionFileW(System.IntPtr handle, int iRevision, string fileName);
    #endregion

    #region public bool GetRevisionStream(short iRevision, System.IO.Stream outputStream)

    /** 
	* Writes the revision which is specified by the revision index to an open System.IO.Stream which is passed as an argument.
	* @param iRevision revision index between 0 and RevisionCount-1
	* @param outputStream an open System.IO.Stream opened for writing. 
	* @return Returns true if the method succeeded and false otherwise. 
	*/
    public bool GetRevisionStream(short iRevision, System.IO.Stream outputStream)
    {
        // The descriptor wraps the output stream only for this call, and the short index widens to
        // int.
        TPDFStreamDescriptor sd = new TPDFStreamDescriptor(outputStream);
        bool retval = (PdfSecureGetRevisionStream(this.handle, iRevision, ref sd));
        return retval;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetRevisionStream(System.IntPtr handle, int iRevision, ref TPDFStreamDescriptor sdOutputStream);
    #endregion

    #endregion

    #region Metadata

    #region public byte[] GetMetadata()

    /**
     * Returns the XML-metadata.
	 *
	 * Must only be used after a document has been opened.
     * 
     * @return: The XML-metadata as binary byte[]. May be null (if no metadata present or an error occurred).
     */
    public byte[] GetMetadata()
    {
        // Follows the same pattern as GetPdf: a zero struct pointer, a zero data pointer or a zero
        // size all return null.
        System.IntPtr structPtr = PdfSecureGetMetadata(this.handle);

        if (structPtr == System.IntPtr.Zero)
        {
            return null;
        }

        //The pointer points to a struct with the size as its first member. Get size and data pointer:
        PDFByteArray byteArray = (PDFByteArray)Marshal.PtrToStructure(structPtr, typeof(PDFByteArray));

        // No metadata and an error both end here, as the method comment says. Use ErrorCode to
        // tell them apart.
        if (byteArray.data == System.IntPtr.Zero || byteArray.size == 0)
        {
            return null;
        }

        //Create managed byte array with size of byteArray.size for output:
        byte[] result = new byte[byteArray.size];

        //Copy the data pointed to by byteArray.data into this new byte array:
        Marshal.Copy(byteArray.data, result, 0, (int)byteArray.size);

        return result;
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern System.IntPtr PdfSecureGetMetadata(System.IntPtr handle);
    #endregion

    #region public bool SetMetadata(string srcFileName)

    /** Sets the XML-metadata in the document from a file on disk.
     * 
     * @param srcFileName is a well-formed XML-file which is supposed to contain XMP-metadata.
     * 
     * @return Returns true if successful, otherwise false.
     */
    public bool SetMetadata(string srcFileName)
    {
        // The file name is passed unchanged to the native side, which reads the file.
        return (PdfSecureSetMetadataW(this.handle, srcFileName));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSetMetadataW(System.IntPtr handle, string srcFileName);
    #endregion

    #region public bool SetMetadataStream(System.IO.Stream stream)

    /** 
	* Reads XML-metadata from a System.IO.Stream which is passed as an argument.
	* @param stream an open System.IO.Stream opened for reading.
	* @return Returns true if the method succeeded and false otherwise. 
	*/
    public bool SetMetadataStream(System.IO.Stream stream)
    {
        // The stream must stay open and readable while the native side loads the metadata from it.
        TPDFStreamDescriptor sd = new TPDFStreamDescriptor(stream);
        return (PdfSecureSetMetadataStream(this.handle, ref sd));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureSetMetadataStream(System.IntPtr handle, ref TPDFStreamDescriptor sdStream);
    #endregion

    #endregion

    #region Saver options

    #region public bool NoCache{ get; set; }

    /** If set no buffered read/write will be executed.
	* This should only be used for debugging purposes.
     * 
     * @return Returns true if no caching is enabled otherwise false. (default: false)
     */
    public bool NoCache
    {
        // Like the other saver options, this value is stored in the native object and read when
        // the document is saved.
        get { return (PdfSecureGetNoCache(this.handle)); }
        set { PdfSecureSetNoCache(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetNoCache(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetNoCache(System.IntPtr handle, bool noCache);
    #endregion

    #region public bool NoDSS{ get; set; }

    /** If set to true no DSS will be written.
     * 
     * @return Returns true if no DSS (document security store) will be written, otherwise false.
     */
    public bool NoDSS
    {
        // Stored on the native object, so it affects any DSS writes made later by this instance.
        get { return (PdfSecureGetNoDSS(this.handle)); }
        set { PdfSecureSetNoDSS(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetNoDSS(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetNoDSS(System.IntPtr handle, bool noDSS);
    #endregion

    #region public bool AddStamps(string fileName)

    /** Adds stamps from a PDF file specified which will be added when the document is saved.
	* The stamps will be rendered into each page of the saved document.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddStamps(string fileName)
    {
        // The stamp file is named here, and its stamps are applied when the document is saved.
        return (PdfSecureAddStampsW(this.handle, fileName));
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddStampsW(System.IntPtr handle, string fileName);
    #endregion

    #region public bool AddStampsMem(byte[] memBlock)

    /** Adds stamps from a PDF file in memory which will be added when the document is saved.
	* The stamps will be rendered into each page of the saved document.
	* 
	* @return  Returns true if the method succeeded and false otherwise. 
	*/
    public bool AddStampsMem(byte[] memBlock)
    {
        // Same pin-call-unpin pattern as OpenMem. The stamp bytes are only guaranteed to stay in
        // place for the duration of this call.
        UIntPtr length = new UIntPtr((uint)memBlock.Length);
        GCHandle pinnedBuffer = GCHandle.Alloc(memBlock, GCHandleType.Pinned);
        bool retVal = PdfSecureAddStampsMem(this.handle, pinnedBuffer.AddrOfPinnedObject(), length);
        pinnedBuffer.Free();
        return (retVal);
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureAddStampsMem(System.IntPtr handle, System.IntPtr ptr, UIntPtr length);
    #endregion

    #region public bool ForceEncryption { get; set; }

    /** Causes the foxit saver to encrypt the entire document even if it has no signatures.
     * 
     * @return Returns true if document is encrypted, otherwise false. When ForceEncryption mode is enabled,
     * even documents which do not have any signatures are encrypted with RC4 and a zero-length key.
     */
    public bool ForceEncryption
    {
        get { return (PdfSecureGetForceEncryption(this.handle)); }
        set { PdfSecureSetForceEncryption(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetForceEncryption(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetForceEncryption(System.IntPtr handle, bool forceEncryption);
    #endregion

    #region public bool ForceSignature { get; set; }
    /** Causes the foxit saver to add a signature even if the document has no signatures and is not encrypted.
     * 
     * @return Returns true if document is signed, otherwise false. When ForceSignature mode is enabled,
     * even documents which do not have any signatures are treated as if they contain a signature, i.e.
     * the DocMDP aspect is handled just like for signed documents.
     */
    public bool ForceSignature
    {
        // Stored on the native object and read when the document is saved.
        get { return (PdfSecureGetForceSignature(this.handle)); }
        set { PdfSecureSetForceSignature(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetForceSignature(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetForceSignature(System.IntPtr handle, bool forceSignature);

    #endregion

    #region public bool ForceIncrementalUpdate { get; set; }
    /** Causes the foxit saver to incrementally update the document even if ForceEncryption or ForceSignature are active.
     */
    public bool ForceIncrementalUpdate
    {
        // Stored on the native object and read when the document is saved.
        get { return (PdfSecureGetForceIncrementalUpdate(this.handle)); }
        set { PdfSecureSetForceIncrementalUpdate(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetForceIncrementalUpdate(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetForceIncrementalUpdate(System.IntPtr handle, bool forceIncrementalUpdate);
    #endregion

    #region public bool Linearize { get; set; }

    /** If set the linearized version of the PDF will be written when the document is saved.
     */
    public bool Linearize
    {
        // Stored on the native object and read when the document is saved.
        get { return (PdfSecureGetLinearize(this.handle)); }
        set { PdfSecureSetLinearize(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetLinearize(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetLinearize(System.IntPtr handle, bool linearize);

    /** If set a non-linearized PDF will be converted into a linearized one when the document is saved.
     */
    public bool AutoLinearize
    {
        // Separate from Linearize. Each flag is its own native setting.
        get { return (PdfSecureGetAutoLinearize(this.handle)); }
        set { PdfSecureSetAutoLinearize(this.handle, value); }
    }
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern bool PdfSecureGetAutoLinearize(System.IntPtr handle);
    [DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode)]
    private static extern void PdfSecureSetAutoLinearize(System.IntPtr handle, bool autoLinearize);
    #endregion

    #endregion

    #endregion
}

}// namespace Talvodor.PdfSecure
