#!/bin/sh
# Server stand-in: makes a self-signed TLS certificate for localhost (SAN localhost, 127.0.0.1, ::1).
# Usage: make-cert.sh [output folder]   (default: the cert/ folder beside this script)
# Writes localhost.crt, localhost.key (PEM) and localhost.pfx (empty password).
set -e
dir="${1:-$(dirname "$0")/cert}"
mkdir -p "$dir"
openssl req -x509 -newkey rsa:2048 -sha256 -days 825 -nodes \
    -keyout "$dir/localhost.key" -out "$dir/localhost.crt" \
    -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1,IP:::1" \
    -addext "basicConstraints=critical,CA:FALSE" \
    -addext "keyUsage=critical,digitalSignature,keyEncipherment" \
    -addext "extendedKeyUsage=serverAuth" 2>/dev/null
openssl pkcs12 -export -in "$dir/localhost.crt" -inkey "$dir/localhost.key" \
    -out "$dir/localhost.pfx" -passout pass: -name localhost
chmod 600 "$dir/localhost.key" "$dir/localhost.pfx"
echo "$dir/localhost.crt"
