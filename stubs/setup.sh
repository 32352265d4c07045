#!/usr/bin/env bash
# Prepares this machine for the tests and the example (run as root; safe to run again):
# Mono, the Intune stand-in's npm packages, a local CA and certificate for login.microsoftonline.com
# and graph.microsoft.com, /etc/hosts entries pointing both at 127.0.0.1, then starts Azurite
# (blob storage, port 10000) and the stand-in (stubs/IntuneService, port 443) unless already running.
set -euo pipefail
SVC="$(cd "$(dirname "${BASH_SOURCE[0]}")" && pwd)/IntuneService"
CERTS=/etc/intune-standin
up() { (exec 3<>"/dev/tcp/127.0.0.1/$1") 2>/dev/null; }

# 1. Mono (with its certificate store kept in step with the system's).
if ! command -v mono >/dev/null || ! command -v cert-sync >/dev/null; then
  apt-get update
  DEBIAN_FRONTEND=noninteractive apt-get install -y mono-devel ca-certificates-mono
fi

# 2. The stand-in's packages (azurite, @azure/storage-blob), as locked.
[ -d "$SVC/node_modules" ] || (cd "$SVC" && npm ci --no-audit --no-fund)

# 3. CA and server certificate, made here; keys never leave this machine.
mkdir -p "$CERTS" && chmod 700 "$CERTS"
if [ ! -s "$CERTS/ca.key" ] || [ ! -s "$CERTS/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=Intune stand-in test CA" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" \
    -keyout "$CERTS/ca.key" -out "$CERTS/ca.crt" 2>/dev/null
  rm -f "$CERTS/server.crt"
fi
if [ ! -s "$CERTS/server.key" ] || [ ! -s "$CERTS/server.crt" ]; then
  openssl req -newkey rsa:2048 -nodes -subj "/CN=graph.microsoft.com" \
    -keyout "$CERTS/server.key" -out "$CERTS/server.csr" 2>/dev/null
  printf '%s\n' "subjectAltName=DNS:login.microsoftonline.com,DNS:graph.microsoft.com" \
    "basicConstraints=CA:FALSE" "keyUsage=critical,digitalSignature,keyEncipherment" "extendedKeyUsage=serverAuth" \
    > "$CERTS/server.ext"
  openssl x509 -req -in "$CERTS/server.csr" -CA "$CERTS/ca.crt" -CAkey "$CERTS/ca.key" -days 825 \
    -set_serial "0x$(openssl rand -hex 16)" -extfile "$CERTS/server.ext" -out "$CERTS/server.crt" 2>/dev/null
  rm -f "$CERTS/server.csr" "$CERTS/server.ext"
fi
chmod 600 "$CERTS"/*.key
if ! cmp -s "$CERTS/ca.crt" /usr/local/share/ca-certificates/intune-standin.crt; then
  cp "$CERTS/ca.crt" /usr/local/share/ca-certificates/intune-standin.crt
  update-ca-certificates >/dev/null
fi
# ca-certificates-mono's hook normally syncs Mono's store; make sure it holds the CA.
if ! grep -rqxF "$(sed -n 5p "$CERTS/ca.crt")" /usr/share/.mono/new-certs/Trust 2>/dev/null; then
  cert-sync --quiet /etc/ssl/certs/ca-certificates.crt
fi

# 4. Both service names resolve to this machine.
for name in login.microsoftonline.com graph.microsoft.com; do
  if ! grep -qE "^127\.0\.0\.1[[:space:]](.*[[:space:]])?${name//./\\.}([[:space:]]|$)" /etc/hosts; then
    echo "127.0.0.1 login.microsoftonline.com graph.microsoft.com" >> /etc/hosts
    break
  fi
done

# 5. Start Azurite and the stand-in where nothing answers yet, then wait for both.
# (setsid -f: detached from this script and its output, so callers piping it do not wait.)
up 10000 || (cd /tmp && setsid -f nohup "$SVC/node_modules/.bin/azurite-blob" --blobHost 127.0.0.1 --blobPort 10000 \
  --inMemoryPersistence --skipApiVersionCheck --disableTelemetry </dev/null >/tmp/azurite.log 2>&1)
up 443 || (cd "$SVC" && setsid -f nohup node server.js </dev/null >/tmp/intune-standin.log 2>&1)
for _ in $(seq 60); do up 10000 && up 443 && break; sleep 0.5; done
if ! up 10000 || ! up 443; then
  echo "setup: Azurite (10000) or the Intune stand-in (443) does not answer; see /tmp/azurite.log, /tmp/intune-standin.log" >&2
  exit 1
fi
echo "setup: Azurite on 127.0.0.1:10000 and the Intune stand-in on https://127.0.0.1:443 are running"
