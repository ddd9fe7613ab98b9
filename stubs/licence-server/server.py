#!/usr/bin/env python3
# A stand-in for the Dorratix licence server, used on Linux/Mono: https on 127.0.0.1 that
# refuses every request (activation, trial, online check) with a reason, as JSON {"error": ...}.
# It issues no licence. Usage: server.py PORT CERT KEY PORTFILE (PORT 0 picks a free port,
# which is written to PORTFILE once the server listens).
import json
import ssl
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

REASON = "The licence server refused the request: this is a stand-in that issues no licences."


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        self.rfile.read(int(self.headers.get("Content-Length") or 0))
        body = json.dumps({"error": REASON}).encode()
        self.send_response(403)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = refuse


port, cert, key, portfile = int(sys.argv[1]), sys.argv[2], sys.argv[3], sys.argv[4]
server = ThreadingHTTPServer(("127.0.0.1", port), Refuse)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(cert, key)
server.socket = context.wrap_socket(server.socket, server_side=True)
with open(portfile, "w") as f:
    f.write(str(server.server_address[1]))
server.serve_forever()
