#!/usr/bin/env python3
"""Stand-in for the licence API that LicenseService calls (GER_VIN_LICENSE_API=http://127.0.0.1:PORT).

POST /license/activate, /license/validate and /license/deactivate each answer
{"valid": false, "reason": ...}: this stand-in always refuses.
Usage: license_server.py PORT
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

PATHS = ("/license/activate", "/license/validate", "/license/deactivate")


class Handler(BaseHTTPRequestHandler):
    def read_body(self):
        if self.headers.get("Transfer-Encoding", "").lower() != "chunked":
            return self.rfile.read(int(self.headers.get("Content-Length", 0)))
        body = b""
        while size := int(self.rfile.readline().split(b";")[0], 16):
            body += self.rfile.read(size)
            self.rfile.readline()
        self.rfile.readline()
        return body

    def do_POST(self):
        self.read_body()
        if self.path not in PATHS:
            self.send_error(404)
            return
        body = json.dumps({"valid": False, "reason": "license_invalid"}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
