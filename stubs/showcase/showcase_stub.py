#!/usr/bin/env python3
"""Stand-in for the elvitia Showcase service that ShowcasePlugin talks to (showcase.json ApiBase
and EdgeWs point here).

  POST /api/auth/login {email, password}  -> 200 and a session cookie when the password is the
                                             one given with --password, else 401
  POST /api/showcase {name}               -> {host, edgeToken} for a logged-in session, else 401
  GET  /showcase/ws?role=edge&token=T     -> WebSocket for the edge: takes "bind" frames, answers
                                             "ping" with "pong", and carries the frames below
  any other request whose Host is a registered showcase host is the public side: it is sent to
  the bound edge as an http_req frame (body base64) and answered with the edge's http_res; a
  WebSocket upgrade there becomes ws_open, its messages ws_msg both ways, and either end's close
  ws_close.
Usage: python3 showcase_stub.py --port N [--password PW] [--domain showcase.localhost]
"""
import argparse
import base64
import hashlib
import json
import struct
import sys
import threading
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import urlparse, parse_qs

WS_GUID = "258EAFA5-E914-47DA-95CA-C5AB0DC85B11"


def write_frame(wfile, lock, opcode, data):
    header = bytearray([0x80 | opcode])
    if len(data) < 126:
        header.append(len(data))
    elif len(data) < 65536:
        header.append(126)
        header += struct.pack(">H", len(data))
    else:
        header.append(127)
        header += struct.pack(">Q", len(data))
    with lock:
        wfile.write(bytes(header) + data)
        wfile.flush()


def read_frame(rfile):
    head = rfile.read(2)
    if len(head) < 2:
        return None, None
    opcode = head[0] & 0x0F
    length = head[1] & 0x7F
    if length == 126:
        length = struct.unpack(">H", rfile.read(2))[0]
    elif length == 127:
        length = struct.unpack(">Q", rfile.read(8))[0]
    mask = rfile.read(4) if head[1] & 0x80 else b"\0\0\0\0"
    payload = bytearray(rfile.read(length))
    for i in range(len(payload)):
        payload[i] ^= mask[i % 4]
    return opcode, bytes(payload)


class Socket:
    """One accepted WebSocket (the edge, or a public client)."""

    def __init__(self, handler):
        self.handler = handler
        self.lock = threading.Lock()

    def send(self, opcode, data):
        write_frame(self.handler.wfile, self.lock, opcode, data)

    def send_json(self, obj):
        self.send(0x1, json.dumps(obj).encode())


class Edge(Socket):
    def __init__(self, handler):
        super().__init__(handler)
        self.pending = {}  # reqId -> (event, [http_res])
        self.conns = {}    # connId -> public client Socket


class State:
    def __init__(self, password, domain):
        self.password, self.domain = password, domain
        self.sessions = set()
        self.showcases = {}  # host -> edgeToken
        self.edges = {}      # host -> Edge
        self.lock = threading.Lock()


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    @property
    def state(self):
        return self.server.state

    def _send(self, status, body, ctype="application/json", headers=None):
        data = body if isinstance(body, bytes) else json.dumps(body).encode()
        self.send_response(status)
        self.send_header("Content-Type", ctype)
        self.send_header("Content-Length", str(len(data)))
        for k, v in (headers or {}).items():
            self.send_header(k, v)
        self.end_headers()
        self.wfile.write(data)

    def _body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def _accept_websocket(self):
        key = self.headers.get("Sec-WebSocket-Key", "")
        accept = base64.b64encode(hashlib.sha1((key + WS_GUID).encode()).digest()).decode()
        self.send_response(101)
        self.send_header("Upgrade", "websocket")
        self.send_header("Connection", "Upgrade")
        self.send_header("Sec-WebSocket-Accept", accept)
        self.end_headers()
        self.wfile.flush()
        self.close_connection = True

    def _public(self, method):
        edge = self.state.edges.get((self.headers.get("Host") or "").split(":")[0].lower())
        if edge is None:
            return False
        headers = {k: v for k, v in self.headers.items()}
        if self.headers.get("Upgrade", "").lower() == "websocket":
            self._public_websocket(edge, headers)
            return True
        req_id = uuid.uuid4().hex[:12]
        done, slot = threading.Event(), []
        edge.pending[req_id] = (done, slot)
        edge.send_json({"type": "http_req", "reqId": req_id, "method": method, "url": self.path,
                        "headers": headers, "body": base64.b64encode(self._body()).decode()})
        if not done.wait(30) or not slot:
            self._send(504, {"error": "edge did not answer"})
            return True
        res = slot[0]
        hdrs = res.get("headers") or {}
        ctype = next((v for k, v in hdrs.items() if k.lower() == "content-type"), "application/octet-stream")
        self._send(int(res.get("status") or 502), base64.b64decode(res.get("body") or ""), ctype)
        return True

    def _public_websocket(self, edge, headers):
        self._accept_websocket()
        conn_id = uuid.uuid4().hex[:12]
        client = Socket(self)
        edge.conns[conn_id] = client
        edge.send_json({"type": "ws_open", "connId": conn_id, "url": self.path, "headers": headers})
        try:
            while True:
                opcode, payload = read_frame(self.rfile)
                if opcode is None or opcode == 0x8:
                    break
                if opcode in (0x1, 0x2):
                    binary = opcode == 0x2
                    edge.send_json({"type": "ws_msg", "connId": conn_id, "binary": binary,
                                    "data": base64.b64encode(payload).decode() if binary else payload.decode()})
        finally:
            if edge.conns.pop(conn_id, None) is not None:
                edge.send_json({"type": "ws_close", "connId": conn_id})

    def do_GET(self):
        if self._public("GET"):
            return
        url = urlparse(self.path)
        if url.path == "/showcase/ws" and self.headers.get("Upgrade", "").lower() == "websocket":
            return self._edge(parse_qs(url.query))
        self._send(404, {"error": "not found"})

    def do_POST(self):
        if self._public("POST"):
            return
        path = urlparse(self.path).path
        try:
            body = json.loads(self._body() or b"{}")
        except ValueError:
            return self._send(400, {"error": "invalid json"})
        if path == "/api/auth/login":
            if not body.get("email") or body.get("password") != self.state.password:
                return self._send(401, {"error": "invalid email or password"})
            sid = uuid.uuid4().hex
            self.state.sessions.add(sid)
            return self._send(200, {"ok": True}, headers={"Set-Cookie": "session=%s; Path=/" % sid})
        if path == "/api/showcase":
            cookies = dict(c.strip().split("=", 1) for c in (self.headers.get("Cookie") or "").split(";") if "=" in c)
            if cookies.get("session") not in self.state.sessions:
                return self._send(401, {"error": "login required"})
            name = "".join(ch for ch in str(body.get("name") or "show").lower() if ch.isalnum() or ch == "-") or "show"
            host = "%s.%s" % (name, self.state.domain)
            token = uuid.uuid4().hex
            with self.state.lock:
                self.state.showcases[host] = token
            return self._send(200, {"host": host, "edgeToken": token})
        self._send(404, {"error": "not found"})

    def do_PUT(self):
        if not self._public("PUT"):
            self._send(404, {"error": "not found"})

    def do_DELETE(self):
        if not self._public("DELETE"):
            self._send(404, {"error": "not found"})

    def _edge(self, query):
        token = (query.get("token") or [""])[0]
        if (query.get("role") or [""])[0] != "edge" or token not in self.state.showcases.values():
            return self._send(403, {"error": "bad edge token"})
        self._accept_websocket()
        edge = Edge(self)
        bound = []
        try:
            while True:
                opcode, payload = read_frame(self.rfile)
                if opcode is None or opcode == 0x8:
                    break
                if opcode == 0x9:
                    edge.send(0xA, payload)
                    continue
                if opcode != 0x1:
                    continue
                msg = json.loads(payload)
                kind = msg.get("type")
                if kind == "bind":
                    host = str(msg.get("host") or "").lower()
                    if self.state.showcases.get(host) == token:
                        self.state.edges[host] = edge
                        bound.append(host)
                        print("showcase-stub: bound %s -> edge port %s" % (host, msg.get("port")), flush=True)
                elif kind == "ping":
                    edge.send_json({"type": "pong"})
                elif kind == "http_res":
                    entry = edge.pending.pop(msg.get("reqId"), None)
                    if entry:
                        entry[1].append(msg)
                        entry[0].set()
                elif kind in ("ws_msg", "ws_close"):
                    client = edge.conns.get(msg.get("connId"))
                    if client is None:
                        continue
                    if kind == "ws_close":
                        edge.conns.pop(msg.get("connId"), None)
                        client.send(0x8, b"")
                    elif msg.get("binary"):
                        client.send(0x2, base64.b64decode(msg.get("data") or ""))
                    else:
                        client.send(0x1, str(msg.get("data") or "").encode())
        finally:
            for host in bound:
                if self.state.edges.get(host) is edge:
                    del self.state.edges[host]

    def log_message(self, fmt, *args):
        sys.stderr.write("showcase-stub: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=0)
    ap.add_argument("--password", default="secret")
    ap.add_argument("--domain", default="showcase.localhost")
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.daemon_threads = True
    server.state = State(args.password, args.domain)
    print("showcase-stub listening on http://127.0.0.1:%d" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
