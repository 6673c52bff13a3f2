#!/usr/bin/env python3
"""Stand-in for the Wave video server: HTTPS on localhost:7001, no sign-in.

Answers only the calls that WaveCommunicator.WaveEventHandler makes and prints a
line for each bookmark, event and rule it takes.
Usage: wave_stub.py CERT.pem KEY.pem"""
import json, os, ssl, sys
from http.server import HTTPServer, BaseHTTPRequestHandler
from urllib.parse import urlsplit, parse_qs

with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "cameras.json")) as f:
    cameras = json.load(f)


class Wave(BaseHTTPRequestHandler):
    def answer(self, body):
        data = json.dumps(body).encode()
        self.send_response(200)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        query = {k: v[0] for k, v in parse_qs(url.query, keep_blank_values=True).items()}
        if url.path == "/ec2/getCamerasEx":
            self.answer(cameras)
        elif url.path == "/ec2/getMediaServersEx":
            self.answer([{"id": "{0d3f5a8e-7a42-4c1b-9e0f-3b6c7d8e9f10}", "name": "wave-stand-in", "version": "5.1.0.37133"}])
        elif url.path == "/ec2/bookmarks/add":
            if query.get("cameraId") not in [c["id"] for c in cameras]:
                self.answer({"error": "2", "errorString": "No camera " + query.get("cameraId", "")})
                return
            print("bookmark", json.dumps(query), flush=True)
            self.answer({"error": "0"})
        elif url.path == "/api/createEvent":
            print("event", json.dumps(query), flush=True)
            self.answer({"error": "0"})
        else:
            self.send_error(404)

    def do_POST(self):
        if urlsplit(self.path).path != "/ec2/saveEventRule":
            self.send_error(404)
            return
        rule = json.loads(self.rfile.read(int(self.headers["Content-Length"])))
        print("rule", json.dumps(rule), flush=True)
        self.answer({})

    def log_message(self, format, *args):
        pass


server = HTTPServer(("localhost", 7001), Wave)
context = ssl.SSLContext(ssl.PROTOCOL_TLS_SERVER)
context.load_cert_chain(sys.argv[1], sys.argv[2])
server.socket = context.wrap_socket(server.socket, server_side=True)
server.serve_forever()
