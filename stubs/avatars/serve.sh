#!/usr/bin/env bash
# Stand-in for the avatar image host: makes a certificate for localhost, trusts it for Mono
# (cert-sync --user) and serves this folder over HTTPS on localhost (default port 8443).
# Usage: stubs/avatars/serve.sh [PORT]
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${1:-8443}
certs=${TMPDIR:-/tmp}/vt-avatars
mkdir -p "$certs"
if [ ! -f "$certs/cert.pem" ]; then
    openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj "/CN=localhost" \
        -addext "subjectAltName=DNS:localhost,IP:127.0.0.1" \
        -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
fi
cert-sync --user "$certs/cert.pem" >/dev/null
cd "$here"
echo "Serving $here on https://localhost:$port/"
exec openssl s_server -quiet -WWW -accept "$port" -cert "$certs/cert.pem" -key "$certs/key.pem"
