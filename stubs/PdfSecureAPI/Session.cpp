// Stand-in for the native PdfSecureAPI library, which can't be had: sessions on a PKCS#11 token.
// Contract: ../shared/NATIVE.md.
#include "PdfSecureAPI.h"

bool sessionSigner(Doc*, const Sig&, std::shared_ptr<Signer>&)
{
    return false;
}

void endSession(Doc*)
{
}
