#!/usr/bin/env python3
# Stand-in for the vendor's licence server, for runs and tests on this machine only.
# It answers every activation with a refusal: no key is ever accepted here.
# Start: python3 stubs/license-server.py [port]   (port 0 or none = any free port; prints the URL)
# Then point the program at it: BRAVEVAN_LICENSE_SERVER=<printed URL>
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Refuse(BaseHTTPRequestHandler):
    def do_POST(self):
        length = int(self.headers.get("Content-Length") or 0)
        self.rfile.read(length)
        body = json.dumps({"ok": False, "message": "This license key is not valid."}).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def log_message(self, *args):
        pass


server = HTTPServer(("127.0.0.1", int(sys.argv[1]) if len(sys.argv) > 1 else 0), Refuse)
print("http://127.0.0.1:%d/activate" % server.server_port, flush=True)
server.serve_forever()
