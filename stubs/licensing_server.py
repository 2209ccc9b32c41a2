#!/usr/bin/env python3
"""A stand-in for the licensing server, which always refuses: it answers every licence of the account as
unallocated and refuses every allocation. It serves on 127.0.0.1 the routes that the program calls.

Usage: licensing_server.py PORT LICENCES_JSON   (a file of {"data": [licence records]})
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import unquote

with open(sys.argv[2], encoding="utf-8") as f:
    LICENCES = json.load(f)["data"]


class Handler(BaseHTTPRequestHandler):
    def answer(self, status, body):
        data = json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        parts = [unquote(p) for p in self.path.split("/")]
        if self.path == "/api/status":
            self.answer(200, {"status": "running"})
        elif self.path.startswith("/api/cwi/cwa-autoallocation/"):
            self.answer(200, {"data": []})
        elif len(parts) == 6 and parts[3] == "merged-licencesinfo" and parts[4] in ("lock", "auth"):
            field = "lockingCode" if parts[4] == "lock" else "authorisationCode"
            self.answer(200, {"data": [dict(l, isAllocated=False) for l in LICENCES if l.get(field) == parts[5]]})
        else:
            self.answer(404, {"message": "Not found"})

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0)).decode()
        if self.path == "/api/lockCodes":
            print("usage report: " + body, file=sys.stderr, flush=True)
            self.answer(200, {"message": "Saved"})
        elif self.path.startswith(("/api/cwi/upsertCwaAllocatedUserlicences/", "/api/cwi/upsertcwaAutoAllocation/")):
            self.answer(403, {"message": "Allocation refused"})
        else:
            self.answer(404, {"message": "Not found"})


if __name__ == "__main__":
    ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
