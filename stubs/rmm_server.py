#!/usr/bin/env python3
"""Stand-in for the Brinefen RMM server, which commands other machines and is not rebuilt here.

POST /devices registers a device when its installation token is one the server was started with, and answers
with fresh UUIDs (401 for any other token); GET /devices lists the registrations; any other GET serves the
Velopack update feed from the --feed folder.
Usage: python3 stubs/rmm_server.py --port 8765 --feed stubs/feed --token TOKEN [--token TOKEN ...]
"""
import argparse
import functools
import json
import uuid
from http.server import SimpleHTTPRequestHandler, ThreadingHTTPServer

registrations = []


class Handler(SimpleHTTPRequestHandler):
    def do_GET(self):
        if self.path == "/devices":
            return self.answer(200, registrations)
        super().do_GET()

    def do_POST(self):
        if self.path != "/devices":
            return self.answer(404, {"error": "no such resource"})
        device = json.loads(self.rfile.read(int(self.headers.get("Content-Length", 0))) or b"{}")
        if device.get("token") not in args.token:
            return self.answer(401, {"error": "unknown installation token"})
        created = {"uuid": str(uuid.uuid4()), "computerUuid": str(uuid.uuid4())}
        registrations.append({**device, **created})
        print(f"registered {device.get('customerName')} as device {created['uuid']}", flush=True)
        self.answer(201, created)

    def answer(self, status, body):
        payload = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        self.wfile.write(payload)


parser = argparse.ArgumentParser()
parser.add_argument("--port", type=int, required=True)
parser.add_argument("--feed", required=True)
parser.add_argument("--token", action="append", default=[])
args = parser.parse_args()
ThreadingHTTPServer(("127.0.0.1", args.port), functools.partial(Handler, directory=args.feed)).serve_forever()
