#!/usr/bin/env python3
"""Stand-in for an RFC 3161 time-stamp authority and a CRL distribution point, for tests on this machine.

Binds 127.0.0.1:PORT. A POST of a time-stamp query is answered by `openssl ts -reply` with the TSA certificate that
make-test-certs.sh made in CA_DIR; a GET of /ca.crl serves the CA's CRL. It also serves requests sent to it as an
HTTP proxy (absolute URLs), whatever host they name. With --auth USER:PASSWORD a POST needs that HTTP basic
authentication (as Authorization, or as Proxy-Authorization when it comes through it as a proxy).
Usage: tsa-server.py PORT CA_DIR [--auth USER:PASSWORD]
"""
import base64
import http.server
import os
import subprocess
import sys
import tempfile

port, ca = int(sys.argv[1]), os.path.abspath(sys.argv[2])
auth = sys.argv[4] if len(sys.argv) > 4 and sys.argv[3] == "--auth" else None
config = os.path.join(ca, "tsa.cnf")
with open(config, "w") as f:
    f.write(f"""[tsa]
default_tsa = test
[test]
serial = {ca}/tsaserial
signer_cert = {ca}/Test TSA.crt
signer_key = {ca}/Test TSA.key
certs = {ca}/ca.crt
signer_digest = sha256
default_policy = 1.2.3.4.1
digests = sha256, sha384, sha512
accuracy = secs:1
ess_cert_id_alg = sha256
""")


class Handler(http.server.BaseHTTPRequestHandler):
    def reply(self, status, body, kind="application/octet-stream"):
        self.send_response(status)
        self.send_header("Content-Type", kind)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        if self.path.endswith("/ca.crl"):
            with open(os.path.join(ca, "ca.crl"), "rb") as f:
                return self.reply(200, f.read(), "application/pkix-crl")
        self.reply(404, b"")

    def do_POST(self):
        query = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        proxied = self.path.startswith("http")
        given = self.headers.get("Proxy-Authorization" if proxied else "Authorization", "")
        if auth and given != "Basic " + base64.b64encode(auth.encode()).decode():
            return self.reply(407 if proxied else 401, b"")
        with tempfile.TemporaryDirectory() as tmp:
            q, r = os.path.join(tmp, "q.tsq"), os.path.join(tmp, "r.tsr")
            with open(q, "wb") as f:
                f.write(query)
            done = subprocess.run(["openssl", "ts", "-reply", "-config", config, "-queryfile", q, "-out", r],
                                  capture_output=True)
            if done.returncode != 0:
                return self.reply(400, done.stderr)
            with open(r, "rb") as f:
                self.reply(200, f.read(), "application/timestamp-reply")

    def log_message(self, *args):
        pass


http.server.ThreadingHTTPServer(("127.0.0.1", port), Handler).serve_forever()
