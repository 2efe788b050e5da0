#!/usr/bin/env python3
# Log server replacement: the web log server cannot be reached here, so this accepts the entries
# that WebLogger.Logger posts (POST /LogEntry/{entry class name}, a JSON body), answers 200 and
# prints one line per entry: its name, a tab, its JSON body.
# Usage: python3 stubs/logserver.py [host:port]   (default 127.0.0.1:8777, the service's LogServer)
import sys
import threading
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


class LogEntryHandler(BaseHTTPRequestHandler):
    lock = threading.Lock()  # each entry's line goes out whole, as one write
    protocol_version = "HTTP/1.1"  # answers the client's Expect: 100-continue at once

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length", 0))).decode("utf-8")
        if not self.path.startswith("/LogEntry/"):
            self.send_error(404)
            return
        self.send_response(200)
        self.send_header("Content-Length", "0")
        self.end_headers()
        with self.lock:
            sys.stdout.write(self.path[len("/LogEntry/"):] + "\t" + body + "\n")
            sys.stdout.flush()

    def log_message(self, format, *args):
        pass


host, port = (sys.argv[1] if len(sys.argv) > 1 else "127.0.0.1:8777").rsplit(":", 1)
ThreadingHTTPServer((host, int(port)), LogEntryHandler).serve_forever()
