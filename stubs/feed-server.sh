#!/usr/bin/env bash
# Stand-in for the maker's HTTPS feed (update list latest.json/.sig, downloads, company theme), which
# cannot be reached here. It serves the files of FOLDER as they are, over HTTPS on 127.0.0.1 only,
# with a self-signed certificate for 127.0.0.1 made at start.
# Usage: stubs/feed-server.sh FOLDER [PORT]   (PORT defaults to 8443)
# The certificate goes to $FEED_CERT_DIR (default: a new temporary folder; an existing cert.pem there
# is reused). The program trusts it when started with SSL_CERT_FILE=<that folder>/cert.pem.
set -euo pipefail
root=$(realpath "${1:?Usage: feed-server.sh FOLDER [PORT]}")
port=${2:-8443}
certs=${FEED_CERT_DIR:-$(mktemp -d)}
mkdir -p "$certs"
[ -f "$certs/cert.pem" ] || openssl req -x509 -newkey ec -pkeyopt ec_paramgen_curve:P-256 -nodes -days 7 \
    -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1 -addext basicConstraints=critical,CA:FALSE \
    -keyout "$certs/key.pem" -out "$certs/cert.pem" 2>/dev/null
echo "https://127.0.0.1:$port/ serves $root; trust it with SSL_CERT_FILE=$certs/cert.pem"
cd "$root"
exec openssl s_server -WWW -quiet -accept "127.0.0.1:$port" -cert "$certs/cert.pem" -key "$certs/key.pem"
