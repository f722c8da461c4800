// Stand-in for the native PdfSecureAPI library, which can't be had: RFC 3161 time stamps and revocation information
// (CRLs), fetched over HTTP with libcurl and read and made with OpenSSL.
#include "PdfSecureAPI.h"
#include <curl/curl.h>
#include <openssl/cms.h>
#include <openssl/rand.h>
#include <openssl/ts.h>
#include <openssl/x509v3.h>
#include <algorithm>

static size_t collect(char* data, size_t size, size_t n, void* out)
{
    static_cast<std::string*>(out)->append(data, size * n);
    return size * n;
}

// GET (empty body) or POST of a time-stamp query, through the signature's proxy; the response body, or an error
// message in `error`.
static bool http(const std::string& url, const std::string& body, const Sig* s, std::string& response,
                 std::string& error)
{
    CURL* curl = curl_easy_init();
    struct curl_slist* headers = curl_slist_append(nullptr, "Content-Type: application/timestamp-query");
    curl_easy_setopt(curl, CURLOPT_URL, url.c_str());
    curl_easy_setopt(curl, CURLOPT_WRITEFUNCTION, collect);
    curl_easy_setopt(curl, CURLOPT_WRITEDATA, &response);
    curl_easy_setopt(curl, CURLOPT_TIMEOUT, 30L);
    if (!body.empty())
    {
        curl_easy_setopt(curl, CURLOPT_POSTFIELDS, body.data());
        curl_easy_setopt(curl, CURLOPT_POSTFIELDSIZE, long(body.size()));
        curl_easy_setopt(curl, CURLOPT_HTTPHEADER, headers);
    }
    if (s && !body.empty() && !s->timeStampCredentials.empty())
        curl_easy_setopt(curl, CURLOPT_USERPWD, s->timeStampCredentials.c_str());
    if (s && !s->proxyURL.empty())
        curl_easy_setopt(curl, CURLOPT_PROXY, s->proxyURL.c_str());
    if (s && !s->proxyCredentials.empty())
        curl_easy_setopt(curl, CURLOPT_PROXYUSERPWD, s->proxyCredentials.c_str());
    CURLcode rc = curl_easy_perform(curl);
    long status = 0;
    curl_easy_getinfo(curl, CURLINFO_RESPONSE_CODE, &status);
    curl_slist_free_all(headers);
    curl_easy_cleanup(curl);
    if (rc != CURLE_OK)
        error = url + " did not answer: " + curl_easy_strerror(rc);
    else if (status != 200)
        error = url + " answered HTTP " + std::to_string(status);
    return rc == CURLE_OK && status == 200;
}

// Asks the signature's time-stamp server for a token over a SHA-256 digest.
bool timeStampToken(Doc* d, const Sig& s, const std::string& digest, std::string& token)
{
    if (s.timeStampURL.empty())
        return fail(d, E_ARGUMENT, "no time-stamp server: TimeStampURL is not set");
    TS_REQ* req = TS_REQ_new();
    TS_MSG_IMPRINT* imprint = TS_MSG_IMPRINT_new();
    X509_ALGOR* algo = X509_ALGOR_new();
    X509_ALGOR_set0(algo, OBJ_nid2obj(NID_sha256), V_ASN1_NULL, nullptr);
    TS_MSG_IMPRINT_set_algo(imprint, algo);
    TS_MSG_IMPRINT_set_msg(imprint, (unsigned char*)digest.data(), int(digest.size()));
    TS_REQ_set_version(req, 1);
    TS_REQ_set_msg_imprint(req, imprint);
    TS_REQ_set_cert_req(req, 1);
    unsigned char nonceBytes[8];
    RAND_bytes(nonceBytes, sizeof(nonceBytes));
    ASN1_INTEGER* nonce = ASN1_INTEGER_new();
    ASN1_STRING_set(nonce, nonceBytes, sizeof(nonceBytes));
    TS_REQ_set_nonce(req, nonce);
    unsigned char* query = nullptr;
    int len = i2d_TS_REQ(req, &query);
    std::string body(reinterpret_cast<char*>(query), len), response, error;
    OPENSSL_free(query);
    ASN1_INTEGER_free(nonce);
    X509_ALGOR_free(algo);
    TS_MSG_IMPRINT_free(imprint);
    TS_REQ_free(req);
    if (!http(s.timeStampURL, body, &s, response, error))
        return fail(d, E_NETWORK, "time-stamp server " + error);
    const unsigned char* p = reinterpret_cast<const unsigned char*>(response.data());
    TS_RESP* resp = d2i_TS_RESP(nullptr, &p, long(response.size()));
    PKCS7* tok = resp ? TS_RESP_get_token(resp) : nullptr;
    unsigned char* out = nullptr;
    len = tok ? i2d_PKCS7(tok, &out) : 0;
    token.assign(reinterpret_cast<char*>(out), std::max(len, 0));
    OPENSSL_free(out);
    TS_RESP_free(resp);
    return len > 0 || fail(d, E_NETWORK, "time-stamp server " + s.timeStampURL + " granted no token");
}

// True when the token's signature holds and it stamps the SHA-256 digest of data.
bool verifyTimeStampToken(const std::string& token, const std::string& data)
{
    const unsigned char* p = reinterpret_cast<const unsigned char*>(token.data());
    CMS_ContentInfo* cms = d2i_CMS_ContentInfo(nullptr, &p, long(token.size()));
    BIO* out = BIO_new(BIO_s_mem());
    bool valid = false;
    if (cms && CMS_verify(cms, nullptr, nullptr, nullptr, out, CMS_NO_SIGNER_CERT_VERIFY) == 1)
    {
        TS_TST_INFO* info = d2i_TS_TST_INFO_bio(out, nullptr);
        ASN1_OCTET_STRING* stamped = info ? TS_MSG_IMPRINT_get_msg(TS_TST_INFO_get_msg_imprint(info)) : nullptr;
        std::string md = sha256(data);
        valid = stamped && size_t(stamped->length) == md.size() && memcmp(stamped->data, md.data(), md.size()) == 0;
        TS_TST_INFO_free(info);
    }
    BIO_free(out);
    CMS_ContentInfo_free(cms);
    return valid;
}

// The CRLs (DER) of the signer's certificate and its chain, fetched from their distribution points through the
// proxy of s; false, with the error set, when one can't be fetched.
bool chainCrls(Doc* d, const Signer& signer, const Sig& s, std::vector<std::string>& crls)
{
    for (int i = -1; i < sk_X509_num(signer.chain); ++i)
    {
        X509* cert = i < 0 ? signer.cert : sk_X509_value(signer.chain, i);
        auto* points = static_cast<STACK_OF(DIST_POINT)*>(X509_get_ext_d2i(cert, NID_crl_distribution_points, nullptr, nullptr));
        for (int j = 0; j < sk_DIST_POINT_num(points); ++j)
        {
            DIST_POINT_NAME* dp = sk_DIST_POINT_value(points, j)->distpoint;
            for (int k = 0; dp && dp->type == 0 && k < sk_GENERAL_NAME_num(dp->name.fullname); ++k)
            {
                GENERAL_NAME* gn = sk_GENERAL_NAME_value(dp->name.fullname, k);
                std::string crl, error;
                if (gn->type != GEN_URI)
                    continue;
                if (!http(reinterpret_cast<char*>(gn->d.uniformResourceIdentifier->data), "", &s, crl, error))
                {
                    sk_DIST_POINT_pop_free(points, DIST_POINT_free);
                    return fail(d, E_NETWORK, "the CRL could not be fetched: " + error);
                }
                if (std::find(crls.begin(), crls.end(), crl) == crls.end())
                    crls.push_back(crl);
            }
        }
        sk_DIST_POINT_pop_free(points, DIST_POINT_free);
    }
    return true;
}

static std::string derLength(size_t n)
{
    std::string out;
    for (; n > 0; n >>= 8)
        out.insert(out.begin(), char(n & 255));
    return out.size() == 1 && (unsigned char)out[0] < 0x80 ? out : std::string(1, char(0x80 | out.size())) + out;
}

// Signed attribute adbe-revocationInfoArchival: SEQUENCE { [0] EXPLICIT SEQUENCE OF CertificateList }.
bool addRevocationInfo(Doc* d, CMS_SignerInfo* si, const Signer& signer, const Sig& s)
{
    std::string list;
    std::vector<std::string> crls;
    if (!chainCrls(d, signer, s, crls))
        return false;
    for (auto& crl : crls)
        list += crl;
    if (list.empty())
        return fail(d, E_NETWORK, "the signer's chain names no CRL distribution point");
    std::string seq = "\x30" + derLength(list.size()) + list;
    std::string tagged = "\xA0" + derLength(seq.size()) + seq;
    std::string value = "\x30" + derLength(tagged.size()) + tagged;
    ASN1_OBJECT* oid = OBJ_txt2obj("1.2.840.113583.1.1.8", 1);
    bool good = CMS_signed_add1_attr_by_OBJ(si, oid, V_ASN1_SEQUENCE, value.data(), int(value.size())) == 1;
    ASN1_OBJECT_free(oid);
    return good || fail(d, E_SIGNATURE, "the revocation information could not be added");
}
