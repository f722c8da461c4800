#!/usr/bin/env bash
# Test certificates for the certificate store stand-in (PDFSECURE_CERT_STORE) and the time-stamp authority stand-in:
# a test CA, signer certificates with their keys as PKCS#12 files (empty password), a TSA certificate and the CA's
# CRL. The signer certificates name a CRL distribution point on the TSA stand-in at 127.0.0.1:$PDFSECURE_TSA_PORT.
# Usage: make-test-certs.sh STORE_ROOT
set -euo pipefail
root=${1:?usage: make-test-certs.sh STORE_ROOT}
mkdir -p "$root"
root=$(cd "$root" && pwd)
port=${PDFSECURE_TSA_PORT:-8399}
ca=$root/ca
mkdir -p "$ca" "$root/CurrentUser/MY" "$root/LocalMachine/MY"
cd "$ca"
touch index.txt
echo 01 > crlnumber
cat > ca.cnf <<CNF
[ca]
default_ca = test
[test]
database = index.txt
crlnumber = crlnumber
default_md = sha256
default_crl_days = 3650
CNF
ssl() { openssl "$@" 2>/dev/null; }
ssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/CN=PdfSecure Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign"
issue() { # name, store folder, extensions
    ssl req -newkey rsa:2048 -nodes -keyout "$1.key" -out "$1.csr" -subj "/CN=$1"
    printf '%b' "$3" > "$1.ext"
    ssl x509 -req -in "$1.csr" -CA ca.crt -CAkey ca.key -set_serial "0x$(openssl rand -hex 8)" -days 3650 \
        -extfile "$1.ext" -out "$1.crt"
    [ -z "$2" ] || ssl pkcs12 -export -inkey "$1.key" -in "$1.crt" -passout pass: -out "$2/$1.p12"
}
signer() { # name, store folder, email
    issue "$1" "$2" "keyUsage=critical,digitalSignature,nonRepudiation\nsubjectAltName=email:$3\ncrlDistributionPoints=URI:http://127.0.0.1:$port/ca.crl\n"
}
signer "Alice Signer" "$root/CurrentUser/MY" alice@example.com
signer "Bob Signer" "$root/CurrentUser/MY" bob@example.com
signer "Carol Machine" "$root/LocalMachine/MY" carol@example.com
issue "Test TSA" "" "keyUsage=critical,digitalSignature\nextendedKeyUsage=critical,timeStamping\n"
cp ca.crt "$root/CurrentUser/MY/ca.pem"
cp ca.crt "$root/LocalMachine/MY/ca.pem"
ssl ca -gencrl -config ca.cnf -keyfile ca.key -cert ca.crt -out ca.crl.pem
openssl crl -in ca.crl.pem -outform DER -out ca.crl
