#!/usr/bin/env python3
# Stand-in for the servers Nova calls: Discord (API, gateway, CDN) behind an ISP's DPI that resets
# the connection unless the running bypass tool uses the right argument, an ISP lookup and an update feed.

import argparse
import json
import os
import signal
import socket
import struct
import sys
import urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


def parse_args():
    p = argparse.ArgumentParser(description=__doc__)
    p.add_argument("--port", type=int, default=8765)
    p.add_argument("--isp", default="Yerel Test ISS")
    p.add_argument("--open", default="-9", help="bypass argument that opens Discord fully")
    p.add_argument("--api", default=None, help="bypass argument that opens the Discord API alone")
    p.add_argument("--updates", default=None, help="folder served under /updates/")
    p.add_argument("--state", default=os.environ.get("STUB_STATE") or "/tmp/nova-stubs")
    # A value that starts with "-" (as bypass arguments do) is taken as the value, not an option.
    argv, rest = [], sys.argv[1:]
    while rest:
        word = rest.pop(0)
        if word in ("--open", "--api") and rest:
            word += "=" + rest.pop(0)
        argv.append(word)
    return p.parse_args(argv)


def alive(pid):
    # A zombie keeps its /proc entry until it is reaped, but is not running any more.
    try:
        with open("/proc/%d/stat" % pid) as f:
            return f.read().rsplit(")", 1)[1].split()[0] != "Z"
    except OSError:
        return False


def running_bypass_args(state):
    """The argument line of the running bypass tool, or None when none runs."""
    try:
        with open(os.path.join(state, "goodbyedpi.args")) as f:
            lines = f.read().splitlines()
        pid = int(lines[0].strip())
    except (OSError, ValueError, IndexError):
        return None
    if not alive(pid):
        return None
    return lines[1] if len(lines) > 1 else ""


def carries(args, arg):
    return arg is not None and args is not None and (" " + arg + " ") in (" " + args + " ")


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.0"
    config = None

    def log_message(self, fmt, *args):
        sys.stderr.write("%s %s\n" % (self.address_string(), fmt % args))

    def answer(self, code, body, content_type="text/plain; charset=utf-8"):
        if isinstance(body, str):
            body = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(body)))
        self.send_header("Connection", "close")
        self.end_headers()
        self.wfile.write(body)
        self.close_connection = True

    def answer_json(self, obj):
        self.answer(200, json.dumps(obj), "application/json")

    def not_found(self):
        self.answer(404, "not found\n")

    def reset(self):
        # What a DPI box does: the request was read, then the connection is torn down with a
        # TCP reset (linger on, timeout 0) and no answer at all.
        self.log_message('"%s" reset', self.requestline)
        self.close_connection = True
        self.connection.setsockopt(socket.SOL_SOCKET, socket.SO_LINGER, struct.pack("ii", 1, 0))
        self.rfile.close()
        self.connection.close()

    def do_GET(self):
        cfg = self.config
        path = urllib.parse.urlsplit(self.path).path
        if path.startswith("/api/"):
            args = running_bypass_args(cfg.state)
            if carries(args, cfg.open) or carries(args, cfg.api):
                self.answer_json({"url": "wss://gateway.discord.gg"})
            else:
                self.reset()
        elif path.startswith("/gateway") or path.startswith("/cdn/"):
            if carries(running_bypass_args(cfg.state), cfg.open):
                self.answer(200, "discord %s ok\n" % path.strip("/").split("/")[0])
            else:
                self.reset()
        elif path == "/isp":
            self.answer_json({"isp": cfg.isp})
        elif path.startswith("/updates/"):
            self.serve_update(urllib.parse.unquote(path[len("/updates/"):]))
        else:
            self.not_found()

    def serve_update(self, name):
        folder = self.config.updates
        if not folder or not name or name != os.path.basename(name) or name in (".", ".."):
            return self.not_found()
        try:
            with open(os.path.join(folder, name), "rb") as f:
                data = f.read()
        except OSError:
            return self.not_found()
        kind = "application/json" if name.lower().endswith(".json") else "application/octet-stream"
        self.answer(200, data, kind)


class Server(ThreadingHTTPServer):
    daemon_threads = True

    def shutdown_request(self, request):
        # A reset connection is already closed; shutting it down first would send a FIN.
        if request.fileno() == -1:
            return
        super().shutdown_request(request)


def main():
    cfg = parse_args()
    os.makedirs(cfg.state, exist_ok=True)
    Handler.config = cfg
    server = Server(("127.0.0.1", cfg.port), Handler)

    def on_term(signum, frame):
        raise SystemExit(0)

    signal.signal(signal.SIGTERM, on_term)
    print("listening on 127.0.0.1:%d" % server.server_address[1], flush=True)
    try:
        server.serve_forever()
    finally:
        server.server_close()


if __name__ == "__main__":
    main()
