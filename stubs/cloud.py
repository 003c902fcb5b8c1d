#!/usr/bin/env python3
"""Stand-in for the agent's cloud service, for runs and tests on this machine.

python3 stubs/cloud.py [--port 8780] [--dir D]
  GET  /config           serves D/config.json
  GET  /authenticate     answers {"controlLevel": <first line of D/control, else NONE>}
  POST /upload?name=N    stores the body as D/uploads/N
"""
import argparse, json, os
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, default=8780)
parser.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "cloud"))
args = parser.parse_args()


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        self.send_response(status)
        self.send_header("Content-Length", str(len(body)))
        self.end_headers()
        self.wfile.write(body)

    def do_GET(self):
        path = urlparse(self.path).path
        if path == "/config":
            try:
                with open(os.path.join(args.dir, "config.json"), "rb") as f:
                    return self.answer(200, f.read())
            except OSError:
                return self.answer(404, b"no config")
        if path == "/authenticate":
            level = "NONE"
            try:
                with open(os.path.join(args.dir, "control")) as f:
                    level = f.readline().strip() or level
            except OSError:
                pass
            return self.answer(200, json.dumps({"controlLevel": level}).encode())
        self.answer(404, b"not found")

    def do_POST(self):
        url = urlparse(self.path)
        name = os.path.basename(parse_qs(url.query).get("name", [""])[0])
        if url.path != "/upload" or not name:
            return self.answer(400, b"bad upload")
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        os.makedirs(os.path.join(args.dir, "uploads"), exist_ok=True)
        with open(os.path.join(args.dir, "uploads", name), "wb") as f:
            f.write(body)
        self.answer(200, b"stored")


ThreadingHTTPServer(("127.0.0.1", args.port), Handler).serve_forever()
