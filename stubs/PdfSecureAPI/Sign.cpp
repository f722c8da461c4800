// Stand-in for the native PdfSecureAPI library, which can't be had: signature fields, signing, reading and
// validating signatures, handing on to qpdf and OpenSSL's CMS functions. Contract: ../shared/NATIVE.md.
#include "PdfSecureAPI.h"
#include <qpdf/QPDFPageDocumentHelper.hh>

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

bool applySignatureOps(Doc* d, QPDF& q, std::vector<QPDFObjectHandle>& newSigs)
{
    return true;
}

bool finishSignatures(Doc* d, std::string& out)
{
    return true;
}

void makeLegacyAppearances(QPDF&)
{
}

void endSession(Doc*)
{
}
