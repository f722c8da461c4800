// Stand-in for the native PdfSecureAPI library, which can't be had: sessions on a PKCS#11 token, reached through
// OpenSSL's pkcs11 engine (libp11). The provider string is "<PKCS#11 module path>;<token label or slot>;<PIN>".
// Contract: ../shared/NATIVE.md.
#define OPENSSL_SUPPRESS_DEPRECATED // the pkcs11 engine is reached through the ENGINE API
#include "PdfSecureAPI.h"
#include <openssl/engine.h>
#include <algorithm>
#include <dlfcn.h>

struct Session
{
    ENGINE* engine = nullptr;
    std::string token;
    EVP_PKEY* key = nullptr;
    X509* cert = nullptr;
    ~Session()
    {
        EVP_PKEY_free(key);
        X509_free(cert);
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

static X509* tokenCert(Session& s, const std::string& label)
{
    struct
    {
        const char* id;
        X509* cert;
    } params{nullptr, nullptr};
    std::string id = uri(s, label, "cert");
    params.id = id.c_str();
    ENGINE_ctrl_cmd(s.engine, "LOAD_CERT_CTRL", 0, &params, nullptr, 1);
    return params.cert;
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
    return s.release();
}

void endSession(Doc* d)
{
    delete d->session;
    d->session = nullptr;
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
    signer = std::make_shared<Signer>();
    signer->key = s.name.empty() || own ? session->key : ENGINE_load_private_key(session->engine, uri(*session, s.name, "private").c_str(), nullptr, nullptr);
    if (signer->key && signer->key == session->key)
        EVP_PKEY_up_ref(signer->key);
    signer->cert = session->cert ? X509_dup(session->cert) : tokenCert(*session, s.name);
    signer->chain = sk_X509_new_null();
    if (!signer->key || !signer->cert)
    {
        signer.reset();
        fail(d, E_SESSION, "the token holds no key and certificate" + (s.name.empty() ? "" : " named " + s.name));
    }
    return true;
}

API BOOL32 PdfSecureBeginSessionW(void* handle, const char16_t* provider)
{
    Doc* d = doc(handle);
    std::string error;
    endSession(d);
    d->session = beginSession(utf8(provider), "", error);
    return d->session ? ok(d) : fail(d, E_SESSION, error);
}

API BOOL32 PdfSecureEndSession(void* handle)
{
    endSession(doc(handle));
    return ok(doc(handle));
}

API BOOL32 PdfSecureTestSession(void* handle)
{
    Doc* d = doc(handle);
    return d->session && d->session->key ? ok(d) : fail(d, E_SESSION, "no session is open");
}

// A control command of the session's engine, e.g. "PIN".
API BOOL32 PdfSecureSetSessionPropertyStringW(void* handle, const char16_t* name, const char16_t* value)
{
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
