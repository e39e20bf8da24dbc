#!/usr/bin/env python3
"""HTTP receiver stand-in for NetMon: the webhook, Slack, Teams, Discord and SMS endpoints.

Listens on 127.0.0.1 (port 8025 unless --port is given) and records every request, whatever its
method and path, as one JSON file in the folder given by --dir (default /tmp/netmon-http-receiver):
  {"method": ..., "path": ..., "headers": {name: value}, "body": "<the body as UTF-8 text>"}
The file is complete before the answer goes out. The answer is 200 {"ok":true}, or the status
that a path starting /status/<code> asks for (/status/500/hook answers 500), so that failures can
be tested. Standard library only.
"""

import argparse
import itertools
import json
import os
import re
import threading
import time
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

STATUS_PATH = re.compile(r"^/status/(\d{3})(?:[/?]|$)")
counter = itertools.count(1)
counter_lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    folder = "/tmp/netmon-http-receiver"

    def _read_body(self):
        if "chunked" in (self.headers.get("Transfer-Encoding") or "").lower():
            body = b""
            while True:
                size = int(self.rfile.readline().split(b";")[0].strip() or b"0", 16)
                if size == 0:
                    # the trailer section ends with an empty line
                    while self.rfile.readline() not in (b"\r\n", b"\n", b""):
                        pass
                    return body
                body += self.rfile.read(size)
                self.rfile.readline()
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length > 0 else b""

    def _record(self):
        body = self._read_body()
        with counter_lock:
            n = next(counter)
        name = "%s-%06d-%06d.json" % (time.strftime("%Y%m%dT%H%M%S"), os.getpid() % 1000000, n)
        entry = {
            "method": self.command,
            "path": self.path,
            "headers": {k: v for k, v in self.headers.items()},
            "body": body.decode("utf-8", errors="replace"),
        }
        # Written under a temporary name and renamed, so a reader never sees half a file.
        temporary = os.path.join(self.folder, "." + name + ".tmp")
        with open(temporary, "w", encoding="utf-8") as f:
            json.dump(entry, f, ensure_ascii=False, indent=1)
        os.replace(temporary, os.path.join(self.folder, name))

    def _answer(self):
        self._record()
        match = STATUS_PATH.match(self.path)
        status = int(match.group(1)) if match else 200
        payload = json.dumps({"ok": 200 <= status < 300, "status": status}).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(payload)))
        self.end_headers()
        if self.command != "HEAD":
            self.wfile.write(payload)

    do_GET = do_POST = do_PUT = do_PATCH = do_DELETE = do_HEAD = do_OPTIONS = _answer

    def log_message(self, fmt, *args):
        pass


def main():
    parser = argparse.ArgumentParser(description=__doc__)
    parser.add_argument("--port", type=int, default=8025)
    parser.add_argument("--dir", default="/tmp/netmon-http-receiver")
    args = parser.parse_args()
    os.makedirs(args.dir, exist_ok=True)
    Handler.folder = args.dir
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.serve_forever()


if __name__ == "__main__":
    main()
