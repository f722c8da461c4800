// Stand-in for the native PdfSecureAPI library, which can't be had: the document object (open, info, metadata,
// revisions, stamps, saver options, encryption and saving), handing on to qpdf.
#include "PdfSecureAPI.h"
#include <qpdf/Buffer.hh>
#include <qpdf/QPDFExc.hh>
#include <qpdf/QPDFPageDocumentHelper.hh>
#include <qpdf/QPDFPageObjectHelper.hh>
#include <qpdf/QPDFWriter.hh>
#include <qpdf/QUtil.hh>
#include <openssl/opensslv.h>
#include <openssl/rand.h>
#include <algorithm>
#include <cstdio>
#include <set>

// ---- helpers ----

std::string utf8(const char16_t* s)
{
    std::string out;
    if (!s)
        return out;
    for (; *s; ++s)
    {
        uint32_t c = *s;
        if (c >= 0xD800 && c < 0xDC00 && s[1] >= 0xDC00 && s[1] < 0xE000)
            c = 0x10000 + ((c - 0xD800) << 10) + (*++s - 0xDC00);
        out += QUtil::toUTF8(c);
    }
    return out;
}

const char16_t* retString(std::u16string& ret, const std::string& value)
{
    if (value.empty())
        return nullptr;
    ret.clear();
    for (size_t i = 0; i < value.size();)
    {
        unsigned char c = value[i];
        uint32_t cp = c;
        int n = c < 0x80 ? 1 : c < 0xE0 ? 2 : c < 0xF0 ? 3 : 4;
        if (n > 1)
            cp = c & (0x3F >> (n - 1));
        for (int k = 1; k < n && i + k < value.size(); ++k)
            cp = (cp << 6) | (value[i + k] & 0x3F);
        i += n;
        if (cp >= 0x10000)
        {
            cp -= 0x10000;
            ret += char16_t(0xD800 + (cp >> 10));
            ret += char16_t(0xDC00 + (cp & 0x3FF));
        }
        else
            ret += char16_t(cp);
    }
    return ret.c_str();
}

bool fail(Doc* d, int code, const std::string& message)
{
    d->err = code;
    d->msg = message;
    return false;
}

bool ok(Doc* d)
{
    d->err = 0;
    d->msg.clear();
    return true;
}

bool readFile(const std::string& name, std::string& out, bool noCache)
{
    FILE* f = fopen(name.c_str(), "rb");
    if (!f)
        return false;
    if (noCache)
        setvbuf(f, nullptr, _IONBF, 0);
    out.clear();
    char buf[65536];
    size_t n;
    while ((n = fread(buf, 1, sizeof(buf), f)) > 0)
        out.append(buf, n);
    fclose(f);
    return true;
}

static bool writeFile(const std::string& name, const std::string& data, bool noCache)
{
    FILE* f = fopen(name.c_str(), "wb");
    if (!f)
        return false;
    if (noCache)
        setvbuf(f, nullptr, _IONBF, 0);
    bool good = fwrite(data.data(), 1, data.size(), f) == data.size();
    return fclose(f) == 0 && good;
}

bool readStream(TPDFStreamDescriptor* sd, std::string& out)
{
    if (!sd || !sd->read)
        return false;
    out.clear();
    uint8_t buf[65536];
    int32_t n;
    while ((n = sd->read(buf, sizeof(buf))) > 0)
        out.append(reinterpret_cast<char*>(buf), n);
    return n == 0;
}

static bool writeStream(TPDFStreamDescriptor* sd, const std::string& data)
{
    if (!sd || !sd->write)
        return false;
    for (size_t pos = 0; pos < data.size();)
    {
        int32_t n = int32_t(std::min<size_t>(data.size() - pos, 1 << 20));
        if (sd->write(reinterpret_cast<const uint8_t*>(data.data() + pos), n) != n)
            return false;
        pos += n;
    }
    return true;
}

std::shared_ptr<QPDF> loadPdf(const std::string& bytes, const std::string& password, const std::string& name)
{
    auto q = std::make_shared<QPDF>();
    q->setSuppressWarnings(true);
    q->processMemoryFile(name.c_str(), bytes.data(), bytes.size(), password.c_str());
    QPDFPageDocumentHelper(*q).getAllPages();
    return q;
}

std::string hexString(const std::string& bytes)
{
    static const char* digits = "0123456789ABCDEF";
    std::string out;
    for (unsigned char c : bytes)
    {
        out += digits[c >> 4];
        out += digits[c & 15];
    }
    return out;
}

bool requireOpen(Doc* d)
{
    return d && (d->open || fail(d, E_NOT_OPEN, "no document is open"));
}

bool requireOpen(Doc* d, void* signature)
{
    return signature && requireOpen(d);
}

// ---- object, licence, version ----

static bool initialized = false;

API void PdfSecureInitialize()
{
    initialized = true;
}

API void PdfSecureTerminate()
{
    initialized = false;
}

API void* PdfSecureCreateObject()
{
    return new Doc();
}

void endSession(Doc* d);

API void PdfSecureDestroyObject(void* handle)
{
    IF_NULL_RETURN(handle);
    endSession(doc(handle));
    delete doc(handle);
}

// This stand-in knows no licence keys: every key is refused and the licence never becomes valid.
API BOOL32 PdfSecureSetLicenseKeyW(const char16_t*)
{
    return 0;
}

API BOOL32 PdfSecureGetLicenseIsValid()
{
    return 0;
}

API const char16_t* PdfSecureGetProductVersionW()
{
    static std::u16string version;
    return retString(version, std::string("PdfSecureAPI stand-in 1.0 (qpdf ") + QPDF::QPDFVersion() + ", " +
                                  OPENSSL_VERSION_TEXT + ")");
}

API int32_t PdfSecureGetErrorCode(void* handle)
{
    IF_NULL_RETURN(handle, 0);
    return doc(handle)->err;
}

API const char16_t* PdfSecureGetErrorMessageW(void* handle)
{
    IF_NULL_RETURN(handle, nullptr);
    return retString(doc(handle)->ret, doc(handle)->msg);
}

API const PDFByteArray* PdfSecureGetPdf(void* handle)
{
    Doc* d = doc(handle);
    if (!d || d->out.empty())
        return nullptr;
    d->arr = {reinterpret_cast<const uint8_t*>(d->out.data()), d->out.size()};
    return &d->arr;
}

// ---- open and close ----

static void reset(Doc* d)
{
    d->open = false;
    d->q.reset();
    d->bytes.clear();
    d->info.clear();
    d->hasMetadata = false;
    d->metadata.clear();
    d->stamps.clear();
    d->ops.clear();
}

static bool openBytes(Doc* d, std::string&& bytes, const std::string& password, const std::string& name)
{
    reset(d);
    d->bytes = std::move(bytes);
    try
    {
        d->q = loadPdf(d->bytes, password, name);
    }
    catch (QPDFExc& e)
    {
        reset(d);
        if (e.getErrorCode() == qpdf_e_password)
            return fail(d, E_WRONG_PASSWORD, "wrong password for " + name);
        return fail(d, E_INVALID_PDF, name + " is not a readable PDF: " + e.what());
    }
    catch (std::exception& e)
    {
        reset(d);
        return fail(d, E_INVALID_PDF, name + " is not a readable PDF: " + e.what());
    }
    size_t pages = QPDFPageDocumentHelper(*d->q).getAllPages().size();
    if (pages > size_t(DEMO_PAGES))
    {
        reset(d);
        return fail(d, E_LICENSE, "demo mode: " + name + " has " + std::to_string(pages) + " pages, more than the " +
                                      std::to_string(DEMO_PAGES) + " an opened document may have without a licence");
    }
    d->password = password;
    d->open = true;
    return ok(d);
}

API BOOL32 PdfSecureOpenW(void* handle, const char16_t* fileName, const char16_t* password)
{
    Doc* d = doc(handle);
    std::string name = utf8(fileName), bytes;
    IF_NULL_RETURN(d, 0);
    if (!readFile(name, bytes, d->noCache))
    {
        reset(d);
        return fail(d, E_FILE_NOT_FOUND, "cannot read file " + name);
    }
    return openBytes(d, std::move(bytes), utf8(password), name);
}

API BOOL32 PdfSecureOpenMemW(void* handle, const uint8_t* ptr, size_t length, const char16_t* password)
{
    IF_NULL_RETURN(handle, 0);
    return openBytes(doc(handle), std::string(reinterpret_cast<const char*>(ptr), length), utf8(password), "memory");
}

API BOOL32 PdfSecureOpenStreamW(void* handle, TPDFStreamDescriptor* sd, const char16_t* password)
{
    std::string bytes;
    IF_NULL_RETURN(handle, 0);
    if (!readStream(sd, bytes))
    {
        reset(doc(handle));
        return fail(doc(handle), E_FILE_NOT_FOUND, "cannot read the input stream");
    }
    return openBytes(doc(handle), std::move(bytes), utf8(password), "stream");
}

API BOOL32 PdfSecureClose(void* handle)
{
    IF_NULL_RETURN(handle, 0);
    reset(doc(handle));
    return ok(doc(handle));
}

API int32_t PdfSecureGetPageCount(void* handle)
{
    Doc* d = doc(handle);
    if (!requireOpen(d))
        return 0;
    ok(d);
    return int32_t(QPDFPageDocumentHelper(*d->q).getAllPages().size());
}

// ---- document info and metadata ----

API void PdfSecureSetInfoEntryW(void* handle, const char16_t* key, const char16_t* value)
{
    Doc* d = doc(handle);
    if (requireOpen(d) && key && *key)
    {
        d->info[utf8(key)] = utf8(value);
        ok(d);
    }
}

API const char16_t* PdfSecureGetInfoEntryW(void* handle, const char16_t* key)
{
    Doc* d = doc(handle);
    if (!requireOpen(d))
        return nullptr;
    ok(d);
    QPDFObjectHandle entry = d->q->getTrailer().getKey("/Info").getKey("/" + utf8(key));
    if (entry.isString())
        return retString(d->ret, entry.getUTF8Value());
    if (entry.isName())
        return retString(d->ret, entry.getName().substr(1));
    return nullptr;
}

API const PDFByteArray* PdfSecureGetMetadata(void* handle)
{
    Doc* d = doc(handle);
    if (!requireOpen(d))
        return nullptr;
    ok(d);
    QPDFObjectHandle meta = d->q->getRoot().getKey("/Metadata");
    if (!meta.isStream())
        return nullptr;
    try
    {
        auto buf = meta.getStreamData(qpdf_dl_all);
        d->metadataRet.assign(reinterpret_cast<const char*>(buf->getBuffer()), buf->getSize());
    }
    catch (std::exception& e)
    {
        fail(d, E_INVALID_PDF, std::string("cannot read the metadata stream: ") + e.what());
        return nullptr;
    }
    d->arr = {reinterpret_cast<const uint8_t*>(d->metadataRet.data()), d->metadataRet.size()};
    return &d->arr;
}

static bool setMetadata(Doc* d, std::string&& xml)
{
    d->metadata = std::move(xml);
    d->hasMetadata = true;
    return ok(d);
}

API BOOL32 PdfSecureSetMetadataW(void* handle, const char16_t* srcFileName)
{
    Doc* d = doc(handle);
    std::string xml, name = utf8(srcFileName);
    if (!requireOpen(d))
        return 0;
    if (!readFile(name, xml, d->noCache))
        return fail(d, E_FILE_NOT_FOUND, "cannot read metadata file " + name);
    return setMetadata(d, std::move(xml));
}

API BOOL32 PdfSecureSetMetadataStream(void* handle, TPDFStreamDescriptor* sd)
{
    Doc* d = doc(handle);
    std::string xml;
    if (!requireOpen(d))
        return 0;
    if (!readStream(sd, xml))
        return fail(d, E_FILE_NOT_FOUND, "cannot read the metadata stream");
    return setMetadata(d, std::move(xml));
}

// ---- stamps ----

static bool addStamp(Doc* d, std::string&& bytes, const std::string& name)
{
    if (!requireOpen(d))
        return false;
    try
    {
        if (QPDFPageDocumentHelper(*loadPdf(bytes, "", name)).getAllPages().empty())
            return fail(d, E_INVALID_PDF, "stamp file " + name + " has no page");
    }
    catch (std::exception& e)
    {
        return fail(d, E_INVALID_PDF, "stamp file " + name + " is not a readable PDF: " + e.what());
    }
    d->stamps.push_back(std::move(bytes));
    return ok(d);
}

API BOOL32 PdfSecureAddStampsW(void* handle, const char16_t* fileName)
{
    Doc* d = doc(handle);
    std::string name = utf8(fileName), bytes;
    IF_NULL_RETURN(d, 0);
    if (!readFile(name, bytes, d->noCache))
        return fail(d, E_FILE_NOT_FOUND, "cannot read stamp file " + name);
    return addStamp(d, std::move(bytes), name);
}

API BOOL32 PdfSecureAddStampsMem(void* handle, const uint8_t* ptr, size_t length)
{
    IF_NULL_RETURN(handle, 0);
    return addStamp(doc(handle), std::string(reinterpret_cast<const char*>(ptr), length), "memory");
}

// Draws the first page of each stamp over every page of q. The stamp documents must outlive the write.
static void applyStamps(Doc* d, QPDF& q, std::vector<std::shared_ptr<QPDF>>& keep)
{
    auto pages = QPDFPageDocumentHelper(q).getAllPages();
    for (auto& bytes : d->stamps)
    {
        keep.push_back(loadPdf(bytes, "", "stamp"));
        QPDFPageObjectHelper stampPage = QPDFPageDocumentHelper(*keep.back()).getAllPages().at(0);
        QPDFObjectHandle form = q.copyForeignObject(stampPage.getFormXObjectForPage());
        for (auto& page : pages)
        {
            QPDFObjectHandle resources = page.getAttribute("/Resources", true);
            if (!resources.getKey("/XObject").isDictionary())
                resources.replaceKey("/XObject", QPDFObjectHandle::newDictionary());
            int suffix = 0;
            std::string name = resources.getUniqueResourceName("/Fx", suffix);
            resources.getKey("/XObject").replaceKey(name, form);
            std::string content =
                page.placeFormXObject(form, name, page.getTrimBox().getArrayAsRectangle(), true, true, true);
            page.addPageContents(QPDFObjectHandle::newStream(&q, "q\n"), true);
            page.addPageContents(QPDFObjectHandle::newStream(&q, "\nQ\n" + content), false);
        }
    }
}

// ---- revisions ----

// End offsets of the revisions: after each %%EOF that follows startxref and its offset, and its end of line. A
// linearized file's first-page %%EOF belongs to its first revision.
static std::vector<size_t> revisionEnds(const std::string& bytes)
{
    std::vector<size_t> ends;
    for (size_t pos = bytes.find("%%EOF"); pos != std::string::npos; pos = bytes.find("%%EOF", pos + 5))
    {
        size_t at = bytes.find_last_not_of(" \t\r\n", pos - 1), digits = bytes.find_last_not_of("0123456789", at);
        size_t keyword = bytes.find_last_not_of(" \t\r\n", digits);
        if (at == std::string::npos || digits == at || digits == keyword || keyword < 8 ||
            bytes.compare(keyword - 8, 9, "startxref") != 0)
            continue;
        size_t end = pos + 5;
        if (end < bytes.size() && bytes[end] == '\r')
            ++end;
        if (end < bytes.size() && bytes[end] == '\n')
            ++end;
        ends.push_back(end);
    }
    size_t head = bytes.find("obj");
    if (ends.size() > 1 && head != std::string::npos &&
        bytes.substr(head, 200).find("/Linearized") != std::string::npos)
        ends.erase(ends.begin());
    return ends;
}

int revisionOf(const std::string& bytes, size_t coveredEnd)
{
    auto ends = revisionEnds(bytes);
    for (size_t i = 0; i < ends.size(); ++i)
        if (ends[i] >= coveredEnd)
            return int(i + 1);
    return int(ends.size());
}

API int32_t PdfSecureGetRevisionCount(void* handle)
{
    Doc* d = doc(handle);
    IF_NULL_RETURN(d, 0);
    if (!requireOpen(d))
        return -1;
    ok(d);
    return int32_t(revisionEnds(d->bytes).size());
}

static bool revision(Doc* d, int32_t index, std::string& out)
{
    if (!requireOpen(d))
        return false;
    auto ends = revisionEnds(d->bytes);
    if (index < 0 || size_t(index) >= ends.size())
        return fail(d, E_INDEX,
                    "revision " + std::to_string(index) + " is out of range 0.." + std::to_string(ends.size() - 1));
    out = d->bytes.substr(0, ends[index]);
    return ok(d);
}

API size_t PdfSecureGetRevision(void* handle, int32_t index, uint8_t* buffer, size_t length)
{
    std::string rev;
    if (!revision(doc(handle), index, rev))
        return 0;
    if (buffer)
        memcpy(buffer, rev.data(), std::min(length, rev.size()));
    return rev.size();
}

API BOOL32 PdfSecureGetRevisionFileW(void* handle, int32_t index, const char16_t* fileName)
{
    Doc* d = doc(handle);
    std::string rev, name = utf8(fileName);
    if (!revision(d, index, rev))
        return 0;
    return writeFile(name, rev, d->noCache) || fail(d, E_WRITE, "cannot write file " + name);
}

API BOOL32 PdfSecureGetRevisionStream(void* handle, int32_t index, TPDFStreamDescriptor* sd)
{
    Doc* d = doc(handle);
    std::string rev;
    if (!revision(d, index, rev))
        return 0;
    return writeStream(sd, rev) || fail(d, E_WRITE, "cannot write to the output stream");
}

// ---- saving ----

// RC4 (ISO 32000-1 7.6.2, algorithm 1), which OpenSSL 3 keeps only in its legacy provider.
static std::string rc4(const std::string& key, std::string data)
{
    unsigned char st[256];
    for (int i = 0; i < 256; ++i)
        st[i] = (unsigned char)i;
    for (int i = 0, j = 0; i < 256; ++i)
    {
        j = (j + st[i] + (unsigned char)key[i % key.size()]) & 255;
        std::swap(st[i], st[j]);
    }
    for (size_t n = 0, i = 0, j = 0; n < data.size(); ++n)
    {
        i = (i + 1) & 255;
        j = (j + st[i]) & 255;
        std::swap(st[i], st[j]);
        data[n] ^= st[(st[i] + st[j]) & 255];
    }
    return data;
}

// A string or the data of a stream of object og of an encrypted document, encrypted with that object's key: RC4, or
// AES-CBC with a random initialization vector in front.
static std::string encryptData(QPDF& q, QPDFObjGen og, const std::string& data, bool stream)
{
    int R, P, V;
    QPDF::encryption_method_e streams, strings, file;
    q.isEncrypted(R, P, V, streams, strings, file);
    QPDF::encryption_method_e method = V < 4 ? QPDF::e_rc4 : stream ? streams : strings;
    if (method == QPDF::e_none)
        return data;
    std::string key =
        QPDF::compute_data_key(q.getEncryptionKey(), og.getObj(), og.getGen(), method != QPDF::e_rc4, V, R);
    if (method == QPDF::e_rc4)
        return rc4(key, data);
    unsigned char iv[16];
    RAND_bytes(iv, sizeof(iv));
    std::string out(reinterpret_cast<char*>(iv), sizeof(iv));
    out.resize(sizeof(iv) + data.size() + sizeof(iv));
    EVP_CIPHER_CTX* ctx = EVP_CIPHER_CTX_new();
    int n = 0, last = 0;
    EVP_EncryptInit_ex(ctx, key.size() == 32 ? EVP_aes_256_cbc() : EVP_aes_128_cbc(), nullptr,
                       reinterpret_cast<const unsigned char*>(key.data()), iv);
    EVP_EncryptUpdate(ctx, reinterpret_cast<unsigned char*>(&out[sizeof(iv)]), &n,
                      reinterpret_cast<const unsigned char*>(data.data()), int(data.size()));
    EVP_EncryptFinal_ex(ctx, reinterpret_cast<unsigned char*>(&out[sizeof(iv) + n]), &last);
    EVP_CIPHER_CTX_free(ctx);
    out.resize(sizeof(iv) + n + last);
    return out;
}

// A copy of o with its strings encrypted for object og; references stay as they are, and so does a signature's
// /Contents.
static QPDFObjectHandle encryptStrings(QPDF& q, QPDFObjGen og, QPDFObjectHandle o)
{
    QPDFObjectHandle copy = o;
    if (o.isString())
        copy = QPDFObjectHandle::newString(encryptData(q, og, o.getStringValue(), false));
    else if (o.isArray())
    {
        copy = QPDFObjectHandle::newArray();
        for (auto& item : o.aitems())
            copy.appendItem(item.isIndirect() ? item : encryptStrings(q, og, item));
    }
    else if (o.isDictionary())
    {
        copy = QPDFObjectHandle::newDictionary();
        for (auto& [key, value] : o.ditems())
            copy.replaceKey(key, value.isIndirect() || (key == "/Contents" && o.hasKey("/ByteRange"))
                                     ? value
                                     : encryptStrings(q, og, value));
    }
    return copy;
}

// An incremental update: the objects of q that differ from the opened document or are new, appended after the
// opened bytes with an xref section and a trailer that points back to the previous one; the opened bytes as they
// are when no object changed. An encrypted document's objects are written encrypted with its own key.
static std::string incrementalUpdate(Doc* d, QPDF& q)
{
    std::string out = d->bytes;
    if (out.empty() || out.back() != '\n')
        out += '\n';
    int maxOriginal = int(d->q->getObjectCount());
    std::map<int, std::pair<int, size_t>> offsets;
    auto unparse = [&q](QPDFObjectHandle o, bool encrypt) -> std::string {
        QPDFObjGen og = o.getObjGen();
        if (!o.isStream())
            return encrypt ? encryptStrings(q, og, o).unparse() : o.unparseResolved();
        auto raw = o.getRawStreamData();
        std::string data(reinterpret_cast<const char*>(raw->getBuffer()), raw->getSize());
        QPDFObjectHandle dict = encrypt ? encryptStrings(q, og, o.getDict()) : o.getDict().shallowCopy();
        if (encrypt)
            data = encryptData(q, og, data, true);
        dict.replaceKey("/Length", QPDFObjectHandle::newInteger(int64_t(data.size())));
        return dict.unparse() + "\nstream\n" + data + "\nendstream";
    };
    int size = maxOriginal + 1;
    for (auto& o : q.getAllObjects())
    {
        QPDFObjGen og = o.getObjGen();
        std::string body = unparse(o, false);
        size = std::max(size, og.getObj() + 1);
        if (og.getObj() <= maxOriginal)
        {
            QPDFObjectHandle before = d->q->getObjectByObjGen(og);
            if (!before.isNull() && unparse(before, false) == body)
                continue;
        }
        offsets[og.getObj()] = {og.getGen(), out.size()};
        out += std::to_string(og.getObj()) + " " + std::to_string(og.getGen()) + " obj\n" +
            (q.isEncrypted() ? unparse(o, true) : body) + "\nendobj\n";
    }
    if (offsets.empty())
        return d->bytes;
    size_t xref = out.size();
    out += "xref\n";
    for (auto& [num, entry] : offsets)
    {
        char line[32];
        snprintf(line, sizeof(line), "%010zu %05d n \n", entry.second, entry.first);
        out += std::to_string(num) + " 1\n" + line;
    }
    QPDFObjectHandle trailer = QPDFObjectHandle::newDictionary();
    trailer.replaceKey("/Size", QPDFObjectHandle::newInteger(size));
    for (const char* key : {"/Root", "/Info", "/ID", "/Encrypt"})
        if (q.getTrailer().hasKey(key))
            trailer.replaceKey(key, q.getTrailer().getKey(key));
    size_t start = d->bytes.rfind("startxref");
    trailer.replaceKey("/Prev",
                       QPDFObjectHandle::newInteger(start == std::string::npos ? 0 : atoll(&d->bytes[start + 9])));
    out += "trailer\n" + trailer.unparse() + "\nstartxref\n" + std::to_string(xref) + "\n%%EOF\n";
    return out;
}

static bool saveDocument(Doc* d, const char16_t* userPwd, const char16_t* ownerPwd, int32_t permissions,
                         int32_t keyLength, const char16_t* strF, const char16_t* stmF)
{
    if (!requireOpen(d))
        return false;
    d->out.clear(); // a failed save leaves no document behind, not even the last one saved
    std::string user = utf8(userPwd), owner = utf8(ownerPwd);
    bool encrypt = !user.empty() || !owner.empty() || d->forceEncryption;
    bool prepared = !d->ops.empty() && d->ops.front().kind == OP_SIGN_PREPARED;
    std::vector<std::shared_ptr<QPDF>> keep;
    try
    {
        if (prepared)
        {
            // the opened bytes as they are, the placeholder filled in
            d->out = d->bytes;
            if (finishSignatures(d, d->out))
                return ok(d);
            d->out.clear();
            return false;
        }
        auto q = loadPdf(d->bytes, d->password, "document");
        bool incremental = d->forceSignature || d->forceIncremental || hasSignedField(*q);
        if (incremental && encrypt && !q->isEncrypted())
            return fail(d, E_UNSUPPORTED, "an incremental update can't encrypt a document that isn't encrypted");
        for (auto& [key, value] : d->info)
        {
            QPDFObjectHandle infoDict = q->getTrailer().getKey("/Info");
            if (!infoDict.isDictionary())
            {
                infoDict = q->makeIndirectObject(QPDFObjectHandle::newDictionary());
                q->getTrailer().replaceKey("/Info", infoDict);
            }
            infoDict.replaceKey("/" + key, QPDFObjectHandle::newUnicodeString(value));
        }
        if (d->hasMetadata)
        {
            QPDFObjectHandle meta = QPDFObjectHandle::newStream(q.get(), d->metadata);
            meta.getDict().replaceKey("/Type", QPDFObjectHandle::newName("/Metadata"));
            meta.getDict().replaceKey("/Subtype", QPDFObjectHandle::newName("/XML"));
            q->getRoot().replaceKey("/Metadata", meta);
        }
        applyStamps(d, *q, keep);
        std::vector<QPDFObjectHandle> newSigs;
        if (!applySignatureOps(d, *q, newSigs))
            return false;
        if (d->removeLegacyStamps)
            makeLegacyAppearances(*q);
        if (incremental)
            d->out = incrementalUpdate(d, *q);
        else
        {
            QPDFWriter w(*q);
            w.setOutputMemory();
            if (!newSigs.empty())
                w.setObjectStreamMode(qpdf_o_disable);
            if (d->linearize || d->autoLinearize)
                w.setLinearization(true);
            if (!encrypt)
                w.setPreserveEncryption(false);
            else
            {
                auto bit = [&](int n) { return (permissions & (1 << (n - 1))) != 0; };
                bool crypt = utf8(strF) == "Crypt" || utf8(stmF) == "Crypt";
                qpdf_r3_print_e print = !bit(3) ? qpdf_r3p_none : bit(12) ? qpdf_r3p_full : qpdf_r3p_low;
                if (crypt)
                    w.setR4EncryptionParametersInsecure(user.c_str(), owner.c_str(), bit(10), bit(5), bit(11), bit(6),
                                                        bit(9), bit(4), print, true, false);
                else if (keyLength > 40)
                    w.setR3EncryptionParametersInsecure(user.c_str(), owner.c_str(), bit(10), bit(5), bit(11), bit(6),
                                                        bit(9), bit(4), print);
                else
                    w.setR2EncryptionParametersInsecure(user.c_str(), owner.c_str(), bit(3), bit(4), bit(5), bit(6));
            }
            w.write();
            auto buf = w.getBufferSharedPointer();
            d->out.assign(reinterpret_cast<const char*>(buf->getBuffer()), buf->getSize());
        }
        if (!finishSignatures(d, d->out))
        {
            d->out.clear();
            return false;
        }
    }
    catch (std::exception& e)
    {
        d->out.clear();
        return fail(d, E_WRITE, std::string("cannot write the document: ") + e.what());
    }
    d->ops.clear();
    return ok(d);
}

API BOOL32 PdfSecureSaveAsW(void* handle, const char16_t* fileName, const char16_t* userPwd, const char16_t* ownerPwd,
                            int32_t permissions, int32_t keyLength, const char16_t* strF, const char16_t* stmF)
{
    Doc* d = doc(handle);
    std::string name = utf8(fileName);
    if (!saveDocument(d, userPwd, ownerPwd, permissions, keyLength, strF, stmF))
        return 0;
    return writeFile(name, d->out, d->noCache) || fail(d, E_WRITE, "cannot write file " + name);
}

API BOOL32 PdfSecureSaveInMemoryW(void* handle, const char16_t* userPwd, const char16_t* ownerPwd, int32_t permissions,
                                  int32_t keyLength, const char16_t* strF, const char16_t* stmF)
{
    return saveDocument(doc(handle), userPwd, ownerPwd, permissions, keyLength, strF, stmF);
}

API BOOL32 PdfSecureSaveAsStreamW(void* handle, TPDFStreamDescriptor* sd, const char16_t* userPwd,
                                  const char16_t* ownerPwd, int32_t permissions, int32_t keyLength,
                                  const char16_t* strF, const char16_t* stmF)
{
    Doc* d = doc(handle);
    if (!saveDocument(d, userPwd, ownerPwd, permissions, keyLength, strF, stmF))
        return 0;
    return writeStream(sd, d->out) || fail(d, E_WRITE, "cannot write to the output stream");
}

// ---- saver options ----

#define OPTION(Name, field)                                                                                            \
    API BOOL32 PdfSecureGet##Name(void* handle)                                                                        \
    {                                                                                                                  \
        return handle && doc(handle)->field;                                                                           \
    }                                                                                                                  \
    API void PdfSecureSet##Name(void* handle, BOOL32 value)                                                            \
    {                                                                                                                  \
        IF_NULL_RETURN(handle);                                                                                        \
        doc(handle)->field = value != 0;                                                                               \
    }

OPTION(NoCache, noCache)
OPTION(NoDSS, noDSS)
OPTION(ForceEncryption, forceEncryption)
OPTION(ForceSignature, forceSignature)
OPTION(ForceIncrementalUpdate, forceIncremental)
OPTION(Linearize, linearize)
OPTION(AutoLinearize, autoLinearize)
OPTION(RemoveLegacyStamps, removeLegacyStamps)
