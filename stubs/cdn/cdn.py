#!/usr/bin/env python3
"""Stand-in for the game's CDN, reached by the launcher as its proxy (http_proxy).

Usage: cdn.py PORT [ROOT]. It listens on 127.0.0.1:PORT (0 picks a free port) and prints the port.
A proxy-form request, GET http://host/path?query, gets the file ROOT/host/path (the query is
ignored); anything else gets 404. ROOT is this folder unless given.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote, urlsplit

ROOT = sys.argv[2] if len(sys.argv) > 2 else os.path.dirname(os.path.abspath(__file__))


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        url = urlsplit(self.path)
        path = os.path.join(ROOT, url.hostname or "", unquote(url.path).lstrip("/"))
        if not url.hostname or not os.path.isfile(path):
            self.send_error(404)
            return
        with open(path, "rb") as f:
            data = f.read()
        self.send_response(200)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


server = ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler)
print(server.server_address[1], flush=True)
server.serve_forever()
