// Stand-in for the native PdfSecureAPI library, which can't be had: the shared state of the replacement.
// It hands on to qpdf for PDF structure and encryption and to OpenSSL for certificates and CMS signatures.
#pragma once
#include <qpdf/QPDF.hh>
#include <qpdf/QPDFObjectHandle.hh>
#include <openssl/evp.h>
#include <openssl/x509.h>
#include <cstdint>
#include <map>
#include <memory>
#include <string>
#include <vector>

#define API extern "C" __attribute__((visibility("default")))
typedef int32_t BOOL32;

// PDFErrorCode: the same numbers as Talvodor.Pdf.PDFErrorCode.
enum PDFErrorCode
{
    E_OK = 0,
    E_NOT_OPEN = 1,
    E_FILE_NOT_FOUND = 2,
    E_INVALID_PDF = 3,
    E_WRONG_PASSWORD = 4,
    E_WRITE = 5,
    E_ARGUMENT = 6,
    E_INDEX = 7,
    E_FIELD = 8,
    E_CERTIFICATE = 9,
    E_SIGNATURE = 10,
    E_UNSUPPORTED = 11,
    E_NETWORK = 12,
    E_SESSION = 13,
    E_LICENSE = 14,
};

// The demo mode, the only mode of this stand-in, which accepts no licence key: the most pages an opened document
// may have and the most signatures a session may make.
const int DEMO_PAGES = 10, DEMO_SIGNATURES = 10;

// A null handle (after Dispose) is taken silently: the call does nothing and returns 0, false or null.
#define IF_NULL_RETURN(handle, ...)                                                                                    \
    if (!(handle))                                                                                                     \
    return __VA_ARGS__

struct PDFByteArray
{
    const uint8_t* data;
    size_t size;
};

struct PDFRect
{
    float left, bottom, right, top;
};

// Mirrors Talvodor.Pdf.TPDFStreamDescriptor: callbacks over the caller's System.IO.Stream.
struct TPDFStreamDescriptor
{
    int32_t (*read)(uint8_t* buffer, int32_t count);
    int32_t (*write)(const uint8_t* buffer, int32_t count);
};

// A certificate with its private key and its chain, from the store stand-in or a PKCS#11 token.
struct Signer
{
    EVP_PKEY* key = nullptr;
    X509* cert = nullptr;
    STACK_OF(X509)* chain = nullptr;
    ~Signer();
};

struct Sig
{
    int32_t pageNo = 1, fillColor = 0xFFFFFF, strokeColor = 0, text1Color = 0, text2Color = 0, storeLocation = 1;
    float fontSize1 = 10, fontSize2 = 8, lineWidth = 1;
    bool hasRect = false, embedRevocationInfo = false, modified = false, hasSignature = false;
    PDFRect rect{0, 0, 0, 0};
    std::string date, imageFileName, name, email, issuer, serialNumber, provider, store, timeStampURL,
        timeStampCredentials, proxyURL, proxyCredentials, reason, contactInfo, location, fontName1, fontName2, text1,
        text2, filter, subFilter, fieldName, fingerprintStr, font1, font2;
    std::string fingerprint, timeStampFingerprint, contents;
    int32_t revision = 0, docMdp = 0;
    long long byteRange[4] = {0, 0, 0, 0};
    // what the last call returned, valid until the next call on this object
    std::u16string ret;
    PDFByteArray arr{nullptr, 0};
};

struct Session;

enum OpKind
{
    OP_SIGN,
    OP_SIGN_FIELD,
    OP_ADD_FIELD,
    OP_REMOVE_FIELD,
    OP_PREPARED,
    OP_SIGN_PREPARED,
    OP_TIMESTAMP,
    OP_VALIDATION_INFO,
};

struct Op
{
    OpKind kind;
    Sig sig;
    int docMdp = 0;
    std::shared_ptr<Signer> signer;
};

struct Doc
{
    int err = 0;
    std::string msg;
    std::u16string ret;
    bool open = false;
    std::string bytes, password;
    std::shared_ptr<QPDF> q;
    bool noCache = false, noDSS = false, forceEncryption = false, forceSignature = false, forceIncremental = false,
         linearize = false, autoLinearize = false, removeLegacyStamps = false;
    std::map<std::string, std::string> info;
    bool hasMetadata = false;
    std::string metadata, metadataRet;
    std::vector<std::string> stamps;
    std::vector<Op> ops;
    std::string out;
    PDFByteArray arr{nullptr, 0};
    Session* session = nullptr;
};

// helpers shared by the files of the replacement
std::string utf8(const char16_t* s);
const char16_t* retString(std::u16string& ret, const std::string& value);
bool fail(Doc* d, int code, const std::string& message);
bool ok(Doc* d);
bool requireOpen(Doc* d);
bool requireOpen(Doc* d, void* signature);
inline Doc* doc(void* handle)
{
    return static_cast<Doc*>(handle);
}
bool readFile(const std::string& name, std::string& out, bool noCache);
bool readStream(TPDFStreamDescriptor* sd, std::string& out);
std::shared_ptr<QPDF> loadPdf(const std::string& bytes, const std::string& password, const std::string& name);
std::string hexString(const std::string& bytes);
std::string sha256(const std::string& data);

// signatures (Sign.cpp)
struct SigField
{
    QPDFObjectHandle field, widget;
    std::string name;
};
std::vector<SigField> signatureFields(QPDF& q);
bool applySignatureOps(Doc* d, QPDF& q, std::vector<QPDFObjectHandle>& newSigs);
bool finishSignatures(Doc* d, std::string& out);
bool hasSignedField(QPDF& q);
void makeLegacyAppearances(QPDF& q);
