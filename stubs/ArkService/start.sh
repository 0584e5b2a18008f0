#!/usr/bin/env bash
# Starts the Ark service stand-in (ark_service.py) in the background on https://localhost:PORT/api/v3.
# Makes a small local CA and a localhost certificate signed by it (once), trusts the CA with
# update-ca-certificates (ca-certificates-mono keeps Mono's store in step; needs root), then starts
# the service unless one already answers on the port. Prints "started PID" or "running".
# Each CA gets its own name, because Mono's store files CAs by name and keeps the first it saw.
# Settings: ARK_PORT (8443), ARK_STATE_DIR (/var/lib/priviro-ark), ARK_VIDEO_SECONDS (3).
set -euo pipefail
here=$(cd "$(dirname "$0")" && pwd)
port=${ARK_PORT:-8443}
state=${ARK_STATE_DIR:-/var/lib/priviro-ark}
mkdir -p "$state"

if [ ! -s "$state/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 3650 -subj "/CN=PriviRo Ark stand-in CA $(date +%s%N)" \
    -keyout "$state/ca.key" -out "$state/ca.crt" \
    -addext "basicConstraints=critical,CA:TRUE" -addext "keyUsage=critical,keyCertSign,cRLSign" 2>/dev/null
  rm -f "$state/localhost.crt"
fi
if [ ! -s "$state/localhost.crt" ]; then
  openssl req -new -newkey rsa:2048 -nodes -subj "/CN=localhost" \
    -keyout "$state/localhost.key" -out "$state/localhost.csr" 2>/dev/null
  printf 'basicConstraints=CA:FALSE\nsubjectAltName=DNS:localhost\nkeyUsage=digitalSignature,keyEncipherment\nextendedKeyUsage=serverAuth\n' > "$state/localhost.ext"
  openssl x509 -req -days 825 -in "$state/localhost.csr" -CA "$state/ca.crt" -CAkey "$state/ca.key" \
    -CAcreateserial -extfile "$state/localhost.ext" -out "$state/localhost.crt" 2>/dev/null
fi
trusted=/usr/local/share/ca-certificates/priviro-ark-ca.crt
if ! cmp -s "$state/ca.crt" "$trusted"; then
  cp "$state/ca.crt" "$trusted"
  update-ca-certificates >/dev/null 2>&1
fi

answers() { curl -s -o /dev/null -m 2 "https://localhost:$port/api/v3/ping"; }
if answers; then
  echo running
  exit 0
fi
nohup python3 "$here/ark_service.py" --port "$port" --cert "$state/localhost.crt" --key "$state/localhost.key" \
  --media "$state/media-$port" --video-seconds "${ARK_VIDEO_SECONDS:-3}" \
  </dev/null >"$state/service-$port.log" 2>&1 &
pid=$!
echo "$pid" > "$state/service-$port.pid"
for _ in $(seq 50); do
  if answers; then
    echo "started $pid"
    exit 0
  fi
  kill -0 "$pid" 2>/dev/null || break
  sleep 0.2
done
cat "$state/service-$port.log" >&2
exit 1
