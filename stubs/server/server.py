#!/usr/bin/env python3
"""Plain stand-in for the operator's web server, used for trying and testing the PaymentService.

Polls are answered from per-endpoint queues (fill them with POST /queue/<endpoint>);
results, pings and plates are recorded in DIR/records.log (read it with GET /records).
"""
import argparse, email.parser, email.policy, os, threading, urllib.parse
from http.server import BaseHTTPRequestHandler, ThreadingHTTPServer

QUEUED = ("bankrequest.php", "bankadminrequest.php", "psLicensePlateRecognitionAdmin.php")
queues = {name: [] for name in QUEUED}
lock = threading.Lock()
state = {"lock_status": "0"}
DIR = ""


def record(name, fields):
    line = " ".join([name] + ["%s=%s" % kv for kv in fields])
    with lock:
        with open(os.path.join(DIR, "records.log"), "a", encoding="utf-8") as f:
            f.write(line + "\n")
    print(line, flush=True)


def pop(name):
    with lock:
        return queues[name].pop(0) if queues[name] else None


class Handler(BaseHTTPRequestHandler):
    protocol_version = "HTTP/1.1"

    def log_message(self, *args):
        pass

    def answer(self, body="", code=200):
        data = body.encode("utf-8")
        self.send_response(code)
        self.send_header("Content-Type", "text/plain; charset=utf-8")
        self.send_header("Content-Length", str(len(data)))
        self.end_headers()
        self.wfile.write(data)

    def do_GET(self):
        if self.path != "/records":
            return self.answer("not found", 404)
        path = os.path.join(DIR, "records.log")
        with lock:
            text = open(path, encoding="utf-8").read() if os.path.exists(path) else ""
        self.answer(text)

    def do_POST(self):
        body = self.rfile.read(int(self.headers.get("Content-Length") or 0))
        path = self.path
        if path.startswith("/queue/") and path[7:] in QUEUED:
            with lock:
                queues[path[7:]].append(body.decode("utf-8").strip())
            return self.answer("queued")
        name = path[1:]
        if name == "psLicensePlateRecognition.php":
            return self.plate(body)
        fields = urllib.parse.parse_qsl(body.decode("utf-8"), keep_blank_values=True)
        if name in ("bankrequest.php", "bankadminrequest.php"):
            if any(k == "TransactionID" for k, _ in fields):
                record(name, fields)
                return self.answer()
            return self.answer(pop(name) or "")
        if name == "bankpingrequest.php":
            record(name, fields)
            return self.answer()
        if name == "psLicensePlateRecognitionAdmin.php":
            line = pop(name)
            if line is None:
                return self.answer(state["lock_status"] + ";;0")
            state["lock_status"] = line.split(";")[0]
            return self.answer(line)
        self.answer("not found", 404)

    def plate(self, body):
        head = b"Content-Type: " + self.headers.get("Content-Type", "").encode() + b"\r\n\r\n"
        msg = email.parser.BytesParser(policy=email.policy.HTTP).parsebytes(head + body)
        texts, files = [], []
        for part in msg.iter_parts() if msg.is_multipart() else []:
            name = part.get_param("name", header="content-disposition")
            if part.get_filename() is None:
                texts.append((name, part.get_content().strip()))
            else:
                files.append((name, part.get_payload(decode=True)))
        request_id = dict(texts).get("RequestID", "none")
        for name, data in files:
            rel = "images/%s-%s.jpg" % (request_id, name)
            with open(os.path.join(DIR, rel), "wb") as f:
                f.write(data)
            texts.append((name, rel))
        record("psLicensePlateRecognition.php", texts)
        self.answer()


def main():
    global DIR
    p = argparse.ArgumentParser(description=__doc__.splitlines()[0])
    p.add_argument("--port", type=int, default=5080)
    p.add_argument("--dir", default=os.path.join(os.path.dirname(os.path.abspath(__file__)), "data"))
    args = p.parse_args()
    DIR = args.dir
    os.makedirs(os.path.join(DIR, "images"), exist_ok=True)
    server = ThreadingHTTPServer(("127.0.0.1", args.port), Handler)
    print("server stand-in on http://127.0.0.1:%d, records in %s/records.log" % (args.port, DIR), flush=True)
    server.serve_forever()


if __name__ == "__main__":
    main()
