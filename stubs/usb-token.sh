#!/usr/bin/env bash
# Stand-in for the signer's USB token: makes a test certificate and RSA key whose subject carries
# a tax code as the portal's certificates do (CN=<name>, UID=MST:<tax code>), valid from now, and
# puts it with its private key into the current user's Mono store, where new X509Store("my") finds
# it. Honours XDG_CONFIG_HOME, so a test can use a store of its own.
# Usage: bash stubs/usb-token.sh [tax code] [name]
set -euo pipefail
TAX_CODE="${1:-0100000000}"
NAME="${2:-CONG TY MAU}"
work=$(mktemp -d)
trap 'rm -rf "$work"' EXIT
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -sha256 \
  -subj "/CN=$NAME/UID=MST:$TAX_CODE" -keyout "$work/key.pem" -out "$work/cert.pem" 2>/dev/null
openssl pkcs12 -export -legacy -passout pass:token -inkey "$work/key.pem" -in "$work/cert.pem" -out "$work/token.pfx"
certmgr -add -c -p token My "$work/token.pfx" >/dev/null
certmgr -importKey -c -p token My "$work/token.pfx" >/dev/null
# certmgr writes the store as "My"; X509Store("my") reads it in lower case.
certs="${XDG_CONFIG_HOME:-$HOME/.config}/.mono/certs"
[ -e "$certs/my" ] || ln -s My "$certs/my"
echo "token certificate: CN=$NAME, MST:$TAX_CODE in $certs"
