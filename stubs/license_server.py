#!/usr/bin/env python3
"""Stand-in for the licence server: answers every request with HTTP 403, so no sign-in, key or
lease is ever granted. Usage: license_server.py [port] (binds 127.0.0.1, default 8787)."""
import http.server
import sys


class Refuse(http.server.BaseHTTPRequestHandler):
    def refuse(self):
        length = int(self.headers.get('Content-Length') or 0)
        self.rfile.read(length)
        body = b'{"error":"This server grants no licenses."}'
        self.send_response(403)
        self.send_header('Content-Type', 'application/json')
        self.send_header('Content-Length', str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    do_GET = do_POST = do_PUT = do_DELETE = refuse


http.server.ThreadingHTTPServer(('127.0.0.1', int(sys.argv[1]) if len(sys.argv) > 1 else 8787), Refuse).serve_forever()
