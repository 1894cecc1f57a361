#!/usr/bin/env bash
# Stand-in for the maker's manifest and download servers (updates.example,
# cdn.fontmirror.example, mirror.fontmirror.example), served by Debian's nginx over HTTPS on
# this machine. Run as root. Makes a local CA and a server certificate, trusts the CA for Mono,
# maps the three names to this machine in /etc/hosts (marked lines), builds manager 6.5.9 from
# this checkout, generates the served tree and starts nginx.
#   --fail-first-host   the first download host (mirror.fontmirror.example) answers 503, so the
#                       second source is used
# stop.sh undoes the hosts lines and stops nginx.
set -euo pipefail
HERE="$(cd "$(dirname "$0")" && pwd)"
REPO="$(cd "$HERE/../.." && pwd)"
RUN="$HERE/.run"
FAIL_FIRST=0
[ "${1:-}" = "--fail-first-host" ] && FAIL_FIRST=1
command -v nginx >/dev/null || { apt-get update -qq && DEBIAN_FRONTEND=noninteractive apt-get install -y -qq nginx-light openssl ca-certificates >/dev/null; }
mkdir -p "$RUN"
if [ ! -f "$RUN/ca.crt" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 365 -subj "/CN=BRIBETRO update stand-in CA" \
    -keyout "$RUN/ca.key" -out "$RUN/ca.crt" 2>/dev/null
  openssl req -newkey rsa:2048 -nodes -subj "/CN=updates.example" -keyout "$RUN/server.key" -out "$RUN/server.csr" 2>/dev/null
  printf 'subjectAltName=DNS:updates.example,DNS:cdn.fontmirror.example,DNS:mirror.fontmirror.example\n' > "$RUN/san.ext"
  openssl x509 -req -in "$RUN/server.csr" -CA "$RUN/ca.crt" -CAkey "$RUN/ca.key" -CAcreateserial -days 365 \
    -extfile "$RUN/san.ext" -out "$RUN/server.crt" 2>/dev/null
fi
cp "$RUN/ca.crt" /usr/local/share/ca-certificates/bribetro-update-standin.crt
update-ca-certificates >/dev/null 2>&1
command -v cert-sync >/dev/null && cert-sync --quiet /etc/ssl/certs/ca-certificates.crt || true
sed -i '/# bribetro-update-standin$/d' /etc/hosts
echo "127.0.0.1 updates.example cdn.fontmirror.example mirror.fontmirror.example # bribetro-update-standin" >> /etc/hosts
dotnet build "$REPO/src/Manager.csproj" -nologo -v q -c Release -p:Version=6.5.9 -o "$RUN/manager-6.5.9" >/dev/null
python3 "$HERE/generate.py" "$RUN/site" "$RUN/manager-6.5.9/Manager.exe"
MIRROR="root $RUN/site/cdn;"
[ "$FAIL_FIRST" = 1 ] && MIRROR="return 503;"
cat > "$RUN/nginx.conf" <<CONF
worker_processes 1;
pid $RUN/nginx.pid;
error_log $RUN/error.log;
events { worker_connections 64; }
http {
  access_log $RUN/access.log;
  default_type application/octet-stream;
  types { application/json json; }
  gzip off;
  etag on;
  ssl_certificate $RUN/server.crt;
  ssl_certificate_key $RUN/server.key;
  server { listen 443 ssl; server_name updates.example; root $RUN/site/updates; }
  server { listen 443 ssl; server_name cdn.fontmirror.example; root $RUN/site/cdn; }
  server { listen 443 ssl; server_name mirror.fontmirror.example; location / { $MIRROR } }
}
CONF
[ -f "$RUN/nginx.pid" ] && nginx -c "$RUN/nginx.conf" -s stop 2>/dev/null && sleep 1 || true
nginx -c "$RUN/nginx.conf"
echo "update-server stand-in running (first host failing: $FAIL_FIRST)"
