#!/usr/bin/env bash
# Stand-in for a FURS test certificate: makes a test CA ("TaxCA Test") and a leaf for tax number
# 12345678 with serial number 1A2B3C4D, and adds the leaf with its private key to Mono's
# CurrentUser/My store. Does nothing when the store already holds it.
set -euo pipefail
certmgr -list -c My 2>/dev/null | grep -q "CN=12345678-1" && exit 0
dir=$(mktemp -d)
cd "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -keyout ca.key -out ca.crt -days 3650 -subj "/C=SI/O=state-institutions/CN=TaxCA Test" 2>/dev/null
openssl req -new -newkey rsa:2048 -nodes -keyout leaf.key -out leaf.csr -subj "/C=SI/O=state-institutions/OU=DavPotRacTEST/CN=12345678-1" 2>/dev/null
openssl x509 -req -in leaf.csr -CA ca.crt -CAkey ca.key -set_serial 0x1A2B3C4D -days 3650 -out leaf.crt 2>/dev/null
openssl pkcs12 -export -in leaf.crt -inkey leaf.key -out leaf.p12 -passout pass:test -certpbe PBE-SHA1-3DES -keypbe PBE-SHA1-3DES -macalg sha1
certmgr -importKey -c -p test My leaf.p12 >/dev/null
certmgr -add -c My leaf.crt >/dev/null
rm -rf "$dir"
