#!/usr/bin/env bash
# Stand-in for the product's backend, sign-in service, plan generator and inference endpoint (none can be had), written from the client's calls.
# This script points this machine at it: run as root, once per machine (idempotent).
#  - maps the product's host names to 127.0.0.1 in /etc/hosts
#  - makes a local CA and a server certificate for *.platform.example, platform.example, inference.example
#  - trusts the CA system-wide (update-ca-certificates; ca-certificates-mono copies it into Mono's store; cert-sync too)
#  - writes .local/server.pfx beside this script, which the server loads (override: ZENSAVO_CERT)
set -euo pipefail
[ "$(id -u)" = 0 ] || { echo "setup-local.sh: run as root" >&2; exit 1; }
DIR="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)"
OUT="$DIR/.local"
HOSTS="api-dev.platform.example api.platform.example api-unstable.platform.example auth-dev.platform.example auth.platform.example auth-unstable.platform.example app.platform.example platform.example inference.example"

missing=""
command -v openssl >/dev/null || missing="$missing openssl"
command -v update-ca-certificates >/dev/null || missing="$missing ca-certificates"
dpkg -s ca-certificates-mono >/dev/null 2>&1 || missing="$missing ca-certificates-mono"
if [ -n "$missing" ]; then
  export DEBIAN_FRONTEND=noninteractive
  apt-get update -qq && apt-get install -y -qq $missing
fi

# 1. /etc/hosts (one marked line, rewritten each run)
tmp="$(mktemp)"
grep -v '# zensavo-local$' /etc/hosts > "$tmp" || true
echo "127.0.0.1 $HOSTS # zensavo-local" >> "$tmp"
cat "$tmp" > /etc/hosts   # in place: /etc/hosts may be a bind mount
rm -f "$tmp"

# 2. CA and server certificate (kept if already made)
mkdir -p "$OUT"; chmod 755 "$OUT"
if [ ! -f "$OUT/ca.crt" ] || [ ! -f "$OUT/ca.key" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -sha256 -days 3650 \
    -keyout "$OUT/ca.key" -out "$OUT/ca.crt" -subj "/CN=Zensavo Local Test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$OUT/server.crt"
fi
if [ ! -f "$OUT/server.crt" ] || [ ! -f "$OUT/server.pfx" ]; then
  cat > "$OUT/server.ext" <<EXT
basicConstraints=CA:FALSE
keyUsage=critical,digitalSignature,keyEncipherment
extendedKeyUsage=serverAuth
subjectAltName=DNS:*.platform.example,DNS:platform.example,DNS:inference.example
EXT
  openssl req -newkey rsa:2048 -nodes -keyout "$OUT/server.key" -out "$OUT/server.csr" -subj "/CN=*.platform.example" 2>/dev/null
  openssl x509 -req -in "$OUT/server.csr" -CA "$OUT/ca.crt" -CAkey "$OUT/ca.key" -CAcreateserial \
    -out "$OUT/server.crt" -days 825 -sha256 -extfile "$OUT/server.ext" 2>/dev/null
  openssl pkcs12 -export -out "$OUT/server.pfx" -inkey "$OUT/server.key" -in "$OUT/server.crt" -passout pass: 2>/dev/null
  rm -f "$OUT/server.csr"
  chmod 644 "$OUT/server.pfx"   # the server may run as another user (ZENSAVO_PORT); the CA key stays private
fi

# 3. trust the CA (system store, then Mono's store)
install -m 644 "$OUT/ca.crt" /usr/local/share/ca-certificates/zensavo-local-ca.crt
update-ca-certificates >/dev/null
if command -v cert-sync >/dev/null; then cert-sync --quiet /etc/ssl/certs/ca-certificates.crt >/dev/null 2>&1 || true; fi

echo "setup-local.sh: hosts mapped, CA trusted, certificate at $OUT/server.pfx"
