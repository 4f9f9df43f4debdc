#!/usr/bin/env bash
# Stand-in for the BriteVan portal server, which can't be had here: serves the static pages in
# pages/ over https on 127.0.0.1:8443 until it is stopped; unknown paths answer 404. Each start makes
# a self-signed certificate for localhost and adds it to Mono's trust store; its subject is new each
# time, because cert-sync drops a certificate whose subject it already holds.
set -euo pipefail
dir=$(mktemp -d)
openssl req -x509 -newkey rsa:2048 -nodes -days 2 -subj "/O=${dir##*/}/CN=localhost" -addext subjectAltName=DNS:localhost \
    -keyout "$dir/key.pem" -out "$dir/cert.pem" 2>/dev/null
cert-sync --user "$dir/cert.pem" >/dev/null
cd "$(dirname "$0")/pages"
exec python3 -c '
import http.server, ssl, sys
server = http.server.ThreadingHTTPServer(("127.0.0.1", 8443), http.server.SimpleHTTPRequestHandler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()' "$dir/cert.pem" "$dir/key.pem"
