// Stand-in for the native PdfSecureAPI library, which can't be had: time stamps and revocation information.
// Contract: ../shared/NATIVE.md.
#include "PdfSecureAPI.h"
#include <openssl/cms.h>

std::vector<std::string> chainCrls(const Signer&)
{
    return {};
}

bool timeStampToken(Doc* d, const Sig& s, const std::string&, std::string&)
{
    return fail(d, E_NETWORK, "time-stamp server " + s.timeStampURL + " did not answer");
}

bool addRevocationInfo(Doc* d, CMS_SignerInfo*, const Signer&)
{
    return fail(d, E_NETWORK, "revocation information could not be fetched");
}

bool verifyTimeStampToken(const std::string&, const std::string&)
{
    return false;
}
