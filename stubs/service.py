#!/usr/bin/env python3
"""Stand-in for the shop's service that the program reports to (ServiceAgent), for the tests and
for runs by hand.

Not the real service: it keeps each JSON document PUT to a path in memory and gives it back on GET
of the same path.
  python3 stubs/service.py --port 8081
"""
import argparse
import json
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

DOCUMENTS = {}


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"  # keeps connections open, as HttpClient expects

    def do_PUT(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        try:
            json.loads(body)
        except ValueError:
            return self.answer(400, b'{"error": "the body is not JSON"}')
        DOCUMENTS[self.path] = body
        self.answer(200, body)

    def do_GET(self):
        if self.path in DOCUMENTS:
            return self.answer(200, DOCUMENTS[self.path])
        self.answer(404, b'{"error": "not found"}')

    def answer(self, status, data):
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


if __name__ == "__main__":
    parser = argparse.ArgumentParser(description="Stand-in for the shop's service.")
    parser.add_argument("--port", type=int, required=True)
    port = parser.parse_args().port
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    print(f"Service stand-in listening on http://127.0.0.1:{port}/", flush=True)
    server.serve_forever()
