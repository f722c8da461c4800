// Stand-in for the native PdfSecureAPI library, which can't be had: sessions on a PKCS#11 token, reached through
// OpenSSL's pkcs11 engine, and read through the module's own PKCS#11 functions. The provider string is
// "<PKCS#11 module path>;<token label or slot>;<PIN>".
#define OPENSSL_SUPPRESS_DEPRECATED // the pkcs11 engine is reached through the ENGINE API
#include "PdfSecureAPI.h"
#include <p11-kit/pkcs11.h>
#include <openssl/engine.h>
#include <algorithm>
#include <dlfcn.h>
#include <iterator>

struct Session
{
    ENGINE* engine = nullptr;
    std::string token;
    EVP_PKEY* key = nullptr;
    X509* cert = nullptr;
    int signatures = 0;
    // what the token holds: its certificates and the labels of its private keys
    STACK_OF(X509)* certs = sk_X509_new_null();
    std::vector<std::string> keyLabels;
    ~Session()
    {
        EVP_PKEY_free(key);
        X509_free(cert);
        sk_X509_pop_free(certs, X509_free);
        if (engine)
        {
            ENGINE_finish(engine);
            ENGINE_free(engine);
        }
    }
};

// A PKCS#11 URI for an object of the session's token, by label when one is given.
static std::string uri(const Session& s, const std::string& label, const char* type)
{
    auto escape = [](const std::string& v) {
        std::string out;
        for (unsigned char c : v)
        {
            char buf[4];
            snprintf(buf, sizeof(buf), "%%%02X", c);
            out += isalnum(c) || c == '-' || c == '_' || c == '.' ? std::string(1, char(c)) : std::string(buf);
        }
        return out;
    };
    bool slot = !s.token.empty() && s.token.find_first_not_of("0123456789") == std::string::npos;
    return "pkcs11:" + std::string(slot ? "slot-id=" : "token=") + escape(s.token) +
        (label.empty() ? "" : ";object=" + escape(label)) + ";type=" + type;
}

// The values of one attribute of the token's objects of a class, through the module's functions f in session h.
static std::vector<std::string> tokenObjects(CK_FUNCTION_LIST* f, CK_SESSION_HANDLE h, CK_OBJECT_CLASS type,
                                             CK_ATTRIBUTE_TYPE attribute)
{
    CK_ATTRIBUTE match{CKA_CLASS, &type, sizeof(type)};
    CK_OBJECT_HANDLE objects[64];
    CK_ULONG count = 0;
    if (f->C_FindObjectsInit(h, &match, 1) != CKR_OK)
        return {};
    f->C_FindObjects(h, objects, std::size(objects), &count);
    f->C_FindObjectsFinal(h);
    std::vector<std::string> values;
    for (CK_ULONG i = 0; i < count; ++i)
    {
        CK_ATTRIBUTE value{attribute, nullptr, 0};
        if (f->C_GetAttributeValue(h, objects[i], &value, 1) != CKR_OK)
            continue;
        values.emplace_back(value.ulValueLen, '\0');
        value.pValue = &values.back()[0];
        f->C_GetAttributeValue(h, objects[i], &value, 1);
    }
    return values;
}

// Reads the token's certificates and the labels of its private keys through the module's own functions, in a
// PKCS#11 session of its own beside the engine's, once the engine has logged in.
static void readToken(Session& s, const std::string& module)
{
    void* loaded = dlopen(module.c_str(), RTLD_NOW);
    auto getList = loaded ? reinterpret_cast<CK_C_GetFunctionList>(dlsym(loaded, "C_GetFunctionList")) : nullptr;
    CK_FUNCTION_LIST* f = nullptr;
    CK_ULONG n = 0;
    if (getList && getList(&f) == CKR_OK && f->C_GetSlotList(CK_TRUE, nullptr, &n) == CKR_OK)
    {
        std::vector<CK_SLOT_ID> slots(n);
        f->C_GetSlotList(CK_TRUE, slots.data(), &n);
        for (CK_SLOT_ID slot : slots)
        {
            CK_TOKEN_INFO info;
            CK_SESSION_HANDLE h;
            f->C_GetTokenInfo(slot, &info);
            std::string label(reinterpret_cast<char*>(info.label), sizeof(info.label));
            label.erase(label.find_last_not_of(' ') + 1);
            if ((label != s.token && std::to_string(slot) != s.token) ||
                f->C_OpenSession(slot, CKF_SERIAL_SESSION, nullptr, nullptr, &h) != CKR_OK)
                continue;
            for (auto& der : tokenObjects(f, h, CKO_CERTIFICATE, CKA_VALUE))
            {
                const unsigned char* p = reinterpret_cast<const unsigned char*>(der.data());
                if (X509* cert = d2i_X509(nullptr, &p, long(der.size())))
                    sk_X509_push(s.certs, cert);
            }
            s.keyLabels = tokenObjects(f, h, CKO_PRIVATE_KEY, CKA_LABEL);
            f->C_CloseSession(h);
            break;
        }
    }
    if (loaded)
        dlclose(loaded);
}

// Loads the module, logs in with the PIN and takes the token's private key (the one labelled `label`, if given).
static Session* beginSession(const std::string& provider, const std::string& label, std::string& error)
{
    size_t a = provider.find(';'), b = provider.find(';', a + 1);
    if (a == std::string::npos || b == std::string::npos)
    {
        error = "the provider must read <PKCS#11 module>;<token label or slot>;<PIN>";
        return nullptr;
    }
    auto s = std::make_unique<Session>();
    s->token = provider.substr(a + 1, b - a - 1);
    std::string module = provider.substr(0, a), pin = provider.substr(b + 1);
    void* loaded = dlopen(module.c_str(), RTLD_NOW);
    s->engine = loaded ? ENGINE_by_id("pkcs11") : nullptr;
    if (loaded)
        dlclose(loaded);
    if (!s->engine || !ENGINE_ctrl_cmd_string(s->engine, "MODULE_PATH", module.c_str(), 0) || !ENGINE_init(s->engine))
    {
        if (s->engine)
            ENGINE_free(s->engine);
        s->engine = nullptr;
        error = "the PKCS#11 module " + module + " could not be loaded";
        return nullptr;
    }
    ENGINE_ctrl_cmd_string(s->engine, "PIN", pin.c_str(), 0);
    s->key = ENGINE_load_private_key(s->engine, uri(*s, label, "private").c_str(), nullptr, nullptr);
    if (!s->key)
    {
        error = "login to token " + s->token + " failed or it holds no private key (wrong PIN?)";
        return nullptr;
    }
    readToken(*s, module);
    return s.release();
}

void endSession(Doc* d)
{
    delete d->session;
    d->session = nullptr;
}

// The label of a key of the session's token, for messages: the one asked for, else the one of the matching key.
static std::string keyLabel(Session& s, const std::string& asked, EVP_PKEY* key)
{
    for (size_t i = 0; asked.empty() && i < s.keyLabels.size(); ++i)
    {
        EVP_PKEY* k = ENGINE_load_private_key(s.engine, uri(s, s.keyLabels[i], "private").c_str(), nullptr, nullptr);
        bool same = k && EVP_PKEY_eq(k, key) == 1;
        EVP_PKEY_free(k);
        if (same)
            return s.keyLabels[i];
    }
    return asked;
}

// The token's key and certificate sign when a session is open or the signature names a PKCS#11 provider.
// Returns false when neither is so (the store then chooses); otherwise signer, or null with the error set.
bool sessionSigner(Doc* d, const Sig& s, std::shared_ptr<Signer>& signer)
{
    std::unique_ptr<Session> own;
    Session* session = d->session;
    std::string error;
    if (!session && std::count(s.provider.begin(), s.provider.end(), ';') >= 2)
    {
        own.reset(beginSession(s.provider, s.name, error));
        if (!own)
            return !fail(d, E_SESSION, error);
        session = own.get();
    }
    if (!session)
        return false;
    if (!own && session->signatures >= DEMO_SIGNATURES)
        return !fail(d, E_LICENSE, "demo mode: a session makes at most " + std::to_string(DEMO_SIGNATURES) +
                                       " signatures without a licence");
    signer = std::make_shared<Signer>();
    signer->key = s.name.empty() || own ? session->key : ENGINE_load_private_key(session->engine, uri(*session, s.name, "private").c_str(), nullptr, nullptr);
    if (signer->key && signer->key == session->key)
        EVP_PKEY_up_ref(signer->key);
    // the certificate given as the session's property, else the token's whose public key is the key's
    X509* cert = session->cert;
    for (int i = 0; !cert && signer->key && i < sk_X509_num(session->certs); ++i)
        if (X509_check_private_key(sk_X509_value(session->certs, i), signer->key) == 1)
            cert = sk_X509_value(session->certs, i);
    signer->cert = cert ? X509_dup(cert) : nullptr;
    signer->chain = sk_X509_new_null();
    if (!signer->key)
        fail(d, E_SESSION, "the token holds no private key" + (s.name.empty() ? "" : " named " + s.name));
    else if (!signer->cert)
        fail(d, E_CERTIFICATE, "no certificate on token " + session->token + " belongs to its key " +
                                   keyLabel(*session, s.name, signer->key));
    else if (!own)
        session->signatures++;
    if (!signer->cert)
        signer.reset();
    return true;
}

API BOOL32 PdfSecureBeginSessionW(void* handle, const char16_t* provider)
{
    IF_NULL_RETURN(handle, 0);
    Doc* d = doc(handle);
    std::string error;
    endSession(d);
    d->session = beginSession(utf8(provider), "", error);
    return d->session ? ok(d) : fail(d, E_SESSION, error);
}

API BOOL32 PdfSecureEndSession(void* handle)
{
    IF_NULL_RETURN(handle, 0);
    endSession(doc(handle));
    return ok(doc(handle));
}

API BOOL32 PdfSecureTestSession(void* handle)
{
    IF_NULL_RETURN(handle, 0);
    Doc* d = doc(handle);
    return d->session && d->session->key ? ok(d) : fail(d, E_SESSION, "no session is open");
}

// A control command of the session's engine, e.g. "PIN".
API BOOL32 PdfSecureSetSessionPropertyStringW(void* handle, const char16_t* name, const char16_t* value)
{
    IF_NULL_RETURN(handle, 0);
    Doc* d = doc(handle);
    std::string key = utf8(name);
    if (!d->session)
        return fail(d, E_SESSION, "no session is open");
    if (!ENGINE_ctrl_cmd_string(d->session->engine, key.c_str(), utf8(value).c_str(), 0))
        return fail(d, E_ARGUMENT, "the session has no property " + key);
    return ok(d);
}

// "Certificate": the signer's certificate (DER) for a token that holds only the key.
API BOOL32 PdfSecureSetSessionPropertyBytesW(void* handle, const char16_t* name, const uint8_t* ptr, size_t length)
{
    IF_NULL_RETURN(handle, 0);
    Doc* d = doc(handle);
    std::string key = utf8(name);
    if (!d->session)
        return fail(d, E_SESSION, "no session is open");
    if (key != "Certificate")
        return fail(d, E_ARGUMENT, "the session has no property " + key);
    X509* cert = d2i_X509(nullptr, &ptr, long(length));
    if (!cert)
        return fail(d, E_CERTIFICATE, "the certificate is not DER");
    X509_free(d->session->cert);
    d->session->cert = cert;
    return ok(d);
}
