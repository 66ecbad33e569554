# STAND-IN for the Mask DINO sidecar modules/beltador_maskdino/main.py (outside this repository).
# It answers the only call the server makes to it: GET /api/v1/is_running on BELTADOR_MASKDINO_PORT.
# No model runs here. Python 3 standard library only. The SAM stand-in serves through it too.
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        known = self.path.split("?")[0] == "/api/v1/is_running"
        body = b"true" if known else b'{"Error": "Unknown route"}'
        self.send_response(200 if known else 404)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)


def serve(port_variable, default_port):
    if sys.argv[1:2] in (["server"], ["server_debug"]):
        HTTPServer(("127.0.0.1", int(os.environ.get(port_variable, default_port))), Handler).serve_forever()


if __name__ == "__main__":
    serve("BELTADOR_MASKDINO_PORT", "8053")
