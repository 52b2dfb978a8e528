#!/usr/bin/env bash
# Stand-in for DalvaTra's release server (releases.example, updates.example, dalvatra.example):
# packs the host stand-in's build output into a package zip, writes release.json, maps the three
# names to 127.0.0.1, trusts its own self-signed certificate and serves both over HTTPS on port 443.
# Manual runs only, as root: stubs/release-server.sh <version> [build]
set -euo pipefail
version=${1:?usage: stubs/release-server.sh <version> [build]}
build=${2:-1}
here=$(cd "$(dirname "$0")" && pwd)
out=$here/Host/bin/Debug/net10.0
site=${RELEASE_SITE:-/tmp/dalvatra-release}
www=$site/www
mkdir -p "$www/downloads"
python3 - "$out" "$www/downloads/DalvaTra-$version.zip" <<'PY'
import os, sys, zipfile
out, target = sys.argv[1], sys.argv[2]
with zipfile.ZipFile(target, "w", zipfile.ZIP_DEFLATED) as z:
    for name in ("User.DalvaTra.dll", "DalvaTra.Updater.exe"):
        z.write(os.path.join(out, name), name)
    for name in sorted(os.listdir(os.path.join(out, "DalvaTra"))):
        if name.endswith((".html", ".js")) or name == "defaults.json":
            z.write(os.path.join(out, "DalvaTra", name), "DalvaTra/" + name)
    z.writestr("DashTemplates/DalvaTra - Wheel/DalvaTra - Wheel.djson", "")
PY
zip=$www/downloads/DalvaTra-$version.zip
printf '{"version":"%s","build":%s,"bytes":%s,"sha256":"%s"}\n' "$version" "$build" "$(stat -c %s "$zip")" "$(sha256sum "$zip" | cut -d' ' -f1)" > "$www/release.json"
names="releases.example updates.example dalvatra.example"
grep -q "dalvatra.example" /etc/hosts || echo "127.0.0.1 $names" >> /etc/hosts
if [ ! -f "$site/cert.pem" ]; then
  openssl req -x509 -newkey rsa:2048 -nodes -days 30 -subj /CN=releases.example \
    -addext "subjectAltName=DNS:releases.example,DNS:updates.example,DNS:dalvatra.example" \
    -keyout "$site/key.pem" -out "$site/cert.pem" 2>/dev/null
  cp "$site/cert.pem" /usr/local/share/ca-certificates/dalvatra-release.crt
  update-ca-certificates >/dev/null
fi
cat "$www/release.json"
cd "$www"
exec python3 -c '
import http.server, ssl
server = http.server.ThreadingHTTPServer(("127.0.0.1", 443), http.server.SimpleHTTPRequestHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain("../cert.pem", "../key.pem")
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()'
