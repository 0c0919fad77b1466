#!/usr/bin/env bash
# Stand-in for the signer's USB token: makes a test certificate and RSA key whose subject carries
# a tax code as the portal's certificates do (CN=<name>, UID=MST:<tax code>), valid from now, and
# puts it with its private key into the current user's Mono store, where new X509Store("my") finds
# it. Honours XDG_CONFIG_HOME, so a test can use a store of its own.
# Mono's store hands out a certificate without its key when one of the key's private parameters
# (D, P, Q, DP, DQ, InverseQ) starts with a zero byte at its full length (the modulus' length for D,
# half of it for the others), so a new key is made until none does.
# Usage: bash stubs/usb-token.sh [tax code] [name]
set -euo pipefail
TAX_CODE="${1:-0100000000}"
NAME="${2:-CONG TY MAU}"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
# Succeeds when every private parameter of the key takes its full length.
full_length() {
  openssl rsa -in "$1" -text -noout | awk '
    /^[a-zA-Z0-9]+:$/ { name = $1 }
    /^ / { gsub(/[ :]/, ""); hex[name] = hex[name] $0 }
    END {
      for (n in hex) { sub(/^(00)+/, "", hex[n]); size[n] = length(hex[n]) }
      ok = size["privateExponent:"] == size["modulus:"]
      split("prime1: prime2: exponent1: exponent2: coefficient:", halves, " ")
      for (i in halves) ok = ok && 2 * size[halves[i]] == size["modulus:"]
      exit !ok
    }'
}
until openssl req -x509 -newkey rsa:2048 -nodes -days 365 -sha256 \
  -subj "/CN=$NAME/UID=MST:$TAX_CODE" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null &&
  full_length "$work/key.pem"; do :; done
openssl pkcs12 -export -legacy -passout pass:token -inkey "$work/key.pem" -in "$work/cert.pem" -out "$work/token.pfx"
certmgr -add -c -p token My "$work/token.pfx" >/dev/null
certmgr -importKey -c -p token My "$work/token.pfx" >/dev/null
# certmgr writes the store as "My"; X509Store("my") reads it in lower case.
certs="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs"
[ -e "$certs/my" ] || ln -s My "$certs/my"
echo "token certificate: CN=$NAME, MST:$TAX_CODE in $certs"
