#!/usr/bin/env python3
"""Stand-in for the Telegram Bot API, on 127.0.0.1 only (python3, standard library).

dalnolor reaches it through KEBAB_TELEGRAM_API_BASE=http://127.0.0.1:<port>. It answers the calls
the reception, notify and overseer-notify plugins make: getMe, getUpdates (long poll), getFile,
the file download under /file/bot<token>/, sendMessage and sendPhoto. Any token is accepted
except one starting with "bad", which gets the API's 401 error shape.

Control routes for tests and manual runs:
  POST /_stub/updates  {"text", "chatId"?, "username"?, "photoBase64"?}  queue an incoming message
  GET  /_stub/sent                                                        messages the bots sent
Usage: server.py [--port N]   (prints "listening <port>" once ready; port 0 picks a free one)
"""
import base64
import json
import sys
import threading
import time
import uuid
from email.parser import BytesParser
from email.policy import default as email_policy
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer
from urllib.parse import parse_qs, urlparse

lock = threading.Condition()
updates = []        # queued updates, each with its update_id
sent = []           # sendMessage / sendPhoto calls received
files = {}          # file_id -> (file_path, bytes)
next_update_id = [1]


def queue_update(body):
    chat_id = int(body.get("chatId", 1001))
    message = {
        "message_id": next_update_id[0],
        "date": int(time.time()),
        "chat": {"id": chat_id, "type": "private"},
        "from": {"id": chat_id, "is_bot": False, "username": body.get("username", "visitor"),
                 "first_name": body.get("firstName", "Visitor")},
    }
    if body.get("photoBase64"):
        file_id = uuid.uuid4().hex
        files[file_id] = ("photos/" + file_id + ".jpg", base64.b64decode(body["photoBase64"]))
        message["photo"] = [{"file_id": file_id, "width": 1, "height": 1}]
        if body.get("text"):
            message["caption"] = body["text"]
    else:
        message["text"] = body.get("text", "")
    with lock:
        update = {"update_id": next_update_id[0], "message": message}
        next_update_id[0] += 1
        updates.append(update)
        lock.notify_all()
    return update


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, fmt, *args):
        pass

    def reply(self, status, payload, content_type="application/json"):
        data = payload if isinstance(payload, bytes) else json.dumps(payload).encode()
        self.send_response(status)
        self.send_header("Content-Type", content_type)
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def body(self):
        length = int(self.headers.get("Content-Length") or 0)
        return self.rfile.read(length) if length else b""

    def bot_call(self):
        """(token, method) for /bot<token>/<method>; else None, with the 404 or 401 already sent."""
        parts = urlparse(self.path).path.split("/")
        if len(parts) != 3 or not parts[1].startswith("bot"):
            self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})
            return None
        if parts[1][3:].startswith("bad"):
            self.reply(401, {"ok": False, "error_code": 401, "description": "Unauthorized"})
            return None
        return parts[1][3:], parts[2]

    def do_GET(self):
        url = urlparse(self.path)
        query = parse_qs(url.query)
        if url.path == "/_stub/sent":
            with lock:
                return self.reply(200, {"ok": True, "sent": list(sent)})
        if url.path.startswith("/file/bot"):
            rel = url.path.split("/", 3)[3] if url.path.count("/") >= 3 else ""
            for path, data in files.values():
                if path == rel:
                    return self.reply(200, data, "application/octet-stream")
            return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found"})
        call = self.bot_call()
        if call is None:
            return
        token, method = call
        if method == "getMe":
            return self.reply(200, {"ok": True, "result": {"id": 4242, "is_bot": True, "first_name": "Stub", "username": "stub_bot"}})
        if method == "getUpdates":
            offset = int(query.get("offset", ["0"])[0])
            timeout = min(int(query.get("timeout", ["0"])[0]), 25)
            deadline = time.time() + timeout
            with lock:
                while True:
                    pending = [u for u in updates if u["update_id"] >= offset]
                    remaining = deadline - time.time()
                    if pending or remaining <= 0:
                        break
                    lock.wait(remaining)
                updates[:] = [u for u in updates if u["update_id"] >= offset]
            return self.reply(200, {"ok": True, "result": pending})
        if method == "getFile":
            file_id = query.get("file_id", [""])[0]
            if file_id not in files:
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: invalid file_id"})
            return self.reply(200, {"ok": True, "result": {"file_id": file_id, "file_path": files[file_id][0]}})
        return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found: method not found"})

    def do_POST(self):
        url = urlparse(self.path)
        raw = self.body()
        if url.path == "/_stub/updates":
            return self.reply(200, {"ok": True, "update": queue_update(json.loads(raw or b"{}"))})
        call = self.bot_call()
        if call is None:
            return
        token, method = call
        if method == "sendMessage":
            body = json.loads(raw or b"{}")
            if not body.get("chat_id") or not body.get("text"):
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: chat_id and text are required"})
            record = {"method": method, "token": token, "chat_id": str(body["chat_id"]), "text": body["text"],
                      "parse_mode": body.get("parse_mode", "")}
        elif method == "sendPhoto":
            msg = BytesParser(policy=email_policy).parsebytes(
                b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n" + raw)
            fields = {}
            for part in msg.iter_parts():
                name = part.get_param("name", header="content-disposition")
                fields[name] = part.get_payload(decode=True)
            if not fields.get("chat_id") or not fields.get("photo"):
                return self.reply(400, {"ok": False, "error_code": 400, "description": "Bad Request: chat_id and photo are required"})
            record = {"method": method, "token": token, "chat_id": fields["chat_id"].decode(),
                      "text": (fields.get("caption") or b"").decode(), "photoBytes": len(fields["photo"])}
        else:
            return self.reply(404, {"ok": False, "error_code": 404, "description": "Not Found: method not found"})
        with lock:
            sent.append(record)
            message_id = len(sent)
        return self.reply(200, {"ok": True, "result": {"message_id": message_id, "chat": {"id": record["chat_id"]}}})


def main():
    port = 0
    if "--port" in sys.argv:
        port = int(sys.argv[sys.argv.index("--port") + 1])
    server = ThreadingHTTPServer(("127.0.0.1", port), Handler)
    server.daemon_threads = True
    print("listening", server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
