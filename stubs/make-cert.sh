#!/usr/bin/env bash
# Stand-in TLS set-up for the stand-in server: makes a self-signed certificate for the DNS name
# localhost, puts it where Mono's HttpListener looks for each given port's certificate, and trusts it
# for Mono's clients. Usage: bash stubs/make-cert.sh PORT [PORT ...]
set -euo pipefail
dir="$HOME/.config/.mono/httplistener"
tmp=$(mktemp -d)
trap 'rm -rf "$tmp"' EXIT
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=localhost" \
  -addext "subjectAltName=DNS:localhost" -keyout "$tmp/key.pem" -out "$tmp/cert.pem" 2>/dev/null
openssl x509 -in "$tmp/cert.pem" -outform DER -out "$tmp/cert.cer"
openssl rsa -in "$tmp/key.pem" -outform PVK -pvk-none -out "$tmp/key.pvk" 2>/dev/null
for port in "$@"; do
  cp "$tmp/cert.cer" "$dir/$port.cer"
  cp "$tmp/key.pvk" "$dir/$port.pvk"
done
# cert-sync drops a trusted certificate of the same subject hash (an older one for localhost) and
# may drop the new one with it: remove the old one first.
rm -f "$HOME/.config/.mono/new-certs/Trust/$(openssl x509 -hash -noout -in "$tmp/cert.pem")".*
cert-sync --quiet --user "$tmp/cert.pem"
