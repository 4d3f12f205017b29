#!/usr/bin/env bash
# Stands in for a trusted HTTPS certificate: makes (once) a self-signed certificate for localhost and 127.0.0.1,
# trusts it for this command only (SSL_CERT_FILE = system bundle + the certificate; the system bundle is left alone)
# and lets every ASP.NET Core process started under it serve HTTPS with it.
# Usage: bash stubs/trust.sh COMMAND [ARGS...]
set -euo pipefail
dir="$(cd "$(dirname "${BASH_SOURCE[0]}")/.." && pwd)/.run/cert"
mkdir -p "$dir"
if [ ! -s "$dir/cert.pem" ] || [ ! -s "$dir/key.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=localhost" \
    -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" -addext "extendedKeyUsage=serverAuth" \
    -keyout "$dir/key.pem.$$" -out "$dir/cert.pem.$$" 2>/dev/null
  mv "$dir/key.pem.$$" "$dir/key.pem" && mv "$dir/cert.pem.$$" "$dir/cert.pem"
fi
cat /etc/ssl/certs/ca-certificates.crt "$dir/cert.pem" > "$dir/bundle.pem.$$" && mv "$dir/bundle.pem.$$" "$dir/bundle.pem"
export SSL_CERT_FILE="$dir/bundle.pem"
export Kestrel__Certificates__Default__Path="$dir/cert.pem"
export Kestrel__Certificates__Default__KeyPath="$dir/key.pem"
exec "$@"
