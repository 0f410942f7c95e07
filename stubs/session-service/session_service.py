#!/usr/bin/env python3
"""Stand-in for the sign-in session service that the management program asks (TCP 2312).

It reads one JSON request {"Cookie": "<token>"}, answers {"LoggedIn": true, "Name": .., "Groups": [..]}
for a token listed in the sessions file and {"LoggedIn": false} for any other, then closes the
connection. Usage: session_service.py [sessions.json] [port]
"""
import json
import os
import socketserver
import sys

HERE = os.path.dirname(os.path.abspath(__file__))
SESSIONS = sys.argv[1] if len(sys.argv) > 1 else os.path.join(HERE, "sessions.json")
PORT = int(sys.argv[2]) if len(sys.argv) > 2 else 2312


class Handler(socketserver.BaseRequestHandler):
    def handle(self):
        data = b""
        request = None
        while request is None:
            chunk = self.request.recv(1024)
            if not chunk:
                return
            data += chunk
            try:
                request = json.loads(data.decode("utf-8"))
            except ValueError:
                continue
        with open(SESSIONS, encoding="utf-8") as f:
            session = json.load(f).get(request.get("Cookie"))
        answer = {"LoggedIn": True, "Name": session["Name"], "Groups": session["Groups"]} if session else {"LoggedIn": False}
        self.request.sendall(json.dumps(answer).encode("utf-8"))


class Server(socketserver.ThreadingTCPServer):
    allow_reuse_address = True
    daemon_threads = True


if __name__ == "__main__":
    with Server(("127.0.0.1", PORT), Handler) as server:
        server.serve_forever()
