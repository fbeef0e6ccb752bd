#!/usr/bin/env python3
"""Stand-in for an OpenAI-compatible chat endpoint (the overseer's ApiBaseUrl and /api/llm).

Not a language model: it answers by plain rules so the overseer and /api/llm code paths run.
  GET  /v1/models             -> {"data":[{"id": <model>}]}
  POST /v1/chat/completions   -> one choice:
    * tools offered and the last message is the user's: one tool call (the tool named in the
      user's text, else the first tool offered), arguments {}
    * last message is a tool result: a text reply quoting that result
    * a system prompt asking for STRICT JSON (the patrol verdict): a verdict object whose note is
      the last non-empty line of the TUI text it was given, and whose status / broken_type / action
      follow the patrol prompt's guidance for the first of VERDICT_RULES that the TUI text matches:
        login required (/login, please log in, not logged in, sign in) -> broken / need_login / escalate
        usage limit or rate limit                                     -> broken / usage_limit / escalate
        server busy or overloaded                                     -> broken / server_busy / send_continue
        network or connection error                                   -> broken / bad_network / send_continue
      and idle / none / none when none matches
    * otherwise: "stub reply: " + the last user text
A request without "Authorization: Bearer <key>" (when --key is given) gets 401.
Usage: python3 llm_stub.py --port N [--model NAME] [--key KEY]
"""
import argparse
import json
import re
import sys
import time
import uuid
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer


VERDICT_RULES = [
    (r"/login|please log ?in|not logged in|sign in", "broken", "need_login", "escalate"),
    (r"usage limit|rate limit", "broken", "usage_limit", "escalate"),
    (r"server (is )?busy|overloaded", "broken", "server_busy", "send_continue"),
    (r"network error|connection (error|refused|reset|lost)", "broken", "bad_network", "send_continue"),
]


def text_of(content):
    if isinstance(content, str):
        return content
    if isinstance(content, list):
        return "\n".join(p.get("text", "") for p in content if isinstance(p, dict) and p.get("type") == "text")
    return ""


def answer(body, model):
    messages = body.get("messages") or []
    tools = body.get("tools") or []
    last = messages[-1] if messages else {}
    system = text_of(messages[0].get("content")) if messages and messages[0].get("role") == "system" else ""
    if last.get("role") == "tool":
        return {"role": "assistant", "content": "tool %s returned: %s" % (last.get("name", ""), text_of(last.get("content"))[:300])}, "stop"
    user_text = text_of(last.get("content"))
    if tools and last.get("role") == "user":
        names = [t.get("function", {}).get("name", "") for t in tools]
        name = next((n for n in names if n and n in user_text), names[0])
        call = {"id": "call_" + uuid.uuid4().hex[:8], "type": "function", "function": {"name": name, "arguments": "{}"}}
        return {"role": "assistant", "content": None, "tool_calls": [call]}, "tool_calls"
    if "STRICT JSON" in system:
        tui = user_text.split("TUI text (tail):", 1)[-1]
        lines = [l.strip() for l in tui.splitlines() if l.strip()]
        note = (lines[-1] if lines else "no screen text")[:120]
        status, broken, action = next((r[1:] for r in VERDICT_RULES if re.search(r[0], tui, re.I)), ("idle", "none", "none"))
        verdict = {"status": status, "broken_type": broken, "action": action, "action_arg": "", "note": note}
        return {"role": "assistant", "content": json.dumps(verdict)}, "stop"
    return {"role": "assistant", "content": "stub reply: " + user_text}, "stop"


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def _send(self, status, obj):
        data = json.dumps(obj).encode()
        self.send_response(status)
        self.send_header("Content-Type", "application/json")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def _authorized(self):
        key = self.server.key
        if not key:
            return True
        if self.headers.get("Authorization", "") == "Bearer " + key:
            return True
        self._send(401, {"error": {"message": "invalid api key"}})
        return False

    def do_GET(self):
        if not self._authorized():
            return
        if self.path.rstrip("/").endswith("/models"):
            self._send(200, {"object": "list", "data": [{"id": self.server.model, "object": "model"}]})
        else:
            self._send(404, {"error": {"message": "not found"}})

    def do_POST(self):
        # The body is read before any answer, so a refused request leaves the kept-alive connection clean.
        raw = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        if not self._authorized():
            return
        try:
            body = json.loads(raw or b"{}")
        except ValueError:
            self._send(400, {"error": {"message": "invalid json"}})
            return
        if not self.path.rstrip("/").endswith("/chat/completions"):
            self._send(404, {"error": {"message": "not found"}})
            return
        message, finish = answer(body, self.server.model)
        self._send(200, {
            "id": "chatcmpl-" + uuid.uuid4().hex[:12], "object": "chat.completion", "created": int(time.time()),
            "model": body.get("model") or self.server.model,
            "choices": [{"index": 0, "message": message, "finish_reason": finish}],
        })

    def log_message(self, fmt, *args):
        sys.stderr.write("llm-stub: " + (fmt % args) + "\n")


def main():
    ap = argparse.ArgumentParser()
    ap.add_argument("--port", type=int, default=8010)
    ap.add_argument("--model", default="stub-model")
    ap.add_argument("--key", default="")
    args = ap.parse_args()
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    server.model, server.key = args.model, args.key
    print("llm-stub listening on http://127.0.0.1:%d/v1" % server.server_address[1], flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
