// Stand-in for the native PdfSecureAPI library, which can't be had: signature fields, signing, reading and
// validating signatures, handing on to qpdf and OpenSSL's CMS functions.
#include "PdfSecureAPI.h"
#include <qpdf/QPDFPageDocumentHelper.hh>
#include <qpdf/QUtil.hh>
#include <openssl/bn.h>
#include <openssl/cms.h>
#include <openssl/pem.h>
#include <openssl/pkcs12.h>
#include <openssl/x509v3.h>
#include <algorithm>
#include <cstring>
#include <ctime>
#include <dirent.h>

Signer::~Signer()
{
    EVP_PKEY_free(key);
    X509_free(cert);
    sk_X509_pop_free(chain, X509_free);
}

static void collectFields(QPDFObjectHandle field, const std::string& parent, std::vector<SigField>& out)
{
    std::string name = parent;
    if (field.getKey("/T").isString())
        name = (parent.empty() ? "" : parent + ".") + field.getKey("/T").getUTF8Value();
    QPDFObjectHandle kids = field.getKey("/Kids");
    bool hasFieldKids = false;
    if (kids.isArray())
        for (auto& kid : kids.aitems())
            if (kid.hasKey("/T"))
            {
                hasFieldKids = true;
                collectFields(kid, name, out);
            }
    if (hasFieldKids)
        return;
    QPDFObjectHandle type = field.getKey("/FT");
    if (type.isName() && type.getName() == "/Sig")
        out.push_back({field, kids.isArray() && kids.getArrayNItems() ? kids.getArrayItem(0) : field, name});
}

std::vector<SigField> signatureFields(QPDF& q)
{
    std::vector<SigField> out;
    QPDFObjectHandle fields = q.getRoot().getKey("/AcroForm").getKey("/Fields");
    if (fields.isArray())
        for (auto& field : fields.aitems())
            collectFields(field, "", out);
    return out;
}

bool hasSignedField(QPDF& q)
{
    for (auto& f : signatureFields(q))
        if (f.field.getKey("/V").isDictionary())
            return true;
    return false;
}

static QPDFObjectHandle name(const std::string& n)
{
    return QPDFObjectHandle::newName("/" + n);
}

static QPDFObjectHandle text(const std::string& utf8)
{
    return QPDFObjectHandle::newUnicodeString(utf8);
}

static const size_t CONTENTS_SIZE = 24000;
static const char* WIDE = "9999999999 9999999999 9999999999";

// ---- certificates: the store stand-in and what a certificate tells ----

static std::string commonName(X509_NAME* n)
{
    char buf[512];
    int len = X509_NAME_get_text_by_NID(n, NID_commonName, buf, sizeof(buf));
    return len > 0 ? std::string(buf, len) : "";
}

static std::string serialHex(X509* cert)
{
    BIGNUM* bn = ASN1_INTEGER_to_BN(X509_get0_serialNumber(cert), nullptr);
    char* hex = BN_bn2hex(bn);
    std::string out = hex;
    OPENSSL_free(hex);
    BN_free(bn);
    return out;
}

std::string sha1Fingerprint(X509* cert)
{
    unsigned char md[EVP_MAX_MD_SIZE];
    unsigned int len = 0;
    X509_digest(cert, EVP_sha1(), md, &len);
    return std::string(reinterpret_cast<char*>(md), len);
}

static void describeSigner(X509* cert, Sig& s)
{
    s.issuer = commonName(X509_get_issuer_name(cert));
    s.serialNumber = serialHex(cert);
    s.fingerprint = sha1Fingerprint(cert);
    s.fingerprintStr = hexString(s.fingerprint);
    STACK_OF(OPENSSL_STRING)* emails = X509_get1_email(cert);
    s.email = sk_OPENSSL_STRING_num(emails) > 0 ? sk_OPENSSL_STRING_value(emails, 0) : "";
    X509_email_free(emails);
}

static std::string normalizedHex(std::string hex)
{
    hex.erase(std::remove_if(hex.begin(), hex.end(), [](char c) { return !isxdigit((unsigned char)c); }), hex.end());
    std::transform(hex.begin(), hex.end(), hex.begin(), ::toupper);
    size_t nz = hex.find_first_not_of('0');
    return nz == std::string::npos ? "0" : hex.substr(nz);
}

static bool matches(X509* cert, const Sig& s)
{
    auto same = [](const std::string& a, const std::string& b) { return strcasecmp(a.c_str(), b.c_str()) == 0; };
    return (s.name.empty() || same(s.name, commonName(X509_get_subject_name(cert)))) &&
        (s.issuer.empty() || same(s.issuer, commonName(X509_get_issuer_name(cert)))) &&
        (s.serialNumber.empty() || normalizedHex(s.serialNumber) == normalizedHex(serialHex(cert))) &&
        (s.fingerprintStr.empty() ||
         normalizedHex(s.fingerprintStr) == normalizedHex(hexString(sha1Fingerprint(cert))));
}

// The chain of cert up to its root, from the candidates.
STACK_OF(X509)* buildChain(X509* cert, STACK_OF(X509)* candidates)
{
    STACK_OF(X509)* chain = sk_X509_new_null();
    X509* current = cert;
    for (int depth = 0; depth < 10 && X509_check_issued(current, current) != X509_V_OK; ++depth)
    {
        X509* issuer = nullptr;
        for (int i = 0; i < sk_X509_num(candidates) && !issuer; ++i)
            if (X509_check_issued(sk_X509_value(candidates, i), current) == X509_V_OK)
                issuer = sk_X509_value(candidates, i);
        if (!issuer)
            break;
        X509_up_ref(issuer);
        sk_X509_push(chain, issuer);
        current = issuer;
    }
    return chain;
}

bool sessionSigner(Doc* d, const Sig& s, std::shared_ptr<Signer>& signer);

// The store stand-in: PDFSECURE_CERT_STORE/<CurrentUser|LocalMachine>/<Store>/ holds PKCS#12 files (empty
// password) of certificates with their keys, and PEM files of CA certificates that complete the chains.
static bool selectSigner(Doc* d, Sig& s, std::shared_ptr<Signer>& signer)
{
    if (sessionSigner(d, s, signer))
        return signer != nullptr;
    const char* root = getenv("PDFSECURE_CERT_STORE");
    if (!root)
        return fail(d, E_CERTIFICATE, "no certificate store: PDFSECURE_CERT_STORE is not set");
    std::string dir = std::string(root) + (s.storeLocation == 2 ? "/LocalMachine/" : "/CurrentUser/") +
        (s.store.empty() ? "MY" : s.store);
    std::vector<std::string> files;
    if (DIR* dp = opendir(dir.c_str()))
    {
        while (dirent* e = readdir(dp))
            files.push_back(dir + "/" + e->d_name);
        closedir(dp);
    }
    std::sort(files.begin(), files.end());
    STACK_OF(X509)* cas = sk_X509_new_null();
    for (auto& f : files)
    {
        BIO* in = BIO_new_file(f.c_str(), "rb");
        if (!in)
            continue;
        bool p12 = f.size() > 4 && (f.substr(f.size() - 4) == ".p12" || f.substr(f.size() - 4) == ".pfx");
        if (p12)
        {
            PKCS12* pk = d2i_PKCS12_bio(in, nullptr);
            EVP_PKEY* key = nullptr;
            X509* cert = nullptr;
            STACK_OF(X509)* chain = nullptr;
            if (pk && PKCS12_parse(pk, "", &key, &cert, &chain))
            {
                while (sk_X509_num(chain) > 0)
                    sk_X509_push(cas, sk_X509_shift(chain));
                sk_X509_free(chain);
                if (!signer && cert && key && matches(cert, s))
                {
                    signer = std::make_shared<Signer>();
                    signer->key = key;
                    signer->cert = cert;
                }
                else
                {
                    EVP_PKEY_free(key);
                    X509_free(cert);
                }
            }
            PKCS12_free(pk);
        }
        else
            while (X509* ca = PEM_read_bio_X509(in, nullptr, nullptr, nullptr))
                sk_X509_push(cas, ca);
        BIO_free(in);
    }
    if (signer)
        signer->chain = buildChain(signer->cert, cas);
    sk_X509_pop_free(cas, X509_free);
    if (!signer)
        return fail(d, E_CERTIFICATE, "no certificate in store " + dir + " matches the signature's selectors");
    return true;
}

// ---- dates ----

static std::string pdfDate(const std::string& date)
{
    int y, mo, da, h, mi, se;
    if (sscanf(date.c_str(), "%d-%d-%d %d:%d:%d", &y, &mo, &da, &h, &mi, &se) != 6)
    {
        time_t now = time(nullptr);
        tm t;
        gmtime_r(&now, &t);
        y = t.tm_year + 1900, mo = t.tm_mon + 1, da = t.tm_mday, h = t.tm_hour, mi = t.tm_min, se = t.tm_sec;
    }
    char buf[40];
    snprintf(buf, sizeof(buf), "D:%04d%02d%02d%02d%02d%02dZ", y, mo, da, h, mi, se);
    return buf;
}

static std::string sortableDate(const std::string& pdf)
{
    int y = 0, mo = 1, da = 1, h = 0, mi = 0, se = 0, oh = 0, om = 0;
    std::string s = pdf.compare(0, 2, "D:") == 0 ? pdf.substr(2) : pdf;
    if (sscanf(s.c_str(), "%4d%2d%2d%2d%2d%2d", &y, &mo, &da, &h, &mi, &se) < 1)
        return "";
    size_t z = s.find_first_of("+-", 8);
    if (z != std::string::npos && sscanf(s.c_str() + z + 1, "%2d'%2d", &oh, &om) >= 1)
    {
        tm t{se, mi, h, da, mo - 1, y - 1900};
        time_t when = timegm(&t) - (s[z] == '-' ? -1 : 1) * (oh * 3600 + om * 60);
        gmtime_r(&when, &t);
        y = t.tm_year + 1900, mo = t.tm_mon + 1, da = t.tm_mday, h = t.tm_hour, mi = t.tm_min, se = t.tm_sec;
    }
    char buf[40];
    snprintf(buf, sizeof(buf), "%04d-%02d-%02d %02d:%02d:%02dZ", y, mo, da, h, mi, se);
    return buf;
}

// ---- appearance ----

static std::string color(int32_t rgb, const char* op)
{
    char buf[64];
    snprintf(buf, sizeof(buf), "%.3f %.3f %.3f %s\n", ((rgb >> 16) & 255) / 255.0, ((rgb >> 8) & 255) / 255.0,
             (rgb & 255) / 255.0, op);
    return buf;
}

static uint32_t be(const std::string& f, size_t at, int n)
{
    uint32_t v = 0;
    for (int i = 0; i < n; ++i)
        v = (v << 8) | (at + i < f.size() ? (unsigned char)f[at + i] : 0);
    return v;
}

// Advance widths (per 1000) of WinAnsi codes 32..255 in a TrueType font, from its cmap (3,1) and hmtx tables, by the
// Unicode character of each code.
static std::vector<int> trueTypeWidths(const std::string& f)
{
    std::map<std::string, uint32_t> tables;
    for (uint32_t i = 0, n = be(f, 4, 2); i < n; ++i)
        tables[f.substr(12 + 16 * i, 4)] = be(f, 12 + 16 * i + 8, 4);
    std::vector<int> widths(224, 500);
    if (!tables.count("head") || !tables.count("hhea") || !tables.count("hmtx") || !tables.count("cmap"))
        return widths;
    uint32_t unitsPerEm = be(f, tables["head"] + 18, 2), metrics = be(f, tables["hhea"] + 34, 2);
    uint32_t cmap = tables["cmap"], sub = 0;
    for (uint32_t i = 0, n = be(f, cmap + 2, 2); i < n; ++i)
        if (be(f, cmap + 4 + 8 * i, 2) == 3 && be(f, cmap + 6 + 8 * i, 2) == 1)
            sub = cmap + be(f, cmap + 8 + 8 * i, 4);
    if (!sub || be(f, sub, 2) != 4 || !unitsPerEm || !metrics)
        return widths;
    uint32_t segs = be(f, sub + 6, 2) / 2;
    for (uint32_t code = 32; code < 256; ++code)
    {
        std::u16string unicode;
        retString(unicode, QUtil::win_ansi_to_utf8(std::string(1, char(code))));
        for (uint32_t s = 0, u = unicode[0]; s < segs; ++s)
        {
            uint32_t end = be(f, sub + 14 + 2 * s, 2), start = be(f, sub + 16 + 2 * segs + 2 * s, 2);
            if (u > end || u < start)
                continue;
            uint32_t deltaAt = sub + 16 + 4 * segs + 2 * s, rangeAt = deltaAt + 2 * segs, range = be(f, rangeAt, 2);
            uint32_t glyph = range ? be(f, rangeAt + range + 2 * (u - start), 2) : u;
            glyph = (glyph + be(f, deltaAt, 2)) & 0xFFFF;
            uint32_t m = std::min(glyph, metrics - 1);
            widths[code - 32] = int(be(f, tables["hmtx"] + 4 * m, 2) * 1000 / unitsPerEm);
            break;
        }
    }
    return widths;
}

static QPDFObjectHandle font(QPDF& q, const std::string& fontName, const std::string& embedded)
{
    QPDFObjectHandle f = QPDFObjectHandle::newDictionary();
    f.replaceKey("/Type", name("Font"));
    f.replaceKey("/Encoding", name("WinAnsiEncoding"));
    if (embedded.empty())
    {
        f.replaceKey("/Subtype", name("Type1"));
        f.replaceKey("/BaseFont", name(fontName.empty() ? "Helvetica" : fontName));
        return q.makeIndirectObject(f);
    }
    QPDFObjectHandle file = QPDFObjectHandle::newStream(&q, embedded);
    file.getDict().replaceKey("/Length1", QPDFObjectHandle::newInteger(int64_t(embedded.size())));
    QPDFObjectHandle descriptor = QPDFObjectHandle::parse("<< /Type /FontDescriptor /FontName /EmbeddedFont "
                                                          "/Flags 32 /FontBBox [-200 -250 1200 950] /ItalicAngle 0 "
                                                          "/Ascent 900 /Descent -250 /CapHeight 700 /StemV 80 >>");
    descriptor.replaceKey("/FontFile2", file);
    QPDFObjectHandle widths = QPDFObjectHandle::newArray();
    for (int w : trueTypeWidths(embedded))
        widths.appendItem(QPDFObjectHandle::newInteger(w));
    f.replaceKey("/Subtype", name("TrueType"));
    f.replaceKey("/BaseFont", name("EmbeddedFont"));
    f.replaceKey("/FirstChar", QPDFObjectHandle::newInteger(32));
    f.replaceKey("/LastChar", QPDFObjectHandle::newInteger(255));
    f.replaceKey("/Widths", widths);
    f.replaceKey("/FontDescriptor", q.makeIndirectObject(descriptor));
    return q.makeIndirectObject(f);
}

// A JPEG file as an image XObject; null when it can't be read.
static QPDFObjectHandle jpegImage(QPDF& q, const std::string& fileName)
{
    std::string jpeg;
    if (!readFile(fileName, jpeg, false) || be(jpeg, 0, 2) != 0xFFD8)
        return QPDFObjectHandle::newNull();
    for (size_t at = 2; at + 9 < jpeg.size(); at += 2 + be(jpeg, at + 2, 2))
    {
        uint32_t marker = be(jpeg, at, 2);
        if (marker >= 0xFFC0 && marker <= 0xFFC3)
        {
            int components = (unsigned char)jpeg[at + 9];
            QPDFObjectHandle image = QPDFObjectHandle::newStream(&q, jpeg);
            QPDFObjectHandle dict = image.getDict();
            dict.replaceKey("/Type", name("XObject"));
            dict.replaceKey("/Subtype", name("Image"));
            dict.replaceKey("/Width", QPDFObjectHandle::newInteger(be(jpeg, at + 7, 2)));
            dict.replaceKey("/Height", QPDFObjectHandle::newInteger(be(jpeg, at + 5, 2)));
            dict.replaceKey("/ColorSpace", name(components == 1 ? "DeviceGray" : components == 4 ? "DeviceCMYK" : "DeviceRGB"));
            dict.replaceKey("/BitsPerComponent", QPDFObjectHandle::newInteger(8));
            dict.replaceKey("/Filter", name("DCTDecode"));
            return image;
        }
    }
    return QPDFObjectHandle::newNull();
}

// The normal appearance of a visible signature: fill, frame, image and the two lines of text.
static QPDFObjectHandle appearance(QPDF& q, const Sig& s, float w, float h)
{
    char buf[256];
    QPDFObjectHandle resources = QPDFObjectHandle::newDictionary(), fonts = QPDFObjectHandle::newDictionary();
    std::string content = "q\n" + color(s.fillColor, "rg");
    snprintf(buf, sizeof(buf), "0 0 %.2f %.2f re f\n", w, h);
    content += buf;
    QPDFObjectHandle image = s.imageFileName.empty() ? QPDFObjectHandle::newNull() : jpegImage(q, s.imageFileName);
    if (image.isStream())
    {
        resources.replaceKey("/XObject", QPDFObjectHandle::newDictionary());
        resources.getKey("/XObject").replaceKey("/Im1", image);
        snprintf(buf, sizeof(buf), "q %.2f 0 0 %.2f 0 0 cm /Im1 Do Q\n", w, h);
        content += buf;
    }
    if (s.lineWidth > 0)
    {
        content += color(s.strokeColor, "RG");
        float lw = s.lineWidth;
        snprintf(buf, sizeof(buf), "%.2f w %.2f %.2f %.2f %.2f re S\n", lw, lw / 2, lw / 2, w - lw, h - lw);
        content += buf;
    }
    std::string line1 = s.text1.empty() ? s.name : s.text1;
    float y = h - std::max(s.lineWidth, 0.0f) - 2;
    int n = 0;
    for (auto [line, size, rgb, fontName, embedded] :
         {std::make_tuple(line1, s.fontSize1, s.text1Color, s.fontName1, s.font1),
          std::make_tuple(s.text2, s.fontSize2, s.text2Color, s.fontName2, s.font2)})
    {
        std::string key = "/F" + std::to_string(++n);
        if (line.empty())
            continue;
        fonts.replaceKey(key, font(q, fontName, embedded));
        y -= size;
        snprintf(buf, sizeof(buf), "BT %s %.2f Tf %.2f %.2f Td ", key.c_str(), size, std::max(s.lineWidth, 0.0f) + 3, y);
        content += buf + color(rgb, "rg") + QPDFObjectHandle::newString(QUtil::utf8_to_win_ansi(line)).unparse() +
            " Tj ET\n";
        y -= 3;
    }
    resources.replaceKey("/Font", fonts);
    QPDFObjectHandle form = QPDFObjectHandle::newStream(&q, content + "Q\n");
    QPDFObjectHandle dict = form.getDict();
    dict.replaceKey("/Type", name("XObject"));
    dict.replaceKey("/Subtype", name("Form"));
    dict.replaceKey("/BBox", QPDFObjectHandle::newArray(QPDFObjectHandle::Rectangle(0, 0, w, h)));
    dict.replaceKey("/Resources", resources);
    return form;
}

static void setAppearance(QPDF& q, QPDFObjectHandle widget, const Sig& s)
{
    auto r = widget.getKey("/Rect").getArrayAsRectangle();
    float w = float(r.urx - r.llx), h = float(r.ury - r.lly);
    if (w <= 0 || h <= 0)
        return;
    QPDFObjectHandle ap = QPDFObjectHandle::newDictionary();
    ap.replaceKey("/N", appearance(q, s, w, h));
    widget.replaceKey("/AP", ap);
}

// ---- fields ----

static SigField* findField(std::vector<SigField>& fields, const std::string& fieldName)
{
    for (auto& f : fields)
        if (f.name == fieldName)
            return &f;
    return nullptr;
}

static QPDFObjectHandle acroForm(QPDF& q)
{
    QPDFObjectHandle form = q.getRoot().getKey("/AcroForm");
    if (!form.isDictionary())
    {
        form = q.makeIndirectObject(QPDFObjectHandle::newDictionary());
        q.getRoot().replaceKey("/AcroForm", form);
    }
    if (!form.getKey("/Fields").isArray())
        form.replaceKey("/Fields", QPDFObjectHandle::newArray());
    return form;
}

static QPDFObjectHandle addField(QPDF& q, const Sig& s, QPDFObjectHandle value)
{
    QPDFObjectHandle page = QPDFPageDocumentHelper(q).getAllPages().at(s.pageNo - 1).getObjectHandle();
    QPDFObjectHandle widget = q.makeIndirectObject(QPDFObjectHandle::parse("<< /Type /Annot /Subtype /Widget /FT /Sig >>"));
    widget.replaceKey("/T", text(s.fieldName));
    widget.replaceKey("/F", QPDFObjectHandle::newInteger(value.isNull() ? 4 : 132));
    widget.replaceKey("/Rect", QPDFObjectHandle::newArray(QPDFObjectHandle::Rectangle(
                                   s.rect.left, s.rect.bottom, s.rect.right, s.rect.top)));
    widget.replaceKey("/P", page);
    if (!value.isNull())
        widget.replaceKey("/V", value);
    if (!page.getKey("/Annots").isArray())
        page.replaceKey("/Annots", QPDFObjectHandle::newArray());
    page.getKey("/Annots").appendItem(widget);
    acroForm(q).getKey("/Fields").appendItem(widget);
    return widget;
}

static int pageOf(QPDF& q, QPDFObjectHandle widget)
{
    auto pages = QPDFPageDocumentHelper(q).getAllPages();
    for (size_t i = 0; i < pages.size(); ++i)
    {
        if (widget.getKey("/P").isIndirect() && widget.getKey("/P").getObjGen() == pages[i].getObjectHandle().getObjGen())
            return int(i + 1);
        QPDFObjectHandle annots = pages[i].getObjectHandle().getKey("/Annots");
        if (annots.isArray())
            for (auto& a : annots.aitems())
                if (a.getObjGen() == widget.getObjGen())
                    return int(i + 1);
    }
    return 0;
}

static void removeItem(QPDFObjectHandle array, QPDFObjGen og)
{
    if (array.isArray())
        for (int i = array.getArrayNItems() - 1; i >= 0; --i)
            if (array.getArrayItem(i).getObjGen() == og)
                array.eraseItem(i);
}

static std::string freeFieldName(Doc* d)
{
    auto fields = signatureFields(*d->q);
    for (int n = 1;; ++n)
    {
        std::string candidate = "Signature" + std::to_string(n);
        bool taken = findField(fields, candidate) != nullptr;
        for (auto& op : d->ops)
            taken = taken || op.sig.fieldName == candidate;
        if (!taken)
            return candidate;
    }
}

// ---- signature dictionaries ----

static QPDFObjectHandle signatureDictionary(QPDF& q, const Sig& s, bool timestamp)
{
    QPDFObjectHandle v = QPDFObjectHandle::newDictionary();
    v.replaceKey("/Type", name(timestamp ? "DocTimeStamp" : "Sig"));
    v.replaceKey("/Filter", name("Adobe.PPKLite"));
    v.replaceKey("/SubFilter", name(timestamp ? "ETSI.RFC3161" : s.subFilter.empty() ? "adbe.pkcs7.detached" : s.subFilter));
    v.replaceKey("/ByteRange", QPDFObjectHandle::parse(std::string("[0 ") + WIDE + "]"));
    v.replaceKey("/Contents", QPDFObjectHandle::newString(std::string(CONTENTS_SIZE, '\0')));
    if (!timestamp)
    {
        v.replaceKey("/M", QPDFObjectHandle::newString(pdfDate(s.date)));
        for (auto [key, value] : {std::make_pair("/Name", s.name), std::make_pair("/Reason", s.reason),
                                  std::make_pair("/Location", s.location), std::make_pair("/ContactInfo", s.contactInfo)})
            if (!value.empty())
                v.replaceKey(key, text(value));
    }
    return q.makeIndirectObject(v);
}

static void addToDSS(QPDF& q, const char* key, const std::vector<std::string>& ders)
{
    QPDFObjectHandle dss = q.getRoot().getKey("/DSS");
    if (!dss.isDictionary())
    {
        dss = q.makeIndirectObject(QPDFObjectHandle::newDictionary());
        q.getRoot().replaceKey("/DSS", dss);
    }
    if (!dss.getKey(key).isArray())
        dss.replaceKey(key, QPDFObjectHandle::newArray());
    QPDFObjectHandle list = dss.getKey(key);
    for (auto& der : ders)
    {
        bool present = false;
        for (auto& item : list.aitems())
            present = present || (item.isStream() && item.getStreamData(qpdf_dl_all)->getSize() == der.size() &&
                                   memcmp(item.getStreamData(qpdf_dl_all)->getBuffer(), der.data(), der.size()) == 0);
        if (!present)
            list.appendItem(QPDFObjectHandle::newStream(&q, der));
    }
}

static std::string der(X509* cert)
{
    unsigned char* buf = nullptr;
    int len = i2d_X509(cert, &buf);
    std::string out(reinterpret_cast<char*>(buf), std::max(len, 0));
    OPENSSL_free(buf);
    return out;
}

bool chainCrls(Doc* d, const Signer& signer, const Sig& s, std::vector<std::string>& crls);
bool timeStampToken(Doc* d, const Sig& s, const std::string& digest, std::string& token);
static std::shared_ptr<Signer> cmsSigner(const std::string& der);

// The signer's certificate and chain into the DSS and, for a signature s given, their CRLs fetched through its proxy.
static bool addSignerToDSS(Doc* d, QPDF& q, const Signer& signer, const Sig* s)
{
    std::vector<std::string> certs{der(signer.cert)}, crls;
    for (int i = 0; i < sk_X509_num(signer.chain); ++i)
        certs.push_back(der(sk_X509_value(signer.chain, i)));
    addToDSS(q, "/Certs", certs);
    if (s && !chainCrls(d, signer, *s, crls))
        return false;
    if (s)
        addToDSS(q, "/CRLs", crls);
    return true;
}

// The time-stamp authority's certificate and chain, from a token the server grants for a probe; null, with the error
// set, when there is none.
static std::shared_ptr<Signer> timeStampSigner(Doc* d, const Sig& s)
{
    std::string token;
    if (!timeStampToken(d, s, std::string(32, '\0'), token))
        return nullptr;
    std::shared_ptr<Signer> signer = cmsSigner(token);
    if (!signer)
        fail(d, E_NETWORK, "time-stamp server " + s.timeStampURL + " sent no certificate with its token");
    return signer;
}

static bool writesSignature(const Op& op)
{
    return op.kind != OP_ADD_FIELD && op.kind != OP_REMOVE_FIELD && op.kind != OP_VALIDATION_INFO;
}

bool applySignatureOps(Doc* d, QPDF& q, std::vector<QPDFObjectHandle>& newSigs)
{
    for (auto& op : d->ops)
    {
        auto fields = signatureFields(q);
        SigField* field = findField(fields, op.sig.fieldName);
        if (op.kind == OP_ADD_FIELD)
            addField(q, op.sig, QPDFObjectHandle::newNull());
        else if (op.kind == OP_REMOVE_FIELD && field)
        {
            removeItem(acroForm(q).getKey("/Fields"), field->field.getObjGen());
            removeItem(field->field.getKey("/Parent").getKey("/Kids"), field->field.getObjGen());
            int page = pageOf(q, field->widget);
            if (page)
                removeItem(QPDFPageDocumentHelper(q).getAllPages().at(page - 1).getObjectHandle().getKey("/Annots"),
                           field->widget.getObjGen());
        }
        else if (op.kind == OP_VALIDATION_INFO)
        {
            if (!addSignerToDSS(d, q, *op.signer, &op.sig))
                return false;
        }
        else
        {
            QPDFObjectHandle v = signatureDictionary(q, op.sig, op.kind == OP_TIMESTAMP);
            newSigs.push_back(v);
            QPDFObjectHandle widget;
            if (op.kind == OP_SIGN_FIELD && field)
            {
                widget = field->widget;
                field->field.replaceKey("/V", v);
            }
            else
                widget = addField(q, op.sig, v);
            if (op.kind != OP_TIMESTAMP)
                setAppearance(q, widget, op.sig);
            acroForm(q).replaceKey("/SigFlags", QPDFObjectHandle::newInteger(3));
            if (op.docMdp)
            {
                QPDFObjectHandle ref = QPDFObjectHandle::parse(
                    "<< /Type /SigRef /TransformMethod /DocMDP /TransformParams << /Type /TransformParams /V /1.2 >> >>");
                ref.getKey("/TransformParams").replaceKey("/P", QPDFObjectHandle::newInteger(op.docMdp));
                v.replaceKey("/Reference", QPDFObjectHandle::newArray({ref}));
                QPDFObjectHandle perms = QPDFObjectHandle::newDictionary();
                perms.replaceKey("/DocMDP", v);
                q.getRoot().replaceKey("/Perms", perms);
            }
            if (op.kind == OP_TIMESTAMP && !d->noDSS && !(op.signer = timeStampSigner(d, op.sig)))
                return false;
            if (op.signer && !d->noDSS)
                addSignerToDSS(d, q, *op.signer, nullptr);
        }
    }
    return true;
}

// ---- CMS ----

bool addRevocationInfo(Doc* d, CMS_SignerInfo* si, const Signer& signer, const Sig& s);

std::string sha256(const std::string& data)
{
    unsigned char md[32];
    EVP_Digest(data.data(), data.size(), md, nullptr, EVP_sha256(), nullptr);
    return std::string(reinterpret_cast<char*>(md), sizeof(md));
}

static bool cmsSign(Doc* d, const Op& op, const std::string& data, std::string& out)
{
    BIO* in = BIO_new_mem_buf(data.data(), int(data.size()));
    unsigned flags = CMS_DETACHED | CMS_BINARY | CMS_NOSMIMECAP;
    CMS_ContentInfo* cms = CMS_sign(nullptr, nullptr, op.signer->chain, nullptr, flags | CMS_PARTIAL);
    unsigned cades = op.sig.subFilter == "ETSI.CAdES.detached" ? CMS_CADES : 0;
    CMS_SignerInfo* si =
        cms ? CMS_add1_signer(cms, op.signer->cert, op.signer->key, EVP_sha256(), flags | cades) : nullptr;
    bool good = si && (!op.sig.embedRevocationInfo || addRevocationInfo(d, si, *op.signer, op.sig));
    if (good && !CMS_final(cms, in, nullptr, flags))
        good = fail(d, E_SIGNATURE, "OpenSSL could not make the CMS signature");
    if (good && !op.sig.timeStampURL.empty())
    {
        ASN1_OCTET_STRING* value = CMS_SignerInfo_get0_signature(si);
        std::string token;
        good = timeStampToken(d, op.sig, sha256(std::string(reinterpret_cast<char*>(value->data), value->length)), token) &&
            CMS_unsigned_add1_attr_by_NID(si, NID_id_smime_aa_timeStampToken, V_ASN1_SEQUENCE, token.data(), int(token.size()));
    }
    unsigned char* buf = nullptr;
    int len = good ? i2d_CMS_ContentInfo(cms, &buf) : 0;
    out.assign(reinterpret_cast<char*>(buf), std::max(len, 0));
    OPENSSL_free(buf);
    CMS_ContentInfo_free(cms);
    BIO_free(in);
    return good && len > 0 ? true : d->err ? false : fail(d, E_SIGNATURE, "OpenSSL could not make the CMS signature");
}

static std::string rangesOf(const std::string& bytes, const long long br[4])
{
    return bytes.substr(br[0], br[1]) + bytes.substr(br[2], br[3]);
}

// Fills the ByteRange placeholder and, unless the signature is only prepared, the CMS into /Contents.
bool finishSignatures(Doc* d, std::string& out)
{
    for (auto& op : d->ops)
    {
        if (!writesSignature(op))
            continue;
        long long* br = op.sig.byteRange;
        if (op.kind != OP_SIGN_PREPARED)
        {
            size_t wide = out.rfind(WIDE), open = out.rfind('[', wide), close = out.find(']', wide);
            size_t contents = out.rfind("<" + std::string(2 * CONTENTS_SIZE, '0') + ">");
            if (wide == std::string::npos || contents == std::string::npos)
                return fail(d, E_SIGNATURE, "the signature placeholder was not found in the written file");
            br[0] = 0, br[1] = contents, br[2] = contents + 2 * CONTENTS_SIZE + 2, br[3] = out.size() - br[2];
            std::string patched = "[0 " + std::to_string(br[1]) + " " + std::to_string(br[2]) + " " + std::to_string(br[3]);
            patched.resize(close - open, ' ');
            out.replace(open, patched.size(), patched);
        }
        if (op.kind == OP_PREPARED)
            continue;
        std::string cms, data = rangesOf(out, br);
        if (op.kind == OP_TIMESTAMP ? !timeStampToken(d, op.sig, sha256(data), cms) : !cmsSign(d, op, data, cms))
            return false;
        if (cms.size() > size_t(br[2] - br[1] - 2) / 2)
            return fail(d, E_SIGNATURE, "the signature is larger than its placeholder");
        std::string hex = hexString(cms);
        out.replace(br[1] + 1, hex.size(), hex);
    }
    return true;
}

// ---- reading ----

static std::string derPrefix(const std::string& bytes)
{
    if (bytes.size() < 2 || (unsigned char)bytes[0] != 0x30)
        return bytes;
    size_t len = (unsigned char)bytes[1], header = 2;
    if (len & 0x80)
    {
        header += len & 0x7F;
        len = be(bytes, 2, int(header - 2));
    }
    return bytes.substr(0, std::min(bytes.size(), header + len));
}

static CMS_ContentInfo* parseCms(const std::string& der)
{
    const unsigned char* p = reinterpret_cast<const unsigned char*>(der.data());
    return d2i_CMS_ContentInfo(nullptr, &p, long(der.size()));
}

static X509* signerCert(CMS_ContentInfo* cms)
{
    STACK_OF(CMS_SignerInfo)* infos = cms ? CMS_get0_SignerInfos(cms) : nullptr;
    STACK_OF(X509)* certs = cms ? CMS_get1_certs(cms) : nullptr;
    X509* found = nullptr;
    for (int i = 0; infos && sk_CMS_SignerInfo_num(infos) > 0 && i < sk_X509_num(certs) && !found; ++i)
        if (CMS_SignerInfo_cert_cmp(sk_CMS_SignerInfo_value(infos, 0), sk_X509_value(certs, i)) == 0)
            found = X509_dup(sk_X509_value(certs, i));
    sk_X509_pop_free(certs, X509_free);
    return found;
}

// The signer of a CMS signature (DER), with the chain its certificates give; null when it names none.
static std::shared_ptr<Signer> cmsSigner(const std::string& der)
{
    CMS_ContentInfo* cms = parseCms(der);
    auto signer = std::make_shared<Signer>();
    signer->cert = signerCert(cms);
    STACK_OF(X509)* certs = cms ? CMS_get1_certs(cms) : nullptr;
    signer->chain = signer->cert ? buildChain(signer->cert, certs) : nullptr;
    sk_X509_pop_free(certs, X509_free);
    CMS_ContentInfo_free(cms);
    return signer->cert ? signer : nullptr;
}

// The time-stamp token in a signature's unsigned attributes, if any.
static std::string unsignedTimeStamp(CMS_ContentInfo* cms)
{
    STACK_OF(CMS_SignerInfo)* infos = cms ? CMS_get0_SignerInfos(cms) : nullptr;
    if (!infos || sk_CMS_SignerInfo_num(infos) == 0)
        return "";
    ASN1_STRING* seq = static_cast<ASN1_STRING*>(CMS_unsigned_get0_data_by_OBJ(
        sk_CMS_SignerInfo_value(infos, 0), OBJ_nid2obj(NID_id_smime_aa_timeStampToken), -3, V_ASN1_SEQUENCE));
    return seq ? std::string(reinterpret_cast<char*>(seq->data), seq->length) : "";
}

int revisionOf(const std::string& bytes, size_t coveredEnd);

static void readSignature(Doc* d, SigField f, Sig& s)
{
    QPDFObjectHandle v = f.field.getKey("/V"), rect = f.widget.getKey("/Rect");
    s.fieldName = f.name;
    s.pageNo = pageOf(*d->q, f.widget);
    if (rect.isRectangle())
    {
        auto r = rect.getArrayAsRectangle();
        s.rect = {float(r.llx), float(r.lly), float(r.urx), float(r.ury)};
        s.hasRect = r.urx > r.llx && r.ury > r.lly;
    }
    s.hasSignature = v.isDictionary();
    if (!s.hasSignature)
        return;
    for (auto [key, field] : {std::make_pair("/Name", &s.name), std::make_pair("/Reason", &s.reason),
                              std::make_pair("/Location", &s.location), std::make_pair("/ContactInfo", &s.contactInfo)})
        if (v.getKey(key).isString())
            *field = v.getKey(key).getUTF8Value();
    if (v.getKey("/M").isString())
        s.date = sortableDate(v.getKey("/M").getUTF8Value());
    if (v.getKey("/Filter").isName())
        s.filter = v.getKey("/Filter").getName().substr(1);
    if (v.getKey("/SubFilter").isName())
        s.subFilter = v.getKey("/SubFilter").getName().substr(1);
    QPDFObjectHandle ref = v.getKey("/Reference");
    for (int i = 0; ref.isArray() && i < ref.getArrayNItems(); ++i)
        if (ref.getArrayItem(i).getKey("/TransformParams").getKey("/P").isInteger())
            s.docMdp = ref.getArrayItem(i).getKey("/TransformParams").getKey("/P").getIntValueAsInt();
    QPDFObjectHandle br = v.getKey("/ByteRange");
    for (int i = 0; i < 4 && br.isArray(); ++i)
        s.byteRange[i] = br.getArrayItem(i).isInteger() ? br.getArrayItem(i).getIntValue() : 0;
    long long* r = s.byteRange;
    if (r[1] + 1 < r[2] && size_t(r[2]) <= d->bytes.size() && size_t(r[2] + r[3]) <= d->bytes.size())
    {
        s.contents = derPrefix(QUtil::hex_decode(d->bytes.substr(r[1] + 1, r[2] - r[1] - 2)));
        s.revision = revisionOf(d->bytes, size_t(r[2] + r[3]));
    }
    CMS_ContentInfo* cms = parseCms(s.contents);
    if (X509* cert = signerCert(cms))
    {
        describeSigner(cert, s);
        if (s.subFilter == "ETSI.RFC3161")
            s.timeStampFingerprint = s.fingerprint;
        X509_free(cert);
    }
    CMS_ContentInfo* token = parseCms(unsignedTimeStamp(cms));
    if (X509* tsa = signerCert(token))
    {
        s.timeStampFingerprint = sha1Fingerprint(tsa);
        X509_free(tsa);
    }
    CMS_ContentInfo_free(token);
    CMS_ContentInfo_free(cms);
}

bool verifyTimeStampToken(const std::string& token, const std::string& data);

// ---- exports ----

static Sig* sig(void* handle)
{
    return static_cast<Sig*>(handle);
}

// An empty signature field of that name is in the opened document; else the error.
static bool emptyFieldExists(Doc* d, const std::string& fieldName)
{
    auto fields = signatureFields(*d->q);
    SigField* f = findField(fields, fieldName);
    return (f && !f->field.getKey("/V").isDictionary()) ||
        fail(d, E_FIELD, "no empty signature field named " + fieldName);
}

// A new field goes on an existing page, under a name no field has (a free one when none is given).
static bool newField(Doc* d, Sig& s)
{
    auto fields = signatureFields(*d->q);
    if (s.pageNo < 1 || s.pageNo > int(QPDFPageDocumentHelper(*d->q).getAllPages().size()))
        return fail(d, E_ARGUMENT, "page " + std::to_string(s.pageNo) + " does not exist");
    if (s.fieldName.empty())
        s.fieldName = freeFieldName(d);
    else if (findField(fields, s.fieldName))
        return fail(d, E_FIELD, "a field named " + s.fieldName + " exists already");
    return true;
}

// Records a new signature to be written by the next save; the certificate is chosen now.
static BOOL32 addSigning(Doc* d, Sig* s, OpKind kind, int docMdp, bool needsSigner)
{
    if (!requireOpen(d, s))
        return 0;
    if (std::any_of(d->ops.begin(), d->ops.end(), writesSignature))
        return fail(d, E_UNSUPPORTED, "a signature is already waiting for the next save: save first");
    Op op{kind, *s, docMdp, nullptr};
    if (needsSigner && !selectSigner(d, op.sig, op.signer))
        return 0;
    if (kind == OP_SIGN_FIELD ? !emptyFieldExists(d, s->fieldName) : !newField(d, op.sig))
        return 0;
    if (op.signer)
    {
        describeSigner(op.signer->cert, op.sig);
        op.sig.name = commonName(X509_get_subject_name(op.signer->cert));
    }
    s->issuer = op.sig.issuer, s->serialNumber = op.sig.serialNumber, s->fingerprint = op.sig.fingerprint;
    s->fingerprintStr = op.sig.fingerprintStr, s->email = op.sig.email, s->fieldName = op.sig.fieldName;
    d->ops.push_back(op);
    return ok(d);
}

API BOOL32 PdfSecureAddSignature(void* handle, void* signature)
{
    return addSigning(doc(handle), sig(signature), OP_SIGN, 0, true);
}

API BOOL32 PdfSecureAddDocMDPSignature(void* handle, void* signature, int32_t accessPermissions)
{
    IF_NULL_RETURN(handle, 0);
    if (accessPermissions < 0 || accessPermissions > 3)
        return fail(doc(handle), E_ARGUMENT, "DocMDP access permissions must be 0, 1, 2 or 3");
    return addSigning(doc(handle), sig(signature), OP_SIGN, accessPermissions ? accessPermissions : 2, true);
}

API BOOL32 PdfSecureSignSignatureField(void* handle, void* signature)
{
    return addSigning(doc(handle), sig(signature), OP_SIGN_FIELD, 0, true);
}

API BOOL32 PdfSecureAddPreparedSignature(void* handle, void* signature)
{
    return addSigning(doc(handle), sig(signature), OP_PREPARED, 0, false);
}

API BOOL32 PdfSecureAddSignatureField(void* handle, void* signature)
{
    Doc* d = doc(handle);
    if (!requireOpen(d, signature))
        return 0;
    if (!newField(d, *sig(signature)))
        return 0;
    d->ops.push_back({OP_ADD_FIELD, *sig(signature), 0, nullptr});
    return ok(d);
}

API BOOL32 PdfSecureRemoveSignatureField(void* handle, void* signature)
{
    Doc* d = doc(handle);
    if (!requireOpen(d, signature))
        return 0;
    if (!emptyFieldExists(d, sig(signature)->fieldName))
        return 0;
    d->ops.push_back({OP_REMOVE_FIELD, *sig(signature), 0, nullptr});
    return ok(d);
}

API int32_t PdfSecureGetSignatureCount(void* handle)
{
    Doc* d = doc(handle);
    if (!requireOpen(d))
        return 0;
    ok(d);
    return int32_t(signatureFields(*d->q).size());
}

API void* PdfSecureGetSignature(void* handle, int32_t index)
{
    Doc* d = doc(handle);
    if (!requireOpen(d))
        return nullptr;
    auto fields = signatureFields(*d->q);
    if (index < 0 || size_t(index) >= fields.size())
    {
        fail(d, E_INDEX, "signature " + std::to_string(index) + " is out of range");
        return nullptr;
    }
    Sig* s = new Sig();
    readSignature(d, fields[index], *s);
    ok(d);
    return s;
}

// Signs the prepared signature of the opened document: its ByteRange is set and its /Contents still zero.
API BOOL32 PdfSecureSignPreparedSignature(void* handle, void* signature)
{
    Doc* d = doc(handle);
    if (!requireOpen(d, signature))
        return 0;
    for (auto& f : signatureFields(*d->q))
    {
        Sig found;
        readSignature(d, f, found);
        if (!found.hasSignature || found.byteRange[2] == 0 ||
            d->bytes.find_first_not_of('0', found.byteRange[1] + 1) < size_t(found.byteRange[2] - 1) ||
            (!sig(signature)->fieldName.empty() && sig(signature)->fieldName != f.name))
            continue;
        Op op{OP_SIGN_PREPARED, *sig(signature), 0, nullptr};
        if (!selectSigner(d, op.sig, op.signer))
            return 0;
        std::copy(found.byteRange, found.byteRange + 4, op.sig.byteRange);
        describeSigner(op.signer->cert, *sig(signature));
        d->ops.assign(1, op);
        return ok(d);
    }
    return fail(d, E_FIELD, "the document holds no prepared signature to sign");
}

API BOOL32 PdfSecureValidateSignature(void* handle, void* signature)
{
    Doc* d = doc(handle);
    Sig* s = sig(signature);
    if (!requireOpen(d, s))
        return 0;
    long long* r = s->byteRange;
    if (!s->hasSignature || r[2] == 0)
        return fail(d, E_SIGNATURE, "field " + s->fieldName + " holds no signature");
    bool valid = false;
    if (size_t(r[2] + r[3]) <= d->bytes.size())
    {
        std::string data = rangesOf(d->bytes, r);
        if (s->subFilter == "ETSI.RFC3161")
            valid = verifyTimeStampToken(s->contents, data);
        else if (CMS_ContentInfo* cms = parseCms(s->contents))
        {
            BIO* in = BIO_new_mem_buf(data.data(), int(data.size()));
            valid = CMS_verify(cms, nullptr, nullptr, in, nullptr, CMS_BINARY | CMS_NO_SIGNER_CERT_VERIFY) == 1;
            BIO_free(in);
            CMS_ContentInfo_free(cms);
        }
    }
    s->modified = !valid;
    return valid ? ok(d) : fail(d, E_SIGNATURE, "signature " + s->fieldName + " does not match the signed bytes");
}

void makeLegacyAppearances(QPDF& q)
{
    for (auto& f : signatureFields(q))
    {
        QPDFObjectHandle v = f.field.getKey("/V");
        if (!v.isDictionary() || f.widget.getKey("/AP").getKey("/N").isStream())
            continue;
        Sig s;
        if (v.getKey("/Name").isString())
            s.name = v.getKey("/Name").getUTF8Value();
        s.text2 = v.getKey("/M").isString() ? sortableDate(v.getKey("/M").getUTF8Value()) : "";
        setAppearance(q, f.widget, s);
    }
}

API BOOL32 PdfSecureAddTimeStampSignature(void* handle, void* signature)
{
    if (!requireOpen(doc(handle), signature))
        return 0;
    if (sig(signature)->timeStampURL.empty())
        return fail(doc(handle), E_ARGUMENT, "no time-stamp server: TimeStampURL is not set");
    return addSigning(doc(handle), sig(signature), OP_TIMESTAMP, 0, false);
}

// Records the certificates of a signature of the opened document and their CRLs for the DSS of the next save.
API BOOL32 PdfSecureAddValidationInformation(void* handle, void* signature)
{
    Doc* d = doc(handle);
    if (!requireOpen(d, signature))
        return 0;
    std::shared_ptr<Signer> signer = cmsSigner(sig(signature)->contents);
    if (!signer)
        return fail(d, E_SIGNATURE, "field " + sig(signature)->fieldName + " holds no signature with a certificate");
    if (!d->noDSS)
        d->ops.push_back({OP_VALIDATION_INFO, *sig(signature), 0, signer});
    return ok(d);
}
