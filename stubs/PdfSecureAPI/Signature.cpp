// Stand-in for the native PdfSecureAPI library, which can't be had: the signature object's properties.
#include "PdfSecureAPI.h"
#include <cstring>

static Sig* sig(void* handle)
{
    return static_cast<Sig*>(handle);
}

static const PDFByteArray* bytesOf(Sig* s, const std::string& value)
{
    if (value.empty())
        return nullptr;
    s->arr = {reinterpret_cast<const uint8_t*>(value.data()), value.size()};
    return &s->arr;
}

API void* PdfSignatureCreateObject()
{
    return new Sig();
}

API void PdfSignatureDestroyObject(void* handle)
{
    delete sig(handle);
}

#define GET_STRING(Name, field)                                                                                        \
    API const char16_t* PdfSignatureGet##Name##W(void* handle)                                                         \
    {                                                                                                                  \
        IF_NULL_RETURN(handle, nullptr);                                                                               \
        return retString(sig(handle)->ret, sig(handle)->field);                                                        \
    }
#define SET_STRING(Name, field)                                                                                        \
    API void PdfSignatureSet##Name##W(void* handle, const char16_t* value)                                             \
    {                                                                                                                  \
        IF_NULL_RETURN(handle);                                                                                        \
        sig(handle)->field = utf8(value);                                                                              \
    }
#define STRING(Name, field) GET_STRING(Name, field) SET_STRING(Name, field)
#define GET_VALUE(Name, field, T)                                                                                      \
    API T PdfSignatureGet##Name(void* handle)                                                                          \
    {                                                                                                                  \
        return handle ? sig(handle)->field : T();                                                                      \
    }
#define VALUE(Name, field, T)                                                                                          \
    GET_VALUE(Name, field, T)                                                                                          \
    API void PdfSignatureSet##Name(void* handle, T value)                                                              \
    {                                                                                                                  \
        IF_NULL_RETURN(handle);                                                                                        \
        sig(handle)->field = value;                                                                                    \
    }

VALUE(PageNo, pageNo, int32_t)
VALUE(FillColor, fillColor, int32_t)
VALUE(StrokeColor, strokeColor, int32_t)
VALUE(FontSize1, fontSize1, float)
VALUE(FontSize2, fontSize2, float)
VALUE(LineWidth, lineWidth, float)
VALUE(StoreLocation, storeLocation, int32_t)
VALUE(Text1Color, text1Color, int32_t)
VALUE(Text2Color, text2Color, int32_t)
GET_VALUE(Revision, revision, int32_t)
GET_VALUE(DocMdpPermissions, docMdp, int32_t)

API BOOL32 PdfSignatureGetEmbedRevocationInfo(void* handle)
{
    return handle && sig(handle)->embedRevocationInfo;
}

API void PdfSignatureSetEmbedRevocationInfo(void* handle, BOOL32 value)
{
    IF_NULL_RETURN(handle);
    sig(handle)->embedRevocationInfo = value != 0;
}

API BOOL32 PdfSignatureGetDocumentHasBeenModified(void* handle)
{
    return handle && sig(handle)->modified;
}

API BOOL32 PdfSignatureGetHasSignature(void* handle)
{
    return handle && sig(handle)->hasSignature;
}

API const PDFRect* PdfSignatureGetRect(void* handle)
{
    return handle && sig(handle)->hasRect ? &sig(handle)->rect : nullptr;
}

API void PdfSignatureSetRect(void* handle, const PDFRect* rect)
{
    IF_NULL_RETURN(handle);
    sig(handle)->hasRect = rect != nullptr;
    sig(handle)->rect = rect ? *rect : PDFRect{0, 0, 0, 0};
}

STRING(Date, date)
STRING(ImageFileName, imageFileName)
STRING(Name, name)
GET_STRING(Email, email)
STRING(Issuer, issuer)
STRING(SerialNumber, serialNumber)
STRING(Provider, provider)
STRING(Store, store)
STRING(TimeStampURL, timeStampURL)
STRING(TimeStampCredentials, timeStampCredentials)
STRING(ProxyURL, proxyURL)
STRING(ProxyCredentials, proxyCredentials)
STRING(Reason, reason)
STRING(ContactInfo, contactInfo)
STRING(Location, location)
STRING(FontName1, fontName1)
STRING(FontName2, fontName2)
STRING(Text1, text1)
STRING(Text2, text2)
GET_STRING(Filter, filter)
STRING(SubFilter, subFilter)
STRING(FieldName, fieldName)
STRING(SignerFingerprintStr, fingerprintStr)

API void PdfSignatureSetFont1Mem(void* handle, const uint8_t* ptr, size_t length)
{
    IF_NULL_RETURN(handle);
    sig(handle)->font1.assign(reinterpret_cast<const char*>(ptr), length);
}

API void PdfSignatureSetFont2Mem(void* handle, const uint8_t* ptr, size_t length)
{
    IF_NULL_RETURN(handle);
    sig(handle)->font2.assign(reinterpret_cast<const char*>(ptr), length);
}

API const PDFByteArray* PdfSignatureGetSignerFingerprint(void* handle)
{
    IF_NULL_RETURN(handle, nullptr);
    return bytesOf(sig(handle), sig(handle)->fingerprint);
}

// The fingerprint selects the signer's certificate, like SignerFingerprintStr. Returns the number of bytes taken.
API uint32_t PdfSignatureSetSignerFingerprint(void* handle, const uint8_t* ptr, size_t size)
{
    IF_NULL_RETURN(handle, 0);
    sig(handle)->fingerprint.assign(reinterpret_cast<const char*>(ptr), size);
    sig(handle)->fingerprintStr = hexString(sig(handle)->fingerprint);
    return uint32_t(size);
}

API const PDFByteArray* PdfSignatureGetTimeStampFingerprint(void* handle)
{
    IF_NULL_RETURN(handle, nullptr);
    return bytesOf(sig(handle), sig(handle)->timeStampFingerprint);
}

API size_t PdfSignatureGetContents(void* handle, uint8_t* buffer, size_t length)
{
    IF_NULL_RETURN(handle, 0);
    const std::string& contents = sig(handle)->contents;
    if (buffer)
        memcpy(buffer, contents.data(), std::min(length, contents.size()));
    return contents.size();
}
