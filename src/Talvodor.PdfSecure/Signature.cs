using Talvodor.Pdf;
using System;
using System.Runtime.InteropServices;

namespace Talvodor.PdfSecure
{
	/// <summary>
	/// An instance of Signature is required for SignatureVerification::AddManualSignature and SignatureVerification::AddAutomaticSignature
	/// to specify the visual appearance of the signature in the document.
	/// <br />
	/// After an automated or manual signing you can deploy an instance of this class to examine the signature's properties.
	///
	/// </summary>

	public class Signature : IDisposable
	{
		/// <summary>
		/// Internal so code elsewhere in this assembly can hand the native object to other imports.
		/// internalDispose sets it to zero, which marks the wrapper as released.
		/// </summary>
		internal IntPtr handle;

		/// <summary>
		/// Every import uses StdCall with CharSet.Unicode. String arguments are therefore passed as
		/// UTF-16, and returned text pointers are read back with PtrToStringUni to match.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSecureInitialize")]
		private static extern void PdfSecureInitialize();

		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureCreateObject")]
		private static extern IntPtr PdfSignatureCreateObject();

		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureDestroyObject")]
		private static extern void PdfSignatureDestroyObject(IntPtr handle);

		/// <summary>
		/// Get page number of signature
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetPageNo")]
		private static extern Int32 PdfSignatureGetPageNo(IntPtr handle);

		/// <summary>
		/// Set page number of signature
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetPageNo")]
		private static extern void PdfSignatureSetPageNo(IntPtr handle, Int32 pageNo);

		/// <summary>
		/// Get fill color of signature. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFillColor")]
		private static extern Int32 PdfSignatureGetFillColor(IntPtr handle);

		/// <summary>
		/// Set fill color of signature. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFillColor")]
		private static extern void PdfSignatureSetFillColor(IntPtr handle, Int32 fillColor);

		/// <summary>
		/// Get stroke color of signature. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetStrokeColor")]
		private static extern Int32 PdfSignatureGetStrokeColor(IntPtr handle);

		/// <summary>
		/// Set stroke color of signature. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetStrokeColor")]
		private static extern void PdfSignatureSetStrokeColor(IntPtr handle, Int32 strokeColor);

		/// <summary>
		/// Get font size 1
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFontSize1")]
		private static extern float PdfSignatureGetFontSize1(IntPtr handle);

		/// <summary>
		/// Set font size 1
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFontSize1")]
		private static extern void PdfSignatureSetFontSize1(IntPtr handle, float fontSize1);

		/// <summary>
		/// Get font size 2
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFontSize2")]
		private static extern float PdfSignatureGetFontSize2(IntPtr handle);

		/// <summary>
		/// Set font size 2
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFontSize2")]
		private static extern void PdfSignatureSetFontSize2(IntPtr handle, float fontSize2);

		/// <summary>
		/// Get line width of border
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetLineWidth")]
		private static extern float PdfSignatureGetLineWidth(IntPtr handle);

		/// <summary>
		/// Set line width of border
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetLineWidth")]
		private static extern void PdfSignatureSetLineWidth(IntPtr handle, float lineWidth);

		/// <summary>
		/// Get rectangle
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetRect")]
		private static extern IntPtr PdfSignatureGetRect(IntPtr handle);

		/// <summary>
		/// Set rectangle
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetRect")]
		private static extern void PdfSignatureSetRect(IntPtr handle, IntPtr rect);

		/// <summary>
		/// Get date formatted by the universal sortable DateTime pattern
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetDateW")]
		private static extern IntPtr PdfSignatureGetDateW(IntPtr handle);

		/// <summary>
		/// Set date formatted by the universal sortable DateTime pattern
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetDateW")]
		private static extern void PdfSignatureSetDateW(IntPtr handle, string date);

		/// <summary>
		/// Get the image file name if a jpeg picture must be insered in the signature field
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetImageFileNameW")]
		private static extern IntPtr PdfSignatureGetImageFileNameW(IntPtr handle);

		/// <summary>
		/// Set the image file name if a jpeg picture must be insered in the signature field
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetImageFileNameW")]
		private static extern void PdfSignatureSetImageFileNameW(IntPtr handle, string imageFileName);

		/// <summary>
		/// Get the name of the signer
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetNameW")]
		private static extern IntPtr PdfSignatureGetNameW(IntPtr handle);

		/// <summary>
		/// Set the name of the signer
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetNameW")]
		private static extern void PdfSignatureSetNameW(IntPtr handle, string name);

		/// <summary>
		/// email
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetEmailW")]
		private static extern IntPtr PdfSignatureGetEmailW(IntPtr handle);

		/// <summary>
		/// Issuer, which is shown with the signature in Acrobat
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetIssuerW")]
		private static extern IntPtr PdfSignatureGetIssuerW(IntPtr handle);

		/// <summary>
		/// Issuer, which is shown with the signature in Acrobat
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetIssuerW")]
		private static extern void PdfSignatureSetIssuerW(IntPtr handle, string issuer);

		/// <summary>
		/// Serial number of the signing Certificate formatted as hexadecimalnumber. More
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetSerialNumberW")]
		private static extern IntPtr PdfSignatureGetSerialNumberW(IntPtr handle);

		/// <summary>
		/// Serial number of the signing Certificate formated as hexadecimalnumber. More
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetSerialNumberW")]
		private static extern void PdfSignatureSetSerialNumberW(IntPtr handle, string serialNumber);

		/// <summary>
		/// Get embed revocation information
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetEmbedRevocationInfo")]
		private static extern Boolean PdfSignatureGetEmbedRevocationInfo(IntPtr handle);

		/// <summary>
		/// <para>Set embed revocation information This functionality(aka LTV [1]) maybe necessary under Windows if the timestamp server uses an other CA certificate then the signer.</para>
		/// <br/>
		/// <para>set useOCSP and CRLInfo after setting true to use a http request to download the revocation information from the certificate</para>
		/// <br/>
		/// <para>This feature is activated, if you increase the verification level.</para>
		/// <br/>
		/// <para>In contrary to timestamping, the embedding the revocation information is signer dependant. Instead of timestamping, which can be done on the customers server, specific signing credentials are required to access OCSP or CRL responder of the signers certificate.</para>
		/// <br/>
		/// <br />
		/// <para>[1] Long term validation (LTV) is defined as the ability to validate a digital signature long after the corresponding digital certificate has expired or been revoked.</para>
		/// <br />
		/// <para>cf.ISO 32000 Part 2.</para>
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetEmbedRevocationInfo")]
		private static extern void PdfSignatureSetEmbedRevocationInfo(IntPtr handle, Boolean embedRevocationInfo);

		/// <summary>
		/// Provider to use to retrieve cert, valid values are "Microsoft Enhanced RSA and AES CryptoProvider" and "Microsoft Enhanced Cryptographic Provider v1.0"
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetProviderW")]
		private static extern IntPtr PdfSignatureGetProviderW(IntPtr handle);

		/// <summary>
		/// Provider to use to retrieve cert, valid values are "Microsoft Enhanced RSA and AES CryptoProvider" and "Microsoft Enhanced Cryptographic Provider v1.0"
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetProviderW")]
		private static extern void PdfSignatureSetProviderW(IntPtr handle, string provider);

		/// <summary>
		/// MSCapi certstore (e.g. MY) in which this class must search for the certificate of the signer. 
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetStoreW")]
		private static extern IntPtr PdfSignatureGetStoreW(IntPtr handle);

		/// <summary>
		/// MSCapi certstore (e.g. MY) in which this class must search for the certificate of the signer. 
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetStoreW")]
		private static extern void PdfSignatureSetStoreW(IntPtr handle, string store);

		/// <summary>
		/// Get store location to use to retrieve cert
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetStoreLocation")]
		private static extern Int32 PdfSignatureGetStoreLocation(IntPtr handle);

		/// <summary>
		/// Set store location to use to retrieve cert, valid values are "1" for CERT_SYSTEM_STORE_CURRENT_USER and "2" for CERT_SYSTEM_STORE_LOCAL_MACHINE
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetStoreLocation")]
		private static extern void PdfSignatureSetStoreLocation(IntPtr handle, Int32 storeLocation);

		/// <summary>
		/// Get time stamp server URL
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetTimeStampURLW")]
		private static extern IntPtr PdfSignatureGetTimeStampURLW(IntPtr handle);

		/// <summary>
		/// Set time stamp server URL
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetTimeStampURLW")]
		private static extern void PdfSignatureSetTimeStampURLW(IntPtr handle, string timeStampURL);

		/// <summary>
		/// Get time stamp server credentials, defaults to thread credentials
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetTimeStampCredentialsW")]
		private static extern IntPtr PdfSignatureGetTimeStampCredentialsW(IntPtr handle);

		/// <summary>
		/// Set time stamp server credentials, defaults to thread credentials. If you specify UNICODE UTF-8 credentials the parameter of PdfSecureConfig::unicodeCredentials must be set to true.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetTimeStampCredentialsW")]
		private static extern void PdfSignatureSetTimeStampCredentialsW(IntPtr handle, string timeStampCredentials);

		/// <summary>
		/// Get proxy server URL
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetProxyURLW")]
		private static extern IntPtr PdfSignatureGetProxyURLW(IntPtr handle);

		/// <summary>
		/// Set proxy server URL
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetProxyURLW")]
		private static extern void PdfSignatureSetProxyURLW(IntPtr handle, string proxyURL);

		/// <summary>
		/// Get Proxy server credentials, defaults to thread credentials
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetProxyCredentialsW")]
		private static extern IntPtr PdfSignatureGetProxyCredentialsW(IntPtr handle);

		/// <summary>
		/// Set Proxy server credentials, defaults to thread credentials. If you specify UNICODE UTF-8 credentials the parameter of PdfSecureConfig::unicodeCredentials must be set to true.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetProxyCredentialsW")]
		private static extern void PdfSignatureSetProxyCredentialsW(IntPtr handle, string proxyCredentials);

		/// <summary>
		/// Reason why the signature was created
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetReasonW")]
		private static extern IntPtr PdfSignatureGetReasonW(IntPtr handle);

		/// <summary>
		/// Reason why the signature was created
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetReasonW")]
		private static extern void PdfSignatureSetReasonW(IntPtr handle, string reason);

		/// <summary>
		/// Contactinfo like phone number or email adress
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetContactInfoW")]
		private static extern IntPtr PdfSignatureGetContactInfoW(IntPtr handle);

		/// <summary>
		/// Contactinfo like phone number or email adress
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetContactInfoW")]
		private static extern void PdfSignatureSetContactInfoW(IntPtr handle, string contactInfo);

		/// <summary>
		/// Location where the signature was created
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetLocationW")]
		private static extern IntPtr PdfSignatureGetLocationW(IntPtr handle);

		/// <summary>
		/// Location where the signature was created
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetLocationW")]
		private static extern void PdfSignatureSetLocationW(IntPtr handle, string location);

		/// <summary>
		/// Font 1 name
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFontName1W")]
		private static extern IntPtr PdfSignatureGetFontName1W(IntPtr handle);

		/// <summary>
		/// Font 1 name
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFontName1W")]
		private static extern void PdfSignatureSetFontName1W(IntPtr handle, string fontName1);

		/// <summary>
		/// Font 2 name
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFontName2W")]
		private static extern IntPtr PdfSignatureGetFontName2W(IntPtr handle);

		/// <summary>
		/// Font 2 name
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFontName2W")]
		private static extern void PdfSignatureSetFontName2W(IntPtr handle, string fontName2);

		/// <summary>
		/// Set the font to be used to print the text of the signature inside the signature field. If the parameter is set then PdfSecureSignature::FontName1 is not used.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFont1Mem")]
		private static extern void PdfSignatureSetFont1Mem(IntPtr handle,  IntPtr ptr, UIntPtr length);

		/// <summary>
		/// Set the font to be used to print the text of the signature inside the signature field. If the parameter is set then PdfSecureSignature::FontName2 is not used.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFont2Mem")]
		private static extern void PdfSignatureSetFont2Mem(IntPtr handle, IntPtr ptr, UIntPtr length);

		/// <summary>
		/// Set a user definied first line of text if the signature is visible. The validation status will be shown at line three. If emtpy, the name of the signer is used.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetText1W")]
		private static extern IntPtr PdfSignatureGetText1W(IntPtr handle);

		/// <summary>
		/// Set a user definied first line of text if the signature is visible. The validation status will be shown at line three. If emtpy, the name of the signer is used.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetText1W")]
		private static extern void PdfSignatureSetText1W(IntPtr handle, string text1);

		/// <summary>
		/// Set a user definied third line of text if the signature is visible.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetText2W")]
		private static extern IntPtr PdfSignatureGetText2W(IntPtr handle);

		/// <summary>
		/// Set a user definied third line of text if the signature is visible.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetText2W")]
		private static extern void PdfSignatureSetText2W(IntPtr handle, string text2);

		/// <summary>
		/// Get the color of the user text for first line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetText1Color")]
		private static extern Int32 PdfSignatureGetText1Color(IntPtr handle);

		/// <summary>
		/// Set the color of the user text for first line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetText1Color")]
		private static extern void PdfSignatureSetText1Color(IntPtr handle, Int32 text1Color);

		/// <summary>
		/// Get the color of the user text for second line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetText2Color")]
		private static extern Int32 PdfSignatureGetText2Color(IntPtr handle);

		/// <summary>
		/// Set the color of the user text for second line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetText2Color")]
		private static extern void PdfSignatureSetText2Color(IntPtr handle, Int32 text2Color);

		/// <summary>
		/// Get the filter entry.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFilterW")]
		private static extern IntPtr PdfSignatureGetFilterW(IntPtr handle);

		/// <summary>
		/// Get the subfilter name entry.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetSubFilterW")]
		private static extern IntPtr PdfSignatureGetSubFilterW(IntPtr handle);

		/// <summary>
		/// Set the subfilter name entry.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetSubFilterW")]
		private static extern void PdfSignatureSetSubFilterW(IntPtr handle, string subFilter);

		/// <summary>
		/// Set the flag, if the doc was modfied. Is set by SignatureVerification after calling SignatureVerification::GetSignatureProperties.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetDocumentHasBeenModified")]
		private static extern Boolean PdfSignatureGetDocumentHasBeenModified(IntPtr handle);

		/// <summary>
		/// Set the flag, if the signature checked is present in the doc. Is set by SignatureVerification after calling SignatureVerification::GetSignatureProperties.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetHasSignature")]
		private static extern Boolean PdfSignatureGetHasSignature(IntPtr handle);

		/// <summary>
		/// Name of the signature field. This name is either the name of the free AcroForm field or if a new signature field is created the auto generated name of this new field.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetFieldNameW")]
		private static extern IntPtr PdfSignatureGetFieldNameW(IntPtr handle);

		/// <summary>
		/// Name of the signature field.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetFieldNameW")]
		private static extern void PdfSignatureSetFieldNameW(IntPtr handle, string fieldName);

		/// <summary>
		/// Get fingerprint in byte array format of the signer which signed the document
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetSignerFingerprint")]
		private static extern IntPtr PdfSignatureGetSignerFingerprint(IntPtr handle);

		/// <summary>
		/// Set fingerprint in byte array format of the signer which signed the document
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetSignerFingerprint")]
		private static extern UInt32 PdfSignatureSetSignerFingerprint(IntPtr handle, IntPtr signerFingerprint, UIntPtr size);

		/// <summary>
		/// Get revision number of the signature. This value is 0 if there is no signature within the document. Otherwise the value starts with 1.
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetRevision")]
		private static extern Int32 PdfSignatureGetRevision(IntPtr handle);

		/// <summary>
		/// Deprecated in Version 6.24, no longer necessary. 
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetDocMdpPermissions")]
		private static extern Int32 PdfSignatureGetDocMdpPermissions(IntPtr handle);

		/// <summary>
		/// Get fingerprint in hex string of the signer which signed the document
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetSignerFingerprintStrW")]
		private static extern IntPtr PdfSignatureGetSignerFingerprintStrW(IntPtr handle);

		/// <summary>
		/// Set fingerprint in hex string to calculate the SignerFingerPrint of the signer which should sign the document
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureSetSignerFingerprintStrW")]
		private static extern void PdfSignatureSetSignerFingerprintStrW(IntPtr handle, string signerFingerprintStr);

		/// <summary>
		/// Get fingerprint in byte array format of the timestamp which secured the signature
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetTimeStampFingerprint")]
		private static extern IntPtr PdfSignatureGetTimeStampFingerprint(IntPtr handle);

		/// <summary>
		/// Get the entries of the signature object (e.g PKCS#7 object)
		/// </summary>
		[DllImport("PdfSecureAPI", CallingConvention = CallingConvention.StdCall, CharSet = CharSet.Unicode, EntryPoint = "PdfSignatureGetContents")]
		private static extern UIntPtr PdfSignatureGetContents(IntPtr handle, IntPtr retBuffer, UIntPtr retBufferLength);

		static Signature()
		{
			// Runs once, before the first instance is built or any static member is used, so the
			// native library is initialized before any other import in this class is called.
			PdfSecureInitialize();
		}

		/// <summary>
		/// Create an instance of this class
		/// </summary>
		public Signature()
		{
			// The new instance owns the native object and releases it on Dispose or, failing that,
			// in the finalizer.
			this.handle = PdfSignatureCreateObject();
		}

		/// <summary>
		/// Constructor to init wrapper from IntPtr
		/// </summary>
		/// <param name="paramHandle"></param>
		internal Signature(IntPtr paramHandle)
		{
			// The wrapper adopts the handle it is given. Dispose and the finalizer destroy it just
			// as they destroy one made by PdfSignatureCreateObject, so the same handle must have
			// no second owner that also destroys it.
			this.handle = paramHandle;
		}

		/// <summary>
		/// Covers instances that are never disposed. It runs on the finalizer thread and releases
		/// the native object through the same path as Dispose.
		/// </summary>
		~Signature()
		{
			this.internalDispose();
		}

		/// <summary>
		/// MustOverride from IDisposable
		/// </summary>
		public void Dispose()
		{
			this.internalDispose();
			// Once the native object is destroyed the finalizer has nothing left to do, so this
			// instance is taken off the finalization queue.
			GC.SuppressFinalize(this);
		}

		private void internalDispose()
		{
			// The zero check makes disposal idempotent. After the first pass the handle is zero,
			// so a second Dispose or a later finalizer run never destroys the native object twice.
			if (this.handle != IntPtr.Zero)
			{
				PdfSignatureDestroyObject(this.handle);
			}
			// Clearing the handle is what the zero check above relies on. After this every
			// property passes a zero handle to the native library.
			this.handle = IntPtr.Zero;
		}

		/// <summary>
		/// Page number of signature
		/// </summary>
		public Int32 PageNo
		{
			get => PdfSignatureGetPageNo(this.handle);
			set => PdfSignatureSetPageNo(this.handle, value);
		}

		/// <summary>
		/// Fill color of signature. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		public Int32 FillColor
		{
			// Any Int32 is passed through unchanged, so keeping to the documented range of 0 to
			// 0xFFFFFF (0 to 16777215) is left to the caller.
			get => PdfSignatureGetFillColor(this.handle);
			set => PdfSignatureSetFillColor(this.handle, value);
		}

		/// <summary>
		/// Color of signature stroke. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		public Int32 StrokeColor
		{
			get => PdfSignatureGetStrokeColor(this.handle);
			set => PdfSignatureSetStrokeColor(this.handle, value);
		}

		/// <summary>
		/// Font size 1
		/// </summary>
		public float FontSize1
		{
			get => PdfSignatureGetFontSize1(this.handle);
			set => PdfSignatureSetFontSize1(this.handle, value);
		}

		/// <summary>
		/// Font size 2
		/// </summary>
		public float FontSize2
		{
			get => PdfSignatureGetFontSize2(this.handle);
			set => PdfSignatureSetFontSize2(this.handle, value);
		}

		/// <summary>
		/// Line width of border
		/// </summary>
		public float LineWidth
		{
			get => PdfSignatureGetLineWidth(this.handle);
			set => PdfSignatureSetLineWidth(this.handle, value);
		}

		/// <summary>
		/// Rectangle
		/// </summary>
		public PDFRect Rect
		{
			get
			{
				// The native side hands back a pointer, not a struct, and a zero pointer stands
				// for no rectangle.
				IntPtr ptr = PdfSignatureGetRect(this.handle);
				if (ptr != IntPtr.Zero)
				{
					// PtrToStructure copies the fields, so the returned PDFRect does not follow
					// later changes to the native rectangle.
					return (PDFRect)Marshal.PtrToStructure(ptr, typeof(PDFRect));
				}
				// A missing rectangle maps to None, and the setter maps None back to a zero
				// pointer, so the absent state survives a get-then-set round trip.
				return PDFRect.None;
			}
			set
			{
				if (value == PDFRect.None)
				{
					// None is sent as a zero pointer instead of being marshalled, mirroring the
					// getter.
					PdfSignatureSetRect(this.handle, IntPtr.Zero);
					return;
				}
				// The block is sized from the marshalled layout of PDFRect, so the native side can
				// read the whole struct from it.
				IntPtr ptrR = Marshal.AllocHGlobal(Marshal.SizeOf(value));
				Marshal.StructureToPtr(value, ptrR, true);
				// The native call receives the address of the unmanaged copy, not the managed
				// value.
				PdfSignatureSetRect(this.handle, ptrR);
			}
		}

		/// <summary>
		/// Date formatted by the universal sortable DateTime pattern
		/// </summary>
		public string Date
		{
			get
			{
				// The returned pointer stays owned by the native side. This wrapper never frees it
				// and only copies the UTF-16 text up to the first null character into a managed
				// string.
				IntPtr ptr = PdfSignatureGetDateW(this.handle);
				// A zero pointer is reported as null, not as an empty string. Every string getter
				// in this class follows the same rule.
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			// The string is marshalled as UTF-16 for the duration of the call only. A null value
			// is passed on as a null pointer.
			set => PdfSignatureSetDateW(this.handle, value);
		}

		/// <summary>
		/// The image file name if a jpeg picture must be insered in the signature field
		/// </summary>
		public string ImageFileName
		{
			get
			{
				IntPtr ptr = PdfSignatureGetImageFileNameW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetImageFileNameW(this.handle, value);
		}

		/// <summary>
		/// The name of the signer
		/// </summary>
		public string Name
		{
			get
			{
				IntPtr ptr = PdfSignatureGetNameW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetNameW(this.handle, value);
		}

		/// <summary>
		/// email
		/// </summary>
		public string Email
		{
			get
			{
				IntPtr ptr = PdfSignatureGetEmailW(this.handle);
				// Same null and ownership rules as Date. Email is read-only in this wrapper, with
				// no setter.
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
		}

		/// <summary>
		/// Issuer, which is shown with the signature in Acrobat
		/// </summary>
		public string Issuer
		{
			get
			{
				IntPtr ptr = PdfSignatureGetIssuerW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetIssuerW(this.handle, value); }
		}

		/// <summary>
		/// Serial number of the signing Certificate formatted as hexadecimalnumber. More
		/// </summary>
		public string SerialNumber
		{
			get
			{
				IntPtr ptr = PdfSignatureGetSerialNumberW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetSerialNumberW(this.handle, value); }
		}

		/// <summary>
		/// Set true if your revocation information should be embedded according ISO32000ext Part6, aka LTV or ETSI CAdES:Baseline Profile. 
		/// This `signer dependant LTV` requires a valid certificate chain at time of signing. If the certificate chain is corrupt, expired or revoked you have to build a revocation info return. This is done by the OCSP Responder of your CA.
		/// If the certificate chain is corrupt, you will receive an alarm from AcroRd. If the certificate chain is expired or revoked you must embed your own revocation return. This is a type of 'lifetime expansion'. In this case the `timesigned` must be before the certificate expired or when it was revoked. 
		/// Details: The revocation info is embedded in the SignatureContent and is signed by the signer private key. The embedding of the RevocationInfo in a revoked cert invalidates the first signature, but you can add your own revocation return in a second signature. AcrobatReader is still able to detect the validation status but nevertheless reports that "A certificate in the signing certificate chain is revoked."
		/// 
		/// </summary>
		public Boolean EmbedRevocationInfo
		{
			// Boolean crosses the boundary with the default P/Invoke marshalling, a 4-byte Win32
			// BOOL, in both directions.
			get => PdfSignatureGetEmbedRevocationInfo(this.handle);
			set => PdfSignatureSetEmbedRevocationInfo(this.handle, value);
		}

		/// <summary>
		/// Provider to use to retrieve cert, valid values are "Microsoft Enhanced RSA and AES CryptoProvider" and "Microsoft Enhanced Cryptographic Provider v1.0" 
		/// </summary>
		public string Provider
		{
			get
			{
				IntPtr ptr = PdfSignatureGetProviderW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetProviderW(this.handle, value); }
		}

		/// <summary>
		/// MSCapi certstore (e.g. MY) in which this class must search for the certificate of the signer. 
		/// </summary>
		public string Store
		{
			get
			{
				IntPtr ptr = PdfSignatureGetStoreW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetStoreW(this.handle, value);
		}

		/// <summary>
		/// Store location to use to retrieve cert. 
		/// </summary>
		public Int16 StoreLocation
		{
			// The native Int32 is narrowed by an unchecked cast, so values outside the Int16 range
			// wrap. For example, 65537 would read back as 1. The documented values 1 and 2 fit
			// without loss.
			get => (Int16)PdfSignatureGetStoreLocation(this.handle);
			// The Int16 widens to Int32 implicitly, so every value set here reaches the native
			// side unchanged.
			set => PdfSignatureSetStoreLocation(this.handle, value);
		}

		/// <summary>
		/// Time stamp server URL
		/// </summary>
		public string TimeStampURL
		{
			get
			{
				IntPtr ptr = PdfSignatureGetTimeStampURLW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetTimeStampURLW(this.handle, value);
		}

		/// <summary>
		/// Time stamp server credentials, defaults to thread credentials
		/// </summary>
		public string TimeStampCredentials
		{
			get
			{
				IntPtr ptr = PdfSignatureGetTimeStampCredentialsW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetTimeStampCredentialsW(this.handle, value);
		}

		/// <summary>
		/// Proxy server URL
		/// </summary>
		public string ProxyURL
		{
			get
			{
				IntPtr ptr = PdfSignatureGetProxyURLW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetProxyURLW(this.handle, value);
		}

		/// <summary>
		/// Proxy server credentials, defaults to thread credentials
		/// </summary>
		public string ProxyCredentials
		{
			get
			{
				IntPtr ptr = PdfSignatureGetProxyCredentialsW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetProxyCredentialsW(this.handle, value);
		}

		/// <summary>
		/// Reason why the signature was created
		/// </summary>
		public string Reason
		{
			get
			{
				IntPtr ptr = PdfSignatureGetReasonW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetReasonW(this.handle, value); }
		}

		/// <summary>
		/// Contactinfo like phone number or email adress
		/// </summary>
		public string ContactInfo
		{
			get
			{
				IntPtr ptr = PdfSignatureGetContactInfoW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set { PdfSignatureSetContactInfoW(this.handle, value); }
		}

		/// <summary>
		/// Location where the signature was created
		/// </summary>
		public string Location
		{
			get
			{
				IntPtr ptr = PdfSignatureGetLocationW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetLocationW(this.handle, value); }
		}

		/// <summary>
		/// Font 1 name
		/// </summary>
		public string FontName1
		{
			get
			{
				IntPtr ptr = PdfSignatureGetFontName1W(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetFontName1W(this.handle, value); }
		}

		/// <summary>
		/// Font 2 name
		/// </summary>
		public string FontName2
		{
			get
			{
				IntPtr ptr = PdfSignatureGetFontName2W(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetFontName2W(this.handle, value);
		}

		/// <summary>
		/// Set the font to be used to print the text of the signature inside the signature field. If the parameter is set then PdfSecureSignature.FontName1 is not used.
		/// </summary>
		public void SetFont1Mem(Byte[] font)
		{
			// A null array throws NullReferenceException here, before any pin is taken. An empty
			// array is passed on with length 0.
			UIntPtr bufferLength = new UIntPtr((UInt64)font.Length);
			// The pin fixes the array's address for the native call only. It is released right
			// after, so the native side must have finished reading or taken its own copy by the
			// time the call returns.
			GCHandle h = GCHandle.Alloc(font, GCHandleType.Pinned);
			PdfSignatureSetFont1Mem(this.handle, h.AddrOfPinnedObject(), bufferLength);
			h.Free();
		}

		/// <summary>
		/// Set the font to be used to print the text of the signature inside the signature field. If the parameter is set then PdfSecureSignature::FontName2 is not used.
		/// </summary>
		public void SetFont2Mem(Byte[] font)
		{
			// Same rules as SetFont1Mem: null throws before pinning, and an empty array is passed
			// with length 0.
			UIntPtr bufferLength = new UIntPtr((UInt64)font.Length);
			GCHandle h = GCHandle.Alloc(font, GCHandleType.Pinned);
			PdfSignatureSetFont2Mem(this.handle, h.AddrOfPinnedObject(), bufferLength);
			h.Free();
		}

		/// <summary>
		/// User definied first line of text if the signature is visible. The validation status will be shown at line three. If emtpy, the name of the signer is used.
		/// </summary>
		public string Text1

		{
			get
			{
				IntPtr ptr = PdfSignatureGetText1W(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetText1W(this.handle, value); }
		}

		/// <summary>
		/// User definied third line of text if the signature is visible.
		/// </summary>
		public string Text2
		{
			get
			{
				IntPtr ptr = PdfSignatureGetText2W(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set
			{ PdfSignatureSetText2W(this.handle, value); }
		}

		/// <summary>
		/// Color of the user text for first line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		public Int32 Text1Color
		{
			get => PdfSignatureGetText1Color(this.handle);
			set => PdfSignatureSetText1Color(this.handle, value);
		}

		/// <summary>
		/// Color of the user text for second line. Values between: Black = &amp;H0 to White = &amp;HFFFFFF
		/// </summary>
		public Int32 Text2Color
		{
			get => PdfSignatureGetText2Color(this.handle);
			set => PdfSignatureSetText2Color(this.handle, value);
		}

		/// <summary>
		/// The filter entry.
		/// </summary>
		public string Filter
		{
			get
			{
				// Same null and ownership rules as Date. Filter is read-only here, unlike
				// SubFilter.
				IntPtr ptr = PdfSignatureGetFilterW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
		}

		/// <summary>
		/// The subfilter name entry.
		/// </summary>
		public string SubFilter
		{
			get
			{
				IntPtr ptr = PdfSignatureGetSubFilterW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetSubFilterW(this.handle, value);
		}

		/// <summary>
		/// Set the flag, if the doc was modfied. Is set by SignatureVerification after calling SignatureVerification.GetSignatureProperties.
		/// <para>This property is deprecated in Version 4.7 </para>
		/// </summary>		
		[Obsolete("Deprecated in Version 4.7, replaced by property DocumentHasBeenModified.")]
		public Boolean GetDocumentHasBeenModified()
		{
			// Calls the same native getter as DocumentHasBeenModified, so this obsolete method and
			// the property always return the same value.
			return PdfSignatureGetDocumentHasBeenModified(this.handle);
		}

		/// <summary>
		/// Set the flag, if the doc was modfied. Is set by SignatureVerification after calling SignatureVerification.GetSignatureProperties.
		/// </summary>		
		public Boolean DocumentHasBeenModified => PdfSignatureGetDocumentHasBeenModified(this.handle);

		/// <summary>
		/// Set the flag, if the signature checked is present in the doc. Is set by SignatureVerification after calling SignatureVerification.GetSignatureProperties.
		/// <para>This property is deprecated in Version 4.7. </para>
		/// </summary>		
		[Obsolete("Deprecated in Version 4.7, replaced by property HasSignature.")]
		public Boolean GetHasSignature()
		{
			// Calls the same native getter as HasSignature, so this obsolete method and the
			// property always agree.
			return PdfSignatureGetHasSignature(this.handle);
		}

		/// <summary>
		/// Set the flag, if the signature checked is present in the doc. Is set by SignatureVerification after calling SignatureVerification.GetSignatureProperties.
		/// </summary>		
		public Boolean HasSignature => PdfSignatureGetHasSignature(this.handle);

		/// <summary>
		/// Name of the signature field. This name is either the name of the free AcroForm field or if a new signature field is created the auto generated name of this new field.
		/// </summary>
		public string FieldName
		{
			get
			{
				IntPtr ptr = PdfSignatureGetFieldNameW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set => PdfSignatureSetFieldNameW(this.handle, value);
		}

		/// <summary>
		/// Fingerprint in byte array format of the signer which signed the document
		/// </summary>
		public Byte[] SignerFingerprint
		{
			get
			{
				// The native getter returns a pointer to a PDFByteArray descriptor holding a data
				// pointer and a byte count, not the bytes themselves.
				IntPtr ptr = PdfSignatureGetSignerFingerprint(this.handle);
				if (ptr == IntPtr.Zero) return null;
				PDFByteArray pdfFinger = (PDFByteArray)Marshal.PtrToStructure(ptr, typeof(PDFByteArray));
				// A missing descriptor, a zero data pointer or a zero size all yield null, so an
				// empty fingerprint is never returned as an empty array.
				if (pdfFinger.data == IntPtr.Zero || pdfFinger.size == 0) return null;
				Byte[] fingerPrint = new Byte[pdfFinger.size];
				// Marshal.Copy duplicates the native bytes, so the returned array does not depend
				// on native memory afterwards. A descriptor size of 20, for example, yields a
				// 20-byte array.
				Marshal.Copy(pdfFinger.data, fingerPrint, 0, (int)pdfFinger.size);
				return fingerPrint;
			}
			set
			{
				// The array is pinned so its address stays fixed while the native side reads it. A
				// null value throws once its Length is read on the next line.
				GCHandle h = GCHandle.Alloc(value, GCHandleType.Pinned);
				// The length is taken from the array itself, so the native side is told
				// value.Length bytes, for example 20 for a 20-byte fingerprint.
				UIntPtr bufferLength = new UIntPtr((ulong)value.Length);
				PdfSignatureSetSignerFingerprint(this.handle, h.AddrOfPinnedObject(), bufferLength);
				// The pin lasts only for the native call. After this the array may move, so the
				// native side cannot rely on the address it was given.
				h.Free();
			}
		}

		/// <summary>
		/// Get revision number of the signature. This value is 0 if there is no signature within the document. Otherwise the value starts with 1.
		/// </summary>
		public Int32 Revision => PdfSignatureGetRevision(this.handle);

		/// <summary>
		/// Get the MDP permissions. If the function returns 0 then the document has no MDP permissions.
		/// <para>This property is deprecated in Version 6.24.</para>
		/// </summary>

		public Int32 DocMdpPermissions => PdfSignatureGetDocMdpPermissions(this.handle);

		/// <summary>
		/// Fingerprint in hex string of the signer which signed the document
		/// </summary>
		public string SignerFingerprintStr
		{
			get
			{
				IntPtr ptr = PdfSignatureGetSignerFingerprintStrW(this.handle);
				if (ptr == IntPtr.Zero) return null;
				return Marshal.PtrToStringUni(ptr);
			}
			set { PdfSignatureSetSignerFingerprintStrW(this.handle, value); }
		}

		/// <summary>
		/// Fingerprint in byte array format of the timestamp which secured the signature
		/// </summary>
		public Byte[] TimeStampFingerprint
		{
			get
			{
				IntPtr ptr = PdfSignatureGetTimeStampFingerprint(this.handle);
				if (ptr == IntPtr.Zero) return null;
				// Same descriptor and null rules as SignerFingerprint. This fingerprint is
				// read-only here, with no setter.
				PDFByteArray tsFinger = (PDFByteArray)Marshal.PtrToStructure(ptr, typeof(PDFByteArray));
				if (tsFinger.data == IntPtr.Zero || tsFinger.size == 0) return null;
				Byte[] fingerPrint = new Byte[tsFinger.size];
				// The copied bytes belong to the caller. The native buffer is not read again after
				// this copy.
				Marshal.Copy(tsFinger.data, fingerPrint, 0, (int)tsFinger.size);
				return fingerPrint;
			}
		}
		/// <summary>
		/// Get the entries of the signature object (e.g PKCS#7 object)
		/// </summary>
		public Byte[] Contents
		{
			get
			{
				// The first call passes no buffer and a zero length, so the native side only
				// reports how many bytes the contents take and writes nothing.
				UIntPtr iLen = PdfSignatureGetContents(this.handle, IntPtr.Zero, UIntPtr.Zero);
				// A zero length means the signature object has no contents. The property then
				// yields null rather than an empty array, so callers must test for null.
				if (iLen.ToUInt64() == 0)
				{
					return null;
				}
				// The array is sized from the reported length. For example, a report of 4096 gives
				// a 4096-byte buffer, which the second call then fills.
				Byte[] contents = new Byte[iLen.ToUInt64()];
				// Pinning keeps the array at a fixed address while native code writes into it.
				// Without the pin the GC could move it during the call.
				GCHandle h = GCHandle.Alloc(contents, GCHandleType.Pinned);
				UIntPtr bufferLength = new UIntPtr((UInt64)contents.Length);
				// The second call receives the same length the first call reported, so the native
				// side writes into a buffer exactly as large as it asked for.
				PdfSignatureGetContents(this.handle, h.AddrOfPinnedObject(), bufferLength);
				// The pin is released only after the native call has returned. From here on the
				// filled array is ordinary managed memory.
				h.Free();
				return contents;
			}
		}
	}
}
