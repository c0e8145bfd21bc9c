#!/usr/bin/env python3
"""Stand-in for the SMS gateway (/api/http/SendSmsMessage) and the chat-room file server
(/room/send/file) that the program calls at fixed addresses; neither can be had here.

The program reaches it as its HTTP proxy (App.config <defaultProxy>), so each request line holds
the absolute URL of the real server. It records every text (one line per number of destAddr, in
sms.jsonl) and every uploaded file (under rooms/<room>/, listed in rooms.jsonl) in the records
folder, and answers as the real servers do: JSON with a code and, for texts, a new batchId.

usage: sms_room_server.py PORT RECORDS_FOLDER [PID: stop when that process is gone]
"""
import email.parser
import email.policy
import http.server
import json
import os
import sys
import threading
import time
import uuid
from urllib.parse import parse_qs, urlsplit

RECORDS = sys.argv[2] if len(sys.argv) > 2 else "records"


def record(name, entry):
    with open(os.path.join(RECORDS, name), "a", encoding="utf-8") as f:
        f.write(json.dumps(entry, ensure_ascii=False) + "\n")


class Handler(http.server.BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def answer(self, body, status=200):
        data = json.dumps(body, ensure_ascii=False).encode("utf-8")
        self.send_response(status)
        self.send_header("Content-Type", "application/json;charset=UTF-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        url = urlsplit(self.path)
        if not url.path.endswith("/api/http/SendSmsMessage"):
            return self.answer({"code": 404, "msg": "not found"}, 404)
        query = parse_qs(url.query, keep_blank_values=True)
        phones = [p for p in query.get("destAddr", [""])[0].split(",") if p.strip()]
        if not phones:
            return self.answer({"code": 1, "msg": "destAddr is empty", "batchId": ""})
        batch = uuid.uuid4().hex
        content = query.get("content", [""])[0]
        for phone in phones:
            record("sms.jsonl", {"time": time.strftime("%Y-%m-%d %H:%M:%S"), "phone": phone, "content": content, "batchId": batch})
        self.answer({"code": 0, "msg": "ok", "batchId": batch})

    def do_POST(self):
        url = urlsplit(self.path)
        body = self.rfile.read(int(self.headers.get("Content-Length", 0)))
        if not url.path.endswith("/room/send/file"):
            return self.answer({"code": 404, "msg": "not found"}, 404)
        query = parse_qs(url.query, keep_blank_values=True)
        room = os.path.basename(query.get("room", [""])[0]) or "_"
        header = ("Content-Type: " + self.headers.get("Content-Type", "") + "\r\n\r\n").encode("utf-8")
        message = email.parser.BytesParser(policy=email.policy.default).parsebytes(header + body)
        saved = []
        for part in message.iter_parts() if message.is_multipart() else []:
            name = os.path.basename(part.get_filename() or "")
            if name:
                os.makedirs(os.path.join(RECORDS, "rooms", room), exist_ok=True)
                with open(os.path.join(RECORDS, "rooms", room, name), "wb") as f:
                    f.write(part.get_payload(decode=True))
                saved.append(name)
                record("rooms.jsonl", {"time": time.strftime("%Y-%m-%d %H:%M:%S"), "room": room, "file": name,
                                       "type": query.get("type", [""])[0], "fileName": query.get("fileName", [""])[0]})
        if not saved:
            return self.answer({"code": 1, "msg": "no file"})
        self.answer({"code": 0, "msg": "ok", "room": room, "files": saved})

    def log_message(self, *args):
        pass


def exit_with(pid):
    """Stops the server when the program that started it is gone."""
    while True:
        try:
            os.kill(pid, 0)
        except OSError:
            os._exit(0)
        time.sleep(1)


if __name__ == "__main__":
    os.makedirs(RECORDS, exist_ok=True)
    if len(sys.argv) > 3:
        threading.Thread(target=exit_with, args=(int(sys.argv[3]),), daemon=True).start()
    http.server.ThreadingHTTPServer(("127.0.0.1", int(sys.argv[1])), Handler).serve_forever()
