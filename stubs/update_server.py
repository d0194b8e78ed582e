#!/usr/bin/env python3
"""Stand-in for the update feed that UpdateService reads
(M_TRANSPARENT_UPDATE_MANIFEST=https://localhost:PORT/latest.json), over HTTPS.

/latest.json is computed from the package zip and the version given; the zip is served under its own name.
Usage: update_server.py CERT KEY PORT PACKAGE.zip VERSION
"""
import hashlib
import json
import os
import ssl
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

cert, key, port, package, version = sys.argv[1:6]
name = os.path.basename(package)
with open(package, "rb") as file:
    data = file.read()
manifest = json.dumps({
    "version": version,
    "url": f"https://localhost:{port}/{name}",
    "sha256": hashlib.sha256(data).hexdigest(),
    "size": len(data),
    "notes": f"M_Transparent {version}",
}).encode()


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        body = {"/latest.json": manifest, "/" + name: data}.get(self.path)
        if body is None:
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


server = HTTPServer(("127.0.0.1", int(port)), Handler)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
