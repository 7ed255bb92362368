#!/usr/bin/env python3
"""Core stand-in: NOT Core, and it registers nothing.

Core, the licence and registration server Batch Billing enrols with and checks in to, cannot be had
here. This small server answers the calls the App's clients make the way Core answers callers it
does not know, so Setup, check-in and batch reporting can be run against something:

  POST /api/batchbilling/enroll   400  "That setup code is not known."   (EnrollmentClient.EnrollAsync)
  POST /api/batchbilling/claim    401  (the bearer token is not one it issued; ClaimAsync)
  POST /api/batchbilling/checkin  401  (CheckInClient: no token was ever issued for it)
  POST /api/batchbilling/batches  401  (CheckInClient's batch reporting)
  POST /connect/token             400  {"error": "invalid_client"}   (the token request)
  anything else                   404

It never enrols anything and issues no token. Listens on loopback only:

    python3 stubs/core/core_standin.py [PORT]        (default 5080)
"""
import json
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer

REFUSALS = {
    "/api/batchbilling/enroll": (400, "That setup code is not known."),
    "/api/batchbilling/claim": (401, "Sign in to Core first."),
    "/api/batchbilling/checkin": (401, "This installation is not known to Core."),
    "/api/batchbilling/batches": (401, "This installation is not known to Core."),
    "/connect/token": (400, {"error": "invalid_client", "error_description": "Unknown client."}),
}


class Refuse(BaseHTTPRequestHandler):
    def refuse(self):
        # The request body is read and dropped so the client is not cut off mid-send.
        length = int(self.headers.get("Content-Length") or 0)
        if length:
            self.rfile.read(length)
        path = self.path.split("?", 1)[0].rstrip("/")
        status, body = REFUSALS.get(path, (404, "Not found."))
        data = json.dumps(body).encode()
        self.send_response(status)
        if status == 401:
            self.send_header("WWW-Authenticate", "Bearer")
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    do_POST = do_GET = do_PUT = refuse


if __name__ == "__main__":
    port = int(sys.argv[1]) if len(sys.argv) > 1 else 5080
    print(f"Core stand-in (refuses everything) on http://127.0.0.1:{port}", flush=True)
    HTTPServer(("127.0.0.1", port), Refuse).serve_forever()
