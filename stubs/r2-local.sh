#!/usr/bin/env bash
# Stand-in for Cloudflare R2: starts moto_server, an S3-compatible server, over HTTPS on a free
# 127.0.0.1 port with a fresh self-signed certificate, waits until it answers, and prints the
# settings to export and a line that stops it. Use: eval "$(stubs/r2-local.sh)"
# The AWS SDK trusts only AWS_CA_BUNDLE when that is set, so it names the certificate too.
set -euo pipefail

if ! command -v moto_server >/dev/null 2>&1; then
    echo "r2-local.sh: moto_server is missing (pip install 'moto[server]')" >&2
    exit 1
fi

dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/CN=127.0.0.1" \
    -addext "subjectAltName=IP:127.0.0.1" -keyout "$dir/key.pem" -out "$dir/cert.pem" >/dev/null 2>&1
port=$(python3 -c 'import socket; s=socket.socket(); s.bind(("127.0.0.1", 0)); print(s.getsockname()[1])')

moto_server -H 127.0.0.1 -p "$port" -c "$dir/cert.pem" -k "$dir/key.pem" >"$dir/server.log" 2>&1 </dev/null &
pid=$!

for _ in $(seq 1 100); do
    if curl -s -o /dev/null --cacert "$dir/cert.pem" "https://127.0.0.1:$port/"; then
        echo "export AWS_ENDPOINT_URL_S3=https://127.0.0.1:$port SSL_CERT_FILE=$dir/cert.pem AWS_CA_BUNDLE=$dir/cert.pem R2_LOCAL_PID=$pid"
        echo "# stop it with: kill $pid"
        exit 0
    fi
    if ! kill -0 "$pid" 2>/dev/null; then
        break
    fi
    sleep 0.2
done

echo "r2-local.sh: moto_server did not answer on port $port" >&2
cat "$dir/server.log" >&2
kill "$pid" 2>/dev/null || true
exit 1
