#!/usr/bin/env bash
# Stand-in TLS set-up for the stand-in server: makes a self-signed certificate for the DNS name
# localhost, puts it where Mono's HttpListener looks for each given port's certificate, and trusts it
# for Mono's clients. Usage: bash stubs/make-cert.sh PORT [PORT ...]
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$dir"

# Mono's HttpListener fails the handshake with a key one of whose numbers starts with a zero byte
# (seen with the private exponent). In the PVK file each number is little-endian, so its last byte
# is the first one: modulus, P, Q, DP, DQ, InverseQ and D end at these offsets.
usable_key() {
  local end
  for end in 299 427 555 683 811 939 1195; do
    [ "$(od -An -tu1 -j "$end" -N1 "$1" | tr -d ' ')" != 0 ] || return 1
  done
}

until [ -s "$tmp/key.pvk" ] && usable_key "$tmp/key.pvk"; do
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
  openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$tmp/key.pvk" 2>/dev/null
done
openssl x509 -in "$tmp/cert.pem" -outform DER -out "$tmp/cert.cer"
for port in "$@"; do
  cp "$tmp/cert.cer" "$dir/$port.cer"
  cp "$tmp/key.pvk" "$dir/$port.pvk"
done
# cert-sync drops a trusted certificate of the same subject hash (an older one for localhost) and
# may drop the new one with it: remove the old one first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$tmp/cert.pem")".*
cert-sync --quiet --user "$tmp/cert.pem"
