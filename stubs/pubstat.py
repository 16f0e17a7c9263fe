#!/usr/bin/env python3
"""Stand-in for the game's stats web service (pubstat), which can't be had here.

An HTTP server on 127.0.0.1 at the port given on the command line. action=wr with a
non-empty idk answers the world records of wr.txt beside this file, one a line:
id track car split1 split2 split3 laptime flags racername (times in ms).
A missing or empty idk answers an error line.
"""
import os
import sys
from http.server import BaseHTTPRequestHandler, HTTPServer
from urllib.parse import parse_qs, urlparse


class Handler(BaseHTTPRequestHandler):
    def do_GET(self):
        query = parse_qs(urlparse(self.path).query)
        if not query.get("idk", [""])[0]:
            body = "error: identification key missing\n"
        elif query.get("action", [""])[0] == "wr":
            with open(os.path.join(os.path.dirname(os.path.abspath(__file__)), "wr.txt")) as records:
                body = records.read()
        else:
            body = "error: unknown action\n"
        data = body.encode()
        self.send_response(200)
        self.send_header("Content-Type", "text/plain")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)


HTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
